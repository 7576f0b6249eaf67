using CY.Veri;

namespace PlakaDefter;

/// <summary>İş akışı işlemleri: teklif onayı, taslak ve revizyon, ek teklif, parça durumu, usta ve stok sorguları.</summary>
public static partial class ServiceHelpers
{
    /// <summary>Teklif kalemi ile iş emri kalemi arasında taşınan alanlar (karar ve bağlar taşınmaz).</summary>
    static readonly string[] KalemAlanlari =
        { "tur", "parca_id", "aciklama", "miktar", "birim", "birim_fiyat", "iskonto_orani", "kdv_orani", "oncelik", "bulgu_id", "personel_id", "parca_durumu" };

    /// <summary>Müşterinin kalem kalem kararını kaydeder ve teklifi kanıtıyla kilitler; durum, tutar ve aktarım kancalardadır.</summary>
    public static void TeklifOnayla(Uygulama app, long teklifId, IReadOnlyDictionary<long, string> kararlar, string onaylayanAd,
        string kanal, string ip, string cihaz, string? not = null, string? kanit = null)
    {
        app.Db.Islem(() =>
        {
            Kayit t = app.Bul("teklif", teklifId) ?? throw new Hata("Teklif bulunamadı.");
            if (t.Metin("durum") == "iptal") throw new Hata("İptal edilmiş teklif onaylanamaz.");
            if (TeklifSuresiDoldu(t)) throw new Hata("Teklifin geçerlilik süresi doldu; yeni revizyon açıp tekrar gönderin.");
            string ad = onaylayanAd?.Trim() ?? "";
            if (ad.Length == 0) throw new Hata("Onaylayan kişinin adını soyadını yazın.");

            // Kilitli teklif, kalem yokluğu ve kararı verilmeyen kalem TeklifOnce kancasında denetlenir.
            List<Kayit> satirlar = app.Kalemler("teklif", teklifId);
            string simdi = Simdi();
            foreach (Kayit s in satirlar)
            {
                s["musteri_karari"] = kararlar.GetValueOrDefault(s.Id);
                s["karar_zamani"] = simdi;
            }
            var veri = new Kayit
            {
                ["kilitli"] = 1, ["onaylayan_ad"] = ad, ["onay_kanali"] = kanal, ["onay_ip"] = ip,
                ["onay_tarayici"] = cihaz, ["onay_zamani"] = simdi,
            };
            if (!string.IsNullOrWhiteSpace(not)) veri["musteri_notu"] = not.Trim();
            if (!string.IsNullOrEmpty(kanit)) veri["onay_kaniti"] = kanit;
            Kodla(() => app.Kaydet("teklif", veri, teklifId, satirlar, KaydetSecenek.SessizSecenek));
        });
    }

    /// <summary>Teklife eklenmemiş, müşteriye gösterilen ve iyi durumda olmayan bulgulardan fiyatsız taslak teklif açar.</summary>
    public static long TeklifTaslak(Uygulama app, long isEmriId) => app.Db.Islem(() =>
    {
        AcikIsEmri(app, isEmriId, "İş emri kapalı ya da bulunamadı.");
        List<Kayit> bulgular = app.Listele("ariza_bulgu",
            new Kosul { ["is_emri_id"] = isEmriId, ["teklife_eklendi"] = 0, ["musteriye_goster"] = 1, ["onem !="] = "yesil_iyi" }, "id ASC");
        if (bulgular.Count == 0) throw new Hata("Teklife eklenmemiş bulgu yok; önce arıza tespitini girin.");

        var kalemler = bulgular.Select(b => new Kayit
        {
            ["tur"] = "parca",
            ["aciklama"] = b.Metin("baslik") + (b.Bos("olcum") ? "" : " (" + b.Metin("olcum") + ")"),
            ["miktar"] = 1m, ["birim"] = "adet", ["birim_fiyat"] = 0m, ["iskonto_orani"] = 0m,
            ["oncelik"] = b.Metin("onem") == "kirmizi_acil" ? "zorunlu" : "onerilen",
            ["bulgu_id"] = b.Id, ["musteri_karari"] = "bekliyor",
        }).ToList();
        return Kodla(() => app.Kaydet("teklif", new Kayit { ["is_emri_id"] = isEmriId }, null, kalemler, KaydetSecenek.SessizSecenek));
    });

