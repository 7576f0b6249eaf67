// CY platformunun yerine geçen küçük çalışan kopya: ekranlar arası gezinme.
using System.Collections;
using System.Globalization;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kayıt, sayfa ve rapor açar; yeni kayıt ve düzenleme formunu gösterir; belge yazdırır.</summary>
public static class Gezgin
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static AnaPencere Pencere => Kabuk.AnaPencere ?? throw new InvalidOperationException("Ana pencere açık değil.");

    /// <summary>Kaydın ayrıntı ekranını açar.</summary>
    public static void Ac(string varlik, long id) => Pencere.Detay(varlik, id);

    /// <summary>Kaydı düzenleme formunda açar; kaydedilirse ayrıntısını gösterir.</summary>
    public static void Duzenle(string varlik, long id)
    {
        if (KayitFormu.Goster(Kabuk.App, varlik, id, null) is { } kaydedilen) Pencere.Detay(varlik, kaydedilen);
    }

    /// <summary>Yeni kayıt formu; varsayılanlar anonim nesne (camelCase adlar snake_case alanlara: isEmriId → is_emri_id)
    /// ya da sözlüktür. Kaydedilirse yeni id, vazgeçilirse null.</summary>
    public static long? YeniKayit(string varlik, object? varsayilanlar = null)
        => KayitFormu.Goster(Kabuk.App, varlik, null, Varsayilanlar(varsayilanlar));

    /// <summary>Sayfayı açar; parametre anonim nesne, sözlük ya da *Arg kaydıdır.</summary>
    public static void Sayfa(string sayfa, object? parametre = null) => Pencere.Sayfa(sayfa, SayfaBaglami.Parametrelerden(parametre));

    /// <summary>Raporu açar.</summary>
    public static void Rapor(string rapor) => Pencere.Rapor(rapor);

    /// <summary>Belgeyi veri klasörüne yazar ve sistemin varsayılan programıyla açar.</summary>
    public static void Yazdir(string varlik, long id, string belge)
    {
        var app = Kabuk.App;
        var yol = BelgeServisi.Yaz(app, belge, varlik, id);
        if (yol == null) app.Bildir("hata", "Belge hazırlanamadı: kayıt bulunamadı ya da bu kayıt için bu belge verilemez.");
        else Ileti.KabuklaAc(yol);
    }

    /// <summary>Açık ekranı yeniden çizer.</summary>
    public static void Yenile() => Pencere.Yenile();

    /// <summary>Varsayılan değerleri kayda çevirir: sözlük anahtarları olduğu gibi, nesne özellikleri snake_case.</summary>
    internal static Kayit Varsayilanlar(object? x)
    {
        var k = new Kayit();
        if (x == null) return k;
        if (x is IDictionary sozluk)
        {
            foreach (DictionaryEntry e in sozluk) k[Convert.ToString(e.Key, Inv) ?? ""] = e.Value;
            return k;
        }
        foreach (var p in x.GetType().GetProperties())
            if (p.GetIndexParameters().Length == 0) k[YilanAdi(p.Name)] = p.GetValue(x);
        return k;
    }

    /// <summary>"isEmriId" → "is_emri_id".</summary>
    static string YilanAdi(string ad)
    {
        var s = new StringBuilder();
        foreach (char c in ad)
        {
            if (char.IsUpper(c) && s.Length > 0) s.Append('_');
            s.Append(char.ToLowerInvariant(c));
        }
        return s.ToString();
    }
}
