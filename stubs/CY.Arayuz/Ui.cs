// CY platformunun yerine geçen küçük çalışan kopya: sayfaların kullandığı arayüz öğesi fabrikası.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Yazı, kart, rozet, düğme, tablo, form girdileri gibi ortak arayüz öğelerini üretir.</summary>
public static class Ui
{
    static readonly string[] DugmeTurleri = { "ana", "ikincil", "hayalet", "basari", "tehlike" };

    /// <summary>Yazı; soluk ise ikincil renkte.</summary>
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 12.8, bool kalin = false, bool sar = false)
    {
        var t = new TextBlock
        {
            Text = metin,
            FontSize = boyut,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        return t;
    }

    /// <summary>Aralarında <paramref name="bosluk"/> olan dikey yığın; null öğeler atlanır.</summary>
    public static StackPanel Dikey(double bosluk, params UIElement?[] ogeler)
    {
        var y = new AraliYigin(bosluk);
        foreach (var o in ogeler)
            if (o != null) y.Children.Add(o);
        return y;
    }

    /// <summary>Kart: kenarlıklı beyaz kutu; başlık ve sağ üstte eylem öğesi isteğe bağlı.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? aksiyon = null)
    {
        var kart = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(16) };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (baslik == null && aksiyon == null)
        {
            kart.Child = icerik;
            return kart;
        }
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        if (aksiyon != null)
        {
            DockPanel.SetDock(aksiyon, Dock.Right);
            ust.Children.Add(aksiyon);
        }
        var yazi = Yazi(baslik ?? "", false, 14, true, true);
        yazi.VerticalAlignment = VerticalAlignment.Center;
        ust.Children.Add(yazi);
        var govde = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        govde.Children.Add(ust);
        govde.Children.Add(icerik);
        kart.Child = govde;
        return kart;
    }

    /// <summary>Renkli rozet: açık zemin üzerinde koyu yazı.</summary>
    public static Border Rozet(string metin, string renk, bool kucuk = false)
    {
        var yazi = new TextBlock { Text = metin, FontSize = kucuk ? 11 : 12, FontWeight = FontWeights.SemiBold };
        yazi.SetResourceReference(TextBlock.ForegroundProperty, RenkPaleti.Anahtar(renk));
        var rozet = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = kucuk ? new Thickness(6, 1, 6, 1) : new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = yazi,
        };
        rozet.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        return rozet;
    }

    /// <summary>Düğme; tür ana, ikincil, hayalet, basari ya da tehlike. Simge düğmenin yazı renginde çizilir.</summary>
    public static Button Buton(string etiket, string tur, string? simge, Action? tikla = null, string? ipucu = null)
    {
        var b = new Button { ToolTip = ipucu, HorizontalAlignment = HorizontalAlignment.Left };
        b.SetResourceReference(FrameworkElement.StyleProperty, "Buton." + (DugmeTurleri.Contains(tur) ? tur : "ikincil"));
        var icerik = new StackPanel { Orientation = Orientation.Horizontal };
        if (!string.IsNullOrEmpty(simge))
        {
            var ikon = new Simge { Ad = simge, Boyut = 14, VerticalAlignment = VerticalAlignment.Center };
            ikon.SetBinding(Simge.RenkProperty, new Binding(nameof(Control.Foreground)) { Source = b });
            if (etiket.Length > 0) ikon.Margin = new Thickness(0, 0, 6, 0);
            icerik.Children.Add(ikon);
        }
        if (etiket.Length > 0) icerik.Children.Add(new TextBlock { Text = etiket, VerticalAlignment = VerticalAlignment.Center });
        b.Content = icerik;
        if (tikla != null) b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Veri tablosu. Hücre metin, arayüz öğesi ya da null olabilir. <paramref name="onOpenRow"/> satır tıklanınca
    /// satır sırasıyla çağrılır; <paramref name="seritli"/> satırları dönüşümlü boyar.</summary>
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplamSatiri = null, Action<int>? onOpenRow = null, string? emptyText = null,
        bool seritli = true, Func<int, string?>? satirRengi = null, bool sikisik = false)
    {
        var sutun = sutunlar.ToList();
        var satir = satirlar.Select(s => s.ToList()).ToList();
        if (satir.Count == 0)
            return new Border { Padding = new Thickness(4, 10, 4, 10), Child = Yazi(emptyText ?? "Kayıt yok.", true, 12.5, false, true) };
        var g = new Grid();
        foreach (var s in sutun) g.ColumnDefinitions.Add(new ColumnDefinition { Width = s.GridGenisligi(), MinWidth = s.EnAzGenislik });
        int sutunSayisi = Math.Max(1, sutun.Count);
        var bosluk = new Thickness(10, 7, 10, 7);

        void Satir(int r, string? zemin, Thickness kenar, IReadOnlyList<object?> hucreler, bool baslik, bool kalin)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var arka = new Border { BorderThickness = kenar, Background = Brushes.Transparent };
            arka.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            if (zemin != null) arka.SetResourceReference(Border.BackgroundProperty, zemin);
            Grid.SetRow(arka, r);
            Grid.SetColumnSpan(arka, sutunSayisi);
            g.Children.Add(arka);
            for (int c = 0; c < hucreler.Count; c++)
            {
                var tanim = c < sutun.Count ? sutun[c] : new TabloSutunu("");
                UIElement? oge = hucreler[c] switch
                {
                    null => null,
                    UIElement u => u,
                    var d => Yazi(d as string ?? Cevir.Metin(d), baslik, baslik ? 11.5 : 12.5, kalin, tanim.Sar),
                };
                if (oge is TextBlock t && !tanim.Sar) t.TextTrimming = TextTrimming.CharacterEllipsis;
                var hucre = new Border
                {
                    Padding = bosluk,
                    HorizontalAlignment = tanim.Sag ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = oge,
                };
                Grid.SetRow(hucre, r);
                Grid.SetColumn(hucre, c);
                g.Children.Add(hucre);
            }
        }

        Satir(0, "CardAltBrush", new Thickness(0, 0, 0, 1), sutun.Select(x => (object?)x.Baslik).ToList(), true, true);
        for (int r = 0; r < satir.Count; r++)
        {
            string? zemin = seritli && r % 2 == 1 ? "CardAltBrush" : null;
            Satir(r + 1, zemin, new Thickness(0, 0, 0, 1), satir[r], false, false);
        }
        if (toplamSatiri != null) Satir(satir.Count + 1, null, new Thickness(0, 1, 0, 0), toplamSatiri.ToList(), false, true);

        if (onOpenRow != null)
        {
            g.Cursor = Cursors.Hand;
            g.MouseLeftButtonUp += (_, e) =>
            {
                // Tıklanan öğeden ızgaranın doğrudan çocuğuna çıkılır; satırı o verir (0 başlıktır).
                var d = e.OriginalSource as DependencyObject;
                while (d != null)
                {
                    var ust = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
                    if (ust == g) break;
                    d = ust;
                }
                int r = d is UIElement u ? Grid.GetRow(u) - 1 : -1;
                if (r < 0 || r >= satir.Count) return;
                e.Handled = true;
                onOpenRow(r);
            };
        }
        return g;
    }

    /// <summary>İstatistik kutusu: renkli simge, başlık, büyük değer, isteğe bağlı alt satır.</summary>
    public static FrameworkElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null)
    {
        var ikon = new Simge { Ad = simge, Boyut = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ikon.SetResourceReference(Simge.RenkProperty, RenkPaleti.Anahtar(renk));
        var daire = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top, Child = ikon };
        daire.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        DockPanel.SetDock(daire, Dock.Left);
        var metin = Dikey(2, Yazi(baslik, true, 12, false, true), Yazi(deger, false, 20, true, true), alt == null ? null : Yazi(alt, true, 11.5, false, true));
        var kutu = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14),
            Child = new DockPanel { Children = { daire, metin } },
        };
        kutu.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kutu;
    }

    /// <summary>Uyarı kutusu; tür hata, uyari, basari ya da bilgi.</summary>
    public static FrameworkElement Uyari(string mesaj, string tur, string? baslik = null)
    {
        var (zemin, on, simge) = tur switch
        {
            "hata" => ("DangerLightBrush", "DangerBrush", "uyari"),
            "uyari" => ("WarnLightBrush", "WarnBrush", "uyari"),
            "basari" => ("OkLightBrush", "OkBrush", "tik"),
            _ => ("AccentLightBrush", "AccentBrush", "bilgi"),
        };
        var ikon = new Simge { Ad = simge, Boyut = 16, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 10, 0) };
        ikon.SetResourceReference(Simge.RenkProperty, on);
        DockPanel.SetDock(ikon, Dock.Left);
        var metin = Dikey(2, baslik == null ? null : Yazi(baslik, false, 12.8, true, true), Yazi(mesaj, false, 12.5, false, true));
        var kutu = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 10, 12, 10),
            Child = new DockPanel { Children = { ikon, metin } },
        };
        kutu.SetResourceReference(Border.BackgroundProperty, zemin);
        kutu.SetResourceReference(Border.BorderBrushProperty, on);
        return kutu;
    }

    /// <summary>Eşit sütunlu ızgara; <paramref name="enAzGenislik"/> verilirse dar alanda sütun sayısı azalır.</summary>
    public static FrameworkElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 16, double enAzGenislik = 0)
    {
        var g = new EsitIzgara { Sutun = sutun, Bosluk = bosluk, EnAzGenislik = enAzGenislik };
        foreach (var o in ogeler) g.Children.Add(o);
        return g;
    }

    /// <summary>Soluk, sarılan ipucu yazısı.</summary>
    public static FrameworkElement Ipucu(string metin) => Yazi(metin, true, 12, false, true);

    /// <summary>Başlıklı bölüm.</summary>
    public static FrameworkElement Bolum(string baslik, UIElement icerik) => Dikey(8, Yazi(baslik, false, 14, true, true), icerik);

    /// <summary>Başlık yazısı; seviye 1 en büyük.</summary>
    public static FrameworkElement Baslik(string metin, int seviye)
        => Yazi(metin, false, seviye <= 1 ? 22 : seviye == 2 ? 17 : 14, true, true);

    /// <summary>Boş durum: ortada büyük soluk simge, ileti ve isteğe bağlı eylem.</summary>
    public static FrameworkElement Bos(string mesaj, string simge, UIElement? eylem = null)
    {
        var ikon = new Simge { Ad = simge, Boyut = 32, HorizontalAlignment = HorizontalAlignment.Center };
        ikon.SetResourceReference(Simge.RenkProperty, "MutedBrush");
        var yazi = Yazi(mesaj, true, 13, false, true);
        yazi.TextAlignment = TextAlignment.Center;
        yazi.HorizontalAlignment = HorizontalAlignment.Center;
        if (eylem is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Center;
        return new Border { Padding = new Thickness(24), Child = Dikey(10, ikon, yazi, eylem) };
    }

    /// <summary>Tıklanır bağlantı yazısı.</summary>
    public static FrameworkElement Baglanti(string metin, Action tikla)
    {
        var bag = new Hyperlink(new Run(metin));
        bag.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        bag.Click += (_, _) => tikla();
        return new TextBlock(bag) { VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
    }

    /// <summary>Sütun grafiği; <paramref name="bicim"/> "para" ise tutar, değilse sayı yazılır.</summary>
    public static FrameworkElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> noktalar, string bicim, double yukseklik, string renk)
    {
        var liste = noktalar.ToList();
        if (liste.Count == 0) return Yazi("Gösterilecek veri yok.", true, 12.5, false, true);
        double enBuyuk = Math.Max(0, liste.Max(n => n.Deger));
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(yukseklik) });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < liste.Count; i++)
        {
            var (etiket, deger) = liste[i];
            g.ColumnDefinitions.Add(new ColumnDefinition());
            string yazi = bicim == "para" ? Tr.ParaBicim((decimal)deger, "₺") : Tr.SayiKisa((decimal)deger, 1);
            var cubuk = new Border
            {
                Height = enBuyuk > 0 ? Math.Max(0, (yukseklik - 22) * deger / enBuyuk) : 0,
                CornerRadius = new CornerRadius(4, 4, 0, 0),
                Margin = new Thickness(4, 2, 4, 0),
            };
            cubuk.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk));
            var degerYazi = Yazi(yazi, true, 10.5);
            degerYazi.HorizontalAlignment = HorizontalAlignment.Center;
            var sutun = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { degerYazi, cubuk }, ToolTip = etiket + ": " + yazi, Background = Brushes.Transparent };
            Grid.SetColumn(sutun, i);
            g.Children.Add(sutun);
            var alt = Yazi(etiket, true, 11);
            alt.HorizontalAlignment = HorizontalAlignment.Center;
            alt.TextTrimming = TextTrimming.CharacterEllipsis;
            alt.Margin = new Thickness(2, 4, 2, 0);
            Grid.SetColumn(alt, i);
            Grid.SetRow(alt, 1);
            g.Children.Add(alt);
        }
        return g;
    }

    /// <summary>Etiket/değer çiftleri <paramref name="sutun"/> sütunda; değer metin, öğe ya da null (tire).</summary>
    public static EsitIzgara TanimListesi(IEnumerable<KeyValuePair<string, object?>> ciftler, int sutun)
    {
        var g = new EsitIzgara { Sutun = sutun, Bosluk = 12 };
        foreach (var (etiket, deger) in ciftler)
        {
            UIElement oge = deger switch
            {
                UIElement u => u,
                null => Yazi("—", true, 12.8),
                _ => Cevir.Metin(deger) is { Length: > 0 } m ? Yazi(m, false, 12.8, false, true) : Yazi("—", true, 12.8),
            };
            g.Children.Add(Dikey(2, Yazi(etiket, true, 11.5, false, true), oge));
        }
        return g;
    }

    /// <summary>Form: alanlar 12 birimlik satırlara genişliklerine göre dizilir.</summary>
    public static FrameworkElement Form(params (UIElement Oge, AlanGenisligi Genislik)[] alanlar)
    {
        var p = new FormPaneli();
        foreach (var (oge, genislik) in alanlar) p.Ekle(oge, genislik);
        return p;
    }

    /// <summary>Açılır liste; <paramref name="bosEtiket"/> verilirse başta değersiz seçenek olur.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosEtiket = null, bool zorunlu = false)
        => new(etiket, secenekler, secili, bosEtiket, zorunlu);

    /// <summary>Yazarak aranabilen açılır liste.</summary>
    public static AramaliSecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket)
        => new(etiket, secenekler, secili, bosEtiket);

    /// <summary>Tek satırlık metin girdisi; ipucu boşken soluk gösterilir.</summary>
    public static MetinAlani Metin(string? etiket, string? deger, string? ipucu = null, bool zorunlu = false)
        => new(etiket, deger, ipucu, zorunlu, false);

    /// <summary>Çok satırlı metin girdisi.</summary>
    public static MetinAlani UzunMetin(string etiket) => new(etiket, null, null, false, true);

    /// <summary>Onay kutusu alanı.</summary>
    public static OnayAlani Anahtar(string etiket, bool deger = false) => new(etiket, deger);

    /// <summary>Kontrol listesi için sade onay kutusu.</summary>
    public static FrameworkElement OnayKutusu(string etiket)
        => new CheckBox { Content = new TextBlock { Text = etiket, TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 2, 0, 2) };

    /// <summary>Tarih seçici.</summary>
    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    /// <summary>Tutar girdisi.</summary>
    public static ParaAlani Para(string? etiket, decimal? deger) => new(etiket, deger);

    /// <summary>Varlık alan tanımından türüne uygun girdi.</summary>
    public static AlanKontrolu AlanGirdisi(Uygulama app, Alan? alan, object? deger) => AlanKontrolu.Olustur(app, alan, deger);

    /// <summary>Öğenin kendisi ya da görsel/mantıksal atalarından ilk <typeparamref name="T"/>.</summary>
    public static T? Ata<T>(DependencyObject oge) where T : DependencyObject
    {
        for (DependencyObject? d = oge; d != null; d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T t) return t;
        return null;
    }

    /// <summary>Üstte FieldLabel stilli etiket (zorunluysa yıldızlı), altta girdi.</summary>
    internal static StackPanel Etiketli(string? etiket, bool zorunlu, UIElement girdi)
    {
        var yigin = new StackPanel();
        if (!string.IsNullOrEmpty(etiket))
        {
            var t = new TextBlock { Text = etiket + (zorunlu ? " *" : ""), TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
            yigin.Children.Add(t);
        }
        yigin.Children.Add(girdi);
        return yigin;
    }
}
