/*
 * Builds the shared WPF pieces for the workshop screens: text and badge helpers, a licence-plate
 * badge, WhatsApp send buttons, a photo gallery and picker, summary panels for vehicles,
 * customers, work orders, quotes, parts and damage files, and three dashboards. Most methods
 * create and return a new element, read records through the Uygulama instance and paint with named
 * brush resources, so a theme change repaints them. Actions that write data run inside Dene, which
 * turns validation and application errors into a notification and a false result. After a
 * successful write, the code announces the changed table with KayitIslemleri.Duyur and then
 * navigates with Gezgin. The larger panels are built from the smaller helpers; for example,
 * IsEmriDetay uses BulguListesi, Galeri, WaDugmesi and the quote actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace PlakaDefter;

/// <summary>Ortak arayüz bileşenleri: plaka rozeti, panolar, araç/müşteri/iş emri/teklif özetleri ve hata gösterimi.</summary>
public static class PdArayuz
{
    /// <summary>Plaka kartı şeridi — tüm temalarda lacivert.</summary>
    public const string PlakaMavisi = "#1D4ED8";

    /// <summary>Ortak hata gösterimi: doğrulama hatalarının ilk üçünü, diğer hataların iletisini bildirir.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        // Only DogrulamaHatasi and Hata are caught, so any other exception type propagates to the
        // caller unchanged.
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi d)
        {
            // Only the first three messages from Hatalar.Values are joined with spaces, so a form
            // with five failing fields reports three of them.
            app.Bildir("hata", "Kaydedilemedi: " + string.Join(" ", d.Hatalar.Values.Take(3)));
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
        }
        // Reached only after one of the two catch blocks ran; callers use false to skip their
        // follow-up steps, such as announcing changes or opening an editor.
        return false;
    }

    /// <summary>Sayfa tanımındaki rol listesi ile aktif kullanıcı rolü eşleşiyor mu.</summary>
    public static bool SayfaIzinli(Uygulama app, string sayfa)
        => app.Tanim.Sayfalar.TryGetValue(sayfa, out var tanim) && app.Kimlik.RolIzinli(tanim.Roller);

    /// <summary>Aktif kullanıcı danışman rolüne izinli mi.</summary>
    public static bool Danisman(Uygulama app) => app.Kimlik.RolIzinli("danisman");

    /// <summary>Kayıt formlarındaki alan etiketi (FieldLabel stili).</summary>
    public static TextBlock AlanEtiketi(string metin)
    {
        var t = new TextBlock { Text = metin };
        // A resource reference rather than a fixed Style keeps the label tied to whatever the
        // FieldLabel resource currently resolves to.
        t.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
        return t;
    }

    /// <summary>Kısa yol: kalın başlık/tutar yazısı.</summary>
    public static TextBlock Kalin(string metin, double boyut = 12.8) => Ui.Yazi(metin, kalin: true, boyut: boyut);

    /// <summary>Kısa yol: fırça kaynağıyla renkli, isteğe bağlı kalın yazı.</summary>
    public static TextBlock Renkli(string metin, string firca, double boyut = 12.5, bool kalin = false, bool sar = true)
    {
        var t = Ui.Yazi(metin, boyut: boyut, kalin: kalin, sar: sar);
        // The foreground comes from a named brush resource, so the colour follows theme switches
        // instead of staying fixed.
        t.SetResourceReference(TextBlock.ForegroundProperty, firca);
        return t;
    }

    /// <summary>İki satırlı metin: üstte kalın/normal ana satır, altta soluk açıklama (tablo hücreleri için).</summary>
    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false, string? altRengi = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Yazi(ust, kalin: kalin));
        // The second line is added only when alt has visible text, so a blank description leaves a
        // single-line panel.
        if (!string.IsNullOrWhiteSpace(alt))
        {
            // A custom colour turns off the muted look, and the colour then comes from the
            // altRengi brush resource instead.
            var satir = Ui.Yazi(alt, soluk: altRengi == null, boyut: 11.5, sar: true);
            if (altRengi != null) satir.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            panel.Children.Add(satir);
        }
        return panel;
    }

    /// <summary>Soldan sağa sarılı öğe dizisi (form buton/alan sıraları).</summary>
    public static WrapPanel Sira(params UIElement?[] ogeler)
    {
        var yigin = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var o in ogeler)
        {
            // Skipping nulls lets callers pass conditional items such as permission-gated buttons
            // written as condition ? button : null.
            if (o == null) continue;
            // This replaces any margin the element already had, so every item in the row gets the
            // same 0,3,8,3 spacing.
            if (o is FrameworkElement f) f.Margin = new Thickness(0, 3, 8, 3);
            yigin.Children.Add(o);
        }
        return yigin;
    }

    /// <summary>Rozet + metin tek hücrede: rozet solda üste hizalı, metin sağda sarılır.</summary>
    public static Grid RozetliSatir(UIElement rozet, string metin, bool soluk = false)
    {
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        // Top alignment keeps the badge level with the first text line when the text wraps onto
        // several lines.
        if (rozet is FrameworkElement fe) { fe.Margin = new Thickness(0, 0, 8, 0); fe.VerticalAlignment = VerticalAlignment.Top; }
        izgara.Children.Add(rozet);
        // The second column takes the remaining width, which is what lets the text wrap while the
        // badge column stays at its natural size.
        var yazi = Ui.Yazi(metin, soluk, 12.5, sar: true);
        Grid.SetColumn(yazi, 1);
        izgara.Children.Add(yazi);
        return izgara;
    }

    /// <summary>Plaka rozeti: solda lacivert şerit + kalın plaka yazısı (<see cref="PlakaMavisi"/>).
    /// <paramref name="tikla"/> verilirse el imleci ve "Kaydı aç" ipucu eklenir, tıklayınca çağrılır.</summary>
    public static Border PlakaRozeti(string plaka, double boyut = 13.5, Action? tikla = null)
    {
        // CharacterEllipsis shortens a plate that is too long for the space, instead of wrapping
        // it to a second line.
        var yazi = new TextBlock
        {
            Text = plaka,
            FontSize = boyut,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 0, 7, 0),
        };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        // The strip uses a fixed brush built from PlakaMavisi instead of a resource reference, so
        // it keeps the same navy in every theme.
        var serit = new Border
        {
            Width = 5,
            CornerRadius = new CornerRadius(2.5, 0, 0, 2.5),
            Background = new SolidColorBrush(RenkAraclari.Coz(PlakaMavisi)),
        };
        // The strip is docked left, and because LastChildFill is set, the text fills the rest of
        // the card.
        DockPanel.SetDock(serit, Dock.Left);
        var kart = new Border
        {
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new DockPanel { LastChildFill = true, Children = { serit, yazi } },
        };
        // Fırça kaynaklarıyla boyanır; tema değişimini izler.
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "TextBrush");
        // The hand cursor, tooltip and click handler are added only when a callback is given, so
        // read-only plates look inert.
        if (tikla != null)
        {
            kart.Cursor = Cursors.Hand;
            kart.ToolTip = "Kaydı aç";
            // Olay işlenmiş sayılır: tıklama üstteki satıra kabarmaz.
            kart.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        }
        return kart;
    }

    /// <summary>Seçim alanı rozeti: alanın renk haritasındaki renkle (yoksa gri); boş değerde tire.</summary>
    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object? deger)
    {
        // When the field definition is missing, alanTanim is null and the colour below falls back
        // to "gri".
        var alanTanim = app.Varlik(v).Alan(alan);
        var ham = Cevir.Metin(deger);
        // An empty raw value returns a muted dash before any colour lookup happens.
        if (ham.Length == 0) return Ui.Yazi("—", true, 13, sar: true);
        // The colour map is keyed by the raw value, while the label comes from app.Goster. For
        // example, if a map holds {"acil": "kirmizi"}, the value "acil" shows its display label on
        // a red badge, and an unmapped value shows on a grey one.
        string renk = alanTanim?.Renkler is { } harita && harita.TryGetValue(ham, out var r) ? r : "gri";
        return Ui.Rozet(app.Goster(v, alan, deger), renk);
    }

    /// <summary>İş emri durum rozeti — etiket/renk durum tanımından.</summary>
    public static Border DurumRozeti(object? durum) => Ui.Rozet(ServiceHelpers.Etiket(ServiceHelpers.Durumlar, durum), ServiceHelpers.Renk(ServiceHelpers.DurumRenk, durum));

    /// <summary>Tarih rozeti: geçmiş → tehlikeli, <paramref name="yakin"/> gün içi → uyarı, aksi nötr.</summary>
    public static UIElement TarihRozet(object? tarih, int yakin = 30)
    {
        // Empty dates show a muted dash. Otherwise fark is the day difference from today to the
        // date, and a negative difference is shown as past.
        if (Cevir.Bos(tarih)) return Ui.Yazi("—", true, 12.5, sar: true);
        var fark = Tr.GunFarki(Tr.Bugun(), tarih);
        string b = Tr.TarihBicim(tarih);
        // Worked example with yakin = 30: a date 5 days past gives fark = -5 and shows "(5 gün
        // geçti)" in the danger brush; 10 days ahead shows "(10 gün kaldı)" in the warning brush;
        // 45 days ahead is plain bold text.
        if (fark < 0) return Renkli(b + " (" + Math.Abs(fark).ToString(Inv) + " gün geçti)", "DangerBrush", kalin: true);
        // fark == 0, meaning today, also lands here because 0 <= yakin, so an item due today is a
        // warning and not yet overdue.
        if (fark <= yakin) return Renkli(b + " (" + fark.ToString(Inv) + " gün kaldı)", "WarnBrush", kalin: true);
        return Ui.Yazi(b, boyut: 12.5, kalin: true, sar: true);
    }

    /// <summary>Küçük simge + soluk metin (bilgi satırları).</summary>
    public static UIElement SolukIkonlu(string simge, string metin)
    {
        // The icon colour is bound to MutedBrush, so it matches the muted text next to it across
        // themes.
        var ikon = new Simge { Ad = simge, Boyut = 14d, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
        ikon.SetResourceReference(Simge.RenkProperty, "MutedBrush");
        var yazi = Ui.Yazi(metin, soluk: true, boyut: 12);
        yazi.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { ikon, yazi } };
    }

    // ---- WhatsApp gönderim düğmesi ---------------------------------------------------------------------

    /// <summary>WhatsApp gönder düğmesi: telefon geçersizse düğme yerine "telefon kayıtlı değil" notu; değilse tıklayınca
    /// mesaj bildirim kaydına yazılır ve WhatsApp bağlantısı açılır.</summary>
    public static UIElement WaDugmesi(Uygulama app, ServiceHelpers.WaVerisi veri, string etiket = "WhatsApp ile gönder", string tur = "basari", Action? sonra = null)
    {
        // An invalid phone shows a muted note instead of a button, so nothing clickable exists
        // that could open an empty chat.
        if (!ServiceHelpers.WaTelefonGecerli(veri.Telefon)) return SolukIkonlu("mesaj", "Telefon kayıtlı değil");
        return Ui.Buton(etiket, tur, "whatsapp", () =>
        {
            string? url = null;
            // The message record is written inside Dene before the link opens. If saving fails or
            // returns no URL, nothing opens and no change is announced.
            if (!Dene(app, () => { url = ServiceHelpers.WaKaydet(app, veri); }) || url == null) return;
            Ileti.Baglanti(url);
            // The notification log is announced with id 0, while the work order and quote are
            // announced only when their ids are present and positive.
            KayitIslemleri.Duyur("bildirim_kayit", 0);
            if (veri.IsEmriId is { } ie && ie > 0) KayitIslemleri.Duyur("is_emri", ie);
            if (veri.TeklifId is { } te && te > 0) KayitIslemleri.Duyur("teklif", te);
            app.Bildir("basari", "WhatsApp açıldı; mesaj bildirim kayıtlarına yazıldı.");
            // The optional callback runs last, after the link has opened and the success notice
            // has been shown.
            sonra?.Invoke();
        }, ipucu: "WhatsApp açılır; mesaj bildirim kaydına yazılır");
    }

    /// <summary>İş emri işlemlerinde WhatsApp telefonu — sıra: teslim eden telefonu → müşteri kartı.</summary>
    public static string? IsEmriTelefonu(Uygulama app, Kayit ie)
        => !ie.Bos("teslim_eden_telefon") ? ie.Metin("teslim_eden_telefon")
            : app.Bul("musteri", ie.Tam("musteri_id"))?.MetinVeyaNull("telefon");

    /// <summary>Tek başına segment seçici (kayıt formunda tür seçimi gibi).</summary>
    public static Border Segment(IEnumerable<(string Deger, string Etiket)> secenekler, string? secili, Action<string> secildi)
    {
        // The frame colours come from CardAltBrush and LineBrush resources, like the other cards
        // in this class.
        var cerceve = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(3), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left };
        cerceve.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        cerceve.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var panel = new WrapPanel();
        // Each selector gets its own GroupName. Radio buttons that share a group name in the same
        // window uncheck each other, so two Segment instances would otherwise interfere.
        var grup = "PdSegment" + Guid.NewGuid().ToString("N");
        foreach (var (deger, etiket) in secenekler)
        {
            // IsChecked is set before the Checked handler is attached, so preselecting the current
            // value does not call secildi during construction.
            var rb = new RadioButton { Content = etiket, GroupName = grup, IsChecked = deger == secili };
            rb.SetResourceReference(FrameworkElement.StyleProperty, "SegmentToggle");
            var d = deger;
            // The comparison uses the secili value captured at construction. Checking that initial
            // option never calls secildi, while any other option calls it each time it becomes
            // checked.
            rb.Checked += (_, _) => { if (d != secili) secildi(d); };
            panel.Children.Add(rb);
        }
        cerceve.Child = panel;
        return cerceve;
    }

    /// <summary>Çift (etiket, değer) tanım listesi.</summary>
    public static EsitIzgara Tanim(int sutun, params (string Etiket, object? Deger)[] ciftler)
        => Ui.TanimListesi(ciftler.Select(c => new KeyValuePair<string, object?>(c.Etiket, c.Deger)), sutun);

    /// <summary>Öğeleri arayla sarar (string → kalın yazı, UIElement → kontrol, null/boş atlanır, diğerleri metne çevrilir).</summary>
    public static WrapPanel Parcali(params object?[] parcalar)
    {
        var yigin = new WrapPanel();
        foreach (var p in parcalar)
        {
            // The switch cases are tried in order: null and empty strings are dropped, strings
            // become bold text, elements pass through unchanged, and any other value, such as a
            // number, is turned into text with Cevir.Metin.
            UIElement? o = p switch
            {
                null => null,
                string s => s.Length == 0 ? null : Ui.Yazi(s, boyut: 12.5, kalin: true, sar: true),
                UIElement u => u,
                _ => Ui.Yazi(Cevir.Metin(p), boyut: 12.5, kalin: true, sar: true),
            };
            if (o == null) continue;
            // Every kept item gets the same right margin and centre alignment, so mixed text and
            // badges line up on one baseline.
            if (o is FrameworkElement f) { f.Margin = new Thickness(0, 1, 6, 1); f.VerticalAlignment = VerticalAlignment.Center; }
            yigin.Children.Add(o);
        }
        return yigin;
    }

    // ---- Fotoğraf galerisi + seçici ---------------------------------------------------------------------

    /// <summary>Küçük önizleme: dosya yoksa/okunamazsa null. Belleği korumak için önizleme genişliğinde decode edilir.</summary>
    public static System.Windows.Media.Imaging.BitmapSource? KucukResim(string? tamYol, int genislik)
    {
        // Returns null before any decoding when no path is given or the file is absent, so callers
        // fall back to a placeholder.
        if (string.IsNullOrEmpty(tamYol) || !File.Exists(tamYol)) return null;
        try
        {
            var kaynak = new System.Windows.Media.Imaging.BitmapImage();
            kaynak.BeginInit();
            // OnLoad reads the whole file during EndInit and keeps no handle open afterwards.
            // IgnoreImageCache re-reads the file from disk instead of reusing a cached image for
            // the same URI.
            kaynak.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            kaynak.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            // Only the width is set, so the height scales to keep the aspect ratio, and the
            // decoded bitmap is no larger than the preview needs.
            kaynak.DecodePixelWidth = genislik;
            kaynak.UriSource = new Uri(tamYol, UriKind.Absolute);
            kaynak.EndInit();
            // Freezing makes the bitmap immutable, which lets WPF share it and use it from other
            // threads.
            kaynak.Freeze();
            return kaynak;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or InvalidOperationException or ArgumentException or FileFormatException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Galeri: bağıl yollar mutlağa çevrilir, her biri küçük önizleme + dosya adı ipucu; tıklayınca dosya
    /// varsayılan uygulamayla açılır. Önizleme yoksa yer tutucu simge gösterilir. Liste boşsa null.</summary>
    public static UIElement? Galeri(Uygulama app, IReadOnlyList<string> yollar, double genislik = 104, double yukseklik = 76)
    {
        // An empty list returns null, so callers can use "is { } x" to skip the whole gallery
        // section.
        if (yollar.Count == 0) return null;
        var yigin = new WrapPanel();
        foreach (var goreli in yollar)
        {
            // DosyaYolu turns the stored relative path into a full path; the null check further
            // down allows for it returning null.
            var tam = app.DosyaYolu(goreli);
            var kutu = new Border
            {
                Width = genislik, Height = yukseklik, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 6, 6),
                BorderThickness = new Thickness(1), ClipToBounds = true, ToolTip = Path.GetFileName(goreli),
            };
            kutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            kutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            // The decode width is twice the box width, for example 104 → 208 pixels, which gives
            // UniformToFill extra pixels to crop from.
            var kaynak = KucukResim(tam, (int)(genislik * 2));
            if (kaynak != null) kutu.Child = new Image { Source = kaynak, Stretch = System.Windows.Media.Stretch.UniformToFill };
            else
            {
                var yer = new Simge { Ad = "resim", Boyut = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                yer.SetResourceReference(Simge.RenkProperty, "MutedBrush");
                kutu.Child = yer;
            }
            // The click-to-open handler is attached only if the file exists when the gallery is
            // built; a missing file just shows the placeholder icon.
            if (tam != null && File.Exists(tam))
            {
                kutu.Cursor = Cursors.Hand;
                kutu.MouseLeftButtonUp += (_, _) => Ileti.KabuklaAc(tam!);
            }
            yigin.Children.Add(kutu);
        }
        return yigin;
    }

    /// <summary>Fotoğraf seçme penceresi (çoklu, jpg/jpeg/png/webp/gif); vazgeçilirse boş liste.</summary>
    public static IReadOnlyList<string> FotografSec()
        => Ileti.DosyalarSec(FotografFiltresi, null);

    /// <summary>
    /// The standard dialog filter format, as description|pattern pairs: an image group of five
    /// extensions and an all-files fallback.
    /// </summary>
    private const string FotografFiltresi = "Resimler (*.jpg;*.jpeg;*.png;*.webp;*.gif)|*.jpg;*.jpeg;*.png;*.webp;*.gif|Tüm dosyalar (*.*)|*.*";

    /// <summary>Birden çok fotoğraf seçilebilen seçici: küçük önizleme ızgarası + sayı + "Fotoğraf seç…" / "Temizle" düğmeleri.
    /// Dönüş: (arayüz öğesi, seçilen dosya yollarının canlı listesi).</summary>
    public static (UIElement Oge, List<string> Dosyalar) FotoSecici(string etiket, string? yardim = null)
    {
        // The caller receives this same list instance, and the buttons below change it in place,
        // so the caller sees the current selection whenever it reads the list.
        var dosyalar = new List<string>();
        var yigin = new StackPanel();
        var etiketOge = new TextBlock { Text = etiket };
        etiketOge.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
        yigin.Children.Add(etiketOge);
        var onizleme = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        var sayi = Ui.Yazi("Fotoğraf seçilmedi", soluk: true, boyut: 12);
        sayi.VerticalAlignment = VerticalAlignment.Center;
        // Each refresh rebuilds every thumbnail from scratch and resets the counter text, so the
        // preview always matches dosyalar.
        void RefreshPreview()
        {
            onizleme.Children.Clear();
            foreach (var g in dosyalar)
            {
                // Decoded at 180 pixels for a 90-pixel box. A file that cannot be shown as an
                // image shows its file name instead.
                var kaynak = KucukResim(g, 180);
                var kutu = new Border
                {
                    Width = 90, Height = 66, Margin = new Thickness(0, 0, 6, 6), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5), ToolTip = Path.GetFileName(g),
                    Child = kaynak != null
                        ? new Image { Source = kaynak, Stretch = System.Windows.Media.Stretch.UniformToFill }
                        : Ui.Yazi(Path.GetFileName(g), soluk: true, boyut: 10.5, sar: true),
                };
                kutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                kutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
                onizleme.Children.Add(kutu);
            }
            sayi.Text = dosyalar.Count == 0 ? "Fotoğraf seçilmedi" : dosyalar.Count.ToString(Inv) + " fotoğraf seçildi";
        }
        void PickPhotos()
        {
            // New picks are appended, and paths already in the list are skipped using a
            // case-insensitive comparison. A cancelled dialog adds nothing, but the preview is
            // still refreshed.
            foreach (var d in FotografSec())
                if (!dosyalar.Contains(d, StringComparer.OrdinalIgnoreCase)) dosyalar.Add(d);
            RefreshPreview();
        }
        // Clearing empties the shared list in place rather than replacing it, so the reference the
        // caller holds stays valid.
        void ClearPhotos() { dosyalar.Clear(); RefreshPreview(); }
        var secBtn = Ui.Buton("Fotoğraf seç…", "ikincil", "resim", PickPhotos);
        var temizleBtn = Ui.Buton("Temizle", "hayalet", "sil", ClearPhotos);
        yigin.Children.Add(Sira(secBtn, temizleBtn, sayi));
        yigin.Children.Add(onizleme);
        if (!string.IsNullOrWhiteSpace(yardim)) yigin.Children.Add(Ui.Ipucu(yardim));
        return (yigin, dosyalar);
    }

    // ---- Uyarı şeridi + eylem bağlantıları / bulgu listesi ---------------

    /// <summary>Uyarı mesajı + altında girintili tıklanır eylem bağlantıları.</summary>
    public static UIElement UyariEylemli(string mesaj, string tur, params (string Yazi, Action Islem)[] eylemler)
        => UyariEylemli(mesaj, tur, null, eylemler);

    /// <summary>
    /// The params overload above forwards here with a null title.
    /// </summary>
    public static UIElement UyariEylemli(string mesaj, string tur, string? baslik, (string Yazi, Action Islem)[] eylemler)
    {
        var panel = Ui.Dikey(4, Ui.Uyari(mesaj, tur, baslik));
        if (eylemler.Length > 0)
        {
            // The action links are indented 40 units so they sit under the message text of the
            // warning strip.
            var satir = Sira(eylemler.Select(e => (UIElement)Ui.Baglanti(e.Yazi, e.Islem)).ToArray());
            satir.Margin = new Thickness(40, 0, 0, 0);
            panel.Children.Add(satir);
        }
        return panel;
    }

    /// <summary>İş emrindeki arıza bulgularının listesi (önem şeridi + başlık + sistem rozeti + ölçüm + "Teklifte" rozeti +
    /// açıklama + fotoğraflar) — iş emri ve teklif önizlemesinde ortak gösterim.</summary>
    public static UIElement BulguListesi(Uygulama app, long ieId, bool fotolu = true)
    {
        // Reads at most 50 findings of the work order, ordered by ascending id.
        var bulgular = app.Listele("ariza_bulgu", new Kosul { ["is_emri_id"] = ieId }, "id ASC", 50);
        // With no findings, a muted sentence is returned instead of an empty panel.
        if (bulgular.Count == 0) return Ui.Yazi("Henüz arıza bulgusu girilmedi.", true, 12.5, sar: true);
        var panel = Ui.Dikey(8);
        foreach (var b in bulgular)
        {
            var izgara = new Grid();
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            izgara.ColumnDefinitions.Add(new ColumnDefinition());
            var serit = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 1, 10, 1) };
            // The severity is mapped to a colour name, and RenkPaleti.Anahtar turns that name into
            // a brush resource key for the left strip.
            serit.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(ServiceHelpers.Renk(ServiceHelpers.OnemRenk, b["onem"])));
            izgara.Children.Add(serit);
            var icerik = new StackPanel();
            // The measurement and the "Teklifte" badge are passed as null when they do not apply,
            // and Parcali drops them.
            icerik.Children.Add(Parcali(
                Ui.Yazi(b.Metin("baslik"), kalin: true, sar: true),
                Ui.Rozet(ServiceHelpers.Etiket(ServiceHelpers.Sistem, b["sistem"]), "gri", false),
                b.Bos("olcum") ? null : Ui.Yazi("Ölçüm: " + b.Metin("olcum"), true, 12, sar: true),
                b.Bool("teklife_eklendi") ? Ui.Rozet("Teklifte", "mavi") : null));
            if (!b.Bos("aciklama")) icerik.Children.Add(Ui.Yazi(b.Metin("aciklama"), boyut: 12, sar: true));
            // The photo gallery is added only when fotolu is true and Galeri returns a panel,
            // which means the finding has at least one image.
            if (fotolu && Galeri(app, ServiceHelpers.BulguResimleri(app, b), 84, 62) is { } fotolar)
            {
                if (fotolar is FrameworkElement f) f.Margin = new Thickness(0, 6, 0, 0);
                icerik.Children.Add(fotolar);
            }
            Grid.SetColumn(icerik, 1);
            izgara.Children.Add(icerik);
            panel.Children.Add(izgara);
        }
        return panel;
    }

    // ---- Araç / müşteri / iş emri özetleri -----------------------------------

    /// <summary>Plaka kartı özeti: araç sahibi, son km, ortalama günlük km, son/sonraki bakım,
    /// muayene/sigorta/kasko bitişleri, servis geçmişi toplamları.</summary>
    public static UIElement AracOzetTanimi(Uygulama app, Kayit a, int sutun = 2)
    {
        // The owner can be null, in which case the "Araç sahibi" row gets a null value.
        var m = app.Bul("musteri", a.Tam("musteri_id"));
        var bakim = ServiceHelpers.BakimHesapla(app, a);
        // Without a last-service date this shows a dash. The km part is appended only when
        // son_bakim_km is set.
        var son = a.Bos("son_bakim_tarihi") ? "—"
            : Tr.TarihBicim(a["son_bakim_tarihi"]) + (a["son_bakim_km"] == null ? "" : " · " + Tr.SayiBicim(a["son_bakim_km"], 0) + " km");
        // The next-service date uses a 15-day warning window. The note in brackets says whether
        // the date came from the km estimate or from the time interval.
        object sonraki = bakim.SonrakiTarih != null
            ? Parcali(TarihRozet(bakim.SonrakiTarih, 15), bakim.SonrakiKm == null ? null : "· " + Tr.SayiBicim(bakim.SonrakiKm, 0) + " km", Ui.Yazi("(" + (bakim.Neden == "km" ? "km tahmini" : "süre") + ")", true, 11.5, sar: true))
            : Ui.Yazi("Bakım bilgisi yok", true, 12.5, sar: true);
        int acik = app.Say("is_emri", new Kosul { ["arac_id"] = a.Id, ["durum"] = ServiceHelpers.Acik });
        // Counts damage files for this vehicle whose status is neither kapandi nor reddedildi.
        int hasar = app.Say("hasar_dosyasi", new Kosul { ["arac_id"] = a.Id, ["durum not in"] = new[] { "kapandi", "reddedildi" } });
        // The service total and count include only delivered work orders. The vehicle id is passed
        // as a query parameter rather than concatenated.
        decimal teslimToplam = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `is_emri` WHERE `arac_id` = ? AND `durum` = 'teslim_edildi'", a.Id);
        long teslimSayisi = app.Db.DegerTam("SELECT COUNT(*) FROM `is_emri` WHERE `arac_id` = ? AND `durum` = 'teslim_edildi'", a.Id);
        return Tanim(sutun,
            ("Araç sahibi", m == null ? null : m.Metin("ad_unvan") + (m.Bos("telefon") ? "" : " · " + Tr.TelefonBicim(m.Metin("telefon")))),
            ("Son km", a["son_km"] == null ? null : Parcali(Tr.SayiBicim(a["son_km"], 0) + " km", Ui.Yazi("(" + Tr.TarihBicim(a["son_km_tarihi"]) + ")", true, 11.5, sar: true))),
            ("Ortalama günlük km", Tr.SayiKisa(bakim.Gunluk, 1) + " km" + (bakim.TahminiKm == null ? "" : " · bugün tahmini " + Tr.SayiBicim(bakim.TahminiKm, 0) + " km")),
            ("Son bakım", son),
            ("Sonraki bakım", sonraki),
            ("Muayene", TarihRozet(a["muayene_tarihi"])),
            ("Trafik sigortası", TarihRozet(a["trafik_sigorta_bitis"], 15)),
            ("Kasko", TarihRozet(a["kasko_bitis"], 15)),
            ("Servis geçmişi", Parcali(teslimSayisi.ToString(Inv) + " teslim · " + Tr.ParaBicim(teslimToplam, "₺"), acik > 0 ? Ui.Rozet(acik.ToString(Inv) + " açık iş emri", "turuncu") : null, hasar > 0 ? Ui.Rozet(hasar.ToString(Inv) + " açık hasar dosyası", "mor") : null)));
    }

    /// <summary>Müşteri kartı özeti: bakiye (sigorta şirketinde sigorta alacağı), araç ve açık iş emri sayısı,
    /// teslim edilen servis toplamı ve son geliş; araç ekleme düğmesi ve ticari ileti izni rozeti.</summary>
    public static UIElement MusteriOzeti(Kayit m, Uygulama app)
    {
        long id = m.Id;
        // Uses the bakiye column when the record carries it; otherwise the balance is computed by
        // ServiceHelpers.MusteriBakiye.
        decimal bakiye = m.Var("bakiye") ? m.Ondalik("bakiye") : ServiceHelpers.MusteriBakiye(app, m);
        int arac = app.Say("arac", new Kosul { ["musteri_id"] = id });
        int acik = app.Say("is_emri", new Kosul { ["musteri_id"] = id, ["durum"] = ServiceHelpers.Acik });
        decimal toplam = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `is_emri` WHERE `musteri_id` = ? AND `durum` = 'teslim_edildi'", id);
        string? son = app.Db.DegerMetin("SELECT MAX(`kabul_tarihi`) FROM `is_emri` WHERE `musteri_id` = ?", id);
        // Insurance-company customers label the same figure as an insurance receivable.
        string bakiyeEtiketi = m.Metin("tur") == "sigorta_sirketi" ? "Sigorta alacağı" : "Cari bakiye";
        // The 0.009 threshold treats amounts below one kuruş as settled. For example, 0.005 shows
        // green, while 0.01 shows red.
        var istatistik = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik(bakiyeEtiketi, Tr.ParaBicim(bakiye, "₺"), "cuzdan", bakiye > 0.009m ? "kirmizi" : "yesil", m.Tam("vade_gun") > 0 ? "Vade " + m.Tam("vade_gun").ToString(Inv) + " gün" : null),
            Ui.Istatistik("Araç", arac.ToString(Inv), "arac", "mavi", acik > 0 ? acik + " açık iş emri" : null),
            Ui.Istatistik("Toplam servis", Tr.ParaBicim(toplam, "₺"), "hesap", "mor", son != null ? "Son geliş " + Tr.TarihBicim(son) : "Henüz gelmedi"),
        }, sutun: 2);
        // The add-vehicle button appears only with write permission on arac; otherwise Sira drops
        // the null.
        var satir = Sira(
            app.Kimlik.Izin("arac", "yaz") ? Ui.Buton("Bu müşteriye araç ekle", "ikincil", "ekle", () => Gezgin.YeniKayit("arac", new { musteriId = id })) : null,
            m.Bool("iys_izin") ? Ui.Rozet("İYS izinli", "yesil") : Ui.Rozet("Ticari ileti izni yok", "gri"));
        return Ui.Bolum("Özet", Ui.Dikey(10, istatistik, satir));
    }

    /// <summary>Araç kartı sayfasının giriş paneli: plaka özeti + danışmana "Hızlı kabul" yönlendirmesi.</summary>
    public static UIElement AracDetay(Kayit a, Uygulama app)
    {
        // The plate is copied into a local so that the navigation lambda can pass it to the
        // quick-acceptance page.
        string plaka = a.Metin("plaka");
        var panel = Ui.Dikey(10, AracOzetTanimi(app, a));
        if (Danisman(app))
            panel.Children.Add(Ui.Buton("Hızlı kabul", "ana", "giris",
                () => Gezgin.Sayfa("hizli-kabul", new { plaka })));
        return Ui.Bolum("Plaka kartı özeti", panel);
    }

    /// <summary>Randevu teyit paneli: bekleyen/teyit edilmiş randevuda danışmana WhatsApp teyit mesajı düğmesi;
    /// diğer durumlarda null.</summary>
    public static UIElement? RandevuTeyit(Kayit r, Uygulama app)
    {
        // Any status other than bekliyor or teyit_edildi, or a user without the advisor role, gets
        // null and therefore no panel.
        if (r.Metin("durum") is not ("bekliyor" or "teyit_edildi") || !Danisman(app)) return null;
        string? tel = r.MetinVeyaNull("telefon");
        return Ui.Bolum("Randevu teyidi", Ui.Dikey(8,
            Ui.Yazi("Randevudan bir gün önce müşteriye teyit mesajı gönderin; gönderim bildirim kayıtlarına yazılır.", true, 12.5, sar: true),
            WaDugmesi(app, new("randevu_teyit", tel, ServiceHelpers.MesajRandevu(app, r), r.TamVeyaNull("musteri_id"), r.TamVeyaNull("arac_id")), "Teyit mesajı gönder", "basari")));
    }

    /// <summary>İş emri önizleme paneli: durum/tutar özeti, onay aşımı, garanti ve kabul onayı uyarıları,
    /// danışman için teklif ve WhatsApp düğmeleri, arıza bulguları ve kabul fotoğrafları.</summary>
    public static UIElement IsEmriDetay(Kayit ie, Uygulama app)
    {
        long id = ie.Id;
        var asim = ServiceHelpers.AsimHesapla(app, ie);
        bool acik = ServiceHelpers.AcikMi(ie["durum"]);
        // Hours spent in the current status drive the colour: above 72 is red, above 24 is yellow,
        // otherwise blue. For example, 30 hours shows yellow. This applies only to open work
        // orders.
        double bekleme = ServiceHelpers.BeklemeSaat(ie["durum_degisim_zamani"]);
        var istatistik = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Durum", ServiceHelpers.Etiket(ServiceHelpers.Durumlar, ie["durum"]), "saat", acik && bekleme > 72 ? "kirmizi" : (acik && bekleme > 24) ? "sari" : "mavi", acik ? ServiceHelpers.SureMetin(bekleme) + " bu aşamada" : null),
            Ui.Istatistik("Genel toplam", Tr.ParaBicim(ie["genel_toplam"], "₺"), "hesap", "mor", "Parça " + Tr.ParaBicim(ie["parca_toplam"], "") + " · İşçilik " + Tr.ParaBicim(ie["iscilik_toplam"], "")),
            Ui.Istatistik("Onaylanan", Tr.ParaBicim(asim.Baz, "₺"), "onay", asim.Kilit ? "kirmizi" : "yesil", asim.Kilit ? "Aşım " + Tr.ParaBicim(asim.Asim, "₺") : asim.Kaynak),
            Ui.Istatistik("Müşteri kalan", Tr.ParaBicim(ie["kalan"], "₺"), "cuzdan", ie.Ondalik("kalan") > 0.009m ? "turuncu" : "yesil", "Pay " + Tr.ParaBicim(ie["musteri_payi"], "") + " · Ödenen " + Tr.ParaBicim(ie["odenen"], "")),
        }, sutun: 2);
        var panel = Ui.Dikey(10, istatistik);
        // The lock warning is shown only while the work order is open.
        if (asim.Kilit && acik)
            panel.Children.Add(Ui.Uyari("Onay aşım kilidi: " + asim.Mesaj, "hata"));
        // A linked previous work order marks a warranty return. Only when there is none does the
        // code look for other jobs on this vehicle whose warranty is still running.
        if (!ie.Bos("onceki_is_emri_id"))
            panel.Children.Add(Ui.Uyari("Garanti kapsamında tekrar geliş: önceki iş emri " + app.GorunumAdi("is_emri", ie.Tam("onceki_is_emri_id")) + ". Ücretlendirmeden önce garanti şartlarını kontrol edin.", "uyari"));
        else if (acik && !ie.Bos("arac_id") && ServiceHelpers.GarantiAdaylari(app, ie.Tam("arac_id"), id) is { Count: > 0 } gAday)
            panel.Children.Add(Ui.Uyari("Bu araçta garanti süresi devam eden " + gAday.Count.ToString(Inv) + " önceki iş var (" + string.Join(", ", gAday.Select(x => x.Metin("is_emri_no") + " → " + Tr.TarihBicim(x["garanti_bitis"]))) + "). Tekrar gelen arıza olabilir.", "uyari"));
        // Open orders without acceptance approval get a hint. Orders that have an approval show
        // who approved it and when, whether they are open or not.
        if (ie.Bos("kabul_onay_zamani") && acik)
            panel.Children.Add(Ui.Ipucu("Dijital kabul onayı henüz alınmadı (Müşteri onayı ekranından alınabilir)."));
        else if (!ie.Bos("kabul_onay_zamani"))
            panel.Children.Add(RozetliSatir(Ui.Rozet("Kabul onaylı", "yesil"), ie.Metin("kabul_onaylayan") + " · " + Tr.TarihSaatBicim(ie["kabul_onay_zamani"])));
        // The action buttons need both the advisor role and write permission on is_emri.
        if (Danisman(app) && app.Kimlik.Izin("is_emri", "yaz"))
        {
            string? tel = IsEmriTelefonu(app, ie);
            var satir = new List<UIElement>();
            if (acik)
            {
                // The quote-draft button is shown only for open orders, and the extra-quote button
                // only while the overage lock is active.
                satir.Add(Ui.Buton("Bulgulardan teklif taslağı", "ikincil", "fis", () => TeklifTaslagiAc(app, id)));
                if (asim.Kilit) satir.Add(Ui.Buton("Aşım için ek teklif oluştur", "tehlike", "uyari", () => EkTeklifAc(app, id)));
            }
            satir.Add(WaDugmesi(app, new("kabul_fisi", tel, ServiceHelpers.MesajKabul(app, ie), ie.TamVeyaNull("musteri_id"), ie.TamVeyaNull("arac_id"), id), "Kabul fişini WhatsApp ile gönder", "ikincil"));
            // The vehicle-ready message is offered only in the hazir status.
            if (ie.Metin("durum") == "hazir")
                satir.Add(WaDugmesi(app, new("arac_hazir", tel, ServiceHelpers.MesajHazir(app, ie), ie.TamVeyaNull("musteri_id"), ie.TamVeyaNull("arac_id"), id), "Araç hazır mesajı", "basari"));
            panel.Children.Add(Sira(satir.ToArray()));
        }
        var bulgular = Ui.Dikey(8, BulguListesi(app, id));
        if (app.Kimlik.Izin("ariza_bulgu", "yaz"))
            bulgular.Children.Add(Ui.Buton("Bulgu ekle", "ikincil", "ekle", () =>
            {
                // The work order is announced only if the new-record dialog returns a value, so
                // cancelling triggers no refresh.
                if (Gezgin.YeniKayit("ariza_bulgu", new { isEmriId = id }).HasValue) KayitIslemleri.Duyur("is_emri", id);
            }));
        var onizleme = Ui.Dikey(16, Ui.Bolum("Servis özeti", panel), Ui.Bolum("Arıza tespiti (bulgular)", bulgular));
        var resimler = ServiceHelpers.Resimler(app, "is_emri", id);
        // The photo section is added only when there are images, and its title includes their
        // count.
        if (Galeri(app, resimler, 104, 76) is { } fotolar)
            onizleme.Children.Add(Ui.Bolum("Kabul fotoğrafları (" + resimler.Count.ToString(Inv) + ")", fotolar));
        return onizleme;
    }

    // ---- Teklif işlemleri -----------------------------------------------------

    /// <summary>İş emrinin bulgularından teklif taslağı oluşturur ve düzenleme için açar.</summary>
    public static void TeklifTaslagiAc(Uygulama app, long ieId)
    {
        long tid = 0;
        // The permission check is inside Dene, so the Hata thrown on missing rights appears as a
        // notification and the steps below are skipped.
        if (!Dene(app, () =>
        {
            if (!app.Kimlik.Izin("teklif", "yaz") || !app.Kimlik.Izin("is_emri", "yaz")) throw new Hata("Bu işlem için yetkiniz yok.");
            tid = ServiceHelpers.TeklifTaslak(app, ieId);
        })) return;
        // After success, the order is: notify, announce the new quote, open it in the editor, then
        // refresh the current view.
        app.Bildir("basari", "Bulgulardan teklif taslağı oluşturuldu; parça ve işçilik fiyatlarını girip kaydedin.");
        KayitIslemleri.Duyur("teklif", tid);
        Gezgin.Duzenle("teklif", tid);
        Gezgin.Yenile();
    }

    /// <summary>Onaylanan tutarı aşan kalemler için ek teklif hazırlar ve düzenleme için açar.</summary>
    public static void EkTeklifAc(Uygulama app, long ieId)
    {
        long tid = 0;
        // Same flow as TeklifTaslagiAc, except the quote is built from the amounts that exceed the
        // approved total.
        if (!Dene(app, () =>
        {
            if (!app.Kimlik.Izin("teklif", "yaz") || !app.Kimlik.Izin("is_emri", "yaz")) throw new Hata("Bu işlem için yetkiniz yok.");
            tid = ServiceHelpers.EkTeklifAsim(app, ieId);
        })) return;
        app.Bildir("basari", "Onaylanan tutarı aşan kalemler için ek teklif hazırlandı; kontrol edip müşteriye gönderin.");
        KayitIslemleri.Duyur("teklif", tid);
        Gezgin.Duzenle("teklif", tid);
        Gezgin.Yenile();
    }

    /// <summary>Teklifin yeni revizyonunu açar ve düzenleme için gösterir.</summary>
    public static void RevizyonAc(Uygulama app, long teklifId)
    {
        long tid = 0;
        // Same flow as the other quote actions; the new revision's id replaces the original as the
        // record that is opened.
        if (!Dene(app, () =>
        {
            if (!app.Kimlik.Izin("teklif", "yaz") || !app.Kimlik.Izin("is_emri", "yaz")) throw new Hata("Bu işlem için yetkiniz yok.");
            tid = ServiceHelpers.TeklifRevizyon(app, teklifId);
        })) return;
        app.Bildir("basari", "Yeni revizyon açıldı; kontrol edip müşteriye gönderin.");
        KayitIslemleri.Duyur("teklif", tid);
        Gezgin.Duzenle("teklif", tid);
        Gezgin.Yenile();
    }

    /// <summary>Teklif önizleme paneli: onay/kilit ya da süre dolumu uyarısı, danışman için WhatsApp ve revizyon
    /// düğmeleri, bağlı iş emrinin arıza bulguları. Gösterilecek bir şey yoksa null.</summary>
    public static UIElement? TeklifDetay(Kayit t, Uygulama app)
    {
        var ie = app.Bul("is_emri", t.Tam("is_emri_id"));
        // Only the value 1 counts as locked.
        bool kilitli = t.Tam("kilitli") == 1;
        var durum = Ui.Dikey(10);
        if (kilitli)
            durum.Children.Add(Ui.Uyari("Bu teklif " + Tr.TarihSaatBicim(t["onay_zamani"]) + " tarihinde " + t.Metin("onaylayan_ad") + " tarafından (" + app.Goster("teklif", "onay_kanali", t["onay_kanali"]) + ") karara bağlandı ve kilitlendi. IP: " + t.Metin("onay_ip") + ". Değişiklik için ek teklif açın.", "basari"));
        else if (ServiceHelpers.TeklifSuresiDoldu(t))
            durum.Children.Add(Ui.Uyari("Geçerlilik süresi doldu (" + Tr.TarihSaatBicim(t["son_gecerlilik"]) + "). Fiyatları kontrol edip yeni revizyon gönderin.", "uyari"));
        // Buttons appear only for an advisor with quote write permission, and only when the linked
        // work order exists and is still open.
        if (Danisman(app) && app.Kimlik.Izin("teklif", "yaz") && ie != null && ServiceHelpers.AcikMi(ie["durum"]))
        {
            var satir = new List<UIElement>();
            // Sending is hidden for locked or cancelled quotes. Revisions above 1 are logged as
            // ek_teklif, and the first revision as teklif_onay.
            if (!kilitli && t.Metin("durum") != "iptal")
                satir.Add(WaDugmesi(app, new(t.Tam("revizyon") > 1 ? "ek_teklif" : "teklif_onay", IsEmriTelefonu(app, ie), ServiceHelpers.MesajTeklif(app, t), ie.TamVeyaNull("musteri_id"), ie.TamVeyaNull("arac_id"), ie.Id, t.Id), "Teklifi WhatsApp ile gönder"));
            long tid = t.Id;
            // The button text changes with the lock state, but both versions open a new revision
            // through RevizyonAc.
            satir.Add(Ui.Buton(kilitli ? "Ek teklif (yeni revizyon) aç" : "Yeni revizyon aç", "ikincil", "kopyala", () => RevizyonAc(app, tid)));
            durum.Children.Add(Sira(satir.ToArray()));
        }
        var sonuc = Ui.Dikey(16);
        if (durum.Children.Count > 0) sonuc.Children.Add(Ui.Bolum("Onay durumu", durum));
        if (ie != null) sonuc.Children.Add(Ui.Bolum("Arıza tespiti — " + ie.Metin("is_emri_no") + " " + ie.Metin("plaka"), BulguListesi(app, ie.Id)));
        // Returns null when there is neither a status message nor a linked work order, so the
        // caller can omit the panel.
        return sonuc.Children.Count > 0 ? sonuc : null;
    }

    // ---- Parça / hasar özetleri -----------------------------------------------

    /// <summary>Stok takibindeki parçanın stok miktarı, alış değerli stok ve son 90 gün kullanımı; takip yoksa null.</summary>
    public static UIElement? ParcaStokDurumu(Kayit p, Uygulama app)
    {
        // Parts without stock tracking get no panel.
        if (!p.Bool("stok_takip")) return null;
        // A missing minimum is never critical; otherwise the stock must be strictly below it, so
        // stock equal to the minimum counts as normal.
        bool kritik = p["min_stok"] != null && p.Ondalik("stok_miktari") < p.Ondalik("min_stok");
        string baslangic = Tr.TarihEkle(Tr.Bugun(), -90, "day");
        // Sums the negated miktar of is_emri_cikis movements dated on or after the start date, 90
        // days before today.
        decimal kullanim = app.Db.DegerOndalik("SELECT COALESCE(SUM(-`miktar`),0) FROM `stok_hareket` WHERE `parca_id` = ? AND `tur` = 'is_emri_cikis' AND `tarih` >= ?", p.Id, baslangic);
        // An unknown unit code gives an empty label, and the Trim below removes the trailing space
        // it would leave.
        string birim = ServiceHelpers.Birim.TryGetValue(p.Metin("birim"), out var b) ? b : "";
        var izgara = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Stok", (Tr.SayiKisa(p["stok_miktari"], 2) + " " + birim).Trim(), "depo", kritik ? "kirmizi" : "yesil", kritik ? "Kritik! En az " + Tr.SayiKisa(p["min_stok"], 2) : p.Bos("raf_yeri") ? null : "Raf " + p.Metin("raf_yeri")),
            Ui.Istatistik("Stok değeri (alış)", Tr.ParaBicim(Math.Max(0m, p.Ondalik("stok_miktari")) * p.Ondalik("alis_fiyati"), "₺"), "para", "mavi"),
            Ui.Istatistik("Son 90 gün kullanım", Tr.SayiKisa(kullanim, 2), "artis", "mor"),
        }, sutun: 2);
        return Ui.Bolum("Stok durumu", izgara);
    }

    /// <summary>Hasar dosyası hesabı: eksper onayı, müşteri katkısı, sigortadan beklenen ve sigorta alacağı.</summary>
    public static UIElement HasarHesabi(Kayit h, Uygulama app)
    {
        // Days from the invoice date to today, or null when there is no invoice, which switches
        // the last card's note to "Fatura kesilmedi".
        int? gun = !h.Bos("fatura_tarihi") ? Tr.GunFarki(h["fatura_tarihi"], Tr.Bugun()) : null;
        var ie = h.Bos("is_emri_id") ? null : app.Bul("is_emri", h.Tam("is_emri_id"));
        var izgara = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Eksper onayı", Tr.ParaBicim(h["eksper_onay_tutar"], "₺"), "onay", "mavi", "Talep " + Tr.ParaBicim(h["servis_talep_tutar"], "")),
            Ui.Istatistik("Müşteri katkısı", Tr.ParaBicim(h["musteri_katki"], "₺"), "kullanici", "turuncu", "Muafiyet " + Tr.ParaBicim(h["muafiyet_tutar"], "") + (ie == null ? "" : " · İş emri " + Tr.ParaBicim(ie["genel_toplam"], ""))),
            Ui.Istatistik("Sigortadan beklenen", Tr.ParaBicim(h["sigorta_odeme_beklenen"], "₺"), "kalkan", "mor", "Ödenen " + Tr.ParaBicim(h["sigorta_odenen"], "")),
            Ui.Istatistik("Sigorta alacağı", Tr.ParaBicim(h["sigorta_alacak"], "₺"), "cuzdan", h.Ondalik("sigorta_alacak") > 0.009m ? "kirmizi" : "yesil", gun.HasValue ? "Faturadan bu yana " + gun.Value.ToString(Inv) + " gün" : "Fatura kesilmedi"),
        }, sutun: 2);
        return Ui.Bolum("Hasar hesabı", Ui.Dikey(8, izgara,
            Ui.Ipucu("Hesap: beklenen = eksper onayı − muafiyet; müşteri katkısı = muafiyet + iş emri toplamının eksper onayını aşan kısmı; alacak = beklenen − sigorta tahsilatları.")));
    }

    // ---- Panolar ----------------------------------------------------------------

    /// <summary>Atölye panosu: duruma göre iş emri grafiği, geciken ve bugün teslim edilecek araçlar, kısa yollar.</summary>
    public static UIElement PanoAtolye(Uygulama app)
    {
        // Eight statuses in a fixed order, each counted with its own Say query, feed the bar
        // chart.
        var dagilim = new (string Durum, string Etiket)[]
        {
            ("kabul", "Kabul"), ("tespit", "Tespit"), ("teklif_bekliyor", "Teklif"), ("onaylandi", "Onaylı"),
            ("parca_bekliyor", "Parça"), ("islemde", "İşlemde"), ("kalite_kontrol", "K. kontrol"), ("hazir", "Hazır"),
        }.Select(k => (k.Etiket, (double)app.Say("is_emri", new Kosul { ["durum"] = k.Durum }))).ToList();
        string simdi = ServiceHelpers.Simdi();
        string bugun = Tr.Bugun();
        // Overdue means an open status other than hazir with an estimated delivery before now;
        // only the six earliest are taken.
        var geciken = app.Listele("is_emri", new Kosul { ["durum"] = ServiceHelpers.Acik.Where(d => d != "hazir").ToArray(), ["tahmini_teslim <"] = simdi }, "tahmini_teslim ASC", 6);
        // Today's window is built as text bounds from 00:00:00 to 23:59:59, with at most eight
        // rows.
        var bugunku = app.Listele("is_emri", new Kosul { ["durum"] = ServiceHelpers.Acik, ["tahmini_teslim >="] = bugun + " 00:00:00", ["tahmini_teslim <="] = bugun + " 23:59:59" }, "tahmini_teslim ASC", 8);
        var liste = new List<(Kayit Ie, bool Geciken)>();
        liste.AddRange(geciken.Select(ie => (ie, true)));
        // Today's items already past the current time are dropped, because the overdue list covers
        // them. Example: at 14:00, an islemde order due at 10:00 appears as overdue, and one due
        // at 16:00 appears as today's.
        liste.AddRange(bugunku.Where(ie => string.CompareOrdinal(ie.Metin("tahmini_teslim"), simdi) >= 0).Select(ie => (ie, false)));
        var satirlar = liste.Select(x => new object[]
        {
            PlakaRozeti(x.Ie.Metin("plaka"), 12.5),
            DurumRozeti(x.Ie["durum"]),
            x.Geciken ? Renkli(Tr.TarihSaatBicim(x.Ie["tahmini_teslim"]), "DangerBrush", 12.8, sar: false) : Ui.Yazi(Tr.TarihSaatBicim(x.Ie["tahmini_teslim"])),
        }).ToList();
        var tablo = Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Plaka", false, "Auto", 0, false), "Durum", new TabloSutunu("Tahmini teslim", false, "Auto", 0, false) },
            satirlar, null, i => Gezgin.Ac("is_emri", liste[i].Ie.Id), "Bugün teslim edilecek ya da geciken araç yok.", true, null, false);
        var dugmeler = Sira(
            SayfaIzinli(app, "hizli-kabul") ? Ui.Buton("Hızlı araç kabul", "ana", "arac", () => Gezgin.Sayfa("hizli-kabul", null)) : null,
            SayfaIzinli(app, "atolye-panosu") ? Ui.Buton("Atölye panosu", "ikincil", "izgara", () => Gezgin.Sayfa("atolye-panosu", null)) : null);
        // The button row is passed as null when neither page is allowed, so no empty row takes up
        // space.
        return Ui.Dikey(12, Ui.CubukGrafik(dagilim, "sayi", 140, "ana"), tablo, dugmeler.Children.Count > 0 ? dugmeler : null);
    }

    /// <summary>Stok panosu: kritik stoktaki parçalar, bekleyen yağ değişim bildirimleri, sipariş bekleyen parçalar.</summary>
    public static UIElement PanoStok(Uygulama app)
    {
        var kritik = ServiceHelpers.KritikStok(app, 6);
        var satirlar = kritik.Select(p => new object[]
        {
            IkiSatir(p.Metin("ad"), (p.Metin("kod") + " · " + p.Metin("raf_yeri")).Trim(' ', '·')),
            Parcali(Renkli(Tr.SayiKisa(p["stok_miktari"], 2), "DangerBrush", 12.8, kalin: true, sar: false), Ui.Yazi("/ " + Tr.SayiKisa(p["min_stok"], 2), true, 12.5)),
        }).ToList();
        var tablo = Ui.Tablo(new TabloSutunu[] { "Kritik parça", new TabloSutunu("Stok / en az", true, "Auto", 0, false) },
            satirlar, null, i => Gezgin.Ac("parca", kritik[i].Id), "Kritik stokta parça yok.", true, null, false);
        int bekleyen = app.Say("yag_degisim", new Kosul { ["bildirim_durumu"] = "bekliyor" });
        var rozetler = Sira(
            Ui.Rozet("MoYDeN bildirimi bekleyen: " + bekleyen.ToString(), bekleyen > 0 ? "turuncu" : "yesil"),
            Saat.Simdi.Month <= 3 ? Ui.Rozet("Yıllık atık beyanı dönemi (1 Ocak – 31 Mart)", "kirmizi") : null);
        // Counts part lines still to be ordered or already ordered on work orders whose status is
        // in the AcikSql list.
        long parcaBekleyen = app.Db.DegerTam("SELECT COUNT(*) FROM `is_emri_kalem` k JOIN `is_emri` i ON i.`id` = k.`is_emri_id` WHERE k.`tur` = 'parca' AND k.`parca_durumu` IN ('siparis_edilecek','siparis_edildi') AND i.`durum` IN (" + ServiceHelpers.AcikSql + ")");
        var takip = SayfaIzinli(app, "parca-takip") ? Ui.Buton("Parça takibi (" + parcaBekleyen.ToString() + " bekleyen)", "ikincil", "kutu", () => Gezgin.Sayfa("parca-takip", null)) : null;
        return Ui.Dikey(10, tablo, rozetler, Sira(takip));
    }

    /// <summary>Usta panosu: aktif personele atanmış açık işler ve usta ekranı kısa yolu.</summary>
    public static UIElement PanoUsta(Uygulama app)
    {
        var personel = ServiceHelpers.AktifPersonel(app);
        // A user with no linked staff card gets only an information message, with no table.
        if (personel == null)
            return Ui.Dikey(10, Ui.Uyari("Kullanıcınız bir personel kartına bağlı değil; yöneticiniz Personel kartında \"Program kullanıcısı\" alanını seçmeli.", "bilgi"));
        var idler = ServiceHelpers.PersonelIsEmirleri(app, personel.Id, true);
        // Without assigned ids the query is skipped and an empty list is used; otherwise at most
        // 12 orders are read, earliest delivery first.
        var isler = idler.Count > 0 ? app.Listele("is_emri", new Kosul { ["id"] = idler.ToArray() }, "tahmini_teslim ASC", 12) : new List<Kayit>();
        var satirlar = isler.Select(ie => new object[]
        {
            IkiSatir(ie.Metin("plaka"), Tr.Kisalt(ie.Metin("musteri_sikayeti"), 50), true),
            DurumRozeti(ie["durum"]),
            Tr.TarihSaatBicim(ie["tahmini_teslim"]),
        }).ToList();
        // No row-click handler is passed, so these rows do not navigate.
        var tablo = Ui.Tablo(new TabloSutunu[] { "Araç", new TabloSutunu("Durum", false, "Auto", 0, false), new TabloSutunu("Teslim", false, "Auto", 0, false) },
            satirlar, null, null, "Size atanmış açık iş yok.", true, null, false);
        return Ui.Dikey(10, tablo, Sira(SayfaIzinli(app, "usta-ekrani") ? Ui.Buton("Usta ekranını aç", "ana", "alet", () => Gezgin.Sayfa("usta-ekrani", null)) : null));
    }

    /// <summary>
    /// Used for the counts and day numbers inside labels, so their formatting does not depend on
    /// the current culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
