using CY.Veri;

namespace PlakaDefter;

/// <summary>Ortak hesaplar: kalem tutarları, iş emri toplamları, onay aşımı, müşteri payı, hasar tutarları, bakım tahmini.</summary>
public static partial class ServiceHelpers
{
    /// <summary>Onay aşım durumu: onaylanan taban, kilit, aşım tutarı, onay kaynağı ve açıklama.</summary>
    public sealed record AsimBilgisi(decimal Baz, bool Kilit, decimal Asim, string Kaynak, string Mesaj);

    /// <summary>Bakım tahmini: sonraki bakım tarihi ve km'si, seçilen hedef ("km" / "sure"), günlük km, bugünkü tahmini km.</summary>
    public sealed record BakimBilgisi(string? SonrakiTarih, long? SonrakiKm, string Neden, decimal Gunluk, long? TahminiKm);

    /// <summary>Kalem tutarlarını hesaplar: tutar = miktar × birim fiyat × (1 − iskonto/100), KDV ayrı (iş emri ve teklif kalemi).</summary>
    internal static void KalemHesapla(Kayit kalem)
    {
        if (kalem.Bos("tur")) kalem["tur"] = "parca";
        if (kalem.Bos("miktar")) kalem["miktar"] = 1m;
        if (kalem.Bos("kdv_orani")) kalem["kdv_orani"] = 20m;
        decimal tutar = Yuvarla(kalem.Ondalik("miktar") * kalem.Ondalik("birim_fiyat") * (1 - kalem.Ondalik("iskonto_orani") / 100m));
        kalem["tutar"] = tutar;
        kalem["kdv_tutar"] = Yuvarla(tutar * kalem.Ondalik("kdv_orani") / 100m);
    }

    /// <summary>Parça kartından boş kalem alanlarını doldurur (fiyat, açıklama, birim, KDV) ve tutarları hesaplar.</summary>
    static void KalemDoldur(Uygulama app, Kayit kalem)
    {
        if (Bagli(app, "parca", kalem.Tam("parca_id")) is { } p)
        {
            if (kalem.Bos("birim_fiyat")) kalem["birim_fiyat"] = p.Ondalik("satis_fiyati");
            if (kalem.Bos("aciklama")) kalem["aciklama"] = p.Metin("ad");
            if (kalem.Bos("birim") && !p.Bos("birim")) kalem["birim"] = p.Metin("birim");
            if (kalem.Bos("kdv_orani") && !p.Bos("kdv_orani")) kalem["kdv_orani"] = p.Ondalik("kdv_orani");
        }
        if (kalem.Bos("birim")) kalem["birim"] = kalem.Metin("tur") == "iscilik" ? "saat" : "adet";
        KalemHesapla(kalem);
    }

    /// <summary>Kalemin KDV dahil tutarı.</summary>
    static decimal BrutTutar(Kayit kalem) => kalem.Ondalik("tutar") + kalem.Ondalik("kdv_tutar");

    /// <summary>İş emri kaleminin onay kaynağı ("not", "teklif" ya da "") ve onaylanan KDV dahil tutarı:
    /// manuel onay notu ya da kilitli teklifte onaylanmış teklif kalemi.</summary>
    static (string Kaynak, decimal Tutar) KalemOnayi(Uygulama app, Kayit kalem)
    {
        if (!kalem.Bos("manuel_onay_notu"))
        {
            KalemHesapla(kalem);
            return ("not", BrutTutar(kalem));
        }
        if (kalem.Tam("teklif_kalem_id") <= 0) return ("", 0m);
        Kayit? tk = app.Bul("teklif_kalem", kalem.Tam("teklif_kalem_id"));
        if (tk is null || tk.Metin("musteri_karari") != "onay") return ("", 0m);
        Kayit? t = app.Bul("teklif", tk.Tam("teklif_id"));
        if (t is null || t.Tam("kilitli") != 1) return ("", 0m);
        KalemHesapla(tk);
        return ("teklif", BrutTutar(tk));
    }

    /// <summary>Kalem listesinden onay aşımı hesabı.</summary>
    static AsimBilgisi AsimKalemlerden(Uygulama app, IReadOnlyList<Kayit> kalemler)
    {
        decimal toplam = 0, baz = 0;
        bool teklif = false, not = false;
        foreach (Kayit k in kalemler)
        {
            KalemHesapla(k);
            toplam += BrutTutar(k);
            var (kaynak, tutar) = KalemOnayi(app, k);
            baz += tutar;
            if (kaynak == "not") not = true;
            else if (kaynak == "teklif") teklif = true;
        }
        toplam = Yuvarla(toplam);
        baz = Yuvarla(baz);
        decimal asim = Math.Max(0, toplam - baz);
        bool kilit = asim > 0.009m;
        string kaynakMetni = kalemler.Count == 0 ? "Kalem yok"
            : baz == 0 ? "Onay yok"
            : teklif && not ? "Teklif + manuel onay"
            : teklif ? "Teklif onayı" : "Manuel onay notu";
        string mesaj = kilit
            ? "Genel toplam " + Tr.ParaBicim(toplam, "₺") + ", onaylanan " + Tr.ParaBicim(baz, "₺") + "; aşım " + Tr.ParaBicim(asim, "₺")
              + ". Aşan kalemler için ek teklif onayı alın ya da kaleme manuel onay notu girin."
            : "Onaylanan tutar aşılmadı.";
        return new AsimBilgisi(baz, kilit, asim, kaynakMetni, mesaj);
    }

    /// <summary>İş emrinin kayıtlı kalemlerinden canlı onay aşımı.</summary>
    public static AsimBilgisi AsimHesapla(Uygulama app, Kayit ie) => AsimKalemlerden(app, app.Kalemler("is_emri", ie.Id));

