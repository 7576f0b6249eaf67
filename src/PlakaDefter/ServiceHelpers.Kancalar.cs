/*
 * Holds the per-entity rules that run before and after a record is saved or deleted: filling
 * defaults, copying values from linked records, deriving totals and balances, and throwing Hata or
 * DogrulamaHatasi to stop a save. The before-save methods change the incoming record in place. The
 * after-save methods push follow-up changes to linked records (vehicle, stock movements, findings,
 * damage file, work order, oil record) through app.Kaydet with SessizKod inside Kodla. Work order
 * and quote rules use the shared line, total and approval-overrun calculators. IsEmriSonra and
 * IsEmriSilOnce both call StokMutabakat, and KasaYansit passes cash movements on to their work
 * orders and damage files.
 */
using CY.Veri;

namespace PlakaDefter;

/// <summary>Varlık kancaları: kayıt öncesi/sonrası kurallar, silme korumaları, bakiyeler.</summary>
public static partial class ServiceHelpers
{
    /// <summary>Kayıttaki ham değer; alan yoksa null.</summary>
    static object? Ham(Kayit k, string alan) => k.TryGetValue(alan, out object? d) ? d : null;

    /// <summary>Kimlik alanı dolu ve kayıt varsa onu döndürür.</summary>
    static Kayit? Bagli(Uygulama app, string varlik, long id) => id > 0 ? app.Bul(varlik, id) : null;

    // ---------------- musteri ----------------

    /// <summary>Müşteri: adı kırpar, tür/aktif varsayılanı, telefonda yalnız rakamlar.</summary>
    public static void MusteriOnce(Kayit m, Kayit? eski)
    {
        m["ad_unvan"] = m.Metin("ad_unvan").Trim();
        // Defaults are written only when the field is empty, so a value the user entered is kept.
        if (m.Bos("tur")) m["tur"] = "bireysel";
        if (m.Bos("aktif")) m["aktif"] = 1;
        // Only digits are kept, so "(0212) 555 00 00" is stored as "02125550000". A value made
        // only of symbols becomes an empty string.
        if (!m.Bos("telefon")) m["telefon"] = new string(m.Metin("telefon").Where(char.IsDigit).ToArray());
    }

