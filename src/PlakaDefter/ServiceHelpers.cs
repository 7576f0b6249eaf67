using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CY.Veri;

namespace PlakaDefter;

/// <summary>Oto servis iş kuralları: seçenek sözlükleri, küçük yardımcılar ve kod bağlamı (Kodla).</summary>
public static partial class ServiceHelpers
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static UygulamaTanimi? secenekTanimi;

    /// <summary>Tanim.json'daki adlı seçenek listesi (her liste tek yerde durur).</summary>
    static IReadOnlyList<Secenek> SecenekListesi(string ad) =>
        (secenekTanimi ??= UygulamaTanimi.Yukle(typeof(ServiceHelpers).Assembly)).Secenekler[ad];

    /// <summary>Seçenek listesinden değer → etiket sözlüğü (sıra korunur).</summary>
    static IReadOnlyDictionary<string, string> SecenekEtiketleri(string ad)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Secenek s in SecenekListesi(ad)) d[s.Deger] = s.Etiket;
        return d;
    }

    /// <summary>Seçenek listesinden değer → renk sözlüğü; rengi olmayan değer gri.</summary>
    static IReadOnlyDictionary<string, string> SecenekRenkleri(string ad)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Secenek s in SecenekListesi(ad)) d[s.Deger] = string.IsNullOrEmpty(s.Renk) ? "gri" : s.Renk;
        return d;
    }

    /// <summary>Açık iş emri durumları, pano sütun sırasıyla (teslim ve iptal dışındaki durumlar).</summary>
    public static readonly string[] Acik = SecenekListesi("is_emri_durum").Select(s => s.Deger)
        .Where(d => d is not ("teslim_edildi" or "iptal")).ToArray();

    /// <summary>Açık durumlar SQL <c>IN (…)</c> listesi olarak.</summary>
    public static readonly string AcikSql = string.Join(",", Acik.Select(a => "'" + a + "'"));

    public static readonly IReadOnlyDictionary<string, string> Durumlar = SecenekEtiketleri("is_emri_durum");
    public static readonly IReadOnlyDictionary<string, string> DurumRenk = SecenekRenkleri("is_emri_durum");
    public static readonly IReadOnlyDictionary<string, string> IsTuru = SecenekEtiketleri("is_turu");
    public static readonly IReadOnlyDictionary<string, string> KalemTur = SecenekEtiketleri("kalem_tur");
    public static readonly IReadOnlyDictionary<string, string> Birim = SecenekEtiketleri("birim");
    public static readonly IReadOnlyDictionary<string, string> ParcaDurum = SecenekEtiketleri("parca_durumu");
    public static readonly IReadOnlyDictionary<string, string> ParcaDurumRenk = SecenekRenkleri("parca_durumu");
    public static readonly IReadOnlyDictionary<string, string> Sistem = SecenekEtiketleri("sistem");
    public static readonly IReadOnlyDictionary<string, string> Onem = SecenekEtiketleri("onem");
    public static readonly IReadOnlyDictionary<string, string> OnemRenk = SecenekRenkleri("onem");
    public static readonly IReadOnlyDictionary<string, string> Yakit = SecenekEtiketleri("yakit_seviyesi");
    public static readonly IReadOnlyDictionary<string, string> OdemeTuru = SecenekEtiketleri("odeme_turu");

    /// <summary>İş emri durumu açık mı (teslim/iptal değil).</summary>
    public static bool AcikMi(object? durum) => Acik.Contains(Cevir.Metin(durum));

    /// <summary>Sözlükteki etiket; bilinmeyen değer kendisi, boş değer "".</summary>
    public static string Etiket(IReadOnlyDictionary<string, string> harita, object? deger)
    {
        string d = Cevir.Metin(deger);
        return d.Length == 0 ? "" : harita.TryGetValue(d, out string? e) ? e : d;
    }

    /// <summary>Sözlükteki renk adı; bilinmeyen ya da boş değer gri.</summary>
    public static string Renk(IReadOnlyDictionary<string, string> harita, object? deger) =>
        harita.TryGetValue(Cevir.Metin(deger), out string? r) && !string.IsNullOrEmpty(r) ? r : "gri";

    /// <summary>Şimdiki zaman "yyyy-MM-dd HH:mm:ss" (platform saatinden).</summary>
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Tarih ya da tarih-saat değerinin gün kısmı "yyyy-MM-dd"; boşsa "".</summary>
    public static string Gun(object? zaman)
    {
        if (zaman is DateTime dt) return dt.ToString("yyyy-MM-dd", Inv);
        string s = Cevir.Metin(zaman).Trim();
        return s.Length >= 10 ? s[..10] : s;
    }

    /// <summary>Tarih-saate saat ekler; çözülemeyen değerde şimdiden sayar.</summary>
    public static string SaatEkle(string zaman, double saat) =>
        (Cevir.Tarih(zaman) ?? Saat.Simdi).AddSeconds(Math.Round(saat * 3600)).ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>Tarih-saatin "HH:mm" kısmı; boşsa "".</summary>
    public static string SaatDakika(object? zaman) =>
        Cevir.Tarih(zaman) is { } t ? t.ToString("HH:mm", Inv) : "";

    /// <summary>Saat cinsinden süreyi kısa Türkçe metne çevirir ("45 dk", "2 sa 30 dk", "1 gün 3 sa").</summary>
    public static string SureMetin(double saat)
    {
        long dakika = (long)Math.Round(Math.Max(0, saat) * 60, MidpointRounding.AwayFromZero);
        if (dakika < 60) return dakika.ToString(Inv) + " dk";
        if (dakika < 24 * 60)
        {
            long dk = dakika % 60;
            return (dakika / 60).ToString(Inv) + " sa" + (dk > 0 ? " " + dk.ToString(Inv) + " dk" : "");
        }
        long sa = dakika / 60;
        return (sa / 24).ToString(Inv) + " gün" + (sa % 24 > 0 ? " " + (sa % 24).ToString(Inv) + " sa" : "");
    }

    /// <summary>Verilen zamandan bu yana geçen saat; boş, çözülemeyen ya da gelecek zamanda 0.</summary>
    public static double BeklemeSaat(object? zaman) =>
        Cevir.Tarih(zaman) is { } t ? Math.Max(0, (Saat.Simdi - t).TotalHours) : 0;

    /// <summary>Yüzde metni "%45,5"; payda 0 ise "—".</summary>
    public static string YuzdeMetin(decimal pay, decimal payda) =>
        payda == 0 ? "—" : "%" + Tr.SayiKisa(Yuvarla(pay / payda * 100, 1), 1);

    /// <summary>Yarım değerleri sıfırdan uzağa yuvarlar.</summary>
    public static decimal Yuvarla(decimal deger, int basamak = 2) => Math.Round(deger, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Tek satırlık araç başlığı: "plaka · marka model yıl"; araç yoksa "—".</summary>
    public static string AracAdi(Kayit? arac)
    {
        if (arac is null) return "—";
        string ayrinti = string.Join(" ", new[] { arac.Metin("marka"), arac.Metin("model"), arac.Metin("model_yili") }.Where(x => x.Length > 0));
        return string.Join(" · ", new[] { arac.Metin("plaka"), ayrinti }.Where(x => x.Length > 0));
    }

    /// <summary>Makinenin açık, geri döngü olmayan ilk IPv4 adresi; bulunamazsa 127.0.0.1.</summary>
    public static string YerelIp()
    {
        try
        {
            foreach (NetworkInterface ag in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ag.OperationalStatus != OperationalStatus.Up || ag.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation a in ag.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork) return a.Address.ToString();
            }
        }
        catch (NetworkInformationException) { }
        return "127.0.0.1";
    }

    /// <summary>Onay kanıtı olarak saklanan cihaz tanımı (makine, işletim sistemi, kullanıcı).</summary>
    public static string CihazBilgisi(Uygulama app)
    {
        string metin = Environment.MachineName + " · " + RuntimeInformation.OSDescription + " · PlakaDefter";
        string kullanici = app.Kimlik.Ad;
        if (kullanici.Length > 0) metin += " · " + kullanici;
        return metin.Length > 250 ? metin[..250] : metin;
    }

    [ThreadStatic] static int kodDerinlik;

    /// <summary>Kaydı kod bağlamında çalıştırır: kancalar formdan verilemeyen onay/kilit değerlerini kabul eder.</summary>
    public static T Kodla<T>(Func<T> islem)
    {
        kodDerinlik++;
        try { return islem(); }
        finally { kodDerinlik--; }
    }

    /// <summary>Şu an bir Kodla çağrısının içinde miyiz.</summary>
    internal static bool KodModu => kodDerinlik > 0;

    static readonly KaydetSecenek SessizKod = KaydetSecenek.SessizSecenek;

    /// <summary>İş emrini kod bağlamında yeniden kaydeder; toplamlar, ödenen ve kalan yeniden hesaplanır.</summary>
    internal static void IsEmriYenile(Uygulama app, long isEmriId)
    {
        if (isEmriId > 0 && app.Bul("is_emri", isEmriId) is not null)
            Kodla(() => app.Kaydet("is_emri", new Kayit(), isEmriId, null, SessizKod));
    }
}
