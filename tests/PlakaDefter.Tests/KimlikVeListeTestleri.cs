/*
 * Checks login, role permissions, list conditions that narrow a mechanic's view, and customer and
 * supplier balances computed by ServiceHelpers. The login test opens a separate Uygulama on the
 * demo data folder for each role and logs in there. The other checks take ready sessions from
 * Ortam.Oturum. The demo accounts share one password and differ only by the role prefix of their
 * e-mail.
 */
using CY.Veri;

namespace PlakaDefter.Tests;

/// <summary>Giriş, rol izinleri, ustaya daraltılan listeler ve cari bakiyeler.</summary>
[Collection("demo")]
public sealed class KimlikVeListeTestleri(DemoVerisi demo)
{
    [Fact]
    public void Demo_kullanicilari_rollerinin_izinleriyle_girer_yanlis_parola_reddedilir()
    {
        foreach (var rol in new[] { "danisman", "usta", "depo", "muhasebe" })
        {
            var app = Uygulama.Ac(demo.App.VeriKlasoru, Ortam.Tanim, Ortam.D);
            // The lower-case variant of the password is rejected and the exact one accepted, so
            // the password check is case-sensitive.
            Assert.False(app.GirisYap(rol + "@demo.local", "demo1234"));
            Assert.True(app.GirisYap(rol + "@demo.local", "Demo1234"));
            Assert.Equal(rol, app.Kimlik.Rol);
            Assert.False(app.Kimlik.Yonetici);
        }
        // The administrator passes the cash-write permission and also RolIzinli for another role,
        // "depo", while none of the four roles above is an administrator.
        var yonetici = Ortam.Oturum(demo.App, "yonetici@demo.local");
        Assert.True(yonetici.Kimlik.Yonetici && yonetici.Kimlik.Izin("kasa_hareket", "yaz") && yonetici.Kimlik.RolIzinli("depo"));
        // İşlerine göre: danışman iş emri açar, usta kasaya yazamaz, depo stok hareketi girer, muhasebe tahsilat alır.
        Assert.True(Ortam.Oturum(demo.App, "danisman@demo.local").Kimlik.Izin("is_emri", "yaz"));
        Assert.False(Ortam.Oturum(demo.App, "usta@demo.local").Kimlik.Izin("kasa_hareket", "yaz"));
        Assert.True(Ortam.Oturum(demo.App, "depo@demo.local").Kimlik.Izin("stok_hareket", "yaz"));
        Assert.True(Ortam.Oturum(demo.App, "muhasebe@demo.local").Kimlik.Izin("kasa_hareket", "yaz"));
    }

    [Fact]
    public void Ustanin_randevu_ve_bulgu_listesi_kendi_islerine_daralir()
    {
        var usta = Ortam.Oturum(demo.App, "usta@demo.local");
        var personel = ServiceHelpers.AktifPersonel(usta);
        Assert.NotNull(personel);

        var randevular = usta.Listele("randevu", Ortam.D.ListeKosuluBul("randevu", usta)!);
        Assert.All(randevular, r => Assert.Equal(personel!.Id, r.Tam("personel_id")));
        // The narrowed lists are checked against the unfiltered count, which must be larger. This
        // needs the demo to hold appointments and findings of other staff, otherwise the narrowing
        // could not be told apart.
        Assert.True(usta.Say("randevu", new Kosul()) > randevular.Count);

        var isler = ServiceHelpers.PersonelIsEmirleri(usta, personel!.Id, false);
        var bulgular = usta.Listele("ariza_bulgu", Ortam.D.ListeKosuluBul("ariza_bulgu", usta)!);
        Assert.NotEmpty(bulgular);
        // Every visible finding must belong to one of the mechanic's own work orders as returned
        // by PersonelIsEmirleri.
        Assert.All(bulgular, b => Assert.Contains(b.Tam("is_emri_id"), isler));
        Assert.True(usta.Say("ariza_bulgu", new Kosul()) > bulgular.Count);

        // No narrowing condition exists for the advisor, so their appointment list is unfiltered.
        Assert.Null(Ortam.D.ListeKosuluBul("randevu", Ortam.Oturum(demo.App, "danisman@demo.local")));
    }

    /// <summary>Müşteri: teslim edilen işin kalanı − işe bağlı olmayan tahsilat; tedarikçi: alış − ödeme.</summary>
    [Fact]
    public void Cari_bakiyeler_kurallardan_hesaplanir()
    {
        var app = demo.App;
        long mus = app.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Bakiye Müşteri" });
        long arac = app.Kaydet("arac", new Kayit { ["plaka"] = "34 BKY 707", ["musteri_id"] = mus, ["aktif"] = 1 });
        long ie = app.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 1000 }, kalemler: new[] { new Kayit
        {
            ["tur"] = "iscilik", ["aciklama"] = "Bakım işçiliği", ["miktar"] = 1, ["birim_fiyat"] = 1000, ["kdv_orani"] = 20, ["manuel_onay_notu"] = "Yüz yüze",
        } });
        app.Kaydet("is_emri", new Kayit { ["durum"] = "teslim_edildi", ["cikis_km"] = 1010 }, ie);
        app.Kaydet("kasa_hareket", new Kayit { ["yon"] = "tahsilat", ["musteri_id"] = mus, ["tutar"] = 500 });
        // The delivered order holds one labour item of 1000 at 20% VAT, so 1200 is owed. The 500
        // collection is tied to the customer but not to the order, so it reduces the balance: 1200
        // − 500 = 700.
        Assert.Equal(700m, ServiceHelpers.MusteriBakiye(app, app.Bul("musteri", mus)!));

        long ted = app.Kaydet("tedarikci", new Kayit { ["unvan"] = "Bakiye Tedarik" });
        long parca = app.Kaydet("parca", new Kayit { ["ad"] = "Bakiye filtresi", ["stok_takip"] = 1 });
        app.Kaydet("stok_hareket", new Kayit { ["parca_id"] = parca, ["tur"] = "alis", ["miktar"] = 10, ["birim_fiyat"] = 50, ["tedarikci_id"] = ted });
        app.Kaydet("kasa_hareket", new Kayit { ["yon"] = "odeme", ["tedarikci_id"] = ted, ["tutar"] = 200 });
        // Purchase 10 × 50 = 500 less the 200 payment gives 300.
        Assert.Equal(300m, ServiceHelpers.TedarikciBakiye(app, ted));
    }
}
