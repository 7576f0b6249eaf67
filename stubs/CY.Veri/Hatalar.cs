// CY platformunun yerine geçen küçük çalışan kopya: hata türleri ve kaydetme seçeneği.
namespace CY.Veri;

/// <summary>Kullanıcıya gösterilecek iş kuralı hatası.</summary>
public class Hata : Exception
{
    /// <summary>Mesajlı hata.</summary>
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan doğrulama hatası: alan adı → mesaj; Message bütün mesajları taşır.</summary>
public class DogrulamaHatasi : Hata
{
    /// <summary>Alan mesajlarından hata kurar.</summary>
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : base(string.Join("\n", hatalar.Values))
    {
        Hatalar = hatalar;
    }

    /// <summary>Alan adı → hata mesajı.</summary>
    public IReadOnlyDictionary<string, string> Hatalar { get; }
}

/// <summary>Kaydetme seçeneği; yalnız sessiz kayıt (açık ekranlara duyurulmaz).</summary>
public sealed class KaydetSecenek
{
    KaydetSecenek() { }

    /// <summary>Değişikliği KayitDegisti ile duyurmadan kaydeder.</summary>
    public static KaydetSecenek SessizSecenek { get; } = new();
}
