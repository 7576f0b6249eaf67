// CY platformunun yerine geçen küçük çalışan kopya: kabuğun o anki uygulaması, davranışları ve ana penceresi.
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Açık oturum: Gezgin ve takım kodu uygulamaya buradan ulaşır.</summary>
public static class Kabuk
{
    static Uygulama? app;

    /// <summary>Oturum açılmış uygulama.</summary>
    public static Uygulama App => app ?? throw new InvalidOperationException("Açık bir uygulama yok.");

    /// <summary>Ana pencere (açılmadıysa null).</summary>
    internal static AnaPencere? AnaPencere { get; private set; }

    /// <summary>Ana pencere açılırken oturumu kaydeder.</summary>
    internal static void Kur(Uygulama uygulama, AnaPencere pencere)
    {
        app = uygulama;
        AnaPencere = pencere;
    }
}
