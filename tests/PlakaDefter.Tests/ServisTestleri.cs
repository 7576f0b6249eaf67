/*
 * Exercises the service workflows against the shared demo database: some tests only read the
 * seeded data, while others build their own customer, vehicle and work order through YeniIsEmri,
 * drive ServiceHelpers or App.Kaydet, and then read back the fields that saving derived. Because
 * every class in the "demo" collection shares one DemoVerisi instance, records persist across
 * tests, so each test uses its own plate and checks only rows it created or relative counts.
 */
using CY.Veri;

namespace PlakaDefter.Tests;

/// <summary>Servis akışları demo verisi üzerinde: tohumlama, teklifler, süre, hatırlatmalar, silme ve dosya taşıma, WhatsApp, usta ve garanti, ekran senaryoları.</summary>
[Collection("demo")]
public sealed class ServisTestleri(DemoVerisi demo)
{
    /// <summary>
    /// One Uygulama per collection fixture; tests never reopen it, so writes from earlier tests
    /// remain visible here.
    /// </summary>
    Uygulama App => demo.App;

    /// <summary>Demo müşterisinin yanına bir araç ve açık bir iş emri açar.</summary>
    long YeniIsEmri(string plaka, params Kayit[] kalemler)
    {
        // The mobile-format phone matters for the WhatsApp test, and each call adds a fresh
        // customer because the plate differs.
        long mus = App.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Test " + plaka, ["tur"] = "bireysel", ["telefon"] = "05321112233", ["aktif"] = 1 });
        long arac = App.Kaydet("arac", new Kayit { ["plaka"] = plaka, ["musteri_id"] = mus, ["marka"] = "Fiat", ["model"] = "Egea", ["son_km"] = 40000, ["son_km_tarihi"] = Tr.Bugun(), ["aktif"] = 1 });
        // The given line items are saved together with the work order in the same Kaydet call.
        return App.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 40100, ["musteri_sikayeti"] = "Test", ["durum"] = "kabul" }, kalemler: kalemler);
    }

    /// <summary>
    /// A line without onayNotu counts as unapproved; the overrun test relies on that difference.
    /// </summary>
    static Kayit Kalem(string aciklama, decimal fiyat, string? onayNotu = null) => new()
    {
        ["tur"] = "iscilik", ["aciklama"] = aciklama, ["miktar"] = 1, ["birim"] = "saat", ["birim_fiyat"] = fiyat, ["kdv_orani"] = 20, ["manuel_onay_notu"] = onayNotu,
    };

    [Fact]
    public void Demo_ekranlarin_dayandigi_veriyi_birakir()
    {
        // Requiring at least five distinct statuses checks that the demo spread open work across
        // the board's stages instead of piling it into one.
        var acik = App.Listele("is_emri", new Kosul { ["durum"] = ServiceHelpers.Acik });
        Assert.True(acik.Select(k => k.Metin("durum")).Distinct().Count() >= 5, "panonun aşamalarına dağılmış açık işler");

        var teslim = App.Listele("is_emri", new Kosul { ["durum"] = "teslim_edildi" });
        Assert.NotEmpty(teslim);
        // For every delivered order, kalan must equal musteri_payi minus odenen to two decimals.
        Assert.All(teslim, k => Assert.Equal(k.Ondalik("musteri_payi") - k.Ondalik("odenen"), k.Ondalik("kalan"), 2));

        Assert.NotEmpty(App.Listele("teklif", new Kosul { ["durum"] = "kismi_onay", ["kilitli"] = 1 }));

        var dosya = App.Listele("hasar_dosyasi", new Kosul { ["durum"] = "odeme_bekleniyor" }).First();
        Assert.True(dosya.Ondalik("sigorta_alacak") > 0.009m);
        Assert.True(ServiceHelpers.MusteriBakiye(App, App.Bul("musteri", dosya.Tam("sigorta_sirketi_id"))!) >= dosya.Ondalik("sigorta_alacak"));

        Assert.True(App.Db.DegerTam("SELECT COUNT(*) FROM `is_emri_kalem` WHERE `stok_dusuldu` = 1") > 0);
        // Per non-cancelled work order and part, the quantity on stock-deducted lines must equal
        // the negated sum of that order's stock movements; the query counts mismatching groups, so
        // zero means none.
        Assert.Equal(0, App.Db.DegerTam(
            "SELECT COUNT(*) FROM (SELECT k.`is_emri_id` ie, k.`parca_id` p, SUM(k.`miktar`) m FROM `is_emri_kalem` k JOIN `is_emri` e ON e.`id` = k.`is_emri_id` "
            + "WHERE k.`stok_dusuldu` = 1 AND e.`durum` <> 'iptal' GROUP BY 1, 2) a LEFT JOIN (SELECT `is_emri_id` ie, `parca_id` p, SUM(-`miktar`) s FROM `stok_hareket` "
            + "WHERE `is_emri_id` IS NOT NULL GROUP BY 1, 2) b ON a.ie = b.ie AND a.p = b.p WHERE ABS(a.m - IFNULL(b.s, 0)) > 0.001"));
        // Every tracked part's stored stock must equal the sum of its movements to three decimals.
        Assert.All(App.Listele("parca", new Kosul { ["stok_takip"] = 1 }), p => Assert.Equal(
            App.Db.DegerOndalik("SELECT IFNULL(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `parca_id` = ?", p.Id), p.Ondalik("stok_miktari"), 3));
    }

    [Fact]
    public void Bulgulardan_teklif_taslagi_ve_asim_icin_ek_teklif()
    {
        long ie = YeniIsEmri("34 TKL 701");
        foreach (var (onem, baslik) in new[] { ("kirmizi_acil", "Ön balata bitmiş"), ("sari_yakinda", "Amortisör terlemiş"), ("yesil_iyi", "Akü iyi") })
            App.Kaydet("ariza_bulgu", new Kayit { ["is_emri_id"] = ie, ["sistem"] = "fren", ["onem"] = onem, ["baslik"] = baslik, ["musteriye_goster"] = 1 });

        // Of the three findings, the red and yellow ones become draft lines in that order, as
        // "zorunlu" then "onerilen"; the green one is left out.
        long taslak = ServiceHelpers.TeklifTaslak(App, ie);
        var kalemler = App.Kalemler("teklif", taslak);
        Assert.Equal("taslak", App.Bul("teklif", taslak)!.Metin("durum"));
        Assert.Equal(new[] { "zorunlu", "onerilen" }, kalemler.Select(k => k.Metin("oncelik")));
        Assert.All(App.Listele("ariza_bulgu", new Kosul { ["is_emri_id"] = ie, ["onem !="] = "yesil_iyi" }), b => Assert.Equal(1, b.Tam("teklife_eklendi")));
        // A second draft for the same order throws, since its findings are already marked as
        // added.
        Assert.Throws<Hata>(() => ServiceHelpers.TeklifTaslak(App, ie));

        long ie2 = YeniIsEmri("34 TKL 702", Kalem("Onaylı işçilik", 1000, "Telefonla onaylandı"));
        var satirlar = App.Kalemler("is_emri", ie2);
        satirlar.Add(Kalem("Onaysız ek işçilik", 500));
        // Resaving with the edited line list adds one line that has no approval note, which
        // AsimHesapla then reports as a lock.
        App.Kaydet("is_emri", new Kayit(), ie2, satirlar);
        Assert.True(ServiceHelpers.AsimHesapla(App, App.Bul("is_emri", ie2)!).Kilit);

        // The extra quote holds only the unapproved line, and that work-order line is linked back
        // to it through teklif_kalem_id.
        long ek = ServiceHelpers.EkTeklifAsim(App, ie2);
        var ekKalem = Assert.Single(App.Kalemler("teklif", ek));
        Assert.Equal("Onaysız ek işçilik", ekKalem.Metin("aciklama"));
        Assert.Equal(ekKalem.Id, App.Kalemler("is_emri", ie2).Single(k => k.Metin("aciklama") == "Onaysız ek işçilik").Tam("teklif_kalem_id"));
    }

    [Fact]
    public void Is_suresi_calisilan_saate_eklenir()
    {
        long ie = YeniIsEmri("34 SRE 703");
        // Starting two hours ago with 1.5 hours already logged, finishing should give about 3.5
        // hours, hence the 3.45 to 3.55 range.
        ServiceHelpers.Kodla(() => App.Kaydet("is_emri", new Kayit { ["calisma_baslangic"] = DateTime.Now.AddHours(-2).ToString("yyyy-MM-dd HH:mm:ss"), ["calisilan_saat"] = 1.5m }, ie));
        var veri = ServiceHelpers.CalismaBitir(App.Bul("is_emri", ie)!);
        ServiceHelpers.Kodla(() => App.Kaydet("is_emri", veri, ie));
        var k = App.Bul("is_emri", ie)!;
        Assert.InRange(k.Ondalik("calisilan_saat"), 3.45m, 3.55m);
        // Finishing also clears the start time so the same interval cannot be counted twice.
        Assert.True(k.Bos("calisma_baslangic"));
    }

    /// <summary>Bakım ve muayenesi yaklaşan, teslim edilmiş işi olan araç; ileri tarihli randevu bakım sekmesinden, memnuniyet kaydı memnuniyetten çıkarır.</summary>
    [Fact]
    public void Hatirlatmalar_kendi_kayitlarindan_sekmelere_dagilir()
    {
        long ie = YeniIsEmri("34 HTR 706");
        App.Kaydet("is_emri", new Kayit { ["durum"] = "teslim_edildi", ["cikis_km"] = 40200 }, ie);
        long arac = App.Bul("is_emri", ie)!.Tam("arac_id");
        // Last service 11 months ago on a 12-month period and an inspection in 10 days put the
        // vehicle in both the bakim and muayene tabs.
        App.Kaydet("arac", new Kayit
        {
            ["son_bakim_tarihi"] = Tr.TarihEkle(Tr.Bugun(), -11, "month"), ["bakim_periyot_ay"] = 12, ["muayene_tarihi"] = Tr.TarihEkle(Tr.Bugun(), 10, "day"),
        }, arac);
        // Each lookup queries one tab with the same argument 60 and matches the entity id: the
        // vehicle for bakim and muayene, the work order for memnuniyet, the appointment for
        // randevu.
        bool Var(string sekme, long id) => ServiceHelpers.Hatirlatmalar(App, sekme, 60).Any(h => h.VarlikId == id);
        Assert.True(Var("bakim", arac) && Var("muayene", arac) && Var("memnuniyet", ie));

        // A future appointment moves the vehicle out of the bakim tab, and a memnuniyet
        // notification record removes the order from memnuniyet; the inspection entry stays.
        long randevu = App.Kaydet("randevu", new Kayit { ["arac_id"] = arac, ["tarih_saat"] = Tr.TarihEkle(Tr.Bugun(), 1, "day") + " 10:00:00" });
        App.Kaydet("bildirim_kayit", new Kayit { ["tur"] = "memnuniyet", ["is_emri_id"] = ie });
        Assert.True(Var("randevu", randevu) && Var("muayene", arac));
        Assert.False(Var("bakim", arac) || Var("memnuniyet", ie));
    }

    /// <summary>Silinen açık iş emrinin takılı parçası stoğa döner; başka hasar dosyasına taşınan iş emri eski dosyadan çözülür.</summary>
    [Fact]
    public void Silinen_is_emri_stogu_geri_verir_tasinan_is_emri_eski_dosyadan_cozulur()
    {
        long parca = App.Kaydet("parca", new Kayit { ["ad"] = "Yağ filtresi", ["stok_takip"] = 1 });
        App.Kaydet("stok_hareket", new Kayit { ["parca_id"] = parca, ["tur"] = "alis", ["miktar"] = 10, ["birim_fiyat"] = 50 });
        long ie = YeniIsEmri("34 SIL 710", new Kayit
        {
            ["tur"] = "parca", ["parca_id"] = parca, ["aciklama"] = "Yağ filtresi", ["miktar"] = 2, ["birim_fiyat"] = 80, ["kdv_orani"] = 20, ["parca_durumu"] = "takildi",
        });
        // Buying 10 and installing 2 leaves 8; deleting the open order brings stock back to 10.
        Assert.Equal(8, App.Bul("parca", parca)!.Ondalik("stok_miktari"));
        App.Sil("is_emri", ie);
        Assert.Equal(10, App.Bul("parca", parca)!.Ondalik("stok_miktari"));

        long ie2 = YeniIsEmri("34 HSR 711", Kalem("Kaporta onarımı", 6000));
        long arac = App.Bul("is_emri", ie2)!.Tam("arac_id");
        long sigorta = App.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Taşıma Sigorta", ["tur"] = "sigorta_sirketi" });
        long hd1 = App.Kaydet("hasar_dosyasi", new Kayit
        {
            ["sigorta_turu"] = "kasko", ["arac_id"] = arac, ["sigorta_sirketi_id"] = sigorta, ["is_emri_id"] = ie2, ["eksper_onay_tutar"] = 5000, ["muafiyet_tutar"] = 500,
        });
        long hd2 = App.Kaydet("hasar_dosyasi", new Kayit { ["sigorta_turu"] = "trafik_karsi_taraf", ["arac_id"] = arac, ["sigorta_sirketi_id"] = sigorta, ["eksper_onay_tutar"] = 3000 });
        // Both expected shares equal 7200 (6000 plus 20% VAT) minus the insurer's amount: 5000
        // less the 500 deductible here, 3000 after the move.
        Assert.Equal(2700, App.Bul("is_emri", ie2)!.Ondalik("musteri_payi"));
        App.Kaydet("is_emri", new Kayit { ["hasar_dosyasi_id"] = hd2 }, ie2);
        // Pointing the order at the second file clears is_emri_id on the first.
        Assert.True(App.Bul("hasar_dosyasi", hd1)!.Bos("is_emri_id"));
        // A collection booked on the old file no longer changes the moved order's share, which
        // stays at 4200.
        App.Kaydet("kasa_hareket", new Kayit { ["yon"] = "tahsilat", ["hasar_dosyasi_id"] = hd1, ["tutar"] = 1000 });
        var son = App.Bul("is_emri", ie2)!;
        Assert.Equal((hd2, 4200m), (son.Tam("hasar_dosyasi_id"), son.Ondalik("musteri_payi")));
    }

    [Fact]
    public void WhatsApp_mesaji_kaydedilir_ve_baglanti_doner_cep_olmayan_reddedilir()
    {
        long ie = YeniIsEmri("34 WAP 704");
        var k = App.Bul("is_emri", ie)!;
        // Counted before both calls, so the final check proves only the valid message wrote a
        // record.
        long once = App.Say("bildirim_kayit", new Kosul());
        string url = ServiceHelpers.WaKaydet(App, new ServiceHelpers.WaVerisi("arac_hazir", "0532 111 22 33", "Aracınız hazır & teslime uygun", k.Tam("musteri_id"), k.Tam("arac_id"), ie));
        // The expected link turns the leading 0 into country code 90 and percent-escapes the text,
        // including the ampersand.
        Assert.Equal("https://wa.me/905321112233?text=" + Uri.EscapeDataString("Aracınız hazır & teslime uygun"), url);
        var kayit = Assert.Single(App.Listele("bildirim_kayit", new Kosul { ["is_emri_id"] = ie }));
        Assert.Equal("Aracınız hazır & teslime uygun", kayit.Metin("mesaj"));
        Assert.False(App.Bul("is_emri", ie)!.Bos("hazir_bildirim_zamani"));

        // A landline number is refused both by the check and by WaKaydet, which throws before
        // saving anything.
        Assert.False(ServiceHelpers.WaTelefonGecerli("0224 555 00 00"));
        Assert.Throws<Hata>(() => ServiceHelpers.WaKaydet(App, new ServiceHelpers.WaVerisi("arac_hazir", "0224 555 00 00", "Mesaj", IsEmriId: ie)));
        Assert.Equal(once + 1, App.Say("bildirim_kayit", new Kosul()));
    }

    [Fact]
    public void Ustanin_isleri_ve_aracin_garanti_adaylari()
    {
        // Takes any master who is responsible for an open order in the demo data.
        long usta = App.Db.DegerTam("SELECT `sorumlu_usta_id` FROM `is_emri` WHERE `durum` IN (" + ServiceHelpers.AcikSql + ") AND `sorumlu_usta_id` IS NOT NULL LIMIT 1");
        var acikIsler = ServiceHelpers.PersonelIsEmirleri(App, usta, true);
        Assert.NotEmpty(acikIsler);
        Assert.All(acikIsler, id => Assert.True(ServiceHelpers.AcikMi(App.Bul("is_emri", id)!["durum"])));
        // An order counts for the master either as responsible person or through a line assigned
        // to them.
        Assert.All(acikIsler, id => Assert.True(App.Bul("is_emri", id)!.Tam("sorumlu_usta_id") == usta
            || App.Kalemler("is_emri", id).Any(k => k.Tam("personel_id") == usta)));
        // With false the list is never shorter than the open-only list.
        Assert.True(ServiceHelpers.PersonelIsEmirleri(App, usta, false).Count >= acikIsler.Count);

        var garantili = App.Listele("is_emri", new Kosul { ["durum"] = "teslim_edildi", ["garanti_bitis >="] = Tr.Bugun() }).First();
        var adaylar = ServiceHelpers.GarantiAdaylari(App, garantili.Tam("arac_id"));
        Assert.Contains(adaylar, a => a.Id == garantili.Id);
        // Passing the order's own id as the third argument leaves that order out of the
        // candidates.
        Assert.DoesNotContain(ServiceHelpers.GarantiAdaylari(App, garantili.Tam("arac_id"), garantili.Id), a => a.Id == garantili.Id);
    }

    [Fact]
    public void Ekran_senaryolari_demo_verisinde_kurulur()
    {
        var senaryolar = new PlakaDefterSektoru().EkranSenaryolari(App).ToList();
        var adlar = senaryolar.Select(s => s.Ad).ToList();
        foreach (var ad in new[] { "sayfa-hizli-kabul-plaka", "sayfa-hizli-kabul-yeni-plaka", "sayfa-teklif-onay-kabul", "sayfa-teslim-hazir",
                     "sayfa-usta-ekrani-usta", "sayfa-hatirlatma-merkezi-muayene", "sayfa-parca-takip-siparis", "liste-is-emri-hazir", "liste-hasar-dosyasi-odeme" })
            Assert.Contains(ad, adlar);
        var teslim = senaryolar.First(s => s.Ad == "sayfa-teslim-hazir");
        // The scenario's parameter string is parsed back into a page context to check that the
        // referenced order really is "hazir".
        var b = new SayfaBaglami(SayfaBaglami.Parametrelerden(teslim.Parametre));
        Assert.Equal("hazir", App.Bul("is_emri", b.AlTam("ie"))!.Metin("durum"));
        Assert.Equal("16 YNI 2026", SayfaBaglami.Parametrelerden(senaryolar.First(s => s.Ad == "sayfa-hizli-kabul-yeni-plaka").Parametre)["plaka"]);
    }
}
