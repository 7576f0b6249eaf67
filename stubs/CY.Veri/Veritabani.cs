// CY platformunun yerine geçen küçük çalışan kopya: SQLite erişimi, işlem (transaction) ve kayıt önbelleği.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Motorun küçük kayıt önbelleği (Bul sonuçları); her yazışta temizlenir.</summary>
public sealed class VeriMotoru
{
    readonly Dictionary<(string, long), Kayit> onbellek = new();

    /// <summary>Önbelleği boşaltır (ham Db.Guncelle'den sonra).</summary>
    public void OnbellekTemizle() => onbellek.Clear();

    internal Kayit? Al(string varlik, long id) => onbellek.TryGetValue((varlik, id), out var k) ? k.Kopya() : null;

    internal void Koy(string varlik, long id, Kayit k) => onbellek[(varlik, id)] = k.Kopya();
}

/// <summary>Ham SQL erişimi: ters tırnaklı adlar ve sırayla bağlanan `?` parametreleri.</summary>
public sealed class Veritabani
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly SqliteConnection baglanti;
    readonly VeriMotoru motor;
    readonly Dictionary<string, HashSet<string>> kolonlar = new(StringComparer.Ordinal);
    SqliteTransaction? islem;
    int derinlik;

    internal Veritabani(SqliteConnection baglanti, VeriMotoru motor)
    {
        this.baglanti = baglanti;
        this.motor = motor;
    }

    /// <summary>Tek değer, long (satır ya da değer yoksa 0).</summary>
    public long DegerTam(string sql, params object?[] parametreler) => Cevir.TamVeyaNull(Skaler(sql, parametreler)) ?? 0;

    /// <summary>Tek değer, metin ya da null.</summary>
    public string? DegerMetin(string sql, params object?[] parametreler) => Skaler(sql, parametreler) is { } d ? Cevir.Metin(d) : null;

    /// <summary>Tek değer, decimal (yoksa 0).</summary>
    public decimal DegerOndalik(string sql, params object?[] parametreler) => Cevir.Ondalik(Skaler(sql, parametreler)) ?? 0m;

    /// <summary>Satırlar; anahtarlar sütun adları (takma adlar).</summary>
    public List<Kayit> Satirlar(string sql, params object?[] parametreler) => Oku(sql, parametreler, null);

    /// <summary>İlk sütun, long listesi (NULL atlanır).</summary>
    public List<long> KolonTam(string sql, params object?[] parametreler)
    {
        using var komut = Komut(sql, parametreler);
        using var r = komut.ExecuteReader();
        var liste = new List<long>();
        while (r.Read())
            if (Cevir.TamVeyaNull(r.GetValue(0)) is long n) liste.Add(n);
        return liste;
    }

    /// <summary>Sorgu çalıştırır (UPDATE/DELETE/INSERT); etkilenen satır sayısı.</summary>
    public int Sorgu(string sql, params object?[] parametreler)
    {
        using var komut = Komut(sql, parametreler);
        int n = komut.ExecuteNonQuery();
        motor.OnbellekTemizle();
        return n;
    }

    /// <summary>Kuralları atlayarak bir satırı günceller; yalnız tabloda olan sütunlar yazılır.</summary>
    public void Guncelle(string tablo, Kayit veri, long id) => Yaz(tablo, veri, id, null);

    /// <summary>İşlem içinde çalıştırır; iç içe çağrılar dıştakine katılır, hata geri alır.</summary>
    public void Islem(Action islem) => Islem(() => { islem(); return true; });

    /// <summary>Değer döndüren işlem; iç içe çağrılar dıştakine katılır, hata geri alır.</summary>
    public T Islem<T>(Func<T> islev)
    {
        string? nokta = null;
        if (derinlik == 0) islem = baglanti.BeginTransaction();
        else
        {
            nokta = "n" + derinlik.ToString(Inv);
            Calistir("SAVEPOINT " + nokta);
        }
        derinlik++;
        T sonuc;
        try { sonuc = islev(); }
        catch
        {
            derinlik--;
            motor.OnbellekTemizle();
            if (nokta is not null)
            {
                Calistir("ROLLBACK TO " + nokta);
                Calistir("RELEASE " + nokta);
            }
            else Bitir(false);
            throw;
        }
        derinlik--;
        if (nokta is not null) Calistir("RELEASE " + nokta);
        else Bitir(true);
        return sonuc;
    }

    void Bitir(bool onayla)
    {
        using var t = islem!;
        islem = null;
        if (onayla) t.Commit(); else t.Rollback();
    }

    void Calistir(string sql)
    {
        using var komut = Komut(sql, []);
        komut.ExecuteNonQuery();
    }

    object? Skaler(string sql, object?[] parametreler)
    {
        using var komut = Komut(sql, parametreler);
        var d = komut.ExecuteScalar();
        return d is DBNull ? null : d;
    }

    /// <summary>Satırları okur; varlık verilmişse değerler alan türlerine çevrilir.</summary>
    internal List<Kayit> Oku(string sql, object?[] parametreler, VarlikTanimi? v)
    {
        using var komut = Komut(sql, parametreler);
        using var r = komut.ExecuteReader();
        var turler = new string?[r.FieldCount];
        for (int i = 0; i < r.FieldCount; i++)
        {
            string ad = r.GetName(i);
            turler[i] = v is null ? null : ad is "id" or "olusturan_id" ? "tam" : v.Alan(ad)?.Tur;
        }
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var k = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) k[r.GetName(i)] = Donustur.DbdenOku(r.GetValue(i), turler[i]);
            liste.Add(k);
        }
        return liste;
    }

    /// <summary>Satır ekler, yeni id'yi döndürür; yalnız tabloda olan sütunlar yazılır.</summary>
    internal long Ekle(string tablo, Kayit satir, VarlikTanimi? v)
    {
        var sutunlar = satir.Keys.Where(k => k != "id" && Kolonlar(tablo).Contains(k)).ToList();
        string sql = sutunlar.Count == 0
            ? "INSERT INTO `" + tablo + "` DEFAULT VALUES"
            : "INSERT INTO `" + tablo + "` (" + string.Join(", ", sutunlar.Select(k => "`" + k + "`")) + ") VALUES ("
              + string.Join(", ", sutunlar.Select(_ => "?")) + ")";
        using (var komut = Komut(sql, sutunlar.Select(k => Donustur.DbDegeri(satir[k], v?.Alan(k)?.Tur)).ToArray()))
            komut.ExecuteNonQuery();
        motor.OnbellekTemizle();
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Satırı id ile günceller (tabloda olan sütunlar).</summary>
    internal void Yaz(string tablo, Kayit satir, long id, VarlikTanimi? v)
    {
        var sutunlar = satir.Keys.Where(k => k != "id" && Kolonlar(tablo).Contains(k)).ToList();
        if (sutunlar.Count == 0) return;
        var p = sutunlar.Select(k => Donustur.DbDegeri(satir[k], v?.Alan(k)?.Tur)).Append(id).ToArray();
        Sorgu("UPDATE `" + tablo + "` SET " + string.Join(", ", sutunlar.Select(k => "`" + k + "` = ?")) + " WHERE `id` = ?", p);
    }

    /// <summary>Tablonun sütun adları (PRAGMA table_info; önbellekli).</summary>
    internal HashSet<string> Kolonlar(string tablo)
    {
        if (kolonlar.TryGetValue(tablo, out var k)) return k;
        k = new HashSet<string>(Satirlar("PRAGMA table_info(`" + tablo + "`)").Select(s => s.Metin("name")), StringComparer.Ordinal);
        if (k.Count > 0) kolonlar[tablo] = k;
        return k;
    }

    /// <summary>Tanımdaki her varlığın tablosunu ve eksik sütunlarını, kullanici ve ayar tablolarını kurar.</summary>
    internal void SemaKur(UygulamaTanimi tanim)
    {
        Calistir("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturan_id` INTEGER, "
            + "`ad_soyad` TEXT, `eposta` TEXT UNIQUE, `parola_hash` TEXT, `rol` TEXT, `aktif` INTEGER DEFAULT 1)");
        Calistir("CREATE TABLE IF NOT EXISTS `ayar` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturan_id` INTEGER, `anahtar` TEXT UNIQUE, `deger` TEXT)");
        foreach (var v in tanim.Varliklar.Values)
        {
            Calistir("CREATE TABLE IF NOT EXISTS `" + v.Ad + "` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `olusturan_id` INTEGER)");
            kolonlar.Remove(v.Ad);
            var mevcut = Kolonlar(v.Ad);
            foreach (var a in v.Alanlar)
                if (!a.Sanal && a.Ad.Length > 0 && !mevcut.Contains(a.Ad))
                {
                    Calistir("ALTER TABLE `" + v.Ad + "` ADD COLUMN `" + a.Ad + "` " + Donustur.SqlTuru(a.Tur));
                    mevcut.Add(a.Ad);
                }
        }
    }

    SqliteCommand Komut(string sql, object?[] parametreler)
    {
        var komut = baglanti.CreateCommand();
        komut.Transaction = islem;
        var yazi = new StringBuilder(sql.Length + 16);
        int n = 0;
        char? tirnak = null;
        foreach (char c in sql)
        {
            if (tirnak is char t) { if (c == t) tirnak = null; yazi.Append(c); }
            else if (c is '\'' or '"' or '`') { tirnak = c; yazi.Append(c); }
            else if (c == '?') yazi.Append("@p").Append((n++).ToString(Inv));
            else yazi.Append(c);
        }
        komut.CommandText = yazi.ToString();
        for (int i = 0; i < n; i++)
            komut.Parameters.AddWithValue("@p" + i.ToString(Inv), i < parametreler.Length ? Donustur.DbDegeri(parametreler[i]) : DBNull.Value);
        return komut;
    }
}
