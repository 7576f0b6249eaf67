/*
 * Builds the vehicle delivery page for a work order ("is_emri"). Ciz resolves a work order id from
 * the page context: with none it shows Liste's two tables, and otherwise a summary card, a card of
 * precondition rows drawn by Kosul, and a form for exit km, waste oil, work summary and an
 * optional collection. Ciz stores the form controls and the loaded record in a DeliveryPageState,
 * and the page buttons are bound to its methods, which read those controls when clicked.
 * SaveDelivery writes the delivered status and, when an amount was entered, a cash record inside
 * one app.Db.Islem call, then announces the change and opens the work order. PageCallbacks keeps
 * delegates in static fields that Ciz fills with ??= on first render and reuses afterwards.
 */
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
    /// <summary>
    /// Draws one precondition row as a two-column grid: a 26×26 circle whose CornerRadius of 13
    /// (half the width) makes it round, holding a tick or close icon, then a column with title,
    /// hint text and an optional extra element under them.
    /// </summary>
    static UIElement Kosul(bool tamam, string baslik, string ayrinti, UIElement? ek)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        var daire = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        // A resource reference rather than a fixed brush keeps the colour tied to the named
        // resource if that resource is replaced at runtime.
        daire.SetResourceReference(Border.BackgroundProperty, tamam ? "OkLightBrush" : "DangerLightBrush");
        var isaret = new Simge { Ad = tamam ? "tik" : "kapat", Boyut = 15,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        isaret.SetResourceReference(Simge.RenkProperty, tamam ? "OkBrush" : "DangerBrush");
        daire.Child = isaret;
        g.Children.Add(daire);
        var y = Ui.Dikey(3, Ui.Yazi(baslik, false, 12.8, true, true), Ui.Ipucu(ayrinti));
        if (ek != null)
        {
            // Left alignment stops an extra button row or table from stretching across the whole
            // text column.
            if (ek is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;
            y.Children.Add(ek);
        }
        Grid.SetColumn(y, 1);
        g.Children.Add(y);
        return g;
    }

    /// <summary>
    /// Landing view when no work order is chosen: open work orders near delivery, and work orders
    /// delivered today.
    /// </summary>
    static UIElement Liste(Uygulama app)
    {
        // At most 50 work orders in the three listed states, sorted by state and then by estimated
        // delivery time.
        var bekleyenler = app.Listele("is_emri",
            new Kosul { ["durum"] = new[] { "hazir", "kalite_kontrol", "islemde" } },
            "durum ASC, tahmini_teslim ASC", 50);
        var bekleyenSatirlari = bekleyenler.Select(ie =>
        {
            // Henüz teslim edilmemiş araç onay aşımını canlı gösterir:
            var asim = ServiceHelpers.AsimHesapla(app, ie);
            // Copied to a local so the button's lambda captures only the id value, not the whole
            // record.
            long id = ie.Id;
            return new object[]
            {
                PdArayuz.PlakaRozeti(ie.Metin("plaka")),
                ie.Metin("is_emri_no"),
                PdArayuz.DurumRozeti(ie["durum"]),
                Tr.TarihSaatBicim(ie["tahmini_teslim"]),
                Tr.ParaBicim(ie["genel_toplam"]),
                asim.Kilit
                    ? Ui.Rozet("Onay aşımı", "kirmizi", true)
                    : Ui.Rozet("Onay tamam", "yesil", true),
                Ui.Buton("Teslim et", ie.Metin("durum") == "hazir" ? "basari" : "ikincil", "onay",
                    () => Gezgin.Sayfa("teslim", new WorkOrderIdArg<long>(id))),
            };
        }).ToList();
        // Today's deliveries: the date from Tr.Bugun() with " 00:00:00" appended is the lower
        // bound on teslim_tarihi, and at most 20 are returned, newest first.
        var bugunListe = app.Listele("is_emri",
            new Kosul { ["durum"] = "teslim_edildi", ["teslim_tarihi >="] = Tr.Bugun() + " 00:00:00" },
            "teslim_tarihi DESC", 20);
        // A remaining balance of 0.009 or less counts as paid: 0.005 shows the "Ödendi" badge,
        // while 0.01 shows the amount in the danger colour.
        var bugun = bugunListe.Select(ie => new object[]
        {
            PdArayuz.PlakaRozeti(ie.Metin("plaka")),
            ServiceHelpers.SaatDakika(ie["teslim_tarihi"]),
            Tr.ParaBicim(ie["genel_toplam"]),
            ie.Ondalik("kalan") <= 0.009m
                ? (object)Ui.Rozet("Ödendi", "yesil", true)
                : PdArayuz.Renkli(Tr.ParaBicim(ie["kalan"]), "DangerBrush", 12.8, true),
        }).ToList();

        // The second table's row click opens bugunListe[i], so its rows must stay in the same
        // order as that query result.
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

    /// <summary>Teslim sayfası: iş emri yoksa teslime yakın araçlar; varsa ön koşullar, çıkış km, atık yağ, yapılan işlem
    /// özeti, tahsilat ve teslim/servis fişi düğmeleri.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The "ie" parameter wins; "id" is used only when "v" is "is_emri". For example
        // v=is_emri&id=42 gives 42, while id=42 alone gives 0 and shows the list.
        long ieId = b.AlTam("ie");
        if (ieId == 0 && b.Al("v") == "is_emri") ieId = b.AlTam("id");
        if (ieId == 0) return new SayfaIcerigi(Liste(app));
        var ie = app.Bul("is_emri", ieId);
        // An unknown id shows an error notice above the normal list instead of an empty page.
        if (ie == null) return new SayfaIcerigi(Ui.Dikey(16, Ui.Uyari("İş emri bulunamadı.", "hata"), Liste(app)));

        // One state object per render; every button below is bound to its methods, so the fields
        // must be set before the page is shown.
        var s = new DeliveryPageState
        {
            WorkOrderId = ieId, app = app, PageContext = b, WorkOrder = ie,
            hataAlani = new ContentControl { Focusable = false },
        };
        var govde = Ui.Dikey(16);
        var icerik = new SayfaIcerigi(govde) { Baslik = "Araç teslimi — " + ie.Metin("plaka") };
        icerik.Aksiyonlar.Add(Ui.Buton("İş emri", "hayalet", "fis", s.ShowWorkOrder));
        govde.Children.Add(Ui.Kart(PdArayuz.Tanim(3,
            ("Plaka", PdArayuz.PlakaRozeti(ie.Metin("plaka"))),
            ("İş emri", ie.Metin("is_emri_no")),
            ("Durum", PdArayuz.DurumRozeti(ie["durum"])),
            ("Müşteri", ie.Bos("musteri_id") ? null : app.GorunumAdi("musteri", ie.Tam("musteri_id"))),
            ("Genel toplam", Tr.ParaBicim(ie["genel_toplam"])),
            ("Kalan", Tr.ParaBicim(ie["kalan"]))), "İş emri"));

        string durum = ie.Metin("durum");
        // For a work order that is not open the page ends here without a form. Delivered ones show
        // their delivery time and a print button, and any other closed status gets the
        // cancellation notice.
        if (!ServiceHelpers.AcikMi(durum))
        {
            govde.Children.Add(durum == "teslim_edildi"
                ? Ui.Uyari("Bu araç " + Tr.TarihSaatBicim(ie["teslim_tarihi"]) + " tarihinde teslim edildi.", "basari")
                : Ui.Uyari("İptal edilmiş iş emri teslim edilemez.", "hata"));
            govde.Children.Add(PdArayuz.Sira(
                durum == "teslim_edildi" ? Ui.Buton("Servis fişi", "ikincil", "yazdir", s.PrintServiceSlip) : null,
                Ui.Buton("İş emrini aç", "hayalet", "fis", s.OpenWorkOrder)));
            return icerik;
        }

        // Ön koşullar: onay aşımı, parçaların takılması, durum.
        var asim = ServiceHelpers.AsimHesapla(app, ie);
        // Filled only once; later renders reuse the first delegate because of ??=.
        PageCallbacks.OpenQuoteApprovalHandler ??= PageCallbacks.Instance.OpenQuoteApproval;
        var kalemler = app.Kalemler("is_emri", ieId);
        var parcalar = kalemler.Where(k => k.Metin("tur") == "parca").ToList();
        // Anything other than "takildi", including an empty value, counts as not installed.
        var takilmamis = parcalar.Where(k => k.Metin("parca_durumu") != "takildi").ToList();
        PageCallbacks.RowBuilder ??= k => new object[]
        {
            k.Metin("aciklama"), Tr.SayiKisa(k["miktar"]), ServiceHelpers.Etiket(ServiceHelpers.ParcaDurum, k["parca_durumu"]),
        };
        // The three rows are only displayed: the "Teslim et" button further down is added whatever
        // their results, and the status row only recommends "hazir".
        var kosullar = Ui.Dikey(12,
            Kosul(!asim.Kilit,
                asim.Kilit ? "Onay aşım kilidi" : "Onaylanan tutar aşılmadı",
                asim.Kilit ? asim.Mesaj : "Onaylanan: " + Tr.ParaBicim(asim.Baz) + " (" + asim.Kaynak + ")",
                asim.Kilit
                    ? PdArayuz.Sira(Ui.Buton("Aşım için ek teklif oluştur", "tehlike", "uyari", s.OpenExtraQuote),
                        Ui.Buton("Müşteri onayı", "hayalet", "onay", PageCallbacks.OpenQuoteApprovalHandler))
                    : null),
            Kosul(takilmamis.Count == 0,
                takilmamis.Count == 0 ? "Parçalar takıldı" : takilmamis.Count.ToString(Inv) + " parça kalemi takılmadı",
                parcalar.Count == 0 ? "İş emrinde parça kalemi yok." : "Takılan parçalar stoktan düşülür.",
                takilmamis.Count == 0 ? null : Ui.Dikey(6,
                    Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Parça", false, "*", 0, true), "Miktar:sag", "Durum" },
                        takilmamis.Select(PageCallbacks.RowBuilder).ToList(), null, null, null, false, null, false),
                    Ui.Buton("Hepsini \"takıldı\" yap", "ikincil", "tik", s.InstallAllParts))),
            Kosul(durum == "hazir",
                "Durum: " + ServiceHelpers.Etiket(ServiceHelpers.Durumlar, durum),
                durum == "hazir" ? "Araç teslime hazır." : "Teslimden önce kalite kontrolünün tamamlanıp iş emrinin \"Hazır\" yapılması önerilir.",
                null));
        govde.Children.Add(Ui.Kart(kosullar, "Teslim ön koşulları"));

        // Teslim formu.
        var tanim = app.Varlik("is_emri");
        // Kept on the state so SaveDelivery reads the value typed at save time.
        s.cikis = Ui.AlanGirdisi(app, tanim.Alan("cikis_km"), ie["cikis_km"]);
        var alanlar = new List<(UIElement, AlanGenisligi)> { (s.cikis.Girdi, AlanGenisligi.UcteBir) };
        // Oil lines are part lines whose parca_id is positive and whose part record has yag_mi
        // true; each line costs one app.Bul lookup.
        var yaglar = parcalar.Where(k => k.Tam("parca_id") > 0 && app.Bul("parca", k.Tam("parca_id"))?.Bool("yag_mi") == true).ToList();
        // Without oil lines s.atik stays null, and SaveDelivery then writes null into
        // atik_yag_litre.
        if (yaglar.Count > 0)
        {
            s.atik = Ui.AlanGirdisi(app, tanim.Alan("atik_yag_litre"), ie["atik_yag_litre"]);
            alanlar.Add((s.atik.Girdi, AlanGenisligi.UcteBir));
        }
        PageCallbacks.DescriptionLineSelector ??= PageCallbacks.Instance.DescriptionLine;
        // A saved summary is shown as is; otherwise it is prefilled with one "- description" line
        // per item that has a description, e.g. "- Yağ değişimi\n- Filtre".
        s.ozet = Ui.AlanGirdisi(app, tanim.Alan("yapilan_islem_ozeti"), !ie.Bos("yapilan_islem_ozeti") ? ie["yapilan_islem_ozeti"]
            : string.Join("\n", kalemler.Where(k => !k.Bos("aciklama")).Select(PageCallbacks.DescriptionLineSelector)));
        alanlar.Add((s.ozet.Girdi, AlanGenisligi.Tam));
        decimal kalan = ie.Ondalik("kalan");
        // The collection fields appear only when more than 0.009 is still owed and the user may
        // write cash records; otherwise s.tahsilat is null and SaveDelivery uses 0.
        if (kalan > 0.009m && app.Kimlik.Izin("kasa_hareket", "yaz"))
        {
            s.tahsilat = Ui.Para("Tahsilat tutarı", kalan);
            PageCallbacks.ChoiceSelector ??= PageCallbacks.Instance.ToChoice;
            // A missing field or option list gives an empty list, so the choice box still opens
            // with "nakit" as its default.
            var yontemler = app.Varlik("kasa_hareket").Alan("odeme_yontemi")?.Secenekler ?? new List<Secenek>();
            s.yontem = Ui.Secim("Ödeme yöntemi", yontemler.Select(x => new KeyValuePair<string, string>(x.Deger, x.Etiket)).Select(PageCallbacks.ChoiceSelector), "nakit");
            alanlar.Add((s.tahsilat, AlanGenisligi.UcteBir));
            alanlar.Add((s.yontem, AlanGenisligi.UcteBir));
        }
        var ipuclari = Ui.Dikey(4, Ui.Ipucu("Giriş km: " + Tr.SayiBicim(ie["giris_km"]) + ". Çıkış km giriş km'den küçük olamaz."),
            yaglar.Count > 0 ? Ui.Ipucu("Motor yağı kullanıldı (" + Tr.SayiKisa(yaglar.Sum(k => k.Ondalik("miktar"))) + " lt): boşaltılan atık yağ litresi MoYDeN kaydına yazılır.") : null,
            s.tahsilat != null ? Ui.Ipucu("Kalan " + Tr.ParaBicim(kalan) + ". Tahsilat girmeyecekseniz tutarı boş bırakın.") : null);
        govde.Children.Add(Ui.Kart(Ui.Dikey(12, ipuclari, Ui.Form(alanlar.ToArray())), "Teslim bilgileri"));
        govde.Children.Add(s.hataAlani);
        govde.Children.Add(PdArayuz.Sira(
            Ui.Buton("Teslim et", "basari", "onay", s.SaveDelivery),
            Ui.Buton("Servis fişi", "hayalet", "yazdir", s.PrintSlip)));
        return icerik;
    }

    /// <summary>
    /// Used so counts are formatted the same regardless of the user's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Holds delegates used by the page. The static slots start null and are assigned from
    /// Instance's methods or a lambda the first time Ciz needs them.
    /// </summary>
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

    /// <summary>
    /// Per-render state shared by the button handlers. Fields marked null! are always set in Ciz
    /// before use; atik, tahsilat and yontem stay null when their inputs were not created.
    /// </summary>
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

        /// <summary>
        /// n is written inside the Dene callback and read only after Dene returns true. On false
        /// the method returns with no notice, announcement or refresh.
        /// </summary>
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

        /// <summary>
        /// Clears the previous error panel and km field error first, so only messages from this
        /// attempt are shown.
        /// </summary>
        internal void SaveDelivery()
        {
            hataAlani.Content = null;
            cikis.Girdi.HataGoster(null);
            string? hata = null;
            try
            {
                if (!app.Kimlik.Izin("is_emri", "yaz"))
                    throw new Hata("Bu işlem için yetkiniz yok.");
                // No collection field, or an empty one, means 0 and no cash record.
                decimal tutar = tahsilat?.Deger ?? 0m;
                // Both writes run inside the same Islem callback, and the cash permission check
                // throws from inside it after the work order has already been passed to Kaydet.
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
                // A cikis_km error is also shown on that input; the panel message joins at most
                // the first three field errors.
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
            // Read again after saving so the message uses the stored remaining balance, not the
            // one loaded when the page was drawn.
            var kayit = app.Bul("is_emri", WorkOrderId);
            app.Bildir("basari", kayit.Metin("plaka") + " teslim edildi."
                + (kayit.Ondalik("kalan") > 0.009m
                    ? " Kalan bakiye: " + Tr.ParaBicim(kayit["kalan"]) + "."
                    : " Ödeme tamam.")
                + " Servis fişini yazdırabilirsiniz.");
            KayitIslemleri.Duyur("is_emri", WorkOrderId);
            // The new cash record's id is not kept from Kaydet, so the cash table is announced
            // with 0.
            KayitIslemleri.Duyur("kasa_hareket", 0L);
            Gezgin.Ac("is_emri", WorkOrderId);
        }

        internal void ShowWorkOrder() => Gezgin.Ac("is_emri", WorkOrderId);

        internal void PrintSlip() => Gezgin.Yazdir("is_emri", WorkOrderId, "servis-fisi");
    }
}
