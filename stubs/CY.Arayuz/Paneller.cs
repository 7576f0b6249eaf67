// CY platformunun yerine geçen küçük çalışan kopya: eşit sütunlu ızgara, form paneli ve aralıklı dikey yığın.
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>Öğeleri eşit genişlikte sütunlara sırayla dizer; satır yüksekliği satırdaki en uzun öğedir.
/// <see cref="EnAzGenislik"/> verilirse sütun sayısı, her sütun en az o genişlikte kalacak kadar azalır.</summary>
public class EsitIzgara : Panel
{
    int sutun = 2;
    double bosluk = 16;
    double enAz;

    /// <summary>En çok sütun sayısı.</summary>
    public int Sutun { get => sutun; set { sutun = Math.Max(1, value); InvalidateMeasure(); } }

    /// <summary>Öğeler arası boşluk.</summary>
    public double Bosluk { get => bosluk; set { bosluk = value; InvalidateMeasure(); } }

    /// <summary>Sütunun en az genişliği (0 = sınır yok).</summary>
    public double EnAzGenislik { get => enAz; set { enAz = value; InvalidateMeasure(); } }

    int SutunSayisi(double genislik)
    {
        if (enAz <= 0 || double.IsInfinity(genislik)) return sutun;
        int n = (int)Math.Floor((genislik + bosluk) / (enAz + bosluk));
        return Math.Clamp(n, 1, sutun);
    }

    List<UIElement> Gorunenler() => InternalChildren.Cast<UIElement>().Where(c => c.Visibility != Visibility.Collapsed).ToList();

    /// <summary>Sütun genişliğiyle ölçer.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement c in InternalChildren)
            if (c.Visibility == Visibility.Collapsed) c.Measure(new Size(0, 0));
        var ogeler = Gorunenler();
        int n = SutunSayisi(availableSize.Width);
        double sutunG = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity
            : Math.Max(0, (availableSize.Width - bosluk * (n - 1)) / n);
        double enGenis = 0, toplamY = 0;
        for (int i = 0; i < ogeler.Count; i += n)
        {
            double satirY = 0;
            for (int j = i; j < Math.Min(i + n, ogeler.Count); j++)
            {
                ogeler[j].Measure(new Size(sutunG, double.PositiveInfinity));
                satirY = Math.Max(satirY, ogeler[j].DesiredSize.Height);
                enGenis = Math.Max(enGenis, ogeler[j].DesiredSize.Width);
            }
            toplamY += satirY + (i > 0 ? bosluk : 0);
        }
        double w = double.IsInfinity(availableSize.Width) ? enGenis * n + bosluk * (n - 1) : availableSize.Width;
        return new Size(ogeler.Count == 0 ? 0 : w, toplamY);
    }

    /// <summary>Satır satır yerleştirir.</summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var ogeler = Gorunenler();
        int n = SutunSayisi(finalSize.Width);
        double sutunG = Math.Max(0, (finalSize.Width - bosluk * (n - 1)) / n);
        double y = 0;
        for (int i = 0; i < ogeler.Count; i += n)
        {
            int son = Math.Min(i + n, ogeler.Count);
            double satirY = 0;
            for (int j = i; j < son; j++) satirY = Math.Max(satirY, ogeler[j].DesiredSize.Height);
            for (int j = i; j < son; j++)
                ogeler[j].Arrange(new Rect((j - i) * (sutunG + bosluk), y, sutunG, satirY));
            y += satirY + bosluk;
        }
        return finalSize;
    }
}

/// <summary>Form alanlarını 12 birimlik satırlara dizer; satıra sığmayan alan alt satıra geçer, gizli alan yer tutmaz.</summary>
internal sealed class FormPaneli : Panel
{
    const double YatayBosluk = 12, DikeyBosluk = 10, VarsayilanGenislik = 720;
    readonly Dictionary<UIElement, int> birim = new();

