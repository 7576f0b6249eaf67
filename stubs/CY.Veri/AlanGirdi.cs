// CY platformunun yerine geçen küçük çalışan kopya: alan girdisinin okunması ve doğrulanması.
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Alan tanımının girdi okuma ve doğrulama yardımcıları.</summary>
public sealed partial class Alan
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    [GeneratedRegex(@"^(\d{1,2})([A-Z]{1,3})(\d{2,5})$")]
    private static partial Regex PlakaParcalari();

    [GeneratedRegex(@"^(\d{2}) ([A-Z]{1,3}) (\d{2,5})$")]
    private static partial Regex PlakaBicimi();

    /// <summary>Kullanıcı girdisini alanın türüne göre okur (plaka → "16 ABC 123"); boş girdi null, okunamayan girdi kırpılmış metin.</summary>
    public static object? GirdidenAl(Alan? alan, string girdi)
    {
        if (string.IsNullOrWhiteSpace(girdi)) return null;
        var t = girdi.Trim();
        switch (alan?.Tur)
        {
            case "plaka": return PlakaYap(t);
            case "telefon": return t.Any(char.IsAsciiDigit) ? new string(t.Where(char.IsAsciiDigit).ToArray()) : t;
            case "tam" or "referans": return Cevir.SayiOku(t, out var n, true) && n == decimal.Truncate(n) && Math.Abs(n) <= long.MaxValue ? (long)n : t;
            case "ondalik" or "para": return Cevir.SayiOku(t, out var d, true) ? d : t;
            case "evet_hayir": return Tr.TrKucuk(t) switch { "1" or "evet" or "e" or "true" => 1L, "0" or "hayır" or "h" or "false" => 0L, _ => t };
            case "tarih": return Cevir.Tarih(t) is { } g ? g.ToString("yyyy-MM-dd", Inv) : t;
            case "tarih_saat": return Cevir.Tarih(t) is { } z ? z.ToString("yyyy-MM-dd HH:mm:ss", Inv) : t;
            case "secim": return SecenekDegeri(alan, t);
            case "coklu_secim": return string.Join(",", t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => SecenekDegeri(alan, x)));
            default: return t;
        }
    }

    /// <summary>Değeri alanın türüne göre denetler: geçerliyse (boşsa da) null, değilse etiketi anan Türkçe ileti.</summary>
    public static string? Dogrula(Alan? alan, object? deger)
    {
        if (alan == null || Cevir.Bos(deger)) return null;
        var s = Cevir.Metin(deger).Trim();
        var gecerli = alan.Tur switch
        {
            "plaka" => PlakaBicimi().Match(s) is { Success: true } m && int.Parse(m.Groups[1].Value, Inv) is >= 1 and <= 81,
            "tam" => deger is long or int or short or byte || (Cevir.SayiOku(s, out var n) && n == decimal.Truncate(n)),
            "ondalik" or "para" => Cevir.Ondalik(deger) != null,
            "tarih" or "tarih_saat" => Cevir.Tarih(deger) != null,
            "secim" => alan.Secenekler == null || alan.Secenekler.Any(x => x.Deger == s),
            "coklu_secim" => alan.Secenekler == null || s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).All(p => alan.Secenekler.Any(x => x.Deger == p)),
            _ => true,
        };
        if (gecerli) return null;
        return alan.Etiket + ": " + alan.Tur switch
        {
            "plaka" => "geçerli bir plaka yazın (örnek: 16 ABC 123).",
            "tam" => "tam sayı olmalı.",
            "ondalik" or "para" => "sayı olmalı.",
            "tarih" => "geçerli bir tarih yazın (gg.aa.yyyy).",
            "tarih_saat" => "geçerli bir tarih ve saat yazın (gg.aa.yyyy ss:dd).",
            _ => "listedeki seçeneklerden biri olmalı.",
        };
    }

    /// <summary>Plakayı "16 ABC 123" biçimine getirir; parçalanamıyorsa büyük harfli, tek boşluklu metin.</summary>
    static string PlakaYap(string girdi)
    {
        var buyuk = Tr.Asciiye(girdi.Replace('i', 'İ').Replace('ı', 'I')).ToUpperInvariant();
        var bitisik = new string(buyuk.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        var m = PlakaParcalari().Match(bitisik);
        return m.Success
            ? m.Groups[1].Value.PadLeft(2, '0') + " " + m.Groups[2].Value + " " + m.Groups[3].Value
            : string.Join(' ', buyuk.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Seçenek değerini ya da etiketini değere çevirir; bulunamazsa olduğu gibi.</summary>
    static string SecenekDegeri(Alan? alan, string girdi)
        => alan?.Secenekler?.FirstOrDefault(x => x.Deger == girdi || string.Equals(x.Etiket, girdi, StringComparison.CurrentCultureIgnoreCase))?.Deger ?? girdi;
}
