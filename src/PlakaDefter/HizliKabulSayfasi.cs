/*
 * Builds a quick vehicle-intake page from a plate number and, on save, opens a work order inside
 * one database transaction. Ciz reads the page parameters, resolves an appointment and a plate,
 * converts and validates the plate, then picks one of three layouts: a dashboard of today's
 * appointments and intakes when there is no plate, a warning for an invalid plate, or the intake
 * form. A registered vehicle brings open work orders, warranty candidates, an open damage file and
 * its service history. An unknown plate adds customer and vehicle inputs instead. SaveIntake, a
 * local function that closes over all of these controls, writes the customer, vehicle, work order,
 * photos and appointment link, then either shows the errors or opens the new work order.
 */
using CY.Arayuz;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace PlakaDefter
{
    /// <summary>Hızlı araç kabul — plakayı yaz, her şey dolsun (ilk geliş, KVKK, İYS, hasar, garanti).</summary>
    public static class HizliKabulSayfasi
    {
        /// <summary>
        /// Ids are written with the invariant culture so the parameter strings and selection values
        /// parse back to the same numbers.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static object Ciz(CY.Veri.Uygulama app, SayfaBaglami b)
        {
            // v (varlik) + id (kayit) zarfı.
            string v = b.Al("v", null) ?? string.Empty;
            // A missing id reads as 0, and every later branch treats 0 as "no record".
            long id = b.AlTam("id", 0);
            long randevuId = b.AlTam("randevu", 0);
            // The v/id envelope wins over an explicit randevu parameter. For example, v=randevu,
            // id=42 and randevu=7 give randevuId 42.
            if (v == "randevu" && id > 0) randevuId = id;
            var randevu = randevuId > 0 ? app.Bul("randevu", randevuId) : null;           // giren randevu — iş emrine bağlanır
            string plaka = (b.Al("plaka", null) ?? string.Empty).Trim();
            // The plate is resolved in this order: the explicit plaka parameter, then the vehicle
            // named by the envelope, then the appointment's plate text, then the plate of the
            // appointment's linked vehicle read by a direct query.
            if (plaka.Length == 0 && v == "arac" && id > 0) plaka = app.Bul("arac", id)?.Metin("plaka") ?? string.Empty;
            if (plaka.Length == 0 && randevu != null)
            {
                plaka = randevu.Metin("plaka");
                if (plaka.Length == 0 && !randevu.Bos("arac_id"))
                    plaka = app.Db.DegerMetin("SELECT `plaka` FROM `arac` WHERE `id` = ?", randevu.Tam("arac_id")) ?? string.Empty;
            }
            var plakaAlan = app.Varlik("arac").Alan("plaka");
            // The raw text goes through the plate field's own input conversion. The converted
            // text, not the raw input, is what gets validated, searched and later saved. An empty
            // raw plate skips the conversion.
            string plakaAdi = plaka.Length > 0 ? CY.Veri.Cevir.Metin(CY.Veri.Alan.GirdidenAl(plakaAlan, plaka)) : string.Empty;
            // Dogrula returns null for a valid value. Any message makes the plate invalid, and the
            // database lookup below is then skipped.
            bool plakaGecerli = plakaAdi.Length > 0 && CY.Veri.Alan.Dogrula(plakaAlan, plakaAdi) == null;
            // Only the first matching vehicle is used. A null result means the plate is not
            // registered, which switches the page to the new-customer layout.
            var arac = plakaGecerli ? app.Listele("arac", new Kosul { ["plaka"] = plakaAdi }, null, 1).FirstOrDefault() : null;

            // The box shows the converted plate when there is one, otherwise whatever was typed,
            // so an invalid entry stays visible for correction.
            var plakaGirdi = Ui.Metin(null, plakaAdi.Length > 0 ? plakaAdi : plaka, "16 ABC 123");
            plakaGirdi.Kutu.CharacterCasing = System.Windows.Controls.CharacterCasing.Upper;
            plakaGirdi.Kutu.FontSize = 22; plakaGirdi.Kutu.FontWeight = System.Windows.FontWeights.Bold;
            plakaGirdi.Width = 260;
            // Clears every parameter, including v and id, so the envelope cannot override the new
            // search on reload. Only a non-blank plate and a positive appointment id survive.
            // Calling it with (null, null) returns to the dashboard.
            void ApplyFilters(string yeniPlaka, long? yeniRandevu)
            {
                b.Parametreler.Clear();
                if (!string.IsNullOrWhiteSpace(yeniPlaka)) b.Parametreler["plaka"] = yeniPlaka.Trim();
                if (yeniRandevu.HasValue && yeniRandevu.Value > 0) b.Parametreler["randevu"] = yeniRandevu.Value.ToString(Inv);
                b.Yenile();
            }
            // Enter keeps the current appointment id, so correcting the plate keeps the intake
            // linked to that appointment. Handled stops further Enter processing.
            plakaGirdi.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; ApplyFilters(plakaGirdi.Deger, randevu?.Id); } };
            var etiket = Ui.Yazi("Plaka", false, 14, true, false);
            etiket.VerticalAlignment = VerticalAlignment.Center;
            var kart = Ui.Kart(PdArayuz.Sira(etiket, plakaGirdi, Ui.Buton("Getir", "ana", "ara", () => ApplyFilters(plakaGirdi.Deger, randevu?.Id)),
                randevu != null ? Ui.Rozet("Randevu " + randevu.Metin("randevu_no") + " · " + CY.Veri.Tr.TarihSaatBicim(randevu["tarih_saat"]), "mor", true) : null));
            var sayfa = Ui.Dikey(16, kart);

            // An empty plakaAdi means no plate was supplied or its conversion produced nothing.
            // The page then shows the dashboard instead of an empty form.
            if (plakaAdi.Length == 0)
            {
                // Boş ekran işe yaramaz: bugünkü beklenenler ve son kabuller görünür, Enter'la buraya gelinir.
                string bugun = CY.Veri.Tr.Bugun();
                // Lists today's appointments from 00:00:00 to 23:59:59 in the two waiting
                // statuses, earliest first, at most 20. Each row's button reloads the page with
                // only that appointment id, and the plate is then taken from the appointment.
                var randevular = app.Listele("randevu", new Kosul { ["tarih_saat >="] = bugun + " 00:00:00", ["tarih_saat <="] = bugun + " 23:59:59",
                    ["durum"] = new[] { "bekliyor", "teyit_edildi" } }, "tarih_saat ASC", 20)
                    .Select(r => new object[] { PdArayuz.Kalin(ServiceHelpers.SaatDakika(r["tarih_saat"]), 12.8), r.Bos("plaka") ? (object)"—" : PdArayuz.PlakaRozeti(r.Metin("plaka"), 12.5),
                        app.GorunumAdi("musteri", r.Tam("musteri_id")), app.Goster("randevu", "hizmet_turu", r["hizmet_turu"]), PdArayuz.SecimRozeti(app, "randevu", "durum", r["durum"]),
                        Ui.Buton("Kabul et", "ana", "giris", () => ApplyFilters(null, r.Id)) }).ToList();
                // Takes at most 8 work orders accepted since midnight, newest first. The list is
                // kept so a clicked row index maps back to its record id.
                var son = app.Listele("is_emri", new Kosul { ["kabul_tarihi >="] = bugun + " 00:00:00" }, "kabul_tarihi DESC", 8);
                var sonSatir = son.Select(i => new object[] { PdArayuz.Kalin(i.Metin("is_emri_no"), 12.8), PdArayuz.PlakaRozeti(i.Metin("plaka"), 12.5),
                    ServiceHelpers.SaatDakika(i["kabul_tarihi"]), PdArayuz.DurumRozeti(i["durum"]) }).ToList();
                sayfa.Children.Add(Ui.Izgara(new UIElement[] {
                    Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Saat"), new TabloSutunu("Plaka"), "Müşteri", "Hizmet", new TabloSutunu("Durum"), new TabloSutunu("")}, randevular, emptyText: "Bugün bekleyen randevu yok."), "Bugünkü randevular"),
                    Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("İş emri"), new TabloSutunu("Plaka"), new TabloSutunu("Saat"), "Durum" }, sonSatir, onOpenRow: i => Gezgin.Ac("is_emri", son[i].Id),
                        emptyText: "Bugün henüz araç kabul edilmedi."), "Bugün kabul edilenler") }, 2, 16, 420));
                sayfa.Children.Add(Ui.Ipucu("Plakayı yazıp Enter'a basın: kayıtlı araçta servis geçmişi ve garanti uyarısı gelir, kayıtlı değilse müşteri ve araç aynı ekranda açılır."));
                return new SayfaIcerigi(sayfa);
            }
            // For an invalid plate, only the input card and the format warning are shown. No
            // lookups are made and no form is built.
            if (!plakaGecerli)
            {
                sayfa.Children.Add(Ui.Uyari("Plaka biçimi geçersiz. Örnek: 16 ABC 123 (il kodu 01–81, 1–3 harf, 2–5 rakam).", "uyari"));
                return new SayfaIcerigi(sayfa) { Baslik = "Hızlı araç kabul — " + plakaAdi };
            }

            // A customer is loaded only for a registered vehicle. For a new plate it stays null,
            // so the customer-based defaults below start empty.
            var musteri = arac == null ? null : app.Bul("musteri", arac.Tam("musteri_id"));
            // Takes the newest damage file of this vehicle whose status is not one of the two
            // closed values.
            var acikDosya = arac == null ? null : app.Listele("hasar_dosyasi", new Kosul { ["arac_id"] = arac.Id, ["durum not in"] = new[] { "kapandi", "reddedildi" } }, "id DESC", 1).FirstOrDefault();
            var garantidekiIsler = arac == null ? new List<Kayit>() : ServiceHelpers.GarantiAdaylari(app, arac.Id);
            // These inputs are created only for an unregistered plate and stay null otherwise.
            // SaveIntake reads them only when there is no vehicle id.
            AramaliSecimAlani? yeniMusteri = null;
            MetinAlani? yeniAd = null;
            SecimAlani? yeniTur = null;
            OnayAlani? yeniKvkk = null;
            OnayAlani? yeniIys = null;
            AlanKontrolu? yeniTelefon = null;
            AlanKontrolu? yeniKaynak = null;
            AlanKontrolu? yeniMarka = null;
            AlanKontrolu? yeniModel = null;
            AlanKontrolu? yeniYil = null;
            AlanKontrolu? yeniYakit = null;
            if (arac != null)
            {
                // Shows a warning for each of up to three open work orders. aid is copied per
                // iteration so each button opens its own work order.
                foreach (var acik in app.Listele("is_emri", new Kosul { ["arac_id"] = arac.Id, ["durum"] = ServiceHelpers.Acik }, "id DESC", 3))
                {
                    long aid = acik.Id;
                    sayfa.Children.Add(PdArayuz.UyariEylemli("Bu araç zaten atölyede: " + acik.Metin("is_emri_no") + " (" + ServiceHelpers.Etiket(ServiceHelpers.Durumlar, acik["durum"]) + "). Aynı araç için ikinci iş emri açmadan önce kontrol edin.", "uyari",
                        ("İş emrini aç: " + acik.Metin("is_emri_no"), () => Gezgin.Ac("is_emri", aid))));
                }
                if (garantidekiIsler.Count > 0)
                {
                    // Each candidate is listed with its delivery date and the date its warranty
                    // runs until, joined with commas.
                    string ozet = string.Join(", ", garantidekiIsler.Select(g => g.Metin("is_emri_no") + " (" + CY.Veri.Tr.TarihBicim(g["teslim_tarihi"]) + ", garanti " + CY.Veri.Tr.TarihBicim(g["garanti_bitis"]) + "'e kadar)"));
                    sayfa.Children.Add(PdArayuz.UyariEylemli("İşçilik garantisi süren önceki işler: " + ozet + ". Aynı arıza tekrarladıysa aşağıdan önceki iş emrini seçin.", "uyari", "Garanti kapsamı olabilir",
                        garantidekiIsler.Select(g => { long gid = g.Id; return ("İş emrini aç: " + g.Metin("is_emri_no"), (Action)(() => Gezgin.Ac("is_emri", gid))); }).ToArray()));
                }
                if (acikDosya != null)
                {
                    long hid = acikDosya.Id;
                    sayfa.Children.Add(PdArayuz.UyariEylemli("Açık hasar dosyası var: " + acikDosya.Metin("dosya_no") + " — ödeme türü sigorta olarak önerildi.", "bilgi",
                        ("Hasar dosyasını aç", () => Gezgin.Ac("hasar_dosyasi", hid))));
                }
                // This only warns about an inactive vehicle; saving the intake does not change its
                // active flag.
                if (!arac.Bool("aktif")) sayfa.Children.Add(Ui.Uyari("Araç pasif durumda; kabul edilirse yeniden aktif yapın.", "uyari"));
                var gecmis = app.Listele("is_emri", new Kosul { ["arac_id"] = arac.Id }, "kabul_tarihi DESC", 6);
                var satirlar = gecmis.Select(i =>
                {
                    string ozet = i.Metin("yapilan_islem_ozeti");
                    // With no summary, the first four item descriptions are used. If that is still
                    // empty, the customer complaint is shown, cut to 70 characters.
                    if (ozet.Length == 0) ozet = string.Join(", ", app.Kalemler("is_emri", i.Id).Take(4).Select(k => k.Metin("aciklama")));
                    return new object[] { CY.Veri.Tr.TarihBicim(i["kabul_tarihi"]), CY.Veri.Tr.SayiBicim(i["giris_km"]),
                        CY.Veri.Tr.Kisalt(ozet.Length > 0 ? ozet : i.Metin("musteri_sikayeti"), 70), PdArayuz.DurumRozeti(i["durum"]) };
                }).ToList();
                long aracId = arac.Id;
                sayfa.Children.Add(Ui.Izgara(new UIElement[] {
                    Ui.Kart(PdArayuz.AracOzetTanimi(app, arac, 2), ServiceHelpers.AracAdi(arac), Ui.Buton("Araç kartı", "hayalet", "arac", () => Gezgin.Ac("arac", aracId))),
                    Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Tarih"), "Km:sag", new TabloSutunu("İşlem", false, "*", 0, true), new TabloSutunu("Durum") },
                        satirlar, onOpenRow: i => Gezgin.Ac("is_emri", gecmis[i].Id), emptyText: "Bu araç ilk kez geliyor."), "Servis geçmişi") }, 2, 16, 420));
            }
            else
            {
                sayfa.Children.Add(Ui.Uyari(plakaAdi + " plakası kayıtlı değil. Müşteri ve araç bilgilerini girin; kabulle birlikte kartlar açılır.", "bilgi"));
                // Offers up to 2000 active customers that are not insurance companies. Each option
                // value is the id as an invariant string, which SaveIntake parses back with
                // Cevir.Tam.
                var musteriler = app.Listele("musteri", new Kosul { ["aktif"] = 1, ["tur !="] = "sigorta_sirketi" }, "ad_unvan ASC", 2000)
                    .Select(m => new SecimOgesi(m.Id.ToString(Inv), m.Metin("ad_unvan") + (m.Bos("telefon") ? "" : " · " + CY.Veri.Tr.TelefonBicim(m.Metin("telefon"))))).ToList();
                yeniMusteri = Ui.AramaliSecim("Kayıtlı müşteri (varsa)", musteriler, null, "Yeni müşteri…");
                yeniAd = Ui.Metin("Yeni müşteri: ad soyad / ünvan", null);
                var musteriTanim = app.Varlik("musteri");
                var aracTanim = app.Varlik("arac");
                yeniTelefon = Ui.AlanGirdisi(app, musteriTanim.Alan("telefon"), null);
                // New customers default to the first type, the same default SaveIntake applies
                // when nothing is selected.
                yeniTur = Ui.Secim("Müşteri türü", new[]
                {
                    new SecimOgesi("bireysel", "Bireysel"), new SecimOgesi("kurumsal", "Kurumsal"), new SecimOgesi("filo", "Filo"),
                }, "bireysel");
                yeniKaynak = Ui.AlanGirdisi(app, musteriTanim.Alan("kaynak"), null);
                yeniKvkk = Ui.Anahtar("KVKK aydınlatma metni verildi", false);
                yeniIys = Ui.Anahtar("Bakım / kampanya mesajı izni (İYS)", false);
                yeniMarka = Ui.AlanGirdisi(app, aracTanim.Alan("marka"), null);
                yeniModel = Ui.AlanGirdisi(app, aracTanim.Alan("model"), null);
                yeniYil = Ui.AlanGirdisi(app, aracTanim.Alan("model_yili"), null);
                yeniYakit = Ui.AlanGirdisi(app, aracTanim.Alan("yakit"), null);
                var onaylar = Ui.Dikey(4, yeniKvkk, yeniIys);
                sayfa.Children.Add(Ui.Kart(Ui.Form(
                    (yeniMusteri, AlanGenisligi.Tam), (yeniAd, AlanGenisligi.UcteIki), (yeniTelefon.Girdi, AlanGenisligi.UcteBir),
                    (yeniTur, AlanGenisligi.UcteBir), (yeniKaynak.Girdi, AlanGenisligi.UcteBir), (onaylar, AlanGenisligi.UcteBir),
                    (yeniMarka.Girdi, AlanGenisligi.UcteBir), (yeniModel.Girdi, AlanGenisligi.UcteBir), (yeniYil.Girdi, AlanGenisligi.Ceyrek),
                    (yeniYakit.Girdi, AlanGenisligi.Ceyrek)), "Yeni müşteri ve araç"));
            }

            // The active staff member becomes the default service advisor. If there is none, the
            // field starts empty.
            var aktifPersonel = ServiceHelpers.AktifPersonel(app);
            // An open damage file selects traffic insurance when its type starts with "trafik"
            // (ordinal, case-sensitive), otherwise kasko. Without a file, fleet customers get
            // "filo" and everyone else "musteri". For example, a file typed "trafik_x" gives
            // "trafik_sigortasi".
            string odeme = acikDosya != null ? (acikDosya.Metin("sigorta_turu").StartsWith("trafik", StringComparison.Ordinal) ? "trafik_sigortasi" : "kasko")
                : musteri?.Metin("tur") == "filo" ? "filo" : "musteri";

            // Randevudan gelindiyse müşteri şikayeti, hizmet türü ve görevli usta oradan dolar.
            string isTuru = randevu?.Metin("hizmet_turu") switch
            {
                "periyodik_bakim" => "periyodik_bakim",
                "ariza" => "mekanik",
                "kaporta_boya" => "kaporta,boya",
                "lastik" => "lastik",
                "elektrik" => "elektrik",
                "klima" => "klima",
                "muayene_oncesi_kontrol" => "mekanik",
                _ => null,
            };
            // The keys match the names in FormAlanlari, and any field not listed here starts
            // empty. The phone falls back to the appointment's phone. Delivery is estimated as
            // today 18:00 before 15:00, otherwise tomorrow 17:00. For example, 14:59 gives today
            // 18:00, while 15:00 gives the next day 17:00.
            var dolgu = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["teslim_eden_ad"] = musteri?.Metin("ad_unvan"),
                ["teslim_eden_telefon"] = musteri?.MetinVeyaNull("telefon") ?? randevu?.MetinVeyaNull("telefon"),
                ["servis_danismani_id"] = aktifPersonel?.Id,                       // kabulü yapan danışman varsayılanı
                ["sorumlu_usta_id"] = randevu?.TamVeyaNull("personel_id"),         // randevudaki görevli usta
                ["musteri_sikayeti"] = randevu?.MetinVeyaNull("talep"),            // randevuda yazılı şikayet
                ["tahmini_teslim"] = CY.Veri.Saat.Simdi.Hour < 15 ? CY.Veri.Tr.Bugun() + " 18:00:00"
                    : CY.Veri.Tr.TarihEkle(CY.Veri.Tr.Bugun(), 1, "day") + " 17:00:00",
                ["odeme_turu"] = odeme,
                ["hasar_dosyasi_id"] = acikDosya?.Id,
                ["is_turu"] = isTuru
            };
            var isEmriTanim = app.Varlik("is_emri");
            var kontroller = new Dictionary<string, AlanKontrolu>(StringComparer.Ordinal);
            var alanlar = new List<(UIElement, AlanGenisligi)>();
            // Creates one control per FormAlanlari entry, in order. SaveIntake copies every
            // control in kontroller into the work order, and the indexers below need odeme_turu,
            // hasar_dosyasi_id and giris_km to stay in the list.
            foreach (string alan in FormAlanlari)
            {
                var tanim = isEmriTanim.Alan(alan);
                var denetim = Ui.AlanGirdisi(app, tanim, dolgu.TryGetValue(alan, out var d) ? d : null);
                kontroller[alan] = denetim;
                alanlar.Add((denetim.Girdi, AlanGirdisi.Genislik(tanim)));
            }
            // The damage-file field is visible only for the two insurance payment types. It is run
            // once after wiring so the prefilled payment sets the initial state. A hidden field's
            // value is still saved.
            kontroller["odeme_turu"].Degisti += (_, _) => UpdateInsuranceFieldVisibility();
            void UpdateInsuranceFieldVisibility()
            {
                string t = CY.Veri.Cevir.Metin(kontroller["odeme_turu"].Deger);
                kontroller["hasar_dosyasi_id"].Gorunur = t is "kasko" or "trafik_sigortasi";
            }
            UpdateInsuranceFieldVisibility();

            // Stays null when there are no warranty candidates, and then no previous work order is
            // written. The empty label lets the user say this is a new fault.
            SecimAlani garantiSecim = null;
            if (garantidekiIsler.Count > 0)
            {
                garantiSecim = Ui.Secim("Garanti kapsamında tekrar geliş (önceki iş emri)",
                    garantidekiIsler.Select(g => new SecimOgesi(g.Id.ToString(Inv), g.Metin("is_emri_no") + " · " + CY.Veri.Tr.TarihBicim(g["teslim_tarihi"])
                        + " · " + CY.Veri.Tr.Kisalt(g.Bos("yapilan_islem_ozeti") ? g.Metin("musteri_sikayeti") : g.Metin("yapilan_islem_ozeti"), 40))),
                    bosEtiket: "Hayır, yeni arıza");
                alanlar.Add((garantiSecim, AlanGenisligi.UcteIki));
            }
            // fotolar is read only inside SaveIntake, so photos chosen at any time before saving
            // are included.
            var (fotoKutu, fotolar) = PdArayuz.FotoSecici("Kabul fotoğrafları", "Dört köşe, kilometre göstergesi ve mevcut çizik/hasarlar. Birden çok fotoğraf seçilebilir.");
            alanlar.Add((fotoKutu, AlanGenisligi.Tam));
            var izgara = Ui.Form(alanlar.ToArray());

            var sutun = Ui.Dikey(12);
            // The last-km hint appears only for a registered vehicle with a recorded last km,
            // alongside the estimated km for today.
            if (arac != null && arac["son_km"] != null)
                sutun.Children.Add(Ui.Ipucu("Kayıtlı son km: " + CY.Veri.Tr.SayiBicim(arac["son_km"]) + " (" + CY.Veri.Tr.TarihBicim(arac["son_km_tarihi"]) + ") · tahmini bugün " + CY.Veri.Tr.SayiBicim(ServiceHelpers.BakimHesapla(app, arac).TahminiKm) + " km"));
            sutun.Children.Add(izgara);
            // Holds the save error banner. SaveIntake clears it at the start of each attempt.
            ContentControl hataAlani = new ContentControl { Focusable = false };
            sayfa.Children.Add(Ui.Kart(sutun, "Kabul bilgileri" + (randevu != null ? " — randevu " + randevu.Metin("randevu_no") : "")));
            sayfa.Children.Add(hataAlani);
            sayfa.Children.Add(PdArayuz.Sira(Ui.Buton("Aracı kabul et ve iş emri aç", "ana", "giris", SaveIntake),
                Ui.Buton("Vazgeç", "hayalet", null, () => ApplyFilters(null, null))));
            // The page is returned here. SaveIntake, declared below, still sees every control and
            // value captured above when the button is pressed later.
            return new SayfaIcerigi(sayfa) { Baslik = "Hızlı araç kabul — " + plakaAdi };

            void SaveIntake()
            {
                hataAlani.Content = null;
                // Clears field markers from the previous attempt so only the current errors show.
                foreach (var kontrol in kontroller.Values) kontrol.Girdi.HataGoster(null);
                long yeniIsEmriId = 0;
                string? kabulHata = null;
                try
                {
                    // The permission check runs before the transaction. Its Hata goes to the
                    // generic catch and is shown as the error text.
                    if (!app.Kimlik.Izin("is_emri", "yaz")) throw new CY.Veri.Hata("Bu işlem için yetkiniz yok. Yöneticinizle görüşün.");
                    // Customer, vehicle, work order, photos and appointment link are written
                    // inside one Islem call, which returns the new work order id. A throw inside
                    // reaches the catch blocks below, so yeniIsEmriId stays 0.
                    yeniIsEmriId = app.Db.Islem(() =>
                    {
                        long aracRef = arac?.Id ?? 0;
                        if (aracRef == 0)
                        {
                            // A chosen existing customer gives its id. When nothing is selected
                            // the value converts to 0, and a new customer is created from the
                            // typed name.
                            long musteriRef = CY.Veri.Cevir.Tam(yeniMusteri?.SeciliDeger);
                            if (musteriRef == 0)
                            {
                                string adUnvan = (yeniAd?.Deger ?? string.Empty).Trim();
                                if (adUnvan.Length == 0) throw new CY.Veri.Hata("Yeni müşterinin adını yazın ya da kayıtlı müşteri seçin.");
                                // The type falls back to the first option when empty. Both consent
                                // switches are stored as 1 or 0, and blank phone or source values
                                // become null.
                                musteriRef = app.Kaydet("musteri", new CY.Veri.Kayit { ["ad_unvan"] = adUnvan, ["tur"] = yeniTur?.SeciliDeger is { Length: > 0 } t ? t : "bireysel",
                                    ["telefon"] = CY.Veri.Cevir.Bos(yeniTelefon?.Deger) ? null : yeniTelefon.Deger,
                                    ["kvkk_onay"] = (yeniKvkk?.Deger ?? false) ? 1 : 0, ["iys_izin"] = (yeniIys?.Deger ?? false) ? 1 : 0,
                                    ["kaynak"] = CY.Veri.Cevir.Bos(yeniKaynak?.Deger) ? null : yeniKaynak.Deger,
                                    ["il"] = "Bursa", ["aktif"] = 1 });
                            }
                            // The new vehicle's last km is the work order's entry km, dated today,
                            // and stays null when no km was entered.
                            object? km = kontroller["giris_km"].Deger;
                            aracRef = app.Kaydet("arac", new CY.Veri.Kayit { ["plaka"] = plakaAdi, ["musteri_id"] = musteriRef,
                                ["marka"] = CY.Veri.Cevir.Bos(yeniMarka?.Deger) ? null : yeniMarka.Deger,
                                ["model"] = CY.Veri.Cevir.Bos(yeniModel?.Deger) ? null : yeniModel.Deger,
                                ["model_yili"] = CY.Veri.Cevir.Bos(yeniYil?.Deger) ? null : yeniYil.Deger,
                                ["yakit"] = CY.Veri.Cevir.Bos(yeniYakit?.Deger) ? null : yeniYakit.Deger,
                                ["son_km"] = CY.Veri.Cevir.NullVeyaBos(km) ? null : km, ["son_km_tarihi"] = CY.Veri.Tr.Bugun(), ["aktif"] = 1 });
                        }
                        // The vehicle is read back so the work order takes its customer id from
                        // the vehicle, for both existing and new vehicles.
                        var araci = app.Bul("arac", aracRef);
                        var kayitDegerleri = new CY.Veri.Kayit
                        {
                            ["arac_id"] = aracRef, ["musteri_id"] = araci.Tam("musteri_id"), ["kabul_tarihi"] = ServiceHelpers.Simdi(), ["durum"] = "kabul"
                        };
                        // The FormAlanlari names do not include arac_id, musteri_id, kabul_tarihi
                        // or durum, so the form values cannot overwrite those four.
                        foreach (var (alanAdi, denetim) in kontroller) kayitDegerleri[alanAdi] = denetim.Deger;
                        if (garantiSecim != null) kayitDegerleri["onceki_is_emri_id"] = garantiSecim.SeciliDeger;
                        long yeniId = app.Kaydet("is_emri", kayitDegerleri);
                        ServiceHelpers.FotolariKaydet(app, fotolar, "is_emri", yeniId);
                        // The appointment is updated only if it has no work order yet, so
                        // reopening the same appointment does not relink it. The update uses the
                        // silent save option.
                        if (randevu != null && randevu.Bos("is_emri_id"))
                            ServiceHelpers.Kodla(() => app.Kaydet("randevu", new CY.Veri.Kayit { ["durum"] = "geldi", ["is_emri_id"] = yeniId, ["arac_id"] = aracRef }, randevu.Id, secenek: CY.Veri.KaydetSecenek.SessizSecenek));
                        return yeniId;
                    });
                }
                catch (CY.Veri.DogrulamaHatasi d)
                {
                    // Each validation error is marked on its control when it belongs to a form
                    // field. Its label is looked up in the work order, vehicle and customer
                    // definitions in turn, falling back to the raw name. Only the first five
                    // errors go into the summary.
                    var ozet = new List<string>();
                    foreach (var (alanAdi, ileti) in d.Hatalar)
                    {
                        if (kontroller.TryGetValue(alanAdi, out var denetim)) denetim.Girdi.HataGoster(ileti);
                        string alanEtiketi = app.Varlik("is_emri").Alan(alanAdi)?.Etiket ?? app.Varlik("arac").Alan(alanAdi)?.Etiket
                            ?? app.Varlik("musteri").Alan(alanAdi)?.Etiket ?? alanAdi;
                        ozet.Add(alanEtiketi + ": " + ileti);
                    }
                    kabulHata = "Kayıt yapılamadı — " + string.Join(" · ", ozet.Take(5));
                }
                catch (CY.Veri.Hata h)
                {
                    kabulHata = h.Message;
                }
                // A failure is shown both in the page banner and as a notification, and nothing
                // else happens.
                if (kabulHata != null)
                {
                    hataAlani.Content = Ui.Uyari(kabulHata, "hata");
                    app.Bildir("hata", kabulHata);
                    return;
                }
                // On success, both changed records are announced before the new work order is
                // opened.
                app.Bildir("basari", "Araç kabul edildi ve iş emri açıldı. Kabul fişini yazdırabilir ya da WhatsApp ile gönderebilirsiniz.");
                KayitIslemleri.Duyur("is_emri", yeniIsEmriId);
                if (randevu != null) KayitIslemleri.Duyur("randevu", randevu.Id);
                Gezgin.Ac("is_emri", yeniIsEmriId);
            }
        }

        /// <summary>
        /// The order here is the form order, and each name must be a work order field because
        /// SaveIntake writes the values under these keys.
        /// </summary>
        static readonly string[] FormAlanlari =
        {
            "giris_km", "yakit_seviyesi", "tahmini_teslim", "musteri_sikayeti", "arac_ici_esyalar", "kabul_hasar_notu",
            "teslim_eden_ad", "teslim_eden_telefon", "servis_danismani_id", "sorumlu_usta_id", "odeme_turu", "hasar_dosyasi_id", "is_turu"
        };
    }
}
