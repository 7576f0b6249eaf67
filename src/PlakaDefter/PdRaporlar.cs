/*
 * Builds the report pages as WPF elements. These cover technician productivity, quote conversion,
 * aging of insurance receivables, aging of customer receivables, stock status and the yearly
 * oil-change list. Each public page method reads records through app.Listele and app.Db, gathers
 * totals in local dictionaries or tuple lists, and renders cards, tables and bar charts with the
 * Ui helpers. Date-ranged pages go through Donemli, which keeps the chosen period in closure
 * variables and redraws only its content area when "Uygula" is pressed. Sigorta and Cari bucket by
 * age with YasDilim and YasDilimi, while Moyden keeps its year in a MoydenState that rebuilds its
 * host on each change.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using Button = System.Windows.Controls.Button;
using ContentControl = System.Windows.Controls.ContentControl;

namespace PlakaDefter;

/// <summary>Raporlar. Yerel <c>Donemli</c>: seçilen dönem "Uygula" butonuyla
/// işlenir.</summary>
public static class PdRaporlar
{
    /// <summary><paramref name="gecikme"/> = vadeden bu yana geçen gün; negatif
    /// ise vadesi gelmemiştir.</summary>
    public static string YasDilimi(int gecikme)
    {
        // Upper bounds are inclusive. For example, 0 and 30 both give "0_30", 31 gives "31_60", 90
        // gives "61_90", 91 gives "90_ustu" and -1 gives "vadesi_gelmedi". The returned ids must
        // match the YasDilim ids, because callers index dictionaries built from YasDilim with this
        // value.
        if (gecikme < 0) return "vadesi_gelmedi";
        if (gecikme <= 30) return "0_30";
        if (gecikme <= 60) return "31_60";
        if (gecikme <= 90) return "61_90";
        return "90_ustu";
    }
    /// <summary>
    /// Used for number-to-text and year parsing so the output and the parsing do not depend on the
    /// thread's culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The order of this array sets the column order of the Cari customer table and the bar order
    /// of both aging charts. The ids are the keys of every bucket dictionary in this class.
    /// </summary>
    private static readonly (string Id, string Etiket)[] YasDilim =
    {
        ("vadesi_gelmedi", "Vadesi gelmemiş"),
        ("0_30", "0–30 gün"),
        ("31_60", "31–60 gün"),
        ("61_90", "61–90 gün"),
        ("90_ustu", "90+ gün"),
    };

    // ------------------------------------------------------- Usta verimliliği

    private static DateTime TarihNesne(string t) => DateTime.ParseExact(t, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the period as "yyyy-MM-dd" strings, which compare correctly with ordinal comparison
    /// because the width is fixed. It calls ciz once for the first render and again on every Apply,
    /// placing the result in the kap host under a card holding the picker row. ek is an optional
    /// extra element appended to that row.
    /// </summary>
    private static UIElement Donemli(string varsayilanBas, Func<string, string, UIElement> ciz, UIElement ek = null)
    {
        var bas = varsayilanBas;
        var bit = Tr.Bugun();
        // Swaps the bounds so the start never comes after the end, for a default start that falls
        // after today.
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        var kap = new ContentControl { Focusable = false };
        var basGirdi = Ui.Tarih(null, TarihNesne(bas));
        basGirdi.Width = 150;
        var bitGirdi = Ui.Tarih(null, TarihNesne(bit));
        bitGirdi.Width = 150;
        Button btn = null;
        void Uygula()
        {
            // If a picker is cleared, the last applied value is reused instead of leaving a blank
            // bound.
            var a = basGirdi.Deger?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? bas;
            var b = bitGirdi.Deger?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? bit;
            // A reversed selection is swapped, so the query always runs from the earlier day to
            // the later one.
            if (string.CompareOrdinal(b, a) < 0) (a, b) = (b, a);
            // Writes the values back so a later Apply with an emptied picker falls back to this
            // period.
            bas = a; bit = b;
            // Only the content host is replaced, so the picker row and its typed values stay as
            // they are.
            kap.Content = ciz(bas, bit);
        }
        btn = Ui.Buton("Uygula", "ikincil", "filtre", Uygula);
        var d = Ui.Yazi("Dönem", false, 13, true, false);
        d.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var arasi = Ui.Yazi("–", true, 13, false, false);
        arasi.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var secimSatiri = PdArayuz.Sira(d, basGirdi, arasi, bitGirdi, btn, ek);
        // Renders the default period once before the page is returned.
        kap.Content = ciz(bas, bit);
        return Ui.Dikey(16, Ui.Kart(secimSatiri), kap);
    }

    /// <summary>
    /// The default period runs from the start of the current month to today.
    /// </summary>
    public static object Usta(Uygulama app, SayfaBaglami baglam)
        => Donemli(Tr.AyBasi(), (bas, bit) => UstaGovde(app, bas, bit));

    /// <summary>
    /// Collects delivered work orders whose teslim_tarihi lies in the period. The 00:00:00 and
    /// 23:59:59 suffixes make both bound days fully inclusive. It then totals jobs, hours, labor,
    /// part profit and bonus for each staff member.
    /// </summary>
    private static UIElement UstaGovde(Uygulama app, string bas, string bit)
    {
        var isler = app.Listele("is_emri", new Kosul
        {
            ["durum"] = "teslim_edildi", ["teslim_tarihi >="] = bas + " 00:00:00", ["teslim_tarihi <="] = bit + " 23:59:59",
        }, orderBy: "teslim_tarihi ASC");
        // ustalar holds one accumulator per personnel id, and sira keeps the name order used for
        // output rows and chart points.
        var ustalar = new Dictionary<long, UstaSatiri>();
        var sira = new List<long>();
        // Only staff with one of these three roles get a row. Lines attributed to anyone else are
        // skipped by the TryGetValue checks below.
        foreach (var p in app.Listele("personel", new Kosul { ["gorev"] = new[] { "usta", "kalfa", "cirak" } }, orderBy: "ad_soyad ASC"))
        {
            ustalar[p.Id] = new UstaSatiri { Record = p };
            sira.Add(p.Id);
        }
        var alisFiyatlari = new Dictionary<long, decimal>();
        foreach (var s in isler)
        {
            var sorumlu = s.Tam("sorumlu_usta_id");
            // A work order counts as collected when its remaining balance is at most 0.01. Only
            // collected orders add to Prim, while hours, labor and profit add up regardless.
            var tahsilEdildi = s.Ondalik("kalan") <= 0.01m;
            // The job count and the measured hours go to the responsible technician only.
            if (ustalar.TryGetValue(sorumlu, out var sorumluSatir))
            {
                sorumluSatir.Is++;
                sorumluSatir.Gercek += s.Ondalik("calisilan_saat");
            }
            foreach (var kalem in app.Kalemler("is_emri", s.Id))
            {
                var personel = kalem.Tam("personel_id");
                // A labor line goes to the person on the line when one is set, and otherwise to
                // the responsible technician. Part lines always go to the responsible technician.
                var kimin = kalem.Metin("tur") == "iscilik" && personel > 0 ? personel : sorumlu;
                if (!ustalar.TryGetValue(kimin, out var satir)) continue;
                if (kalem.Metin("tur") == "iscilik")
                {
                    satir.Saat += kalem.Ondalik("miktar");
                    satir.Iscilik += kalem.Ondalik("tutar");
                    // The labor bonus is the line amount times the person's iscilik_prim_orani
                    // over 100. For example, 1500 of labor at a rate of 10 gives 150.
                    if (tahsilEdildi)
                        satir.Prim += kalem.Ondalik("tutar") * satir.Record.Ondalik("iscilik_prim_orani") / 100;
                }
                else if (kalem.Metin("tur") == "parca" && !kalem.Bos("parca_id"))
                {
                    var parcaId = kalem.Tam("parca_id");
                    // Purchase prices are cached by part id, so each part is queried at most once
                    // per render.
                    if (!alisFiyatlari.TryGetValue(parcaId, out var alis))
                    {
                        alis = app.Db.DegerOndalik("SELECT `alis_fiyati` FROM `parca` WHERE `id` = ?", parcaId);
                        alisFiyatlari[parcaId] = alis;
                    }
                    // Gross profit is the line amount minus quantity times the parca table's
                    // alis_fiyati. For example, 2 pieces billed at 1000 with a purchase price of
                    // 400 give 200. A negative profit lowers Kar and also Prim.
                    var kar = kalem.Ondalik("tutar") - kalem.Ondalik("miktar") * alis;
                    satir.Kar += kar;
                    // The part bonus is profit times parca_prim_orani over 100, so a loss on the
                    // line reduces the bonus.
                    if (tahsilEdildi)
                        satir.Prim += kar * satir.Record.Ondalik("parca_prim_orani") / 100;
                }
            }
        }
        // Runs two count queries per technician. Geri counts work orders accepted in the period
        // whose previous work order was this technician's. Bulgu counts this technician's findings
        // in the period that were added to a quote.
        foreach (var (id, u) in ustalar)
        {
            u.Geri = app.Db.DegerTam("SELECT COUNT(*) FROM `is_emri` y JOIN `is_emri` o ON o.`id` = y.`onceki_is_emri_id` WHERE o.`sorumlu_usta_id` = ? AND y.`kabul_tarihi` >= ? AND y.`kabul_tarihi` <= ?", id, bas + " 00:00:00", bit + " 23:59:59");
            u.Bulgu = app.Db.DegerTam("SELECT COUNT(*) FROM `ariza_bulgu` WHERE `tespit_eden_id` = ? AND `teklife_eklendi` = 1 AND `tarih` >= ? AND `tarih` <= ?", id, bas + " 00:00:00", bit + " 23:59:59");
        }
        var satirlar = new List<object?[]>();
        int toplamIs = 0;
        decimal toplamSaat = 0, toplamIscilik = 0, toplamPrim = 0;
        // Builds the rows in name order and sums the footer totals in the same pass.
        foreach (var id in sira)
        {
            var u = ustalar[id];
            // The warranty column shows the count followed by the share of delivered jobs,
            // computed by YuzdeMetin from Geri over Is.
            satirlar.Add(new object?[]
            {
                u.Record.Metin("ad_soyad"), u.Is.ToString(Inv), Tr.SayiKisa(u.Saat), Tr.SayiKisa(u.Gercek), Tr.ParaBicim(u.Iscilik), Tr.ParaBicim(u.Kar),
                u.Bulgu.ToString(Inv), u.Geri.ToString(Inv) + " · " + ServiceHelpers.YuzdeMetin(u.Geri, u.Is), PdArayuz.Kalin(Tr.ParaBicim(u.Prim), 12.8),
            });
            toplamIs += u.Is;
            toplamSaat += u.Saat;
            toplamIscilik += u.Iscilik;
            toplamPrim += u.Prim;
        }
        // Each chart point is a technician's labor amount rounded to 2 decimals.
        var noktalar = sira.Select(id => (ustalar[id].Record.Metin("ad_soyad"), (double)ServiceHelpers.Yuvarla(ustalar[id].Iscilik, 2))).ToList();
        // The footer leaves measured hours, profit, findings and returns blank (null) and totals
        // only jobs, labor hours, labor amount and bonus.
        var tablo = Ui.Tablo(new TabloSutunu[] { "Usta", "Teslim iş:sag", "İşçilik saati:sag", "Ölçülen saat:sag", "İşçilik tutarı:sag", "Parça brüt kâr:sag", "Onaylanan bulgu:sag", "Garanti geri dönüş:sag", "Prim:sag" }, satirlar,
            new object?[] { "Toplam", toplamIs.ToString(Inv), Tr.SayiKisa(toplamSaat), null, Tr.ParaBicim(toplamIscilik), null, null, null, Tr.ParaBicim(toplamPrim) },
            null, "Usta kaydı yok.", false);
        return Ui.Kart(Ui.Dikey(14,
            Ui.CubukGrafik(noktalar, "para", 180, "ana"),
            tablo,
            Ui.Ipucu("Prim yalnızca teslim edilmiş ve tahsilatı tamamlanmış iş emirlerinden hesaplanır. Ölçülen saat, usta ekranındaki başlat/bitir kayıtlarıdır. Garanti geri dönüş: dönem içinde açılan ve önceki işi bu ustaya ait olan iş emirleri.")),
            "Usta bazında " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit));
    }

    /// <summary>
    /// A mutable accumulator for one technician, filled by the loops in UstaGovde. Record is the
    /// personnel record that supplies the name and both bonus rates. Saat sums the quantities of
    /// labor lines, while Gercek sums the work orders' calisilan_saat.
    /// </summary>
    private sealed class UstaSatiri
    {
        public int Is;
        public decimal Saat;
        public decimal Gercek;
        public decimal Iscilik;
        public decimal Kar;
        public decimal Prim;
        public long Geri;
        public long Bulgu;
        public required Kayit Record { get; init; }
    }

    /// <summary>
    /// The default period is the last 90 days up to today.
    /// </summary>
    public static object Teklif(Uygulama app, SayfaBaglami baglam)
        => Donemli(Tr.TarihEkle(Tr.Bugun(), -90, "day"), (bas, bit) => TeklifGovde(app, bas, bit));

    /// <summary>
    /// Reads the quotes dated within the period, leaving out cancelled ones, and builds the summary
    /// cards plus tables by status, by priority and by preparer.
    /// </summary>
    private static UIElement TeklifGovde(Uygulama app, string bas, string bit)
    {
        var teklifler = app.Listele("teklif", new Kosul
        {
            ["tarih >="] = bas + " 00:00:00", ["tarih <="] = bit + " 23:59:59", ["durum !="] = "iptal",
        }, orderBy: "tarih ASC");
        int gonderilen = 0, kalemOnay = 0, kalemRet = 0;
        decimal genelToplam = 0, onaylananTutar = 0;
        // Maps each priority to a pair of approved count and decided count. Any priority other
        // than "zorunlu" is counted under "onerilen".
        var oncelik = new Dictionary<string, (int onay, int toplam)>(StringComparer.Ordinal)
        { ["zorunlu"] = (0, 0), ["onerilen"] = (0, 0) };
        var sureSaat = new List<double>();
        var durumSay = new List<(string Ad, int Adet)>();
        var danismanlar = new List<(string Ad, decimal Gonderilen, decimal Onaylanan)>();
        foreach (var t in teklifler)
        {
            var durum = t.Metin("durum");
            // Every status, including drafts, is counted here. The linear search keeps statuses in
            // the order first seen.
            var d = durumSay.FindIndex(x => x.Ad == durum);
            if (d < 0) durumSay.Add((durum, 1)); else durumSay[d] = (durum, durumSay[d].Adet + 1);
            // Drafts appear only in the status table and are left out of the sent totals, the
            // advisor totals, the timing and the line decisions.
            if (durum == "taslak") continue;
            gonderilen++;
            genelToplam += t.Ondalik("genel_toplam");
            onaylananTutar += t.Ondalik("onaylanan_tutar");
            // Groups by the creator's display name, with "Sistem" used when the name is blank.
            var ad = app.KullaniciAdi(t.TamVeyaNull("olusturan_id"));
            if (string.IsNullOrWhiteSpace(ad)) ad = "Sistem";
            var k = danismanlar.FindIndex(x => x.Ad == ad);
            if (k < 0) danismanlar.Add((ad, t.Ondalik("genel_toplam"), t.Ondalik("onaylanan_tutar")));
            else danismanlar[k] = (ad, danismanlar[k].Gonderilen + t.Ondalik("genel_toplam"), danismanlar[k].Onaylanan + t.Ondalik("onaylanan_tutar"));
            // The approval time in hours is recorded only when both timestamps are present and
            // parse. A negative difference is clamped to 0.
            if (!t.Bos("gonderim_zamani") && !t.Bos("onay_zamani")
                && Cevir.Tarih(t["onay_zamani"]) is { } kr && Cevir.Tarih(t["gonderim_zamani"]) is { } yz)
                sureSaat.Add(Math.Max(0, (kr - yz).TotalHours));
            foreach (var kalem in app.Kalemler("teklif", t.Id))
            {
                var karar = kalem.Metin("musteri_karari");
                // Lines without a customer decision of "onay" or "ret" are ignored, so the
                // rejection rate is rejected over decided lines. For example, 3 rejected and 9
                // approved gives 3 of 12.
                if (karar is not ("onay" or "ret")) continue;
                if (karar == "onay") kalemOnay++; else kalemRet++;
                var oncelikAnahtari = kalem.Metin("oncelik") == "zorunlu" ? "zorunlu" : "onerilen";
                var (onay, topl) = oncelik[oncelikAnahtari];
                oncelik[oncelikAnahtari] = (onay + (karar == "onay" ? 1 : 0), topl + 1);
            }
        }
        // Falls back to 0 when no quote has both timestamps, and the card then shows a dash
        // instead.
        var ort = sureSaat.Count > 0 ? sureSaat.Average() : 0;
        // Amount conversion is the approved amount over the total of sent quotes.
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Gönderilen teklif", Tr.SayiBicim(gonderilen), "gonder", "mavi", Tr.ParaBicim(genelToplam)),
            Ui.Istatistik("Onaylanan tutar", Tr.ParaBicim(onaylananTutar), "onay", "yesil", "Tutar dönüşümü " + ServiceHelpers.YuzdeMetin(onaylananTutar, genelToplam)),
            Ui.Istatistik("Kalem ret oranı", ServiceHelpers.YuzdeMetin(kalemRet, kalemOnay + kalemRet), "kapat", "turuncu", kalemRet.ToString(Inv) + " / " + (kalemOnay + kalemRet).ToString(Inv) + " kalem"),
            Ui.Istatistik("Ortalama onay süresi", sureSaat.Count > 0 ? ServiceHelpers.SureMetin(ort) : "—", "saat", "mor", "Gönderimden karara"),
        }, 4, 16, 190);
        var durumSatir = durumSay.Select(x => new object?[] { PdArayuz.SecimRozeti(app, "teklif", "durum", x.Ad), x.Adet.ToString(Inv) }).ToList();
        // Always shows the two priority rows in a fixed order, even when their counts are zero.
        var oncelikSatir = new[] { ("zorunlu", "Zorunlu (kırmızı)"), ("onerilen", "Önerilen") }.Select(x => new object?[]
        { x.Item2, oncelik[x.Item1].toplam.ToString(Inv), ServiceHelpers.YuzdeMetin(oncelik[x.Item1].onay, oncelik[x.Item1].toplam) }).ToList();
        var dSatir = danismanlar.Select(x => new object?[] { x.Ad, Tr.ParaBicim(x.Gonderilen), Tr.ParaBicim(x.Onaylanan), ServiceHelpers.YuzdeMetin(x.Onaylanan, x.Gonderilen) }).ToList();
        return Ui.Dikey(16,
            ozet,
            Ui.Izgara(new UIElement[]
            {
                Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Durum", "Adet:sag" }, durumSatir, emptyText: "Teklif yok."), "Durumlara göre"),
                Ui.Kart(Ui.Tablo(new TabloSutunu[] { new("Öncelik", false, "*", 0, true), new TabloSutunu("Karar verilen", true, "Auto", 0, false), new TabloSutunu("Onay oranı", true, "Auto", 0, false) }, oncelikSatir, emptyText: "Kayıt bulunamadı."), "Önceliğe göre onay"),
                Ui.Kart(Ui.Tablo(new TabloSutunu[] { new("Hazırlayan", false, "*", 0, true), new TabloSutunu("Gönderilen", true, "Auto", 0, false), new TabloSutunu("Onaylanan", true, "Auto", 0, false), new TabloSutunu("Oran", true, "Auto", 0, false) }, dSatir, emptyText: "Gönderilmiş teklif yok."), "Danışmana göre"),
            }, 3, 16, 300));
    }

    /// <summary>
    /// Lists damage files that are not closed or rejected, ordered by invoice date. It totals them
    /// per insurer and adds up receivables by age since the invoice date.
    /// </summary>
    public static object Sigorta(Uygulama app, SayfaBaglami baglam)
    {
        var dosyalar = app.Listele("hasar_dosyasi", new Kosul { ["durum not in"] = new[] { "kapandi", "reddedildi" } }, orderBy: "fatura_tarihi ASC");
        var sirketler = new List<(string Ad, long Id, int Dosya, decimal Talep, decimal Eksper, decimal Muafiyet, decimal Alacak)>();
        var dilimToplam = YasDilim.ToDictionary(d => d.Id, _ => 0m);
        var satirlar = new List<object?[]>();
        var bugun = Tr.Bugun();
        foreach (var k in dosyalar)
        {
            var alacak = k.Ondalik("sigorta_alacak");
            // Faturası kesilmemiş dosya yaşlandırma toplamına girmez.
            var faturalandi = !k.Bos("fatura_tarihi");
            // A file without an invoice date gets -1 and the not-yet-due bucket. Its receivable
            // still goes into the insurer totals but not into the aging totals.
            var gecen = faturalandi ? Tr.GunFarki(k["fatura_tarihi"], bugun) : -1;
            var dilim = faturalandi ? YasDilimi(gecen) : "vadesi_gelmedi";
            var sirket = k.Bos("sigorta_sirketi_id") ? "Belirtilmemiş" : app.GorunumAdi("musteri", k.Tam("sigorta_sirketi_id"));
            // Groups by insurer id using a linear search. On each update the group name is
            // replaced with the current file's display name.
            var i = sirketler.FindIndex(x => x.Id == k.Tam("sigorta_sirketi_id"));
            if (i < 0) { sirketler.Add((sirket, k.Tam("sigorta_sirketi_id"), 0, 0, 0, 0, 0)); i = sirketler.Count - 1; }
            var s = sirketler[i];
            // Value tuples in a list are read as copies, so the updated tuple must be written back
            // through the indexer.
            sirketler[i] = (sirket, s.Id, s.Dosya + 1, s.Talep + k.Ondalik("servis_talep_tutar"), s.Eksper + k.Ondalik("eksper_onay_tutar"), s.Muafiyet + k.Ondalik("muafiyet_tutar"), s.Alacak + alacak);
            if (faturalandi) dilimToplam[dilim] += alacak;
            satirlar.Add(new object?[] { PdArayuz.Kalin(k.Metin("dosya_no"), 12.8), sirket, app.GorunumAdi("arac", k.Tam("arac_id")), PdArayuz.SecimRozeti(app, "hasar_dosyasi", "durum", k["durum"]), Tr.TarihBicim(k["fatura_tarihi"]), faturalandi ? (object)(gecen.ToString(Inv) + " gün") : Ui.Yazi("fatura yok", true, 12.5, false, false), PdArayuz.Kalin(Tr.ParaBicim(alacak), 12.8) });
        }
        var satirSirket = sirketler.Select(s => new object?[] { s.Ad, s.Dosya.ToString(Inv), Tr.ParaBicim(s.Talep), Tr.ParaBicim(s.Eksper), ServiceHelpers.YuzdeMetin(s.Eksper, s.Talep), Tr.ParaBicim(s.Muafiyet), PdArayuz.Kalin(Tr.ParaBicim(s.Alacak), 12.8) }).ToList();
        // The chart leaves out the not-yet-due bucket, which gets no amounts in this method.
        var noktalar = YasDilim.Where(d => d.Id != "vadesi_gelmedi").Select(d => (d.Etiket, (double)ServiceHelpers.Yuvarla(dilimToplam[d.Id], 2))).ToList();
        // Ortalama tahsil süresi kapanan dosyalardaki sigorta tahsilatından hesaplanır.
        var odenen = app.Listele("hasar_dosyasi", new Kosul { ["durum"] = "kapandi", ["fatura_tarihi !="] = null }, limit: 200);
        var gecikme = new List<int>();
        foreach (var dos in odenen)
        {
            // Takes the latest insurance cash movement for the file and counts the days from
            // invoice to that date, clamped at 0. Files with no such movement are skipped.
            var t = app.Db.DegerMetin("SELECT MAX(`tarih`) FROM `kasa_hareket` WHERE `hasar_dosyasi_id` = ? AND `cari_turu` = 'sigorta'", dos.Id);
            if (t != null) gecikme.Add(Math.Max(0, Tr.GunFarki(dos["fatura_tarihi"], ServiceHelpers.Gun(t))));
        }
        // The average sentence is added only when at least one closed file produced a value.
        var aciklama = "Faturası kesilmiş açık dosyalarda sigorta alacağının fatura tarihinden bu yana geçen güne göre dağılımı."
            + (gecikme.Count > 0 ? " Kapanan dosyalarda ortalama tahsil süresi: " + Tr.SayiKisa((decimal)gecikme.Average(), 1) + " gün." : "");
        // The open-file rows were added one per file in dosyalar order, so the row index opens the
        // matching file.
        return Ui.Dikey(16,
            Ui.Kart(Ui.Dikey(10, Ui.CubukGrafik(noktalar, "para", 180, "ana"), Ui.Yazi(aciklama, true, 12.5, false, true)), "Sigorta alacağı yaşlandırması"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Sigorta şirketi", "Açık dosya:sag", "Talep:sag", "Eksper onayı:sag", "Onay oranı:sag", "Muafiyet:sag", "Alacak:sag" }, satirSirket, emptyText: "Açık hasar dosyası yok."), "Şirkete göre"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Dosya", false, "Auto", 0, false), "Şirket", "Araç", new TabloSutunu("Durum", false, "Auto", 0, false), new TabloSutunu("Fatura", false, "Auto", 0, false), new TabloSutunu("Gün", false, "Auto", 0, false), "Alacak:sag" }, satirlar,
                onOpenRow: i => Gezgin.Ac("hasar_dosyasi", dosyalar[i].Id), emptyText: "Açık hasar dosyası yok."), "Açık dosyalar"));
    }

    /// <summary>
    /// Lists delivered work orders with a remaining balance above 0.009 and ages each balance from
    /// its due date, per customer and overall.
    /// </summary>
    public static object Cari(Uygulama app, SayfaBaglami baglam)
    {
        var islerListe = app.Listele("is_emri", new Kosul { ["durum"] = "teslim_edildi", ["kalan >"] = 0.009m }, orderBy: "teslim_tarihi ASC");
        var musteri = new List<(string Ad, long Id, Dictionary<string, decimal> D)>();
        var dilimToplam = YasDilim.ToDictionary(d => d.Id, _ => 0m);
        var satirlar = new List<object?[]>();
        var bugun = Tr.Bugun();
        foreach (var i in islerListe)
        {
            var m = app.Bul("musteri", i.Tam("musteri_id"));
            // The due date is the delivery day plus the customer's vade_gun, or plus 0 when the
            // customer is not found. For example, a delivery on day D with 30 days of terms falls
            // due on D+30.
            var vade = Tr.TarihEkle(ServiceHelpers.Gun(i["teslim_tarihi"]), (int)(m?.Tam("vade_gun") ?? 0), "day");
            var gecen = Tr.GunFarki(vade, bugun);
            var dilim = YasDilimi(gecen);
            var kalan = i.Ondalik("kalan");
            dilimToplam[dilim] += kalan;
            var ad = m?.Metin("ad_unvan") ?? "?";
            var j = musteri.FindIndex(x => x.Id == i.Tam("musteri_id"));
            // A customer's bucket dictionary is created on first sight with every YasDilim id set
            // to 0, so the indexing below cannot miss a key.
            if (j < 0) { musteri.Add((ad, i.Tam("musteri_id"), YasDilim.ToDictionary(d => d.Id, _ => 0m))); j = musteri.Count - 1; }
            musteri[j].D[dilim] += kalan;
            // The overdue days are highlighted only when positive, and a dash is shown otherwise.
            satirlar.Add(new object?[] { PdArayuz.Kalin(i.Metin("is_emri_no"), 12.8), ad, i.Metin("plaka"), Tr.TarihBicim(i["teslim_tarihi"]), Tr.TarihBicim(vade), gecen > 0 ? PdArayuz.Renkli(gecen.ToString(Inv) + " gün", "DangerBrush", 12.8, false, false) : Ui.Yazi("—", true, 12.8, false, true), PdArayuz.Kalin(Tr.ParaBicim(kalan), 12.8) });
        }
        // Each customer row holds the name, then one cell per bucket in YasDilim order (blank when
        // zero), then the customer's total.
        var satirMusteri = musteri.Select(x =>
        {
            var satir = new List<object?> { PdArayuz.Kalin(x.Ad, 12.8) };
            satir.AddRange(YasDilim.Select(d => x.D[d.Id] > 0 ? Tr.ParaBicim(x.D[d.Id]) : ""));
            satir.Add(PdArayuz.Kalin(Tr.ParaBicim(x.D.Values.Sum()), 12.8));
            return satir.ToArray();
        }).ToList();
        var toplamMusteri = new List<object?> { "Toplam" };
        toplamMusteri.AddRange(YasDilim.Select(d => Tr.ParaBicim(dilimToplam[d.Id])));
        toplamMusteri.Add(Tr.ParaBicim(dilimToplam.Values.Sum()));
        var sutunlar = new List<TabloSutunu> { "Müşteri" };
        sutunlar.AddRange(YasDilim.Select(d => new TabloSutunu(d.Etiket, true, "Auto", 0, false)));
        sutunlar.Add(new TabloSutunu("Toplam", true, "Auto", 0, false));
        var noktalar = YasDilim.Select(d => (d.Etiket, (double)ServiceHelpers.Yuvarla(dilimToplam[d.Id], 2))).ToList();

        // The footer row is passed only when there are customer rows. Both tables open records by
        // row index, which lines up with musteri and islerListe because the rows were built in
        // that order.
        return Ui.Dikey(16,
            Ui.Kart(Ui.Dikey(12, Ui.CubukGrafik(noktalar, "para", 180, "ana"), Ui.Tablo(sutunlar, satirMusteri, satirMusteri.Count > 0 ? toplamMusteri : null,
                onOpenRow: i => Gezgin.Ac("musteri", musteri[i].Id), emptyText: "Kalan bakiyesi olan teslim edilmiş iş emri yok.")), "Müşteri bazında"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("İş emri", false, "Auto", 0, false), "Müşteri", new TabloSutunu("Plaka", false, "Auto", 0, false), new TabloSutunu("Teslim", false, "Auto", 0, false), new TabloSutunu("Vade", false, "Auto", 0, false), new TabloSutunu("Gecikme", false, "Auto", 0, false), "Kalan:sag" }, satirlar,
                    onOpenRow: i => Gezgin.Ac("is_emri", islerListe[i].Id), emptyText: "Açık bakiye yok."), "İş emirleri"));
    }

    /// <summary>
    /// Summarises the active, stock-tracked parts: their purchase value, the critical list, the top
    /// parts issued in the last 90 days and the parts idle for 90 days.
    /// </summary>
    public static object Stok(Uygulama app, SayfaBaglami baglam)
    {
        var stok = app.Listele("parca", new Kosul { ["aktif"] = 1, ["stok_takip"] = 1 }, orderBy: "ad ASC");
        // Negative stock counts as 0 in the purchase value.
        var deger = stok.Sum(p => Math.Max(0, p.Ondalik("stok_miktari")) * p.Ondalik("alis_fiyati"));
        var kritikListe = ServiceHelpers.KritikStok(app);
        // kritikListe is kept so that the row index opens the same part that was shown.
        var kritik = kritikListe.Select(p => (object?[])[p.Metin("ad"), p.Metin("oem_no"), p.Metin("raf_yeri"), PdArayuz.Renkli(Tr.SayiKisa(p["stok_miktari"]), "DangerBrush", 12.8, true, false), Tr.SayiKisa(p["min_stok"]),
            p.Bos("tedarikci_id") ? "" : app.GorunumAdi("tedarikci", p.Tam("tedarikci_id")) ]).ToList();
        // The threshold is 90 days ago, written in the same "yyyy-MM-dd HH:mm:ss" form as the
        // stored timestamps so that ordinal comparison orders them correctly.
        var esik = Saat.Simdi.AddDays(-90).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var hareketsiz = new List<object?[]>();
        foreach (var p in stok)
        {
            // Parts with zero or negative stock are never listed as idle.
            if (p.Ondalik("stok_miktari") <= 0) continue;
            // A part is idle when its latest non-purchase movement is missing or older than the
            // threshold.
            var son = app.Db.DegerMetin("SELECT MAX(`tarih`) FROM `stok_hareket` WHERE `parca_id` = ? AND `tur` <> 'alis'", p.Id);
            if (son == null || string.CompareOrdinal(son, esik) < 0)
                hareketsiz.Add(new object?[] { p.Metin("ad"), Tr.SayiKisa(p["stok_miktari"]), Tr.ParaBicim(p.Ondalik("stok_miktari") * p.Ondalik("alis_fiyati")), son == null ? "hiç kullanılmadı" : Tr.TarihBicim(son) });
        }
        // Sums the negated quantities of work-order issues since the threshold for each part and
        // keeps the 10 largest.
        var cikis = app.Db.Satirlar("SELECT `parca_id`, SUM(-`miktar`) AS adet, COUNT(*) AS kez FROM `stok_hareket` WHERE `tur` = 'is_emri_cikis' AND `tarih` >= ? GROUP BY `parca_id` ORDER BY adet DESC LIMIT 10", esik);
        var satirCikis = cikis.Select(r => (object?[])[app.GorunumAdi("parca", r.Tam("parca_id")), Tr.SayiKisa(r["adet"]), r.Tam("kez").ToString(Inv)]).ToList();
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Stok değeri (alış)", Tr.ParaBicim(deger), "depo", "mavi", stok.Count.ToString(Inv) + " stok takipli parça"),
            Ui.Istatistik("Kritik stok", kritik.Count.ToString(Inv), "uyari", kritik.Count > 0 ? "kirmizi" : "yesil", "Stok < en az miktar"),
            Ui.Istatistik("90 gündür hareketsiz", hareketsiz.Count.ToString(Inv), "saat", "turuncu"),
        }, 3, 16, 200);
        // The shortcut button is built only when the user may open the parça-takip page. Otherwise
        // null is passed and no button appears.
        var takip = PdArayuz.SayfaIzinli(app, "parca-takip") ? Ui.Buton("Parça takibi", "hayalet", "kutu", () => Gezgin.Sayfa("parca-takip", null)) : null;

        return Ui.Dikey(16,
            ozet,
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Parça", "OEM no", new TabloSutunu("Raf", false, "Auto", 0, false), "Stok:sag", "En az:sag", "Tedarikçi" }, kritik,
                onOpenRow: i => Gezgin.Ac("parca", kritikListe[i].Id), emptyText: "Kritik stokta parça yok."), "Kritik stok (sipariş listesi)", takip),
            Ui.Izgara(new UIElement[]
            {
                Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Parça", "Kullanılan:sag", "İş emri:sag" }, satirCikis, emptyText: "Son 90 günde çıkış yok."), "En çok kullanılan (90 gün)"),
                Ui.Kart(Ui.Tablo(new TabloSutunu[] { "Parça", "Stok:sag", "Değer:sag", new TabloSutunu("Son kullanım", false, "Auto", 0, false) }, hareketsiz,
                    emptyText: "Hareketsiz parça yok."), "Hareketsiz parçalar"),
            }, 2, 16, 380));
    }

    // ------------------------------------------------------------ MoYDeN

    /// <summary>Yıl, bağlamdaki <c>yil</c> değerinden alınır; geçerli değer yoksa
    /// içinde bulunulan yıldır.</summary>
    public static object Moyden(Uygulama app, SayfaBaglami baglam)
    {
        // The year defaults to the current year and is replaced by the context's yil only when it
        // is an integer from 2000 to 2100.
        var durum = new MoydenState { app = app, yil = Saat.Simdi.Year };
        var secili = baglam.Al("yil");
        if (secili != null && int.TryParse(secili, NumberStyles.Integer, Inv, out var k) && k is >= 2000 and <= 2100) durum.yil = k;
        // The same host is returned and reused, and each Refresh replaces its content in place.
        durum.Host = new ContentControl { Focusable = false };
        durum.Refresh();
        return durum.Host;
    }

    /// <summary>
    /// Builds the year's oil-change page. yilDegisti is called with a newly picked year, and yenile
    /// redraws the same year after the bulk update.
    /// </summary>
    private static UIElement MoydenGovde(Uygulama app, int yil, Action<int> yilDegisti, Action yenile)
    {
        // The bounds are plain dates, which cover the whole year from its first day to its last.
        var kosul = new Kosul { ["tarih >="] = yil.ToString(Inv) + "-01-01", ["tarih <="] = yil.ToString(Inv) + "-12-31" };
        var kayitlar = app.Listele("yag_degisim", kosul, orderBy: "tarih ASC");
        var plakalar = new HashSet<string>(StringComparer.Ordinal);
        decimal yeni = 0, atik = 0;
        int bekliyor = 0;
        // The month labels are the first three characters of each month name.
        var aylar = Enumerable.Range(1, 12).Select(a => Tr.AltMetin(Tr.AyAdi(a), 0, 3)).ToList();
        var aylikToplam = new decimal[12];
        var satirlar = new List<object?[]>();
        foreach (var y in kayitlar)
        {
            plakalar.Add(y.Metin("plaka"));
            yeni += y.Ondalik("yeni_yag_litre");
            atik += y.Ondalik("atik_yag_litre");
            if (y.Metin("bildirim_durumu") == "bekliyor") bekliyor++;
            // The month is read from characters 5 and 6 of the tarih text. For example, "-07-"
            // gives 7 and index 6. Values outside 1 to 12 are skipped.
            var ayNo = (int)Cevir.Tam(Tr.AltMetin(y.Metin("tarih"), 5, 2));
            if (ayNo >= 1 && ayNo <= 12)
                aylikToplam[ayNo - 1] += y.Ondalik("atik_yag_litre");
            satirlar.Add(new object?[] { Tr.TarihBicim(y["tarih"]), PdArayuz.Kalin(y.Metin("plaka"), 12.8), Tr.SayiBicim(y["km"]), y.Metin("yag_urun"), Tr.SayiKisa(y["yeni_yag_litre"]), Tr.SayiKisa(y["atik_yag_litre"]), PdArayuz.SecimRozeti(app, "yag_degisim", "bildirim_durumu", y["bildirim_durumu"]) });
        }
        // Offers the current year and the four years before it.
        var yilSecim = Ui.Secim(null, Enumerable.Range(0, 5).Select(i => Saat.Simdi.Year - i).Select(x => new SecimOgesi(x.ToString(Inv), x.ToString(Inv))), yil.ToString(Inv));
        yilSecim.Width = 110;
        // Only a parseable year different from the shown one triggers a rebuild.
        yilSecim.Kutu.SelectionChanged += (_, _) => { if (int.TryParse(yilSecim.SeciliDeger, NumberStyles.Integer, Inv, out var y2) && y2 != yil) yilDegisti(y2); };

        // The export uses the records already loaded for this year.
        var indir = Ui.Buton("Excel / CSV indir", "hayalet", "indir", () => MoydenAktar(app, yil, kayitlar));
        var satir = PdArayuz.Sira(Ui.Yazi("Yıl", false, 13, true, false), yilSecim, indir);

        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Yağ değişimi yapılan araç", Tr.SayiBicim(plakalar.Count), "arac", "mavi", kayitlar.Count.ToString(Inv) + " değişim"),
            Ui.Istatistik("Yeni motor yağı", Tr.SayiKisa(yeni, 1) + " lt", "damla", "yesil"),
            Ui.Istatistik("Atık motor yağı", Tr.SayiKisa(atik, 1) + " lt", "geri_donusum", "turuncu"),
            Ui.Istatistik("Bildirim bekleyen", Tr.SayiBicim(bekliyor), "uyari", bekliyor > 0 ? "kirmizi" : "yesil"),
        }, 4, 16, 190);

        var noktalar = aylar.Select((a, i) => (a, (double)aylikToplam[i])).ToList();
        // Bekleyen kayıtlar yetkili kullanıcı tarafından toplu olarak
        // "sisteme girildi" işaretlenebilir.
        UIElement? aksiyon = null;
        // The bulk action appears only when something is pending and the user has write
        // permission.
        if (bekliyor > 0 && app.Kimlik.Izin("yag_degisim", "yaz")) aksiyon = Ui.Buton("Bekleyenleri \"sisteme girildi\" işaretle", "ikincil", "tik", () =>
        {
            if (!Ileti.Sor("Bu yılın bekleyen tüm kayıtları \"Sisteme girildi\" olarak işaretlensin mi?", "Onay", "Evet", "Hayır")) return;
            var n = 0;
            // All updates run inside one app.Db.Islem call wrapped by PdArayuz.Dene. The success
            // notice and the announcement appear only when Dene returns true. The "+" adds the
            // pending status to the year's range condition.
            if (PdArayuz.Dene(app, () => app.Db.Islem(() =>
            {
                foreach (var y in app.Listele("yag_degisim", kosul + new Kosul { ["bildirim_durumu"] = "bekliyor" }))
                {
                    app.Kaydet("yag_degisim", new Kayit { ["bildirim_durumu"] = "sisteme_girildi", ["bildirim_tarihi"] = Tr.Bugun() }, y.Id, null, KaydetSecenek.SessizSecenek);
                    n++;
                }
            })))
            {
                app.Bildir("basari", n.ToString(Inv) + " kayıt \"Sisteme girildi\" olarak işaretlendi.");
                KayitIslemleri.Duyur("yag_degisim", 0);
            }
            // Redraws whether or not the update succeeded.
            yenile();
        });
        // The footer appears only when there are rows, and the row index opens the matching record
        // in kayitlar.
        var tablo = Ui.Tablo(new TabloSutunu[] { new("Tarih", false, "Auto", 0, false), new("Plaka", false, "Auto", 0, false), "Km:sag", "Yağ", "Yeni (lt):sag", "Atık (lt):sag", new("Bildirim", false, "Auto", 0, false) }, satirlar,
            satirlar.Count > 0 ? new object?[] { "Toplam", null, null, null, Tr.SayiKisa(yeni), Tr.SayiKisa(atik), null } : null,
            onOpenRow: i => Gezgin.Ac("yag_degisim", kayitlar[i].Id), emptyText: yil.ToString(Inv) + " yılında yağ değişim kaydı yok.");

        return Ui.Dikey(16, Ui.Kart(Ui.Dikey(14,
            satir, ozet,
            Ui.CubukGrafik(noktalar, "sayi", 140, "ana"),
            Ui.Uyari("Atık Yağların Yönetimi Yönetmeliği gereği MoYDeN noktası plaka, km, yeni ve atık yağ miktarını kaydeder; yıllık atık beyanı 1 Ocak – 31 Mart arasında Bakanlığın Atık Yönetim Uygulaması üzerinden verilir. Bu liste bildirim için hazır veridir; sisteme aktarım program dışından yapılır.", "bilgi"))),
            Ui.Kart(tablo, "Yağ değişim kayıtları — " + yil.ToString(Inv), aksiyon));
    }

    /// <summary>
    /// Exports the loaded rows with a comma as the decimal separator in the litre columns.
    /// </summary>
    private static void MoydenAktar(Uygulama app, int yil, List<Kayit> kayitlar)
    {
        var sutun = new[] { "Tarih", "Plaka", "Km", "Yağ", "Yeni yağ (lt)", "Atık yağ (lt)", "Bildirim durumu", "Bildirim tarihi", "İş emri" };
        DisaAktar.Tablo(app, "moyden-yag-degisim-" + yil.ToString(Inv),
            "MoYDeN",
            sutun,
            kayitlar.Select(y => new object?[]
            {
                Tr.TarihBicim(y["tarih"]), y.Metin("plaka"), y.Tam("km"), y.Metin("yag_urun"),
                Cevir.Metin(y["yeni_yag_litre"]).Replace('.', ','), Cevir.Metin(y["atik_yag_litre"]).Replace('.', ','),
                app.Goster("yag_degisim", "bildirim_durumu", y["bildirim_durumu"]), Tr.TarihBicim(y["bildirim_tarihi"]),
                y.Bos("is_emri_id") ? "" : app.GorunumAdi("is_emri", y.Tam("is_emri_id")),
            }).ToList());
    }

    /// <summary>
    /// Holds the host, the app and the selected year. Refresh rebuilds the content, passing a
    /// callback that stores a new year and refreshes, along with Refresh itself as the reload
    /// action. Host must be set before the first Refresh.
    /// </summary>
    private sealed class MoydenState
    {
        public ContentControl Host;
        public Uygulama app;
        public int yil;

        internal void Refresh()
        {
            Host.Content = MoydenGovde(app, yil, yeni =>
            {
                yil = yeni;
                Refresh();
            }, Refresh);
        }
    }
}
