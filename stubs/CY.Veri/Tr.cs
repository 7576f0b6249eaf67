// CY platformunun yerine geçen küçük çalışan kopya: Türkçe biçim ve tarih yardımcıları.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Türkçe sayı, para, tarih ve metin biçimleri. Tarihler metindir: 'yyyy-MM-dd', 'yyyy-MM-dd HH:mm:ss'.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Türkçe sayı yazımı (binlik nokta, ondalık virgül); ICU'dan bağımsız.</summary>
    static readonly NumberFormatInfo Sayilar = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };

    static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    /// <summary>Bugün, 'yyyy-MM-dd'.</summary>
    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    /// <summary>Bu ayın ilk günü, 'yyyy-MM-01'.</summary>
    public static string AyBasi() => Saat.Bugun.ToString("yyyy-MM", Inv) + "-01";

    /// <summary>Ayın Türkçe adı (1-12); aralık dışında boş.</summary>
    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : string.Empty;

    /// <summary>Taşmayan alt metin.</summary>
    public static string AltMetin(string metin, int baslangic, int uzunluk)
    {
        metin ??= string.Empty;
        var bas = Math.Clamp(baslangic, 0, metin.Length);
        return metin.Substring(bas, Math.Clamp(uzunluk, 0, metin.Length - bas));
    }

    /// <summary>İkinci tarihten birinciyi çıkarınca kalan tam gün; biri okunamazsa 0.</summary>
    public static int GunFarki(object? bas, object? bit)
        => Cevir.Tarih(bas) is { } a && Cevir.Tarih(bit) is { } b ? (int)(b.Date - a.Date).TotalDays : 0;

    /// <summary>Metnin karakter (harf) sayısı.</summary>
    public static int KarakterSayisi(string metin) => string.IsNullOrEmpty(metin) ? 0 : new StringInfo(metin).LengthInTextElements;

    /// <summary>Küçük harf, ASCII, ayırıcıyla birleşik kısa ad ("Uludağ" → "uludag").</summary>
    public static string KisaAdYap(string metin, string ayirici)
    {
        var sb = new StringBuilder();
        var bekleyen = false;
        foreach (var c in Asciiye(TrKucuk(metin ?? string.Empty)))
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                if (bekleyen && sb.Length > 0) sb.Append(ayirici);
                sb.Append(c);
                bekleyen = false;
            }
            else bekleyen = true;
        }
        return sb.ToString();
    }

    /// <summary>Uzun metni üç noktayla kısaltır.</summary>
    public static string Kisalt(string metin, int uzunluk)
    {
        metin = (metin ?? string.Empty).Trim();
        return metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";
    }

    /// <summary>Para: "1.234,50 ₺"; simge boşsa yalnız sayı.</summary>
    public static string ParaBicim(object? deger, string simge = "₺")
    {
        var s = (Cevir.Ondalik(deger) ?? 0m).ToString("N2", Sayilar);
        return simge.Length > 0 ? s + " " + simge : s;
    }

    /// <summary>Binlik gruplu sayı, sabit ondalık basamak.</summary>
    public static string SayiBicim(object? deger, int basamak = 0)
        => (Cevir.Ondalik(deger) ?? 0m).ToString("N" + basamak.ToString(Inv), Sayilar);

    /// <summary>En çok <paramref name="basamak"/> ondalıklı, sondaki sıfırları atılmış sayı.</summary>
    public static string SayiKisa(object? deger, int basamak = 2)
    {
        var d = Math.Round(Cevir.Ondalik(deger) ?? 0m, Math.Clamp(basamak, 0, 28), MidpointRounding.AwayFromZero);
        return d.ToString("#,##0." + new string('#', Math.Max(0, basamak)), Sayilar);
    }

    /// <summary>Tarih gösterimi dd.MM.yyyy; boşsa "".</summary>
    public static string TarihBicim(object? tarih)
        => Cevir.Tarih(tarih) is { } t ? t.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(tarih);

    /// <summary>Tarih-saat gösterimi dd.MM.yyyy HH:mm; yalnız tarihse dd.MM.yyyy.</summary>
    public static string TarihSaatBicim(object? zaman)
    {
        if (Cevir.Tarih(zaman) is not { } t) return Cevir.Metin(zaman);
        return zaman is string s && s.Trim().Length <= 10 ? t.ToString("dd.MM.yyyy", Inv) : t.ToString("dd.MM.yyyy HH:mm", Inv);
    }

    /// <summary>Tarihe gün ("day") ya da ay ("month") ekler → 'yyyy-MM-dd'; okunamayan tarih bugündür.</summary>
    public static string TarihEkle(object? tarih, int miktar, string birim)
    {
        var t = (Cevir.Tarih(tarih) ?? Saat.Bugun).Date;
        t = birim switch
        {
            "day" => t.AddDays(miktar),
            "month" => t.AddMonths(miktar),
            _ => throw new ArgumentException("Bilinmeyen tarih birimi: " + birim, nameof(birim)),
        };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Telefon gösterimi "0532 111 22 33"; tanınmayan yazım olduğu gibi kalır.</summary>
    public static string TelefonBicim(string? telefon)
    {
        var r = new string((telefon ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = "0" + r[2..];
        if (r.Length == 10 && r[0] != '0') r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : (telefon ?? string.Empty).Trim();
    }

    /// <summary>Türkçe küçük harf (I → ı, İ → i).</summary>
    public static string TrKucuk(string metin)
        => (metin ?? string.Empty).Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    /// <summary>Türkçe harfleri ASCII karşılığına çevirir.</summary>
    internal static string Asciiye(string metin)
    {
        var sb = new StringBuilder(metin.Length);
        foreach (var c in metin)
            sb.Append(c switch
            {
                'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u',
                'Ç' => 'C', 'Ğ' => 'G', 'İ' => 'I', 'Ö' => 'O', 'Ş' => 'S', 'Ü' => 'U', 'Â' => 'A', 'Î' => 'I', 'Û' => 'U',
                _ => c,
            });
        return sb.ToString();
    }

    static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly string[] Kuvvetler = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon", "kentilyon"];

    /// <summary>Tutarı çek yazımıyla yazar: 4320,50 → "dörtbinüçyüzyirmi TL elli kuruş" (önüne "yalnız" çağıran koyar).</summary>
    public static string Yaziyla(decimal tutar)
    {
        var eksi = tutar < 0;
        var t = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (ulong)decimal.Truncate(t);
        var kurus = (int)((t - decimal.Truncate(t)) * 100);
        var s = (lira == 0 ? "sıfır" : Sayiyla(lira)) + " TL";
        if (kurus > 0) s += " " + Sayiyla((ulong)kurus) + " kuruş";
        return eksi ? "eksi " + s : s;
    }

    /// <summary>Pozitif tam sayıyı bitişik Türkçe sözcüklerle yazar ("bin", "birmilyon").</summary>
    static string Sayiyla(ulong sayi)
    {
        var sonuc = string.Empty;
        for (var k = 0; sayi > 0; k++, sayi /= 1000)
        {
            var uc = (int)(sayi % 1000);
            if (uc == 0) continue;
            var y = uc / 100;
            var parca = (y == 0 ? string.Empty : (y == 1 ? string.Empty : Birler[y]) + "yüz") + Onlar[uc / 10 % 10] + Birler[uc % 10];
            if (k == 1 && uc == 1) parca = string.Empty;
            sonuc = parca + Kuvvetler[k] + sonuc;
        }
        return sonuc;
    }
}
