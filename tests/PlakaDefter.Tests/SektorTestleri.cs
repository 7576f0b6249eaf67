using CY.Veri;

namespace PlakaDefter.Tests;

/// <summary>Sektörün kaydettiği her öz test (PdTestler), taze bir veritabanında, <c>--test</c> gibi.</summary>
public sealed class SektorTestleri
{
    public static TheoryData<string> Adlar()
    {
        var adlar = new TheoryData<string>();
        // Names are used as theory data so each self-test runs as a separate case. Single below
        // needs the names to be unique.
        foreach (var (ad, _) in Ortam.D.Testler) adlar.Add(ad);
        return adlar;
    }

    [Theory, MemberData(nameof(Adlar))]
    public void Oz_test_gecer(string ad) => TestKosucu.Kos(Ortam.Tanim, Ortam.D, Ortam.D.Testler.Single(t => t.Ad == ad).Calistir);
}
