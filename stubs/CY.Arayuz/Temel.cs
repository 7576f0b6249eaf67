// CY platformunun yerine geçen küçük çalışan kopya: sayfa sonucu, seçim öğesi, tablo sütunu ve form genişliği.
using System.Globalization;
using System.Windows;

namespace CY.Arayuz;

/// <summary>Bir sayfanın kabuğa verdiği sonuç: içerik, başlıklar ve üst çubuk eylemleri.</summary>
public sealed class SayfaIcerigi
{
    /// <summary>İçerik ve isteğe bağlı ek öğe (kabuk içeriğin altına koyar).</summary>
    public SayfaIcerigi(UIElement icerik, UIElement? ek = null)
    {
        Icerik = icerik;
        Ek = ek;
    }

    /// <summary>Sayfanın gövdesi.</summary>
    public UIElement Icerik { get; }

    /// <summary>Gövdenin altında gösterilen ek öğe.</summary>
    public UIElement? Ek { get; }

    /// <summary>Sayfa başlığı (yoksa kabuk sayfa tanımındaki başlığı kullanır).</summary>
    public string? Baslik { get; set; }

    /// <summary>Başlığın altındaki soluk satır.</summary>
    public string? AltBaslik { get; set; }

    /// <summary>Üst çubuktaki eylem öğeleri (düğmeler).</summary>
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Açılır listenin bir öğesi: değer, etiket, renk adı, açıklama (ipucu).</summary>
public sealed record SecimOgesi(string Deger, string Etiket, string? Renk = null, string? Aciklama = null);

/// <summary>Tablo sütunu: başlık, sağa hizalı mı, genişlik ("Auto", "*", "2*"), en az genişlik, metin sarılsın mı.</summary>
public sealed class TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", double enAzGenislik = 0, bool sar = false)
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Başlık metni.</summary>
    public string Baslik { get; } = baslik;
    /// <summary>Hücreler sağa hizalanır.</summary>
    public bool Sag { get; } = sag;
    /// <summary>"Auto", "*" ya da "2*" gibi Grid genişliği.</summary>
    public string Genislik { get; } = genislik;
    /// <summary>En az genişlik (0 = sınır yok).</summary>
    public double EnAzGenislik { get; } = enAzGenislik;
    /// <summary>Metin hücreleri sarılır.</summary>
    public bool Sar { get; } = sar;

    /// <summary>"Başlık" ya da "Başlık:sag" (sağa hizalı).</summary>
    public static implicit operator TabloSutunu(string tanim)
        => tanim.EndsWith(":sag", StringComparison.Ordinal)
            ? new TabloSutunu(tanim[..^4], true)
            : new TabloSutunu(tanim);

    /// <summary>Genişlik metnini Grid uzunluğuna çevirir.</summary>
    internal GridLength GridGenisligi()
    {
        var g = Genislik.Trim();
        if (g.Length == 0 || g.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
        if (g.EndsWith('*'))
        {
            var sayi = g[..^1];
            double kat = sayi.Length == 0 ? 1 : double.Parse(sayi, Inv);
            return new GridLength(kat, GridUnitType.Star);
        }
        return new GridLength(double.Parse(g, Inv));
    }
}

/// <summary>Form alanının satırdaki genişliği: tam, yarım, üçte bir, üçte iki, çeyrek.</summary>
public enum AlanGenisligi { Tam, Yarim, UcteBir, UcteIki, Ceyrek }
