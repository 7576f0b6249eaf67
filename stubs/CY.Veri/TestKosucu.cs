// CY platformunun yerine geçen küçük çalışan kopya: sektör öz testlerinin koşucusu.
using System.Globalization;

namespace CY.Veri;

/// <summary>Davranis.Test ile kaydedilen testleri her biri taze geçici veritabanında koşar.</summary>
public static class TestKosucu
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Bütün testler; test başına "PASS ad" / "FAIL ad: mesaj", son satır "N passed, N failed"; hepsi geçtiyse 0.</summary>
    public static int Calistir(UygulamaTanimi tanim, Davranis d, TextWriter cikti)
    {
        int gecen = 0, kalan = 0;
        foreach (var (ad, calistir) in d.Testler)
        {
            try
            {
                Kos(tanim, d, calistir);
                cikti.WriteLine("PASS " + ad);
                gecen++;
            }
            catch (Exception e)
            {
                cikti.WriteLine("FAIL " + ad + ": " + e.Message.ReplaceLineEndings(" "));
                kalan++;
            }
        }
        cikti.WriteLine(gecen.ToString(Inv) + " passed, " + kalan.ToString(Inv) + " failed");
        return kalan == 0 ? 0 : 1;
    }

    /// <summary>Bir testi taze geçici veritabanında koşar; başarısızsa hatayı atar.</summary>
    public static void Kos(UygulamaTanimi tanim, Davranis d, Action<Uygulama> calistir)
    {
        var app = Uygulama.Gecici(tanim, d);
        try { calistir(app); }
        finally { app.Kapat(); }
    }
}
