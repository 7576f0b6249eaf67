using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace PlakaDefter;

public static class TeslimSayfasi
{
    static UIElement Kosul(bool tamam, string baslik, string ayrinti, UIElement? ek)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var daire = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        daire.SetResourceReference(Border.BackgroundProperty, tamam ? "OkLightBrush" : "DangerLightBrush");
        var isaret = new Simge { Ad = tamam ? "tik" : "kapat", Boyut = 15,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        isaret.SetResourceReference(Simge.RenkProperty, tamam ? "OkBrush" : "DangerBrush");
        daire.Child = isaret;
        g.Children.Add(daire);
        var y = Ui.Dikey(3, Ui.Yazi(baslik, false, 12.8, true, true), Ui.Ipucu(ayrinti));
        if (ek != null)
        {
            if (ek is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;
            y.Children.Add(ek);
        }
        Grid.SetColumn(y, 1);
        g.Children.Add(y);
        return g;
    }

    static UIElement Liste(Uygulama app)
    {
        var bekleyenler = app.Listele("is_emri",
            new Kosul { ["durum"] = new[] { "hazir", "kalite_kontrol", "islemde" } },
            "durum ASC, tahmini_teslim ASC", 50);
        var bekleyenSatirlari = bekleyenler.Select(ie =>
        {
            // Henüz teslim edilmemiş araç onay aşımını canlı gösterir:
            var durum = ServiceHelpers.AsimHesapla(app, ie);
            long id = ie.Id;
            return new object[]
            {
                PdArayuz.PlakaRozeti(ie.Metin("plaka")),
                ie.Metin("is_emri_no"),
                PdArayuz.DurumRozeti(ie["durum"]),
                Tr.TarihSaatBicim(ie["tahmini_teslim"]),
                Tr.ParaBicim(ie["genel_toplam"]),
                durum.Kilit
                    ? Ui.Rozet("Onay aşımı", "kirmizi", true)
                    : Ui.Rozet("Onay tamam", "yesil", true),
                Ui.Buton("Teslim et", ie.Metin("durum") == "hazir" ? "basari" : "ikincil", "onay",
                    () => Gezgin.Sayfa("teslim", new { ieId = id })),
            };
        }).ToList();
        var bugunListe = app.Listele("is_emri",
            new Kosul { ["durum"] = "teslim_edildi", ["teslim_tarihi >="] = Tr.Bugun() + " 00:00:00" },
            "teslim_tarihi DESC", 20);
        var bugun = bugunListe.Select(ie => new object[]
        {
            PdArayuz.PlakaRozeti(ie.Metin("plaka")),
            ServiceHelpers.SaatDakika(ie["teslim_tarihi"]),
            Tr.ParaBicim(ie["genel_toplam"]),
            ie.Ondalik("kalan") <= 0.009m
                ? (object)Ui.Rozet("Ödendi", "yesil", true)
                : PdArayuz.Renkli(Tr.ParaBicim(ie["kalan"]), "DangerBrush", 12.8, true),
        }).ToList();

        return Ui.Dikey(16,
            Ui.Kart(
                Ui.Tablo(
                    new TabloSutunu[]
                    {
                        new TabloSutunu("Plaka"), new TabloSutunu("İş emri"), new TabloSutunu("Durum"),
                        "Tahmini teslim", "Toplam:sag",
                        new TabloSutunu("Onay"), new TabloSutunu(""),
                    },
                    bekleyenSatirlari, null, null, "Teslime yakın araç yok.", true, null, false),
                "Teslime hazır ve son aşamadaki araçlar"),
            Ui.Kart(
                Ui.Tablo(
                    new TabloSutunu[]
                    {
                        new TabloSutunu("Plaka"), "Saat", "Toplam:sag", "Kalan:sag",
                    },
                    bugun, null, i => Gezgin.Ac("is_emri", bugunListe[i].Id),
                    "Bugün teslim edilen araç yok.", true, null, false),
                "Bugün teslim edilenler"));
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private sealed class PageCallbacks
    {
        public static Action? OpenQuoteApprovalHandler;
        public static Func<Kayit, string>? DescriptionLineSelector;
        public static Func<KeyValuePair<string, string>, SecimOgesi>? ChoiceSelector;
        public static Func<Kayit, object[]>? RowBuilder;
        public static readonly PageCallbacks Instance = new PageCallbacks();

        internal void OpenQuoteApproval() => Gezgin.Sayfa("teklif-onay", null);

        internal string DescriptionLine(Kayit k) => "- " + k.Metin("aciklama");

        internal SecimOgesi ToChoice(KeyValuePair<string, string> kv) => new SecimOgesi(kv.Key, kv.Value, null, null);
    }

    private sealed class DeliveryPageState
    {
        public long WorkOrderId;
        public Uygulama app = null!;
        public SayfaBaglami PageContext = null!;
        public ContentControl hataAlani = null!;
        public AlanKontrolu cikis = null!;
        public ParaAlani? tahsilat;
        public AlanKontrolu? atik;
        public AlanKontrolu ozet = null!;
        public Kayit WorkOrder = null!;
        public SecimAlani? yontem;

        internal void PrintServiceSlip() => Gezgin.Yazdir("is_emri", WorkOrderId, "servis-fisi");

        internal void OpenWorkOrder() => Gezgin.Ac("is_emri", WorkOrderId);

        internal void InstallAllParts()
        {
            int n = 0;
            if (!PdArayuz.Dene(app, () =>
            {
                if (!app.Kimlik.Izin("is_emri", "yaz"))
                    throw new Hata("Bu işlem için yetkiniz yok.");
                n = ServiceHelpers.TakildiHepsi(app, WorkOrderId);
            }))
                return;
            app.Bildir("basari", n.ToString(Inv) + " parça kalemi \"takıldı\" yapıldı ve stoktan düşüldü.");
            KayitIslemleri.Duyur("is_emri", WorkOrderId);
            PageContext.Yenile();
        }

        internal void OpenExtraQuote() => PdArayuz.EkTeklifAc(app, WorkOrderId);

        internal void SaveDelivery()
        {
            hataAlani.Content = null;
            cikis.Girdi.HataGoster(null);
            string? hata = null;
            try
            {
                if (!app.Kimlik.Izin("is_emri", "yaz"))
                    throw new Hata("Bu işlem için yetkiniz yok.");
                decimal tutar = tahsilat?.Deger ?? 0m;
                app.Db.Islem(() =>
                {
                    app.Kaydet("is_emri", new Kayit
                    {
                        ["durum"] = "teslim_edildi",
                        ["cikis_km"] = cikis.Deger,
                        ["atik_yag_litre"] = atik?.Deger,
                        ["yapilan_islem_ozeti"] = ozet.Deger,
                    }, WorkOrderId, null, null);
                    if (tutar > 0m)
                    {
                        if (!app.Kimlik.Izin("kasa_hareket", "yaz"))
                            throw new Hata("Tahsilat girme yetkiniz yok; tutarı boş bırakın.");
                        app.Kaydet("kasa_hareket", new Kayit
                        {
                            ["tarih"] = ServiceHelpers.Simdi(),
                            ["yon"] = "tahsilat",
                            ["cari_turu"] = "musteri",
                            ["musteri_id"] = WorkOrder.Tam("musteri_id"),
                            ["is_emri_id"] = WorkOrderId,
                            ["tutar"] = tutar,
                            ["odeme_yontemi"] = yontem?.SeciliDeger ?? "nakit",
                            ["aciklama"] = WorkOrder.Metin("is_emri_no") + " teslim tahsilatı",
                        }, null, null, KaydetSecenek.SessizSecenek);
                    }
                });
            }
            catch (DogrulamaHatasi ex)
            {
                if (ex.Hatalar.TryGetValue("cikis_km", out var alanHatasi))
                    cikis.Girdi.HataGoster(alanHatasi);
                hata = "Kaydedilemedi: " + string.Join(" ", ex.Hatalar.Values.Take(3));
            }
            catch (Hata ex)
            {
                hata = ex.Message;
            }
            if (hata != null)
            {
                hataAlani.Content = Ui.Uyari(hata, "hata");
                app.Bildir("hata", hata);
                return;
            }
            var kayit = app.Bul("is_emri", WorkOrderId);
            app.Bildir("basari", kayit.Metin("plaka") + " teslim edildi."
                + (kayit.Ondalik("kalan") > 0.009m
                    ? " Kalan bakiye: " + Tr.ParaBicim(kayit["kalan"]) + "."
                    : " Ödeme tamam.")
                + " Servis fişini yazdırabilirsiniz.");
            KayitIslemleri.Duyur("is_emri", WorkOrderId);
            KayitIslemleri.Duyur("kasa_hareket", 0L);
            Gezgin.Ac("is_emri", WorkOrderId);
        }

        internal void ShowWorkOrder() => Gezgin.Ac("is_emri", WorkOrderId);

        internal void PrintSlip() => Gezgin.Yazdir("is_emri", WorkOrderId, "servis-fisi");
    }
}