    /// <summary>Teklifin yeni revizyonunu taslak açar: kilitliyse yalnız reddedilen kalemlerle (ek teklif), değilse tüm kalemlerle ve eskisini iptal eder.</summary>
    public static long TeklifRevizyon(Uygulama app, long teklifId) => app.Db.Islem(() =>
    {
        Kayit t = app.Bul("teklif", teklifId) ?? throw new Hata("Teklif bulunamadı.");
        long ieId = t.Tam("is_emri_id");
        AcikIsEmri(app, ieId, "İş emri kapalı; revizyon açılamaz.");
        bool kilitli = t.Tam("kilitli") == 1;
        var kalemler = app.Kalemler("teklif", teklifId)
            .Where(k => !kilitli || k.Metin("musteri_karari") == "ret")
            .Select(KalemKopyasi).ToList();

        var baslik = new Kayit { ["is_emri_id"] = ieId, ["gecerlilik_saat"] = t["gecerlilik_saat"] };
        long yeni = Kodla(() => app.Kaydet("teklif", baslik, null, kalemler, KaydetSecenek.SessizSecenek));
        if (!kilitli && t.Metin("durum") != "iptal")
            Kodla(() => app.Kaydet("teklif", new Kayit { ["durum"] = "iptal" }, teklifId, null, KaydetSecenek.SessizSecenek));
        return yeni;
    });

    /// <summary>Onaylanan tutarı aşan (onaysız) iş emri kalemleri için ek teklif açar ve kalemleri yeni teklif kalemlerine bağlar.</summary>
    public static long EkTeklifAsim(Uygulama app, long isEmriId) => app.Db.Islem(() =>
    {
        Kayit ie = AcikIsEmri(app, isEmriId, "İş emri kapalı ya da bulunamadı.");
        if (!AsimHesapla(app, ie).Kilit) throw new Hata("Onaylanan tutar aşılmamış; ek teklife gerek yok.");
        List<Kayit> satirlar = app.Kalemler("is_emri", isEmriId);
        List<Kayit> onaysiz = satirlar.Where(s => KalemOnayi(app, s).Kaynak.Length == 0).ToList();
        if (onaysiz.Count == 0)
            throw new Hata("Aşım, onaylı kalemlerdeki değişiklikten kaynaklanıyor; kalemi düzeltin ya da manuel onay notu girin.");

        var kalemler = onaysiz.Select(s =>
        {
            Kayit k = KalemKopyasi(s);
            k["oncelik"] = "zorunlu";
            return k;
        }).ToList();
        long tid = Kodla(() => app.Kaydet("teklif", new Kayit { ["is_emri_id"] = isEmriId }, null, kalemler, KaydetSecenek.SessizSecenek));

        List<Kayit> yeniKalemler = app.Kalemler("teklif", tid);
        for (int i = 0; i < Math.Min(onaysiz.Count, yeniKalemler.Count); i++) onaysiz[i]["teklif_kalem_id"] = yeniKalemler[i].Id;
        Kodla(() => app.Kaydet("is_emri", new Kayit(), isEmriId, satirlar, KaydetSecenek.SessizSecenek));
        return tid;
    });

    /// <summary>Bir iş emri kaleminin parça durumunu değiştirir; stok düşümü iş emri kaydındaki mutabakatla bir kez olur.</summary>
    public static void ParcaDurumAyarla(Uygulama app, long kalemId, string durum)
    {
        app.Db.Islem(() =>
        {
            if (durum == null || !ParcaDurum.ContainsKey(durum)) throw new Hata("Geçersiz parça durumu.");
            Kayit kalem = app.Bul("is_emri_kalem", kalemId) ?? throw new Hata("Kalem bulunamadı.");
            long ieId = kalem.Tam("is_emri_id");
            AcikIsEmri(app, ieId, "İş emri kapalı; parça durumu değiştirilemez.");

            List<Kayit> satirlar = app.Kalemler("is_emri", ieId);
            foreach (Kayit s in satirlar) if (s.Id == kalemId) s["parca_durumu"] = durum;
            Kodla(() => app.Kaydet("is_emri", new Kayit(), ieId, satirlar, KaydetSecenek.SessizSecenek));
        });
    }

    /// <summary>İş emrinin takılmamış tüm parça kalemlerini "takıldı" yapar; değişen kalem sayısını döndürür.</summary>
    public static int TakildiHepsi(Uygulama app, long isEmriId) => app.Db.Islem(() =>
    {
        AcikIsEmri(app, isEmriId, "İş emri kapalı.");
        List<Kayit> satirlar = app.Kalemler("is_emri", isEmriId);
        int n = 0;
        foreach (Kayit s in satirlar)
        {
            if (s.Metin("tur") != "parca" || s.Metin("parca_durumu") == "takildi") continue;
            s["parca_durumu"] = "takildi";
            n++;
        }
        if (n > 0) Kodla(() => app.Kaydet("is_emri", new Kayit(), isEmriId, satirlar, KaydetSecenek.SessizSecenek));
        return n;
    });

