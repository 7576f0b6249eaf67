// CY platformunun yerine geçen küçük çalışan kopya: yazdırılacak belgelerin HTML yazıcısı.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CY.Belge;

/// <summary>Kutu başlığı ve satırları (<see cref="BelgeYazici.Kutular"/>).</summary>
public sealed record KutuIcerigi(string Baslik, IReadOnlyList<string> Satirlar);

/// <summary>İmza yeri: başlık ve (varsa) imzalayanın adı.</summary>
public sealed record Imza(string Baslik, string? Ad)
{
    /// <summary>Yalnız başlıklı imza yeri.</summary>
    public static implicit operator Imza(string baslik) => new(baslik, null);
}

/// <summary>Belge gövdesini sade HTML olarak yazar; metinlerde **kalın** ve \n satır sonu geçerlidir.</summary>
public partial class BelgeYazici
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly StringBuilder html = new();

    [GeneratedRegex(@"\*\*(.+?)\*\*", RegexOptions.Singleline)]
    private static partial Regex Kalin();

    /// <summary>Yazılan gövde.</summary>
    internal string Html => html.ToString();

    /// <summary>Gövdeye hazır HTML ekler.</summary>
    internal void Ham(string parca) => html.Append(parca).Append('\n');

    /// <summary>HTML özel karakterlerini kaçışlar.</summary>
    internal static string Kacis(string? metin)
        => (metin ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>Metni kaçışlı HTML'e çevirir: **kalın** → &lt;b&gt;, \n → &lt;br&gt;.</summary>
    internal static string Bicim(string? metin)
    {
        var s = Kalin().Replace(Kacis(metin), "<b>$1</b>");
        return s.Replace("\r\n", "<br>").Replace("\n", "<br>");
    }

    /// <summary>Bölüm başlığı.</summary>
    public void Bolum(string baslik) => Ham("<h2>" + Bicim(baslik) + "</h2>");

    /// <summary>Paragraf; aralikli=false ise üst/alt boşluksuz.</summary>
    public void Paragraf(string metin, bool aralikli = true) => Ham((aralikli ? "<p>" : "<p class=\"siki\">") + Bicim(metin) + "</p>");

    /// <summary>Küçük, gri not.</summary>
    public void Not(string metin) => Ham("<p class=\"not\">" + Bicim(metin) + "</p>");

    /// <summary>Başlıklı uzun metin.</summary>
    public void UzunMetin(string baslik, string metin)
        => Ham("<div class=\"uzun\"><div class=\"kb\">" + Bicim(baslik) + "</div><div>" + Bicim(metin) + "</div></div>");

    /// <summary>Başlıklı kutu; isteğe bağlı ek satırla.</summary>
    public void Kutu(string baslik, string metin, string? ek = null)
        => Ham("<div class=\"kutu\"><div class=\"kb\">" + Bicim(baslik) + "</div><div>" + Bicim(metin) + "</div>"
            + (string.IsNullOrEmpty(ek) ? string.Empty : "<div class=\"ek\">" + Bicim(ek) + "</div>") + "</div>");

    /// <summary>Yan yana kutular.</summary>
    public void Kutular(params KutuIcerigi[] kutular)
    {
        var sb = new StringBuilder("<table class=\"kutular\"><tr>");
        foreach (var k in kutular)
        {
            sb.Append("<td><div class=\"kutu\"><div class=\"kb\">").Append(Bicim(k.Baslik)).Append("</div>");
            foreach (var s in k.Satirlar) sb.Append("<div>").Append(Bicim(s)).Append("</div>");
            sb.Append("</div></td>");
        }
        Ham(sb.Append("</tr></table>").ToString());
    }

    /// <summary>Ad/değer tablosu; <paramref name="sutun"/> çift yan yana.</summary>
    public void TanimTablosu(IReadOnlyList<(string Ad, string Deger)> satirlar, int sutun = 1)
    {
        sutun = Math.Max(1, sutun);
        var sb = new StringBuilder("<table class=\"tanim\">");
        for (var i = 0; i < satirlar.Count; i += sutun)
        {
            sb.Append("<tr>");
            for (var j = i; j < i + sutun; j++)
                sb.Append(j < satirlar.Count ? "<th>" + Bicim(satirlar[j].Ad) + "</th><td>" + Bicim(satirlar[j].Deger) + "</td>" : "<th></th><td></td>");
            sb.Append("</tr>");
        }
        Ham(sb.Append("</table>").ToString());
    }

    /// <summary>İki sütun; her sütun kendi yazıcısıyla yazılır.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        BelgeYazici s = new(), g = new();
        sol(s);
        sag(g);
        Ham("<table class=\"iki\"><tr><td>" + s.Html + "</td><td>" + g.Html + "</td></tr></table>");
    }

    /// <summary>Sağa yaslı toplamlar.</summary>
    public void Toplamlar(IReadOnlyList<(string Ad, string Deger)> satirlar)
        => Ham("<table class=\"toplam\">" + string.Concat(satirlar.Select(x => "<tr><th>" + Bicim(x.Ad) + "</th><td>" + Bicim(x.Deger) + "</td></tr>")) + "</table>");

    /// <summary>Yan yana imza yerleri.</summary>
    public void Imzalar(params Imza[] imzalar)
        => Ham("<table class=\"imza\"><tr>" + string.Concat(imzalar.Select(x => "<td><div class=\"kb\">" + Bicim(x.Baslik)
            + "</div><div class=\"cizgi\"></div><div>" + Bicim(x.Ad) + "</div></td>")) + "</tr></table>");

    /// <summary>PNG resmi veri adresi olarak gömer; boyutlar nokta (pt).</summary>
    public void Gorsel(byte[] png, float yukseklik, float genislik)
        => Ham("<div class=\"gorsel\"><img alt=\"\" src=\"data:image/png;base64," + Convert.ToBase64String(png) + "\" style=\"width:"
            + genislik.ToString("0.##", Inv) + "pt;height:" + yukseklik.ToString("0.##", Inv) + "pt\"></div>");
}
