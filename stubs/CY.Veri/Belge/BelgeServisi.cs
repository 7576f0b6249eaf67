// CY platformunun yerine geçen küçük çalışan kopya: belgelerin oluşturulması ve dosyaya yazılması.
using System.Globalization;
using System.Text;
using CY.Veri;

namespace CY.Belge;

/// <summary>Kayıt belgelerini HTML olarak üretir ve veri klasörüne yazar.</summary>
public static class BelgeServisi
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    const string Stil = """
        @page{size:A4;margin:12mm}
        body{font-family:"Segoe UI",Arial,sans-serif;font-size:10pt;color:#111;margin:12mm auto;max-width:190mm}
        @media print{body{margin:0;max-width:none}}
        .ust{width:100%;border-bottom:2px solid #111;margin-bottom:10pt}
        .ust td{vertical-align:bottom;padding:0 0 6pt 0}
        .firma{font-size:15pt;font-weight:bold}.bilgi{font-size:8.5pt;color:#444}
        .belge{text-align:right}.belge .ad{font-size:14pt;font-weight:bold}
        h2{font-size:11.5pt;margin:12pt 0 4pt;border-bottom:1px solid #ccc}
        p{margin:6pt 0}p.siki{margin:0}p.not{font-size:8.5pt;color:#555;margin:5pt 0}
        table{border-collapse:collapse}
        .kutular,.iki,.imza{width:100%;table-layout:fixed}.kutular td,.iki td{vertical-align:top;padding:0 4pt 0 0}
        .kutu,.uzun{border:1px solid #bbb;border-radius:4pt;padding:5pt 7pt;margin:4pt 0}
        .kb{font-weight:bold;font-size:9pt;color:#333;margin-bottom:2pt}.ek{margin-top:3pt;color:#444}
        .tanim{width:100%;margin:4pt 0}.tanim th{text-align:left;font-weight:normal;color:#555;padding:2pt 6pt 2pt 0;white-space:nowrap}
        .tanim td{padding:2pt 10pt 2pt 0}
        .tablo{width:100%;margin:4pt 0}.tablo th{background:#eee;text-align:left;font-size:9pt}
        .tablo th,.tablo td{border:1px solid #ccc;padding:3pt 4pt;vertical-align:top}.tablo .r{text-align:right;white-space:nowrap}
        .toplam{margin:6pt 0 6pt auto}.toplam th{text-align:left;font-weight:normal;padding:2pt 14pt 2pt 0}
        .toplam td{text-align:right;padding:2pt 0;white-space:nowrap}
        .imza{margin-top:24pt}.imza td{padding:0 12pt;text-align:center;vertical-align:top}.cizgi{border-bottom:1px solid #111;height:36pt;margin-bottom:3pt}
        .gorsel{margin:4pt 0}.alt{margin-top:14pt;border-top:1px solid #ccc;padding-top:4pt;font-size:8pt;color:#555}
        """;

    /// <summary>Başlıklı tablo; <paramref name="sagaYasli"/> sütunları sağa yaslanır.</summary>
    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IReadOnlyList<int>? sagaYasli = null)
    {
        string Hucre(string etiket, int i, string metin) => "<" + etiket + (sagaYasli?.Contains(i) == true ? " class=\"r\">" : ">") + BelgeYazici.Bicim(metin) + "</" + etiket + ">";
        var sb = new StringBuilder("<table class=\"tablo\"><thead><tr>");
        for (var i = 0; i < basliklar.Count; i++) sb.Append(Hucre("th", i, basliklar[i]));
        sb.Append("</tr></thead><tbody>");
        foreach (var satir in satirlar)
        {
            sb.Append("<tr>");
            for (var i = 0; i < satir.Count; i++) sb.Append(Hucre("td", i, satir[i]));
            sb.Append("</tr>");
        }
        b.Ham(sb.Append("</tbody></table>").ToString());
    }

    /// <summary>Belgenin HTML metni; kayıt yoksa, koşul izin vermiyorsa ya da yazıcı kayıtlı değilse null.</summary>
    public static string? Olustur(Uygulama app, string belge, string varlik, long id)
    {
        if (app.Bul(varlik, id) is not { } kayit) return null;
        if (!app.Davranis.BelgeYazicilari.TryGetValue(belge, out var yazici) || !app.Davranis.BelgeIzinli(belge, kayit, app)) return null;
        var b = new BelgeYazici();
        yazici(b, kayit, app);

        string Ayar(string anahtar) => app.Ayar(anahtar, string.Empty) ?? string.Empty;
        string E(string metin) => BelgeYazici.Kacis(metin);
        var baslik = app.Tanim.Varliklar.TryGetValue(varlik, out var vt) ? vt.Belgeler.FirstOrDefault(x => x.Kod == belge)?.Baslik : null;
        baslik = string.IsNullOrEmpty(baslik) ? belge : baslik;
        var firma = Ayar("firma_adi");
        var vergi = string.Join(" ", new[] { Ayar("firma_vergi_dairesi") is { Length: > 0 } vd ? vd + " V.D." : null, Ayar("firma_vergi_no") is { Length: > 0 } vn ? "VKN " + vn : null }.Where(x => x != null));
        var bilgi = new[]
        {
            Ayar("firma_adres"),
            string.Join(" · ", new[] { Ayar("firma_telefon") is { Length: > 0 } t ? "Tel: " + Tr.TelefonBicim(t) : null, Ayar("firma_eposta") is { Length: > 0 } e ? e : null, vergi.Length > 0 ? vergi : null }.Where(x => x != null)),
        }.Where(x => x.Length > 0);
        var altNot = Ayar("belge_alt_notu");

        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\"><title>")
          .Append(E(baslik + (firma.Length > 0 ? " — " + firma : string.Empty))).Append("</title><style>\n").Append(Stil).Append("</style></head><body>\n")
          .Append("<table class=\"ust\"><tr><td><div class=\"firma\">").Append(E(firma)).Append("</div>")
          .Append(string.Concat(bilgi.Select(x => "<div class=\"bilgi\">" + E(x) + "</div>")))
          .Append("</td><td class=\"belge\"><div class=\"ad\">").Append(E(baslik)).Append("</div><div>").Append(E(app.GorunumAdi(varlik, id)))
          .Append("</div></td></tr></table>\n")
          .Append(b.Html);
        if (altNot.Length > 0) sb.Append("<div class=\"alt\">").Append(BelgeYazici.Bicim(altNot)).Append("</div>\n");
        return sb.Append("</body></html>\n").ToString();
    }

    /// <summary>Belgeyi &lt;VeriKlasoru&gt;/belgeler/&lt;belge&gt;-&lt;id&gt;.html olarak yazar; yolu ya da null döner.</summary>
    public static string? Yaz(Uygulama app, string belge, string varlik, long id)
    {
        if (Olustur(app, belge, varlik, id) is not { } html) return null;
        var klasor = Path.Combine(app.VeriKlasoru, "belgeler");
        Directory.CreateDirectory(klasor);
        var yol = Path.Combine(klasor, belge + "-" + id.ToString(Inv) + ".html");
        File.WriteAllText(yol, html, new UTF8Encoding(false));
        return yol;
    }
}
