/*
 * Builds the printable workshop documents (intake slip, technician copy, closing slip, quote form,
 * vehicle history and payment receipt) by writing sections into a BelgeYazici that the caller
 * passes in. Each public method loads its records through Uygulama (Bul, Listele, Kalemler) and
 * calls the writer in a fixed sequence, so the printed layout follows that call order. Taraflar
 * builds the owner and vehicle header boxes shared by three of the documents. Fotolar renders
 * photo paths into one PNG mosaic, and the small helpers format quantities, units and priority
 * labels. The only shared state is the invariant culture field.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace PlakaDefter;

/// <summary>İş emri, teklif ve müşteri belgelerinin şablonları.</summary>
public static class PdBelgeler
{
    /// <summary>
    /// Used for row numbers, counts, revisions and months, so these integers print as plain digits
    /// whatever the current culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Fotoğrafları bir mozaik olarak çizip belgeye ekler.</summary>
    private static void Fotolar(BelgeYazici b, Uygulama app, IReadOnlyList<string> yollar, int enFazla = 8)
    {
        // Paths are resolved through app.DosyaYolu; unresolved or missing files are dropped before
        // the enFazla cap, so a broken path does not use up one of the slots (default 8).
        var mevcutlar = yollar.Select(app.DosyaYolu).Where(y => y != null && File.Exists(y)).Take(enFazla).Select(y => y!).ToList();
        // With no usable file, nothing is added to the document, not even an empty image.
        if (mevcutlar.Count == 0) return;
        try
        {
            // Kutular 15,5 × 11,5 mm, aralık 1 mm (300 dpi); resim kutuyu dolduracak biçimde kırpılır
            const double mm = 300 / 25.4;
            // One millimetre is 300/25.4 ≈ 11.81 px, so a cell is about 183.07 × 135.83 px and the
            // gap is about 11.81 px.
            const double huc = 15.5 * mm, yuks = 11.5 * mm, bosl = 1 * mm;
            // Five cells per row: s is the column count, capped at 5. sat rounds up, so 7 photos
            // give s = 5 and sat = (7+4)/5 = 2.
            var s = Math.Min(5, mevcutlar.Count);
            var sat = (mevcutlar.Count + 4) / 5;
            // For 7 photos the width is ceil(5·183.07 + 4·11.81) = 963 px and the height is
            // ceil(2·135.83 + 11.81) = 284 px. Rounding up keeps the last cell's border inside the
            // bitmap.
            var genislik = (int)Math.Ceiling(s * huc + (s - 1) * bosl);
            var yukseklik = (int)Math.Ceiling(sat * yuks + (sat - 1) * bosl);
            var cizim = new DrawingVisual();
            using (var dc = cizim.RenderOpen())
            {
                var kalem = new Pen(new SolidColorBrush(Color.FromRgb(209, 213, 219)), 1.5);
                for (var i = 0; i < mevcutlar.Count; i++)
                {
                    // Photo i goes to column i % 5 and row i / 5, so index 6 lands in column 1 of
                    // the second row.
                    var t = new Rect((i % 5) * (huc + bosl), (i / 5) * (yuks + bosl), huc, yuks);
                    // A photo whose thumbnail cannot be produced is skipped, but its cell position
                    // stays reserved and is left blank.
                    if (PdArayuz.KucukResim(mevcutlar[i], (int)(huc * 1.5)) is not { } k) continue;
                    // Cover scaling takes the larger of the two ratios, so the image fills the
                    // cell on both axes. For a 400×300 thumbnail, o = max(0.458, 0.453) = 0.458,
                    // which gives 183.07×137.3 px, and the extra ~1.5 px height is centred and
                    // clipped.
                    var o = Math.Max(huc / k.PixelWidth, yuks / k.PixelHeight);
                    var gx = k.PixelWidth * o;
                    var gy = k.PixelHeight * o;
                    // The rounded clip has to be pushed before DrawImage and popped before the
                    // border is drawn; otherwise the overflow would show, or the border stroke
                    // would also be clipped.
                    dc.PushClip(new RectangleGeometry(t, 6, 6));
                    dc.DrawImage(k, new Rect(t.X - (gx - huc) / 2, t.Y - (gy - yuks) / 2, gx, gy));
                    dc.Pop();
                    dc.DrawRoundedRectangle(null, kalem, t, 6, 6);
                }
            }
            // The bitmap size in pixels comes from the 300 dpi calculation above, and the 96 dpi
            // value only tags the bitmap. The physical size is passed to Gorsel separately in
            // points.
            var rtb = new RenderTargetBitmap(genislik, yukseklik, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(cizim);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            enc.Save(ms);
            // piksel (300 dpi) → milimetre → nokta
            b.Gorsel(ms.ToArray(), (float)(yukseklik / mm * (72f / 25.4f)), (float)(genislik / mm * (72f / 25.4f)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or NotSupportedException or ArgumentException) { }
    }

    /// <summary>
    /// A unit code not found in ServiceHelpers.Birim yields an empty string instead of the raw
    /// code.
    /// </summary>
    private static string Birim(object? birim) => ServiceHelpers.Birim.TryGetValue(Cevir.Metin(birim), out var b) ? b : string.Empty;

    /// <summary>
    /// Trim removes the trailing space left when the unit is empty, so a quantity with no unit
    /// prints as the bare number.
    /// </summary>
    private static string Miktar(Kayit k) => $"{Tr.SayiKisa(k["miktar"])} {Birim(k["birim"])}".Trim();

    /// <summary>
    /// Maps the three stored priority codes to labels. Any other value, including null, prints as
    /// an empty cell.
    /// </summary>
    private static string OnemMetni(object? onem) => Cevir.Metin(onem) switch
    {
        "kirmizi_acil" => "Acil",
        "sari_yakinda" => "Yakında",
        "yesil_iyi" => "İyi",
        _ => string.Empty,
    };

    /// <summary>
    /// Drops null, empty and whitespace-only lines, so optional parts such as a missing address
    /// take no row in a box.
    /// </summary>
    private static string[] Satirlar(params string?[] satirlar) => satirlar.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToArray();

    /// <summary>
    /// Writes the two header boxes for the work order's customer and vehicle. Either record may be
    /// missing, and every access is null-guarded so the boxes still render.
    /// </summary>
    private static void Taraflar(BelgeYazici b, Uygulama app, Kayit ie)
    {
        var m = app.Bul("musteri", ie.Tam("musteri_id"));
        var a = app.Bul("arac", ie.Tam("arac_id"));
        // Phone and ID number are joined with " · " only when present. When both are absent the
        // result is empty and Satirlar removes the line.
        var musteri = string.Join(" · ", new[]
        {
            m == null || m.Bos("telefon") ? null : Tr.TelefonBicim(m.Metin("telefon")),
            m == null || m.Bos("tckn_vkn") ? null : "TCKN/VKN " + m.Metin("tckn_vkn"),
        }.Where(x => x != null));
        var arac = string.Join(" · ", new[]
        {
            a == null || a.Bos("sasi_no") ? null : "Şasi: " + a.Metin("sasi_no"),
            a == null || a.Bos("motor_no") ? null : "Motor: " + a.Metin("motor_no"),
        }.Where(x => x != null));
        b.Kutular(
            new KutuIcerigi("Araç sahibi", Satirlar("**" + (m?.Metin("ad_unvan") ?? string.Empty) + "**", musteri, m?.Metin("adres"))),
            new KutuIcerigi("Araç", Satirlar(
                "**" + ie.Metin("plaka") + "** " + ((a?.Metin("marka") ?? string.Empty) + " " + (a?.Metin("model") ?? string.Empty) + " " + (a?.Metin("model_yili") ?? string.Empty)).Trim(),
                arac, a == null || a.Bos("yakit") ? null : "Yakıt: " + app.Goster("arac", "yakit", a["yakit"]))));
    }

    /// <summary>Servise kabul anındaki durum: şikâyet, eşyalar, mevcut hasar.</summary>
    public static void KabulFisi(BelgeYazici b, Kayit ie, Uygulama app)
    {
        // The header comes first, then the two-column detail table, free-text blocks, photos,
        // confirmation box, legal note and signatures, in that printed order.
        Taraflar(b, app, ie);
        var isTuru = ie.Bos("is_turu") ? string.Empty : app.Goster("is_emri", "is_turu", ie["is_turu"]);
        // Trim keeps the "—" fallback working when both the name and the formatted phone are
        // empty.
        var getiren = (ie.Metin("teslim_eden_ad") + " " + Tr.TelefonBicim(ie.Metin("teslim_eden_telefon"))).Trim();
        b.IkiSutun(sol => sol.TanimTablosu([
            ("İş emri no", "**" + ie.Metin("is_emri_no") + "**"),
            ("Kabul tarihi", Tr.TarihSaatBicim(ie["kabul_tarihi"])),
            ("Giriş km", Tr.SayiBicim(ie["giris_km"], 0) + " km"),
            ("Yakıt seviyesi", ie.Bos("yakit_seviyesi") ? "—" : ServiceHelpers.Etiket(ServiceHelpers.Yakit, ie["yakit_seviyesi"]))]),
            sag => sag.TanimTablosu([
            ("İş türü", isTuru.Length > 0 ? isTuru : "—"),
            ("Ödeme", ServiceHelpers.Etiket(ServiceHelpers.OdemeTuru, ie["odeme_turu"])),
            ("Tahmini teslim", ie.Bos("tahmini_teslim") ? "—" : Tr.TarihSaatBicim(ie["tahmini_teslim"])),
            ("Aracı getiren", getiren.Length > 0 ? getiren : "—")]));

        // The three free-text blocks are always printed, with "—" for empty fields, so the
        // customer sees that each was explicitly left blank.
        foreach (var (alan, baslik) in new[]
        {
            ("musteri_sikayeti", "Müşteri şikâyeti / talebi"),
            ("arac_ici_esyalar", "Araç içi eşyalar"),
            ("kabul_hasar_notu", "Kabulde tespit edilen mevcut hasar / çizikler"),
        })
            b.UzunMetin(baslik, ie.Bos(alan) ? "—" : ie.Metin(alan));

        var resimler = ServiceHelpers.Resimler(app, "is_emri", ie.Id);
        if (resimler.Count > 0)
        {
            b.Bolum("Kabul fotoğrafları (" + resimler.Count.ToString(Inv) + ")");
            Fotolar(b, app, resimler);
        }

        // The digital confirmation box appears only after a confirmation time has been recorded.
        if (!ie.Bos("kabul_onay_zamani"))
            b.Kutu("Dijital kabul onayı", "Yukarıdaki bilgiler " + Tr.TarihSaatBicim(ie["kabul_onay_zamani"]) + " tarihinde " + ie.Metin("kabul_onaylayan") + " tarafından onaylanmıştır.");

        // When no service advisor is assigned, the signature falls back to the name of the user
        // who created the work order.
        var danisman = ie.Bos("servis_danismani_id") ? app.KullaniciAdi(ie.TamVeyaNull("olusturan_id")) : app.GorunumAdi("personel", ie.Tam("servis_danismani_id"));
        b.Not("Bu belge, Sanayi Mallarının Satış Sonrası Hizmetleri Hakkında Yönetmelik kapsamında aracın servise teslim alındığını gösterir. Araç içinde bırakılan ve yukarıda yazılmayan eşyalardan servis sorumlu değildir. Onarım yalnızca müşterinin onayladığı teklif kalemleriyle yapılır; ek iş gerekirse ek teklif sunulur. Kişisel verileriniz 6698 sayılı KVKK kapsamında yalnızca servis hizmetinin yürütülmesi amacıyla işlenir.");
        b.Imzalar(new Imza("Aracı teslim eden", ie.Metin("teslim_eden_ad")), new Imza("Teslim alan (servis)", danisman));
    }

    /// <summary>Ustanın masaya alacağı kopya: yapılacak işler, parçalar — müşteri şikâyeti; fiyat yok.</summary>
    public static void UstaKopyasi(BelgeYazici b, Kayit ie, Uygulama app)
    {
        // Prints no prices. Items are split into a parts table and a work table.
        var a = app.Bul("arac", ie.Tam("arac_id"));
        var kalemRows = new List<IReadOnlyList<string>>();
        var parcaRows = new List<IReadOnlyList<string>>();
        // Each item goes into exactly one list: type "parca" goes to parts, every other type goes
        // to work. The row number is the list's count plus one, taken before Add, so each table
        // numbers from 1.
        foreach (var k in app.Kalemler("is_emri", ie.Id))
        {
            if (k.Metin("tur") == "parca")
            {
                var p = k.Bos("parca_id") ? null : app.Bul("parca", k.Tam("parca_id"));
                parcaRows.Add([(parcaRows.Count + 1).ToString(Inv), k.Metin("aciklama"), p?.Metin("oem_no") ?? string.Empty, p?.Metin("raf_yeri") ?? string.Empty, Miktar(k), k.Bos("parca_durumu") ? string.Empty : ServiceHelpers.Etiket(ServiceHelpers.ParcaDurum, k["parca_durumu"]), "[  ]"]);
            }
            else
            {
                // Duration is filled only for labour ("iscilik") items, shown as quantity in
                // hours. Other work types leave it empty.
                kalemRows.Add([(kalemRows.Count + 1).ToString(Inv), k.Metin("aciklama"), ServiceHelpers.Etiket(ServiceHelpers.KalemTur, k["tur"]), k.Metin("tur") == "iscilik" ? Tr.SayiKisa(k["miktar"]) + " saat" : string.Empty, k.Bos("personel_id") ? string.Empty : app.GorunumAdi("personel", k.Tam("personel_id")), "[  ]"]);
            }
        }
        var motor = ((a?.Metin("motor_hacmi") ?? string.Empty) + " " + (a == null || a.Bos("yakit") ? string.Empty : app.Goster("arac", "yakit", a["yakit"]))).Trim();
        b.IkiSutun(sol => sol.TanimTablosu([
            ("Plaka", "**" + ie.Metin("plaka") + "**"),
            ("Araç", ((a?.Metin("marka") ?? string.Empty) + " " + (a?.Metin("model") ?? string.Empty) + " " + (a?.Metin("model_yili") ?? string.Empty)).Trim()),
            ("Motor / yakıt", motor)]),
            sag => sag.TanimTablosu([
            ("İş emri", ie.Metin("is_emri_no")),
            ("Giriş km", Tr.SayiBicim(ie["giris_km"], 0)),
            ("Sorumlu usta", ie.Bos("sorumlu_usta_id") ? "—" : app.GorunumAdi("personel", ie.Tam("sorumlu_usta_id"))),
            ("Teslim hedefi", ie.Bos("tahmini_teslim") ? "—" : Tr.TarihSaatBicim(ie["tahmini_teslim"]))]));
        b.UzunMetin("Müşteri şikâyeti", ie.Metin("musteri_sikayeti"));
        if (!ie.Bos("kabul_hasar_notu"))
            b.UzunMetin("Kabulde not edilen hasar", ie.Metin("kabul_hasar_notu"));
        b.Bolum("Yapılacak işler");
        if (kalemRows.Count > 0)
            BelgeServisi.TabloYaz(b, ["#", "İş", "Tür", "Süre", "Usta", "Tamam"], kalemRows, [3]);
        else
            b.Paragraf("Onaylı iş kalemi yok — önce arıza tespiti yapın.");
        b.Bolum("Parçalar");
        if (parcaRows.Count > 0)
            BelgeServisi.TabloYaz(b, ["#", "Parça", "OEM", "Raf", "Miktar", "Durum", "Takıldı"], parcaRows, [4]);
        else
            b.Paragraf("Parça yok.");

        // Findings are listed in id order. This copy does not filter on musteriye_goster, so
        // internal findings also appear.
        var bulgular = app.Listele("ariza_bulgu", new Kosul { ["is_emri_id"] = ie.Id }, "id ASC");
        if (bulgular.Count > 0)
        {
            b.Bolum("Arıza bulguları");
            BelgeServisi.TabloYaz(b, ["Öncelik", "Bulgu", "Sistem", "Ölçüm"], bulgular.Select(x =>
                new[] { OnemMetni(x["onem"]), x.Metin("baslik"), ServiceHelpers.Etiket(ServiceHelpers.Sistem, x["sistem"]), x.Metin("olcum") }));
        }
        b.Bolum("Kalite kontrol");
        // aralikli: false is passed for this single checklist paragraph.
        b.Paragraf("[  ] Tork / bağlantılar     [  ] Sıvı seviyeleri     [  ] Arıza kodu okuma / silme     [  ] Yol testi     [  ] Eski parçalar ayrıldı     [  ] Temizlik, koruma örtüleri alındı", aralikli: false);
        b.Not("Bu kopya fiyat içermez. Teklif dışı ek iş ya da parça gerekiyorsa servis danışmanına bildirin; müşteri onayı olmadan işleme başlanmaz.");
        b.Imzalar("Usta", "Kalite kontrol");
    }

    /// <summary>Kapanış fişi: yapılan işler, parçalar, vade, garanti ve bakım.</summary>
    public static void ServisFisi(BelgeYazici b, Kayit ie, Uygulama app)
    {
        // Sections follow the order header, summary table, item groups by type, totals, notes,
        // then signatures.
        Taraflar(b, app, ie);
        b.TanimTablosu([
            ("İş emri / kabul", ie.Metin("is_emri_no") + " · " + Tr.TarihSaatBicim(ie["kabul_tarihi"])),
            ("Giriş / çıkış km", Tr.SayiBicim(ie["giris_km"], 0) + " / " + (ie["cikis_km"] == null ? "—" : Tr.SayiBicim(ie["cikis_km"], 0))),
            ("Teslim", ie.Bos("teslim_tarihi") ? "—" : Tr.TarihSaatBicim(ie["teslim_tarihi"])),
            ("Ödeme", ServiceHelpers.Etiket(ServiceHelpers.OdemeTuru, ie["odeme_turu"]))], 2);

        var kalemler = app.Kalemler("is_emri", ie.Id);
        foreach (var (tur, ad) in new[] { ("parca", "Takılan parçalar"), ("iscilik", "İşçilik"), ("dis_hizmet", "Dış hizmetler") })
        {
            // An item whose type is not one of the three known values is counted as "parca", so
            // every item appears in exactly one group and none is lost.
            var grup = kalemler.Where(k => (k.Metin("tur") is "parca" or "iscilik" or "dis_hizmet" ? k.Metin("tur") : "parca") == tur).ToList();
            if (grup.Count == 0) continue;
            b.Bolum(ad);
            // The counter is reset per group and captured by the lambda below, so numbering
            // restarts at 1 in each table and advances as TabloYaz enumerates the rows.
            int i = 0;
            BelgeServisi.TabloYaz(b, ["#", "Açıklama", "Miktar", "Birim fiyat", "İsk.", "KDV", "Tutar"], grup.Select(k => new[]
            {
                (++i).ToString(Inv), k.Metin("aciklama"), Miktar(k), Tr.ParaBicim(k["birim_fiyat"]),
                k.Ondalik("iskonto_orani") != 0 ? "%" + Tr.SayiKisa(k["iskonto_orani"]) : string.Empty,
                "%" + Tr.SayiKisa(k["kdv_orani"]), Tr.ParaBicim(k["tutar"]),
            }), [2, 3, 4, 5, 6]);
        }

        // The amount covered by a third party is the grand total minus the customer's share,
        // rounded to 2 decimals. For example, 1500.00 − 1200.00 gives 300.00.
        var karsilanan = ServiceHelpers.Yuvarla(ie.Ondalik("genel_toplam") - ie.Ondalik("musteri_payi"), 2);
        var toplamlar = new List<(string Ad, string Deger)>
        {
            ("Parça + dış hizmet", Tr.ParaBicim(ie["parca_toplam"])),
            ("İşçilik", Tr.ParaBicim(ie["iscilik_toplam"])),
            ("Ara toplam", Tr.ParaBicim(ie["ara_toplam"])),
            ("KDV", Tr.ParaBicim(ie["kdv_toplam"])),
            ("Genel toplam", Tr.ParaBicim(ie["genel_toplam"])),
        };
        // The line is added only when at least 0.01 is covered. It is labelled as warranty when
        // the payment type is "garanti" and as insurance for any other type, and is shown as a
        // deduction.
        if (karsilanan > 0.009m)
            toplamlar.Add((ie.Metin("odeme_turu") == "garanti" ? "Garanti kapsamı" : "Sigorta tarafından ödenecek", "− " + Tr.ParaBicim(karsilanan)));
        toplamlar.Add(("Ödenen", Tr.ParaBicim(ie["odenen"])));
        toplamlar.Add(("Kalan", Tr.ParaBicim(ie["kalan"])));
        b.Toplamlar(toplamlar);

        // The customer's share is also written out in words.
        b.Not("Müşteri payı: " + Tr.ParaBicim(ie["musteri_payi"]) + " (yalnız " + Tr.Yaziyla(ie.Ondalik("musteri_payi")) + ").");
        if (!ie.Bos("yapilan_islem_ozeti"))
            b.UzunMetin("Yapılan işlemler", ie.Metin("yapilan_islem_ozeti"));

        // The end date is added only when a delivery date exists: delivery date plus garantiAy
        // months. Zero or a negative value leaves out the note entirely.
        var garantiAy = ie.Tam("iscilik_garanti_ay");
        if (garantiAy > 0)
            b.Not("İşçilik garantisi: " + garantiAy.ToString(Inv) + " ay" + (ie.Bos("teslim_tarihi") ? string.Empty : " (" + Tr.TarihBicim(Tr.TarihEkle(ie["teslim_tarihi"], (int)garantiAy, "month")) + " tarihine kadar)") + ". Parçalarda üretici / ithalatçı garantisi geçerlidir.");

        // Next service is given by km, by date or both. Missing parts are dropped, and both
        // together are joined with " ya da ".
        var bakim = new[]
        {
            ie.Bos("sonraki_bakim_km") ? null : Tr.SayiBicim(ie["sonraki_bakim_km"], 0) + " km",
            ie.Bos("sonraki_bakim_tarihi") ? null : Tr.TarihBicim(ie["sonraki_bakim_tarihi"]),
        }.Where(x => x != null).ToList();
        if (bakim.Count > 0)
            b.Not("Sonraki bakım: " + string.Join(" ya da ", bakim) + " (hangisi önce gelirse).");

        // Only the first oil-change record of the work order is read, because of limit: 1.
        var yag = app.Listele("yag_degisim", new Kosul { ["is_emri_id"] = ie.Id }, limit: 1).FirstOrDefault();
        if (yag != null)
            b.Not("Motor yağı değişimi: " + Tr.SayiKisa(yag["yeni_yag_litre"]) + " lt yeni yağ konuldu, " + Tr.SayiKisa(yag["atik_yag_litre"]) + " lt atık yağ MoYDeN kaydına işlendi.");

        // Only locked quotes count as customer approvals. They are listed by ascending revision so
        // the original comes before any additional quotes.
        var onaylar = app.Listele("teklif", new Kosul { ["is_emri_id"] = ie.Id, ["kilitli"] = 1 }, "revizyon ASC")
            .Select(t => t.Metin("teklif_no") + " (rev. " + t.Tam("revizyon").ToString(Inv) + "): " + Tr.ParaBicim(t["onaylanan_tutar"]) + " — " + t.Metin("onaylayan_ad") + ", " + Tr.TarihSaatBicim(t["onay_zamani"]) + ", " + app.Goster("teklif", "onay_kanali", t["onay_kanali"])).ToList();
        if (onaylar.Count > 0)
            b.Not("Müşteri onay kayıtları: " + string.Join(" · ", onaylar));

        b.Not("Bu fiş bilgilendirme amaçlıdır; resmi fatura e-Fatura / e-Arşiv olarak ayrıca düzenlenir. Değişen parçalar talep edilmesi halinde müşteriye teslim edilir.");
        b.Imzalar("Teslim eden (servis)", "Aracı teslim alan");
    }

    /// <summary>Onarım öncesi, müşteriye gösterilen tespit ve fiyat teklifi.</summary>
    public static void TeklifFormu(BelgeYazici b, Kayit t, Uygulama app)
    {
        // The quote can exist without a reachable work order. In that case the header boxes and
        // the findings section are left out and the work-order number prints empty.
        var ie = app.Bul("is_emri", t.Tam("is_emri_id"));
        if (ie != null) Taraflar(b, app, ie);

        // An explicit expiry time wins. Otherwise the validity is shown as a duration in hours.
        var gecerlilik = t.Bos("son_gecerlilik") ? t.Tam("gecerlilik_saat").ToString(Inv) + " saat" : Tr.TarihSaatBicim(t["son_gecerlilik"]) + " tarihine kadar";
        b.TanimTablosu([
            ("Teklif no / revizyon", "**" + t.Metin("teklif_no") + "** · rev. " + t.Tam("revizyon").ToString(Inv) + (t.Tam("revizyon") > 1 ? " (ek teklif)" : string.Empty)),
            ("Teklif tarihi", Tr.TarihSaatBicim(t["tarih"])),
            ("İş emri", ie?.Metin("is_emri_no") ?? string.Empty),
            ("Geçerlilik", gecerlilik)], 2);

        if (ie != null)
        {
            // Unlike the technician copy, only findings flagged for the customer are shown here.
            var bulgular = app.Listele("ariza_bulgu", new Kosul { ["is_emri_id"] = ie.Id, ["musteriye_goster"] = 1 }, "id ASC");
            if (bulgular.Count > 0)
            {
                b.Bolum("Arıza tespiti");
                BelgeServisi.TabloYaz(b, ["Öncelik", "Bulgu", "Sistem", "Ölçüm"], bulgular.Select(x =>
                    new[]
                    {
                        OnemMetni(x["onem"]),
                        "**" + x.Metin("baslik") + "**" + (x.Bos("aciklama") ? string.Empty : "\n" + x.Metin("aciklama")),
                        ServiceHelpers.Etiket(ServiceHelpers.Sistem, x["sistem"]), x.Metin("olcum"),
                    }));
                b.Not("Acil: güvenlik için hemen yapılmalı · Yakında: yakın zamanda yapılmalı · İyi: kontrol edildi, iyi durumda");
                // Photos from all shown findings go into one mosaic. Distinct stops a photo linked
                // to several findings from appearing twice, and Fotolar's cap of 8 still applies.
                Fotolar(b, app, bulgular.SelectMany(x => ServiceHelpers.BulguResimleri(app, x)).Distinct().ToList());
            }
        }

        b.Bolum("Parça ve işçilik");
        int i = 0;
        // The VAT-inclusive column is computed here as tutar + kdv_tutar. Items with a recorded
        // decision show it, and undecided ones get tick boxes for the customer.
        BelgeServisi.TabloYaz(b, ["#", "Açıklama", "Öncelik", "Miktar", "Birim fiyat", "Tutar", "KDV dahil", "Karar"], app.Kalemler("teklif", t.Id).Select(k => new[]
        {
            (++i).ToString(Inv),
            k.Metin("aciklama") + "\n" + ServiceHelpers.Etiket(ServiceHelpers.KalemTur, k["tur"]),
            k.Metin("oncelik") == "zorunlu" ? "Zorunlu" : "Önerilen",
            Miktar(k), Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["tutar"]), Tr.ParaBicim(k.Ondalik("tutar") + k.Ondalik("kdv_tutar")),
            k.Metin("musteri_karari") switch { "onay" => "Onaylandı", "ret" => "Reddedildi", _ => "[  ] Onay  [  ] Ret" },
        }), [3, 4, 5, 6]);

        var toplamlar = new List<(string, string)>
        {
            ("Ara toplam", Tr.ParaBicim(t["ara_toplam"])),
            ("KDV", Tr.ParaBicim(t["kdv_toplam"])),
            ("Genel toplam", Tr.ParaBicim(t["genel_toplam"])),
        };
        // A locked quote counts as approved. It adds the approved amount and the approval record,
        // and leaves out the signature lines, because the approval is already on record.
        var kilitli = t.Tam("kilitli") == 1;
        if (kilitli)
            toplamlar.Add(("Onaylanan", Tr.ParaBicim(t["onaylanan_tutar"])));
        b.Toplamlar(toplamlar);

        if (kilitli)
            b.Kutu("Onay kaydı", "Onaylayan: **" + t.Metin("onaylayan_ad") + "** · " + Tr.TarihSaatBicim(t["onay_zamani"]) + " · Kanal: " + app.Goster("teklif", "onay_kanali", t["onay_kanali"]) + " · IP: " + t.Metin("onay_ip"));
        b.Not("Teklif belirtilen süre boyunca geçerlidir. Müşterinin onaylamadığı kalemler yapılmaz; onaylanan tutar müşteri onayı alınmadan aşılmaz, ek iş için ek teklif sunulur. Parça ve işçilik bedelleri ayrı gösterilmiştir.");
        if (!kilitli)
            b.Imzalar("Servis danışmanı", "Müşteri onayı (ad soyad, imza)");
    }

    /// <summary>Aracın teslim edilmiş servis geçmişi — el değiştirdiğinde alıcıya.</summary>
    public static void AracGecmisi(BelgeYazici b, Kayit a, Uygulama app)
    {
        // BakimHesapla supplies the projected next-service km and date that appear in the
        // maintenance box.
        var bakim = ServiceHelpers.BakimHesapla(app, a);
        var sonKm = a["son_km"] == null ? "—" : Tr.SayiBicim(a["son_km"], 0);
        // The last-service km is appended only when a last-service date exists.
        var sonBakim = a.Bos("son_bakim_tarihi") ? "—" : Tr.TarihBicim(a["son_bakim_tarihi"]) + (a["son_bakim_km"] == null ? string.Empty : " · " + Tr.SayiBicim(a["son_bakim_km"], 0) + " km");
        b.Kutular(
            new KutuIcerigi("Araç", Satirlar(
                "**" + a.Metin("plaka") + "** " + (a.Metin("marka") + " " + a.Metin("model") + " " + a.Metin("model_yili")).Trim(),
                string.Join(" · ", new[]
                {
                    a.Bos("sasi_no") ? null : "Şasi: " + a.Metin("sasi_no"),
                    a.Bos("motor_hacmi") ? null : a.Metin("motor_hacmi"),
                }.Where(x => x != null)))),
            new KutuIcerigi("Bakım durumu", Satirlar(
                "Son km: **" + sonKm + "** (" + Tr.TarihBicim(a["son_km_tarihi"]) + ")",
                "Son bakım: " + sonBakim,
                "Sonraki bakım: " + (string.Join(" / ", new[]
                {
                    bakim.SonrakiKm.HasValue ? Tr.SayiBicim(bakim.SonrakiKm, 0) + " km" : null,
                    bakim.SonrakiTarih is { } ts ? Tr.TarihBicim(ts) : null,
                }.Where(x => x != null)) is { Length: > 0 } s ? s : "—"))));

        var rows = new List<IReadOnlyList<string>>();
        // Only delivered work orders of this vehicle are included, oldest delivery first.
        foreach (var e in app.Listele("is_emri", new Kosul { ["arac_id"] = a.Id, ["durum"] = "teslim_edildi" }, "teslim_tarihi ASC"))
        {
            var islemler = new List<string>();
            var parcalar = new List<string>();
            foreach (var k in app.Kalemler("is_emri", e.Id))
            {
                // A part shows its quantity only when it differs from 1.
                if (k.Metin("tur") == "parca")
                    parcalar.Add(k.Metin("aciklama") + (k.Ondalik("miktar") != 1 ? " (" + Miktar(k) + ")" : string.Empty));
                else
                    islemler.Add(k.Metin("aciklama"));
            }
            // Works and parts go on separate lines, with a line break only when both are present.
            // When there are no items, the column falls back to the work order's free-text
            // summary.
            var detay = (islemler.Count > 0 ? "**İşlem:** " + string.Join(", ", islemler) : string.Empty)
                      + (islemler.Count > 0 && parcalar.Count > 0 ? "\n" : string.Empty)
                      + (parcalar.Count > 0 ? "**Parça:** " + string.Join(", ", parcalar) : string.Empty);
            rows.Add([Tr.TarihBicim(e["teslim_tarihi"]), Tr.SayiBicim(e["giris_km"], 0), e.Metin("is_emri_no"), detay.Length > 0 ? detay : e.Metin("yapilan_islem_ozeti")]);
        }
        if (rows.Count > 0)
            BelgeServisi.TabloYaz(b, ["Tarih", "Km", "İş emri", "Yapılan işlemler ve takılan parçalar"], rows, [1]);
        else
            b.Paragraf("Teslim edilmiş servis kaydı yok.", aralikli: false);
        // The note states the number of rows, which equals the number of delivered visits. The
        // firm name falls back to "servisimiz" when the setting yields null.
        b.Not("Bu rapor " + (app.Ayar("firma_adi", "servisimiz") ?? "servisimiz") + " kayıtlarına göre " + rows.Count.ToString(Inv) + " servis ziyaretini içerir. Araç satışında alıcıya bakım geçmişini göstermek için kullanılabilir.");
    }

    /// <summary>Müşteri makbuzu: tahsilat, bağlı iş emri ve cari bakiye.</summary>
    public static void Makbuz(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Customer and work order are optional on a cash record. Every later use is null-guarded,
        // so a receipt can still print with neither.
        var m = kayit.Bos("musteri_id") ? null : app.Bul("musteri", kayit.Tam("musteri_id"));
        var ie = kayit.Bos("is_emri_id") ? null : app.Bul("is_emri", kayit.Tam("is_emri_id"));
        var tutar = kayit.Ondalik("tutar");
        var yontem = app.Goster("kasa_hareket", "odeme_yontemi", kayit["odeme_yontemi"]);
        b.Kutu("Sayın " + (m?.Metin("ad_unvan") ?? string.Empty),
            Tr.TarihSaatBicim(kayit["tarih"]) + " tarihinde **" + Tr.ParaBicim(tutar) + "** (yalnız " + Tr.Yaziyla(tutar) + ") " + Tr.TrKucuk(yontem.Length > 0 ? yontem : "nakit") + " olarak tahsil edilmiştir.",
            kayit.Bos("aciklama") ? null : "Açıklama: " + kayit.Metin("aciklama"));
        var satirlar = new List<(string Ad, string Deger)> { ("Makbuz no", kayit.Metin("makbuz_no")) };
        if (ie != null)
        {
            satirlar.Add(("İş emri", ie.Metin("is_emri_no") + " · " + ie.Metin("plaka")));
            satirlar.Add(("İş emri kalan bakiye", Tr.ParaBicim(ie["kalan"])));
        }
        if (!kayit.Bos("hasar_dosyasi_id"))
            satirlar.Add(("Hasar dosyası", app.GorunumAdi("hasar_dosyasi", kayit.Tam("hasar_dosyasi_id"))));
        if (m != null)
            satirlar.Add((m.Metin("tur") == "sigorta_sirketi" ? "Kalan sigorta alacağı" : "Cari bakiye (tahsilat sonrası)", Tr.ParaBicim(m.Var("bakiye") ? m.Ondalik("bakiye") : ServiceHelpers.MusteriBakiye(app, m))));
        b.TanimTablosu([.. satirlar]);
        // The collector's name comes from the user who created the cash record.
        b.Imzalar(new Imza("Ödeyen", m?.Metin("ad_unvan")), new Imza("Tahsil eden", app.KullaniciAdi(kayit.TamVeyaNull("olusturan_id"))));
    }
}
