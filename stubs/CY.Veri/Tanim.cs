// CY platformunun yerine geçen küçük çalışan kopya: uygulama tanımı (Tanim.json) türleri ve okuyucusu.
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace CY.Veri;

/// <summary>Seçim listesi ögesi.</summary>
public sealed record Secenek(string Deger, string Etiket, string? Renk);

/// <summary>Sayfa ya da rapor tanımı.</summary>
public sealed class SayfaTanimi
{
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Simge adı.</summary>
    public string? Ikon { get; init; }
    /// <summary>Sayfayı görebilen roller (yönetici her zaman).</summary>
    public string[] Roller { get; init; } = [];
}

/// <summary>Menü grubu; ögeler "pano", "s:sayfa", "v:varlik", "r:rapor".</summary>
public sealed class MenuGrubu
{
    /// <summary>Grup başlığı.</summary>
    public string Baslik { get; init; } = "";
    /// <summary>Menü ögeleri.</summary>
    public string[] Ogeler { get; init; } = [];
}

/// <summary>Kayıt işlemi: bir sayfa açar ya da bir alanı değiştirip kaydeder.</summary>
public sealed class IslemTanimi
{
    /// <summary>Düğme yazısı.</summary>
    public string Etiket { get; init; } = "";
    /// <summary>Açılacak sayfa (v, id parametreleriyle).</summary>
    public string? Sayfa { get; init; }
    /// <summary>Değiştirilecek alan.</summary>
    public string? Alan { get; init; }
    /// <summary>Alana yazılacak değer.</summary>
    public string? Deger { get; init; }
}

/// <summary>Kayıttan basılan belge.</summary>
public sealed class BelgeTanimi
{
    /// <summary>Belge kodu.</summary>
    public string Kod { get; init; } = "";
    /// <summary>Başlık.</summary>
    public string Baslik { get; init; } = "";
}

/// <summary>Alan tanımı (örnek üyeleri; girdi ve doğrulama AlanGirdi.cs'de).</summary>
public sealed partial class Alan
{
    IReadOnlyDictionary<string, string>? renkler;
    bool renklerHazir;

    /// <summary>Alan adı (sütun).</summary>
    public string Ad { get; init; } = "";
    /// <summary>Görünen ad.</summary>
    public string Etiket { get; init; } = "";
    /// <summary>Alan türü: metin, tam, para, tarih, secim, referans, numara, …</summary>
    public string Tur { get; init; } = "metin";
    /// <summary>Zorunlu alan.</summary>
    public bool Zorunlu { get; init; }
    /// <summary>Liste sütunu.</summary>
    public bool Liste { get; init; }
    /// <summary>Referans hedef varlığı.</summary>
    public string? Hedef { get; init; }
    /// <summary>Saklanmayan, Davranis.Sanal ile doldurulan alan.</summary>
    public bool Sanal { get; init; }
    /// <summary>Hesaplanan alan (formda yok).</summary>
    public bool Hesaplanan { get; init; }
    /// <summary>Numara alanının öneki.</summary>
    public string? Onek { get; init; }
    /// <summary>Seçim listesi.</summary>
    public IReadOnlyList<Secenek>? Secenekler { get; init; }

    /// <summary>Seçim değeri → renk adı; renkli seçenek yoksa null.</summary>
    public IReadOnlyDictionary<string, string>? Renkler
    {
        get
        {
            if (!renklerHazir)
            {
                var r = Secenekler?.Where(s => !string.IsNullOrEmpty(s.Renk)).ToDictionary(s => s.Deger, s => s.Renk!);
                renkler = r is { Count: > 0 } ? r : null;
                renklerHazir = true;
            }
            return renkler;
        }
    }
}

/// <summary>Varlık (tablo) tanımı.</summary>
public sealed class VarlikTanimi
{
    Dictionary<string, Alan>? sozluk;

