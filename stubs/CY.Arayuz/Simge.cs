// CY platformunun yerine geçen küçük çalışan kopya: simge denetimi, renk paleti ve renk çözümleme.
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Adıyla çizilen küçük simge (Segoe MDL2 Assets glifi ya da Segoe UI Symbol karakteri).</summary>
public class Simge : FrameworkElement
{
    /// <summary>Simgenin boya fırçası.</summary>
    public static readonly DependencyProperty RenkProperty = DependencyProperty.Register(
        nameof(Renk), typeof(Brush), typeof(Simge),
        new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    static readonly Dictionary<string, (string Glif, bool Mdl2)> Glifler = new(StringComparer.Ordinal)
    {
        ["tik"] = ("\uE73E", true), ["onay"] = ("\uE8FB", true), ["kapat"] = ("\uE711", true),
        ["resim"] = ("\uE8B9", true), ["mesaj"] = ("\uE8BD", true), ["whatsapp"] = ("\uE8BD", true),
        ["alet"] = ("\uE90F", true), ["saat"] = ("\uE917", true), ["kutu"] = ("\uE7B8", true),
        ["dis_baglanti"] = ("\uE8A7", true), ["ara"] = ("\uE721", true), ["arac"] = ("\uE804", true),
        ["depo"] = ("\uE8F1", true), ["ekle"] = ("\uE710", true), ["filtre"] = ("\uE71C", true),
        ["fis"] = ("\uE8A5", true), ["belge"] = ("\uE8A5", true), ["giris"] = ("\uE8B5", true),
        ["indir"] = ("\uE896", true), ["izgara"] = ("\uE80A", true), ["kaydet"] = ("\uE74E", true),
        ["kopyala"] = ("\uE8C8", true), ["sil"] = ("\uE74D", true), ["uyari"] = ("\uE7BA", true),
        ["yazdir"] = ("\uE749", true), ["geri"] = ("\uE72B", true), ["ileri"] = ("\uE72A", true),
        ["pano"] = ("\uECA5", true), ["cuzdan"] = ("\uE8C7", true), ["hesap"] = ("\uE8EF", true),
        ["para"] = ("\uE825", true), ["kullanici"] = ("\uE77B", true), ["kalkan"] = ("\uEA18", true),
        ["gonder"] = ("\uE724", true), ["kilit"] = ("\uE72E", true), ["zil"] = ("\uEA8F", true),
        ["takvim"] = ("\uE787", true), ["bilgi"] = ("\uE946", true),
        ["artis"] = ("\u2197", false), ["damla"] = ("\U0001F4A7", false), ["geri_donusum"] = ("\u267B", false),
    };

    static readonly FontFamily Mdl2 = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    static readonly FontFamily Sembol = new("Segoe UI Symbol");

    /// <summary>Yeni simge; renk varsayılan olarak yazı fırçasıdır.</summary>
    public Simge() => SetResourceReference(RenkProperty, "TextBrush");

    string ad = "";
    double boyut = 16;

    /// <summary>Simge adı (bilinmeyen ad boş çizilir).</summary>
    public string Ad
    {
        get => ad;
        set { ad = value ?? ""; InvalidateVisual(); }
    }

    /// <summary>Kenar uzunluğu (piksel).</summary>
    public double Boyut
    {
        get => boyut;
        set { boyut = value; InvalidateMeasure(); InvalidateVisual(); }
    }

    /// <summary>Boya fırçası.</summary>
    public Brush? Renk
    {
        get => (Brush?)GetValue(RenkProperty);
        set => SetValue(RenkProperty, value);
    }

    /// <summary>Simge kare yer kaplar.</summary>
    protected override Size MeasureOverride(Size availableSize) => new(Boyut, Boyut);

    /// <summary>Glifi alanın ortasına çizer.</summary>
    protected override void OnRender(DrawingContext dc)
    {
        if (!Glifler.TryGetValue(Ad, out var g)) return;
        var yazi = new FormattedText(g.Glif, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(g.Mdl2 ? Mdl2 : Sembol, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            Boyut * (g.Mdl2 ? 0.95 : 0.9), Renk ?? Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        double x = (RenderSize.Width - yazi.WidthIncludingTrailingWhitespace) / 2;
        double y = (RenderSize.Height - yazi.Height) / 2;
        dc.DrawText(yazi, new Point(x, y));
    }
}

/// <summary>Renk adlarının (sari, gri, kirmizi, yesil, mavi, mor, turuncu, turkuaz, ana) tema kaynak anahtarları.</summary>
public static class RenkPaleti
{
    /// <summary>Ad → (ön renk, zemin rengi).</summary>
    internal static readonly IReadOnlyDictionary<string, (string On, string Zemin)> Renkler = new Dictionary<string, (string, string)>(StringComparer.Ordinal)
    {
        ["sari"] = ("#CA8A04", "#FEF9C3"),
        ["gri"] = ("#6B7280", "#F3F4F6"),
        ["kirmizi"] = ("#DC2626", "#FEE2E2"),
        ["yesil"] = ("#16A34A", "#DCFCE7"),
        ["mavi"] = ("#2563EB", "#DBEAFE"),
        ["mor"] = ("#7C3AED", "#EDE9FE"),
        ["turuncu"] = ("#EA580C", "#FFEDD5"),
        ["turkuaz"] = ("#0D9488", "#CCFBF1"),
        ["ana"] = ("#1D4ED8", "#DBEAFE"),
    };

    /// <summary>Rengin fırça anahtarı; <paramref name="tur"/> "Zemin" ise açık zemin fırçası. Bilinmeyen renk gri sayılır.</summary>
    public static string? Anahtar(string? renk, string? tur = null)
    {
        string ad = renk != null && Renkler.ContainsKey(renk) ? renk : "gri";
        return tur == "Zemin" ? "Renk." + ad + ".Zemin" : "Renk." + ad;
    }
}

/// <summary>Renk metni çözümleme.</summary>
public static class RenkAraclari
{
    /// <summary>"#1D4ED8" ya da bilinen renk adı → renk; çözülemezse gri.</summary>
    public static Color Coz(string renk)
    {
        if (RenkPaleti.Renkler.TryGetValue(renk, out var r)) renk = r.On;
        try
        {
            return (Color)ColorConverter.ConvertFromString(renk);
        }
        catch (Exception e) when (e is FormatException or NotSupportedException)
        {
            return Colors.Gray;
        }
    }

    /// <summary>Dondurulmuş düz fırça.</summary>
    internal static SolidColorBrush Firca(string renk)
    {
        var f = new SolidColorBrush(Coz(renk));
        f.Freeze();
        return f;
    }
}
