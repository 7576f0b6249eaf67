// CY platformunun yerine geçen küçük çalışan kopya: sayfa ve rapor bağlamı (parametreler, yenileme).
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace CY.Veri;

/// <summary>Sayfaya verilen parametreler ve yeniden çizme isteği.</summary>
public sealed class SayfaBaglami
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly Action? yenile;

    /// <summary>Parametreler ve yenileme eylemiyle bağlam.</summary>
    public SayfaBaglami(Dictionary<string, string>? parametreler = null, Action? yenile = null)
    {
        Parametreler = parametreler ?? new Dictionary<string, string>(StringComparer.Ordinal);
        this.yenile = yenile;
    }

    /// <summary>Sayfa parametreleri (sayfa değiştirip Yenile çağırabilir).</summary>
    public Dictionary<string, string> Parametreler { get; }

    /// <summary>Metin parametresi ya da varsayılan.</summary>
    public string? Al(string ad, string? varsayilan = null) => Parametreler.TryGetValue(ad, out var d) ? d : varsayilan;

    /// <summary>Tam sayı parametresi ya da varsayılan.</summary>
    public long AlTam(string ad, long varsayilan = 0) => Cevir.TamVeyaNull(Al(ad)) ?? varsayilan;

    /// <summary>Sayfayı yeniden çizer.</summary>
    public void Yenile() => yenile?.Invoke();

    /// <summary>Anonim nesne, sözlük ya da kayıt (record) → parametre sözlüğü; adlar olduğu gibi, değerler değişmez metin.</summary>
    public static Dictionary<string, string> Parametrelerden(object? x)
    {
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        if (x is null) return p;
        if (x is IDictionary sozluk)
        {
            foreach (DictionaryEntry e in sozluk)
                if (e.Value is not null) p[Convert.ToString(e.Key, Inv) ?? ""] = Cevir.Metin(e.Value);
            return p;
        }
        foreach (var o in x.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (o.GetIndexParameters().Length == 0 && o.GetValue(x) is { } d) p[o.Name] = Cevir.Metin(d);
        return p;
    }
}
