/*
 * Registers six scenario tests with a Davranis runner for the service workflow: totals, approval
 * and delivery rules, quote approval and revision, stock movements, maintenance scheduling with
 * the MoYDeN oil-change record, and insurance claim files. Each test receives an app, seeds
 * records through app.Kaydet, reads them back with Bul, Kalemler or Listele, and checks derived
 * fields with Dogrula. Small private helpers build a customer-and-vehicle pair, turn an expected
 * Hata into a boolean, format past dates and compare decimals within a tolerance. Inside a test
 * the order of Kaydet calls matters, because approval, delivery and cancellation act on the state
 * earlier steps left behind.
 */
using System.Globalization;
using CY.Veri;
using static PlakaDefter.ServiceHelpers;

namespace PlakaDefter;

/// <summary>
/// Servis iş akışı testleri — kalem ve iş emri toplamları, onay aşım kilidi, teslim ön koşulları,
/// teklif onayı ile revizyon, stok bağlantısı, bakım takvimi + MoYDeN yağ değişim kaydı ve hasar dosyası hesapları.
/// </summary>
public static class PdTestler
{
    /// <summary>
    /// Invariant culture makes the yyyy-MM-dd text from GunOnce identical on every machine,
    /// whatever the local date settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Test için bireysel bir müşteri ve ona bağlı bir araç açar; ek alanlar varsayılanların önüne geçer.</summary>
    static (long Mus, long Arac) TestArac(Uygulama app, string plaka, Kayit? ek = null)
    {
        // The customer is saved first because the vehicle below refers to it through musteri_id.
        long mus = app.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Test Müşteri " + plaka, ["tur"] = "bireysel", ["telefon"] = "05321112233", ["aktif"] = 1 }, null,
            null, KaydetSecenek.SessizSecenek);
        // Defaults give a baseline son_km of 50000 dated today, which the tests' giris_km and
        // cikis_km values are chosen against.
        Kayit k = new() { ["plaka"] = plaka, ["musteri_id"] = mus, ["marka"] = "Fiat", ["model"] = "Egea", ["son_km"] = 50000, ["son_km_tarihi"] = Tr.Bugun(), ["aktif"] = 1 };
        if (ek is not null)
        {
            // Caller fields win: the merge starts from a copy of ek and adds only the defaults
            // whose key is missing. For example, ek with son_km 55000 keeps 55000 rather than
            // 50000.
            Kayit birlesik = ek.Kopya();
            foreach (KeyValuePair<string, object?> a in k) if (!birlesik.ContainsKey(a.Key)) birlesik[a.Key] = a.Value;
            k = birlesik;
        }
        long arac = app.Kaydet("arac", k);
        return (mus, arac);
    }

    /// <summary>Verilen kodun Hata fırlattığını doğrular; içerik verilmişse mesajda aranır. true = doğru davranış.</summary>
    static bool HataBekle(Action fn, string icerik = "")
    {
        // Only Hata counts as the expected failure; any other exception type escapes HataBekle.
        // With an empty icerik any Hata passes, otherwise the message must contain it by
        // case-sensitive ordinal match.
        try { fn(); }
        catch (Hata ex) { return icerik.Length == 0 || ex.Message.Contains(icerik, StringComparison.Ordinal); }
        // Reached only when fn ran without throwing, which means the rule under test did not fire.
        return false;
    }

    /// <summary>
    /// Date N days before CY.Veri.Saat.Bugun; GunOnce(100) gives the date 100 days back, used as an
    /// early ilk_km_tarihi.
    /// </summary>
    static string GunOnce(int gun) => CY.Veri.Saat.Bugun.AddDays(-gun).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// The comparison is strict, so with the default 0.01 a difference of exactly 0.01 fails; stock
    /// checks pass 0.001.
    /// </summary>
    static bool Yakin(decimal a, decimal b, decimal tolerans = 0.01m) => Math.Abs(a - b) < tolerans;

    public static void Kaydet(Davranis d)
    {
        d.Test("Kalem ve iş emri toplamları; onay aşım kilidi ve teslim ön koşulları", app =>
        {
            var (mus, arac) = TestArac(app, "06 TST 101");
            // Expected totals: parts 2 × 1000 less 10% = 1800, labour 1.5 × 1200 = 1800, together
            // 3600, plus 20% VAT = 4320.
            long ie = app.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 50100, ["musteri_sikayeti"] = "Test şikâyeti", ["durum"] = "kabul" }, kalemler: new Kayit[]
            {
                new() { ["tur"] = "parca", ["aciklama"] = "Test parça", ["miktar"] = 2, ["birim"] = "adet", ["birim_fiyat"] = 1000, ["iskonto_orani"] = 10, ["kdv_orani"] = 20 },
                new() { ["tur"] = "iscilik", ["aciklama"] = "Test işçilik", ["miktar"] = 1.5m, ["birim"] = "saat", ["birim_fiyat"] = 1200, ["kdv_orani"] = 20 },
            });
            Kayit k = app.Bul("is_emri", ie);
            // Plate and customer are not given to the work order, so this checks they are copied
            // from the vehicle.
            app.Dogrula(k.Metin("plaka") == "06 TST 101" && k.Tam("musteri_id") == mus, "Plaka ve müşteri araçtan gelmeli.");
            app.Dogrula(Yakin(k.Ondalik("parca_toplam"), 1800m), "Parça toplamı 2 × 1000 × %90 = 1.800 olmalı, bulunan: " + Cevir.Metin(k["parca_toplam"]));
            app.Dogrula(Yakin(k.Ondalik("iscilik_toplam"), 1800m), "İşçilik toplamı 1,5 × 1200 = 1.800 olmalı.");
            app.Dogrula(Yakin(k.Ondalik("genel_toplam"), 4320m), "Genel toplam 3.600 + %20 KDV = 4.320 olmalı, bulunan: " + Cevir.Metin(k["genel_toplam"]));
            // No payment has been recorded yet, so kalan must equal genel_toplam.
            app.Dogrula(Yakin(k.Ondalik("kalan"), 4320m), "Ödeme yokken kalan genel toplama eşit olmalı.");

            // Onaylanan toplam 0 iken teslim edilemez (onay aşım kilidi)
            app.Dogrula(HataBekle(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "teslim_edildi", ["cikis_km"] = 50110 }, ie), "onaylanan"),
                "Onaysız toplamla teslim engellenmeliydi (onay aşım kilidi).");

            // Onay notu girilen kalemler onaylanan toplama döner; şimdi işçilik+parça onaylı
            List<Kayit> kal = app.Kalemler("is_emri", ie);
            // Giving every line item a manuel_onay_notu and saving them back is what moves them
            // into onaylanan_toplam, after which the earlier delivery block should no longer
            // apply.
            foreach (Kayit kk in kal) kk["manuel_onay_notu"] = "Müşteri telefonla onayladı";
            // An empty Kayit with the existing id changes only the line items.
            app.Kaydet("is_emri", new Kayit(), ie, kalemler: kal);
            app.Dogrula(Yakin(app.Bul("is_emri", ie).Ondalik("onaylanan_toplam"), 4320m), "Onay notlu kalemler onaylanan toplama girmeli.");

            // Çıkış km < giriş km → kaydedilmez
            app.Dogrula(HataBekle(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "teslim_edildi", ["cikis_km"] = 40000 }, ie), "Çıkış km"),
                "Çıkış km giriş km'den küçükken teslim engellenmeli.");

            // Geçerli teslim → teslim_tarihi + aracın son km'si güncellenir
            app.Kaydet("is_emri", new Kayit { ["durum"] = "teslim_edildi", ["cikis_km"] = 50120 }, ie);
            // This delivery passes because cikis_km 50120 is not below giris_km 50100, unlike the
            // rejected 40000.
            Kayit teslim = app.Bul("is_emri", ie);
            app.Dogrula(teslim.Metin("durum") == "teslim_edildi" && !teslim.Bos("teslim_tarihi"), "İş emri teslim edilmiş olmalı.");
            // Delivery writes cikis_km into the vehicle's son_km.
            app.Dogrula(app.Bul("arac", arac).Tam("son_km") == 50120, "Teslimde aracın son km'si çıkış km olmalı.");

            // Teslim edilmiş iş emri silinemez
            app.Dogrula(HataBekle(() => app.Sil("is_emri", ie), ""), "Teslim edilmiş iş emri silinememeli.");
        });

        d.Test("Teklif kalem kalem onaylanır, kilitlenir, onaylananlar iş emrine aktarılır; ek teklif revizyon açar", app =>
        {
            long arac = TestArac(app, "06 TST 103").Arac;
            // The work order starts without line items; they arrive later from the approved quote.
            long ie = app.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 50100, ["musteri_sikayeti"] = "Frenden ses", ["durum"] = "kabul" });
            long t = app.Kaydet("teklif", new Kayit { ["is_emri_id"] = ie, ["durum"] = "gonderildi" }, kalemler: new Kayit[]
            {
                new() { ["tur"] = "iscilik", ["aciklama"] = "Fren işçiliği", ["miktar"] = 1, ["birim"] = "saat", ["birim_fiyat"] = 1000, ["kdv_orani"] = 20, ["oncelik"] = "zorunlu" },
                new() { ["tur"] = "dis_hizmet", ["aciklama"] = "Rot balans", ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = 500, ["kdv_orani"] = 20, ["oncelik"] = "onerilen" },
            });
            // Sending the quote (durum gonderildi) is expected to move the linked work order into
            // teklif_bekliyor.
            app.Dogrula(app.Bul("is_emri", ie).Metin("durum") == "teklif_bekliyor", "Teklif gönderilince iş emri \"teklif bekliyor\" olmalı.");
            // Setting onaylandi directly must fail; approval goes through TeklifOnayla only.
            app.Dogrula(HataBekle(() => app.Kaydet("teklif", new Kayit { ["durum"] = "onaylandi" }, t), ""), "Onay durumu formdan elle verilememeli.");

            // Her kaleme karar verilmeden onay kaydedilmez
            List<Kayit> kal = app.Kalemler("teklif", t);
            // Decisions are keyed by quote line Id with "onay" or "ret"; only one of the two lines
            // is decided here, so the call must throw.
            app.Dogrula(HataBekle(() => TeklifOnayla(app, t, new Dictionary<long, string> { [kal[0].Id] = "onay" }, "Test Müşteri", "yuz_yuze", "10.0.0.5", "Test"), ""), "Kararı verilmeyen kalem varken onay kaydedilmemeli.");
            // The name and IP passed here are checked below in onaylayan_ad and onay_ip.
            TeklifOnayla(app, t, new Dictionary<long, string> { [kal[0].Id] = "onay", [kal[1].Id] = "ret" }, "Test Müşteri", "yuz_yuze", "10.0.0.5", "Test tarayıcı");
            Kayit onayli = app.Bul("teklif", t);
            // One approved and one rejected line gives kismi_onay, and the quote becomes locked.
            app.Dogrula(onayli.Metin("durum") == "kismi_onay" && onayli.Tam("kilitli") == 1, "Bir onay bir ret → kısmi onay ve kilitli, bulunan: " + onayli.Metin("durum"));
            // Approved amount is the labour line only: 1000 × 1.2 = 1200; the rejected 500 line is
            // excluded.
            app.Dogrula(Yakin(onayli.Ondalik("onaylanan_tutar"), 1200m) && onayli.Metin("onay_ip") == "10.0.0.5" && onayli.Metin("onaylayan_ad") == "Test Müşteri",
                "Onay tutarı (1.200) ve kanıt (ad, IP) kaydedilmeli.");
            List<Kayit> ieKalem = app.Kalemler("is_emri", ie);
            // The copied work-order line points back to its quote line through teklif_kalem_id.
            app.Dogrula(ieKalem.Count == 1 && ieKalem[0].Tam("teklif_kalem_id") == kal[0].Id, "Yalnızca onaylanan kalem iş emrine aktarılmalı.");
            Kayit ieSon = app.Bul("is_emri", ie);
            app.Dogrula(ieSon.Metin("durum") == "onaylandi" && Yakin(ieSon.Ondalik("onaylanan_toplam"), 1200m), "İş emri onaylandı ve onaylanan toplam 1.200 olmalı.");

            // Kilitli teklif değiştirilemez ve silinemez
            List<Kayit> kal2 = app.Kalemler("teklif", t);
            // Changing a price on the locked quote's lines must be refused with a message
            // containing "kilitli".
            kal2[0]["birim_fiyat"] = 2000;
            app.Dogrula(HataBekle(() => app.Kaydet("teklif", new Kayit(), t, kalemler: kal2), "kilitli"), "Kilitli teklifin kalemi değiştirilememeli.");
            app.Dogrula(HataBekle(() => app.Sil("teklif", t), ""), "Kilitli teklif silinememeli.");

            // Reddedilen kaleme karşı ek teklif: revizyon 2, yalnız reddedilen kalem, taslak olarak açılır
            long rev2 = TeklifRevizyon(app, t);
            Kayit t2 = app.Bul("teklif", rev2);
            app.Dogrula(t2.Tam("revizyon") == 2 && app.Kalemler("teklif", rev2).Count == 1 && t2.Metin("durum") == "taslak",
                "Ek teklif revizyon 2 olmalı ve yalnız reddedilen kalemi içermeli.");
        });

        d.Test("Takılan parça stoktan bir kez düşer, iş emri iptal edilince geri gelir", app =>
        {
            // Satış fiyatı alış × (1 + kâr yüzdesi ondalık hali); stoklu parça
            long p = app.Kaydet("parca", new Kayit { ["ad"] = "Test filtresi", ["tur"] = "parca", ["birim"] = "adet", ["alis_fiyati"] = 100, ["kar_orani"] = 50, ["stok_takip"] = 1, ["min_stok"] = 2, ["aktif"] = 1 });
            // Sale price is purchase price plus the margin percentage: 100 × 1.5 = 150.
            app.Dogrula(Yakin(app.Bul("parca", p).Ondalik("satis_fiyati"), 150m), "Satış fiyatı alış × (1 + %50) = 150 olmalı.");

            // 10 adet alış stoğu artırır
            app.Kaydet("stok_hareket", new Kayit { ["parca_id"] = p, ["tur"] = "alis", ["miktar"] = 10, ["birim_fiyat"] = 100 }, null, null, KaydetSecenek.SessizSecenek);
            // Re-reads the part on every call so each check sees the stock as currently stored.
            decimal StokOku() => app.Bul("parca", p).Ondalik("stok_miktari");

            app.Dogrula(Yakin(StokOku(), 10m, 0.001m), "Alıştan sonra stok 10 olmalı.");
            var (_, arac) = TestArac(app, "06 TST 104");
            // The line is marked stokta, not fitted yet, so saving it must leave the stock at 10.
            long ie = app.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 50100, ["musteri_sikayeti"] = "Bakım", ["durum"] = "onaylandi" }, kalemler: new Kayit[]
            {
                new() { ["tur"] = "parca", ["parca_id"] = p, ["aciklama"] = "Test filtresi", ["miktar"] = 3, ["birim"] = "adet", ["birim_fiyat"] = 150, ["kdv_orani"] = 20, ["parca_durumu"] = "stokta", ["manuel_onay_notu"] = "Yüz yüze onay" },
            });
            app.Dogrula(Yakin(StokOku(), 10m, 0.001m), "Takılmadan stok düşmemeli.");
            Kayit k = app.Kalemler("is_emri", ie)[0];
            // Marking the line takildi triggers the deduction: 10 − 3 = 7, and sets stok_dusuldu
            // on the line.
            ParcaDurumAyarla(app, k.Id, "takildi");
            app.Dogrula(Yakin(StokOku(), 7m, 0.001m), "Takılınca stok 7 olmalı, bulunan: " + Tr.SayiKisa(StokOku(), 3));
            app.Dogrula(app.Kalemler("is_emri", ie)[0].Tam("stok_dusuldu") == 1, "Kalemde \"stoktan düşüldü\" işaretlenmeli.");

            // Yeniden kayıt → iki kez düşmemeli
            app.Kaydet("is_emri", new Kayit { ["ic_not"] = "tekrar kayıt" }, ie, kalemler: app.Kalemler("is_emri", ie));
            // Resaving the same lines must keep 7, not 4; stok_dusuldu is what stands between the
            // line and a second deduction.
            app.Dogrula(Yakin(StokOku(), 7m, 0.001m), "Yeniden kayıtta çift düşüm olmamalı.");

            // Bu iş emrinden gelen stok hareketi elle silinemez
            Kayit sh = app.Listele("stok_hareket", new Kosul { ["is_emri_id"] = ie }, null, 1)[0];
            // The movement is found by its is_emri_id; deleting it by hand must be refused.
            app.Dogrula(HataBekle(() => app.Sil("stok_hareket", sh.Id), ""), "İş emrinden gelen stok hareketi elle silinememeli.");

            // İptal → ters hareket, stok geri gelir
            app.Kaydet("is_emri", new Kayit { ["durum"] = "iptal" }, ie);
            // Cancelling posts a reverse movement, so 7 + 3 brings the stock back to 10.
            app.Dogrula(Yakin(StokOku(), 10m, 0.001m), "İptalde ters hareketle stok 10'a dönmeli, bulunan: " + Tr.SayiKisa(StokOku(), 3));
        });

        d.Test("Teslimde araç km / bakım bilgisi güncellenir ve MoYDeN yağ değişim kaydı oluşur", app =>
        {
            // Takılan yağ stoktan düşer ve teslimde MoYDeN kaydına dökülür; 20 lt stok
            long yag = app.Kaydet("parca", new Kayit { ["ad"] = "Test motor yağı 5W-30", ["tur"] = "sarf", ["birim"] = "lt", ["alis_fiyati"] = 200, ["kar_orani"] = 40, ["stok_takip"] = 1, ["yag_mi"] = 1, ["aktif"] = 1 });
            // 20 lt of oil goes into stock so the deduction below can be traced to 16.
            app.Kaydet("stok_hareket", new Kayit { ["parca_id"] = yag, ["tur"] = "alis", ["miktar"] = 20, ["birim_fiyat"] = 200 }, null, null, KaydetSecenek.SessizSecenek);

            // Maintenance periods come through ek and override nothing in the defaults, since
            // those keys are not among them.
            long arac = TestArac(app, "06 TST 105", new Kayit { ["bakim_periyot_km"] = 10000, ["bakim_periyot_ay"] = 12 }).Arac;
            // The oil line is already takildi at creation, so the deduction happens on this first
            // save.
            long ie = app.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 60000, ["is_turu"] = "periyodik_bakim", ["musteri_sikayeti"] = "Periyodik bakım", ["durum"] = "islemde" }, kalemler: new Kayit[]
            {
                new() { ["tur"] = "parca", ["parca_id"] = yag, ["aciklama"] = "Motor yağı", ["miktar"] = 4, ["birim"] = "lt", ["birim_fiyat"] = 280, ["kdv_orani"] = 20, ["parca_durumu"] = "takildi", ["manuel_onay_notu"] = "Onaylı" },
                new() { ["tur"] = "iscilik", ["aciklama"] = "Bakım işçiliği", ["miktar"] = 1, ["birim"] = "saat", ["birim_fiyat"] = 1200, ["kdv_orani"] = 20, ["manuel_onay_notu"] = "Onaylı" },
            });
            // Intake with giris_km 60000, above the default 50000, is expected to update the
            // vehicle's son_km.
            app.Dogrula(app.Bul("arac", arac).Tam("son_km") == 60000, "Kabulde araç son km'si giriş km ile güncellenmeli.");

            // Delivering with atik_yag_litre 3.8 is what produces the MoYDeN oil-change record
            // checked below.
            app.Kaydet("is_emri", new Kayit { ["durum"] = "teslim_edildi", ["cikis_km"] = 60005, ["atik_yag_litre"] = 3.8m }, ie);

            // Araç: son km + son bakım km/tarihi (periyodik bakım) + sonraki bakım km (60.000 + 10.000)
            Kayit araca = app.Bul("arac", arac);
            // For a periyodik_bakim job son_bakim_km takes giris_km 60000, while son_km takes
            // cikis_km 60005.
            app.Dogrula(araca.Tam("son_km") == 60005 && araca.Tam("son_bakim_km") == 60000 && araca.Metin("son_bakim_tarihi") == Tr.Bugun(),
                "Periyodik bakım teslimi son bakım km/tarihini yazmalı.");
            // Next service km is written both to the vehicle and to the work order: 60000 + 10000
            // = 70000.
            app.Dogrula(araca.Tam("sonraki_bakim_km") == 70000 && app.Bul("is_emri", ie).Tam("sonraki_bakim_km") == 70000,
                "Sonraki bakım 60.000 + 10.000 = 70.000 km olmalı (araç ve servis fişi).");

            // MoYDeN yağ değişim kaydı: 4 + 3,8, plaka, km, bekliyor; stok 20 − 4 = 16
            List<Kayit> mo = app.Listele("yag_degisim", new Kosul { ["is_emri_id"] = ie });
            // Filtering by is_emri_id, exactly one record must exist for this delivery.
            app.Dogrula(mo.Count == 1, "Teslimde bir MoYDeN kaydı oluşmalı.");
            // The record's km is giris_km 60000, and new oil litres come from the 4 lt oil line.
            app.Dogrula(Yakin(mo[0].Ondalik("yeni_yag_litre"), 4m) && Yakin(mo[0].Ondalik("atik_yag_litre"), 3.8m) &&
                mo[0].Metin("plaka") == "06 TST 105" && mo[0].Tam("km") == 60000 && mo[0].Metin("bildirim_durumu") == "bekliyor",
                "MoYDeN kaydında plaka, km, 4 lt yeni ve 3,8 lt atık yağ olmalı.");
            // Only the fitted line is deducted: 20 − 4 = 16.
            app.Dogrula(Yakin(app.Bul("parca", yag).Ondalik("stok_miktari"), 16m, 0.001m), "Yağ stoğu 20 − 4 = 16 lt olmalı.");
        });

        d.Test("Km tahminli bakım tarihi: süre ve km hedefinden önce geleni seçilir", app =>
        {
            // 100 günde 5.000 km ortalama; son bakım 60 gün önce 52.000'de → tahmin 62.000, 140 gün sonra
            long arac = TestArac(app, "06 TST 106", new Kayit
            {
                ["ilk_km"] = 50000, ["ilk_km_tarihi"] = GunOnce(100), ["son_km"] = 55000, ["son_km_tarihi"] = Tr.Bugun(),
                ["son_bakim_km"] = 52000, ["son_bakim_tarihi"] = GunOnce(60), ["bakim_periyot_km"] = 10000, ["bakim_periyot_ay"] = 12,
            }).Arac;
            Kayit k = app.Bul("arac", arac);
            // Average daily km comes from first and last readings: (55000 − 50000) / 100 days =
            // 50.
            app.Dogrula(Yakin(k.Ondalik("ort_gunluk_km"), 50m), "Ortalama günlük km (55.000 − 50.000) / 100 = 50 olmalı, bulunan: " + Cevir.Metin(k["ort_gunluk_km"]));
            app.Dogrula(k.Tam("sonraki_bakim_km") == 62000, "Sonraki bakım km 52.000 + 10.000 = 62.000 olmalı.");
            // Km target 62000 leaves 7000 km, which at 50 per day is 140 days; the time target, 60
            // days ago plus 12 months, falls later, so the km estimate is chosen.
            app.Dogrula(k.Metin("sonraki_bakim_tarihi") == Tr.TarihEkle(Tr.Bugun(), 140, "day"),
                "Km tahmini: (62.000 − 55.000) / 50 = 140 gün sonra olmalı, bulunan: " + k.Metin("sonraki_bakim_tarihi"));

            // Son bakım 11 ay önce → süre hedefi (son bakım + 12 ay) km tahmininden önce gelir
            string onceki = Tr.TarihEkle(Tr.Bugun(), -11, "month");
            // With the last service 11 months ago the time target is one month from now, earlier
            // than the km estimate, so it must be chosen instead.
            app.Kaydet("arac", new Kayit { ["son_bakim_tarihi"] = onceki }, arac);
            app.Dogrula(app.Bul("arac", arac).Metin("sonraki_bakim_tarihi") == Tr.TarihEkle(onceki, 12, "month"),
                "Süre hedefi (son bakım + 12 ay) km tahmininden önceyse o seçilmeli.");

            // Yeterli veri yok (30 günden kısa) → varsayılan günlük km (40) kullanılır
            long arac2 = TestArac(app, "06 TST 116", new Kayit { ["ilk_km"] = 80000, ["ilk_km_tarihi"] = GunOnce(10), ["son_km"] = 81000, ["son_km_tarihi"] = Tr.Bugun() }).Arac;
            // A 10-day history is under 30 days, so the sector setting varsayilan_gunluk_km is
            // expected, with 40 as its fallback.
            app.Dogrula(Yakin(app.Bul("arac", arac2).Ondalik("ort_gunluk_km"), app.SektorAyarOndalik("varsayilan_gunluk_km", 40m)),
                "30 günden kısa km geçmişinde varsayılan günlük km kullanılmalı.");
        });

        d.Test("Hasar dosyası: sigortadan beklenen, müşteri katkısı, sigorta alacağı ve otomatik kapanış", app =>
        {
            // The insurer is stored as a customer of type sigorta_sirketi so it can carry its own
            // account balance.
            long sigorta = app.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Test Sigorta A.Ş.", ["tur"] = "sigorta_sirketi", ["aktif"] = 1 }, null, null, KaydetSecenek.SessizSecenek);
            var (mus, arac) = TestArac(app, "06 TST 107");
            // Repair total is 20000 + 20% VAT = 24000, the figure the claim calculations below
            // use.
            long ie = app.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 50100, ["musteri_sikayeti"] = "Kasko hasarı", ["odeme_turu"] = "kasko", ["durum"] = "onaylandi" }, kalemler: new Kayit[]
            {
                new() { ["tur"] = "iscilik", ["aciklama"] = "Kaporta onarımı", ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = 20000, ["kdv_orani"] = 20, ["manuel_onay_notu"] = "Eksper onaylı" },
            });

            // Beklenen = eksper onay − muafiyet; müşteri katkısı = muafiyet + (onarım − onay) → 20.000 ve 4.000
            long dos = app.Kaydet("hasar_dosyasi", new Kayit { ["sigorta_turu"] = "kasko", ["arac_id"] = arac, ["is_emri_id"] = ie, ["sigorta_sirketi_id"] = sigorta, ["durum"] = "onarimda", ["eksper_onay_tutar"] = 22000, ["muafiyet_tutar"] = 2000 });
            Kayit dosya = app.Bul("hasar_dosyasi", dos);
            // Expected from the insurer is the expert-approved 22000 less the 2000 excess.
            app.Dogrula(Yakin(dosya.Ondalik("sigorta_odeme_beklenen"), 20000m), "Beklenen = 22.000 − 2.000 = 20.000 olmalı.");
            // Customer share is the excess plus what the repair exceeds the approval by: 2000 +
            // (24000 − 22000) = 4000.
            app.Dogrula(Yakin(dosya.Ondalik("musteri_katki"), 4000m), "Müşteri katkısı = muafiyet 2.000 + (24.000 − 22.000) = 4.000 olmalı, bulunan: " + Cevir.Metin(dosya["musteri_katki"]));
            // musteri_id was not given to the claim file, so it must come from the vehicle's
            // owner.
            app.Dogrula(dosya.Tam("musteri_id") == mus, "Araç sahibi otomatik yazılmalı.");
            Kayit ieSon = app.Bul("is_emri", ie);
            // Saving the claim file also updates the work order: its link, and musteri_payi as
            // 24000 − 20000 = 4000.
            app.Dogrula(ieSon.Tam("hasar_dosyasi_id") == dos && Yakin(ieSon.Ondalik("musteri_payi"), 4000m), "İş emri hasar dosyasına bağlanmalı, müşteri payı 24.000 − 20.000 = 4.000 olmalı.");

            // Fatura kesildi; 15.000 tahsilat → 5.000 alacak açık kalır, kalan tahsil edilince dosya kapanır
            app.Kaydet("hasar_dosyasi", new Kayit { ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "fatura_kesildi" }, dos);
            // A collection linked by hasar_dosyasi_id with cari_turu sigorta counts toward
            // sigorta_odenen, leaving 20000 − 15000 = 5000 open.
            app.Kaydet("kasa_hareket", new Kayit { ["yon"] = "tahsilat", ["cari_turu"] = "sigorta", ["hasar_dosyasi_id"] = dos, ["tutar"] = 15000, ["odeme_yontemi"] = "havale_eft" }, null, null, KaydetSecenek.SessizSecenek);
            dosya = app.Bul("hasar_dosyasi", dos);
            app.Dogrula(Yakin(dosya.Ondalik("sigorta_odenen"), 15000m) && Yakin(dosya.Ondalik("sigorta_alacak"), 5000m), "Kısmi ödemede alacak 5.000 olmalı, bulunan: " + Cevir.Metin(dosya["sigorta_alacak"]));
            // The same 5000 must show as the insurer's balance through MusteriBakiye.
            app.Dogrula(Yakin(MusteriBakiye(app, app.Bul("musteri", sigorta)), 5000m), "Sigorta şirketi carisinde 5.000 alacak görünmeli.");
            // Collecting the remaining 5000 brings the receivable to zero, which should close the
            // file.
            app.Kaydet("kasa_hareket", new Kayit { ["yon"] = "tahsilat", ["cari_turu"] = "sigorta", ["hasar_dosyasi_id"] = dos, ["tutar"] = 5000, ["odeme_yontemi"] = "havale_eft" }, null, null, KaydetSecenek.SessizSecenek);
            dosya = app.Bul("hasar_dosyasi", dos);
            app.Dogrula(dosya.Metin("durum") == "kapandi" && Math.Abs(dosya.Ondalik("sigorta_alacak")) < 0.01m, "Alacak kapanınca dosya \"kapandı\" olmalı, bulunan: " + dosya.Metin("durum"));
        });
    }
}