    /// <summary>Alanı birim genişliğiyle (1-12) ekler.</summary>
    public void Ekle(UIElement oge, AlanGenisligi genislik)
    {
        birim[oge] = genislik switch
        {
            AlanGenisligi.Yarim => 6,
            AlanGenisligi.UcteBir => 4,
            AlanGenisligi.UcteIki => 8,
            AlanGenisligi.Ceyrek => 3,
            _ => 12,
        };
        Children.Add(oge);
    }

    /// <summary>Her görünür öğe için (satır no, ilk birim, birim sayısı).</summary>
    List<(UIElement Oge, int Satir, int Bas, int Birim)> Yerlesim()
    {
        var sonuc = new List<(UIElement, int, int, int)>();
        int satir = 0, dolu = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            int b = birim.TryGetValue(c, out var x) ? x : 12;
            if (dolu + b > 12) { satir++; dolu = 0; }
            sonuc.Add((c, satir, dolu, b));
            dolu += b;
        }
        return sonuc;
    }

    static double Genislik(double toplam, int birim)
    {
        double birimG = Math.Max(0, (toplam - YatayBosluk * 11) / 12);
        return birim * birimG + (birim - 1) * YatayBosluk;
    }

    /// <summary>Satırları ölçer.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double w = double.IsInfinity(availableSize.Width) ? VarsayilanGenislik : availableSize.Width;
        foreach (UIElement c in InternalChildren)
            if (c.Visibility == Visibility.Collapsed) c.Measure(new Size(0, 0));
        var satirY = new Dictionary<int, double>();
        foreach (var (oge, satir, _, birim) in Yerlesim())
        {
            oge.Measure(new Size(Genislik(w, birim), double.PositiveInfinity));
            satirY[satir] = Math.Max(satirY.GetValueOrDefault(satir), oge.DesiredSize.Height);
        }
        double h = satirY.Values.Sum() + Math.Max(0, satirY.Count - 1) * DikeyBosluk;
        return new Size(w, h);
    }

    /// <summary>Satırları yerleştirir.</summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var yerler = Yerlesim();
        var satirY = new Dictionary<int, double>();
        foreach (var (oge, satir, _, _) in yerler)
            satirY[satir] = Math.Max(satirY.GetValueOrDefault(satir), oge.DesiredSize.Height);
        double birimG = Math.Max(0, (finalSize.Width - YatayBosluk * 11) / 12);
        foreach (var (oge, satir, bas, birim) in yerler)
        {
            double y = Enumerable.Range(0, satir).Sum(s => satirY[s] + DikeyBosluk);
            oge.Arrange(new Rect(bas * (birimG + YatayBosluk), y, Genislik(finalSize.Width, birim), satirY[satir]));
        }
        return finalSize;
    }
}

/// <summary>Çocukları aralarında sabit boşlukla alt alta dizen yığın (sonradan eklenenler de aralıklı olur).</summary>
internal sealed class AraliYigin : StackPanel
{
    readonly double bosluk;

    public AraliYigin(double bosluk) => this.bosluk = bosluk;

    /// <summary>Görünür çocukların yükseklikleri ve aradaki boşluklar.</summary>
    protected override Size MeasureOverride(Size constraint)
    {
        double w = 0, h = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            c.Measure(new Size(constraint.Width, double.PositiveInfinity));
            if (c.Visibility == Visibility.Collapsed) continue;
            w = Math.Max(w, c.DesiredSize.Width);
            h += c.DesiredSize.Height + (n++ > 0 ? bosluk : 0);
        }
        return new Size(w, h);
    }

    /// <summary>Sırayla yerleştirir.</summary>
    protected override Size ArrangeOverride(Size arrangeSize)
    {
        double y = 0;
        int n = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) { c.Arrange(new Rect(0, y, 0, 0)); continue; }
            if (n++ > 0) y += bosluk;
            c.Arrange(new Rect(0, y, arrangeSize.Width, c.DesiredSize.Height));
            y += c.DesiredSize.Height;
        }
        return arrangeSize;
    }
}
