/*
 * Builds a workshop board page that lays out open work orders in columns, one per open status,
 * with one card per order. Ciz reads the "usta" and "tur" page parameters and loads data once
 * through Veri. It passes the resulting PanoVerisi to Ozet for a summary line and to Pano, which
 * builds the columns and calls Kart for each order. Every status change, whether from
 * drag-and-drop or a card's selector, goes through Tasi, which checks permission and the target
 * status, saves, and then queues the supplied refresh. TvAc reuses Veri, Ozet and Pano in a
 * separate borderless window that rebuilds itself every 60 seconds, with editing turned off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static CY.Arayuz.Ui;
using static CY.Arayuz.RenkPaleti;
using static PlakaDefter.PdArayuz;

namespace PlakaDefter;
public static partial class AtolyePanosuSayfasi
{
    /// <summary>Pano verisi: açık işler, iş emri başına bekleyen parça sayısı, personel adları ve sorgu anı.</summary>
    private sealed record PanoVerisi(List<Kayit> Isler, Dictionary<long, long> BekleyenParca,
        Dictionary<long, string> Personel, string Simdi);

    /// <summary>
    /// Custom drag data key. Kart puts the work order id under this key, and the column
    /// DragOver/Drop handlers in Pano react only to data carrying it.
    /// </summary>
    private const string SurukleBicimi = "PlakaDefter.IsEmri";
    /// <summary>
    /// Ids and counts are formatted with the invariant culture, so selector values match the
    /// parameter strings written back by Filtrele.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        long usta = b.AlTam("usta");
        string tur = b.Al("tur") ?? string.Empty;
        // An unknown work-type key from the page parameters is reset to empty, so it behaves like
        // "all types" instead of filtering everything out.
        if (!ServiceHelpers.IsTuru.ContainsKey(tur)) tur = string.Empty;
        var veri = Veri(app, usta, tur);

        void Yenile() => b.Yenile();
        // An empty or null value removes the parameter, which brings the filter back to "all". Any
        // change then rebuilds the page from the updated parameters.
        void Filtrele(string ad, string? deger)
        {
            if (string.IsNullOrEmpty(deger)) b.Parametreler.Remove(ad);
            else b.Parametreler[ad] = deger;
            b.Yenile();
        }

        // Offers active staff whose gorev is usta or kalfa, keyed by id as an invariant string. A
        // usta value of zero or less preselects nothing, so the placeholder shows.
        var ustaSecim = Ui.Secim(null, app.Listele("personel", new Kosul
        {
            ["gorev"] = new[] { "usta", "kalfa" }, ["aktif"] = 1,
        }, "ad_soyad ASC").Select(p => new SecimOgesi(p.Id.ToString(Inv), p.Metin("ad_soyad"))), usta > 0 ? usta.ToString(Inv) : null, "Tüm ustalar");
        ustaSecim.Width = 200;
        ustaSecim.Kutu.SelectionChanged += (_, _) => Filtrele("usta", ustaSecim.SeciliDeger);
        var turSecim = Ui.Secim(null, ServiceHelpers.IsTuru.Select(kv => new SecimOgesi(kv.Key, kv.Value)), tur.Length > 0 ? tur : null, "Tüm iş türleri");
        turSecim.Width = 190;
        turSecim.Kutu.SelectionChanged += (_, _) => Filtrele("tur", turSecim.SeciliDeger);

        // The summary sits in the filter card beside both selectors and reflects the same filtered
        // data as the board.
        var filtre = Ui.Kart(Sira(new UIElement[] { ustaSecim, turSecim, Ozet(veri) }));

        // tv is false here, so cards are editable whenever the user has write permission on
        // is_emri.
        var tahta = Pano(app, veri, tv: false, yenile: Yenile);

        var icerik = new SayfaIcerigi(Ui.Dikey(14,
            filtre, tahta, Ui.Ipucu("Kart rengi: 24 saatten uzun aynı aşamada bekleyen sarı, 72 saatten uzun bekleyen kırmızı. Kartı sürükleyip başka kolona bırakarak ya da kart altındaki seçimle durum değiştirebilirsiniz.")));
        icerik.Aksiyonlar.Add(Ui.Buton("TV modu", "hayalet", "izgara", () => TvAc(app, usta, tur),
            "Atölyedeki ekran için tam ekran görünüm (60 sn'de bir yenilenir)"));
        // The quick vehicle intake shortcut is added only when Danisman reports true for the
        // current app.
        if (Danisman(app)) icerik.Aksiyonlar.Add(Ui.Buton("Hızlı araç kabul", "ana", "giris",
            () => Gezgin.Sayfa("hizli-kabul")));
        return icerik;
    }

    /// <summary>
    /// Takes open-status work orders, optionally narrowed to one person's orders and to a work
    /// type, at most 400 rows. They are sorted by durum_degisim_zamani ascending, so each column
    /// lists the longest-waiting order first.
    /// </summary>
    private static PanoVerisi Veri(Uygulama app, long usta, string tur)
    {
        var kosul = new Kosul { ["durum"] = ServiceHelpers.Acik };
        if (usta > 0) kosul["id"] = ServiceHelpers.PersonelIsEmirleri(app, usta, true).ToArray();
        if (tur.Length > 0) kosul["is_turu ara"] = tur;
        var isler = app.Listele("is_emri", kosul, "durum_degisim_zamani ASC", limit: 400);

        var bekleyen = new Dictionary<long, long>();
        // Counts part lines still to be ordered or already ordered, per work order and across all
        // work orders. Orders with no such line get no entry, which Ozet and Kart treat as nothing
        // pending.
        foreach (var s in app.Db.Satirlar(
            "SELECT `is_emri_id`, COUNT(*) AS n FROM `is_emri_kalem` WHERE `tur` = 'parca' AND `parca_durumu` IN ('siparis_edilecek','siparis_edildi') GROUP BY `is_emri_id`"))
            bekleyen[s.Tam("is_emri_id")] = s.Tam("n");

        // Loads all staff with an empty condition, inactive ones included, so a card can still
        // show the name of a master who is no longer active.
        var personel = app.Listele("personel", new Kosul(), "ad_soyad ASC").ToDictionary(p => p.Id, p => p.Metin("ad_soyad"));

        // The current time is captured once, so the summary count and every card's overdue badge
        // are judged against the same moment.
        return new PanoVerisi(isler, bekleyen, personel, ServiceHelpers.Simdi());
    }

    /// <summary>Tahmini teslimi geçmiş, hazır aşamasında olmayan iş — özet ve kart ortak kuralı.</summary>
    private static bool Gecikti(Kayit ie, string simdi) => !ie.Bos("tahmini_teslim")
        && string.CompareOrdinal(ie.Metin("tahmini_teslim"), simdi) < 0 && ie.Metin("durum") != "hazir";

    /// <summary>
    /// Overdue orders are counted with the same Gecikti rule the cards use, and the parts-waiting
    /// count includes only orders present in BekleyenParca. For example, 12 orders, 3 overdue and 2
    /// waiting read "12 araç atölyede · 3 gecikmiş · 2 iş emrinde parça bekleniyor · time".
    /// </summary>
    private static UIElement Ozet(PanoVerisi v)
    {
        int gecikmis = v.Isler.Count(x => Gecikti(x, v.Simdi));
        int beklemede = v.Isler.Count(x => v.BekleyenParca.ContainsKey(x.Id));
        var blok = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12.8 };
        // Resource references rather than fixed brushes, so a theme change recolours the text
        // without a rebuild.
        blok.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        blok.Inlines.Add(new Run(v.Isler.Count.ToString(Inv)) { FontWeight = FontWeights.Bold });
        blok.Inlines.Add(new Run(" araç atölyede · "));
        var gecikmisRun = new Run(gecikmis.ToString(Inv) + " gecikmiş") { FontWeight = FontWeights.SemiBold };
        gecikmisRun.SetResourceReference(TextElement.ForegroundProperty, "DangerBrush");
        blok.Inlines.Add(gecikmisRun);
        blok.Inlines.Add(new Run(" · " + beklemede.ToString(Inv) + " iş emrinde parça bekleniyor · " + Tr.TarihSaatBicim(v.Simdi)));
        return blok;
    }

    /// <summary>Aşamalara bölünmüş tahta — yalnız açık işler (teslim edilen ya da iptal olan panoya dönmez).</summary>
    private static UIElement Pano(Uygulama app, PanoVerisi v, bool tv, Action yenile)
    {
        // Editing needs is_emri write permission and non-TV mode. When this is false, cards get no
        // selector or drag handlers and columns accept no drops.
        bool yazabilir = app.Kimlik.Izin("is_emri", "yaz") && !tv;
        bool danisman = Danisman(app);
        var izgara = new Grid();
        var araclar = new Dictionary<long, Kayit>();
        // Star columns alternate with fixed 10px gutters. With 5 open statuses this gives 9 column
        // definitions, and status i goes in column i*2.
        for (int i = 0; i < ServiceHelpers.Acik.Length; i++)
        {
            if (i > 0) izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = tv ? 150 : 172 });
        }
        for (int i = 0; i < ServiceHelpers.Acik.Length; i++)
        {
            string durum = ServiceHelpers.Acik[i];
            // Where keeps the order from Veri, so the longest-waiting card stays on top of each
            // column.
            var sira = v.Isler.Where(x => x.Metin("durum") == durum).ToList();
            var sutun = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8), BorderThickness = new Thickness(1),
                MinHeight = 160, VerticalAlignment = VerticalAlignment.Stretch,
            };
            sutun.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            sutun.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var liste = new StackPanel();
            var ust = new Grid { Margin = new Thickness(2, 2, 2, 8) };
            ust.ColumnDefinitions.Add(new ColumnDefinition());
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var nokta = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            // The header dot colour comes from the status colour map through the palette's
            // resource key.
            nokta.SetResourceReference(Shape.FillProperty, CY.Arayuz.RenkPaleti.Anahtar(ServiceHelpers.Renk(ServiceHelpers.DurumRenk, durum), null));
            var baslik = Yazi(ServiceHelpers.Etiket(ServiceHelpers.Durumlar, durum), false, 12.5, true, false);
            baslik.VerticalAlignment = VerticalAlignment.Center;
            baslik.TextTrimming = TextTrimming.CharacterEllipsis;
            baslik.ToolTip = ServiceHelpers.Etiket(ServiceHelpers.Durumlar, durum);
            DockPanel.SetDock(nokta, Dock.Left);
            ust.Children.Add(new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 6, 0), Children = { nokta, baslik } });
            var sayi = Ui.Rozet(sira.Count.ToString(Inv), "gri", false);
            Grid.SetColumn(sayi, 1);
            ust.Children.Add(sayi);
            liste.Children.Add(ust);

            // An empty column shows a centred dash, so it keeps visible height and can still take
            // drops.
            if (sira.Count == 0)
            {
                var bos = Ui.Yazi("—", true, 13, false, false);
                bos.HorizontalAlignment = HorizontalAlignment.Center;
                bos.Margin = new Thickness(0, 18, 0, 18);
                liste.Children.Add(bos);
            }
            foreach (var ie in sira)
            {
                long aracId = ie.Tam("arac_id");
                // Vehicle lookups are cached per board build, so several orders for one vehicle
                // query it only once. A null result is cached too, and Kart accepts a null
                // vehicle.
                if (!araclar.TryGetValue(aracId, out var arac)) araclar[aracId] = arac = app.Bul("arac", aracId);
                liste.Children.Add(Kart(app, ie, arac, v, yazabilir, danisman, yenile));
            }
            sutun.Child = liste;
            if (yazabilir)
            {
                sutun.AllowDrop = true;
                // Only our drag format is accepted. While it hovers, the column border switches to
                // the accent brush, and DragLeave and Drop restore it.
                sutun.DragOver += (_, e) =>
                {
                    e.Effects = e.Data.GetDataPresent(SurukleBicimi) ? DragDropEffects.Move : DragDropEffects.None;
                    if (e.Effects == DragDropEffects.Move) sutun.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                    e.Handled = true;
                };
                sutun.DragLeave += (_, _) => sutun.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                sutun.Drop += (_, e) =>
                {
                    sutun.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                    // durum is declared inside the loop, so each column's handler moves the order
                    // to its own status. The payload is the long id set by Kart.
                    if (e.Data.GetData(SurukleBicimi) is long kimlik) Tasi(app, kimlik, durum, yenile);
                };
            }
            // i*2 skips the gutter columns placed between status columns.
            Grid.SetColumn(sutun, i * 2);
            izgara.Children.Add(sutun);
        }
        // Sütunlar dar ekranda okunaksızlaşır; en az genişliğin altında yatay kaydırma.
        int enAz = ServiceHelpers.Acik.Length * (tv ? 150 : 172) + (ServiceHelpers.Acik.Length - 1) * 10;
        var kaydirici = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = izgara, Focusable = false };
        // The grid fills the viewport when it is wide and never shrinks below enAz. For 5 statuses
        // in normal mode, enAz is 5*172 + 4*10 = 900px, and below that the horizontal scrollbar
        // appears.
        kaydirici.SizeChanged += (_, _) => izgara.Width = Math.Max(enAz, kaydirici.ViewportWidth > 0 ? kaydirici.ViewportWidth : kaydirici.ActualWidth);
        // Gives the grid its minimum width before the first SizeChanged event arrives.
        izgara.Width = enAz;
        return kaydirici;
    }

    /// <summary>
    /// Hours spent in the current status set the card colour: over 72 is red, over 24 is yellow,
    /// otherwise the default card. For example, 30 hours gives sari, 80 gives kirmizi, and exactly
    /// 24 gives the default.
    /// </summary>
    private static UIElement Kart(Uygulama app, Kayit ie, Kayit? arac, PanoVerisi v, bool yazabilir, bool danisman, Action yenile)
    {
        long id = ie.Id;
        double bekleme = ServiceHelpers.BeklemeSaat(ie["durum_degisim_zamani"]);
        string? renk = bekleme > 72 ? "kirmizi" : bekleme > 24 ? "sari" : null;
        var kart = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 8, 9, 8), Margin = new Thickness(0, 0, 0, 8),
            BorderThickness = new Thickness(4, 1, 1, 1),
        };
        kart.SetResourceReference(Border.BackgroundProperty, renk == null ? "CardBrush" : CY.Arayuz.RenkPaleti.Anahtar(renk, "Zemin"));
        kart.SetResourceReference(Border.BorderBrushProperty, renk == null ? "LineBrush" : CY.Arayuz.RenkPaleti.Anahtar(renk, null));
        var icerik = new StackPanel();

        var satir1 = new Grid();
        satir1.ColumnDefinitions.Add(new ColumnDefinition());
        satir1.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Clicking the plate badge opens the work order itself.
        satir1.Children.Add(PlakaRozeti(ie.Metin("plaka"), 13.5, () => Gezgin.Ac("is_emri", id)));
        var sure = Yazi(ServiceHelpers.SureMetin(bekleme), true, 11.5, false, false);
        sure.ToolTip = "Bu aşamada geçen süre";
        sure.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(sure, 1);
        satir1.Children.Add(sure);
        icerik.Children.Add(satir1);
        // If the vehicle is missing, the make/model part trims to empty and the line shows only "
        // · " followed by the order number.
        var baslik = Yazi(((arac?.Metin("marka") ?? string.Empty) + " " + (arac?.Metin("model") ?? string.Empty)).Trim() + " · " + ie.Metin("is_emri_no"),
            false, 12, false, true);
        baslik.Margin = new Thickness(0, 5, 0, 2);
        icerik.Children.Add(baslik);
        // If the responsible master's id is not found among staff, including an unset id, the line
        // shows "Usta atanmadı".
        icerik.Children.Add(IkonluSatir("alet", v.Personel.TryGetValue(ie.Tam("sorumlu_usta_id"), out var usta) ? usta : "Usta atanmadı"));
        if (!ie.Bos("tahmini_teslim")) icerik.Children.Add(IkonluSatir("saat", Tr.TarihSaatBicim(ie["tahmini_teslim"])));

        var rozetler = new List<UIElement>();
        if (Gecikti(ie, v.Simdi)) rozetler.Add(Ui.Rozet("Gecikti", "kirmizi", true));
        // The parts badge appears only for a positive pending count for this order.
        if (v.BekleyenParca.TryGetValue(id, out var bp) && bp > 0) rozetler.Add(Ui.Rozet(bp.ToString(Inv) + " parça bekliyor", "turuncu", true));
        if (!ie.Bos("onceki_is_emri_id")) rozetler.Add(Ui.Rozet("Garanti", "mor", true));
        if (ie.Metin("odeme_turu") is "kasko" or "trafik_sigortasi") rozetler.Add(Ui.Rozet("Sigorta", "turkuaz", true));
        if (!ie.Bos("calisma_baslangic")) rozetler.Add(Ui.Rozet("Çalışılıyor", "yesil", true));
        // Hazır bildirimi yapılmış, 24 saattir teslim alınmamış araç.
        if (ie.Metin("durum") == "hazir" && !ie.Bos("hazir_bildirim_zamani") && ServiceHelpers.BeklemeSaat(ie["hazir_bildirim_zamani"]) > 24)
            rozetler.Add(Ui.Rozet("24 saattir teslim alınmadı", "kirmizi", true));
        // The badge row is added only when at least one badge applies, so plain cards get no empty
        // row.
        if (rozetler.Count > 0)
        {
            var satirRozet = Sira(rozetler.ToArray());
            foreach (FrameworkElement r in satirRozet.Children) r.Margin = new Thickness(0, 2, 4, 2);
            icerik.Children.Add(satirRozet);
        }

        if (yazabilir)
        {
            // Only open statuses are offered, so teslim and iptal cannot be chosen from the board.
            // The handler skips empty values and the order's current status, so the initial
            // selection triggers nothing.
            var secim = Ui.Secim(null, ServiceHelpers.Acik.Select(d => new SecimOgesi(d, ServiceHelpers.Durumlar[d])), ie.Metin("durum"));
            secim.Margin = new Thickness(0, 6, 0, 0);
            string ilk = ie.Metin("durum");
            secim.Kutu.SelectionChanged += (_, _) => { if (secim.SeciliDeger is { Length: > 0 } d && d != ilk) Tasi(app, id, d, yenile); };
            icerik.Children.Add(secim);

            // Hazır araçta WhatsApp bildirimi ve teslim butonu ayrı satırda.
            if (danisman && ie.Metin("durum") == "hazir")
            {
                // The phone number given at drop-off takes precedence, and the customer's phone is
                // the fallback. tel can stay null when neither exists.
                var kisi = app.Bul("musteri", ie.Tam("musteri_id"));
                string? tel = ie.Bos("teslim_eden_telefon") ? kisi?.MetinVeyaNull("telefon") : ie.Metin("teslim_eden_telefon");
                // The WhatsApp button label changes to "Tekrar bildir" once hazir_bildirim_zamani
                // is set.
                var satirButon = Sira(
                    WaDugmesi(app, new ServiceHelpers.WaVerisi("arac_hazir", tel, ServiceHelpers.MesajHazir(app, ie), ie.TamVeyaNull("musteri_id"), ie.TamVeyaNull("arac_id"), id, null),
                        ie.Bos("hazir_bildirim_zamani") ? "Hazır mesajı" : "Tekrar bildir", "basari", yenile),
                    Ui.Buton("Teslim", "basari", "onay", () => Gezgin.Sayfa("teslim", new WorkOrderIdArg<long>(id))));
                icerik.Children.Add(satirButon);
            }

            // Sürükle-bırak: eşik mesafesi aşılınca başlar, sürüklenirken kart soluklaşır; seçim kutusu üzerinde başlamaz.
            Point? bas = null;
            // Preview events fire even when the press lands on child elements, so the press point
            // is recorded anywhere on the card.
            kart.PreviewMouseLeftButtonDown += (_, e) => bas = e.GetPosition(kart);
            kart.PreviewMouseMove += (_, e) =>
            {
                // Nothing happens without a recorded press with the button still down, or when the
                // pointer is inside a ComboBox, so using the status selector never starts a drag.
                if (bas == null || e.LeftButton != MouseButtonState.Pressed
                    || (e.OriginalSource is DependencyObject fare && Ata<ComboBox>(fare) != null)) return;
                var konum = e.GetPosition(kart);
                // No drag starts until the pointer has moved at least the system drag distance on
                // either axis.
                if (Math.Abs(konum.X - bas.Value.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(konum.Y - bas.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // bas is cleared first, so one press starts only one drag. DoDragDrop blocks until
                // the drop ends, so opacity is restored only afterwards.
                bas = null;
                kart.Opacity = 0.5;
                DragDrop.DoDragDrop(kart, new DataObject(SurukleBicimi, id), DragDropEffects.Move);
                kart.Opacity = 1;
            };
            // Releasing the button without enough movement cancels the pending drag.
            kart.PreviewMouseLeftButtonUp += (_, _) => bas = null;
            kart.Cursor = Cursors.SizeAll;
        }

        kart.Child = icerik;
        return kart;
    }

    /// <summary>
    /// A small row of a muted icon and text, used for the master name and the estimated delivery
    /// time on cards.
    /// </summary>
    private static UIElement IkonluSatir(string simge, string metin)
    {
        var ikon = new Simge { Ad = simge, Boyut = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
        ikon.SetResourceReference(Simge.RenkProperty, "MutedBrush");
        var blok = Yazi(metin, true, 11.8, false, false);
        blok.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1), Children = { ikon, blok } };
    }

    /// <summary>
    /// Rejects the move when the user lacks write permission or the target is not an open status.
    /// Otherwise it re-reads the order inside Dene, fails if the order is gone or already closed,
    /// does nothing if the status is unchanged, and else saves, notifies and announces the change.
    /// </summary>
    private static void Tasi(Uygulama app, long id, string durum, Action yenile)
    {
        if (!app.Kimlik.Izin("is_emri", "yaz")) app.Bildir("hata", "İş emri durumunu değiştirme yetkiniz yok.");
        else if (!ServiceHelpers.Acik.Contains(durum)) app.Bildir("hata", "Teslim ve iptal işlemleri iş emri ekranından yapılır.");
        else Dene(app, () =>
        {
            var acik = app.Bul("is_emri", id);
            if (acik == null || !ServiceHelpers.AcikMi(acik["durum"])) throw new Hata("İş emri bulunamadı ya da kapalı.");
            if (acik.Metin("durum") == durum) return;
            app.Kaydet("is_emri", new Kayit { ["durum"] = durum }, id);
            app.Bildir("basari", acik.Metin("plaka") + " → " + ServiceHelpers.Durumlar[durum]);
            KayitIslemleri.Duyur("is_emri", id);
        });
        // A refresh is queued at Background priority whatever the outcome, so the board rebuilds
        // after the current drop or selection event finishes and shows the stored status again
        // even when the move was rejected.
        Application.Current?.Dispatcher.BeginInvoke(yenile, System.Windows.Threading.DispatcherPriority.Background);
    }

    // ---- TV modu: atölyedeki ekran için tam ekran pencere ----
    private static void TvAc(Uygulama app, long usta, string tur)
    {
        // A borderless, maximized, non-resizable window for the workshop screen.
        var pencere = new Window
        {
            Title = "Atölye panosu (TV)", WindowStyle = WindowStyle.None, WindowState = WindowState.Maximized, ResizeMode = ResizeMode.NoResize,
        };
        pencere.SetResourceReference(Control.BackgroundProperty, "BgBrush");
        pencere.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // kap is kept across refreshes, and each Yenile replaces only its content.
        var kap = new ContentControl { Margin = new Thickness(18), Focusable = false };
        // Re-queries with the same usta and tur filters and rebuilds the header and board from
        // scratch. It is also handed to Pano as the refresh, although TV mode allows no editing.
        void Yenile()
        {
            var v = Veri(app, usta, tur);
            var ust = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            ust.ColumnDefinitions.Add(new ColumnDefinition());
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The title uses the firm_adi setting and falls back to "Atölye" when it is missing.
            ust.Children.Add(Ui.Dikey(4, Ui.Baslik((app.Ayar("firma_adi", "Atölye") ?? "Atölye") + " — Atölye panosu", 1), Ozet(v)));
            var kapat = Ui.Buton("Normal görünüm (Esc)", "hayalet", "kapat", pencere.Close);
            kapat.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(kapat, 1);
            ust.Children.Add(kapat);
            var yigin = new DockPanel();
            DockPanel.SetDock(ust, Dock.Top);
            yigin.Children.Add(ust);
            yigin.Children.Add(Pano(app, v, tv: true, yenile: Yenile));
            kap.Content = yigin;
        }
        Yenile();
        pencere.Content = kap;
        var zamanlayici = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        zamanlayici.Tick += (_, _) => Yenile();
        pencere.KeyDown += (_, e) => { if (e.Key == Key.Escape) pencere.Close(); };
        // The timer is stopped on close, so it no longer rebuilds a window that has been closed.
        pencere.Closed += (_, _) => zamanlayici.Stop();
        zamanlayici.Start();
        pencere.Show();   // ayrı pencere, modal değil.
    }
}
