using CY.Veri;

namespace PlakaDefter.Tests;

/// <summary>Sektörü programın kurduğu gibi kurar: davranışlar ve gömülü Tanim.json.</summary>
static class Ortam
{
    /// <summary>
    /// Built once and shared by every test, the same way the program sets up the sector.
    /// </summary>
    public static readonly Davranis D = Kur();
    public static readonly UygulamaTanimi Tanim = UygulamaTanimi.Yukle(typeof(PlakaDefterSektoru).Assembly);

    static Davranis Kur()
    {
        var d = new Davranis();
        new PlakaDefterSektoru().Davranislar(d);
        return d;
    }

    /// <summary>Aynı veri klasörünü ayrı bir oturumla açar ve verilen kullanıcıyla girer.</summary>
    public static Uygulama Oturum(Uygulama demo, string eposta)
    {
        var app = Uygulama.Ac(demo.VeriKlasoru, Tanim, D);
        // All demo users share the password "Demo1234".
        Assert.True(app.GirisYap(eposta, "Demo1234"), eposta + " girişi");
        return app;
    }
}

/// <summary>Demo ile dene: taze bir veritabanına örnek veri, bir kez kurulur.</summary>
public sealed class DemoVerisi
{
    /// <summary>
    /// A GUID-named temp folder gives each run its own fresh database, so earlier runs leave
    /// nothing behind.
    /// </summary>
    public Uygulama App { get; } = Uygulama.DemoKur(Path.Combine(Path.GetTempPath(), "plakadefter-demo-" + Guid.NewGuid().ToString("N")),
        Ortam.Tanim, Ortam.D, new PlakaDefterSektoru().DemoFirmaAdi);
}

/// <summary>
/// xUnit creates one DemoVerisi for every class in the "demo" collection and does not run those
/// classes in parallel. Tests therefore add records to shared data and use unique plates.
/// </summary>
[CollectionDefinition("demo")]
public sealed class DemoKoleksiyonu : ICollectionFixture<DemoVerisi> { }
