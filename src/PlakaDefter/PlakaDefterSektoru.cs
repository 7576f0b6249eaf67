/*
 * Configures a car-service workshop sector for the host framework: fixed heading strings and a
 * Marka record, then Davranislar attaches per-table hooks to the Davranis object, along with
 * virtual fields, row colors, defaults, action and document conditions, dashboard panels, reports,
 * pages, demo data and tests. Most hook logic is forwarded to ServiceHelpers, PdArayuz, PdRaporlar
 * and PdBelgeler, so this class is mainly wiring. EkranSenaryolari queries the live database for
 * representative records and yields one screen scenario per record found, skipping any whose query
 * returns nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PlakaDefter
{
    /// Oto servis, bakım ve tamir atölyesi sektör programı — plaka referanslı araç geçmişi,
    /// kalem kalem onaylı teklif, aşılırsa kilitlenen teslim, km/süre tahminli hatırlatma döngüsü.
    public sealed class PlakaDefterSektoru : ArayuzSektoru
    {
        public override string GirisBasligi { get { return "Kabulden teslime her araç, her teklif ve her parça kayıt altında."; } }
        public override string SektorSatiri { get { return "Oto Servis ve Tamir Atölyesi Programı"; } }
        public override string FirmaEtiketi { get { return "Servis"; } }
        public override string FirmaOrnegi { get { return "Örn. Yıldırım Oto Servis ve Bakım"; } }
        public override string DemoFirmaAdi { get { return "Yıldırım Oto Servis ve Bakım"; } }

        /// <summary>
        /// Each GirisMaddeleri entry joins a short key and its display text with a pipe character.
        /// </summary>
        public override Marka Marka { get; } = new Marka
        {
            Ad = "PlakaDefter",
            AsciiAd = "PlakaDefter",
            UrunKodu = "PD",
            Sektor = "Oto Servis, Bakım ve Tamir Atölyeleri",
            Slogan = "Plaka bazlı servis geçmişi, onaylı teklif ve iş emri",
            Renk = "#1d4ed8",
            Ikon = "arac",
            Surum = "1.0.0",
            GirisMaddeleri = new[]
            {
                "giris|Plakayla hızlı kabul, araç geçmişi ve garanti uyarısı",
                "onay|Fotoğraflı arıza tespiti, kalem kalem onaylı teklif",
                "kilit|Onay aşım kilidi ve teslim ön koşulları",
                "zil|Km tahminli bakım, muayene ve sigorta hatırlatmaları",
                "damla|Parça stoku, sigorta alacağı ve MoYDeN kayıtları"
            }
        };

        /// <summary>
        /// Each call names a table, or a report, document or page key, and hands over a delegate.
        /// Save hooks receive the record, its previous version, the app and a fourth argument,
        /// which only the work-order and quote before-save hooks forward.
        /// </summary>
        public override void Davranislar(Davranis d)
        {
            // === SANAL ALANLAR ===
            d.Sanal("musteri", "bakiye", (k, app) => ServiceHelpers.MusteriBakiye(app, k));
            // The balance test runs first, so an inactive customer who still owes money shows
            // yellow rather than gray. The 0.009 threshold leaves a balance such as 0.005
            // uncolored.
            d.SatirRengi("musteri", k => k.Ondalik("bakiye") > 0.009m ? "sari" : k.Tam("aktif") == 0 ? "gri" : null);
            d.KaydetOnce("musteri", (m, eski, app, kl) => ServiceHelpers.MusteriOnce(m, eski));
            d.DetayEk("musteri", (m, app) => PdArayuz.MusteriOzeti(m, app));

            // Dates are compared as strings with CompareOrdinal, which orders them correctly only
            // when the stored value and Tr.Bugun() share a sortable year-first format; an empty
            // next-service date never turns the row yellow.
            d.SatirRengi("arac", k => k.Tam("aktif") == 0 ? "gri"
                : (!k.Bos("sonraki_bakim_tarihi") && string.CompareOrdinal(k.Metin("sonraki_bakim_tarihi"), Tr.Bugun()) < 0) ? "sari" : null);
            d.KaydetOnce("arac", (a, eski, app, kl) => ServiceHelpers.AracOnce(a, eski, app));
            d.DetayEk("arac", (a, app) => PdArayuz.AracDetay(a, app));
            // Action 0 on a vehicle is offered only while the vehicle is active.
            d.IslemKosulu("arac", 0, (k, app) => k.Tam("aktif") == 1);

            // Pending or confirmed appointments whose time is already before
            // ServiceHelpers.Simdi() turn red; cancelled or no-show ones turn gray; every other
            // status stays uncolored.
            d.SatirRengi("randevu", k => (k.Metin("durum") is "bekliyor" or "teyit_edildi")
                && string.CompareOrdinal(k.Metin("tarih_saat"), ServiceHelpers.Simdi()) < 0 ? "kirmizi"
                : k.Metin("durum") is "iptal" or "gelmedi" ? "gri" : null);
            d.KaydetOnce("randevu", (r, eski, app, kl) => ServiceHelpers.RandevuOnce(r, eski, app));
            // The same UstaKosulu helper filters findings, but by their is_emri_id column instead
            // of personel_id.
            d.ListeKosul("randevu", app => ServiceHelpers.UstaKosulu(app, "personel_id"));
            d.DetayEk("randevu", (r, app) => PdArayuz.RandevuTeyit(r, app));
            // Action 0 on an appointment is offered only while it is pending or confirmed and not
            // yet linked to a work order.
            d.IslemKosulu("randevu", 0, (k, app) => k.Metin("durum") is "bekliyor" or "teyit_edildi" && k.Bos("is_emri_id"));

            // The labor warranty months are seeded from a sector setting, with 6 passed as the
            // default argument.
            d.Varsayilan("is_emri", "iscilik_garanti_ay", app => app.SektorAyarTam("iscilik_garanti_ay", 6));
            // The order of checks matters: cancelled is gray and ready is green before the overdue
            // test, so a ready order past its estimated delivery still shows green.
            d.SatirRengi("is_emri", k => k.Metin("durum") == "iptal" ? "gri"
                : k.Metin("durum") == "hazir" ? "yesil"
                : (ServiceHelpers.AcikMi(k["durum"]) && !k.Bos("tahmini_teslim") && string.CompareOrdinal(k.Metin("tahmini_teslim"), ServiceHelpers.Simdi()) < 0) ? "kirmizi" : null);
            // Only the before-save hook forwards the fourth argument; the after-save hook calls
            // IsEmriSonra without it.
            d.KaydetOnce("is_emri", (k, eski, app, kalemler) => ServiceHelpers.IsEmriOnce(k, eski, app, kalemler));
            d.KaydetSonra("is_emri", (k, eski, app, kalemler) => ServiceHelpers.IsEmriSonra(k, eski, app));
            d.SilOnce("is_emri", (k, app) => ServiceHelpers.IsEmriSilOnce(k, app));
            d.DetayEk("is_emri", (k, app) => PdArayuz.IsEmriDetay(k, app));
            d.IslemKosulu("is_emri", 0, (k, app) => ServiceHelpers.AcikMi(k["durum"]));
            // Action 1 adds one more requirement to action 0: kabul_onay_zamani must still be
            // empty. EkranSenaryolari uses the same condition to choose its acceptance-approval
            // scenario.
            d.IslemKosulu("is_emri", 1, (k, app) => ServiceHelpers.AcikMi(k["durum"]) && k.Bos("kabul_onay_zamani"));

            // The finder defaults to the Id of ServiceHelpers.AktifPersonel, and to null when that
            // helper returns null.
            d.Varsayilan("ariza_bulgu", "tespit_eden_id", app => ServiceHelpers.AktifPersonel(app)?.Id);
            // A finding is red only while it is urgent and its teklife_eklendi flag is still 0.
            d.SatirRengi("ariza_bulgu", k => k.Metin("onem") == "kirmizi_acil" && k.Tam("teklife_eklendi") == 0 ? "kirmizi" : null);
            d.KaydetOnce("ariza_bulgu", (b, eski, app, kl) => ServiceHelpers.BulguOnce(b, eski, app));
            d.KaydetSonra("ariza_bulgu", (b, eski, app, kl) => ServiceHelpers.BulguSonra(b, app));
            d.ListeKosul("ariza_bulgu", app => ServiceHelpers.UstaKosulu(app, "is_emri_id"));

            // The quote validity window, in hours, is seeded from teklif_gecerlilik_saat, with 72
            // as the default argument.
            d.Varsayilan("teklif", "gecerlilik_saat", app => app.SektorAyarTam("teklif_gecerlilik_saat", 72));
            d.SatirRengi("teklif", k => k.Metin("durum") is "onaylandi" or "kismi_onay" ? "yesil"
                : k.Metin("durum") is "reddedildi" or "suresi_doldu" ? "kirmizi"
                : k.Metin("durum") == "iptal" ? "gri" : null);
            d.KaydetOnce("teklif", (t, eski, app, kl) => ServiceHelpers.TeklifOnce(t, eski, app, kl));
            d.KaydetSonra("teklif", (t, eski, app, kl) => ServiceHelpers.TeklifSonra(t, eski, app));
            d.SilOnce("teklif", (t, app) => ServiceHelpers.TeklifSilOnce(t));
            d.DetayEk("teklif", (t, app) => PdArayuz.TeklifDetay(t, app));
            // The action is also withheld from a quote that is already cancelled.
            d.IslemKosulu("teklif", 0, (k, app) => k.Tam("kilitli") != 1 && k.Metin("durum") != "iptal");  // onay kilitli iptal edilemez

            // A part is red only when stock tracking is on, a minimum is set and stock is strictly
            // below it. With stock 5 and minimum 5 the row stays uncolored.
            d.SatirRengi("parca", k => k.Tam("aktif") == 0 ? "gri"
                : (k.Tam("stok_takip") == 1 && k["min_stok"] != null && k.Ondalik("stok_miktari") < k.Ondalik("min_stok")) ? "kirmizi" : null);
            d.KaydetOnce("parca", (p, eski, app, kl) => ServiceHelpers.ParcaOnce(p, eski, app));
            d.DetayEk("parca", (p, app) => PdArayuz.ParcaStokDurumu(p, app));
            // A zero quantity also counts as green, because the test is >= 0.
            d.SatirRengi("stok_hareket", k => k.Ondalik("miktar") >= 0 ? "yesil" : null);   // giriş yeşil, çıkış (eksi) renksiz
            d.KaydetOnce("stok_hareket", (k, eski, app, kl) => ServiceHelpers.StokHareketOnce(k, eski));
            d.KaydetSonra("stok_hareket", (k, eski, app, kl) => ServiceHelpers.StokHareketSonra(k, eski, app));
            d.SilOnce("stok_hareket", (k, app) => ServiceHelpers.StokHareketSilOnce(k));
            // After a stock movement is deleted, the deleted row's parca_id is passed to
            // StokYenile.
            d.SilSonra("stok_hareket", (k, app) => ServiceHelpers.StokYenile(app, k.Tam("parca_id")));

            d.Varsayilan("personel", "aktif", app => 1L);
            // The supplier balance helper receives only the record Id, unlike the customer balance
            // helper, which receives the whole record.
            d.Sanal("tedarikci", "bakiye", (k, app) => ServiceHelpers.TedarikciBakiye(app, k.Id));

            d.SatirRengi("kasa_hareket", k => k.Metin("yon") == "tahsilat" ? "yesil" : null);    // ödeme/iade renksiz
            d.KaydetOnce("kasa_hareket", (k, eski, app, kl) => ServiceHelpers.KasaOnce(k, eski, app));
            // KasaYansit runs both after save, with the previous version, and after delete,
            // without it, so one helper handles both paths.
            d.KaydetSonra("kasa_hareket", (k, eski, app, kl) => ServiceHelpers.KasaYansit(app, k, eski));
            d.SilSonra("kasa_hareket", (k, app) => ServiceHelpers.KasaYansit(app, k));

            // A closed insurance file is gray even when its payment follow-up date has passed; an
            // open one turns red once odeme_takip is before today.
            d.SatirRengi("hasar_dosyasi", k => k.Metin("durum") == "kapandi" ? "gri"
                : (!k.Bos("odeme_takip") && string.CompareOrdinal(k.Metin("odeme_takip"), Tr.Bugun()) < 0) ? "kirmizi" : null);
            d.KaydetOnce("hasar_dosyasi", (h, eski, app, kl) => ServiceHelpers.HasarOnce(h, eski, app));
            d.KaydetSonra("hasar_dosyasi", (h, eski, app, kl) => ServiceHelpers.HasarSonra(h, eski, app));
            d.SilOnce("hasar_dosyasi", (h, app) => ServiceHelpers.HasarSilOnce(h, app));
            d.DetayEk("hasar_dosyasi", (h, app) => PdArayuz.HasarHesabi(h, app));

            // Oil-change records have only a before-save hook, and it receives just the record and
            // the app.
            d.KaydetOnce("yag_degisim", (y, eski, app, kl) => ServiceHelpers.YagDegisimOnce(y, app));

            // === PANO / RAPOR / BELGE / EKRAN ===
            d.PanoOzel(6, app => PdArayuz.PanoAtolye(app));
            d.PanoOzel(8, app => PdArayuz.PanoStok(app));
            d.PanoOzel(9, app => PdArayuz.PanoUsta(app));
            d.Rapor("usta-performans", PdRaporlar.Usta);
            d.Rapor("teklif-donusum", PdRaporlar.Teklif);
            d.Rapor("sigorta-alacak", PdRaporlar.Sigorta);
            d.Rapor("cari-yaslandirma", PdRaporlar.Cari);
            d.Rapor("stok-durumu", PdRaporlar.Stok);
            d.Rapor("moyden-ozet", PdRaporlar.Moyden);
            // These conditions gate documents by record fields: the mechanic copy needs an open
            // order, the service slip any order that is not cancelled, and the receipt a tahsilat
            // movement.
            d.BelgeKosulu("usta-kopyasi", (k, app) => ServiceHelpers.AcikMi(k["durum"]));
            d.BelgeKosulu("servis-fisi", (k, app) => k.Metin("durum") != "iptal");
            d.BelgeKosulu("makbuz", (k, app) => k.Metin("yon") == "tahsilat");
            d.BelgeYaz("kabul-fisi", PdBelgeler.KabulFisi);
            d.BelgeYaz("usta-kopyasi", PdBelgeler.UstaKopyasi);
            d.BelgeYaz("servis-fisi", PdBelgeler.ServisFisi);
            d.BelgeYaz("teklif-formu", PdBelgeler.TeklifFormu);
            d.BelgeYaz("arac-gecmisi", PdBelgeler.AracGecmisi);
            d.BelgeYaz("makbuz", PdBelgeler.Makbuz);
            d.Sayfa("hizli-kabul", HizliKabulSayfasi.Ciz);
            d.Sayfa("atolye-panosu", AtolyePanosuSayfasi.Ciz);
            d.Sayfa("usta-ekrani", UstaEkraniSayfasi.Render);
            d.Sayfa("teklif-onay", TeklifOnaySayfasi.Ciz);
            d.Sayfa("teslim", TeslimSayfasi.Ciz);
            d.Sayfa("hatirlatma-merkezi", HatirlatmaMerkeziSayfasi.Ciz);
            d.Sayfa("parca-takip", ParcaTakipSayfasi.Ciz);

            d.Demo(PdDemo.SeedDemoData);
            // The test registration receives the same Davranis object, after the demo seeder has
            // been attached.
            PdTestler.Kaydet(d);
        }

        // === EKRAN SENARYOLARI ===
        public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
        {
            // Because the method uses yield return, these queries run lazily while the caller
            // enumerates, and stopping early skips the later ones. This query picks the vehicle
            // with the most delivered work orders, breaking ties by the lowest arac_id.
            long aracId = app.Db.DegerTam("SELECT `arac_id` FROM `is_emri` WHERE `durum` = 'teslim_edildi' "
                              + "GROUP BY `arac_id` ORDER BY COUNT(*) DESC, `arac_id` ASC LIMIT 1");
            // The plate lookup runs only for a positive Id, and the scenario is skipped when the
            // plate is null or empty.
            string plaka = aracId > 0 ? app.Db.DegerMetin("SELECT `plaka` FROM `arac` WHERE `id` = ?", aracId) : null;
            if (!string.IsNullOrEmpty(plaka))
                yield return new EkranSenaryosu("sayfa-hizli-kabul-plaka", "s:hizli-kabul", new PlateArg<string>(plaka));

            // This scenario is always yielded with a fixed plate literal, whatever the data holds.
            yield return new EkranSenaryosu("sayfa-hizli-kabul-yeni-plaka", "s:hizli-kabul", new PlateArg<string>("16 YNI 2026"));

            {
                // Ascending time with limit 1 selects the earliest pending or confirmed
                // appointment from today onward that has no work order; ":bugun" is passed as a
                // token inside the Kosul.
                Kayit rd = app.Listele("randevu", new Kosul
                {
                    ["durum"] = new string[] { "bekliyor", "teyit_edildi" },
                    ["is_emri_id"] = null,
                    ["tarih_saat >="] = ":bugun"
                }, "tarih_saat ASC", limit: 1).FirstOrDefault();
                if (rd != null)
                    yield return new EkranSenaryosu("sayfa-hizli-kabul-randevu", "s:hizli-kabul", new AppointmentIdArg<long>(rd.Id));
            }

            {
                // This picks the newest sent or viewed quote that is not locked.
                Kayit tk = app.Listele("teklif", new Kosul
                {
                    ["durum"] = new string[] { "gonderildi", "goruntulendi" },
                    ["kilitli"] = 0
                }, "id DESC", limit: 1).FirstOrDefault();
                if (tk != null)
                    yield return new EkranSenaryosu("sayfa-teklif-onay-teklif", "s:teklif-onay",
                        new QuoteIdArg<long>(tk.Id));
            }

            // ServiceHelpers.Acik supplies the open statuses as the match set; the newest open
            // order without acceptance approval is chosen.
            Kayit kabul = app.Listele("is_emri", new Kosul
            {
                ["durum"] = ServiceHelpers.Acik,
                ["kabul_onay_zamani"] = null
            }, "id DESC", limit: 1).FirstOrDefault();
            if (kabul != null)
                yield return new EkranSenaryosu("sayfa-teklif-onay-kabul", "s:teklif-onay",
                    new WorkOrderIdArg<long>(kabul.Id));

            // hazir is reused later for the work-order list scenario, so both scenarios appear
            // only when a ready order exists.
            Kayit hazir = app.Listele("is_emri", new Kosul { ["durum"] = "hazir" }, "id DESC", limit: 1).FirstOrDefault();
            if (hazir != null) yield return new EkranSenaryosu("sayfa-teslim-hazir", "s:teslim", new WorkOrderIdArg<long>(hazir.Id));

            Kayit kk = app.Listele("is_emri", new Kosul { ["durum"] = "kalite_kontrol" }, "id DESC", limit: 1).FirstOrDefault();
            if (kk != null) yield return new EkranSenaryosu("sayfa-teslim-kalite-kontrol", "s:teslim", new WorkOrderIdArg<long>(kk.Id));

            // ServiceHelpers.AcikSql is concatenated into the IN list, and null mechanics are
            // excluded, so the mechanic with the most open work orders is chosen.
            long ustaId = app.Db.DegerTam("SELECT `sorumlu_usta_id` FROM `is_emri` WHERE `durum` IN (" + ServiceHelpers.AcikSql
                + ") AND `sorumlu_usta_id` IS NOT NULL GROUP BY `sorumlu_usta_id` ORDER BY COUNT(*) DESC LIMIT 1");
            if (ustaId > 0)
                yield return new EkranSenaryosu("sayfa-usta-ekrani-usta", "s:usta-ekrani", new MechanicIdArg<long>(ustaId));

            // All five reminder types are yielded unconditionally, each with 60 as the second
            // argument; underscores become hyphens in the name, so trafik_sigorta yields
            // sayfa-hatirlatma-merkezi-trafik-sigorta.
            foreach (string tip in new[] { "muayene", "trafik_sigorta", "randevu", "gelmeyen", "kampanya" })
                yield return new EkranSenaryosu("sayfa-hatirlatma-merkezi-" + tip.Replace('_', '-'), "s:hatirlatma-merkezi", new ReminderArgs<string, int>(tip, 60));

            yield return new EkranSenaryosu("sayfa-parca-takip-siparis", "s:parca-takip", new PartOrderArg<string>("siparis"));

            // List scenarios use the "v:" prefix and pass the raw Id instead of a wrapped argument
            // object.
            if (hazir != null) yield return new EkranSenaryosu("liste-is-emri-hazir", "v:is_emri", hazir.Id);

            // This picks the newest insurance file still awaiting payment.
            Kayit hd = app.Listele("hasar_dosyasi", new Kosul { ["durum"] = "odeme_bekleniyor" }, "id DESC", limit: 1).FirstOrDefault();
            if (hd != null) yield return new EkranSenaryosu("liste-hasar-dosyasi-odeme", "v:hasar_dosyasi", hd.Id);
        }
    }
}
