// CY platformunun yerine geçen küçük çalışan kopya: sektör davranışlarının kayıt defteri.
using CY.Belge;

namespace CY.Veri;

/// <summary>Sektörün kancaları, ekranları, belgeleri ve testleri; motor ve kabuk buradan okur.</summary>
public sealed class Davranis
{
    readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesapla)>> sanallar = new();
    readonly Dictionary<string, Func<Kayit, string?>> satirRenkleri = new();
    readonly Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> kaydetOnce = new(), kaydetSonra = new();
    readonly Dictionary<string, List<Action<Kayit, Uygulama>>> silOnce = new(), silSonra = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, object?>> detaylar = new();
    readonly Dictionary<(string, int), Func<Kayit, Uygulama, bool>> islemKosullari = new();
    readonly Dictionary<string, Func<Uygulama, Kosul?>> listeKosullari = new();
    readonly Dictionary<string, List<(string Alan, Func<Uygulama, object?> Deger)>> varsayilanlar = new();
    readonly SortedDictionary<int, Func<Uygulama, object?>> panolar = new();
    readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> raporlar = new(), sayfalar = new();
    readonly Dictionary<string, Func<Kayit, Uygulama, bool>> belgeKosullari = new();
    readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> belgeYazicilari = new();
    readonly List<(string Ad, Action<Uygulama> Calistir)> testler = new();

    static void Ekle<T>(Dictionary<string, List<T>> s, string anahtar, T deger)
    {
        if (!s.TryGetValue(anahtar, out var l)) s[anahtar] = l = new List<T>();
        l.Add(deger);
    }

    static IReadOnlyList<T> Liste<T>(Dictionary<string, List<T>> s, string anahtar) => s.TryGetValue(anahtar, out var l) ? l : [];

    /// <summary>Saklanmayan alan; Bul/Listele doldurur.</summary>
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesapla) => Ekle(sanallar, varlik, (alan, hesapla));

    /// <summary>Liste satırının rengi (renk adı ya da null).</summary>
    public void SatirRengi(string varlik, Func<Kayit, string?> renk) => satirRenkleri[varlik] = renk;

    /// <summary>Kaydetmeden önce (yeni, eski, app, kalemler); kayıt ve kalemleri değiştirebilir, Hata atabilir.</summary>
    public void KaydetOnce(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> islem) => Ekle(kaydetOnce, varlik, islem);

    /// <summary>Kaydettikten sonra (yeni id'li, eski, app, kalemler).</summary>
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> islem) => Ekle(kaydetSonra, varlik, islem);

    /// <summary>Silmeden önce; Hata atarak engelleyebilir.</summary>
    public void SilOnce(string varlik, Action<Kayit, Uygulama> islem) => Ekle(silOnce, varlik, islem);

    /// <summary>Sildikten sonra.</summary>
    public void SilSonra(string varlik, Action<Kayit, Uygulama> islem) => Ekle(silSonra, varlik, islem);

    /// <summary>Kayıt ayrıntısına ek panel (UIElement ya da null).</summary>
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> ciz) => detaylar[varlik] = ciz;

    /// <summary>Kayıt işlemi numarası için etkinlik koşulu.</summary>
    public void IslemKosulu(string varlik, int islem, Func<Kayit, Uygulama, bool> kosul) => islemKosullari[(varlik, islem)] = kosul;

    /// <summary>Varlık listesine kabuğun eklediği koşul (null = kısıt yok).</summary>
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> kosul) => listeKosullari[varlik] = kosul;

    /// <summary>Yeni kaydın alanı için varsayılan değer.</summary>
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> deger) => Ekle(varsayilanlar, varlik, (alan, deger));

    /// <summary>Pano paneli (sıra numarasıyla).</summary>
    public void PanoOzel(int sira, Func<Uygulama, object?> ciz) => panolar[sira] = ciz;

    /// <summary>Rapor ekranı.</summary>
    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object?> ciz) => raporlar[kod] = ciz;

    /// <summary>Belgenin basılabilme koşulu.</summary>
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> kosul) => belgeKosullari[belge] = kosul;

    /// <summary>Belge yazıcısı.</summary>
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> yaz) => belgeYazicilari[belge] = yaz;

    /// <summary>Özel sayfa.</summary>
    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object?> ciz) => sayfalar[kod] = ciz;

    /// <summary>Demo verisi kurucusu.</summary>
    public void Demo(Action<Uygulama> olustur) => DemoIslemi = olustur;

    /// <summary>Öz test (her biri taze veritabanında koşar).</summary>
    public void Test(string ad, Action<Uygulama> test) => testler.Add((ad, test));

    /// <summary>Kayıtlı testler, kayıt sırasıyla.</summary>
    public IReadOnlyList<(string Ad, Action<Uygulama> Calistir)> Testler => testler;

    /// <summary>Demo kurucusu (yoksa null).</summary>
    public Action<Uygulama>? DemoIslemi { get; private set; }

    /// <summary>Özel sayfalar.</summary>
    public IReadOnlyDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar => sayfalar;

    /// <summary>Raporlar.</summary>
    public IReadOnlyDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar => raporlar;

    /// <summary>Pano panelleri (anahtar sırasıyla).</summary>
    public IReadOnlyDictionary<int, Func<Uygulama, object?>> Panolar => panolar;

    /// <summary>Kayıt ayrıntı panelleri.</summary>
    public IReadOnlyDictionary<string, Func<Kayit, Uygulama, object?>> DetayEkleri => detaylar;

    /// <summary>Belge yazıcıları.</summary>
    public IReadOnlyDictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari => belgeYazicilari;

    /// <summary>Satır rengi; kayıtlı değilse null.</summary>
    public string? SatirRengiBul(string varlik, Kayit k) => satirRenkleri.TryGetValue(varlik, out var f) ? f(k) : null;

    /// <summary>Kayıt işlemi etkin mi; koşul yoksa true.</summary>
    public bool IslemIzinli(string varlik, int islem, Kayit k, Uygulama app) =>
        !islemKosullari.TryGetValue((varlik, islem), out var f) || f(k, app);

    /// <summary>Belge basılabilir mi; koşul yoksa true.</summary>
    public bool BelgeIzinli(string belge, Kayit k, Uygulama app) => !belgeKosullari.TryGetValue(belge, out var f) || f(k, app);

    /// <summary>Varlık listesinin ek koşulu; yoksa null.</summary>
    public Kosul? ListeKosuluBul(string varlik, Uygulama app) => listeKosullari.TryGetValue(varlik, out var f) ? f(app) : null;

    internal IReadOnlyList<(string Alan, Func<Kayit, Uygulama, object?> Hesapla)> Sanallar(string varlik) => Liste(sanallar, varlik);
    internal IReadOnlyList<(string Alan, Func<Uygulama, object?> Deger)> Varsayilanlar(string varlik) => Liste(varsayilanlar, varlik);
    internal IReadOnlyList<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>> KaydetOnceler(string varlik) => Liste(kaydetOnce, varlik);
    internal IReadOnlyList<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>> KaydetSonralar(string varlik) => Liste(kaydetSonra, varlik);
    internal IReadOnlyList<Action<Kayit, Uygulama>> SilOnceler(string varlik) => Liste(silOnce, varlik);
    internal IReadOnlyList<Action<Kayit, Uygulama>> SilSonralar(string varlik) => Liste(silSonra, varlik);
}
