// CY platformunun yerine geçen küçük çalışan kopya: veritabanı değerlerinin gevşek dönüşümleri.
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Null güvenli, gevşek değer dönüşümleri.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Okunan tarih biçimleri (önce ISO, sonra Türkçe yazım).</summary>
    static readonly string[] TarihBicimleri =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "d.M.yyyy", "d.M.yyyy HH:mm", "d.M.yyyy HH:mm:ss",
    ];

    /// <summary>null → ""; diğerleri değişmez kültürle metin.</summary>
    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? string.Empty,
    };

    /// <summary>Tam sayıya çevirir; boş ya da geçersizse 0.</summary>
    public static long Tam(object? deger) => TamVeyaNull(deger) ?? 0;

    /// <summary>Tam sayıya çevirir (ondalık kısım atılır); boş ya da geçersizse null.</summary>
    internal static long? TamVeyaNull(object? deger)
    {
        if (deger is long l) return l;
        if (deger is string s && long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out var t)) return t;
        return Ondalik(deger) is { } d && d >= long.MinValue && d <= long.MaxValue ? (long)decimal.Truncate(d) : null;
    }

    /// <summary>null, DBNull ya da yalnız boşluktan oluşan metin mi.</summary>
    public static bool Bos(object? deger) => deger is null or DBNull || (deger is string s && string.IsNullOrWhiteSpace(s));

    /// <summary>null, DBNull ya da boş metin mi.</summary>
    public static bool NullVeyaBos(object? deger) => deger is null or DBNull || (deger is string s && s.Length == 0);

    /// <summary>Tarih ya da tarih-saat metnini okur; okunamazsa null.</summary>
    public static DateTime? Tarih(object? deger) => deger switch
    {
        DateTime t => t,
        string s when DateTime.TryParseExact(s.Trim(), TarihBicimleri, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };

    /// <summary>Sayıya çevirir (değişmez ya da Türkçe virgüllü yazım); olmazsa null.</summary>
    internal static decimal? Ondalik(object? deger)
    {
        switch (deger)
        {
            case null or DBNull: return null;
            case decimal d: return d;
            case bool b: return b ? 1 : 0;
            case string s: return SayiOku(s, out var x) ? x : null;
            case double or float:
                var f = Convert.ToDouble(deger, Inv);
                return double.IsFinite(f) && Math.Abs(f) < 7.9e28 ? (decimal)f : null;
            case IConvertible c when deger.GetType().IsPrimitive: return c.ToDecimal(Inv);
            default: return null;
        }
    }

    /// <summary>"1234.5", "1234,5", "1.234,5", "1,234.5" yazımlarını okur: sonda kalan ayırıcı ondalıktır.
    /// Kullanıcının yazdığı metinde (girdi) ardından üçer haneli gruplar gelen nokta binlik ayırıcıdır: "45.000" → 45000.</summary>
    internal static bool SayiOku(string metin, out decimal sonuc, bool girdi = false)
    {
        var s = metin.Trim().Replace(" ", string.Empty);
        if (girdi && Regex.IsMatch(s, @"^[+-]?\d+(\.\d{3})+(,\d*)?$")) s = s.Replace(".", string.Empty);
        int virgul = s.LastIndexOf(','), nokta = s.LastIndexOf('.');
        if (virgul > nokta) s = s.Replace(".", string.Empty).Replace(',', '.');
        else if (virgul >= 0) s = s.Replace(",", string.Empty);
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, Inv, out sonuc);
    }
}