    /// <summary>Çalışan sayacı durdurur: geçen süreyi çalışılan saate ekleyen ve başlangıcı boşaltan kaydı döndürür.</summary>
    public static Kayit CalismaBitir(Kayit ie)
    {
        var v = new Kayit();
        if (ie.Bos("calisma_baslangic")) return v;
        v["calisilan_saat"] = Yuvarla(ie.Ondalik("calisilan_saat") + (decimal)BeklemeSaat(ie["calisma_baslangic"]), 2);
        v["calisma_baslangic"] = null;
        return v;
    }

    /// <summary>Aracın teslim edilmiş ve işçilik garantisi sürmekte olan önceki iş emirleri (son teslim önce).</summary>
    public static List<Kayit> GarantiAdaylari(Uygulama app, long aracId, long haricIsEmriId = 0) =>
        app.Listele("is_emri", new Kosul { ["arac_id"] = aracId, ["durum"] = "teslim_edildi", ["garanti_bitis >="] = Tr.Bugun() }, "teslim_tarihi DESC")
            .Where(k => k.Id != haricIsEmriId).ToList();

    /// <summary>Personelin sorumlu usta olduğu ya da kalemlerinde adı geçen iş emirlerinin id'leri.</summary>
    public static List<long> PersonelIsEmirleri(Uygulama app, long personelId, bool sadeceAcik) =>
        app.Db.KolonTam("SELECT `id` FROM `is_emri` WHERE (`sorumlu_usta_id` = ? OR `id` IN "
            + "(SELECT `is_emri_id` FROM `is_emri_kalem` WHERE `personel_id` = ?))"
            + (sadeceAcik ? " AND `durum` IN (" + AcikSql + ")" : "") + " ORDER BY `id`", personelId, personelId);

    /// <summary>Oturumdaki kullanıcıya bağlı etkin personel kartı; yoksa null.</summary>
    public static Kayit? AktifPersonel(Uygulama app)
    {
        long kullanici = app.Kimlik.KullaniciId;
        if (kullanici <= 0) return null;
        return app.Listele("personel", new Kosul { ["kullanici_id"] = kullanici, ["aktif"] = 1 }, "id ASC", 1).FirstOrDefault();
    }

    /// <summary>Usta rolü için liste süzgeci: yalnız kendi randevuları / kendi iş emirlerinin bulguları; diğer roller için null.</summary>
    public static Kosul? UstaKosulu(Uygulama app, string alan)
    {
        if (app.Kimlik.Yonetici || app.Kimlik.Rol != "usta") return null;
        Kayit? p = AktifPersonel(app);
        if (p == null) return new Kosul { [alan] = 0L };
        if (alan != "is_emri_id") return new Kosul { [alan] = p.Id };
        List<long> idler = PersonelIsEmirleri(app, p.Id, false);
        return idler.Count == 0 ? new Kosul { [alan] = 0L } : new Kosul { [alan] = idler.ToArray() };
    }

    /// <summary>Etkin, stok takipli ve asgari stoğun altına düşmüş parçalar (en eksik önce); enFazla &gt; 0 ise o kadar.</summary>
    public static List<Kayit> KritikStok(Uygulama app, int enFazla = 0)
    {
        IEnumerable<Kayit> liste = app.Listele("parca", new Kosul { ["aktif"] = 1, ["stok_takip"] = 1, ["min_stok !="] = null })
            .Where(p => p.Ondalik("stok_miktari") < p.Ondalik("min_stok"))
            .OrderBy(p => p.Ondalik("stok_miktari") - p.Ondalik("min_stok"))
            .ThenBy(p => p.Metin("ad"), StringComparer.CurrentCultureIgnoreCase);
        return (enFazla > 0 ? liste.Take(enFazla) : liste).ToList();
    }

    /// <summary>İş emrini okur; yoksa ya da kapalıysa verilen mesajla Hata fırlatır.</summary>
    static Kayit AcikIsEmri(Uygulama app, long isEmriId, string mesaj)
    {
        Kayit? ie = isEmriId > 0 ? app.Bul("is_emri", isEmriId) : null;
        if (ie == null || !AcikMi(ie["durum"])) throw new Hata(mesaj);
        return ie;
    }

    /// <summary>Bir kalemin öbür kalem türüne taşınan alanlarının kopyası (teklif kaleminde karar kancada "bekliyor" başlar).</summary>
    static Kayit KalemKopyasi(Kayit kaynak)
    {
        var k = new Kayit();
        foreach (string alan in KalemAlanlari)
            if (!kaynak.Bos(alan)) k[alan] = kaynak[alan];
        return k;
    }
}
