// CY platformunun yerine geçen küçük çalışan kopya: kabukla açma, dosya seçme, soru sorma ve tabloyu CSV'ye aktarma.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using Microsoft.Win32;

namespace CY.Arayuz;

/// <summary>İşletim sistemiyle etkileşim: bağlantı/dosya açma, dosya seçici, evet/hayır sorusu.</summary>
public static class Ileti
{
    /// <summary>Bağlantıyı varsayılan tarayıcıda (ya da ilgili uygulamada) açar.</summary>
    public static void Baglanti(string url) => KabuklaAc(url);

    /// <summary>Dosyayı ya da adresi sistemin varsayılan programıyla açar.</summary>
    public static void KabuklaAc(string yol) => Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });

    /// <summary>Tek dosya seçtirir; vazgeçilirse null.</summary>
    public static string? DosyaSec(string filtre)
    {
        var d = new OpenFileDialog { Filter = filtre, CheckFileExists = true };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    /// <summary>Birden çok dosya seçtirir; vazgeçilirse boş liste.</summary>
    public static IReadOnlyList<string> DosyalarSec(string filtre, string? baslik)
    {
        var d = new OpenFileDialog { Filter = filtre, Multiselect = true, CheckFileExists = true };
        if (!string.IsNullOrEmpty(baslik)) d.Title = baslik;
        return d.ShowDialog() == true ? d.FileNames : Array.Empty<string>();
    }

    /// <summary>Evet/hayır sorusu: düğmeleri <paramref name="evet"/> ve <paramref name="hayir"/> yazılı küçük pencere; evet seçilirse true.</summary>
    public static bool Sor(string soru, string baslik, string evet, string hayir)
    {
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        var pencere = new Window
        {
            Title = baslik, Owner = sahip, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
            MaxWidth = 520, WindowStartupLocation = sahip == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        pencere.SetResourceReference(Control.BackgroundProperty, "CardBrush");
        var evetDugme = Ui.Buton(evet, "ana", null, () => pencere.DialogResult = true);
        evetDugme.IsDefault = true;
        var hayirDugme = Ui.Buton(hayir, "ikincil", null);
        hayirDugme.IsCancel = true;
        hayirDugme.Margin = new Thickness(8, 0, 0, 0);
        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { evetDugme, hayirDugme } };
        pencere.Content = new Border { Padding = new Thickness(20), Child = Ui.Dikey(18, Ui.Yazi(soru, false, 13, false, true), dugmeler) };
        return pencere.ShowDialog() == true;
    }
}

/// <summary>Tabloyu Excel'in açtığı CSV dosyasına yazar.</summary>
public static class DisaAktar
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>&lt;veri klasörü&gt;/disa-aktarim/&lt;dosyaAdi&gt;.csv dosyasına (UTF-8 BOM, noktalı virgül) başlık satırı,
    /// sütun adları ve satırları yazar, dosyayı açar.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> sutunlar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var klasor = Path.Combine(app.VeriKlasoru, "disa-aktarim");
        var ad = string.Concat(dosyaAdi.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        var yol = Path.Combine(klasor, ad + ".csv");
        var sb = new StringBuilder();
        sb.Append(Hucre(baslik)).Append("\r\n");
        sb.Append(string.Join(";", sutunlar.Select(s => Hucre(s)))).Append("\r\n");
        foreach (var satir in satirlar)
            sb.Append(string.Join(";", satir.Select(Hucre))).Append("\r\n");
        try
        {
            Directory.CreateDirectory(klasor);
            File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            app.Bildir("hata", "Dosya yazılamadı (Excel'de açıksa kapatıp yeniden deneyin): " + e.Message);
            return;
        }
        app.Bildir("basari", "Dışa aktarıldı: " + yol);
        Ileti.KabuklaAc(yol);
    }

    /// <summary>Hücre metni: sayılar Türkçe biçimde; ayırıcı, tırnak ya da satır sonu içeren metin tırnaklanır.</summary>
    static string Hucre(object? deger)
    {
        string m = deger switch
        {
            null => "",
            string s => s,
            decimal or double or float => ((IFormattable)deger).ToString(null, TrKultur),
            IFormattable f => f.ToString(null, Inv),
            _ => deger.ToString() ?? "",
        };
        return m.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + m.Replace("\"", "\"\"") + "\"" : m;
    }
}
