// CY platformunun yerine geçen küçük çalışan kopya: sorgu koşulu ve SQL karşılığı.
namespace CY.Veri;

/// <summary>
/// Sorgu koşulu: anahtar "alan" ya da "alan OP" (OP: =, !=, &lt;, &lt;=, &gt;, &gt;=, not in, ara);
/// dizi → IN, null → IS NULL (!= ile IS NOT NULL), ":bugun" → bugünün tarihi; != ve not in boş değerleri de sayar.
/// </summary>
public class Kosul : Dictionary<string, object?>
{
    /// <summary>Boş koşul (her kayıt).</summary>
    public Kosul() : base(StringComparer.Ordinal) { }

    /// <summary>İki koşulu birleştirir; aynı anahtarda sağdaki geçerlidir.</summary>
    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = new Kosul();
        foreach (var (ad, d) in a) k[ad] = d;
        foreach (var (ad, d) in b) k[ad] = d;
        return k;
    }

    /// <summary>WHERE gövdesi ("1" boşken); değerler `?` sırasıyla parametrelere eklenir.</summary>
    internal string Sql(List<object?> parametreler)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, ham) in this)
        {
            string k = anahtar.Trim();
            int bosluk = k.IndexOf(' ');
            string alan = bosluk < 0 ? k : k[..bosluk];
            string op = bosluk < 0 ? "=" : k[(bosluk + 1)..].Trim().ToLowerInvariant();
            string kol = "`" + alan.Replace("`", "") + "`";
            object? deger = ham is string s && s == ":bugun" ? Tr.Bugun() : ham;
            var liste = Donustur.Liste(deger);

            if (op == "ara")
            {
                var aranan = (liste?.Select(Cevir.Metin) ?? Cevir.Metin(deger).Split(','))
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                if (aranan.Count == 0) continue;
                parcalar.Add("(" + string.Join(" OR ", aranan.Select(_ => kol + " LIKE ?")) + ")");
                parametreler.AddRange(aranan.Select(x => "%" + x + "%"));
            }
            else if (liste is not null)
            {
                bool degil = op is "!=" or "not in";
                if (!degil && op != "=") throw new Hata("Geçersiz koşul: " + anahtar);
                if (liste.Count == 0) { parcalar.Add(degil ? "1" : "0"); continue; }
                string yerler = string.Join(", ", liste.Select(_ => "?"));
                parcalar.Add(degil ? "(" + kol + " IS NULL OR " + kol + " NOT IN (" + yerler + "))" : kol + " IN (" + yerler + ")");
                parametreler.AddRange(liste);
            }
            else if (deger is null)
            {
                parcalar.Add(kol + (op is "!=" or "not in" ? " IS NOT NULL" : " IS NULL"));
            }
            else
            {
                string sqlOp = op switch
                {
                    "=" => "=",
                    "!=" or "not in" => "IS NOT",
                    "<" or "<=" or ">" or ">=" => op,
                    _ => throw new Hata("Geçersiz koşul: " + anahtar),
                };
                parcalar.Add(kol + " " + sqlOp + " ?");
                parametreler.Add(deger);
            }
        }
        return parcalar.Count == 0 ? "1" : string.Join(" AND ", parcalar);
    }
}
