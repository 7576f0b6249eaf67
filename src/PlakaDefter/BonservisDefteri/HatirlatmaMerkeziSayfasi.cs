namespace PlakaDefter;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

/// <summary>Tüm takip kalemlerinin tek ekranda gösterilmesi.
/// Veri dönüşlerinde (teyit/gelmedi) sekme ve günler durumda kalır.</summary>
public static class HatirlatmaMerkeziSayfasi
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    private static readonly (string kod, string etiket)[] Sekmeler =
    {
        ("bakim", "Periyodik bakım"), ("muayene", "Muayene"),
        ("trafik_sigorta", "Trafik sigortası"), ("kasko", "Kasko"),
        ("randevu", "Randevu teyidi"), ("gelmeyen", "12 aydır gelmeyen"),
        ("kampanya", "Lastik kampanyası"), ("memnuniyet", "Memnuniyet"),
    };
    private static readonly (int gun, string etiket)[] Donemler =
        { (7, "Bu hafta (7 gün)"), (15, "15 gün"), (30, "Sonraki 30 gün"), (60, "60 gün"), (90, "90 gün") };

    public static System.Windows.UIElement Olustur(SayfaBaglami b)
    {
        var sekme = b.Parametreler.GetValueOrDefault("sekme")?.ToString();
        if (string.IsNullOrEmpty(sekme) || Sekmeler.All(s => s.kod != sekme)) sekme = "bakim";
        var gun = int.TryParse(b.Parametreler.GetValueOrDefault("gun")?.ToString(), out var g) ? g : 30;
        if (Donemler.All(d => d.gun != gun)) gun = 30;

        // Müşteri kayıtları sayfa boyunca bir kez okunur.
        var musteriler = new Dictionary<long, Kayit>();
        var app = (Uygulama)b.App;
        Kayit? musteri(long id)
        {
            if (!musteriler.TryGetValue(id, out var m)) { m = app.Bul("musteri", id); musteriler[id] = m; }
            return m;
        }

        var bar = Ui.Segmentler(Sekmeler, sekme, k => { b.Parametreler["sekme"] = k; b.Yenile(); });
        var donem = new SecimAlani(Donemler.Select(d => new SecimOgesi(d.gun.ToString(Inv), d.etiket))) { SeciliDeger = gun.ToString(Inv) };
        donem.SelectionChanged += (a, c) => { b.Parametreler["gun"] = donem.SeciliDeger ?? "30"; b.Yenile(); };
        var list = b.App.Sorgula("ozet", "hatirlatma_gunu", gun, sekme);
        var sag = new List<object> { Ui.Sayac(list.Count), ": " };
        var hedefler = new List<(string varlik, long id)>();
        var randevuYazar = b.App.Kimlik.Izin("randevu", "yaz");
        var satirlar = new List<object[]>();
        foreach (var id in list)
        {
            var h = b.App.Getir("ozet", "hatirlatma_ozeti", id.ToInt());
            hedefler.Add((h.VarlikAdi, h.VarlikId));
            object issueText;
            if (h.VarlikAdi == "randevu" && randevuYazar)
            {
                var rid = h.VarlikId;
                System.Windows.UIElement durumButonu(string d, string etiket, string tur)
                {
                    return Ui.Buton(etiket, tur, null, () =>
                    {
                        if (PdArayuz.Dene(app, () =>
                        {
                            bool gecerli;
                            switch (d)
                            {
                                case "teyit_edildi":
                                case "gelmedi":
                                case "iptal":
                                    gecerli = true;
                                    break;
                                default:
                                    gecerli = false;
                                    break;
                            }
                            if (!gecerli || !app.Kimlik.Izin("randevu", "yaz")) throw new Hata("Geçersiz işlem.");
                            app.Kaydet("randevu", new Kayit { ["durum"] = d }, rid);
                        }))
                        {
                            app.Bildir("basari", "Randevu durumu güncellendi.");
                            KayitIslemleri.Duyur("randevu", rid);
                        }
                        b.Yenile();
                    });
                }
                var cl = new System.Collections.Generic.List<object>
                {
                    durumButonu("teyit_edildi", "Teyit edildi", "hayalet.mikro"),
                    durumButonu("gelmedi", "Gelmedi", "hayalet.mikro"),
                    durumButonu("iptal", "İptal", "hayalet.mikro"),
                    Ui.Buton("Hızlı kabul", "birincil.kucuk", null,
                        () => Gezgin.Sayfa("hizli-kabul", new { hedef = rid })),
                };
                issueText = new Kolon(cl.ToArray()) { Ayirici = 1 };
            }
            else
            {
                var m = musteri(h.MusteriId);
                issueText = Ui.Metin($"„{m?.String("ad_soyad")}“", dim: true);
            }
            long aid = h.AracId, mid = h.MusteriId;
            var hizmet = h.Baslik;
            var eylemler = new List<object>();
            if (randevuYazar)
            {
                eylemler.Add(Ui.Buton("Randevu aç", "hayalet.mikro", null, () =>
                {
                    if (Gezgin.YeniKayit("randevu", new Dictionary<string, object>
                    {
                        ["arac_id"] = aid,
                        ["musteri_id"] = mid,
                        ["hizmet_turu"] = hizmet,
                    }).HasValue) b.Yenile();
                }));
            }
            eylemler.Add(Ui.Buton("Aracı aç", "hayalet.mikro", null, () => Gezgin.Ac("arac", aid)));
            satirlar.Add(new object[]
            {
                Ui.Baslik(h.Baslik, 2), sag.ToArray(),
                new System.Windows.Controls.TextBlock { Text = h.Aciklama, TextWrapping = System.Windows.TextWrapping.Wrap },
                " ", issueText, new Kolon(eylemler.ToArray()) { Ayirici = 1 },
            });
        }
        // Satıra tıklanınca ilgili kaydın ekranı açılır.
        var liste = list.Count > 0
            ? (System.Windows.UIElement)new KartAkisi(satirlar, 500, i => Gezgin.Ac(hedefler[i].varlik, hedefler[i].id))
            : Ui.Durum("Bu kategoride kayıt yok.", icon: Ui.Ikon.Check, baslik: Sekmeler.First(s => s.kod == sekme).etiket, kisaltma: true);
        return Ui.Sayfa("hatirlatma-merkezi", "Hatırlatma Merkezi", bar, donem, liste);
    }
}
