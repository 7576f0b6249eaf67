// CY platformunun yerine geçen küçük çalışan kopya: programın başlatıcısı (--test, --ekran, --veri).
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Komut satırına göre öz testleri koşar, ekran resimlerini kaydeder ya da WPF programını açar.</summary>
public static class Baslat
{
    /// <summary>Sektörü kurar ve çıkış kodunu döndürür. Bu yöntem hiçbir WPF türüne dokunmaz:
    /// <c>--test</c> yolu WPF'siz makinede de çalışır.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        var tanim = UygulamaTanimi.Yukle(sektor.GetType().Assembly);
        if (args.Contains("--test")) return TestKosucu.Calistir(tanim, d, Console.Out);
        if (Secenek(args, "--ekran") is { } ekranKlasoru) return EkranKaydi.Calistir(sektor, tanim, d, ekranKlasoru);
        var klasor = Secenek(args, "--veri")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
        return Pencereler.Calistir(sektor, tanim, d, klasor);
    }

    /// <summary>"--ad değer" çiftinin değeri; yoksa null.</summary>
    static string? Secenek(string[] args, string ad)
    {
        int i = Array.IndexOf(args, ad);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
