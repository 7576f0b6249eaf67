// CY platformunun yerine geçen küçük çalışan kopya: sektör tanımı, marka ve ekran senaryosu (WPF türü içermez).
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Platforma takılan sektör programı: giriş metinleri, marka, davranışlar ve ekran senaryoları.</summary>
public abstract class ArayuzSektoru
{
    /// <summary>Giriş penceresinin ana cümlesi.</summary>
    public abstract string GirisBasligi { get; }

    /// <summary>Programın sektörünü anlatan kısa satır.</summary>
    public abstract string SektorSatiri { get; }

    /// <summary>Kurulumda firma adı alanının etiketi (ör. "Servis").</summary>
    public abstract string FirmaEtiketi { get; }

    /// <summary>Firma adı alanının örnek metni.</summary>
    public abstract string FirmaOrnegi { get; }

    /// <summary>"Demo ile dene" veritabanının firma adı.</summary>
    public abstract string DemoFirmaAdi { get; }

    /// <summary>Ürün markası.</summary>
    public abstract Marka Marka { get; }

    /// <summary>Sektörün kurallarını, sayfalarını, raporlarını ve testlerini kaydeder.</summary>
    public abstract void Davranislar(Davranis d);

    /// <summary><c>--ekran</c> ile resmi kaydedilecek ekranlar.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

/// <summary>Ürün markası; <see cref="GirisMaddeleri"/> öğeleri "simge|metin" biçimindedir.</summary>
public sealed class Marka
{
    /// <summary>Ürün adı.</summary>
    public string Ad { get; set; } = "";

    /// <summary>Klasör adlarında kullanılan ASCII ad.</summary>
    public string AsciiAd { get; set; } = "";

    /// <summary>Kısa ürün kodu.</summary>
    public string UrunKodu { get; set; } = "";

    /// <summary>Hitap edilen sektör.</summary>
    public string Sektor { get; set; } = "";

    /// <summary>Tek satırlık slogan.</summary>
    public string Slogan { get; set; } = "";

    /// <summary>Marka rengi ("#1d4ed8").</summary>
    public string Renk { get; set; } = "";

    /// <summary>Marka simgesinin adı.</summary>
    public string Ikon { get; set; } = "";

    /// <summary>Sürüm metni.</summary>
    public string Surum { get; set; } = "";

    /// <summary>Giriş penceresindeki tanıtım maddeleri ("simge|metin").</summary>
    public string[] GirisMaddeleri { get; set; } = [];
}

/// <summary>Resmi kaydedilecek bir ekran: dosya adı, hedef ("s:sayfa" ya da "v:varlık") ve parametre
/// (sayfa için anonim nesne, sözlük ya da *Arg kaydı; varlık için kayıt id'si).</summary>
public sealed class EkranSenaryosu
{
    /// <summary>Senaryo.</summary>
    public EkranSenaryosu(string ad, string hedef, object parametre)
    {
        Ad = ad;
        Hedef = hedef;
        Parametre = parametre;
    }

    /// <summary>PNG dosyasının adı (uzantısız).</summary>
    public string Ad { get; }

    /// <summary>"s:&lt;sayfa&gt;" ya da "v:&lt;varlık&gt;".</summary>
    public string Hedef { get; }

    /// <summary>Sayfa parametreleri ya da kayıt id'si.</summary>
    public object Parametre { get; }
}
