/*
 * Copies and lists a record's photos under the data folder, and builds the customer-facing
 * WhatsApp texts and records each sent message. Every message builder starts with MesajBasi's
 * greeting and appends body lines. Each then ends with MesajSonu, which adds the FirmaImza
 * signature and trims trailing whitespace. WaKaydet normalises the phone through WaUlusalNumara
 * and writes a notification record. Inside one app.Db.Islem call it also updates the work order or
 * the quote, depending on the message type, and then returns a wa.me link. FotolariKaydet gives
 * each copied photo a fresh write time, so Resimler, which sorts by write time, lists photos in
 * the order they were saved.
 */
using System.IO;
using System.Text;
using CY.Veri;

namespace PlakaDefter;

/// <summary>Kayıt fotoğrafları ile WhatsApp mesajları: kayıt, bağlantı ve müşteriye giden metinler.</summary>
public static partial class ServiceHelpers
{
    /// <summary>Galeride gösterilen resim uzantıları.</summary>
    static readonly string[] ResimUzantilari = { ".jpg", ".jpeg", ".png", ".webp", ".gif" };

    /// <summary>WhatsApp ile gönderilecek bir mesaj ve bağlı kayıtları.</summary>
    public sealed record WaVerisi(string Tur, string? Telefon, string Mesaj,
        long? MusteriId = null, long? AracId = null, long? IsEmriId = null, long? TeklifId = null);

    // ---- Fotoğraflar ----------------------------------------------------------------------------

