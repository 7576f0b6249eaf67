// CY platformunun yerine geçen küçük çalışan kopya: kayıt satırı ve değer dönüşümleri.
using System.Collections;
using System.Globalization;

namespace CY.Veri;

/// <summary>Bir kayıt ya da sorgu satırı: alan adı → ham değer (string, long, decimal, null).</summary>
public class Kayit : Dictionary<string, object?>
{
    /// <summary>Boş kayıt.</summary>
    public Kayit() : base(StringComparer.Ordinal) { }

    /// <summary>`id` alanı; yoksa 0.</summary>
    public long Id => Tam("id");

    object? Deger(string alan) => TryGetValue(alan, out var d) ? d : null;

    /// <summary>Metin değeri; boş ya da yoksa "".</summary>
    public string Metin(string alan) => Cevir.Metin(Deger(alan));

    /// <summary>Metin değeri; boşsa null.</summary>
    public string? MetinVeyaNull(string alan)
    {
        string m = Metin(alan);
        return m.Length == 0 ? null : m;
    }

    /// <summary>Tam sayı; boşsa 0.</summary>
    public long Tam(string alan) => TamVeyaNull(alan) ?? 0;

    /// <summary>Tam sayı; boşsa null.</summary>
    public long? TamVeyaNull(string alan) => Cevir.TamVeyaNull(Deger(alan));

    /// <summary>Ondalık sayı; boşsa 0.</summary>
    public decimal Ondalik(string alan) => Cevir.Ondalik(Deger(alan)) ?? 0m;

    /// <summary>1/true ise true.</summary>
    public bool Bool(string alan) => Donustur.Bool(Deger(alan));

    /// <summary>Değer null ya da boş metinse true.</summary>
    public bool Bos(string alan) => Cevir.Bos(Deger(alan));

    /// <summary>Anahtar kayıtta varsa true.</summary>
    public bool Var(string alan) => ContainsKey(alan);

    /// <summary>Sığ kopya.</summary>
    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, d) in this) k[a] = d;
        return k;
    }

    /// <summary>Diğer kaydın bütün anahtarlarını bu kayda yazar.</summary>
    public void Birlestir(Kayit diger)
    {
        foreach (var (a, d) in diger) this[a] = d;
    }
}

/// <summary>Gevşek değer dönüşümleri (motorun iç yardımcısı).</summary>
internal static class Donustur
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static bool Bool(object? d) => d switch
    {
        bool b => b,
        string s => s.Trim() is "1" or "true" or "True" or "evet",
        _ => Cevir.TamVeyaNull(d) is long n && n != 0,
    };

    /// <summary>Dizi ya da koleksiyon (metin dışı) ise ögeleri.</summary>
    public static List<object?>? Liste(object? d) => d is IEnumerable e and not string ? e.Cast<object?>().ToList() : null;

    /// <summary>Alan türüne göre SQLite sütun türü.</summary>
    public static string SqlTuru(string tur) => tur switch
    {
        "tam" or "referans" or "evet_hayir" => "INTEGER",
        "ondalik" or "para" => "REAL",
        _ => "TEXT",
    };

    /// <summary>Parametre olarak bağlanacak değer (boş metin → NULL).</summary>
    public static object DbDegeri(object? d, string? tur = null)
    {
        switch (d)
        {
            case null or DBNull: return DBNull.Value;
            case string s: return s.Length == 0 ? DBNull.Value : s;
            case bool b: return b ? 1L : 0L;
            case int i: return (long)i;
            case decimal m: return (double)m;
            case float f: return (double)f;
            case DateTime t: return tur == "tarih" ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
            case Enum e: return e.ToString();
            case long or double or byte[]: return d;
            case IConvertible c: return c.ToType(typeof(long), Inv);
            default: return Cevir.Metin(d);
        }
    }

    /// <summary>Veritabanından okunan değeri alan türüne çevirir; tür bilinmiyorsa REAL → decimal.</summary>
    public static object? DbdenOku(object? d, string? tur) => d switch
    {
        null or DBNull => null,
        _ when tur is "ondalik" or "para" => Cevir.Ondalik(d),
        _ when tur is "tam" or "referans" or "evet_hayir" => Cevir.TamVeyaNull(d),
        _ when tur is not null => Cevir.Metin(d),
        double => Cevir.Ondalik(d),
        _ => d,
    };
}
