// CY platformunun yerine geçen küçük çalışan kopya: uygulama nesnesi (açılış, kullanıcılar, ayarlar, dosyalar).
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Açık veri klasörü, veritabanı, tanım, davranışlar ve oturum.</summary>
public sealed partial class Uygulama
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const int ParolaTuru = 100000;
    readonly SqliteConnection baglanti;
    readonly bool gecici;

    Uygulama(string veriKlasoru, UygulamaTanimi tanim, Davranis davranis, bool gecici)
    {
        Directory.CreateDirectory(veriKlasoru);
        VeriKlasoru = veriKlasoru;
        Tanim = tanim;
        Davranis = davranis;
        this.gecici = gecici;
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(veriKlasoru, "veri.db"),
            Pooling = false,
        }.ToString());
        baglanti.Open();
        Motor = new VeriMotoru();
        Db = new Veritabani(baglanti, Motor);
        Db.Islem(() => Db.SemaKur(tanim));
        Kimlik = new Kimlik(0, "", "", tanim);
    }

    /// <summary>Klasördeki veri.db'yi açar (yoksa kurar); tablo ve sütunları tanımdan tamamlar.</summary>
    public static Uygulama Ac(string veriKlasoru, UygulamaTanimi tanim, Davranis davranis) => new(veriKlasoru, tanim, davranis, false);

    /// <summary>Geçici klasörde taze veritabanı; bir yönetici kullanıcıyla oturum açık.</summary>
    public static Uygulama Gecici(UygulamaTanimi tanim, Davranis davranis)
    {
        var app = new Uygulama(Path.Combine(Path.GetTempPath(), "cy-gecici-" + Guid.NewGuid().ToString("N")), tanim, davranis, true);
        app.OturumAc(app.KullaniciOlustur("Yönetici", "yonetici@gecici.local", Guid.NewGuid().ToString("N"), "yonetici"));
        return app;
    }

    /// <summary>Taze demo veritabanı: Yönetici kullanıcısı, firma adı ve sektörün demo verisi.</summary>
    public static Uygulama DemoKur(string veriKlasoru, UygulamaTanimi tanim, Davranis davranis, string firmaAdi)
    {
        VeritabaniniSil(veriKlasoru);
        var app = Ac(veriKlasoru, tanim, davranis);
        app.KullaniciOlustur("Yönetici", "yonetici@demo.local", "Demo1234", "yonetici");
        app.GirisYap("yonetici@demo.local", "Demo1234");
        app.AyarYaz("firma_adi", firmaAdi);
        if (davranis.DemoIslemi is { } demo) app.Db.Islem(() => demo(app));
        return app;
    }

    /// <summary>veri.db'yi siler; dosya başka bir bağlantıda açık olduğu için silinemiyorsa bütün tablolarını düşürür.</summary>
    static void VeritabaniniSil(string veriKlasoru)
    {
        Directory.CreateDirectory(veriKlasoru);
        string yol = Path.Combine(veriKlasoru, "veri.db");
        try
        {
            foreach (var ek in new[] { "", "-journal", "-wal", "-shm" }) File.Delete(yol + ek);
            return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        using var b = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        b.Open();
        var tablolar = new List<string>();
        using (var k = b.CreateCommand())
        {
            k.CommandText = "SELECT `name` FROM `sqlite_master` WHERE `type` = 'table' AND `name` NOT LIKE 'sqlite_%'";
            using var r = k.ExecuteReader();
            while (r.Read()) tablolar.Add(r.GetString(0));
        }
        foreach (var t in tablolar)
        {
            using var k = b.CreateCommand();
            k.CommandText = "DROP TABLE IF EXISTS `" + t.Replace("`", "``") + "`";
            k.ExecuteNonQuery();
        }
    }

    /// <summary>Ham SQL erişimi.</summary>
    public Veritabani Db { get; }

    /// <summary>Kayıt motoru (önbellek).</summary>
    public VeriMotoru Motor { get; }

    /// <summary>Oturumdaki kullanıcı.</summary>
    public Kimlik Kimlik { get; private set; }

    /// <summary>Sektör tanımı.</summary>
    public UygulamaTanimi Tanim { get; }

    /// <summary>Sektör davranışları.</summary>
    public Davranis Davranis { get; }

    /// <summary>Veri klasörü (veri.db, dosyalar/, belgeler/).</summary>
    public string VeriKlasoru { get; }

    /// <summary>Bildir ile gönderilen ileti (tür, mesaj).</summary>
    public event Action<string, string>? Bildirildi;

    /// <summary>Kaydet (sessiz değilse) ve Sil sonrası (varlık, id).</summary>
    public event Action<string, long>? KayitDegisti;

    /// <summary>Hiç kullanıcı var mı (ilk açılışta kurulum penceresi).</summary>
    public bool KullaniciVar => Db.DegerTam("SELECT COUNT(*) FROM `kullanici`") > 0;

    /// <summary>Kullanıcı ekler (PBKDF2 parola özeti), id'sini döndürür.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol)
    {
        string e = eposta.Trim().ToLowerInvariant();
        if (Db.DegerTam("SELECT COUNT(*) FROM `kullanici` WHERE `eposta` = ?", e) > 0)
            throw new Hata("Bu e-posta ile kayıtlı bir kullanıcı zaten var: " + e);
        var satir = new Kayit { ["ad_soyad"] = adSoyad, ["eposta"] = e, ["parola_hash"] = ParolaOzeti(parola), ["rol"] = rol, ["aktif"] = 1L };
        if (Kimlik.KullaniciId > 0) satir["olusturan_id"] = Kimlik.KullaniciId;
        return Db.Ekle("kullanici", satir, null);
    }

    /// <summary>E-posta ve parolayı doğrular, oturumu açar; yanlışsa false.</summary>
    public bool GirisYap(string eposta, string parola)
    {
        var k = Db.Satirlar("SELECT * FROM `kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim().ToLowerInvariant()).FirstOrDefault();
        if (k is null || !ParolaDogru(parola, k.Metin("parola_hash"))) return false;
        Kimlik = new Kimlik(k.Id, k.Metin("ad_soyad"), k.Metin("rol"), Tanim);
        return true;
    }

    void OturumAc(long kullaniciId)
    {
        var k = Db.Satirlar("SELECT * FROM `kullanici` WHERE `id` = ?", kullaniciId).First();
        Kimlik = new Kimlik(k.Id, k.Metin("ad_soyad"), k.Metin("rol"), Tanim);
    }

    static string ParolaOzeti(string parola)
    {
        byte[] tuz = RandomNumberGenerator.GetBytes(16);
        byte[] ozet = Rfc2898DeriveBytes.Pbkdf2(parola, tuz, ParolaTuru, HashAlgorithmName.SHA256, 32);
        return ParolaTuru.ToString(Inv) + ":" + Convert.ToBase64String(tuz) + ":" + Convert.ToBase64String(ozet);
    }

    static bool ParolaDogru(string parola, string kayitli)
    {
        var p = kayitli.Split(':');
        if (p.Length != 3 || !int.TryParse(p[0], NumberStyles.Integer, Inv, out int tur)) return false;
        try
        {
            byte[] beklenen = Convert.FromBase64String(p[2]);
            byte[] ozet = Rfc2898DeriveBytes.Pbkdf2(parola, Convert.FromBase64String(p[1]), tur, HashAlgorithmName.SHA256, beklenen.Length);
            return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>Kullanıcının adı soyadı; id boşsa "".</summary>
    public string KullaniciAdi(long? kullaniciId) =>
        kullaniciId is long id && id > 0 ? Db.DegerMetin("SELECT `ad_soyad` FROM `kullanici` WHERE `id` = ?", id) ?? "" : "";

    /// <summary>Ayar değeri ya da varsayılan.</summary>
    public string? Ayar(string anahtar, string varsayilan) =>
        Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    /// <summary>Ayar yazar.</summary>
    public void AyarYaz(string anahtar, string deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>Sektör ayarı, tam sayı (yoksa varsayılan).</summary>
    public long SektorAyarTam(string anahtar, long varsayilan) =>
        Cevir.TamVeyaNull(Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar)) ?? varsayilan;

    /// <summary>Sektör ayarı, ondalık (yoksa varsayılan).</summary>
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) =>
        Cevir.Ondalik(Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar)) ?? varsayilan;

    /// <summary>Bildirim gönderir (tür: hata, basari, bilgi).</summary>
    public void Bildir(string tur, string mesaj) => Bildirildi?.Invoke(tur, mesaj);

    /// <summary>Koşul yanlışsa Hata(mesaj) atar.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Hata(mesaj);
    }

    /// <summary>Göreli dosya yolu → tam yol; dosya yoksa null.</summary>
    public string? DosyaYolu(string goreliYol)
    {
        if (string.IsNullOrWhiteSpace(goreliYol)) return null;
        string yol = Path.GetFullPath(Path.Combine(VeriKlasoru, goreliYol.Replace('/', Path.DirectorySeparatorChar)));
        return File.Exists(yol) ? yol : null;
    }

    /// <summary>Dosyayı dosyalar/&lt;klasor&gt;/ altına kopyalar, göreli yolunu döndürür.</summary>
    public string DosyaKaydet(string kaynakYol, string klasor)
    {
        if (!File.Exists(kaynakYol)) throw new Hata("Dosya bulunamadı: " + kaynakYol);
        string goreliKlasor = "dosyalar/" + klasor.Replace('\\', '/').Trim('/');
        string hedefKlasor = Path.Combine(VeriKlasoru, goreliKlasor.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(hedefKlasor);
        string ad = Path.GetFileName(kaynakYol);
        for (int i = 1; File.Exists(Path.Combine(hedefKlasor, ad)); i++)
            ad = Path.GetFileNameWithoutExtension(kaynakYol) + "-" + i.ToString(Inv) + Path.GetExtension(kaynakYol);
        File.Copy(kaynakYol, Path.Combine(hedefKlasor, ad));
        return goreliKlasor + "/" + ad;
    }

    /// <summary>Bağlantıyı kapatır; geçici uygulamanın klasörünü siler (test koşucusu).</summary>
    internal void Kapat()
    {
        baglanti.Dispose();
        if (!gecici) return;
        try { Directory.Delete(VeriKlasoru, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