    /// <summary>Varlık adı (tablo).</summary>
    public string Ad { get; init; } = "";
    /// <summary>Tekil görünen ad.</summary>
    public string Etiket { get; init; } = "";
    /// <summary>Çoğul görünen ad.</summary>
    public string Cogul { get; init; } = "";
    /// <summary>Simge adı.</summary>
    public string? Ikon { get; init; }
    /// <summary>Görünüm adını oluşturan alanlar.</summary>
    public string[] Gorunum { get; init; } = [];
    /// <summary>Alanlar.</summary>
    public IReadOnlyList<Alan> Alanlar { get; init; } = [];
    /// <summary>Kalem varlığının adı.</summary>
    public string? Kalem { get; init; }
    /// <summary>Kalem varlığında üst kaydı gösteren alan.</summary>
    public string? Ust { get; init; }
    /// <summary>Okuyabilen roller.</summary>
    public string[] Oku { get; init; } = [];
    /// <summary>Yazabilen roller.</summary>
    public string[] Yaz { get; init; } = [];
    /// <summary>Kayıt işlemleri (sıra IslemKosulu numarasıdır).</summary>
    public IReadOnlyList<IslemTanimi> Islemler { get; init; } = [];
    /// <summary>Belgeler.</summary>
    public IReadOnlyList<BelgeTanimi> Belgeler { get; init; } = [];

    /// <summary>Adıyla alan; yoksa null.</summary>
    public Alan? Alan(string ad)
    {
        sozluk ??= Alanlar.GroupBy(a => a.Ad).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return sozluk.GetValueOrDefault(ad);
    }
}

