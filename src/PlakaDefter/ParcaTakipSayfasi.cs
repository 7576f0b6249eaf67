/*
 * Builds the parts-tracking page for part line items of open work orders. Ciz loads rows through
 * Satirlar using the selected tab as the filter and renders them in a table. Users in a writing
 * role also get a status picker on each row and a save button that writes back only the changed
 * statuses. Items still to be ordered are grouped by supplier through Siparisler into cards, each
 * with a ready-made order message. SiparisAktar reuses Satirlar with the "siparis" filter and
 * Siparisler to export the same grouping to Excel.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace PlakaDefter;

/// <summary>
/// Parça Takip: iş emirlerindeki parça kalemlerinin sipariş → geldi → takıldı seyri; tedarikçiye
/// toplu sipariş mesajı.
/// </summary>
public static class ParcaTakipSayfasi
{
    /// <summary>
    /// Keeps counts shown in notices and titles independent of the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Keys serve both as the "durum" page parameter and as the filter passed to Satirlar. Ciz
    /// falls back to "bekleyen" for any key not listed here.
    /// </summary>
    private static readonly (string Anahtar, string Etiket)[] Sekmeler =
    {
        ("bekleyen", "Takılmamış parçalar"),
        ("siparis", "Sipariş bekleyen"),
        ("hepsi", "Tümü (açık işler)"),
    };

    /// <summary>
    /// One row holds the line item, its work order and the part card. The part card is null when
    /// the item has no parca_id or the card does not load.
    /// </summary>
    private sealed record Satir(Kayit Kalem, Kayit Ie, Kayit? Parca);

    /// <summary>
    /// SQL returns only ids, capped at 500 with the oldest acceptance date first. Each row is then
    /// loaded with app.Bul, and rows whose item or work order does not load are dropped.
    /// </summary>
    private static List<Satir> Satirlar(Uygulama app, string filtre)
    {
        // Any filter other than "siparis" or "hepsi", including "bekleyen", keeps items with a
        // null status as well as every status except takildi. The condition is inlined into the
        // SQL text but only ever comes from these constant strings.
        var kosul = filtre switch
        {
            "siparis" => "k.`parca_durumu` IN ('siparis_edilecek','siparis_edildi')",
            "hepsi" => "1=1",
            _ => "(k.`parca_durumu` IS NULL OR k.`parca_durumu` <> 'takildi')",
        };
        // Caches work orders by id so items on the same order load it once. Null results are
        // cached too, so a missing order is looked up only once.
        var ieCache = new Dictionary<long, Kayit?>();
        var sonuc = new List<Satir>();
        var ham = app.Db.Satirlar(
            "SELECT k.`id` FROM `is_emri_kalem` k JOIN `is_emri` i ON i.`id` = k.`is_emri_id` " +
            $"WHERE k.`tur` = 'parca' AND i.`durum` IN ({ServiceHelpers.AcikSql}) AND {kosul} " +
            "ORDER BY i.`kabul_tarihi` ASC, k.`id` ASC LIMIT 500");
        foreach (var s in ham)
        {
            var k = app.Bul("is_emri_kalem", s.Tam("id"));
            if (k is null) continue;
            var ieId = k.Tam("is_emri_id");
            if (!ieCache.TryGetValue(ieId, out var ie))
            {
                ie = app.Bul("is_emri", ieId);
                ieCache[ieId] = ie;
            }
            if (ie is null) continue;
            sonuc.Add(new Satir(k, ie, k.Bos("parca_id") ? null : app.Bul("parca", k.Tam("parca_id"))));
        }
        return sonuc;
    }

    /// <summary>
    /// Keeps items whose status is siparis_edilecek or siparis_edildi and groups them by the part's
    /// supplier id. Items without a part card or supplier go under 0. Groups appear in the order of
    /// their first item, and items keep input order. For example, suppliers 5, 0, 5 give [(5, [a,
    /// c]), (0, [b])].
    /// </summary>
    private static List<(long TedarikciId, List<Satir> Kalemler)> Siparisler(IEnumerable<Satir> satirlar)
    {
        var gruplar = new List<(long, List<Satir>)>();
        foreach (var s in satirlar.Where(x => x.Kalem.Metin("parca_durumu") is "siparis_edilecek" or "siparis_edildi"))
        {
            var tid = s.Parca is not null && !s.Parca.Bos("tedarikci_id") ? s.Parca.Tam("tedarikci_id") : 0;
            var idx = gruplar.FindIndex(x => x.Item1 == tid);
            if (idx < 0) gruplar.Add((tid, new List<Satir> { s }));
            else gruplar[idx].Item2.Add(s);
        }
        return gruplar;
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var filtre = b.Al("durum", null) ?? "bekleyen";
        if (Sekmeler.All(s => s.Anahtar != filtre)) filtre = "bekleyen";
        var satirlar = Satirlar(app, filtre);

        // The same role check is repeated inside the save action before anything is written.
        var yazabilir = app.Kimlik.Rol is "yonetici" or "depo" or "danisman";
        // Filled as a side effect of the Select below; ToList runs it before the save button
        // exists.
        var secimler = new List<(Kayit Kalem, SecimAlani Secim)>();
        var satirVeri = satirlar.Select(s =>
        {
            var k = s.Kalem; var pk = s.Parca;
            // Stock is compared with the item quantity only for stock-tracked parts. For example,
            // stock 1 against quantity 2 shows the stock in the danger colour.
            var takipli = pk is not null && pk.Tam("stok_takip") == 1;
            var yeterli = takipli && pk!.Ondalik("stok_miktari") >= k.Ondalik("miktar");
            object? durumSecimi = null;
            if (yazabilir)
            {
                // Satır içi durum seçimi: "Takıldı" stok düşer; iptal edilen iş emri geri verir.
                var alan = Ui.Secim(null,
                    ServiceHelpers.ParcaDurum.Select(kv => new SecimOgesi(kv.Key, kv.Value,
                        ServiceHelpers.Renk(ServiceHelpers.ParcaDurumRenk, kv.Key))),
                    k.MetinVeyaNull("parca_durumu"));
                alan.Width = 170;
                secimler.Add((k, alan));
                durumSecimi = alan;
            }
            var ieId = s.Ie.Id;
            // Cells follow the column order: work order, part, quantity, stock, current status
            // badge and picker. The picker cell is null for read-only users and matches the "Yeni
            // durum" column that is added only for writers.
            return new object?[]
            {
                Ui.Dikey(2,
                    PdArayuz.PlakaRozeti(s.Ie.Metin("plaka"), 12.5, () => Gezgin.Ac("is_emri", ieId)),
                    Ui.Yazi(s.Ie.Metin("is_emri_no") + " · " + ServiceHelpers.Etiket(ServiceHelpers.Durumlar, s.Ie["durum"]), true, 11.5)),
                PdArayuz.IkiSatir(k.Metin("aciklama"),
                    pk is null ? "Kartsız parça" : (pk.Metin("kod") + " · OEM " + (pk.Bos("oem_no") ? "—" : pk.Metin("oem_no"))).Trim(' ', '·')),
                (Tr.SayiKisa(k["miktar"]) + " " + ServiceHelpers.Etiket(ServiceHelpers.Birim, k["birim"])).Trim(),
                takipli
                    ? Ui.Dikey(1,
                        yeterli
                            ? Ui.Yazi(Tr.SayiKisa(pk!["stok_miktari"]), false, 12.8)
                            : PdArayuz.Renkli(Tr.SayiKisa(pk!["stok_miktari"]), "DangerBrush", 12.8, true),
                        pk!.Bos("raf_yeri") ? null : Ui.Yazi("raf " + pk.Metin("raf_yeri"), true, 11.5))
                    : Ui.Yazi("takip yok", true, 12.5),
                k.Bos("parca_durumu") ? null
                    : Ui.Rozet(ServiceHelpers.Etiket(ServiceHelpers.ParcaDurum, k["parca_durumu"]),
                        ServiceHelpers.Renk(ServiceHelpers.ParcaDurumRenk, k["parca_durumu"]), true),
                durumSecimi,
            };
        }).ToList();

        var sutunlar = new List<TabloSutunu>
        {
            new("İş emri"), new("Parça", false, "2*", 0, true), new("Miktar", true), new("Stok", true), new("Durum"),
        };
        if (yazabilir) sutunlar.Add(new("Yeni durum"));
        var tablo = Ui.Dikey(12, Ui.Tablo(sutunlar, satirVeri, null, null, "Bekleyen parça kalemi yok."));
        if (yazabilir && satirVeri.Count > 0)
        {
            tablo.Children.Add(Ui.Buton("Durumları kaydet", "ana", "kaydet", () =>
            {
                var n = 0;
                // The notice and the announcement run only when Dene reports success. The page is
                // reloaded either way.
                if (PdArayuz.Dene(app, () =>
                {
                    // Requires read permission on parca plus one of the three writing roles;
                    // otherwise Hata is thrown.
                    if (!app.Kimlik.Izin("parca", "oku") ||
                        app.Kimlik.Rol is not ("yonetici" or "depo" or "danisman"))
                        throw new Hata("Bu işlem için yetkiniz yok.");
                    // Empty selections are skipped. The stored status is re-read from the database
                    // for each item, so an item whose status is unchanged is neither rewritten nor
                    // counted in n.
                    foreach (var (kalem, alan) in secimler)
                        if (!string.IsNullOrEmpty(alan.SeciliDeger) &&
                            alan.SeciliDeger != app.Db.DegerMetin(
                                "SELECT `parca_durumu` FROM `is_emri_kalem` WHERE `id` = ?", kalem.Id))
                        {
                            ServiceHelpers.ParcaDurumAyarla(app, kalem.Id, alan.SeciliDeger);
                            n++;
                        }
                }))
                {
                    app.Bildir("basari", n > 0 ? n.ToString(Inv) + " parça kaleminin durumu güncellendi." : "Değişiklik yok.");
                    // Announces work-order changes with id 0, and only when at least one item
                    // changed.
                    if (n > 0) KayitIslemleri.Duyur("is_emri", 0);
                }
                b.Yenile();
            }));
        }

        // Tedarikçiye toplu sipariş mesajı.
        var tedarikKartlari = new List<UIElement>();
        foreach (var (tid, kalemler) in Siparisler(satirlar))
        {
            // Supplier id 0 means no supplier. If the supplier is missing or does not load, ted is
            // null and the card shows a hint instead of the WhatsApp button.
            var ted = tid > 0 ? app.Bul("tedarikci", tid) : null;
            // The greeting includes the supplier contact's name only when the yetkili field is
            // filled.
            var satirlarMetin = new List<string> { "Merhaba" + (ted is not null && !ted.Bos("yetkili") ? " " + ted.Metin("yetkili") : "") + ", aşağıdaki parçaları rica ederiz:" };
            int i = 0;
            foreach (var s in kalemler)
            {
                i++;
                // Each numbered line holds the description, the OEM number if present, the
                // quantity with its unit label, and the vehicle plate.
                satirlarMetin.Add($"{i.ToString(Inv)}. {s.Kalem.Metin("aciklama")}" +
                    (s.Parca is not null && !s.Parca.Bos("oem_no") ? $" (OEM {s.Parca.Metin("oem_no")})" : "") +
                    " — " + $"{Tr.SayiKisa(s.Kalem["miktar"])} {ServiceHelpers.Etiket(ServiceHelpers.Birim, s.Kalem["birim"])}".Trim() +
                    $" · araç {s.Ie.Metin("plaka")}");
            }
            // The company signature comes last, and the lines are joined with newlines into the
            // message text.
            satirlarMetin.Add(ServiceHelpers.FirmaImza(app));
            UIElement aksiyon = ted is not null
                ? PdArayuz.WaDugmesi(app, new ServiceHelpers.WaVerisi("parca_siparis", ted.MetinVeyaNull("telefon"),
                    string.Join("\n", satirlarMetin)), "Siparişi WhatsApp ile gönder", "basari")
                : Ui.Yazi("Parça kartında tedarikçi seçin", true, 12);
            var siparisTablosu = Ui.Tablo(new TabloSutunu[] { new("Parça", false, "2*", 0, true), "OEM", "Miktar:sag", new("Araç") },
                kalemler.Select(s => new object?[] { s.Kalem.Metin("aciklama"), s.Parca?.Metin("oem_no"), Tr.SayiKisa(s.Kalem["miktar"]), s.Ie.Metin("plaka") }).ToList(),
                null, null, "Kayıt bulunamadı.");
            tedarikKartlari.Add(Ui.Kart(siparisTablosu, (ted?.Metin("unvan") ?? "Tedarikçi belirtilmemiş") + $" ({kalemler.Count.ToString(Inv)})", aksiyon));
        }

        // Choosing a tab stores its key in the "durum" parameter and reloads, so Ciz runs again
        // with the new filter.
        var sekme = PdArayuz.Segment(Sekmeler, filtre, k => { b.Parametreler["durum"] = k; b.Yenile(); });
        var govde = Ui.Dikey(16, sekme,
            Ui.Kart(tablo, $"Açık iş emirlerindeki parça kalemleri ({satirVeri.Count.ToString(Inv)})"));
        if (tedarikKartlari.Count > 0)
        {
            govde.Children.Add(Ui.Baslik("Tedarikçi sipariş listesi", 2));
            govde.Children.Add(Ui.Izgara(tedarikKartlari, 2, 16, 420));
        }
        // The critical-stock count is recomputed on every render.
        govde.Children.Add(Ui.Ipucu("\"Takıldı\" seçildiğinde stok takipli parça stoktan düşer (iş emri iptal edilir ya da kalem silinirse ters hareketle geri gelir). Kritik stokta " + ServiceHelpers.KritikStok(app).Count.ToString(Inv) + " parça var."));
        var sayfa = new SayfaIcerigi(govde);
        // The export runs its own query with the "siparis" filter, whatever tab is currently
        // selected.
        sayfa.Aksiyonlar.Add(Ui.Buton("Sipariş listesi (Excel)", "hayalet", "indir", () => SiparisAktar(app)));
        if (app.Kimlik.RolIzinli("depo", "muhasebe"))
            sayfa.Aksiyonlar.Add(Ui.Buton("Stok durumu raporu", "hayalet", "depo", () => Gezgin.Rapor("stok-durumu")));
        if (app.Kimlik.Izin("stok_hareket", "yaz"))
            sayfa.Aksiyonlar.Add(Ui.Buton("Parça alışı gir", "ana", "ekle", () =>
            {
                // Reloads only when creating a record returns one.
                if (Gezgin.YeniKayit("stok_hareket") is not null) b.Yenile();
            }));
        return sayfa;
    }

    /// <summary>Bekleyen sipariş listesini Excel'e aktar.</summary>
    private static void SiparisAktar(Uygulama app)
    {
        string[] sutunlar = { "Tedarikçi", "Parça", "Stok kodu", "OEM no", "Miktar", "Birim", "Plaka", "İş emri", "Durum" };
        var satirlar = new List<IReadOnlyList<object?>>();
        // Rows are flattened supplier by supplier, in the same grouping the page cards use.
        foreach (var (tid, kalemler) in Siparisler(Satirlar(app, "siparis")))
            foreach (var s in kalemler)
                satirlar.Add(new object?[]
                {
                    tid > 0 ? app.GorunumAdi("tedarikci", tid) : "Tedarikçi belirtilmemiş",
                    s.Kalem.Metin("aciklama"), s.Parca?.Metin("kod") ?? "", s.Parca?.Metin("oem_no") ?? "",
                    Cevir.Metin(s.Kalem["miktar"]).Replace('.', ','),
                    ServiceHelpers.Birim.TryGetValue(s.Kalem.Metin("birim"), out var bt) ? bt : "",
                    s.Ie.Metin("plaka"), s.Ie.Metin("is_emri_no"),
                    ServiceHelpers.ParcaDurum.TryGetValue(s.Kalem.Metin("parca_durumu"), out var dt) ? dt : "",
                });
        // With nothing to export, only an info notice is shown and no file is written.
        if (satirlar.Count == 0) { app.Bildir("bilgi", "Sipariş bekleyen parça yok."); return; }
        // The file name carries today's date from Tr.Bugun.
        DisaAktar.Tablo(app, "parca-siparis-listesi-" + Tr.Bugun(), "Sipariş listesi", sutunlar, satirlar);
    }
}