    /// <summary>Cari bakiye: teslim edilmiş işlerin kalanı − serbest tahsilat; sigorta şirketinde açık hasar alacakları.</summary>
    public static decimal MusteriBakiye(Uygulama app, Kayit m)
    {
        // An insurance company's balance is the sigorta_alacak of its files that are not rejected,
        // minus insurance collections that are not tied to any file. Example: open claims of
        // 10,000 and 4,000 with one unattached collection of 3,000 give 11,000.
        if (m.Metin("tur") == "sigorta_sirketi")
            return Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`sigorta_alacak`), 0) FROM `hasar_dosyasi` WHERE `sigorta_sirketi_id` = ? AND COALESCE(`durum`, '') <> 'reddedildi'", m.Id)
                - app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `musteri_id` = ? AND `yon` = 'tahsilat' AND `cari_turu` = 'sigorta' AND COALESCE(`hasar_dosyasi_id`, 0) = 0", m.Id));
        // Other customers: the kalan of delivered work orders only, minus payments tied to no work
        // order and no damage file. Refunds (iade) count negatively, so they raise the balance.
        // Example: kalan 2,500 + 500 with a free tahsilat of 1,000 and an iade of 200 gives 3,000
        // − 800 = 2,200.
        return Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`), 0) FROM `is_emri` WHERE `musteri_id` = ? AND `durum` = 'teslim_edildi'", m.Id)
            - app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'tahsilat' THEN `tutar` WHEN `yon` = 'iade' THEN -`tutar` ELSE 0 END), 0) FROM `kasa_hareket` " +
                "WHERE `musteri_id` = ? AND COALESCE(`is_emri_id`, 0) = 0 AND COALESCE(`hasar_dosyasi_id`, 0) = 0", m.Id));
    }

    // ---------------- arac ----------------

    /// <summary>Araç: aktif varsayılanı, km tarihi ve ilk km geçmişi; her kayıtta günlük km ve sonraki bakım (km, tarih) yeniden hesaplanır.</summary>
    public static void AracOnce(Kayit a, Kayit? eski, Uygulama app)
    {
        if (a.Bos("aktif")) a["aktif"] = 1;
        // A km reading without a date gets today, so BakimHesapla can count the days elapsed since
        // the reading.
        if (!a.Bos("son_km") && a.Bos("son_km_tarihi")) a["son_km_tarihi"] = Tr.Bugun();
        // Only on first insert, the first reading is seeded from the current one. BakimHesapla
        // replaces the default daily km only after at least 30 days and a higher later reading, so
        // a new vehicle starts on the sector default.
        if (eski is null && a.Bos("ilk_km") && !a.Bos("son_km"))
        {
            a["ilk_km"] = Ham(a, "son_km");
            a["ilk_km_tarihi"] = Ham(a, "son_km_tarihi");
        }
        // Recomputed on every save, so the stored average and the next-maintenance values follow
        // any edit to km, dates or periods. The estimated current km is not stored.
        BakimBilgisi b = BakimHesapla(app, a);
        a["ort_gunluk_km"] = b.Gunluk;
        a["sonraki_bakim_km"] = b.SonrakiKm;
        a["sonraki_bakim_tarihi"] = b.SonrakiTarih;
    }

    /// <summary>İş emrinin araca yazacağı km / son bakım değişiklikleri (kabulde giriş km, teslimde çıkış km ve periyodik bakım).</summary>
    static Kayit AracGuncellemesi(Kayit ie, Kayit arac, bool ekle, bool teslim)
    {
        var v = new Kayit();
        // kmVar records whether the vehicle has any reading yet. Without one, any entered km is
        // accepted.
        bool kmVar = !arac.Bos("son_km");
        long sonKm = arac.Tam("son_km");
        // Intake km is applied only when the order is being created, and only if it moves the
        // odometer forward. Example: a vehicle at 85,000 with giris_km 84,000 stays unchanged.
        if (ekle && !ie.Bos("giris_km") && (!kmVar || ie.Tam("giris_km") > sonKm))
        {
            v["son_km"] = ie.Tam("giris_km");
            v["son_km_tarihi"] = Gun(Ham(ie, "kabul_tarihi"));
            // The local copies are updated so the exit-km check below compares against the intake
            // reading just applied, not the stored one.
            kmVar = true;
            sonKm = ie.Tam("giris_km");
        }
        // Non-delivery saves stop here. Exit km and the service record are written only when
        // teslim is true.
        if (!teslim) return v;
        if (!ie.Bos("cikis_km") && (!kmVar || ie.Tam("cikis_km") > sonKm))
        {
            v["son_km"] = ie.Tam("cikis_km");
            v["son_km_tarihi"] = Gun(Ham(ie, "teslim_tarihi"));
        }
        // is_turu is a comma-separated list. Any trimmed item counts as a match, e.g. "lastik,
        // periyodik_bakim".
        if (ie.Metin("is_turu").Split(',').Any(t => t.Trim() == "periyodik_bakim"))
        {
            // The service km recorded is the intake km, not the exit km.
            v["son_bakim_km"] = ie.Tam("giris_km");
            v["son_bakim_tarihi"] = Gun(Ham(ie, "teslim_tarihi"));
        }
        return v;
    }

    // ---------------- randevu ----------------

    /// <summary>Randevu: durum ve süre varsayılanı; plaka, müşteri ve telefon araçtan/müşteriden.</summary>
    public static void RandevuOnce(Kayit r, Kayit? eski, Uygulama app)
    {
        if (r.Bos("durum")) r["durum"] = "bekliyor";
        if (r.Bos("sure_dk")) r["sure_dk"] = 60;
        // Plate and owner are refreshed when the plate is empty or the vehicle changed. For a new
        // appointment eski is null, so the id is compared with 0 and any linked vehicle triggers
        // the copy. This overwrites musteri_id with the vehicle's owner.
        if ((r.Bos("plaka") || r.Tam("arac_id") != (eski?.Tam("arac_id") ?? 0)) && Bagli(app, "arac", r.Tam("arac_id")) is { } arac)
        {
            r["plaka"] = Ham(arac, "plaka");
            r["musteri_id"] = Ham(arac, "musteri_id");
        }
        // This must follow the copy above, because it looks up the customer through the musteri_id
        // that may have just been set. The phone is filled only if the appointment has none and
        // the customer has one.
        if (r.Bos("telefon") && Bagli(app, "musteri", r.Tam("musteri_id")) is { } m && !m.Bos("telefon"))
            r["telefon"] = Ham(m, "telefon");
    }

    // ---------------- is_emri ----------------

    /// <summary>İş emri kayıt öncesi: varsayılanlar, araçtan plaka/müşteri, kalem tutarları, toplamlar, müşteri payı,
    /// durum değişim zamanı; teslimde çıkış km, onay aşım kilidi, garanti bitişi ve sonraki bakım.</summary>
    public static void IsEmriOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        bool ekle = eski is null;
        string eskiDurum = eski?.Metin("durum") ?? "";
        if (k.Bos("durum")) k["durum"] = "kabul";
        if (k.Bos("kabul_tarihi")) k["kabul_tarihi"] = Simdi();
        // The warranty period comes from the sector setting, with 6 passed as its fallback.
        if (k.Bos("iscilik_garanti_ay")) k["iscilik_garanti_ay"] = app.SektorAyarTam("iscilik_garanti_ay", 6);

        if (k.Tam("arac_id") <= 0) throw new Hata("Araç seçin.");
        Kayit arac = app.Bul("arac", k.Tam("arac_id")) ?? throw new Hata("Araç bulunamadı.");
        // When ekle is false, eski is non-null, which is why the ! is used. Plate and customer are
        // copied only on insert or a vehicle change, so other saves keep manual edits.
        if (ekle || k.Tam("arac_id") != eski!.Tam("arac_id"))
        {
            k["plaka"] = Ham(arac, "plaka");
            k["musteri_id"] = Ham(arac, "musteri_id");
        }
        // Inferred only when empty. A linked damage file gives trafik_sigortasi if its
        // sigorta_turu starts with "trafik", otherwise kasko. Without a file, a fleet customer
        // gives filo and everyone else musteri.
        if (k.Bos("odeme_turu"))
            k["odeme_turu"] = Bagli(app, "hasar_dosyasi", k.Tam("hasar_dosyasi_id")) is { } dosya
                ? (dosya.Metin("sigorta_turu").StartsWith("trafik", StringComparison.Ordinal) ? "trafik_sigortasi" : "kasko")
                : Bagli(app, "musteri", k.Tam("musteri_id"))?.Metin("tur") == "filo" ? "filo" : "musteri";

        string durum = k.Metin("durum");
        // When no line list is passed, totals use the stored lines (none for a new order). This
        // keeps header-only saves consistent with their lines.
        List<Kayit> satirlar = kalemler ?? (ekle ? new List<Kayit>() : app.Kalemler("is_emri", eski!.Id));
        // Only lines passed in are filled and flagged. stok_dusuldu is set only for stock-tracked
        // parts: 1 when fitted and the order is not cancelled. The movements themselves are
        // written by StokMutabakat after the save.
        if (kalemler is not null)
            foreach (Kayit s in kalemler)
            {
                KalemDoldur(app, s);
                if (s.Metin("tur") == "parca" && Bagli(app, "parca", s.Tam("parca_id"))?.Tam("stok_takip") == 1)
                    s["stok_dusuldu"] = s.Metin("parca_durumu") == "takildi" && durum != "iptal" ? 1 : 0;
            }
        // Totals must come first: MusteriPayi reads the genel_toplam written here, and kalan
        // depends on the share.
        IsEmriToplamlari(app, k, satirlar);
        k["musteri_payi"] = MusteriPayi(app, k);
        // Collections not booked as insurance, minus refunds, on this order. Example: musteri_payi
        // 5,000, collected 3,000, refunded 500 gives odenen 2,500 and kalan 2,500.
        decimal odenen = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'tahsilat' AND COALESCE(`cari_turu`, '') <> 'sigorta' THEN `tutar` " +
            "WHEN `yon` = 'iade' THEN -`tutar` ELSE 0 END), 0) FROM `kasa_hareket` WHERE `is_emri_id` = ?", eski?.Id ?? 0));
        k["odenen"] = odenen;
        k["kalan"] = Yuvarla(k.Ondalik("musteri_payi") - odenen);

        // Everything below runs only when the status actually changes. Re-saving an order that is
        // already delivered skips the delivery checks.
        if (durum == eskiDurum) return;
        k["durum_degisim_zamani"] = Simdi();
        if (durum != "teslim_edildi") return;

        // DogrulamaHatasi ties the message to the cikis_km field, unlike the general Hata used
        // elsewhere.
        if (k.Bos("cikis_km"))
            throw new DogrulamaHatasi(new Dictionary<string, string> { ["cikis_km"] = "Çıkış km girilmeli." });
        if (k.Tam("cikis_km") < k.Tam("giris_km"))
            throw new DogrulamaHatasi(new Dictionary<string, string>
            {
                ["cikis_km"] = "Çıkış km (" + Tr.SayiBicim(k.Tam("cikis_km")) + ") giriş km'den (" + Tr.SayiBicim(k.Tam("giris_km")) + ") küçük olamaz."
            });
        // Uses satirlar, so lines being saved in this same call are checked, not only the stored
        // ones.
        AsimBilgisi asim = AsimKalemlerden(app, satirlar);
        if (asim.Kilit) throw new Hata("Teslim edilemez — onay aşım kilidi: " + asim.Mesaj);
        // A delivery date the user changed is kept. An empty date, or one unchanged from the
        // previous save, is replaced by now.
        if (k.Bos("teslim_tarihi") || k.Metin("teslim_tarihi") == eski?.Metin("teslim_tarihi")) k["teslim_tarihi"] = Simdi();
        // Example: delivery on day X with 6 months gives X plus 6 months. With 0 months,
        // garanti_bitis is left as it was.
        if (k.Tam("iscilik_garanti_ay") > 0)
            k["garanti_bitis"] = Tr.TarihEkle(Gun(Ham(k, "teslim_tarihi")), (int)k.Tam("iscilik_garanti_ay"), "month");
        // The delivery's km and service changes are applied to a copy of the vehicle, so the
        // next-maintenance values shown on the order already reflect this delivery. The vehicle
        // itself is saved later in IsEmriSonra.
        Kayit tahmin = arac.Kopya();
        foreach (KeyValuePair<string, object?> a in AracGuncellemesi(k, arac, ekle, true)) tahmin[a.Key] = a.Value;
        BakimBilgisi b = BakimHesapla(app, tahmin);
        k["sonraki_bakim_km"] = b.SonrakiKm;
        k["sonraki_bakim_tarihi"] = b.SonrakiTarih;
    }

    /// <summary>İş emri kayıt sonrası: stok mutabakatı, araç km/bakım, teslimde MoYDeN kaydı, hasar dosyası bağı ve yeniden hesabı.</summary>
    public static void IsEmriSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Runs on every save. Cancelling an order therefore returns its fitted parts to stock
        // here.
        StokMutabakat(app, k);
        // teslim is true only on the transition into teslim_edildi, so the km update and the oil
        // record happen once.
        bool teslim = k.Metin("durum") == "teslim_edildi" && eski?.Metin("durum") != "teslim_edildi";
        if (Bagli(app, "arac", k.Tam("arac_id")) is { } arac)
        {
            // On updates ekle is false, so intake km is not reapplied. A save happens only when
            // there is at least one change.
            Kayit veri = AracGuncellemesi(k, arac, eski is null, teslim);
            if (veri.Count > 0) Kodla(() => app.Kaydet("arac", veri, arac.Id, null, SessizKod));
        }
        if (teslim) YagDegisimKaydi(app, k);
        long dosyaId = k.Tam("hasar_dosyasi_id"), eskiDosyaId = eski?.Tam("hasar_dosyasi_id") ?? 0;
        // When the order moves to another damage file, the old file's back-link is cleared, but
        // only if it still points to this order.
        if (eskiDosyaId != dosyaId && Bagli(app, "hasar_dosyasi", eskiDosyaId)?.Tam("is_emri_id") == k.Id)
            Kodla(() => app.Kaydet("hasar_dosyasi", new Kayit { ["is_emri_id"] = null }, eskiDosyaId, null, SessizKod));
        // The file is saved when it has no order yet, when the order is new, or when genel_toplam
        // changed. HasarTutarlari uses that total for the customer contribution. When the file is
        // already linked, the save carries no fields.
        if (Bagli(app, "hasar_dosyasi", dosyaId) is { } dosya
            && (dosya.Tam("is_emri_id") <= 0 || eski is null || k.Ondalik("genel_toplam") != eski.Ondalik("genel_toplam")))
        {
            var v = new Kayit();
            if (dosya.Tam("is_emri_id") <= 0) v["is_emri_id"] = k.Id;
            Kodla(() => app.Kaydet("hasar_dosyasi", v, dosyaId, null, SessizKod));
        }
    }

    /// <summary>Teslim edilen işte yağ (yag_mi) parçası varsa iş emrinin tek MoYDeN kaydını oluşturur ya da günceller.</summary>
    static void YagDegisimKaydi(Uygulama app, Kayit ie)
    {
        var yaglar = app.Kalemler("is_emri", ie.Id)
            .Where(s => s.Metin("tur") == "parca")
            .Select(s => (Kalem: s, Parca: Bagli(app, "parca", s.Tam("parca_id"))))
            .Where(x => x.Parca?.Tam("yag_mi") == 1).ToList();
        // Total litres are the sum of oil-line quantities. With no oil parts, or zero quantities,
        // no record is written.
        decimal litre = yaglar.Sum(x => x.Kalem.Ondalik("miktar"));
        if (litre <= 0) return;
        // At most one record per order: an existing id is updated, and a null id creates a new
        // record.
        Kayit? mevcut = app.Listele("yag_degisim", new Kosul { ["is_emri_id"] = ie.Id }, null, 1).FirstOrDefault();
        // bildirim_durumu is reset to bekliyor on every write, including updates of an existing
        // record.
        var veri = new Kayit
        {
            ["tarih"] = Gun(Ham(ie, "teslim_tarihi")),
            ["plaka"] = Ham(ie, "plaka"),
            ["km"] = Ham(ie, "giris_km"),
            ["yag_urun"] = string.Join(", ", yaglar.Select(x => x.Parca!.Metin("ad")).Distinct()),
            ["yeni_yag_litre"] = litre,
            ["atik_yag_litre"] = Ham(ie, "atik_yag_litre"),
            ["bildirim_durumu"] = "bekliyor",
            ["is_emri_id"] = ie.Id
        };
        Kodla(() => app.Kaydet("yag_degisim", veri, mevcut?.Id, null, SessizKod));
    }

    /// <summary>İş emrinin stok hareketlerini kalemlerle eşitler: takılan (iptalde hiç) stoklu parça miktarı kadar çıkış;
    /// fazlası (iptal, silinen ya da geri alınan kalem) ters hareketle geri girer. Tekrar çağrılması güvenlidir.</summary>
    internal static void StokMutabakat(Uygulama app, Kayit ie)
    {
        long id = ie.Id;
        bool iptal = ie.Metin("durum") == "iptal";
        var hedefler = new Dictionary<long, decimal>();
        foreach (Kayit s in app.Kalemler("is_emri", id))
        {
            long pid = s.Tam("parca_id");
            if (s.Metin("tur") != "parca" || pid <= 0) continue;
            // Several lines can use the same part, so targets are summed per part. Lines that are
            // not fitted, or any line on a cancelled order, add 0.
            hedefler.TryGetValue(pid, out decimal h);
            hedefler[pid] = h + (!iptal && s.Metin("parca_durumu") == "takildi" ? s.Ondalik("miktar") : 0m);
        }
        // Parts that have past movements but no longer appear on any line get target 0, so their
        // issued quantity is returned.
        foreach (long pid in app.Db.KolonTam("SELECT DISTINCT `parca_id` FROM `stok_hareket` WHERE `is_emri_id` = ? AND `parca_id` IS NOT NULL", id))
            hedefler.TryAdd(pid, 0m);
        foreach (KeyValuePair<long, decimal> h in hedefler)
        {
            Kayit? p = app.Bul("parca", h.Key);
            // Parts that are missing or not stock-tracked are skipped, even if they have
            // movements.
            if (p is null || p.Tam("stok_takip") != 1) continue;
            // Outgoing movements are stored as negative quantities, so negating their sum gives
            // the net quantity issued so far.
            decimal mevcut = app.Db.DegerOndalik("SELECT COALESCE(SUM(-`miktar`), 0) FROM `stok_hareket` WHERE `is_emri_id` = ? AND `parca_id` = ?", id, h.Key);
            // Example: lines of 2 and 1.5 fitted give a target of 3.5. With 2 already issued, fark
            // is 1.5, and an is_emri_cikis of −1.5 is written. After cancelling, the target is 0
            // and fark −3.5 writes an is_emri_iade of +3.5.
            decimal fark = Math.Round(h.Value - mevcut, 3, MidpointRounding.AwayFromZero);
            // No difference means no row, so repeated calls add nothing once stock matches the
            // lines.
            if (fark == 0) continue;
            var hareket = new Kayit
            {
                ["tarih"] = Simdi(),
                ["parca_id"] = h.Key,
                ["tur"] = fark > 0 ? "is_emri_cikis" : "is_emri_iade",
                ["miktar"] = -fark,
                ["birim_fiyat"] = Ham(p, "alis_fiyati"),
                ["is_emri_id"] = id,
                ["aciklama"] = ie.Metin("is_emri_no") + " " + ie.Metin("plaka") + (fark > 0 ? "" : " iptal/iade")
            };
            Kodla(() => app.Kaydet("stok_hareket", hareket, null, null, SessizKod));
        }
    }

    /// <summary>Teslim edilmiş iş emri silinemez; silinenin takılı parçaları iptaldeki gibi stoğa döner.</summary>
    public static void IsEmriSilOnce(Kayit k, Uygulama app)
    {
        if (k.Metin("durum") == "teslim_edildi") throw new Hata("Teslim edilmiş iş emri silinemez.");
        // The status is changed only in memory, so StokMutabakat computes zero targets and writes
        // return movements for everything issued.
        k["durum"] = "iptal";
        StokMutabakat(app, k);
    }

    // ---------------- ariza_bulgu ----------------

    /// <summary>Bulgu varsayılanları: tarih, sistem, önem, müşteriye göster, teklife eklendi.</summary>
    public static void BulguOnce(Kayit b, Kayit? eski, Uygulama app)
    {
        // Each default applies only when the field is empty.
        if (b.Bos("tarih")) b["tarih"] = Simdi();
        if (b.Bos("sistem")) b["sistem"] = "diger";
        if (b.Bos("onem")) b["onem"] = "sari_yakinda";
        if (b.Bos("musteriye_goster")) b["musteriye_goster"] = 1;
        if (b.Bos("teklife_eklendi")) b["teklife_eklendi"] = 0;
    }

    /// <summary>Bulgu girilince "kabul"deki iş emri "tespit"e geçer.</summary>
    public static void BulguSonra(Kayit b, Uygulama app)
    {
        long ieId = b.Tam("is_emri_id");
        // Only an order still in kabul moves to tespit. Later statuses are not pushed back.
        if (Bagli(app, "is_emri", ieId)?.Metin("durum") == "kabul")
            Kodla(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "tespit" }, ieId, null, SessizKod));
    }

    // ---------------- teklif ----------------

    /// <summary>Teklif kayıt öncesi: kilitli teklif değişmez; varsayılanlar, aile numarası ve revizyon; karar/kilit yalnız kod bağlamında;
    /// kalem tutarları ve toplamlar; gönderimde geçerlilik; kilitlenirken kararlar, durum ve onaylanan tutar.</summary>
    public static void TeklifOnce(Kayit t, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Checked before anything else, and regardless of KodModu, so no save path alters a locked
        // quote.
        if (eski?.Tam("kilitli") == 1)
            throw new Hata("Teklif kilitli: müşteri kararı " + Tr.TarihSaatBicim(Ham(eski, "onay_zamani")) +
                " tarihinde kaydedildi; değişiklik için ek teklif (yeni revizyon) açın.");
        long ieId = t.Tam("is_emri_id");
        if (Bagli(app, "is_emri", ieId) is null) throw new Hata("İş emri seçin.");
        string eskiDurum = eski?.Metin("durum") ?? "";
        if (eski is null)
        {
            if (t.Bos("tarih")) t["tarih"] = Simdi();
            if (t.Bos("gecerlilik_saat")) t["gecerlilik_saat"] = app.SektorAyarTam("teklif_gecerlilik_saat", 72);
            if (t.Bos("durum")) t["durum"] = "taslak";
            if (t.Bos("kilitli")) t["kilitli"] = 0;
            // Revisions share the number of the order's first quote that has one, so all quotes
            // for an order carry one family number.
            if (t.Bos("teklif_no"))
                t["teklif_no"] = app.Db.DegerMetin("SELECT `teklif_no` FROM `teklif` WHERE `is_emri_id` = ? AND `teklif_no` IS NOT NULL ORDER BY `id` LIMIT 1", ieId);
            // Example: existing revisions 1 and 2 make the new one 3.
            if (t.Bos("revizyon"))
                t["revizyon"] = 1 + app.Db.DegerTam("SELECT COALESCE(MAX(`revizyon`), 0) FROM `teklif` WHERE `is_emri_id` = ?", ieId);
        }
        bool kilitleniyor = t.Tam("kilitli") == 1;
        string durum = t.Metin("durum");
        // Unless KodModu is set, a save cannot lock the quote or move it into a decision status.
        // Such values only arrive through TeklifOnayla.
        if (!KodModu && (kilitleniyor || (durum != eskiDurum && durum is ("onaylandi" or "kismi_onay" or "reddedildi"))))
            throw new Hata("Onay durumu elle verilemez; müşteri kararını Müşteri onayı ekranından kaydedin.");

        // As with work orders, header-only saves use the stored lines.
        List<Kayit> satirlar = kalemler ?? (eski is null ? new List<Kayit>() : app.Kalemler("teklif", eski.Id));
        foreach (Kayit s in satirlar)
        {
            KalemDoldur(app, s);
            if (s.Bos("musteri_karari")) s["musteri_karari"] = "bekliyor";
            if (s.Bos("oncelik")) s["oncelik"] = "zorunlu";
        }
        // Totals are summed after KalemDoldur, so each line's tutar and kdv_tutar are fresh.
        decimal ara = satirlar.Sum(s => s.Ondalik("tutar")), kdv = satirlar.Sum(s => s.Ondalik("kdv_tutar"));
        t["ara_toplam"] = Yuvarla(ara);
        t["kdv_toplam"] = Yuvarla(kdv);
        t["genel_toplam"] = Yuvarla(ara + kdv);

        // On entering gonderildi, the send time is set to now unless a new one was supplied.
        if (durum == "gonderildi" && eskiDurum != "gonderildi")
        {
            string verilen = t.Metin("gonderim_zamani");
            if (verilen.Length == 0 || verilen == (eski?.Metin("gonderim_zamani") ?? "")) t["gonderim_zamani"] = Simdi();
        }
        // Example: sent at 10:00 with 72 hours gives a deadline three days later at 10:00.
        // SaatEkle works on the text value.
        if (!t.Bos("gonderim_zamani")) t["son_gecerlilik"] = SaatEkle(t.Metin("gonderim_zamani"), t.Tam("gecerlilik_saat"));

        // An unlocked quote never carries an approved amount.
        if (!kilitleniyor)
        {
            t["onaylanan_tutar"] = 0m;
            return;
        }
        if (satirlar.Count == 0) throw new Hata("Teklifte kalem yok.");
        // Every line needs onay or ret. bekliyor or an empty decision counts as undecided and
        // blocks the lock.
        int kararsiz = satirlar.Count(s => s.Metin("musteri_karari") is not ("onay" or "ret"));
        if (kararsiz > 0) throw new Hata(kararsiz + " kalem için karar verilmedi; her kaleme onay ya da ret seçin.");
        if (t.Bos("onay_zamani")) t["onay_zamani"] = Simdi();
        foreach (Kayit s in satirlar)
            if (s.Bos("karar_zamani")) s["karar_zamani"] = Ham(t, "onay_zamani");
        // The approval time is compared as text against the deadline. A later approval rejects the
        // lock.
        if (!t.Bos("son_gecerlilik") && string.CompareOrdinal(t.Metin("onay_zamani"), t.Metin("son_gecerlilik")) > 0)
            throw new Hata("Teklifin geçerlilik süresi doldu; yeni revizyon açın.");
        int onay = satirlar.Count(s => s.Metin("musteri_karari") == "onay");
        // Example: 3 lines with 2 approved gives kismi_onay. All approved gives onaylandi, none
        // gives reddedildi.
        t["durum"] = onay == satirlar.Count ? "onaylandi" : onay == 0 ? "reddedildi" : "kismi_onay";
        // The approved amount includes VAT, matching the approval base that KalemOnayi uses.
        t["onaylanan_tutar"] = Yuvarla(satirlar.Where(s => s.Metin("musteri_karari") == "onay").Sum(s => BrutTutar(s)));
    }

    /// <summary>Teklif kayıt sonrası: bulgular "teklifte" işaretlenir; gönderilince iş emri "teklif bekliyor";
    /// kilitlenince onaylanan kalemler iş emrine aktarılır ve iş emri durumu ilerler.</summary>
    public static void TeklifSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        long ieId = t.Tam("is_emri_id");
        List<Kayit> satirlar = app.Kalemler("teklif", t.Id);
        // Each distinct finding on the quote is marked once. Findings already marked are not
        // re-saved.
        foreach (long bulguId in satirlar.Select(s => s.Tam("bulgu_id")).Where(x => x > 0).Distinct().ToList())
            if (app.Bul("ariza_bulgu", bulguId) is { } bulgu && bulgu.Tam("teklife_eklendi") != 1)
                Kodla(() => app.Kaydet("ariza_bulgu", new Kayit { ["teklife_eklendi"] = 1 }, bulguId, null, SessizKod));

        Kayit? ie = Bagli(app, "is_emri", ieId);
        if (ie is null) return;
        // The order moves to teklif_bekliyor only on the transition to gonderildi and only from
        // kabul or tespit. ie is reloaded so the status check below sees that change.
        if (t.Metin("durum") == "gonderildi" && eski?.Metin("durum") != "gonderildi" && ie.Metin("durum") is ("kabul" or "tespit"))
        {
            Kodla(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "teklif_bekliyor" }, ieId, null, SessizKod));
            ie = app.Bul("is_emri", ieId)!;
        }
        // Lines are transferred only when the quote becomes locked in this save, not on later
        // saves.
        if (t.Tam("kilitli") != 1 || eski?.Tam("kilitli") == 1) return;

        List<Kayit> onaylar = satirlar.Where(s => s.Metin("musteri_karari") == "onay").ToList();
        List<Kayit> mevcut = app.Kalemler("is_emri", ieId);
        // teklif_kalem_id on existing order lines prevents transferring the same approved line
        // twice.
        HashSet<long> aktarilan = mevcut.Select(s => s.Tam("teklif_kalem_id")).ToHashSet();
        foreach (Kayit o in onaylar.Where(o => !aktarilan.Contains(o.Id)))
        {
            Kayit yeni = KalemKopyasi(o);
            yeni["teklif_kalem_id"] = o.Id;
            mevcut.Add(yeni);
        }
        var veri = new Kayit();
        // The order advances to onaylandi only if something was approved and it is still in an
        // early status.
        if (onaylar.Count > 0 && ie.Metin("durum") is ("kabul" or "tespit" or "teklif_bekliyor")) veri["durum"] = "onaylandi";
        // The full line list is passed, so the work order's own before-save rule recomputes totals
        // with the new lines.
        Kodla(() => app.Kaydet("is_emri", veri, ieId, mevcut, SessizKod));
    }

    /// <summary>Müşteri kararı kaydedilmiş (kilitli) teklif silinemez.</summary>
    public static void TeklifSilOnce(Kayit t)
    {
        if (t.Tam("kilitli") == 1) throw new Hata("Müşteri kararı kaydedilmiş (kilitli) teklif silinemez.");
    }

    /// <summary>Gönderilmiş, kilitlenmemiş teklifin geçerlilik süresi geçti mi (ya da durumu "süresi doldu" mu).</summary>
    public static bool TeklifSuresiDoldu(Kayit t) =>
        t.Tam("kilitli") != 1 && (t.Metin("durum") == "suresi_doldu"
            || (t.Metin("durum") is ("gonderildi" or "goruntulendi") && !t.Bos("son_gecerlilik")
                && string.CompareOrdinal(t.Metin("son_gecerlilik"), Simdi()) < 0));

    // ---------------- parca / stok ----------------

    /// <summary>Parça: alış ve kâr oranından satış fiyatı; stok, KDV ve aktif varsayılanı.</summary>
    public static void ParcaOnce(Kayit p, Kayit? eski, Uygulama app)
    {
        if (p.Bos("aktif")) p["aktif"] = 1;
        decimal alis = p.Ondalik("alis_fiyati");
        // The sale price is recomputed when empty, or on update when the purchase price or margin
        // changed. A price typed on a new part is kept. Example: alis 100 with kar_orani 25 gives
        // 125.
        if (alis > 0 && (p.Bos("satis_fiyati") || (eski is not null
                && (alis != eski.Ondalik("alis_fiyati") || p.Ondalik("kar_orani") != eski.Ondalik("kar_orani")))))
            p["satis_fiyati"] = Yuvarla(alis * (1 + p.Ondalik("kar_orani") / 100m));
        if (p.Bos("stok_miktari")) p["stok_miktari"] = 0m;
        if (p.Bos("kdv_orani")) p["kdv_orani"] = 20m;
    }

    /// <summary>Stok hareketi: tarih varsayılanı; elle girilen harekette işaret yönü belirler (çıkış türleri eksi).</summary>
    public static void StokHareketOnce(Kayit k, Kayit? eski)
    {
        if (k.Bos("tarih")) k["tarih"] = Simdi();
        // Only manual movements (no work order) get their sign from the type; movements written by
        // StokMutabakat keep their own sign. Example: fire with 3 is stored as −3.
        if (k.Tam("is_emri_id") <= 0 && k.TamVeyaNull("miktar") is not null)  // okunamayan miktar alan denetimine kalır
        {
            decimal m = Math.Abs(k.Ondalik("miktar"));
            k["miktar"] = k.Metin("tur") is ("sayim_eksik" or "is_emri_cikis" or "fire" or "tedarikci_iade") ? -m : m;
        }
    }

    /// <summary>Hareketten sonra ilgili parçaların stok miktarı yenilenir.</summary>
    public static void StokHareketSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        StokYenile(app, k.Tam("parca_id"));
        // When a movement moves to another part, both the new and the old part are refreshed.
        if (eski is not null && eski.Tam("parca_id") != k.Tam("parca_id")) StokYenile(app, eski.Tam("parca_id"));
    }

    /// <summary>İş emrinden gelen stok hareketi elle silinemez.</summary>
    public static void StokHareketSilOnce(Kayit k)
    {
        if (k.Tam("is_emri_id") > 0)
            throw new Hata("İş emrinden gelen stok hareketi elle silinemez; iş emrini iptal edin ya da kalemi düzeltin.");
    }

    /// <summary>Parçanın stok miktarını tüm hareketlerinin toplamına eşitler.</summary>
    public static void StokYenile(Uygulama app, long parcaId)
    {
        if (Bagli(app, "parca", parcaId) is null) return;
        // Stock is the sum of all movements, rounded to 3 decimals.
        decimal stok = Math.Round(app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`), 0) FROM `stok_hareket` WHERE `parca_id` = ?", parcaId), 3, MidpointRounding.AwayFromZero);
        Kodla(() => app.Kaydet("parca", new Kayit { ["stok_miktari"] = stok }, parcaId, null, SessizKod));
    }

    /// <summary>Tedarikçi bakiyesi: alışlar (miktar × birim fiyat) − ödemeler.</summary>
    public static decimal TedarikciBakiye(Uygulama app, long tedarikciId)
    {
        // Example: purchases of 10 × 50 and 4 × 25 with payments of 400 leave 200.
        return Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar` * `birim_fiyat`), 0) FROM `stok_hareket` WHERE `tedarikci_id` = ? AND `tur` = 'alis'", tedarikciId)
            - app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `kasa_hareket` WHERE `tedarikci_id` = ? AND `yon` = 'odeme'", tedarikciId));
    }

    // ---------------- kasa_hareket ----------------

    /// <summary>Kasa hareketi: tarih, cari (müşteri / sigorta / tedarikçi) ve ödeme yöntemi varsayılanları.</summary>
    public static void KasaOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (k.Bos("tarih")) k["tarih"] = Simdi();
        // The customer is taken from the linked work order first, and otherwise from the damage
        // file's insurer.
        if (k.Bos("musteri_id") && Bagli(app, "is_emri", k.Tam("is_emri_id")) is { } ie) k["musteri_id"] = Ham(ie, "musteri_id");
        if (k.Bos("musteri_id") && Bagli(app, "hasar_dosyasi", k.Tam("hasar_dosyasi_id")) is { } dosya) k["musteri_id"] = Ham(dosya, "sigorta_sirketi_id");
        if (k.Bos("cari_turu"))
        {
            // Priority is damage file (sigorta), then supplier, then customer or work order. If
            // none applies, cari_turu stays empty.
            string? cari = k.Tam("hasar_dosyasi_id") > 0 ? "sigorta"
                : k.Tam("tedarikci_id") > 0 ? "tedarikci"
                : k.Tam("musteri_id") > 0 || k.Tam("is_emri_id") > 0 ? "musteri" : null;
            if (cari is not null) k["cari_turu"] = cari;
        }
        if (k.Bos("odeme_yontemi")) k["odeme_yontemi"] = "nakit";
    }

    /// <summary>Kasa hareketini bağlı iş emrine (ödenen/kalan) ve hasar dosyasına (sigorta ödenen/alacak) yansıtır.</summary>
    public static void KasaYansit(Uygulama app, Kayit k, Kayit? eski = null)
    {
        // Both the new and the old work order are refreshed, so a payment moved between orders
        // updates both.
        foreach (long id in new[] { k.Tam("is_emri_id"), eski?.Tam("is_emri_id") ?? 0 }.Where(x => x > 0).Distinct())
            IsEmriYenile(app, id);
        // The file is saved with no field changes, but only if it still exists.
        foreach (long id in new[] { k.Tam("hasar_dosyasi_id"), eski?.Tam("hasar_dosyasi_id") ?? 0 }.Where(x => x > 0).Distinct())
            if (app.Bul("hasar_dosyasi", id) is not null)
                Kodla(() => app.Kaydet("hasar_dosyasi", new Kayit(), id, null, SessizKod));
    }

    // ---------------- hasar_dosyasi ----------------

    /// <summary>Hasar dosyası: araç ve sahibi, sigorta tutarları, alacak kapanınca otomatik kapanış (yeniden doğunca ödeme bekleniyor), ödeme takip tarihi.</summary>
    public static void HasarOnce(Kayit h, Kayit? eski, Uygulama app)
    {
        if (h.Bos("arac_id") && Bagli(app, "is_emri", h.Tam("is_emri_id")) is { } ie) h["arac_id"] = Ham(ie, "arac_id");
        // The owner is refreshed when empty or when the vehicle differs from the stored one. For a
        // new file, any linked vehicle triggers it.
        if ((h.Bos("musteri_id") || h.Tam("arac_id") != (eski?.Tam("arac_id") ?? 0)) && Bagli(app, "arac", h.Tam("arac_id")) is { } arac)
            h["musteri_id"] = Ham(arac, "musteri_id");
        HasarTutarlari(app, h, eski?.Id ?? 0);
        // Closes automatically once something was paid and nothing is owed. Reopens only a closed
        // file whose claim was previously settled. For a new file eski is null, the lifted
        // comparison is false, and it never reopens.
        if (h.Ondalik("sigorta_odenen") > 0.009m && h.Ondalik("sigorta_alacak") <= 0.009m && h.Metin("durum") is not ("kapandi" or "reddedildi"))
            h["durum"] = "kapandi";
        else if (h.Metin("durum") == "kapandi" && h.Ondalik("sigorta_alacak") > 0.009m && eski?.Ondalik("sigorta_alacak") <= 0.009m)
            h["durum"] = "odeme_bekleniyor";
        // The follow-up date is the invoice date plus the insurer's vade_gun, or 30 days when that
        // is unset or 0.
        if (h.Metin("durum") == "kapandi" || h.Bos("fatura_tarihi")) h["odeme_takip"] = null;
        else
        {
            long vade = Bagli(app, "musteri", h.Tam("sigorta_sirketi_id"))?.Tam("vade_gun") ?? 0;
            h["odeme_takip"] = Tr.TarihEkle(Gun(Ham(h, "fatura_tarihi")), (int)(vade > 0 ? vade : 30), "day");
        }
    }

    /// <summary>Dosyanın iş emrini bağlar; iş emrinin müşteri payı sigortadan beklenene göre yeniden hesaplanır.</summary>
    public static void HasarSonra(Kayit h, Kayit? eski, Uygulama app)
    {
        long ieId = h.Tam("is_emri_id");
        if (Bagli(app, "is_emri", ieId) is not { } ie) return;
        var veri = new Kayit();
        if (ie.Tam("hasar_dosyasi_id") != h.Id) veri["hasar_dosyasi_id"] = h.Id;
        // The order is saved when the link must be set, or when its stored share differs from the
        // recomputed one by more than 0.009.
        if (veri.Count > 0 || Math.Abs(ie.Ondalik("musteri_payi") - MusteriPayi(app, ie)) > 0.009m)
            Kodla(() => app.Kaydet("is_emri", veri, ieId, null, SessizKod));
    }

    /// <summary>Silinen dosyanın iş emri bağı kaldırılır; müşteri payı genel toplama döner.</summary>
    public static void HasarSilOnce(Kayit h, Uygulama app)
    {
        long ieId = h.Tam("is_emri_id");
        // The link is cleared only if the order still points to this file.
        if (Bagli(app, "is_emri", ieId)?.Tam("hasar_dosyasi_id") == h.Id)
            Kodla(() => app.Kaydet("is_emri", new Kayit { ["hasar_dosyasi_id"] = null }, ieId, null, SessizKod));
    }

    // ---------------- yag_degisim ----------------

    /// <summary>MoYDeN kaydı: plaka ve km iş emrinden; tarih ve bildirim varsayılanları.</summary>
    public static void YagDegisimOnce(Kayit y, Uygulama app)
    {
        if (Bagli(app, "is_emri", y.Tam("is_emri_id")) is { } ie)
        {
            if (y.Bos("plaka")) y["plaka"] = Ham(ie, "plaka");
            // km is taken from the order's intake reading, matching YagDegisimKaydi.
            if (y.Bos("km")) y["km"] = Ham(ie, "giris_km");
        }
        if (y.Bos("tarih")) y["tarih"] = Tr.Bugun();
        if (y.Bos("bildirim_durumu")) y["bildirim_durumu"] = "bekliyor";
        // The notification date is filled with today only when the status is sisteme_girildi and
        // no date was given.
        if (y.Metin("bildirim_durumu") == "sisteme_girildi" && y.Bos("bildirim_tarihi")) y["bildirim_tarihi"] = Tr.Bugun();
    }
}