    /// <summary>Kalemlerden parça/işçilik/ara/KDV/genel toplamları ve onaylanan toplamı iş emrine yazar.</summary>
    static void IsEmriToplamlari(Uygulama app, Kayit ie, IReadOnlyList<Kayit> kalemler)
    {
        decimal parca = 0, iscilik = 0, kdv = 0;
        foreach (Kayit k in kalemler)
        {
            KalemHesapla(k);
            if (k.Metin("tur") == "iscilik") iscilik += k.Ondalik("tutar");
            else parca += k.Ondalik("tutar");
            kdv += k.Ondalik("kdv_tutar");
        }
        ie["parca_toplam"] = Yuvarla(parca);
        ie["iscilik_toplam"] = Yuvarla(iscilik);
        ie["ara_toplam"] = Yuvarla(parca + iscilik);
        ie["kdv_toplam"] = Yuvarla(kdv);
        ie["genel_toplam"] = Yuvarla(parca + iscilik + kdv);
        ie["onaylanan_toplam"] = AsimKalemlerden(app, kalemler).Baz;
    }

    /// <summary>Müşteri payı: garantide 0, hasar dosyasında genel toplamın sigortadan beklenenin üstü (0'ın altına inmez), aksi halde genel toplam.</summary>
    static decimal MusteriPayi(Uygulama app, Kayit ie)
    {
        decimal genel = ie.Ondalik("genel_toplam");
        if (ie.Metin("odeme_turu") == "garanti") return 0m;
        if (Bagli(app, "hasar_dosyasi", ie.Tam("hasar_dosyasi_id")) is { } dosya)
            return Yuvarla(Math.Max(0, genel - dosya.Ondalik("sigorta_odeme_beklenen")));
        return genel;
    }

    /// <summary>Hasar dosyası tutarları: beklenen = eksper onayı − muafiyet; katkı = muafiyet + onarımın eksper onayını aşan kısmı; alacak = beklenen − ödenen.</summary>
    static void HasarTutarlari(Uygulama app, Kayit h, long dosyaId)
    {
        decimal muafiyet = h.Ondalik("muafiyet_tutar");
        decimal eksper = h.Ondalik("eksper_onay_tutar");
        Kayit? ie = Bagli(app, "is_emri", h.Tam("is_emri_id"));
        decimal beklenen = h.Bos("eksper_onay_tutar") ? 0m : Math.Max(0, eksper - muafiyet);
        decimal katki = h.Bos("eksper_onay_tutar") || ie is null ? muafiyet : muafiyet + Math.Max(0, ie.Ondalik("genel_toplam") - eksper);
        decimal odenen = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'tahsilat' AND COALESCE(`cari_turu`, '') <> 'musteri' THEN `tutar` " +
            "WHEN `yon` = 'iade' THEN -`tutar` ELSE 0 END), 0) FROM `kasa_hareket` WHERE `hasar_dosyasi_id` = ?", dosyaId));
        h["sigorta_odeme_beklenen"] = Yuvarla(beklenen);
        h["musteri_katki"] = Yuvarla(katki);
        h["sigorta_odenen"] = odenen;
        h["sigorta_alacak"] = Yuvarla(beklenen - odenen);
    }

    /// <summary>Araç bakım tahmini: günlük km ortalaması, bugünkü tahmini km, sonraki bakım km'si ve km/süre hedeflerinden önce geleni.</summary>
    public static BakimBilgisi BakimHesapla(Uygulama app, Kayit arac)
    {
        decimal gunluk = app.SektorAyarOndalik("varsayilan_gunluk_km", 40m);
        bool sonKmVar = !arac.Bos("son_km");
        long sonKm = arac.Tam("son_km");
        if (sonKmVar && !arac.Bos("ilk_km") && !arac.Bos("ilk_km_tarihi") && !arac.Bos("son_km_tarihi"))
        {
            int gun = Tr.GunFarki(arac["ilk_km_tarihi"], arac["son_km_tarihi"]);
            if (gun >= 30 && sonKm > arac.Tam("ilk_km")) gunluk = Yuvarla((sonKm - arac.Tam("ilk_km")) / (decimal)gun);
        }
        string sonKmTarihi = arac.Bos("son_km_tarihi") ? Tr.Bugun() : Gun(arac["son_km_tarihi"]);
        long? tahmini = sonKmVar
            ? (long)Math.Round(sonKm + gunluk * Math.Max(0, Tr.GunFarki(sonKmTarihi, Tr.Bugun())), MidpointRounding.AwayFromZero)
            : null;
        long? sonrakiKm = !arac.Bos("son_bakim_km") && arac.Tam("bakim_periyot_km") > 0
            ? arac.Tam("son_bakim_km") + arac.Tam("bakim_periyot_km") : null;
        string? kmTarihi = sonrakiKm is { } hedef && sonKmVar && gunluk > 0
            ? Tr.TarihEkle(sonKmTarihi, (int)Math.Floor((hedef - sonKm) / gunluk), "day") : null;
        string? sureTarihi = !arac.Bos("son_bakim_tarihi") && arac.Tam("bakim_periyot_ay") > 0
            ? Tr.TarihEkle(Gun(arac["son_bakim_tarihi"]), (int)arac.Tam("bakim_periyot_ay"), "month") : null;
        bool kmOnce = kmTarihi is not null && (sureTarihi is null || string.CompareOrdinal(kmTarihi, sureTarihi) <= 0);
        string? sonraki = kmOnce ? kmTarihi : sureTarihi;
        string neden = sonraki is null ? "" : kmOnce ? "km" : "sure";
        return new BakimBilgisi(sonraki, sonrakiKm, neden, gunluk, tahmini);
    }
}
