/*
 * Seeds an application with a complete set of sample workshop data through `SeedDemoData`: company
 * settings, users and staff, suppliers, part cards with opening stock, customers, vehicles,
 * finished and open work orders, insurance claim files, appointments, cash movements and message
 * logs. Every date is built relative to `Saat.Bugun` or `Saat.Simdi`, so the history always ends
 * at the moment the seed runs. A shared `Baglam` object carries the database ids of each created
 * record under short scenario keys, so later steps can link to earlier ones. That makes the call
 * order fixed: suppliers before parts, customers before vehicles, and staff and vehicles before
 * any work order. Most job steps go through the application's normal save path with `Sessiz`, and
 * a few timestamps are then overwritten directly in the database by `DbYaz`.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CY.Veri;

namespace PlakaDefter;

/// <summary>Gerçek kullanım görünümü için örnek veri — tam iş akışlı.
/// Kişi/firma/plaka/para uydurma; tarihler göreli (ne zaman açarsanız açın güncel).</summary>
public static class PdDemo
{
    /// <summary>
    /// One inspection finding on a work order: system, urgency level, title and an optional
    /// measurement. `IsEmri` stores each one as an `ariza_bulgu` row in array order, and estimate
    /// lines refer to them by that index.
    /// </summary>
    sealed record Finding(string Sistem, string Onem, string Baslik, string? Olcum = "");

    /// <summary>Senaryo kalemi. Tür verilmezse: parca kartı hizmet türündeyse <c>dis_hizmet</c>, değilse <c>parca</c>.</summary>
    sealed class EstimateItem
    {
        /// <summary>
        /// `PartKey` is a key into `Parcalar` and `Baglam.Parca`, not a database id. `LineKind`,
        /// when set, overrides the line type that `Kalem` would infer from the part card.
        /// </summary>
        public string? PartKey, LineKind, Description, Unit, Priority;
        /// <summary>
        /// Null `Quantity` becomes 1 and null `DiscountRate` becomes 0 in `Kalem`. A null
        /// `UnitPrice` falls back to the part's sale price, or to the hourly labour rate when there
        /// is no part.
        /// </summary>
        public decimal? Quantity, UnitPrice, DiscountRate;
        /// <summary>
        /// Zero-based position in the work order's `Bulgular` array. `Kalem` drops the link when
        /// the index is past the end of the finding ids it receives.
        /// </summary>
        public int? FindingIndex;
        /// <summary>
        /// `Not` becomes the line's manual approval note and `Durum` becomes its parts status.
        /// </summary>
        public string? Not, Durum;
        /// <summary>
        /// A personnel database id, taken from `Baglam.Personnel`, and stored as the line's
        /// `personel_id`.
        /// </summary>
        public long? Usta;
        /// <summary>
        /// Only `Akis` reads this flag, to build the list of rejected line positions. Helpers that
        /// call `Onayla` directly pass their own reject array instead.
        /// </summary>
        public bool Rejected;
    }

    /// <summary>Parça kartı ve açılış stoku satırı.</summary>
    sealed record ParcaSatiri(string Anahtar, string Kod, string Ad, string Tur, string Kategori,
        string? Marka, string? Oem, string? Birim, decimal Alis, decimal Kar, int Takip, int? Min,
        string? Raf, string? Tedarikci, int Yag, decimal Stok, decimal? Satis);

    /// <summary>
    /// Invariant culture, so numbers and dates are formatted the same on every machine.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Save option passed to most `Kaydet` calls in the seed.
    /// </summary>
    static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Part and service card table. Positional fields follow `ParcaSatiri`: key, code, name, type,
    /// category, brand, OEM number, unit, purchase price, margin, stock tracking, minimum stock,
    /// shelf, supplier key, oil flag, opening stock and an optional fixed sale price. Rows with
    /// opening stock above zero must name a supplier key, because `ParcaKartlari` resolves it with
    /// a null-forgiving lookup. The two service rows carry no stock and a fixed sale price.
    /// </summary>
    static readonly ParcaSatiri[] Parcalar =
    {
        new("yag530", "MY-530", "Motor yağı 5W-30 (dökme)", "sarf", "motor_yagi", "Castrol", "Edge 5W-30 LL", "lt", 265m, 45m, 1, 40, "A-01", "yag", 1, 120, null),
        new("yag1040", "MY-1040", "Motor yağı 10W-40 (dökme)", "sarf", "motor_yagi", "Petrol Ofisi", "Maxima 10W-40", "lt", 195m, 45m, 1, 20, "A-01", "yag", 1, 60, null),
        new("yf_egea", "YF-101", "Yağ filtresi (Fiat / Renault / Opel)", "parca", "filtre", "Mann", "W 712/95", "adet", 210m, 50m, 1, 5, "B-02", "bursa", 0, 14, null),
        new("yf_toyota", "YF-205", "Yağ filtresi (Toyota / Honda)", "parca", "filtre", "Bosch", "04152-YZZA6", "adet", 240m, 50m, 1, 4, "B-02", "bursa", 0, 3, null),
        new("yf_vag", "YF-310", "Yağ filtresi (VW / Skoda / Ford TDCi)", "parca", "filtre", "Mahle", "03N115562", "adet", 260m, 50m, 1, 4, "B-03", "bursa", 0, 9, null),
        new("hf", "HF-120", "Hava filtresi", "parca", "filtre", "Mann", "C 27 006", "adet", 290m, 45m, 1, 4, "B-04", "bursa", 0, 11, null),
        new("pf", "PF-130", "Polen filtresi (aktif karbonlu)", "parca", "filtre", "Bosch", "1 987 435 508", "adet", 240m, 55m, 1, 6, "B-05", "bursa", 0, 12, null),
        new("yakf", "YK-140", "Yakıt filtresi (dizel)", "parca", "filtre", "Mann", "WK 853/3x", "adet", 520m, 45m, 1, 3, "B-06", "bursa", 0, 5, null),
        new("balata_on", "FR-210", "Ön fren balatası takımı", "parca", "fren", "TRW", "GDB1843", "set", 1350m, 40m, 1, 4, "C-01", "fren", 0, 9, null),
        new("disk_on", "FR-220", "Ön fren diski (çift)", "parca", "fren", "Brembo", "09.A727.11", "set", 2600m, 35m, 1, 2, "C-02", "fren", 0, 4, null),
        new("hidrolik", "FR-230", "Fren hidroliği DOT4", "sarf", "sarf", "Bosch", "DOT4 ENV6", "lt", 320m, 50m, 1, 5, "A-03", "fren", 0, 15, null),
        new("triger", "MT-310", "Triger seti + devirdaim (1.3 Multijet)", "parca", "diger", "Febi", "71771582", "set", 4800m, 30m, 1, 1, "D-01", "bursa", 0, 1, null),
        new("triger_vag", "MT-320", "Triger seti + devirdaim (VW 1.6 TDI)", "parca", "diger", "Febi", "04L198119A", "set", 6200m, 30m, 1, 1, "D-01", "bursa", 0, 0, null),
        new("aku60", "AK-060", "Akü 60 Ah", "parca", "aku", "Mutlu", "L2 60Ah 540A", "adet", 3150m, 30m, 1, 3, "E-01", "aku", 0, 6, null),
        new("aku72", "AK-072", "Akü 72 Ah", "parca", "aku", "İnci", "L3 72Ah 680A", "adet", 3850m, 30m, 1, 2, "E-01", "aku", 0, 3, null),
        new("buji", "EL-410", "Buji takımı (4 adet)", "parca", "elektrik", "Bosch", "FR7DC+", "set", 680m, 50m, 1, 4, "E-02", "aku", 0, 7, null),
        new("amortisor", "SU-510", "Ön amortisör", "parca", "suspansiyon", "Sachs", "313 452", "adet", 1900m, 35m, 1, 2, "F-01", "bursa", 0, 6, null),
        new("rotbasi", "SU-520", "Rot başı", "parca", "suspansiyon", "Febi", "12345", "adet", 520m, 50m, 1, 4, "F-02", "bursa", 0, 8, null),
        new("antifriz", "SV-610", "Antifriz (organik, -37°C)", "sarf", "sarf", "Shell", "Coolant LL", "lt", 140m, 60m, 1, 10, "A-04", "yag", 0, 40, null),
        new("silecek", "EL-420", "Silecek süpürgesi takımı", "parca", "diger", "Bosch", "A 863 S", "set", 520m, 45m, 1, 3, "G-01", "bursa", 0, 6, null),
        new("klimagaz", "KL-710", "Klima gazı dolumu (R134a, 600 g)", "sarf", "sarf", "Honeywell", "R134a", "adet", 450m, 80m, 1, 3, "A-05", "bursa", 0, 10, null),
        new("tampon", "KP-810", "Ön tampon (Renault Clio 5)", "parca", "kaporta", "Orijinal", "620224351R", "adet", 4200m, 25m, 0, null, "", "bursa", 0, 0, null),
        // Hizmet kartları (gerçekçi fiyatlı).
        new("hz_tespit", "HZ-02", "Bilgisayarlı arıza tespiti", "hizmet", "iscilik_paketi", "", "", "adet", 0m, 0m, 0, null, "", null, 0, 0, 750m),
        new("hz_rot", "HZ-03", "Rot ayarı ve balans (dış hizmet)", "hizmet", "iscilik_paketi", "", "", "adet", 0m, 0m, 0, null, "", null, 0, 0, 1100m),
    };

    /// <summary>
    /// Shared state for one seeding run. It maps scenario keys (staff, supplier, part and customer
    /// keys, and vehicle row numbers) to the database ids returned by `Kaydet`, so later steps can
    /// reference earlier records.
    /// </summary>
    sealed class Baglam
    {
        /// <summary>
        /// Target application, used for every read and write.
        /// </summary>
        public required Uygulama App { get; init; }
        /// <summary>
        /// Staff key to `personel` id. Work orders look up the responsible technician and the fixed
        /// service advisor here.
        /// </summary>
        public Dictionary<string, long> Personnel { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, long> Suppliers { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, long> Parca { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, long> Customers { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the vehicle's row number in `Araclar` (1–18), not by plate.
        /// </summary>
        public Dictionary<int, long> Arac { get; } = new();
        /// <summary>
        /// Hourly labour rate read from the sector setting, 1200 when unset. `Kalem` uses it as the
        /// price of any line that has neither a part card nor an explicit unit price.
        /// </summary>
        public decimal SaatUcreti { get; init; }
        /// <summary>
        /// User id of the advisor login. It is also recorded as the sender of customer messages.
        /// </summary>
        public long UDanisman { get; set; }
        /// <summary>
        /// User id of the stock login, recorded as the sender of the supplier order message.
        /// </summary>
        public long UDepo { get; set; }
    }

    /// <summary>
    /// Date `g` days from today plus a time with seconds appended. For example, `GunTarih(-150,
    /// "09:15")` gives the day 150 days ago at 09:15:00.
    /// </summary>
    static string GunTarih(int g, string saat = "10:00") => Gun(g) + " " + saat + ":00";
    /// <summary>
    /// Date only, `g` days from today. Negative values are in the past.
    /// </summary>
    static string Gun(int g) => Saat.Bugun.AddDays(g).ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Current time minus `s` hours, rounded to whole seconds. For example, `SaatOnce(2.5)` is 9000
    /// seconds ago. Fractional hours let open jobs be staggered within today.
    /// </summary>
    static string SaatOnce(double s) => Saat.Simdi.AddSeconds(-(long)Math.Round(s * 3600, MidpointRounding.AwayFromZero)).ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>
    /// Adds hours to a timestamp through `ServiceHelpers.SaatEkle`. `Akis` uses it to place the
    /// quote 1.5 h and the approval 2 h after acceptance.
    /// </summary>
    static string Ekle(string zaman, double saat) => ServiceHelpers.SaatEkle(zaman, saat);
    /// <summary>
    /// Adds seconds to a timestamp string, falling back to the current time when `Cevir.Tarih`
    /// cannot parse it. Negative seconds move backwards.
    /// </summary>
    static string Saniye(string zaman, long saniye) => (Cevir.Tarih(zaman) ?? Saat.Simdi).AddSeconds(saniye).ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>
    /// Like `GunTarih`, but the caller supplies the full time text, including seconds.
    /// </summary>
    static string GunSaat(int g, string saat) => Saat.Bugun.AddDays(g).ToString("yyyy-MM-dd", Inv) + " " + saat;

    /// <summary>
    /// Entry point. Writes the company settings, builds the shared context, then runs the creation
    /// steps in dependency order. Each step reads ids stored by the steps before it, so reordering
    /// them breaks the dictionary lookups.
    /// </summary>
    public static void SeedDemoData(Uygulama app)
    {
        // Company identity settings, used in document headers and message signatures.
        app.AyarYaz("firma_adi", "Yıldırım Oto Servis ve Bakım");
        app.AyarYaz("firma_adres", "Nilüfer Oto Sanayi Sitesi 12. Blok No:7 Nilüfer/Bursa");
        app.AyarYaz("firma_telefon", "02245550000");
        app.AyarYaz("firma_eposta", "servis@ornekatolye.example");
        app.AyarYaz("firma_vergi_dairesi", "Nilüfer");
        // Tax number is generated by `Demo.Vkn()`, not fixed.
        app.AyarYaz("firma_vergi_no", Demo.Vkn());
        app.AyarYaz("belge_alt_notu", "Yıldırım Oto Servis · MoYDeN izinli motor yağı değişim noktası · Çalışma saatleri: hafta içi 08:30–18:30, Cumartesi 08:30–14:00");
        // The labour rate is read once here. Changing the setting afterwards does not reprice
        // lines already created in this run.
        var c = new Baglam { App = app, SaatUcreti = app.SektorAyarOndalik("iscilik_saat_ucreti", 1200m) };
        // Logins and staff come first, because every work order needs staff ids.
        KullanicilarVePersonel(c);
        Tedarikciler(c);
        // Part cards need supplier ids for their supplier field and opening purchase.
        ParcaKartlari(c);
        Musteriler(c);
        // Vehicles need customer ids.
        Araclar(c);
        // Work history, open jobs, claims, appointments, cash and messages all depend on
        // everything above.
        Isler(c);
    }

    // ------------------- temeller -------------------
    static void KullanicilarVePersonel(Baglam c)
    {
        // Four logins are created first. Their ids are linked to matching staff rows through
        // `kullanici_id`, and two are kept on the context for later use.
        var app = c.App;
        c.UDanisman = app.KullaniciOlustur("Kemal Aydın", "danisman@demo.local", "Demo1234", "danisman");
        var uUsta = app.KullaniciOlustur("Hüseyin Kara", "usta@demo.local", "Demo1234", "usta");
        c.UDepo = app.KullaniciOlustur("Murat Şen", "depo@demo.local", "Demo1234", "depo");
        var uMuh = app.KullaniciOlustur("Elif Yıldırım", "muhasebe@demo.local", "Demo1234", "muhasebe");
        // Each tuple holds the staff key, name, role, skills, optional login id, labour and parts
        // commission rates, and a nested pair of hourly cost and hire day offset. For example,
        // -2900 puts the hire date about eight years back.
        foreach (var (kod, ad, gorev, uz, uid, ip, pp, (maliyet, gun)) in new (string, string, string, string?, long?, int, int, (int, int))[]
        {
            ("huseyin", "Hüseyin Kara", "usta", "mekanik,sanziman", uUsta, 10, 3, (380, -2900)),
            ("serkan", "Serkan Öztürk", "usta", "elektrik,klima", null, 10, 3, (360, -1500)),
            ("emre", "Emre Yılmaz", "kalfa", "mekanik,lastik", null, 6, 2, (240, -700)),
            ("oguz", "Oğuz Demir", "usta", "kaporta,boya", null, 12, 2, (360, -2200)),
            ("kemal", "Kemal Aydın", "servis_danismani", null, c.UDanisman, 0, 0, (300, -1800)),
            ("murat", "Murat Şen", "depo", null, c.UDepo, 0, 0, (260, -900)),
            ("elif", "Elif Yıldırım", "muhasebe", null, uMuh, 0, 0, (280, -1200)),
        })
        {
            // Stores the new `personel` id under the scenario key that work orders use for
            // technician and advisor lookups.
            c.Personnel[kod] = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = ad,
                ["gorev"] = gorev,
                ["uzmanlik"] = uz,
                ["telefon"] = Demo.Telefon(),
                ["kullanici_id"] = uid,
                ["iscilik_prim_orani"] = ip,
                ["parca_prim_orani"] = pp,
                ["saatlik_maliyet"] = maliyet,
                ["ise_giris"] = Gun(gun),
                ["aktif"] = 1
            });
        }
    }

    /// <summary>
    /// Creates five suppliers with generated phone, tax number and IBAN, and a 30-day payment term.
    /// Their ids are stored under short keys that the part table refers to.
    /// </summary>
    static void Tedarikciler(Baglam c)
    {
        // Tuple holds the key, title, supplier type, contact and brands worked with. The tax
        // office is picked at random from three names.
        foreach (var (k, unvan, tur, yetkili, markalar) in new[]
        {
            ("bursa", "Bursa Oto Yedek Parça Ltd. Şti.", "yedek_parca", "Cengiz Usta", "Fiat, Renault, VW, Ford, Toyota"),
            ("yag", "Marmara Madeni Yağ Dağıtım A.Ş.", "madeni_yag", "Seda Kılıç", "Castrol, Shell, Petrol Ofisi"),
            ("aku", "Nilüfer Akü ve Oto Elektrik", "aku_elektrik", "Ramazan Ateş", "Mutlu, İnci, Bosch"),
            ("fren", "Özkan Fren Sistemleri", "yedek_parca", "Tuncay Özkan", "TRW, Brembo, Bosch"),
            ("torna", "Demirtaş Rektefiye ve Torna", "dis_atolye", "Yusuf Demirtaş", "Volan taşlama, silindir kapak, disk tornalama"),
        })
            c.Suppliers[k] = c.App.Kaydet("tedarikci", new Kayit
            {
                ["unvan"] = unvan,
                ["tur"] = tur,
                ["yetkili"] = yetkili,
                ["telefon"] = Demo.Telefon(),
                ["vkn"] = Demo.Vkn(),
                ["vergi_dairesi"] = Demo.Sec(new[] { "Nilüfer", "Osmangazi", "Yıldırım" }),
                ["iban"] = Demo.Iban(),
                ["vade_gun"] = 30,
                ["calisilan_markalar"] = markalar
            });
    }

    /// <summary>
    /// Saves every row of `Parcalar` as a part card, then records an opening purchase for each row
    /// with stock, followed by three extra stock movements.
    /// </summary>
    static void ParcaKartlari(Baglam c)
    {
        var app = c.App;
        // Runs in table order, so every key is in `c.Parca` before the extra movements below look
        // them up.
        foreach (var p in Parcalar)
        {
            // Empty brand, OEM and shelf strings are stored as null, and a zero purchase price is
            // stored as null, so service cards have no cost price. VAT is fixed at 20. Only the
            // `yf_egea` card gets a compatible vehicles list.
            c.Parca[p.Anahtar] = app.Kaydet("parca", new Kayit
            {
                ["kod"] = p.Kod,
                ["ad"] = p.Ad,
                ["tur"] = p.Tur,
                ["kategori"] = p.Kategori,
                ["marka"] = p.Marka is { Length: > 0 } m ? m : null,
                ["oem_no"] = p.Oem is { Length: > 0 } o ? o : null,
                ["birim"] = p.Birim,
                ["alis_fiyati"] = p.Alis == 0 ? null : p.Alis,
                ["kar_orani"] = p.Kar,
                ["satis_fiyati"] = p.Satis,
                ["kdv_orani"] = 20,
                ["stok_takip"] = p.Takip,
                ["min_stok"] = p.Min,
                ["raf_yeri"] = p.Raf is { Length: > 0 } r ? r : null,
                ["tedarikci_id"] = p.Tedarikci is null ? null : c.Suppliers[p.Tedarikci],
                ["yag_mi"] = p.Yag,
                ["aktif"] = 1,
                ["uyumlu_araclar"] = p.Anahtar == "yf_egea" ? "Fiat Egea / Linea / Doblo 1.3 Multijet\nRenault Clio 1.0 TCe\nOpel Astra 1.6" : null
            });
            // Opening purchase of `p.Stok` units at the card's cost, dated 165 to 155 days back,
            // with payment due 135 days back. Service rows have zero stock and are skipped, so
            // their null supplier key is never dereferenced here.
            if (p.Stok > 0)
                app.Kaydet("stok_hareket", new Kayit
                {
                    ["tarih"] = GunTarih(-165 + (int)Demo.Sayi(0, 10), "09:30"),
                    ["parca_id"] = c.Parca[p.Anahtar],
                    ["tur"] = "alis",
                    ["miktar"] = p.Stok,
                    ["birim_fiyat"] = p.Alis,
                    ["tedarikci_id"] = c.Suppliers[p.Tedarikci!],
                    ["belge_no"] = "A-" + Demo.Sayi(100000, 999999).ToString(Inv),
                    ["vade_tarihi"] = GunTarih(-135),
                    ["aciklama"] = "Açılış / sezon alımı"
                }, secenek: Sessiz);
        }
        // A second oil purchase 40 days ago at a higher unit price than the opening cost, with
        // payment due five days from now.
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = GunTarih(-40, "11:00"), ["parca_id"] = c.Parca["yag530"], ["tur"] = "alis", ["miktar"] = 60, ["birim_fiyat"] = 272, ["tedarikci_id"] = c.Suppliers["yag"], ["belge_no"] = "MY-" + Demo.Sayi(10000, 99999).ToString(Inv), ["vade_tarihi"] = GunTarih(5, "00:00") }, secenek: Sessiz);
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = GunTarih(-15, "14:00"), ["parca_id"] = c.Parca["balata_on"], ["tur"] = "alis", ["miktar"] = 4, ["birim_fiyat"] = 1380, ["tedarikci_id"] = c.Suppliers["fren"], ["belge_no"] = "OF-" + Demo.Sayi(1000, 9999).ToString(Inv), ["vade_tarihi"] = GunTarih(15, "00:00") }, secenek: Sessiz);
        // Stock count shortage of 2 litres of antifreeze. It has no supplier, unlike the
        // purchases.
        app.Kaydet("stok_hareket", new Kayit { ["tarih"] = GunTarih(-28, "17:30"), ["parca_id"] = c.Parca["antifriz"], ["tur"] = "sayim_eksik", ["miktar"] = 2, ["birim_fiyat"] = 140, ["aciklama"] = "Ay sonu sayımı — bidon sızıntısı" }, secenek: Sessiz);
    }

    /// <summary>
    /// Creates sixteen customers: individuals, fleets, a corporate account and insurance companies.
    /// Their ids are stored under the keys that vehicles and claim files use.
    /// </summary>
    static void Musteriler(Baglam c)
    {
        // Tuple holds the key, name, customer type, district, marketing consent flag (`iys`),
        // payment term in days and acquisition source.
        foreach (var (k, ad, tur, ilce, iys, vade, kaynak) in new[]
        {
            ("ahmet", "Ahmet Yılmaz", "bireysel", "Nilüfer", 1, 0, "tavsiye"),
            ("ayse", "Ayşe Demir", "bireysel", "Nilüfer", 0, 0, "google"),
            ("mehmet", "Mehmet Çelik", "bireysel", "Osmangazi", 1, 0, "sanayi"),
            ("fatma", "Fatma Şahin", "bireysel", "Yıldırım", 0, 0, "tavsiye"),
            ("mustafa", "Mustafa Arslan", "bireysel", "Nilüfer", 1, 0, "google"),
            ("zeynep", "Zeynep Koç", "bireysel", "Mudanya", 1, 0, "tavsiye"),
            ("hasan", "Hasan Kurt", "bireysel", "Gürsu", 0, 0, "sanayi"),
            ("elif", "Elif Aydın", "bireysel", "Nilüfer", 1, 0, "sigorta"),
            ("burak", "Burak Özdemir", "bireysel", "Osmangazi", 1, 0, "google"),
            ("selin", "Selin Kaya", "bireysel", "Nilüfer", 1, 0, "tavsiye"),
            ("ali", "Ali Rıza Polat", "bireysel", "Kestel", 1, 0, "tavsiye"),
            ("uludag", "Uludağ Lojistik ve Taşımacılık A.Ş.", "filo", "Osmangazi", 1, 30, "filo"),
            ("gorukle", "Görükle Kargo Dağıtım Ltd. Şti.", "filo", "Nilüfer", 1, 45, "filo"),
            ("mudanya", "Mudanya Yapı Malzemeleri Ltd. Şti.", "kurumsal", "Mudanya", 0, 15, "sanayi"),
            ("marmara", "Marmara Kasko Sigorta A.Ş.", "sigorta_sirketi", "İstanbul", 0, 60, "sigorta"),
            ("guvence", "Uludağ Güvence Sigorta A.Ş.", "sigorta_sirketi", "Bursa", 0, 60, "sigorta"),
        })
        {
            // Any type other than `bireysel` is treated as an institution: it gets an email, a tax
            // number instead of a personal id number, and a tax office.
            bool kurum = tur != "bireysel";
            // The email domain is built from the first word of the name through `Tr.KisaAdYap`.
            // Only fleet customers get a 5 % discount. Insurance companies are saved with
            // `kvkk_onay` 0 and all others with 1.
            c.Customers[k] = c.App.Kaydet("musteri", new Kayit
            {
                ["ad_unvan"] = ad,
                ["tur"] = tur,
                ["telefon"] = Demo.Telefon(),
                ["eposta"] = kurum ? "muhasebe@" + Tr.KisaAdYap(ad.Split(' ')[0], "-") + ".example" : null,
                ["tckn_vkn"] = kurum ? Demo.Vkn() : Demo.Tckn(),
                ["vergi_dairesi"] = kurum ? Demo.Sec(new[] { "Nilüfer", "Osmangazi", "Uludağ" }) : null,
                ["il"] = tur == "sigorta_sirketi" && ilce == "İstanbul" ? "İstanbul" : "Bursa",
                ["ilce"] = ilce == "İstanbul" ? "Şişli" : ilce == "Bursa" ? "Osmangazi" : ilce,
                ["adres"] = Demo.Adres("Bursa"),
                ["vade_gun"] = vade,
                ["iskonto_orani"] = tur == "filo" ? 5 : null,
                ["kaynak"] = kaynak,
                ["kvkk_onay"] = tur == "sigorta_sirketi" ? 0 : 1,
                ["iys_izin"] = iys,
                ["aktif"] = 1
            }, secenek: Sessiz);
        }
    }

    /// <summary>
    /// Creates eighteen vehicles with generated chassis and engine numbers, mileage and maintenance
    /// history, and inspection and insurance expiry dates. All are derived from per-row day
    /// offsets.
    /// </summary>
    static void Araclar(Baglam c)
    {
        // Chassis alphabet without I, O and Q, one character per array element for `Demo.Sec`.
        var abc = "ABCDEFGHJKLMNPRSTUVWXYZ0123456789".Select(h => h.ToString()).ToArray();
        // Tuple holds the row number, owner key, plate, make, model, year, fuel, gearbox, engine,
        // colour, daily km, days since last service, and day offsets for inspection, traffic
        // insurance and the optional comprehensive cover.
        foreach (var (n, mus, plaka, marka, model, yil, yakit, vites, motorHacmi, renk, gunlukKm,
            bakimGunOnce, muayene, trafik, kasko, wmi) in new (
            int, string, string, string, string, int, string, string, string, string, int,
            int, int, int, int?, string)[]
        {
            (1, "ahmet", "16 AKY 482", "Fiat", "Egea", 2019, "dizel", "manuel", "1.3 Multijet", "Beyaz", 55, 250, 12, 40, 200, "ZFA"),
            (2, "ayse", "16 BRS 217", "Renault", "Clio", 2021, "benzin", "otomatik", "1.0 TCe", "Kırmızı", 35, 300, 400, 8, 8, "VF1"),
            (3, "mehmet", "16 DE 3391", "Toyota", "Corolla", 2020, "hibrit", "otomatik", "1.8 Hybrid", "Gri", 45, 260, 25, 100, 100, "NMT"),
            (4, "fatma", "16 NL 7045", "Hyundai", "i20", 2018, "benzin", "manuel", "1.4 MPI", "Mavi", 30, 330, -5, 60, null, "NLH"),
            (5, "mustafa", "16 KRT 63", "Volkswagen", "Passat", 2017, "dizel", "otomatik", "1.6 TDI", "Siyah", 80, 280, 180, 14, 14, "WVW"),
            (6, "zeynep", "16 FG 1208", "Dacia", "Duster", 2022, "dizel", "manuel", "1.5 dCi", "Turuncu", 40, 345, 600, 200, 200, "UU1"),
            (7, "hasan", "16 MZ 450", "Opel", "Astra", 2016, "lpg", "manuel", "1.6 benzinli", "Gümüş", 70, 300, 30, -2, null, "W0L"),
            (8, "elif", "16 TY 8813", "Peugeot", "2008", 2021, "benzin", "otomatik", "1.2 PureTech", "Beyaz", 30, 200, 300, 150, 150, "VF3"),
            (9, "burak", "34 PRT 742", "BMW", "320i", 2015, "benzin", "otomatik", "2.0 benzinli", "Lacivert", 95, 300, 45, 3, 3, "WBA"),
            (10, "selin", "16 HC 2290", "Honda", "Civic", 2019, "benzin", "otomatik", "1.6 i-VTEC", "Beyaz", 35, 380, 200, 90, 90, "NLA"),
            (11, "ali", "16 SK 6107", "Skoda", "Octavia", 2018, "dizel", "otomatik", "1.6 TDI", "Gri", 85, 320, 20, 230, 230, "TMB"),
            (12, "ali", "16 DB 919", "Fiat", "Doblo", 2016, "dizel", "manuel", "1.3 Multijet", "Beyaz", 60, 330, 70, 20, null, "ZFA"),
            (13, "uludag", "16 ULD 101", "Ford", "Transit Custom", 2020, "dizel", "manuel", "2.0 EcoBlue", "Beyaz", 210, 220, 10, 120, 120, "WF0"),
            (14, "uludag", "16 ULD 102", "Ford", "Transit Custom", 2021, "dizel", "manuel", "2.0 EcoBlue", "Beyaz", 190, 200, 130, 25, 25, "WF0"),
            (15, "uludag", "16 ULD 115", "Renault", "Kangoo", 2019, "dizel", "manuel", "1.5 dCi", "Beyaz", 150, 390, 250, 5, null, "VF1"),
            (16, "gorukle", "16 GRK 07", "Fiat", "Doblo", 2020, "dizel", "manuel", "1.6 Multijet", "Sarı", 160, 260, 90, 160, 160, "ZFA"),
            (17, "gorukle", "16 GRK 22", "Volkswagen", "Caddy", 2019, "dizel", "manuel", "2.0 TDI", "Sarı", 170, 300, 15, 300, 300, "WVW"),
            (18, "mudanya", "16 MDY 48", "Toyota", "Hilux", 2018, "dizel", "manuel", "2.4 D-4D", "Gümüş", 80, 210, 330, 45, 45, "AHT")
        })
        {
            // Starting odometer between roughly 18,000 and 140,000 km, with a random remainder
            // below 1000.
            var ilk = Demo.Sayi(18, 140) * 1000 + Demo.Sayi(0, 999);
            // A 3-character manufacturer prefix padded with random characters to the 17-character
            // chassis length. That is 14 random characters for every row here.
            var vin = new StringBuilder(wmi);
            while (vin.Length < 17) vin.Append(Demo.Sec(abc));
            // The id is stored under the row number, which is how every work order finds its
            // vehicle.
            c.Arac[n] = c.App.Kaydet("arac", new Kayit
            {
                ["plaka"] = plaka,
                ["musteri_id"] = c.Customers[mus],
                ["marka"] = marka,
                ["model"] = model,
                ["model_yili"] = yil,
                ["yakit"] = yakit,
                ["vites"] = vites,
                ["motor_hacmi"] = motorHacmi,
                ["renk"] = renk,
                ["sasi_no"] = vin.ToString(),
                ["motor_no"] = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(plaka))).Substring(0, 10),
                ["ilk_km"] = ilk,
                ["ilk_km_tarihi"] = Gun(-420),
                ["son_km"] = ilk + gunlukKm * 250,
                ["son_km_tarihi"] = Gun(-170),
                ["bakim_periyot_km"] = mus is "uludag" or "gorukle" ? 15000 : yakit == "hibrit" ? 15000 : 10000,
                ["bakim_periyot_ay"] = 12,
                ["son_bakim_tarihi"] = Gun(-bakimGunOnce),
                ["son_bakim_km"] = ilk + gunlukKm * Math.Max(0, 420 - bakimGunOnce),
                ["muayene_tarihi"] = Gun(muayene),
                ["trafik_sigorta_bitis"] = Gun(trafik),
                ["kasko_bitis"] = kasko.HasValue ? Gun(kasko.Value) : null,
                ["aktif"] = 1
            });
        }
    }

    // ------------------- iş geçmişi -------------------
    static EstimateItem[] Bakim(string yag, decimal lt, string filtre, bool dizel, bool polenRet = false, params EstimateItem[] ek)
    {
        // Builds a standard service package: oil at the given litres, the given oil filter and an
        // air filter. Diesel adds a fuel filter. A recommended cabin filter line is linked to
        // finding 0, and a labour line of 1.5 h for diesel or 1 h otherwise follows. Any extra
        // items go at the end.
        var l = new List<EstimateItem>
        {
            new() { PartKey = yag, Quantity = lt, Unit = "lt" },
            new() { PartKey = filtre },
            new() { PartKey = "hf" }
        };
        // The fuel filter sits before the cabin filter. For diesel that shifts the cabin filter
        // from index 3 to 4, which matters to callers that reject lines by position.
        if (dizel) l.Add(new() { PartKey = "yakf" });
        // `FindingIndex = 0` assumes the work order lists its cabin filter finding first.
        // `polenRet` marks the line as rejected for `Akis`.
        l.Add(new() { PartKey = "pf", Priority = "onerilen", FindingIndex = 0, Rejected = polenRet });
        // No part key and no price, so `Kalem` prices this at the hourly labour rate. At the
        // default rate 1200, diesel gives 1.5 × 1200 = 1800.
        l.Add(new() { LineKind = "iscilik", Description = "Periyodik bakım işçiliği", Quantity = dizel ? 1.5m : 1 });
        l.AddRange(ek);
        return l.ToArray();
    }

    /// <summary>
    /// Scenario description for one work order. `IsEmri` reads the intake fields, and `Akis` reads
    /// the estimate, approval, delivery and payment fields.
    /// </summary>
    sealed class WorkOrder
    {
        /// <summary>
        /// Acceptance timestamp. The quote, approval and finding times are offset from it.
        /// </summary>
        public string Kabul { get; init; } = string.Empty;
        /// <summary>
        /// Vehicle database id, not a row number.
        /// </summary>
        public long Arac { get; init; }
        /// <summary>
        /// Staff key of the responsible technician. The same person is recorded as the one who
        /// found each finding.
        /// </summary>
        public string Usta { get; init; } = string.Empty;
        public string JobType { get; init; } = string.Empty;
        public string Sikayet { get; init; } = string.Empty;
        /// <summary>
        /// Estimated delivery. When null, `IsEmri` uses the acceptance day at 18:00:00.
        /// </summary>
        public string? Tahmini { get; init; }
        /// <summary>
        /// Stored in order, and the resulting ids are what `EstimateItem.FindingIndex` points into.
        /// </summary>
        public Finding[] Bulgular { get; init; } = Array.Empty<Finding>();
        public EstimateItem[] Paket { get; init; } = Array.Empty<EstimateItem>();
        public string? HasarNotu { get; init; }
        /// <summary>
        /// Name of whoever brought the vehicle in. When null, the owner's name is used for both the
        /// handover name and the acceptance approver.
        /// </summary>
        public string? Getiren { get; init; }
        /// <summary>
        /// Payment type. When null, `IsEmri` chooses `filo` for fleet customers and `musteri`
        /// otherwise.
        /// </summary>
        public string? Odeme { get; init; }
        /// <summary>
        /// Previous work order id, used by the warranty return job.
        /// </summary>
        public long? Onceki { get; init; }
        /// <summary>
        /// Delivery time. Without it, `Akis` stops after the approval and the job stays open.
        /// </summary>
        public string? Teslim { get; init; }
        /// <summary>
        /// Kilometres added to the intake reading to give the exit reading at delivery.
        /// </summary>
        public int ExtraKm { get; init; } = 6;
        /// <summary>Teslimde tahsil edilen müşteri payı oranı; 0 ise tahsilat yapılmaz.</summary>
        public decimal OdemeOrani { get; init; } = 1.0m;
        /// <summary>
        /// Payment method of the collection made at delivery.
        /// </summary>
        public string Yontem { get; init; } = "nakit";
        /// <summary>
        /// Approval channel. `Akis` uses `yuz_yuze` when null.
        /// </summary>
        public string? Kanal { get; init; }
        /// <summary>
        /// Approver name. `Akis` falls back to the customer's display name.
        /// </summary>
        public string? Onaylayan { get; init; }
        /// <summary>
        /// Collection time. It defaults to the delivery time when null.
        /// </summary>
        public string? OdemeTarihi { get; init; }
    }

    /// <summary>
    /// Runs one work order through its whole life: intake with findings, a quote built from
    /// `Paket`, customer approval, then optionally delivery and collection. Returns the work order
    /// id.
    /// </summary>
    static long Akis(Baglam c, WorkOrder o)
    {
        var app = c.App;
        // Finding ids come back in the same order as `o.Bulgular`, so package lines can link to
        // them by index.
        var (ie, bulgular) = IsEmri(c, o);
        var kalemler = new List<Kayit>();
        var reddedilen = new List<int>();
        // Line positions here match the order of the quote lines that `Onayla` later reads, so a
        // rejected index refers to the same item.
        for (int i = 0; i < o.Paket.Length; i++)
        {
            kalemler.Add(Kalem(c, o.Paket[i], bulgular));
            if (o.Paket[i].Rejected) reddedilen.Add(i);
        }
        // Quote is sent 1.5 h after acceptance.
        long tid = TeklifAc(c, ie, kalemler, Ekle(o.Kabul, 1.5));
        // Approval lands 2 h after acceptance. Without an explicit approver, the customer's
        // display name is read from the saved work order.
        Onayla(c, tid, reddedilen.ToArray(), o.Onaylayan ?? app.GorunumAdi("musteri", app.Bul("is_emri", ie).Tam("musteri_id")), o.Kanal ?? "yuz_yuze", Ekle(o.Kabul, 2));
        if (!string.IsNullOrEmpty(o.Teslim))
        {
            Teslim(c, ie, o.Teslim, o.ExtraKm);
            // The customer share is read back after delivery, because it is calculated by the
            // application from the saved lines and payment type.
            decimal musteriPayi = app.Bul("is_emri", ie).Ondalik("musteri_payi");
            // Collects that share times `OdemeOrani`. For example, 0.5 of 8,000 records 4,000. A
            // ratio of 0 records nothing, which leaves the whole amount outstanding.
            if (o.OdemeOrani > 0m) Tahsil(c, ie, musteriPayi * o.OdemeOrani, o.OdemeTarihi ?? o.Teslim, o.Yontem);
        }
        return ie;
    }

    /// <summary>
    /// Builds the work history. It writes fourteen delivered jobs and one cancelled job, then hands
    /// off to the claim, open job, appointment, cash and message steps. Their order matters,
    /// because later steps read job ids that earlier ones add to `j`.
    /// </summary>
    static void Isler(Baglam c)
    {
        var app = c.App;
        var per = c.Personnel;
        var arac = c.Arac;
        // Positive keys 1–14 hold finished jobs. `Atolyedekiler` adds open jobs under -1 to -10
        // and the pending clutch quote under -100.
        var j = new Dictionary<int, long>();
        // Oldest job, 150 days back. The cabin filter is rejected, so it has one declined line.
        j[1] = Akis(c, new WorkOrder { Arac = arac[1], Kabul = GunTarih(-150, "09:15"), Teslim = GunTarih(-150, "17:30"), Usta = "huseyin", JobType = "periyodik_bakim", Sikayet = "Periyodik bakım (10.000 km), yağ lambası yandı.", Bulgular = new[] { Sari("Polen filtresi kirli"), new Finding("fren", "yesil_iyi", "Ön fren balataları iyi", "%60") }, Paket = Bakim("yag530", 4.5m, "yf_egea", true, true) });
        // Brake job paid by card. Each replacement part is linked to its finding by index.
        j[2] = Akis(c, new WorkOrder
        {
            Arac = arac[5], Kabul = GunTarih(-140), Teslim = GunTarih(-139, "16:00"), Usta = "huseyin", JobType = "mekanik", Sikayet = "Frenlemede ses ve titreme.", Yontem = "kredi_karti",
            Bulgular = new[] { new Finding("fren", "kirmizi_acil", "Ön fren balataları bitmiş", "2 mm"), new Finding("fren", "kirmizi_acil", "Ön diskler sınır değerin altında", "22,4 mm (en az 22)") },
            Paket = new EstimateItem[]
            {
                new() { PartKey = "balata_on", FindingIndex = 0 },
                new() { PartKey = "disk_on", FindingIndex = 1 },
                new() { PartKey = "hidrolik", Quantity = 1 },
                new() { LineKind = "iscilik", Description = "Ön fren balata ve disk değişimi, hava alma", Quantity = 1.5m }
            }
        });
        // Fleet service approved by phone with a named approver. Payment by transfer arrives more
        // than a month after delivery.
        j[3] = Akis(c, new WorkOrder { Arac = arac[13], Kabul = GunTarih(-132, "08:30"), Teslim = GunTarih(-132, "15:00"), Usta = "emre", JobType = "periyodik_bakim", Sikayet = "Filo periyodik bakım (15.000 km).", Getiren = "Recep Yalçın (şoför)", Kanal = "telefon", Onaylayan = "Gökhan Er (filo sorumlusu)", Bulgular = new[] { Sari("Polen filtresi değişmeli") }, Paket = Bakim("yag530", 6m, "yf_vag", true), OdemeOrani = 1.0m, OdemeTarihi = GunTarih(-100, "11:00"), Yontem = "havale_eft" });
        j[4] = Akis(c, new WorkOrder { Arac = arac[3], Kabul = GunTarih(-120, "11:00"), Teslim = GunTarih(-120, "16:00"), Usta = "emre", JobType = "periyodik_bakim", Sikayet = "Yıllık bakım.", Bulgular = new[] { Sari("Polen filtresi kirli") }, Paket = Bakim("yag530", 4m, "yf_toyota", false) });
        // Diagnostic service line typed as labour but priced from its service card. The labour
        // line names the electrician as its staff member.
        j[5] = Akis(c, new WorkOrder
        {
            Arac = arac[9], Kabul = GunTarih(-110, "09:00"), Teslim = GunTarih(-109, "18:00"), Usta = "serkan", JobType = "elektrik", Sikayet = "Sabahları geç çalışıyor, motor tekliyor.", Yontem = "kredi_karti",
            Bulgular = new[] { new Finding("elektrik", "kirmizi_acil", "Akü hücre arızası", "Marş anında 9,8 V"), new Finding("motor", "sari_yakinda", "Bujiler aşınmış", "60.000 km"), new Finding("elektrik", "yesil_iyi", "Şarj dinamosu çıkışı normal", "14,2 V") },
            Paket = new EstimateItem[]
            {
                new() { PartKey = "hz_tespit", LineKind = "iscilik" },
                new() { PartKey = "aku72", FindingIndex = 0 },
                new() { PartKey = "buji", FindingIndex = 1 },
                new() { LineKind = "iscilik", Description = "Akü ve buji değişimi, ateşleme kontrolü", Quantity = 1.5m, Usta = per["serkan"] }
            }
        });
        // Only half the customer share is collected, leaving an open balance for this fleet
        // customer.
        j[6] = Akis(c, new WorkOrder
        {
            Arac = arac[16], Kabul = GunTarih(-100, "08:45"), Teslim = GunTarih(-99, "17:00"), Usta = "emre", JobType = "mekanik", Sikayet = "Ön takımdan vuruntu, direksiyon titriyor.", Getiren = "Kadir Aksoy (şoför)", Kanal = "whatsapp_yaniti", Onaylayan = "Neslihan Bal (Görükle Kargo)",
            Bulgular = new[] { new Finding("suspansiyon", "kirmizi_acil", "Ön amortisörler yağ kaçırıyor", "Sağ ve sol"), new Finding("direksiyon", "sari_yakinda", "Rot başlarında boşluk") },
            Paket = new EstimateItem[]
            {
                new() { PartKey = "amortisor", Quantity = 2, FindingIndex = 0 },
                new() { PartKey = "rotbasi", Quantity = 2, FindingIndex = 1 },
                new() { PartKey = "hz_rot" },
                new() { LineKind = "iscilik", Description = "Amortisör ve rot başı değişimi", Quantity = 2.5m }
            },
            OdemeOrani = 0.5m, OdemeTarihi = GunTarih(-80, "10:30"), Yontem = "havale_eft"
        });
        j[7] = Akis(c, new WorkOrder
        {
            Arac = arac[6], Kabul = GunTarih(-92, "10:30"), Teslim = GunTarih(-92, "16:30"), Usta = "serkan", JobType = "klima", Sikayet = "Klima soğutmuyor.",
            Bulgular = new[] { new Finding("klima", "sari_yakinda", "Klima gazı düşük, kaçak yok", "Basınç düşük"), Sari("Polen filtresi tıkalı") },
            Paket = new EstimateItem[]
            {
                new() { PartKey = "klimagaz", FindingIndex = 0 },
                new() { PartKey = "pf", FindingIndex = 1 },
                new() { LineKind = "iscilik", Description = "Klima kaçak testi, vakum ve dolum", Quantity = 1 }
            }
        });
        // Extra recommended spark plug line is appended after the standard package.
        j[8] = Akis(c, new WorkOrder { Arac = arac[7], Kabul = GunTarih(-85, "09:00"), Teslim = GunTarih(-85, "15:30"), Usta = "huseyin", JobType = "periyodik_bakim", Sikayet = "Bakım + LPG kontrolü.", Bulgular = new[] { Sari("Polen filtresi kirli") }, Paket = Bakim("yag1040", 4m, "yf_egea", false, false, new EstimateItem { PartKey = "buji", Priority = "onerilen" }) });
        j[9] = Akis(c, new WorkOrder
        {
            Arac = arac[12], Kabul = GunTarih(-75, "08:30"), Teslim = GunTarih(-74, "17:00"), Usta = "huseyin", JobType = "mekanik", Sikayet = "Triger değişim zamanı geldi (120.000 km).", Yontem = "havale_eft",
            Bulgular = new[] { new Finding("motor", "kirmizi_acil", "Triger kayışı değişim km'sini geçmiş", "124.300 km") },
            Paket = new EstimateItem[]
            {
                new() { PartKey = "triger", FindingIndex = 0 },
                new() { PartKey = "antifriz", Quantity = 5 },
                new() { LineKind = "iscilik", Description = "Triger seti ve devirdaim değişimi", Quantity = 4 }
            }
        });
        j[10] = Akis(c, new WorkOrder { Arac = arac[2], Kabul = GunTarih(-60), Teslim = GunTarih(-60, "15:00"), Usta = "emre", JobType = "periyodik_bakim", Sikayet = "Periyodik bakım.", Bulgular = new[] { Sari("Polen filtresi kirli") }, Paket = Bakim("yag530", 3.5m, "yf_egea", false, true) });
        // Service package plus brake lines joined into one estimate. `FindingIndex` 1 points at
        // the second finding. `OdemeOrani` 0 leaves the job unpaid.
        j[11] = Akis(c, new WorkOrder
        {
            Arac = arac[14], Kabul = GunTarih(-45, "08:30"), Teslim = GunTarih(-44, "16:00"), Usta = "emre", JobType = "periyodik_bakim,mekanik", Sikayet = "Bakım ve frenlerde ses.", Getiren = "Recep Yalçın (şoför)", Kanal = "telefon", Onaylayan = "Gökhan Er (filo sorumlusu)",
            Bulgular = new[] { Sari("Polen filtresi değişmeli"), new Finding("fren", "kirmizi_acil", "Ön balatalar sınırda", "3 mm") },
            Paket = Bakim("yag530", 6m, "yf_vag", true).Concat(new EstimateItem[]
            {
                new() { PartKey = "balata_on", FindingIndex = 1 },
                new() { PartKey = "hidrolik", Quantity = 1 },
                new() { LineKind = "iscilik", Description = "Ön balata değişimi", Quantity = 1 }
            }).ToArray(),
            OdemeOrani = 0m
        });
        // 40 % of the customer share is collected at delivery.
        j[12] = Akis(c, new WorkOrder
        {
            Arac = arac[4], Kabul = GunTarih(-30, "09:10"), Teslim = GunTarih(-30, "12:00"), Usta = "serkan", JobType = "elektrik", Sikayet = "Araç çalışmıyor, akü bitik.",
            Bulgular = new[] { new Finding("elektrik", "kirmizi_acil", "Akü ömrünü doldurmuş", "11,2 V / CCA %40") },
            Paket = new EstimateItem[]
            {
                new() { PartKey = "aku60", FindingIndex = 0 },
                new() { LineKind = "iscilik", Description = "Akü değişimi ve şarj sistemi testi", Quantity = 0.5m }
            },
            OdemeOrani = 0.4m
        });
        j[13] = Akis(c, new WorkOrder { Arac = arac[10], Kabul = GunTarih(-12, "09:30"), Teslim = GunTarih(-12, "14:30"), Usta = "huseyin", JobType = "periyodik_bakim", Sikayet = "Periyodik bakım.", Yontem = "kredi_karti", Bulgular = new[] { Sari("Polen filtresi kirli") }, Paket = Bakim("yag530", 4m, "yf_toyota", false) });
        // `OdemeOrani` 0 again leaves a fleet balance open. The wiper line is recommended and
        // linked to finding 1.
        j[14] = Akis(c, new WorkOrder
        {
            Arac = arac[17], Kabul = GunTarih(-5, "08:30"), Teslim = GunTarih(-5, "16:30"), Usta = "emre", JobType = "periyodik_bakim", Sikayet = "Filo bakımı, silecekler iz bırakıyor.", Getiren = "Kadir Aksoy (şoför)", Kanal = "whatsapp_yaniti", Onaylayan = "Neslihan Bal (Görükle Kargo)",
            Bulgular = new[] { Sari("Polen filtresi değişmeli"), new Finding("diger", "sari_yakinda", "Silecek lastikleri sertleşmiş") },
            Paket = Bakim("yag530", 5.5m, "yf_vag", true, false, new EstimateItem { PartKey = "silecek", FindingIndex = 1, Priority = "onerilen" }),
            OdemeOrani = 0m
        });

        // Müşterinin teklifi reddettiği, iptal edilen iş emri
        var (iptal, iptalBulgu) = IsEmri(c, new WorkOrder { Arac = arac[17], Kabul = GunTarih(-20, "09:00"), Usta = "huseyin", JobType = "sanziman", Sikayet = "Debriyaj kaçırıyor.", Bulgular = new[] { new Finding("sanziman", "kirmizi_acil", "Debriyaj seti aşınmış", "Kalkışta kaçırma") } });
        // Cancelled job: lines are built by hand instead of through `Akis`, so nothing is
        // delivered. The parts line has no part card, so its price comes from `UnitPrice`.
        long iptalTeklif = TeklifAc(c, iptal, new[]
        {
            Kalem(c, new EstimateItem { Description = "Debriyaj seti (baskı, disk, rulman)", UnitPrice = 7200m, FindingIndex = 0 }, iptalBulgu),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Debriyaj değişim işçiliği", Quantity = 5 })
        }, GunTarih(-20, "11:00"));
        // Indexes 0 and 1 reject both lines, so nothing on the quote is approved.
        Onayla(c, iptalTeklif, new[] { 0, 1 }, "Neslihan Bal (Görükle Kargo)", "whatsapp_yaniti", GunTarih(-20, "15:00"));
        // The cancellation is dated the same afternoon, after the rejection.
        Durum(c, iptal, "iptal", GunTarih(-20, "16:00"));
        // Adds an internal note to the cancelled job without touching its lines.
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit { ["ic_not"] = "Filo yöneticisi debriyajı anlaşmalı servisinde yaptıracak." }, id: iptal, secenek: Sessiz));

        // Claim files create and deliver their own work orders before the open jobs are built.
        HasarDosyalari(c);
        // Must run before `Randevular`, `Bildirimler` and the final line below, since those read
        // `j[-1]`, `j[-8]` and `j[-100]`.
        Atolyedekiler(c, j);
        Randevular(c, j);
        Kasa(c);
        // Every oil change row dated more than 45 days ago is marked as entered into the external
        // system, with a notification date six days after the change.
        foreach (var k in app.Listele("yag_degisim", new Kosul { ["tarih <"] = Gun(-45) }))
            app.Kaydet("yag_degisim", new Kayit { ["bildirim_durumu"] = "sisteme_girildi", ["bildirim_tarihi"] = Tr.TarihEkle(k["tarih"], 6, "day") }, id: k.Id, secenek: Sessiz);
        Bildirimler(c, j);
        // Adds an accepted diagnostic labour line to the first open job (`j[-1]`). It is priced
        // from the service card and assigned to the named technician.
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit(), id: j[-1], kalemler: new[]
        {
            Kalem(c, new EstimateItem { PartKey = "hz_tespit", LineKind = "iscilik", Not = "Kabulde müşteri onayladı (arıza tespit ücreti)", Usta = per["huseyin"] })
        }, secenek: Sessiz));
    }

    // ------------------- atölyede bekleyen işler -------------------
    static void Atolyedekiler(Baglam c, Dictionary<int, long> j)
    {
        // Creates ten open jobs, each left at a different stage, all dated in hours before now.
        // Their ids go into `j` under -1 to -10 in creation order, and the pending quote id goes
        // under -100.
        var app = c.App;
        var per = c.Personnel;
        var arac = c.Arac;
        var parca = c.Parca;

        // Vehicle just arrived two hours ago, with no findings or quote yet.
        long ie1 = IsEmri(c, new WorkOrder { Arac = arac[15], Kabul = SaatOnce(2), Tahmini = GunSaat(0, "18:00:00"), Usta = "huseyin", JobType = "mekanik", Sikayet = "Motor arıza lambası yanıyor, rölantide titreme var.", Getiren = "Recep Yalçın (şoför)" }).Ie;
        // Clears the acceptance approval fields set by `IsEmri`, so this job shows as not yet
        // signed off by the customer.
        DbYaz(app, "is_emri", new Kayit { ["kabul_onay_zamani"] = null, ["kabul_onaylayan"] = null }, ie1);

        // Findings recorded, but no quote lines.
        long ie2 = IsEmri(c, new WorkOrder
        {
            Arac = arac[18], Kabul = SaatOnce(27), Tahmini = GunSaat(1, "17:00:00"), Usta = "emre", JobType = "mekanik", Sikayet = "Frenlerde ses, arkadan yağ damlatıyor.",
            Bulgular = new[] { new Finding("fren", "kirmizi_acil", "Arka fren balataları bitmiş", "2 mm"), new Finding("suspansiyon", "sari_yakinda", "Ön amortisör yağ kaçırıyor", "Sol ön"), new Finding("elektrik", "yesil_iyi", "Akü testi iyi", "12,6 V / CCA %92") }
        }).Ie;
        // A draft quote is created through the service helper, and the status change time is then
        // pushed back to 25 hours ago.
        ServiceHelpers.TeklifTaslak(app, ie2);
        DbYaz(app, "is_emri", new Kayit { ["durum_degisim_zamani"] = SaatOnce(25) }, ie2);

        // Quote sent five hours ago and never approved. Its id is kept under `j[-100]` for the
        // quote message.
        var (ie3, bulgu3) = IsEmri(c, new WorkOrder
        {
            Arac = arac[1], Kabul = SaatOnce(7), Tahmini = GunSaat(1, "18:00:00"), Usta = "huseyin", JobType = "sanziman", Sikayet = "Debriyaj kaçırıyor, vites geçişleri sert.",
            Bulgular = new[] { new Finding("sanziman", "kirmizi_acil", "Debriyaj balatası bitmiş", "Kalkışta kaçırma"), new Finding("sanziman", "sari_yakinda", "Volan yüzeyinde ısınma izi") }
        });
        // The flywheel line is an outside service with a fixed price, marked recommended and
        // linked to the second finding.
        long teklif3 = TeklifAc(c, ie3, new[]
        {
            Kalem(c, new EstimateItem { Description = "Debriyaj seti (baskı, disk, rulman)", UnitPrice = 6400m, FindingIndex = 0 }, bulgu3),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Debriyaj değişim işçiliği", Quantity = 5 }),
            Kalem(c, new EstimateItem { LineKind = "dis_hizmet", Description = "Volan taşlama (dış atölye)", UnitPrice = 1500m, Priority = "onerilen", FindingIndex = 1 }, bulgu3)
        }, SaatOnce(5));

        // Service job approved in full by phone 18 hours ago, with no work started.
        var (ie4, bulgu4) = IsEmri(c, new WorkOrder { Arac = arac[11], Kabul = SaatOnce(20), Tahmini = GunSaat(0, "17:00:00"), Usta = "huseyin", JobType = "periyodik_bakim", Sikayet = "Periyodik bakım (yağ, filtreler).", Bulgular = new[] { Sari("Polen filtresi kirli") } });
        // The standard diesel package, with the cabin filter line linked to this job's first
        // finding.
        var kalemler = Bakim("yag530", 5m, "yf_vag", true).Select(d => Kalem(c, d, bulgu4)).ToList();
        Onayla(c, TeklifAc(c, ie4, kalemler, SaatOnce(19)), Array.Empty<int>(), "Ali Rıza Polat", "telefon", SaatOnce(18));
        DbYaz(app, "is_emri", new Kayit { ["durum_degisim_zamani"] = SaatOnce(18) }, ie4);

        // Approved job whose timing kit is marked as ordered, which appears as waiting for parts.
        var (ie5, bulgu5) = IsEmri(c, new WorkOrder
        {
            Arac = arac[5], Kabul = SaatOnce(50), Tahmini = GunSaat(1, "17:00:00"), Usta = "huseyin", JobType = "mekanik", Sikayet = "Triger değişim zamanı (120.000 km), su eksiltiyor.",
            Bulgular = new[] { new Finding("motor", "kirmizi_acil", "Triger kayışında çatlaklar", "118.900 km"), new Finding("sivilar", "sari_yakinda", "Devirdaimden sızıntı") }
        });
        Onayla(c, TeklifAc(c, ie5, new[]
        {
            Kalem(c, new EstimateItem { PartKey = "triger_vag", FindingIndex = 0 }, bulgu5),
            Kalem(c, new EstimateItem { PartKey = "antifriz", Quantity = 5, FindingIndex = 1 }, bulgu5),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Triger seti ve devirdaim değişimi", Quantity = 4.5m })
        }, SaatOnce(49)), Array.Empty<int>(), "Mustafa Arslan", "yuz_yuze", SaatOnce(47));
        // Finds the line whose part id matches the VW timing kit card and sets its parts status to
        // ordered. Other lines are untouched.
        foreach (var k in app.Kalemler("is_emri", ie5))
            if (!k.Bos("parca_id") && k.Tam("parca_id") == parca["triger_vag"])
                ServiceHelpers.ParcaDurumAyarla(app, k.Id, "siparis_edildi");
        DbYaz(app, "is_emri", new Kayit { ["durum_degisim_zamani"] = SaatOnce(46) }, ie5);

        // In-progress job with a revised quote: the recommended disc line is first rejected and
        // then approved on a revision.
        var (ie6, bulgu6) = IsEmri(c, new WorkOrder
        {
            Arac = arac[13], Kabul = SaatOnce(28), Tahmini = GunSaat(0, "18:00:00"), Usta = "emre", JobType = "mekanik", Sikayet = "Frenlerde ses, pedal titriyor.", Getiren = "Recep Yalçın (şoför)",
            Bulgular = new[] { new Finding("fren", "kirmizi_acil", "Ön balatalar bitmiş", "2 mm"), new Finding("fren", "sari_yakinda", "Ön disklerde çizik", "25,1 mm") }
        });
        long teklif6 = TeklifAc(c, ie6, new[]
        {
            Kalem(c, new EstimateItem { PartKey = "balata_on", FindingIndex = 0 }, bulgu6),
            Kalem(c, new EstimateItem { PartKey = "disk_on", Priority = "onerilen", FindingIndex = 1 }, bulgu6),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Ön fren balata değişimi", Quantity = 1 })
        }, SaatOnce(27));
        // Index 1 is the disc line, so only pads and labour are approved.
        Onayla(c, teklif6, new[] { 1 }, "Gökhan Er (filo sorumlusu)", "telefon", SaatOnce(26));
        // Only the pad line is marked fitted.
        foreach (var k in app.Kalemler("is_emri", ie6))
            if (!k.Bos("parca_id") && k.Tam("parca_id") == parca["balata_on"])
                ServiceHelpers.ParcaDurumAyarla(app, k.Id, "takildi");
        Durum(c, ie6, "islemde", SaatOnce(5));
        // Creates a revision of the quote through the service helper. It is then marked sent four
        // hours ago and approved with nothing rejected three hours ago.
        long rev = ServiceHelpers.TeklifRevizyon(app, teklif6);
        ServiceHelpers.Kodla(() => app.Kaydet("teklif", new Kayit { ["durum"] = "gonderildi", ["gonderim_zamani"] = SaatOnce(4), ["musteri_notu"] = "Disk ölçüsü yeniden kontrol edildi; müşteri ek teklifi onayladı." }, id: rev, secenek: Sessiz));
        Onayla(c, rev, Array.Empty<int>(), "Gökhan Er (filo sorumlusu)", "whatsapp_yaniti", SaatOnce(3));
        // Work started 2.5 hours ago, with 0.75 hours logged so far.
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit { ["calisma_baslangic"] = SaatOnce(2.5), ["calisilan_saat"] = 0.75m }, id: ie6, secenek: Sessiz));
        // Rewrites the status change time after the quote revision steps, so it stays at the
        // moment the job went in progress.
        DbYaz(app, "is_emri", new Kayit { ["durum_degisim_zamani"] = SaatOnce(5) }, ie6);

        // Job with every part fitted, 1.6 hours logged, and in quality control.
        var (ie7, bulgu7) = IsEmri(c, new WorkOrder
        {
            Arac = arac[3], Kabul = SaatOnce(30), Tahmini = GunSaat(0, "16:00:00"), Usta = "serkan", JobType = "mekanik", Sikayet = "Ön takımdan tıkırtı, direksiyon bir yöne çekiyor.",
            Bulgular = new[] { new Finding("direksiyon", "kirmizi_acil", "Rot başlarında boşluk", "Sağ ve sol") }
        });
        // Rejects nothing, so rod ends, alignment service and labour are all approved.
        Onayla(c, TeklifAc(c, ie7, new[]
        {
            Kalem(c, new EstimateItem { PartKey = "rotbasi", Quantity = 2, FindingIndex = 0 }, bulgu7),
            Kalem(c, new EstimateItem { PartKey = "hz_rot" }),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Rot başı değişimi", Quantity = 1.5m })
        }, SaatOnce(29)), Array.Empty<int>(), "Mehmet Çelik", "yuz_yuze", SaatOnce(28));
        ServiceHelpers.TakildiHepsi(app, ie7);
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit { ["calisilan_saat"] = 1.6m }, id: ie7, secenek: Sessiz));
        Durum(c, ie7, "kalite_kontrol", SaatOnce(4));

        // Job ready for pickup. Its estimated delivery is yesterday, so it shows as overdue.
        var (ie8, bulgu8) = IsEmri(c, new WorkOrder
        {
            Arac = arac[4], Kabul = SaatOnce(52), Tahmini = GunSaat(-1, "18:00:00"), Usta = "serkan", JobType = "periyodik_bakim", Sikayet = "Periyodik bakım; silecekler çizgi yapıyor.",
            Bulgular = new[] { Sari("Polen filtresi kirli"), new Finding("diger", "sari_yakinda", "Silecek süpürgeleri yıpranmış") }
        });
        // Non-diesel package, so the lines are oil, oil filter, air filter, cabin filter and
        // labour, and index 3 is the cabin filter.
        kalemler = Bakim("yag530", 3.5m, "yf_egea", false, true).Select(d => Kalem(c, d, bulgu8)).ToList();
        // Rejects index 3, the cabin filter.
        Onayla(c, TeklifAc(c, ie8, kalemler, SaatOnce(51)), new[] { 3 }, "Fatma Şahin", "telefon", SaatOnce(50));
        // Reads the saved lines back and appends a wiper line marked in stock. The whole list is
        // then saved, so the existing lines are kept.
        var satirlar = app.Kalemler("is_emri", ie8);
        satirlar.Add(Kalem(c, new EstimateItem { PartKey = "silecek", Durum = "stokta" }));
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit(), id: ie8, kalemler: satirlar, secenek: Sessiz));
        // Every part is marked fitted before the status moves to ready.
        ServiceHelpers.TakildiHepsi(app, ie8);
        Durum(c, ie8, "hazir", SaatOnce(27));
        // Ready notification time, matching the "vehicle ready" message time in `Bildirimler`.
        DbYaz(app, "is_emri", new Kayit { ["hazir_bildirim_zamani"] = SaatOnce(27) }, ie8);

        // Warranty return linked to the finished timing job `j[9]`. It has no findings or quote,
        // and its single labour line is saved straight onto the job as approved.
        long ie9 = IsEmri(c, new WorkOrder { Arac = arac[12], Kabul = SaatOnce(6), Tahmini = GunSaat(0, "18:00:00"), Usta = "huseyin", JobType = "mekanik", Odeme = "garanti", Onceki = j[9], Sikayet = "Triger bölgesinden ses geliyor (75 gün önce triger değişti)." }).Ie;
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "onaylandi" }, id: ie9, kalemler: new[]
        {
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Triger gergi rulmanı kontrolü ve ayar (garanti)", Quantity = 1.5m, Not = "Garanti kapsamı — müşteri telefonla bilgilendirildi", Usta = per["huseyin"] })
        }, secenek: Sessiz));
        Durum(c, ie9, "islemde", SaatOnce(3));

        // Comprehensive insurance repair accepted four days ago, with a claim file in repair
        // status.
        var (ie10, bulgu10) = IsEmri(c, new WorkOrder
        {
            Arac = arac[2], Kabul = GunTarih(-4, "09:00"), Tahmini = GunSaat(2, "17:00:00"), Usta = "oguz", JobType = "kaporta,boya,hasar_onarim", Odeme = "kasko", Sikayet = "Kasko: ön tampon ve sağ far hasarı (park kazası).", HasarNotu = "Ön tampon kırık, sağ far camı çatlak",
            Bulgular = new[] { new Finding("kaporta", "kirmizi_acil", "Ön tampon kırık"), new Finding("elektrik", "kirmizi_acil", "Sağ far camı ve yuvası kırık") }
        });
        // The file links the vehicle, this job and the insurance company customer. The requested
        // amount and deductible are fixed figures.
        long dosya10 = app.Kaydet("hasar_dosyasi", new Kayit
        {
            ["sigorta_dosya_no"] = "MK-" + Demo.Sayi(1000000, 9999999).ToString(Inv),
            ["sigorta_turu"] = "kasko",
            ["arac_id"] = arac[2],
            ["is_emri_id"] = ie10,
            ["sigorta_sirketi_id"] = c.Customers["marmara"],
            ["acente"] = "Nilüfer Sigorta Aracılık",
            ["eksper_ad"] = "Erdal Sönmez",
            ["eksper_telefon"] = Demo.Telefon(),
            ["kaza_tarihi"] = Gun(-6),
            ["ihbar_tarihi"] = Gun(-5),
            ["eksper_gelis_tarihi"] = Gun(-4),
            ["durum"] = "onarimda",
            ["servis_talep_tutar"] = 26000,
            ["muafiyet_tutar"] = 2500
        });
        // Lines come from the expert-approved list rather than a quote. The bumper uses its part
        // card and shows as arrived; the headlamp is priced manually and shows as ordered.
        var kalem10 = new[]
        {
            Kalem(c, new EstimateItem { PartKey = "tampon", FindingIndex = 0, Not = "Eksper onaylı", Durum = "geldi" }, bulgu10),
            Kalem(c, new EstimateItem { Description = "Sağ ön far (Renault Clio 5)", UnitPrice = 5600m, FindingIndex = 1, Not = "Eksper onaylı", Durum = "siparis_edildi" }, bulgu10),
            Kalem(c, new EstimateItem { LineKind = "dis_hizmet", Description = "Boya: ön tampon", UnitPrice = 3400m, Not = "Eksper onaylı" }),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Tampon ve far söküm-montaj, kaporta düzeltme", Quantity = 6, Not = "Eksper onaylı", Usta = per["oguz"] })
        };
        // Saving the lines with status `onaylandi` makes the application compute `genel_toplam`.
        // The claim update below reads that total, so it must come after this save.
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "onaylandi" }, id: ie10, kalemler: kalem10, secenek: Sessiz));
        // Expert-approved amount is the job total rounded to the nearest hundred, with half away
        // from zero. For example, 23,449.99 becomes 23,400 and 23,450 becomes 23,500.
        app.Kaydet("hasar_dosyasi", new Kayit { ["eksper_onay_tutar"] = Math.Round(app.Bul("is_emri", ie10).Ondalik("genel_toplam") / 100m, MidpointRounding.AwayFromZero) * 100m }, id: dosya10);
        Durum(c, ie10, "islemde", GunTarih(-2));

        // Creation order fixes the negative keys: `ie1` is `j[-1]` and `ie10` is `j[-10]`.
        var acik = new[] { ie1, ie2, ie3, ie4, ie5, ie6, ie7, ie8, ie9, ie10 };
        for (int n = 1; n <= acik.Length; n++) j[-n] = acik[n - 1];
        j[-100] = teklif3;
    }

    /// <summary>
    /// Creates ten appointments around today: upcoming, overdue, missed and attended. The two
    /// attended ones are linked to work orders.
    /// </summary>
    static void Randevular(Baglam c, Dictionary<int, long> j)
    {
        var app = c.App;
        var arac = c.Arac;
        // Acceptance time of the first open job. The "arrived" appointment for that vehicle is
        // placed 30 minutes before it.
        string kabul = app.Bul("is_emri", j[-1]).Metin("kabul_tarihi");
        // Tuple holds the vehicle id, time, service type, status, staff key, request text and
        // optional linked work order id.
        foreach (var (aracId, zaman, hizmet, durum, usta, talep, bagliIe) in new (long, string, string, string, string, string, long?)[]
        {
            (arac[7], GunTarih(0, "14:00"), "periyodik_bakim", "teyit_edildi", "huseyin", "Bakım ve LPG ayarı", null),
            (arac[6], GunTarih(0, "16:30"), "lastik", "bekliyor", "emre", "Kış lastiği takılacak (lastik otelinde)", null),
            (arac[9], GunTarih(1, "09:30"), "ariza", "bekliyor", "serkan", "Cam tavan çalışmıyor", null),
            (arac[16], GunTarih(1, "11:00"), "periyodik_bakim", "bekliyor", "emre", "Filo bakımı", null),
            (arac[14], GunTarih(3), "muayene_oncesi_kontrol", "bekliyor", "emre", "Muayene öncesi genel kontrol", null),
            (arac[10], GunTarih(6, "09:00"), "klima", "bekliyor", "serkan", "Klima kokusu", null),
            (arac[8], GunTarih(-1, "15:00"), "klima", "bekliyor", "serkan", "Klima gazı kontrolü", null),
            (arac[15], Saniye(kabul, -1800), "ariza", "geldi", "huseyin", "Arıza lambası", j[-1]),
            (arac[3], GunTarih(-10), "periyodik_bakim", "gelmedi", "emre", "Bakım", null),
            (arac[4], GunTarih(-30, "09:00"), "elektrik", "geldi", "serkan", "Araç çalışmıyor", j[12]),
        })
        {
            // Periodic service appointments last 90 minutes; every other type lasts 60.
            long rid = app.Kaydet("randevu", new Kayit
            {
                ["tarih_saat"] = zaman,
                ["sure_dk"] = hizmet == "periyodik_bakim" ? 90 : 60,
                ["hizmet_turu"] = hizmet,
                ["arac_id"] = aracId,
                ["personel_id"] = c.Personnel[usta],
                ["durum"] = durum,
                ["talep"] = talep
            }, secenek: Sessiz);
            // The work order link is written in a second save, only for appointments that have
            // one.
            if (bagliIe is { } ieId)
                ServiceHelpers.Kodla(() => app.Kaydet("randevu", new Kayit { ["is_emri_id"] = ieId }, id: rid, secenek: Sessiz));
        }
    }

    /// <summary>
    /// Records cash movements that are not tied to jobs: supplier account payments, five monthly
    /// rent and utility expenses, waste disposal, and a fleet customer's cheque.
    /// </summary>
    static void Kasa(Baglam c)
    {
        var app = c.App;
        // Tuple holds the day offset, supplier key and amount, paid by transfer at 15:00.
        foreach (var (gun, ted, tutar) in new[] { (-60, "bursa", 25000), (-40, "yag", 18000), (-20, "fren", 9000), (-8, "aku", 6500) })
            app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = GunTarih(gun, "15:00"), ["yon"] = "odeme", ["tedarikci_id"] = c.Suppliers[ted], ["tutar"] = tutar, ["odeme_yontemi"] = "havale_eft", ["aciklama"] = "Cari hesap ödemesi" }, secenek: Sessiz);
        // Offsets 30 days apart, from 125 days back to 5 days back.
        foreach (var g in new[] { -125, -95, -65, -35, -5 })
        {
            app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = GunTarih(g, "09:00"), ["yon"] = "gider", ["gider_kategori"] = "kira", ["tutar"] = 35000, ["odeme_yontemi"] = "havale_eft", ["aciklama"] = "Atölye kirası" }, secenek: Sessiz);
            // Utilities are booked two days after rent, as a random amount in hundreds. For
            // example, 45 gives 4,500.
            app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = GunTarih(g + 2), ["yon"] = "gider", ["gider_kategori"] = "elektrik", ["tutar"] = Demo.Sayi(38, 52) * 100, ["odeme_yontemi"] = "kredi_karti", ["aciklama"] = "Elektrik ve su" }, secenek: Sessiz);
        }
        app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = GunTarih(-30, "16:00"), ["yon"] = "gider", ["gider_kategori"] = "atik_bertaraf", ["tutar"] = 1200, ["odeme_yontemi"] = "nakit", ["aciklama"] = "Lisanslı firma atık yağ ve filtre teslimi" }, secenek: Sessiz);
        // Cheque collection from a fleet customer, due 25 days from now.
        app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = GunTarih(-3, "12:00"), ["yon"] = "tahsilat", ["cari_turu"] = "musteri", ["musteri_id"] = c.Customers["uludag"], ["tutar"] = 15000, ["odeme_yontemi"] = "cek", ["cek_vade"] = Gun(25), ["aciklama"] = "Uludağ Lojistik cari ödeme (çek)" }, secenek: Sessiz);
    }

    /// <summary>
    /// Logs outgoing WhatsApp messages for open and finished jobs, a maintenance reminder, a
    /// satisfaction survey, an appointment confirmation and a parts order to a supplier. Message
    /// texts come from the `ServiceHelpers` builders.
    /// </summary>
    static void Bildirimler(Baglam c, Dictionary<int, long> j)
    {
        var app = c.App;
        // These keys depend on the creation order in `Atolyedekiler`: -2 is the brake job, -3 the
        // clutch job, -8 the ready job, and -100 the clutch quote.
        long frenIe = j[-2], debriyajIe = j[-3], hazirIe = j[-8], debriyajTeklif = j[-100];
        Gonder("kabul_fisi", frenIe, null, SaatOnce(26.8), ServiceHelpers.MesajKabul(app, app.Bul("is_emri", frenIe)));
        Gonder("kabul_fisi", debriyajIe, null, SaatOnce(6.9), ServiceHelpers.MesajKabul(app, app.Bul("is_emri", debriyajIe)));
        Gonder("teklif_onay", debriyajIe, null, SaatOnce(5), ServiceHelpers.MesajTeklif(app, app.Bul("teklif", debriyajTeklif)), debriyajTeklif);
        Gonder("arac_hazir", hazirIe, null, SaatOnce(27), ServiceHelpers.MesajHazir(app, app.Bul("is_emri", hazirIe)));
        // Maintenance reminder not tied to a job. The vehicle id is passed directly, and the
        // reminder date is ten days from now.
        Gonder("bakim", null, c.Arac[9], GunTarih(-3, "11:00"), ServiceHelpers.MesajHatirlatma(app, "bakim", app.Bul("arac", c.Arac[9]), app.Bul("musteri", c.Customers["burak"]), new Dictionary<string, object> { ["tarih"] = Tr.TarihBicim(Gun(10)) }));
        Gonder("memnuniyet", j[13], null, GunTarih(-9, "10:30"), ServiceHelpers.MesajHatirlatma(app, "memnuniyet", app.Bul("arac", c.Arac[10]), app.Bul("musteri", c.Customers["selin"]), null));
        // Earliest appointment of that vehicle from today onward. The confirmation is logged only
        // if one exists.
        var randevu = app.Listele("randevu", new Kosul { ["arac_id"] = c.Arac[7], ["tarih_saat >="] = GunSaat(0, "00:00:00") }, "tarih_saat ASC", 1).FirstOrDefault();
        if (randevu is not null)
            Gonder("randevu_teyit", null, c.Arac[7], GunTarih(-1, "17:00"), ServiceHelpers.MesajRandevu(app, randevu));
        // Supplier order message, sent to the supplier's stored phone and marked as answered. It
        // has no customer or vehicle fields.
        app.Kaydet("bildirim_kayit", new Kayit
        {
            ["tarih"] = SaatOnce(40),
            ["tur"] = "parca_siparis",
            ["kanal"] = "whatsapp",
            ["alici_telefon"] = app.Bul("tedarikci", c.Suppliers["bursa"])["telefon"],
            ["mesaj"] = "Merhaba Cengiz Usta, aşağıdaki parçayı rica ederiz:\n1. Triger seti + devirdaim (VW 1.6 TDI) (OEM 04L198119A) — 1 set · araç 16 KRT 63\n" + ServiceHelpers.FirmaImza(app),
            ["durum"] = "yanitlandi",
            ["gonderen"] = c.UDepo
        }, secenek: Sessiz);

        // Local helper that fills customer, vehicle and phone from whatever it is given. An
        // explicit vehicle id wins; otherwise the job's vehicle is used. With neither, the
        // customer fields stay null.
        void Gonder(string tur, long? ieId, long? aracId, string zaman, string mesaj, long? teklifId = null)
        {
            // Only positive ids are looked up, so a null or zero job id yields no job.
            var ie = ieId is > 0 ? app.Bul("is_emri", ieId.Value) : null;
            long? aracNo = aracId ?? ie?.Tam("arac_id");
            // The customer comes from the vehicle's owner, not from the job record.
            var musteri = aracNo is > 0 ? app.Bul("musteri", app.Bul("arac", aracNo.Value).Tam("musteri_id")) : null;
            app.Kaydet("bildirim_kayit", new Kayit
            {
                ["tarih"] = zaman,
                ["tur"] = tur,
                ["kanal"] = "whatsapp",
                ["musteri_id"] = musteri?.Id,
                ["arac_id"] = aracNo,
                ["is_emri_id"] = ieId,
                ["teklif_id"] = teklifId,
                ["alici_telefon"] = musteri?["telefon"],
                ["mesaj"] = mesaj,
                ["durum"] = "gonderildi",
                ["gonderen"] = c.UDanisman
            }, secenek: Sessiz);
        }
    }

    // ------------------- gerçekçi bulgu satırı inşa yardımcıları -------------------
    static Finding Sari(string baslik, string olcum = "") => new("sivilar", "sari_yakinda", baslik, olcum.Length > 0 ? olcum : null);

    /// <summary>
    /// Owner customer of a vehicle. It is read through the vehicle's `musteri_id` and asserted
    /// non-null.
    /// </summary>
    static Kayit AracSahibi(Uygulama app, long aracId) => app.Bul("musteri", app.Bul("arac", aracId).Tam("musteri_id"))!;

    /// <summary>
    /// Turns an `EstimateItem` into a quote or job line. Explicit values win, then part card
    /// values, then defaults. Every line starts with the customer decision pending and 20 % VAT.
    /// </summary>
    static Kayit Kalem(Baglam c, EstimateItem d, IReadOnlyList<long>? bulgu = null)
    {
        // The part key goes through `Baglam.Parca` to a database id, and the card is then read
        // back from the application.
        var pk = d.PartKey is null ? null : c.App.Bul("parca", c.Parca[d.PartKey]);
        // An explicit `LineKind` wins. Otherwise a service card becomes an outside service line,
        // and anything else, including a line with no part, becomes a parts line.
        var tur = d.LineKind ?? (pk?.Metin("tur") == "hizmet" ? "dis_hizmet" : "parca");
        return new Kayit
        {
            ["tur"] = tur,
            ["parca_id"] = pk?.Id,
            ["aciklama"] = d.Description ?? pk?.Metin("ad"),
            ["miktar"] = d.Quantity ?? 1m,
            ["birim"] = d.Unit ?? pk?.MetinVeyaNull("birim") ?? (tur == "iscilik" ? "saat" : "adet"),
            ["birim_fiyat"] = d.UnitPrice ?? pk?.Ondalik("satis_fiyati") ?? c.SaatUcreti,
            ["iskonto_orani"] = d.DiscountRate ?? 0m,
            ["kdv_orani"] = 20,
            ["oncelik"] = d.Priority ?? "zorunlu",
            ["bulgu_id"] = d.FindingIndex is { } n && bulgu is not null && n < bulgu.Count ? bulgu[n] : null,
            ["musteri_karari"] = "bekliyor",
            ["manuel_onay_notu"] = d.Not,
            ["parca_durumu"] = d.Durum,
            ["personel_id"] = d.Usta
        };
    }

    /// <summary>
    /// Opens a work order for a vehicle and records its findings. Returns the work order id and the
    /// finding ids in the order given.
    /// </summary>
    static (long Ie, List<long> Bulgu) IsEmri(Baglam c, WorkOrder o)
    {
        var app = c.App;
        var a = app.Bul("arac", o.Arac)!;
        var m = AracSahibi(app, o.Arac);
        // Intake mileage is the last reading plus the daily average times the days since that
        // reading, with negative gaps clamped to zero. For example, 50,000 + 40 × 20 = 50,800.
        var km = (long)Math.Round(a.Tam("son_km") + a.Ondalik("ort_gunluk_km") * Math.Max(0, Tr.GunFarki(a["son_km_tarihi"], o.Kabul)), MidpointRounding.AwayFromZero);
        // The job always starts in `kabul` with the fixed service advisor. Fuel level, belongings
        // and the default damage note are chosen at random.
        long ie = ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit
        {
            ["kabul_tarihi"] = o.Kabul,
            ["arac_id"] = a.Id,
            ["giris_km"] = km,
            ["yakit_seviyesi"] = Demo.Sec(new[] { "ceyrek", "yarim", "yarim", "ucceyrek", "dolu" }),
            ["tahmini_teslim"] = o.Tahmini ?? ServiceHelpers.Gun(o.Kabul) + " 18:00:00",
            ["musteri_sikayeti"] = o.Sikayet,
            ["arac_ici_esyalar"] = Demo.Sec(new[] { "Stepne, kriko, ruhsat", "Stepne, kriko, çocuk koltuğu", "Ruhsat, alet çantası", "Stepne yok; kriko, yangın tüpü", "Kargo paketleri yok, boş kasa" }),
            ["kabul_hasar_notu"] = o.HasarNotu ?? Demo.Sec(new[] { "Sağ arka kapıda hafif çizik", "Ön tamponda taş izleri", "Belirgin hasar yok", "Sol ayna kapağında çatlak", "Arka tamponda sürtme izi" }),
            ["teslim_eden_ad"] = o.Getiren ?? m.Metin("ad_unvan"),
            ["teslim_eden_telefon"] = m["telefon"],
            ["servis_danismani_id"] = c.Personnel["kemal"],
            ["sorumlu_usta_id"] = c.Personnel[o.Usta],
            ["is_turu"] = o.JobType,
            ["odeme_turu"] = o.Odeme ?? (m.Metin("tur") == "filo" ? "filo" : "musteri"),
            ["onceki_is_emri_id"] = o.Onceki,
            ["durum"] = "kabul",
            ["kabul_onay_zamani"] = Saniye(o.Kabul, 600),
            ["kabul_onaylayan"] = (o.Getiren ?? m.Metin("ad_unvan")) + " (yüz yüze, IP 192.168.1." + Demo.Sayi(20, 60).ToString(Inv) + ")"
        }, secenek: Sessiz));
        // The first finding is stamped one hour after acceptance, and each following one five
        // minutes later.
        var bulgular = new List<long>();
        for (int i = 0; i < o.Bulgular.Length; i++)
        {
            var d = o.Bulgular[i];
            bulgular.Add(app.Kaydet("ariza_bulgu", new Kayit
            {
                ["is_emri_id"] = ie,
                ["tarih"] = Saniye(o.Kabul, 3600 + i * 300),
                ["sistem"] = d.Sistem,
                ["onem"] = d.Onem,
                ["baslik"] = d.Baslik,
                ["olcum"] = d.Olcum,
                ["tespit_eden_id"] = c.Personnel[o.Usta],
                ["musteriye_goster"] = 1
            }, secenek: Sessiz));
        }
        return (ie, bulgular);
    }

    /// <summary>
    /// Saves a quote for a job with the given lines, valid for 72 hours. A draft has no sent time;
    /// any other status uses the quote time as the sent time. An empty note is stored as null.
    /// </summary>
    static long TeklifAc(Baglam c, long ieId, IEnumerable<Kayit> kalemler, string zaman, string durum = "gonderildi", string not = "")
    {
        var app = c.App;
        return ServiceHelpers.Kodla(() => app.Kaydet("teklif", new Kayit
        {
            ["is_emri_id"] = ieId,
            ["tarih"] = zaman,
            ["gonderim_zamani"] = durum == "taslak" ? null : zaman,
            ["gecerlilik_saat"] = 72,
            ["durum"] = durum,
            ["musteri_notu"] = not.Length == 0 ? null : not
        }, kalemler: kalemler.ToList(), secenek: Sessiz));
    }

    /// <summary>Teklif kalemlerine müşteri kararını (ret dizisindeki sıralar ret, diğerleri onay) yazar ve teklifi kilitler.</summary>
    static void Onayla(Baglam c, long tid, int[] ret, string ad, string kanal, string zaman)
    {
        // Reads the quote's saved lines and sets a decision on each. Positions in `ret` are
        // rejected and the rest approved. An index outside the list is ignored.
        var app = c.App;
        var kal = app.Kalemler("teklif", tid);
        for (int i = 0; i < kal.Count; i++)
        {
            kal[i]["musteri_karari"] = ret.Contains(i) ? "ret" : "onay";
            kal[i]["karar_zamani"] = zaman;
        }
        // Browser text is picked at random from three mobile user agents and stored with the
        // approval.
        string tarayici = Demo.Sec(new[] { "Mozilla/5.0 (Linux; Android 14; SM-A546E) AppleWebKit/537.36 Chrome/129.0 Mobile Safari/537.36", "Mozilla/5.0 (iPhone; CPU iPhone OS 17_6 like Mac OS X) AppleWebKit/605.1.15 Version/17.6 Mobile Safari/604.1", "Mozilla/5.0 (Linux; Android 13; Redmi Note 12) AppleWebKit/537.36 Chrome/128.0 Mobile Safari/537.36" });
        // The decided lines are saved together with the locked flag and the approval details.
        ServiceHelpers.Kodla(() => app.Kaydet("teklif", new Kayit
        {
            ["kilitli"] = 1,
            ["onaylayan_ad"] = ad,
            ["onay_zamani"] = zaman,
            ["onay_ip"] = "192.168.1." + Demo.Sayi(20, 60).ToString(Inv),
            ["onay_tarayici"] = tarayici,
            ["onay_kanali"] = kanal
        }, id: tid, kalemler: kal, secenek: Sessiz));
    }

    /// <summary>
    /// Sets a job's status and then overwrites its status change time with the scenario time.
    /// </summary>
    static void Durum(Baglam c, long ieId, string d, string zaman)
    {
        ServiceHelpers.Kodla(() => c.App.Kaydet("is_emri", new Kayit { ["durum"] = d }, id: ieId, secenek: Sessiz));
        // Runs after the status save, so this time is the one left in the row.
        DbYaz(c.App, "is_emri", new Kayit { ["durum_degisim_zamani"] = zaman }, ieId);
    }

    /// <summary>Kaydı doğrudan veritabanına yazar ve motor önbelleğini temizler.</summary>
    static void DbYaz(Uygulama app, string tablo, Kayit veri, long id)
    {
        // Writes straight to the table, outside the normal save path.
        app.Db.Guncelle(tablo, veri, id);
        // Clears the engine cache, so later reads see the direct write.
        app.Motor.OnbellekTemizle();
    }

    /// <summary>
    /// Records a customer collection for a job, rounded to two decimals, with the job number and
    /// plate as description.
    /// </summary>
    static void Tahsil(Baglam c, long ieId, decimal tutar, string zaman, string yontem = "nakit")
    {
        var ie = c.App.Bul("is_emri", ieId)!;
        // Amounts of 0.009 or less create no movement, so a zero share or a zero ratio leaves
        // nothing behind.
        if (tutar > 0.009m) c.App.Kaydet("kasa_hareket", new Kayit
        {
            ["tarih"] = zaman,
            ["yon"] = "tahsilat",
            ["cari_turu"] = "musteri",
            ["musteri_id"] = ie.Tam("musteri_id"),
            ["is_emri_id"] = ieId,
            ["tutar"] = ServiceHelpers.Yuvarla(tutar, 2),
            ["odeme_yontemi"] = yontem,
            ["aciklama"] = ie.Metin("is_emri_no") + " " + ie.Metin("plaka")
        }, secenek: Sessiz);
    }

    /// <summary>
    /// Delivers a job: marks all parts fitted, sets the exit mileage, the delivery time and a
    /// summary of the line descriptions, then re-dates its stock movements and status change time.
    /// </summary>
    static void Teslim(Baglam c, long ieId, string zaman, int ekKm = 6)
    {
        var app = c.App;
        // Parts are marked fitted before delivery.
        ServiceHelpers.TakildiHepsi(app, ieId);
        var ie = app.Bul("is_emri", ieId)!;
        // One dash-prefixed line per job line, in stored order.
        var ozet = string.Join("\n", app.Kalemler("is_emri", ieId).Select(k => "- " + k.Metin("aciklama")));
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit
        {
            ["durum"] = "teslim_edildi",
            ["cikis_km"] = ie.Tam("giris_km") + ekKm,
            ["teslim_tarihi"] = zaman,
            ["yapilan_islem_ozeti"] = ozet
        }, id: ieId, secenek: Sessiz));
        // Every stock movement tied to this job is moved to the delivery time, so usage is dated
        // with the job rather than at seed time.
        app.Db.Sorgu("UPDATE `stok_hareket` SET `tarih` = ? WHERE `is_emri_id` = ?", zaman, ieId);
        // Status change time is rewritten last, to the delivery time.
        DbYaz(app, "is_emri", new Kayit { ["durum_degisim_zamani"] = zaman }, ieId);
    }

    // ------------------- hasar dosyaları (tamir sigorta ödemesiyle) -------------------
    static void HasarDosyalari(Baglam c)
    {
        // Builds three insurance claims. The first is a comprehensive cover claim delivered,
        // invoiced and paid by the insurer. The second is a third-party claim delivered and partly
        // paid. The third waits for an expert and has no work order.
        var app = c.App;
        // Approved repair job for an insurance claim. Lines are saved straight onto the job, with
        // no quote.
        var (ie1, bulgu1) = IsEmri(c, new WorkOrder
        {
            Arac = c.Arac[8], Kabul = GunTarih(-70), Usta = "oguz", JobType = "kaporta,boya,hasar_onarim", Odeme = "kasko", Sikayet = "Kasko: sağ ön çamurluk ve kapı hasarı (otopark).", HasarNotu = "Sağ ön çamurluk göçük, ön kapıda boya hasarı",
            Bulgular = new[] { new Finding("kaporta", "kirmizi_acil", "Sağ ön çamurluk değişmeli", "Göçük 12 cm"), new Finding("kaporta", "sari_yakinda", "Ön kapı boya hasarı") }
        });
        // Claim file linked to the job. The deductible and requested amount are fixed.
        long dosya1 = app.Kaydet("hasar_dosyasi", new Kayit
        {
            ["sigorta_dosya_no"] = "MK-" + Demo.Sayi(1000000, 9999999).ToString(Inv),
            ["sigorta_turu"] = "kasko",
            ["arac_id"] = c.Arac[8],
            ["is_emri_id"] = ie1,
            ["sigorta_sirketi_id"] = c.Customers["marmara"],
            ["acente"] = "Nilüfer Sigorta Aracılık",
            ["eksper_ad"] = "Erdal Sönmez",
            ["eksper_telefon"] = Demo.Telefon(),
            ["kaza_tarihi"] = Gun(-72),
            ["ihbar_tarihi"] = Gun(-71),
            ["eksper_gelis_tarihi"] = Gun(-69),
            ["durum"] = "onarimda",
            ["servis_talep_tutar"] = 17500,
            ["muafiyet_tutar"] = 2000
        });
        // The fender line's note includes the claim file's display name, so the file must be saved
        // first.
        var kalem1 = new[]
        {
            Kalem(c, new EstimateItem { Description = "Sağ ön çamurluk (Peugeot 2008)", UnitPrice = 3800m, Not = "Eksper onaylı (" + app.GorunumAdi("hasar_dosyasi", dosya1) + ")", Durum = "geldi" }, bulgu1),
            Kalem(c, new EstimateItem { LineKind = "dis_hizmet", Description = "Boya: çamurluk ve ön kapı", UnitPrice = 5200m, Not = "Eksper onaylı" }),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Kaporta düzeltme, söküm-montaj", Quantity = 6, Not = "Eksper onaylı", Usta = c.Personnel["oguz"] })
        };
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "onaylandi" }, id: ie1, kalemler: kalem1, secenek: Sessiz));
        // Delivery seven days after acceptance, adding 4 km.
        Teslim(c, ie1, GunTarih(-63, "17:00"), 4);
        // After delivery, the job total becomes the expert-approved amount and the file is marked
        // invoiced.
        decimal onay1 = app.Bul("is_emri", ie1).Ondalik("genel_toplam");
        app.Kaydet("hasar_dosyasi", new Kayit { ["eksper_onay_tutar"] = onay1, ["fatura_tarihi"] = Gun(-62), ["fatura_no"] = "GIB2026" + Demo.Sayi(100000000, 999999999).ToString(Inv), ["durum"] = "fatura_kesildi" }, id: dosya1);
        // The customer share is collected by card ten minutes after delivery.
        Tahsil(c, ie1, app.Bul("is_emri", ie1).Ondalik("musteri_payi"), GunTarih(-63, "17:10"), "kredi_karti");
        // The insurer's payment amount is read back from the file's `sigorta_odeme_beklenen`
        // value, which is read after the update above.
        app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = GunTarih(-35), ["yon"] = "tahsilat", ["cari_turu"] = "sigorta", ["musteri_id"] = c.Customers["marmara"], ["hasar_dosyasi_id"] = dosya1, ["tutar"] = app.Bul("hasar_dosyasi", dosya1).Ondalik("sigorta_odeme_beklenen"), ["odeme_yontemi"] = "havale_eft", ["aciklama"] = "Marmara Kasko hasar ödemesi" }, secenek: Sessiz);

        // Third-party claim on a fleet vehicle, with no deductible.
        var (ie2, bulgu2) = IsEmri(c, new WorkOrder
        {
            Arac = c.Arac[16], Kabul = GunTarih(-48, "09:30"), Usta = "oguz", JobType = "kaporta,boya,hasar_onarim", Odeme = "trafik_sigortasi", Sikayet = "Trafik kazası: arkadan çarpma, karşı taraf sigortası.", Getiren = "Kadir Aksoy (şoför)", HasarNotu = "Arka tampon kırık, bagaj kapağında göçük",
            Bulgular = new[] { new Finding("kaporta", "kirmizi_acil", "Arka tampon kırık"), new Finding("kaporta", "sari_yakinda", "Bagaj kapağında göçük") }
        });
        long dosya2 = app.Kaydet("hasar_dosyasi", new Kayit
        {
            ["sigorta_dosya_no"] = "UG-" + Demo.Sayi(1000000, 9999999).ToString(Inv),
            ["sigorta_turu"] = "trafik_karsi_taraf",
            ["arac_id"] = c.Arac[16],
            ["is_emri_id"] = ie2,
            ["sigorta_sirketi_id"] = c.Customers["guvence"],
            ["eksper_ad"] = "Nurten Aslan",
            ["eksper_telefon"] = Demo.Telefon(),
            ["karsi_plaka"] = "16 RT 554",
            ["kaza_tarihi"] = Gun(-50),
            ["ihbar_tarihi"] = Gun(-49),
            ["eksper_gelis_tarihi"] = Gun(-47),
            ["durum"] = "onarimda",
            ["servis_talep_tutar"] = 13900,
            ["muafiyet_tutar"] = 0
        });
        var kalem2 = new[]
        {
            Kalem(c, new EstimateItem { Description = "Arka tampon (Fiat Doblo)", UnitPrice = 3100m, Not = "Eksper onaylı", Durum = "geldi" }, bulgu2),
            Kalem(c, new EstimateItem { LineKind = "dis_hizmet", Description = "Boya: arka tampon ve bagaj kapağı", UnitPrice = 2800m, Not = "Eksper onaylı" }),
            Kalem(c, new EstimateItem { LineKind = "iscilik", Description = "Bagaj kapağı düzeltme, tampon montajı", Quantity = 4, Not = "Eksper onaylı", Usta = c.Personnel["oguz"] })
        };
        ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit { ["durum"] = "onaylandi" }, id: ie2, kalemler: kalem2, secenek: Sessiz));
        // Delivery six days after acceptance, adding 3 km. No customer collection is recorded for
        // this claim.
        Teslim(c, ie2, GunTarih(-42, "16:00"), 3);
        decimal onay2 = app.Bul("is_emri", ie2).Ondalik("genel_toplam");
        app.Kaydet("hasar_dosyasi", new Kayit { ["eksper_onay_tutar"] = onay2, ["fatura_tarihi"] = Gun(-41), ["fatura_no"] = "GIB2026" + Demo.Sayi(100000000, 999999999).ToString(Inv), ["durum"] = "odeme_bekleniyor" }, id: dosya2);
        // The insurer pays half the approved total, rounded to two decimals. For example,
        // 14,231.50 becomes 7,115.75, and the file stays awaiting payment.
        app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = GunTarih(-20, "11:30"), ["yon"] = "tahsilat", ["cari_turu"] = "sigorta", ["musteri_id"] = c.Customers["guvence"], ["hasar_dosyasi_id"] = dosya2, ["tutar"] = ServiceHelpers.Yuvarla(onay2 * 0.5m, 2), ["odeme_yontemi"] = "havale_eft", ["aciklama"] = "Kısmi hasar ödemesi" }, secenek: Sessiz);

        // Claim with no work order and no expert visit yet, only the accident details and a
        // waiting status.
        app.Kaydet("hasar_dosyasi", new Kayit
        {
            ["sigorta_dosya_no"] = "UG-" + Demo.Sayi(1000000, 9999999).ToString(Inv),
            ["sigorta_turu"] = "trafik_karsi_taraf",
            ["arac_id"] = c.Arac[7],
            ["sigorta_sirketi_id"] = c.Customers["guvence"],
            ["acente"] = "Gürsu Sigorta",
            ["karsi_plaka"] = "16 AFR 218",
            ["kaza_tarihi"] = Gun(-6),
            ["ihbar_tarihi"] = Gun(-5),
            ["durum"] = "eksper_bekleniyor",
            ["servis_talep_tutar"] = 14500,
            ["notlar"] = "Kaza tespit tutanağı ve ehliyet fotokopisi alındı; eksper randevusu bekleniyor."
        });
    }
}