    /// <summary>Var olan kaynak dosyaları (her biri bir kez) kaydın klasörüne kopyalar; göreli yolları döndürür.</summary>
    public static List<string> FotolariKaydet(Uygulama app, IEnumerable<string> dosyalar, string varlik, long id)
    {
        var yollar = new List<string>();
        // Duplicates are detected by full path ignoring case, so "a.jpg" and "./A.JPG" from the
        // same folder are copied once.
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string kaynak in dosyalar)
        {
            // The existence check runs before Add, so a missing file never marks its path as seen;
            // Add returns false for a repeat, which skips it.
            if (string.IsNullOrWhiteSpace(kaynak) || !File.Exists(kaynak) || !gorulen.Add(Path.GetFullPath(kaynak))) continue;
            // The target folder is varlik plus the invariant-formatted id, for example
            // "ariza_bulgu/42", matching the folder Resimler reads.
            string goreli = app.DosyaKaydet(kaynak, varlik + "/" + id.ToString(Inv));
            // Kopya kaynağın tarihini taşır; sıralama kayıt anına göre olsun diye damgalanır.
            if (app.DosyaYolu(goreli) is { } tam) File.SetLastWriteTimeUtc(tam, DateTime.UtcNow);
            yollar.Add(goreli);
        }
        // Holds only the files actually copied; the list is empty when every input was blank,
        // missing or repeated.
        return yollar;
    }

    /// <summary>Kaydın klasöründeki resimlerin göreli yolları, eskiden yeniye; yoksa boş liste.</summary>
    public static List<string> Resimler(Uygulama app, string varlik, long id)
    {
        // Invariant formatting keeps the folder name identical to the one FotolariKaydet used.
        string ad = id.ToString(Inv);
        var klasor = new DirectoryInfo(Path.Combine(app.VeriKlasoru, "dosyalar", varlik, ad));
        if (!klasor.Exists) return new List<string>();
        // Extensions are lower-cased before the check, so ".JPG" counts. Files with equal write
        // times are ordered by name, ordinal, giving a stable order.
        return klasor.GetFiles()
            .Where(f => ResimUzantilari.Contains(f.Extension.ToLowerInvariant()))
            .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal)
            .Select(f => "dosyalar/" + varlik + "/" + ad + "/" + f.Name)
            .ToList();
    }

    /// <summary>Bir arıza bulgusunun fotoğrafları.</summary>
    public static List<string> BulguResimleri(Uygulama app, Kayit bulgu) => Resimler(app, "ariza_bulgu", bulgu.Id);

    // ---- WhatsApp ---------------------------------------------------------------------------------

    /// <summary>Numara Türk cep telefonuysa (05…, 5…, 905…) 5 ile başlayan 10 haneyi, değilse null döndürür.</summary>
    static string? WaUlusalNumara(string? telefon)
    {
        // A null or blank number yields null, which WaTelefonGecerli reports as invalid.
        if (string.IsNullOrWhiteSpace(telefon)) return null;
        // Keeps only ASCII digits, so "+90 (532) 123 45 67" becomes "905321234567".
        string r = new string(telefon.Where(char.IsAsciiDigit).ToArray());
        // Strips the 90 prefix from 12-digit numbers ("905321234567" → "5321234567") and the
        // leading 0 from 11-digit ones.
        if (r.Length == 12 && r.StartsWith("90", StringComparison.Ordinal)) r = r[2..];
        else if (r.Length == 11 && r[0] == '0') r = r[1..];
        // Only 10 digits starting with 5 pass; a landline such as "02121234567" becomes
        // "2121234567" and returns null.
        return r.Length == 10 && r[0] == '5' ? r : null;
    }

    /// <summary>WhatsApp'a uygun (Türk cep) telefon mu.</summary>
    public static bool WaTelefonGecerli(string? telefon) => WaUlusalNumara(telefon) != null;

    /// <summary>Mesajı bildirim kaydına yazar, türüne göre iş emri / teklif durumunu işler ve wa.me bağlantısını döndürür.</summary>
    public static string WaKaydet(Uygulama app, WaVerisi veri)
    {
        // Both checks throw Hata before the transaction starts, so invalid input writes nothing.
        string ulusal = WaUlusalNumara(veri.Telefon) ?? throw new Hata("Geçerli bir cep telefonu yok.");
        if (string.IsNullOrWhiteSpace(veri.Mesaj)) throw new Hata("Mesaj boş.");
        app.Db.Islem(() =>
        {
            // One timestamp is shared by the notification record and the work order's ready time,
            // so the two match exactly.
            string simdi = Simdi();
            long kullanici = app.Kimlik.KullaniciId;
            // Saved through Kodla in code context with the silent option. The phone is stored in
            // domestic form, "0" plus the 10 digits. The sender is null when there is no logged-in
            // user id above zero.
            Kodla(() => app.Kaydet("bildirim_kayit", new Kayit
            {
                ["tarih"] = simdi, ["tur"] = veri.Tur, ["kanal"] = "whatsapp",
                ["musteri_id"] = veri.MusteriId, ["arac_id"] = veri.AracId, ["is_emri_id"] = veri.IsEmriId, ["teklif_id"] = veri.TeklifId,
                ["alici_telefon"] = "0" + ulusal, ["mesaj"] = veri.Mesaj, ["durum"] = "gonderildi",
                ["gonderen"] = kullanici > 0 ? kullanici : null,
            }, null, null, KaydetSecenek.SessizSecenek));

            // Only "arac_hazir" messages with a positive id of an existing work order stamp the
            // ready time; other cases are skipped silently.
            if (veri.Tur == "arac_hazir" && veri.IsEmriId is long ieId && ieId > 0 && app.Bul("is_emri", ieId) != null)
                Kodla(() => app.Kaydet("is_emri", new Kayit { ["hazir_bildirim_zamani"] = simdi }, ieId, null, KaydetSecenek.SessizSecenek));

            // A quote moves from "taslak" to "gonderildi" only when it is not locked (kilitli is
            // not 1); any other status is left unchanged.
            if (veri.Tur is "teklif_onay" or "ek_teklif" && veri.TeklifId is long tId && tId > 0
                && app.Bul("teklif", tId) is { } t && t.Metin("durum") == "taslak" && t.Tam("kilitli") != 1)
                Kodla(() => app.Kaydet("teklif", new Kayit { ["durum"] = "gonderildi" }, tId, null, KaydetSecenek.SessizSecenek));
        });
        // Built after the transaction has completed. The number gets country code 90, and the text
        // is percent-encoded, so spaces become %20.
        return "https://wa.me/90" + ulusal + "?text=" + Uri.EscapeDataString(veri.Mesaj);
    }

    /// <summary>Mesajların son satırı: firma adı ve (varsa) telefonu.</summary>
    public static string FirmaImza(Uygulama app)
    {
        var parcalar = new List<string>();
        // Falls back to "Servisimiz" when the setting is absent; a blank name or phone is left out
        // of the signature.
        string ad = (app.Ayar("firma_adi", "Servisimiz") ?? "").Trim();
        string tel = (app.Ayar("firma_telefon", "") ?? "").Trim();
        if (ad.Length > 0) parcalar.Add(ad);
        if (tel.Length > 0) parcalar.Add(Tr.TelefonBicim(tel));
        // With neither value present the signature is "", and MesajSonu's TrimEnd then removes the
        // trailing newline.
        return string.Join(" · ", parcalar);
    }

    /// <summary>Araç kabul bilgisi mesajı (kabul fişinin metin hali).</summary>
    public static string MesajKabul(Uygulama app, Kayit ie)
    {
        var sb = MesajBasi(IsEmriMuhatabi(app, ie));
        string cumle = AracOzne(ie.Metin("plaka"), "");
        // The date and km clauses are added only when their fields are filled, so the sentence
        // shortens gracefully.
        if (!ie.Bos("kabul_tarihi")) cumle += " " + Tr.TarihSaatBicim(ie["kabul_tarihi"]) + " tarihinde";
        if (!ie.Bos("giris_km")) cumle += " " + Tr.SayiBicim(ie["giris_km"], 0) + " km ile";
        sb.Append(cumle).Append(" servisimize kabul edildi.\n");
        // Satir drops empty fields, so the message lists only the details that were recorded.
        Satir(sb, "İş emri no", ie.Metin("is_emri_no"));
        Satir(sb, "Şikâyet / talep", ie.Metin("musteri_sikayeti"));
        Satir(sb, "Araç içi eşyalar", ie.Metin("arac_ici_esyalar"));
        Satir(sb, "Kabulde tespit edilen hasar", ie.Metin("kabul_hasar_notu"));
        if (!ie.Bos("tahmini_teslim")) Satir(sb, "Tahmini teslim", Tr.TarihSaatBicim(ie["tahmini_teslim"]));
        sb.Append("Arıza tespitinden sonra fiyat teklifimizi ileteceğiz; onayınız olmadan işlem yapılmaz.\n");
        return MesajSonu(app, sb);
    }

    /// <summary>"Aracınız hazır" mesajı; kalan ödeme varsa tutarıyla.</summary>
    public static string MesajHazir(Uygulama app, Kayit ie)
    {
        var sb = MesajBasi(IsEmriMuhatabi(app, ie));
        sb.Append(AracOzne(ie.Metin("plaka"), "ın")).Append(" işlemleri tamamlandı; teslim almaya hazırdır.\n");
        decimal kalan = ie.Ondalik("kalan");
        // The 0.009 threshold treats sub-kuruş remainders as fully paid, so no payment line
        // appears.
        if (kalan > 0.009m)
        {
            sb.Append("Ödenecek tutar: ").Append(Tr.ParaBicim(kalan, "₺"));
            // The insurance/warranty note appears only when the customer's share is more than
            // 0.009 below the grand total.
            if (ie.Ondalik("musteri_payi") < ie.Ondalik("genel_toplam") - 0.009m) sb.Append(" (sigorta/garanti payı düşülmüştür)");
            sb.Append('\n');
        }
        return MesajSonu(app, sb);
    }

    /// <summary>Teklifi numaralı kalemler hâlinde, WhatsApp ile kalem kalem onay istenecek biçimde yazar.</summary>
    public static string MesajTeklif(Uygulama app, Kayit teklif)
    {
        // When the quote has no linked work order, the greeting is generic and the plate is empty,
        // giving "Aracınız için".
        Kayit? ie = Bagli(app, "is_emri", teklif.Tam("is_emri_id"));
        var sb = MesajBasi(ie == null ? "" : IsEmriMuhatabi(app, ie));
        // Revision is at least 1; anything above 1 is worded as an additional quote.
        long rev = Math.Max(1, teklif.Tam("revizyon"));
        string no = teklif.Bos("teklif_no") ? "" : teklif.Metin("teklif_no") + " numaralı ";
        sb.Append(AracOzne(ie?.Metin("plaka") ?? "", " için")).Append(' ').Append(no)
          .Append(rev > 1 ? "ek teklifimiz" : "teklifimiz").Append(" (rev. ").Append(rev.ToString(Inv)).Append("):\n");
        // Items are numbered from 1 in Kalemler order; customers reply using these numbers.
        int n = 0;
        foreach (Kayit k in app.Kalemler("teklif", teklif.Id))
            sb.Append((++n).ToString(Inv)).Append(". ").Append(k.Metin("aciklama")).Append(" — ")
              .Append(Tr.ParaBicim(BrutTutar(k), "₺"))
              .Append(k.Metin("oncelik") == "onerilen" ? " (Önerilen)" : " (Zorunlu)").Append('\n');
        sb.Append("Toplam: ").Append(Tr.ParaBicim(teklif.Ondalik("genel_toplam"), "₺")).Append(" (KDV dahil)\n");
        // Without an explicit deadline, validity is stated as gecerlilik_saat hours.
        sb.Append("Teklif ").Append(teklif.Bos("son_gecerlilik")
            ? teklif.Tam("gecerlilik_saat").ToString(Inv) + " saat"
            : Tr.TarihSaatBicim(teklif["son_gecerlilik"]) + " tarihine kadar").Append(" geçerlidir.\n");
        sb.Append("Onayladığınız kalemlerin numaralarını yazarak yanıt verebilirsiniz (ör. \"1, 2 onay; 3 ret\"). Onaylanmayan kalemler yapılmaz.\n");
        return MesajSonu(app, sb);
    }

    /// <summary>Randevu hatırlatma / teyit mesajı.</summary>
    public static string MesajRandevu(Uygulama app, Kayit randevu)
    {
        // A missing customer record gives the plain "Merhaba," greeting.
        var sb = MesajBasi(Bagli(app, "musteri", randevu.Tam("musteri_id"))?.Metin("ad_unvan") ?? "");
        string plaka = randevu.Metin("plaka");
        // The service label comes from app.Goster and carries its own trailing space so the
        // sentence joins cleanly.
        string hizmet = randevu.Bos("hizmet_turu") ? "" : app.Goster("randevu", "hizmet_turu", randevu["hizmet_turu"]) + " ";
        sb.Append(randevu.Bos("tarih_saat") ? "" : Tr.TarihSaatBicim(randevu["tarih_saat"]) + " tarihli ")
          .Append(hizmet).Append("randevunuzu hatırlatırız").Append(plaka.Length > 0 ? " (" + plaka + ")" : "").Append(".\n")
          .Append("Teyit için \"EVET\" yazmanız yeterli; değişiklik için bize ulaşabilirsiniz.\n");
        return MesajSonu(app, sb);
    }

    /// <summary>Bakım ve memnuniyet hatırlatma mesajları; ek değerler kayıttakinin önüne geçer.</summary>
    public static string MesajHatirlatma(Uygulama app, string tur, Kayit? arac, Kayit? musteri, IReadOnlyDictionary<string, object>? ek)
    {
        // A non-blank value in ek wins over the vehicle field. The key "km" is formatted as a
        // number with no decimals; any other key is formatted as a date.
        string Deger(string anahtar, string alan)
        {
            if (ek != null && ek.TryGetValue(anahtar, out object? v) && !string.IsNullOrWhiteSpace(Cevir.Metin(v))) return Cevir.Metin(v);
            if (arac == null || arac.Bos(alan)) return "";
            return anahtar == "km" ? Tr.SayiBicim(arac[alan], 0) : Tr.TarihBicim(arac[alan]);
        }
        string plaka = arac?.Metin("plaka") ?? "";
        var sb = MesajBasi(musteri?.Metin("ad_unvan") ?? "");
        switch (tur)
        {
            case "bakim":
            {
                string tarih = Deger("tarih", "sonraki_bakim_tarihi"), km = Deger("km", "sonraki_bakim_km");
                // Empty parts are dropped: a blank date with ek km "15000" gives "~15000 km", and
                // if both are empty the parenthesis is omitted.
                string ayrinti = string.Join(" / ", new[] { tarih, km.Length > 0 ? "~" + km + " km" : "" }.Where(x => x.Length > 0));
                sb.Append(AracOzne(plaka, "ın")).Append(" periyodik bakım zamanı yaklaşıyor").Append(ayrinti.Length > 0 ? " (" + ayrinti + ")" : "")
                  .Append(". Randevu için bu mesajı yanıtlayabilir ya da bizi arayabilirsiniz.");
                break;
            }
            case "memnuniyet":
                sb.Append(AracOzne(plaka, "ın")).Append(" servis işlemleri hakkında görüşünüz bizim için değerli. Memnuniyetinizi 1–5 arası puanla bize iletir misiniz?");
                break;
            // Unknown types fall back to a generic reminder rather than throwing.
            default:
                sb.Append(AracOzne(plaka, "la")).Append(" ilgili bir hatırlatmamız var; bilgi için bize ulaşabilirsiniz.");
                break;
        }
        // These bodies end without a newline, so one is added to keep the signature on its own
        // line.
        sb.Append('\n');
        return MesajSonu(app, sb);
    }

    /// <summary>İş emri mesajlarında hitap: aracı teslim eden, yoksa müşteri.</summary>
    static string IsEmriMuhatabi(Uygulama app, Kayit ie)
    {
        // The person who dropped off the vehicle is addressed before the registered customer.
        if (!ie.Bos("teslim_eden_ad")) return ie.Metin("teslim_eden_ad");
        return Bagli(app, "musteri", ie.Tam("musteri_id"))?.Metin("ad_unvan") ?? "";
    }

    /// <summary>"Merhaba {ad}," satırıyla başlayan mesaj.</summary>
    static StringBuilder MesajBasi(string ad) =>
        new StringBuilder(ad.Trim().Length > 0 ? "Merhaba " + ad.Trim() + ",\n" : "Merhaba,\n");

    /// <summary>Mesajı firma imzasıyla bitirir.</summary>
    static string MesajSonu(Uygulama app, StringBuilder sb) => sb.Append(FirmaImza(app)).ToString().TrimEnd();

    /// <summary>"{plaka} plakalı aracınız{ek}"; plaka yoksa "Aracınız{ek}".</summary>
    static string AracOzne(string plaka, string ek) => plaka.Length > 0 ? plaka + " plakalı aracınız" + ek : "Aracınız" + ek;

    /// <summary>Değeri olan "Etiket: değer" satırı ekler.</summary>
    static void Satir(StringBuilder sb, string etiket, string deger)
    {
        // Blank or whitespace values add no line; non-blank values are trimmed before they are
        // appended.
        if (!string.IsNullOrWhiteSpace(deger)) sb.Append(etiket).Append(": ").Append(deger.Trim()).Append('\n');
    }
}
