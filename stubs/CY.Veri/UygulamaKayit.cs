// CY platformunun yerine geçen küçük çalışan kopya: kayıt işlemleri (kaydet, bul, listele, sil, göster).
namespace CY.Veri;

public sealed partial class Uygulama
{
    /// <summary>Varlık tanımı; yoksa Hata.</summary>
    public VarlikTanimi Varlik(string varlik) =>
        Tanim.Varliklar.TryGetValue(varlik, out var v) ? v : throw new Hata("Tanımsız varlık: " + varlik);

    /// <summary>Kaydı ekler (id null) ya da günceller; kalemler verilmişse satırlarını eşitler; id döndürür.</summary>
    public long Kaydet(string varlik, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var v = Varlik(varlik);
        long yeniId = Db.Islem(() => KaydetIcinde(v, veri, id, kalemler));
        if (secenek != KaydetSecenek.SessizSecenek) KayitDegisti?.Invoke(v.Ad, yeniId);
        return yeniId;
    }

    long KaydetIcinde(VarlikTanimi v, Kayit veri, long? id, IEnumerable<Kayit>? kalemler)
    {
        Kayit? eski = null;
        if (id is long varOlan)
            eski = Ham(v, varOlan) ?? throw new Hata(v.Etiket + " bulunamadı (#" + varOlan.ToString(Inv) + ").");
        var yeni = eski?.Kopya() ?? new Kayit();
        foreach (var (a, d) in veri)
            if (a != "id") yeni[a] = d;
        if (eski is null)
        {
            foreach (var (alan, deger) in Davranis.Varsayilanlar(v.Ad))
                if (!yeni.TryGetValue(alan, out var d) || d is null) yeni[alan] = deger(this);
        }
        else yeni["id"] = eski.Id;

        List<Kayit>? liste = kalemler?.ToList();
        foreach (var once in Davranis.KaydetOnceler(v.Ad)) once(yeni, eski, this, liste);
        AlanlariDogrula(v, yeni, veri, eski is null, liste);

        long yeniId;
        if (eski is null)
        {
            foreach (var a in v.Alanlar)
                if (a.Tur == "numara" && !a.Sanal && Cevir.Bos(yeni.GetValueOrDefault(a.Ad))) yeni[a.Ad] = YeniNumara(v, a);
            if (Kimlik.KullaniciId > 0) yeni["olusturan_id"] = Kimlik.KullaniciId;
            yeniId = Db.Ekle(v.Ad, Saklananlar(v, yeni), v);
        }
        else
        {
            yeniId = eski.Id;
            Db.Yaz(v.Ad, Saklananlar(v, yeni), yeniId, v);
        }
        yeni["id"] = yeniId;

        if (liste is not null && v.Kalem is string kalemAdi) KalemleriYaz(v, Varlik(kalemAdi), yeniId, liste);
        foreach (var sonra in Davranis.KaydetSonralar(v.Ad)) sonra(yeni, eski, this, liste);
        return yeniId;
    }

