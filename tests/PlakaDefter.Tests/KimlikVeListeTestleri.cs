using CY.Veri;

namespace PlakaDefter.Tests;

/// <summary>Giriş, rol izinleri, ustaya daraltılan listeler ve sanal bakiye.</summary>
[Collection("demo")]
public sealed class KimlikVeListeTestleri(DemoVerisi demo)
{
    [Fact]
    public void Demo_kullanicilari_rollerinin_izinleriyle_girer_yanlis_parola_reddedilir()
    {
        foreach (var rol in new[] { "danisman", "usta", "depo", "muhasebe" })
        {
            var app = Uygulama.Ac(demo.App.VeriKlasoru, Ortam.Tanim, Ortam.D);
            Assert.False(app.GirisYap(rol + "@demo.local", "demo1234"));
            Assert.True(app.GirisYap(rol + "@demo.local", "Demo1234"));
            Assert.Equal(rol, app.Kimlik.Rol);
            Assert.False(app.Kimlik.Yonetici);
            foreach (var (ad, v) in Ortam.Tanim.Varliklar)
            {
                Assert.Equal(v.Yaz.Contains(rol), app.Kimlik.Izin(ad, "yaz"));
                Assert.Equal(v.Oku.Contains(rol) || v.Yaz.Contains(rol), app.Kimlik.Izin(ad, "oku"));
            }
            foreach (var s in Ortam.Tanim.Sayfalar.Values)
                Assert.Equal(s.Roller.Contains(rol), app.Kimlik.RolIzinli(s.Roller));
        }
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
        Assert.True(usta.Say("randevu", new Kosul()) > randevular.Count);

        var isler = ServiceHelpers.PersonelIsEmirleri(usta, personel!.Id, false);
        var bulgular = usta.Listele("ariza_bulgu", Ortam.D.ListeKosuluBul("ariza_bulgu", usta)!);
        Assert.NotEmpty(bulgular);
        Assert.All(bulgular, b => Assert.Contains(b.Tam("is_emri_id"), isler));
        Assert.True(usta.Say("ariza_bulgu", new Kosul()) > bulgular.Count);

        Assert.Null(Ortam.D.ListeKosuluBul("randevu", Ortam.Oturum(demo.App, "danisman@demo.local")));
    }

    [Fact]
    public void Sanal_bakiye_listelere_ulasir()
    {
        var app = demo.App;
        var musteriler = app.Listele("musteri", new Kosul());
        Assert.Contains(musteriler, m => m.Ondalik("bakiye") > 0.009m);
        Assert.All(musteriler, m => Assert.Equal(ServiceHelpers.MusteriBakiye(app, m), m.Ondalik("bakiye")));
        Assert.Contains(musteriler, m => Ortam.D.SatirRengiBul("musteri", m) == "sari");
        Assert.All(app.Listele("tedarikci", new Kosul()), t => Assert.Equal(ServiceHelpers.TedarikciBakiye(app, t.Id), t.Ondalik("bakiye")));
    }
}
