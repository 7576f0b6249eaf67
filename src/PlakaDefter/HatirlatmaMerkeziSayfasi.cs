/*
 * Builds the reminder-centre page. It reads the tab and day range from the page context, fetches
 * the matching reminder items and turns each one into a table row. The tab bar and the period
 * picker write their choice into b.Parametreler and call b.Yenile, so each redraw runs Ciz again
 * with the new values. Appointment rows get status buttons only for users with the randevu write
 * permission. Other rows show the customer name, read through a cache that lasts one call.
 */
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
    /// <summary>
    /// Day values are formatted with the invariant culture, so the picker keys match the Donemler
    /// numbers as strings in any locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// The tab code is passed to Hatirlatmalar and picks the service type for new appointments. The
    /// label becomes the card title.
    /// </summary>
    private static readonly (string kod, string etiket)[] Sekmeler =
    {
        ("bakim", "Periyodik bakım"), ("muayene", "Muayene"),
        ("trafik_sigorta", "Trafik sigortası"), ("kasko", "Kasko"),
        ("randevu", "Randevu teyidi"), ("gelmeyen", "12 aydır gelmeyen"),
        ("kampanya", "Lastik kampanyası"), ("memnuniyet", "Memnuniyet"),
    };
    /// <summary>
    /// Only these day counts are accepted. Any other requested value is reset to 30.
    /// </summary>
    private static readonly (int gun, string etiket)[] Donemler =
        { (7, "Bu hafta (7 gün)"), (15, "15 gün"), (30, "Sonraki 30 gün"), (60, "60 gün"), (90, "90 gün") };

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var sekme = b.Al("sekme");
        // An empty or unknown tab, for example "xyz", falls back to "bakim". This guarantees that
        // Sekmeler.First at the end finds a match.
        if (string.IsNullOrEmpty(sekme) || Sekmeler.All(s => s.kod != sekme)) sekme = "bakim";
        var gun = (int)b.AlTam("gun", 30);
        // For example, gun=45 is not in Donemler, so it becomes 30.
        if (Donemler.All(d => d.gun != gun)) gun = 30;

        // Müşteri kayıtları sayfa boyunca bir kez okunur.
        var musteriler = new Dictionary<long, Kayit>();
        // A null lookup result is cached too, so a missing customer is fetched only once per draw.
        Kayit? musteri(long id)
        {
            if (!musteriler.TryGetValue(id, out var m)) { m = app.Bul("musteri", id); musteriler[id] = m; }
            return m;
        }

        var bar = PdArayuz.Segment(Sekmeler, sekme, k => { b.Parametreler["sekme"] = k; b.Yenile(); });
        var donem = Ui.Secim(null, Donemler.Select(d => new SecimOgesi(d.gun.ToString(Inv), d.etiket)), gun.ToString(Inv));
        // If the picker has no selected value, "30" is stored.
        donem.Kutu.SelectionChanged += (a, c) => { b.Parametreler["gun"] = donem.SeciliDeger ?? "30"; b.Yenile(); };
        var list = ServiceHelpers.Hatirlatmalar(app, sekme, gun);
        // Filled in the same loop as satirlar, so index i in onOpenRow points to the same item as
        // row i.
        var hedefler = new List<(string varlik, long id)>();
        // Checked once per draw to decide which buttons are shown. The click handler checks the
        // permission again.
        var randevuYazar = app.Kimlik.Izin("randevu", "yaz");
        var satirlar = new List<object[]>();
        foreach (var h in list)
        {
            hedefler.Add((h.VarlikAdi, h.VarlikId));
            object teyitHucresi;
            if (h.VarlikAdi == "randevu" && randevuYazar)
            {
                // The button lambdas capture this item's id through rid.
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
                            // Only the three listed statuses pass, and the permission is re-read
                            // at click time. Anything else throws Hata inside Dene.
                            if (!gecerli || !app.Kimlik.Izin("randevu", "yaz")) throw new Hata("Geçersiz işlem.");
                            app.Kaydet("randevu", new Kayit { ["durum"] = d }, rid);
                        }))
                        {
                            // The success notice and Duyur run only when Dene returns true.
                            app.Bildir("basari", "Randevu durumu güncellendi.");
                            KayitIslemleri.Duyur("randevu", rid);
                        }
                        // Redraws whether or not the save succeeded.
                        b.Yenile();
                    });
                }
                var teyitDugmeleri = new System.Collections.Generic.List<System.Windows.UIElement>
                {
                    durumButonu("teyit_edildi", "Teyit edildi", "hayalet"),
                    durumButonu("gelmedi", "Gelmedi", "hayalet"),
                    durumButonu("iptal", "İptal", "hayalet"),
                    Ui.Buton("Hızlı kabul", "ana", null,
                        () => Gezgin.Sayfa("hizli-kabul", new AppointmentIdArg<long>(rid))),
                };
                teyitHucresi = PdArayuz.Sira(teyitDugmeleri.ToArray());
            }
            else
            {
                var m = musteri(h.MusteriId);
                // A missing customer leaves the quotes empty.
                teyitHucresi = Ui.Yazi($"„{m?.Metin("ad_unvan")}“", true);
            }
            long aid = h.AracId, mid = h.MusteriId;
            // Tabs not listed here give null, which is passed on as hizmet_turu.
            var hizmet = sekme switch { "bakim" => "periyodik_bakim", "muayene" => "muayene_oncesi_kontrol", "kampanya" => "lastik", _ => null };
            var eylemler = new List<System.Windows.UIElement>();
            if (randevuYazar)
            {
                eylemler.Add(Ui.Buton("Randevu aç", "hayalet", null, () =>
                {
                    // The page is redrawn only when YeniKayit returns a value.
                    if (Gezgin.YeniKayit("randevu", new Dictionary<string, object>
                    {
                        ["arac_id"] = aid,
                        ["musteri_id"] = mid,
                        ["hizmet_turu"] = hizmet,
                    }).HasValue) b.Yenile();
                }));
            }
            eylemler.Add(Ui.Buton("Aracı aç", "hayalet", null, () => Gezgin.Ac("arac", aid)));
            // The four cells follow the order of the four table columns.
            satirlar.Add(new object[]
            {
                PdArayuz.Kalin(h.Baslik),
                Ui.Yazi(h.Aciklama, false, 12.5, false, true),
                teyitHucresi, PdArayuz.Sira(eylemler.ToArray()),
            });
        }
        // Satıra tıklanınca ilgili kaydın ekranı açılır.
        var liste = list.Count > 0
            ? Ui.Tablo(new TabloSutunu[] { "Kayıt", new TabloSutunu("Açıklama", false, "*", 0, true), "Müşteri / teyit", new TabloSutunu("") }, satirlar,
                onOpenRow: i => Gezgin.Ac(hedefler[i].varlik, hedefler[i].id), emptyText: "Bu kategoride kayıt yok.")
            : Ui.Bos("Bu kategoride kayıt yok.", "tik");
        // The card title shows the tab label with the item count, for example "Kasko (3)".
        return new SayfaIcerigi(Ui.Dikey(16, bar, Ui.Kart(PdArayuz.Sira(donem)), Ui.Kart(liste, Sekmeler.First(s => s.kod == sekme).etiket + " (" + list.Count.ToString(Inv) + ")")))
            { Baslik = "Hatırlatma Merkezi" };
    }
}