/// <summary>Sektörün bütün tanımı (Tanim.json).</summary>
public sealed class UygulamaTanimi
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Varlıklar.</summary>
    public IReadOnlyDictionary<string, VarlikTanimi> Varliklar { get; init; } = new Dictionary<string, VarlikTanimi>();
    /// <summary>Özel sayfalar.</summary>
    public IReadOnlyDictionary<string, SayfaTanimi> Sayfalar { get; init; } = new Dictionary<string, SayfaTanimi>();
    /// <summary>Raporlar.</summary>
    public IReadOnlyDictionary<string, SayfaTanimi> Raporlar { get; init; } = new Dictionary<string, SayfaTanimi>();
    /// <summary>Pano paneli başlıkları (sıra → başlık).</summary>
    public IReadOnlyDictionary<int, string> Panolar { get; init; } = new Dictionary<int, string>();
    /// <summary>Menü.</summary>
    public IReadOnlyList<MenuGrubu> Menu { get; init; } = [];
    /// <summary>Rol kodu → ad.</summary>
    public IReadOnlyDictionary<string, string> Roller { get; init; } = new Dictionary<string, string>();
    /// <summary>Adlı seçim listeleri.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Secenek>> Secenekler { get; init; } = new Dictionary<string, IReadOnlyList<Secenek>>();

    /// <summary>Derlemeye gömülü "Tanim.json" kaynağını okur.</summary>
    public static UygulamaTanimi Yukle(Assembly asm)
    {
        using var akis = asm.GetManifestResourceStream("Tanim.json")
            ?? throw new Hata("Tanim.json kaynağı bulunamadı: " + asm.GetName().Name);
        using var okuyucu = new StreamReader(akis);
        return Oku(okuyucu.ReadToEnd());
    }

    /// <summary>Tanım JSON metnini okur (snake_case anahtarlar).</summary>
    public static UygulamaTanimi Oku(string json)
    {
        using var belge = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var kok = belge.RootElement;

        var secenekler = new Dictionary<string, IReadOnlyList<Secenek>>(StringComparer.Ordinal);
        foreach (var p in Nesne(kok, "secenekler")) secenekler[p.Name] = SecenekListesi(p.Value);

        var varliklar = new Dictionary<string, VarlikTanimi>(StringComparer.Ordinal);
        foreach (var p in Nesne(kok, "varliklar"))
        {
            var v = p.Value;
            string etiket = Metin(v, "etiket") ?? p.Name;
            varliklar[p.Name] = new VarlikTanimi
            {
                Ad = p.Name,
                Etiket = etiket,
                Cogul = Metin(v, "cogul") ?? etiket,
                Ikon = Metin(v, "ikon"),
                Gorunum = Dizi(v, "gorunum"),
                Kalem = Metin(v, "kalem"),
                Ust = Metin(v, "ust"),
                Oku = Dizi(v, "oku"),
                Yaz = Dizi(v, "yaz"),
                Alanlar = Elemanlar(v, "alanlar").Select(a => AlanOku(a, secenekler)).ToList(),
                Islemler = Elemanlar(v, "islemler").Select(i => new IslemTanimi
                {
                    Etiket = Metin(i, "etiket") ?? "",
                    Sayfa = Metin(i, "sayfa"),
                    Alan = Metin(i, "alan"),
                    Deger = Metin(i, "deger"),
                }).ToList(),
                Belgeler = Elemanlar(v, "belgeler").Select(b => new BelgeTanimi { Kod = Metin(b, "kod") ?? "", Baslik = Metin(b, "baslik") ?? "" }).ToList(),
            };
        }

        var panolar = new SortedDictionary<int, string>();
        foreach (var p in Nesne(kok, "pano"))
            if (int.TryParse(p.Name, NumberStyles.Integer, Inv, out int sira)) panolar[sira] = p.Value.GetString() ?? "";

        return new UygulamaTanimi
        {
            Varliklar = varliklar,
            Sayfalar = SayfaOku(kok, "sayfalar"),
            Raporlar = SayfaOku(kok, "raporlar"),
            Panolar = new Dictionary<int, string>(panolar),
            Menu = Elemanlar(kok, "menu").Select(m => new MenuGrubu { Baslik = Metin(m, "baslik") ?? "", Ogeler = Dizi(m, "ogeler") }).ToList(),
            Roller = Nesne(kok, "roller").ToDictionary(p => p.Name, p => p.Value.GetString() ?? p.Name, StringComparer.Ordinal),
            Secenekler = secenekler,
        };
    }

    static Alan AlanOku(JsonElement a, Dictionary<string, IReadOnlyList<Secenek>> listeler)
    {
        string ad = Metin(a, "ad") ?? "";
        IReadOnlyList<Secenek>? secenekler = null;
        if (Metin(a, "secenekler") is { } liste)
            secenekler = listeler.GetValueOrDefault(liste) ?? throw new Hata("Tanımsız seçim listesi: " + liste);
        return new Alan
        {
            Ad = ad,
            Etiket = Metin(a, "etiket") ?? ad,
            Tur = Metin(a, "tur") ?? "metin",
            Zorunlu = Evet(a, "zorunlu"),
            Liste = Evet(a, "liste"),
            Hedef = Metin(a, "hedef"),
            Sanal = Evet(a, "sanal"),
            Hesaplanan = Evet(a, "hesaplanan"),
            Onek = Metin(a, "onek"),
            Secenekler = secenekler,
        };
    }

    static List<Secenek> SecenekListesi(JsonElement dizi) => dizi.ValueKind != JsonValueKind.Array ? [] :
        dizi.EnumerateArray().Select(e => new Secenek(Metin(e, "deger") ?? "", Metin(e, "etiket") ?? Metin(e, "deger") ?? "", Metin(e, "renk"))).ToList();

    static Dictionary<string, SayfaTanimi> SayfaOku(JsonElement kok, string ad) =>
        Nesne(kok, ad).ToDictionary(p => p.Name, p => new SayfaTanimi
        {
            Baslik = Metin(p.Value, "baslik") ?? p.Name,
            Ikon = Metin(p.Value, "ikon"),
            Roller = Dizi(p.Value, "roller"),
        }, StringComparer.Ordinal);

    static string? Metin(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var x) && x.ValueKind != JsonValueKind.Null
            ? (x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()) : null;

    static bool Evet(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var x) && x.ValueKind == JsonValueKind.True;

    static string[] Dizi(JsonElement e, string ad) =>
        Elemanlar(e, ad).Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.GetRawText()).ToArray();

    static IEnumerable<JsonElement> Elemanlar(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var x) && x.ValueKind == JsonValueKind.Array ? x.EnumerateArray() : [];

    static IEnumerable<JsonProperty> Nesne(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var x) && x.ValueKind == JsonValueKind.Object ? x.EnumerateObject() : [];
}