    /// <summary>Kaydın ve verilen kalemlerinin alanlarını denetler; kalem hataları "kalemN.alan" anahtarlı, "Kalem N · " önekli.</summary>
    void AlanlariDogrula(VarlikTanimi v, Kayit yeni, Kayit veri, bool ekleme, List<Kayit>? kalemler)
    {
        var hatalar = new Dictionary<string, string>(StringComparer.Ordinal);
        AlanHatalari(v, yeni, veri, ekleme, hatalar, "", "");
        if (kalemler is not null && v.Kalem is string kalemAdi)
            for (int i = 0; i < kalemler.Count; i++)
            {
                string no = (i + 1).ToString(Inv);
                AlanHatalari(Varlik(kalemAdi), kalemler[i], kalemler[i], true, hatalar, "kalem" + no + ".", "Kalem " + no + " · ");
            }
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    static void AlanHatalari(VarlikTanimi v, Kayit yeni, Kayit veri, bool ekleme, Dictionary<string, string> hatalar, string anahtar, string onek)
    {
        foreach (var a in v.Alanlar)
        {
            if (a.Sanal) continue;
            var d = yeni.GetValueOrDefault(a.Ad);
            if (Cevir.Bos(d))
            {
                if (a.Zorunlu && !a.Hesaplanan && a.Tur != "numara" && (ekleme || veri.ContainsKey(a.Ad)))
                    hatalar[anahtar + a.Ad] = onek + a.Etiket + " zorunludur.";
            }
            else if (Alan.Dogrula(a, d) is string mesaj) hatalar[anahtar + a.Ad] = onek + mesaj;
        }
    }

    void KalemleriYaz(VarlikTanimi v, VarlikTanimi kt, long ustId, List<Kayit> liste)
    {
        string ust = UstAlan(v, kt);
        var kayitli = Db.KolonTam("SELECT `id` FROM `" + kt.Ad + "` WHERE `" + ust + "` = ?", ustId).ToHashSet();
        var kalan = new HashSet<long>();
        foreach (var k in liste)
        {
            k[ust] = ustId;
            var satir = Saklananlar(kt, k);
            long kid = k.Id;
            if (kid > 0 && kayitli.Contains(kid)) Db.Yaz(kt.Ad, satir, kid, kt);
            else
            {
                if (Kimlik.KullaniciId > 0) satir["olusturan_id"] = Kimlik.KullaniciId;
                kid = Db.Ekle(kt.Ad, satir, kt);
                k["id"] = kid;
            }
            kalan.Add(kid);
        }
        foreach (long sil in kayitli.Where(x => !kalan.Contains(x)))
            Db.Sorgu("DELETE FROM `" + kt.Ad + "` WHERE `id` = ?", sil);
    }

    static string UstAlan(VarlikTanimi v, VarlikTanimi kt) => kt.Ust ?? v.Ad + "_id";

    static Kayit Saklananlar(VarlikTanimi v, Kayit k)
    {
        var satir = new Kayit();
        foreach (var (a, d) in k)
            if (a == "olusturan_id" || v.Alan(a) is { Sanal: false }) satir[a] = d;
        return satir;
    }

    string YeniNumara(VarlikTanimi v, Alan a)
    {
        string onek = (a.Onek ?? v.Ad.ToUpperInvariant()) + "-" + Saat.Simdi.Year.ToString("D4", Inv) + "-";
        long son = Db.DegerTam("SELECT MAX(CAST(SUBSTR(`" + a.Ad + "`, ?) AS INTEGER)) FROM `" + v.Ad + "` WHERE `" + a.Ad + "` LIKE ?",
            onek.Length + 1, onek + "%");
        return onek + (son + 1).ToString("D5", Inv);
    }

    Kayit? Ham(VarlikTanimi v, long id)
    {
        if (Motor.Al(v.Ad, id) is { } k) return k;
        var satir = Db.Oku("SELECT * FROM `" + v.Ad + "` WHERE `id` = ?", [id], v).FirstOrDefault();
        if (satir is not null) Motor.Koy(v.Ad, id, satir);
        return satir;
    }

    void SanalDoldur(VarlikTanimi v, Kayit k)
    {
        foreach (var (alan, hesapla) in Davranis.Sanallar(v.Ad)) k[alan] = hesapla(k, this);
    }

    /// <summary>Id ile kayıt (sanal alanlar dolu); yoksa null.</summary>
    public Kayit? Bul(string varlik, long id)
    {
        var v = Varlik(varlik);
        var k = Ham(v, id);
        if (k is not null) SanalDoldur(v, k);
        return k;
    }

    /// <summary>Koşula uyan kayıtlar (sanal alanlar dolu); orderBy "alan ASC, …", limit 0 = sınırsız.</summary>
    public List<Kayit> Listele(string varlik, Kosul kosul, string? orderBy = null, int limit = 0)
    {
        var v = Varlik(varlik);
        var p = new List<object?>();
        string sql = "SELECT * FROM `" + v.Ad + "` WHERE " + (kosul?.Sql(p) ?? "1")
            + " ORDER BY " + (string.IsNullOrWhiteSpace(orderBy) ? "`id` ASC" : orderBy)
            + (limit > 0 ? " LIMIT " + limit.ToString(Inv) : "");
        var liste = Db.Oku(sql, p.ToArray(), v);
        foreach (var k in liste) SanalDoldur(v, k);
        return liste;
    }

    /// <summary>Koşula uyan kayıt sayısı.</summary>
    public int Say(string varlik, Kosul kosul)
    {
        var v = Varlik(varlik);
        var p = new List<object?>();
        return (int)Db.DegerTam("SELECT COUNT(*) FROM `" + v.Ad + "` WHERE " + (kosul?.Sql(p) ?? "1"), p.ToArray());
    }

    /// <summary>Üst kaydın kalemleri, id sırasıyla.</summary>
    public List<Kayit> Kalemler(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (v.Kalem is not string kalemAdi) return new List<Kayit>();
        var kt = Varlik(kalemAdi);
        var liste = Db.Oku("SELECT * FROM `" + kt.Ad + "` WHERE `" + UstAlan(v, kt) + "` = ? ORDER BY `id`", [id], kt);
        foreach (var k in liste) SanalDoldur(kt, k);
        return liste;
    }

    /// <summary>Kaydı ve kalemlerini siler (SilOnce, SilSonra kancalarıyla).</summary>
    public void Sil(string varlik, long id)
    {
        var v = Varlik(varlik);
        bool silindi = Db.Islem(() =>
        {
            var k = Ham(v, id);
            if (k is null) return false;
            foreach (var once in Davranis.SilOnceler(v.Ad)) once(k, this);
            if (v.Kalem is string kalemAdi)
            {
                var kt = Varlik(kalemAdi);
                Db.Sorgu("DELETE FROM `" + kt.Ad + "` WHERE `" + UstAlan(v, kt) + "` = ?", id);
            }
            Db.Sorgu("DELETE FROM `" + v.Ad + "` WHERE `id` = ?", id);
            foreach (var sonra in Davranis.SilSonralar(v.Ad)) sonra(k, this);
            return true;
        });
        if (silindi) KayitDegisti?.Invoke(v.Ad, id);
    }

    /// <summary>Alan değerinin görünen hali: seçim etiketi, çoklu seçimde etiketler, referansta görünüm adı.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (Cevir.Bos(deger)) return "";
        var a = Varlik(varlik).Alan(alan);
        string metin = Cevir.Metin(deger);
        switch (a?.Tur)
        {
            case "secim":
                return Etiket(a, metin);
            case "coklu_secim":
                return string.Join(", ", metin.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).Select(x => Etiket(a, x)));
            case "referans" when a.Hedef is not null && Cevir.TamVeyaNull(deger) is long id && id > 0:
                return GorunumAdi(a.Hedef, id);
            case "evet_hayir":
                return Cevir.Tam(deger) == 1 ? "Evet" : "Hayır";
            case "para":
                return Tr.ParaBicim(deger);
            case "ondalik":
                return Tr.SayiKisa(deger, 3);
            case "tarih":
                return Tr.TarihBicim(deger);
            case "tarih_saat":
                return Tr.TarihSaatBicim(deger);
            default:
                return metin;
        }
    }

    static string Etiket(Alan a, string deger) => a.Secenekler?.FirstOrDefault(s => s.Deger == deger)?.Etiket ?? deger;

    /// <summary>Kaydın görünüm adı (görünüm alanları " · " ile); kayıt yoksa "".</summary>
    public string GorunumAdi(string varlik, long id)
    {
        if (varlik == "kullanici" && !Tanim.Varliklar.ContainsKey(varlik)) return KullaniciAdi(id);
        var v = Varlik(varlik);
        var k = Ham(v, id);
        if (k is null) return "";
        var parcalar = v.Gorunum.Select(g => Goster(varlik, g, k.GetValueOrDefault(g))).Where(x => x.Length > 0).ToList();
        return parcalar.Count > 0 ? string.Join(" · ", parcalar) : v.Etiket + " #" + id.ToString(Inv);
    }
}
