// CY platformunun yerine geçen küçük çalışan kopya: saat (şimdiki an ve bugünün tarihi).
namespace CY.Veri;

/// <summary>Uygulamanın okuduğu saat.</summary>
public static class Saat
{
    /// <summary>Şimdiki yerel an.</summary>
    public static DateTime Simdi => DateTime.Now;

    /// <summary>Bugünün tarihi (saat 00:00).</summary>
    public static DateTime Bugun => DateTime.Today;
}
