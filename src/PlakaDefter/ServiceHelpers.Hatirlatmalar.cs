/*
 * Builds the reminder-centre rows for one tab: each case in the switch queries vehicles,
 * appointments or work orders and collects (date, row) pairs. The pairs are then sorted by their
 * date string and cut to 200. The vehicle tabs share a memoised customer lookup, plus two sets of
 * vehicles read once per call: those in the workshop and those with an upcoming appointment. Their
 * eligibility check reads those sets. An unknown tab name matches no case and returns an empty
 * list.
 */
using CY.Veri;

namespace PlakaDefter;

/// <summary>Hatırlatma merkezi sorguları: bakım, muayene, sigorta, randevu teyidi, gelmeyen, lastik kampanyası, memnuniyet.</summary>
public static partial class ServiceHelpers
{
    /// <summary>Hatırlatma merkezinde bir satır: açılacak kayıt, müşteri, araç, başlık ve tek satırlık ayrıntı.</summary>
    public sealed record Hatirlatma(string VarlikAdi, long VarlikId, long MusteriId, long AracId, string Baslik, string Aciklama);

    /// <summary>Sekmenin hatırlatmaları (en çok 200, tarihe göre). gun: ileriye bakılan gün; memnuniyette geriye.</summary>
    public static List<Hatirlatma> Hatirlatmalar(Uygulama app, string sekme, int gun)
    {
        string bugun = Tr.Bugun();
        // Upper bound for the look-ahead tabs, e.g. gun 30 makes it today plus 30 days. The date
        // tabs have no lower bound, so overdue dates are listed too.
        string sinir = Tr.TarihEkle(bugun, gun, "day");
        var satirlar = new List<(string Tarih, Hatirlatma H)>();
        var musteriler = new Dictionary<long, Kayit?>();
        // Memoises customer records per id, including a null result, so vehicles sharing a
        // customer cost one lookup; ids of zero or below skip the lookup.
        Kayit? Musteri(long id)
        {
            if (id <= 0) return null;
            if (!musteriler.TryGetValue(id, out Kayit? m)) musteriler[id] = m = app.Bul("musteri", id);
            return m;
        }
        // Vehicles with a work order in any open status; Uygun drops them from every vehicle tab.
        var atolyede = new HashSet<long>(app.Db.KolonTam("SELECT DISTINCT `arac_id` FROM `is_emri` WHERE `durum` IN (" + AcikSql + ")"));
        // Appointments still pending or confirmed from now onward; past ones do not count as
        // booked.
        var randevulu = new HashSet<long>(app.Db.KolonTam("SELECT DISTINCT `arac_id` FROM `randevu` WHERE `durum` IN ('bekliyor','teyit_edildi') "
            + "AND `tarih_saat` >= ?", Simdi()));

        // Etkin araç, müşterisi pasif değil, şu an atölyede değil; istenirse İYS izni ve ileri tarihli randevu koşulu.
        bool Uygun(Kayit a, bool iysGerekli, bool randevusuz)
        {
            Kayit? m = Musteri(a.Tam("musteri_id"));
            // A missing customer, or one whose aktif field is empty, does not block the vehicle;
            // only an explicit 0 does.
            if (a.Tam("aktif") != 1 || atolyede.Contains(a.Id) || (m != null && !m.Bos("aktif") && m.Tam("aktif") == 0)) return false;
            // With no customer record the null-conditional gives null, which is not 1, so the
            // vehicle is dropped whenever consent is required.
            if (iysGerekli && m?.Tam("iys_izin") != 1) return false;
            return !randevusuz || !randevulu.Contains(a.Id);
        }
        void AracEkle(Kayit a, string tarih, string baslik, string aciklama) =>
            satirlar.Add((tarih, new Hatirlatma("arac", a.Id, a.Tam("musteri_id"), a.Id, baslik, aciklama)));
        void TarihSekmesi(string alan, string baslik, string ne, bool randevusuz)
        {
            foreach (Kayit a in app.Listele("arac", new Kosul { ["aktif"] = 1, [alan + " <="] = sinir }, alan + " ASC"))
            {
                // A range condition does not rule out an empty field, so it is checked again here.
                if (a.Bos(alan) || !Uygun(a, false, randevusuz)) continue;
                string t = Gun(a[alan]);
                string aciklama = AracAdi(a) + " — " + ne + " " + Tr.TarihBicim(t) + " (" + KalanGun(bugun, t) + ")";
                if (alan == "sonraki_bakim_tarihi")
                {
                    if (!a.Bos("sonraki_bakim_km")) aciklama += " · " + Tr.SayiBicim(a["sonraki_bakim_km"], 0) + " km";
                    // For maintenance, also shows today's estimated odometer from BakimHesapla
                    // when the vehicle has a last km reading.
                    if (BakimHesapla(app, a).TahminiKm is long tahmini) aciklama += " · bugün tahmini " + Tr.SayiBicim(tahmini, 0) + " km";
                }
                AracEkle(a, t, baslik, aciklama);
            }
        }

        switch (sekme)
        {
            case "bakim":
                // Only the maintenance tab hides vehicles that already have an upcoming
                // appointment; inspection and insurance tabs keep them.
                TarihSekmesi("sonraki_bakim_tarihi", HizmetEtiketi(app, "periyodik_bakim"), "sonraki bakım", true);
                break;
            case "muayene":
                TarihSekmesi("muayene_tarihi", HizmetEtiketi(app, "muayene_oncesi_kontrol"), "muayene", false);
                break;
            case "trafik_sigorta":
                TarihSekmesi("trafik_sigorta_bitis", "Trafik sigortası yenileme", "trafik sigortası bitişi", false);
                break;
            case "kasko":
                TarihSekmesi("kasko_bitis", "Kasko yenileme", "kasko bitişi", false);
                break;
            case "randevu":
                foreach (Kayit r in app.Listele("randevu", new Kosul
                {
                    ["durum"] = new[] { "bekliyor", "teyit_edildi" }, ["is_emri_id"] = null, ["tarih_saat <="] = sinir + " 23:59:59",
                }, "tarih_saat ASC"))
                {
                    string aciklama = string.Join(" · ", new[]
                    {
                        Tr.TarihSaatBicim(r["tarih_saat"]), r.Metin("plaka"), r.Metin("talep"), app.Goster("randevu", "durum", r["durum"]),
                    }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    string baslik = r.Bos("hizmet_turu") ? "Randevu" : app.Goster("randevu", "hizmet_turu", r["hizmet_turu"]);
                    satirlar.Add((r.Metin("tarih_saat"), new Hatirlatma("randevu", r.Id, r.Tam("musteri_id"), r.Tam("arac_id"), baslik, aciklama)));
                }
                break;
            case "gelmeyen":
            {
                var son = SonTarihler(app, "SELECT `arac_id`, MAX(`kabul_tarihi`) AS `son` FROM `is_emri` GROUP BY `arac_id`");
                foreach (Kayit a in app.Listele("arac", new Kosul { ["aktif"] = 1 }, "plaka ASC"))
                {
                    // Vehicles that never had a work order have no entry and are skipped; this tab
                    // also requires notification consent.
                    if (!son.TryGetValue(a.Id, out string? sonTarih) || !Uygun(a, true, true)) continue;
                    // Due date is a year after the last visit, e.g. last visit 2023-03-10 gives
                    // 2024-03-10, listed once that is within the boundary.
                    string vade = Tr.TarihEkle(Gun(sonTarih), 12, "month");
                    if (string.CompareOrdinal(vade, sinir) > 0) continue;
                    AracEkle(a, vade, HizmetEtiketi(app, "periyodik_bakim"), "Son geliş " + Tr.TarihBicim(Gun(sonTarih)) + " ("
                        + (Tr.GunFarki(Gun(sonTarih), bugun) / 30).ToString(Inv) + " ay önce) · " + AracAdi(a));
                }
                break;
            }
            case "kampanya":
            {
                // The tyre campaign uses a fixed 180-day window and ignores gun.
                string once = Tr.TarihEkle(bugun, -180, "day");
                var son = SonTarihler(app, "SELECT `arac_id`, MAX(`kabul_tarihi`) AS `son` FROM `is_emri` WHERE `is_turu` LIKE '%lastik%' GROUP BY `arac_id`");
                var lastikRandevu = new HashSet<long>(app.Db.KolonTam("SELECT DISTINCT `arac_id` FROM `randevu` WHERE `hizmet_turu` = 'lastik' "
                    + "AND `tarih_saat` >= ?", once));
                foreach (Kayit a in app.Listele("arac", new Kosul { ["aktif"] = 1 }, "plaka ASC"))
                {
                    son.TryGetValue(a.Id, out string? sonTarih);
                    // Dropped if a tyre work order or a tyre appointment falls inside the window.
                    // Vehicles with no tyre work at all stay and get an empty date, which sorts
                    // them first.
                    if ((sonTarih != null && string.CompareOrdinal(Gun(sonTarih), once) >= 0) || lastikRandevu.Contains(a.Id) || !Uygun(a, true, true)) continue;
                    AracEkle(a, sonTarih == null ? "" : Gun(sonTarih), HizmetEtiketi(app, "lastik"), AracAdi(a)
                        + " · mevsimlik lastik değişimi / lastik oteli · son lastik işlemi: " + (sonTarih == null ? "yok" : Tr.TarihBicim(Gun(sonTarih))));
                }
                break;
            }
            case "memnuniyet":
            {
                // Work orders that already have a satisfaction notification logged are not asked
                // again.
                var sorulan = new HashSet<long>(app.Db.KolonTam("SELECT DISTINCT `is_emri_id` FROM `bildirim_kayit` WHERE `tur` = 'memnuniyet' "
                    + "AND `is_emri_id` IS NOT NULL"));
                foreach (Kayit ie in app.Listele("is_emri", new Kosul
                {
                    ["durum"] = "teslim_edildi", ["teslim_tarihi >="] = Tr.TarihEkle(bugun, -gun, "day"), ["teslim_tarihi <="] = Simdi(),
                }, "teslim_tarihi ASC"))
                {
                    if (sorulan.Contains(ie.Id)) continue;
                    string isler = string.Join(", ", ie.Metin("is_turu").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(x => Etiket(IsTuru, x)));
                    string aciklama = string.Join(" · ", new[] { ie.Metin("is_emri_no"), ie.Metin("plaka"), "teslim " + Tr.TarihBicim(Gun(ie["teslim_tarihi"])), isler }
                        .Where(x => x.Length > 0));
                    satirlar.Add((ie.Metin("teslim_tarihi"), new Hatirlatma("is_emri", ie.Id, ie.Tam("musteri_id"), ie.Tam("arac_id"), "Memnuniyet araması", aciklama)));
                }
                break;
            }
        }
        // Ordinal ordering of these date strings gives chronological order because each key begins
        // with "yyyy-MM-dd".
        return satirlar.OrderBy(x => x.Tarih, StringComparer.Ordinal).Take(200).Select(x => x.H).ToList();
    }

    /// <summary>randevu.hizmet_turu seçeneğinin etiketi.</summary>
    static string HizmetEtiketi(Uygulama app, string kod) => app.Goster("randevu", "hizmet_turu", kod);

    /// <summary>"n gün kaldı", "bugün" ya da "n gün geçti".</summary>
    static string KalanGun(string bugun, string tarih)
    {
        int fark = Tr.GunFarki(bugun, tarih);
        // Example: tarih three days after bugun gives "3 gün kaldı"; two days before gives "2 gün
        // geçti".
        return fark > 0 ? fark.ToString(Inv) + " gün kaldı" : fark == 0 ? "bugün" : (-fark).ToString(Inv) + " gün geçti";
    }

    /// <summary>(arac_id, son) satırlarını araç → son tarih sözlüğüne çevirir.</summary>
    static Dictionary<long, string> SonTarihler(Uygulama app, string sql) =>
        app.Db.Satirlar(sql).Where(r => r.Tam("arac_id") > 0 && !r.Bos("son"))
            .GroupBy(r => r.Tam("arac_id")).ToDictionary(g => g.Key, g => g.First().Metin("son"));
}
