// CY platformunun yerine geçen küçük çalışan kopya: kayıt değişikliği duyurusu.
namespace CY.Arayuz;

/// <summary>Kayıt değişince açık ekranlara haber verir (id 0 = varlığın tamamı).</summary>
public static class KayitIslemleri
{
    /// <summary>(varlık, id) duyurusu; ana pencere dinler.</summary>
    internal static event Action<string, long>? Degisti;

    /// <summary>Bu varlığı gösteren açık ekranlar yenilenir.</summary>
    public static void Duyur(string varlik, long id) => Degisti?.Invoke(varlik, id);
}
