/*
 * Turns typed text into field values with Alan.GirdidenAl, as a form would, and passes the results
 * to App.Kaydet. It then reads the records back with Bul to check stored values, rejections and
 * side effects. The tests write new records into the shared demo data, each under its own names
 * and plate. Failures are checked through the keys of DogrulamaHatasi.Hatalar. Item fields appear
 * there as "kalemN.alan".
 */
using CY.Veri;

namespace PlakaDefter.Tests;

/// <summary>Ekranların app.Kaydet'e verdiği girdiler: yazılan metnin okunması, hatalı girdinin reddi, varsayılanlar ve hasar dosyası durumu.</summary>
[Collection("demo")]
public sealed class GirdiTestleri(DemoVerisi demo)
{
    Uygulama App => demo.App;

    /// <summary>Formun yaptığı gibi yazılan metni alanın türüne göre okur.</summary>
    object? Yazilan(string varlik, string alan, string metin) => Alan.GirdidenAl(App.Varlik(varlik).Alan(alan), metin);

    [Fact]
    public void Turkce_yazilan_sayilar_okunur_hatali_girdi_ve_kalemler_reddedilir()
    {
        long mus = App.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Girdi Müşteri", ["telefon"] = Yazilan("musteri", "telefon", "+90 532 111 22 33") });
        // "45.000" must be stored as 45000, with the dot read as a thousands separator.
        long arac = App.Kaydet("arac", new Kayit { ["plaka"] = "34 GRD 708", ["musteri_id"] = mus, ["son_km"] = Yazilan("arac", "son_km", "45.000") });
        Assert.Equal(45000, App.Bul("arac", arac)!.Tam("son_km"));
        // "1.250,50" must become 1250.5 and "4,5" must become 4.5. For min_stok, "4.5" must also
        // give 4.5, so these asserts pin a dot taken as a decimal point here, unlike "45.000"
        // above.
        long parca = App.Kaydet("parca", new Kayit
        {
            ["ad"] = "Girdi yağı", ["alis_fiyati"] = Yazilan("parca", "alis_fiyati", "1.250,50"),
            ["kar_orani"] = Yazilan("parca", "kar_orani", "4,5"), ["min_stok"] = Yazilan("parca", "min_stok", "4.5"),
        });
        var p = App.Bul("parca", parca)!;
        Assert.Equal((1250.5m, 4.5m, 4.5m), (p.Ondalik("alis_fiyati"), p.Ondalik("kar_orani"), p.Ondalik("min_stok")));

        // Unreadable text such as "iki" does not throw when it is read. It reaches Kaydet, and
        // validation rejects it with exactly one error key, "miktar".
        var hata = Assert.Throws<DogrulamaHatasi>(() => App.Kaydet("stok_hareket", new Kayit
        {
            ["parca_id"] = parca, ["tur"] = "fire", ["miktar"] = Yazilan("stok_hareket", "miktar", "iki"),
        }));
        Assert.Equal(new[] { "miktar" }, hata.Hatalar.Keys);

        long ie = App.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 45000 });
        // This updates the work order with empty data and one item that has no description and an
        // unreadable quantity. Both item errors come back under "kalem1." keys; they are sorted
        // because the dictionary order is not asserted. The following Assert.Empty shows the item
        // was not written.
        var kalemHatasi = Assert.Throws<DogrulamaHatasi>(() => App.Kaydet("is_emri", new Kayit(), ie, new[]
        {
            new Kayit { ["tur"] = "iscilik", ["miktar"] = Yazilan("is_emri_kalem", "miktar", "iki"), ["birim_fiyat"] = 100 },
        }));
        Assert.Equal(new[] { "kalem1.aciklama", "kalem1.miktar" }, kalemHatasi.Hatalar.Keys.Order());
        Assert.Empty(App.Kalemler("is_emri", ie));
    }

    [Fact]
    public void Yeni_kayitlar_aktif_hasar_dosyasi_alacaga_gore_kapanir_ve_acilir()
    {
        long mus = App.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Varsayılan Müşteri" });
        long arac = App.Kaydet("arac", new Kayit { ["plaka"] = "34 VRS 709", ["musteri_id"] = mus });
        long personel = App.Kaydet("personel", new Kayit { ["ad_soyad"] = "Varsayılan Usta" });
        long parca = App.Kaydet("parca", new Kayit { ["ad"] = "Varsayılan parça" });
        // None of these records set "aktif", yet each is read back as 1.
        Assert.All(new[] { ("arac", arac), ("personel", personel), ("parca", parca) }, x => Assert.Equal(1, App.Bul(x.Item1, x.Item2)!.Tam("aktif")));

        long sigorta = App.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Varsayılan Sigorta", ["tur"] = "sigorta_sirketi" });
        long dosya = App.Kaydet("hasar_dosyasi", new Kayit
        {
            ["sigorta_turu"] = "kasko", ["arac_id"] = arac, ["sigorta_sirketi_id"] = sigorta, ["eksper_onay_tutar"] = 10000, ["muafiyet_tutar"] = 1000,
            ["durum"] = "odeme_bekleniyor",
        });
        // The payment of 9000 equals the approved 10000 less the 1000 deductible. Saving it must
        // close the claim, and deleting it must put the claim back to "odeme_bekleniyor".
        long odeme = App.Kaydet("kasa_hareket", new Kayit { ["yon"] = "tahsilat", ["hasar_dosyasi_id"] = dosya, ["tutar"] = 9000 });
        Assert.Equal("kapandi", App.Bul("hasar_dosyasi", dosya)!.Metin("durum"));
        App.Sil("kasa_hareket", odeme);
        Assert.Equal("odeme_bekleniyor", App.Bul("hasar_dosyasi", dosya)!.Metin("durum"));
    }
}
