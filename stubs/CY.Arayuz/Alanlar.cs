// CY platformunun yerine geçen küçük çalışan kopya: form girdileri (seçim, metin, onay, tarih, para, tanımlı alan).
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Etiketli açılır liste; boş seçenek (varsa) seçiliyken değer null.</summary>
public class SecimAlani : ContentControl
{
    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket, bool zorunlu)
    {
        Focusable = false;
        Kutu = new ComboBox { MinWidth = 120 };
        if (bosEtiket != null) Kutu.Items.Add(Oge(new SecimOgesi("", bosEtiket)));
        foreach (var s in secenekler) Kutu.Items.Add(Oge(s));
        Sec(Kutu, secili);
        Content = Ui.Etiketli(etiket, zorunlu, Kutu);
    }

    /// <summary>İçteki açılır liste.</summary>
    public ComboBox Kutu { get; }

    /// <summary>Seçili değer; boş seçenek ya da seçim yoksa null.</summary>
    public string? SeciliDeger => Deger(Kutu);

    /// <summary>Liste öğesi: renk verilmişse solunda renkli nokta; açıklama ipucu olur.</summary>
    internal static ComboBoxItem Oge(SecimOgesi s)
    {
        object icerik = s.Etiket;
        if (s.Renk != null)
        {
            var nokta = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center };
            nokta.SetResourceReference(Shape.FillProperty, RenkPaleti.Anahtar(s.Renk));
            icerik = new StackPanel { Orientation = Orientation.Horizontal, Children = { nokta, new TextBlock { Text = s.Etiket } } };
        }
        var oge = new ComboBoxItem { Content = icerik, Tag = s.Deger, ToolTip = s.Aciklama };
        TextSearch.SetText(oge, s.Etiket);
        return oge;
    }

    /// <summary>Seçili öğenin değeri ("" ise null).</summary>
    internal static string? Deger(ComboBox kutu)
        => (kutu.SelectedItem as ComboBoxItem)?.Tag is string d && d.Length > 0 ? d : null;

    /// <summary>Değeri eşleşen öğeyi seçer; null boş seçeneği seçer, eşleşme yoksa seçim kalkar.</summary>
    internal static void Sec(ComboBox kutu, string? deger)
        => kutu.SelectedItem = kutu.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == (deger ?? ""));
}

/// <summary>Yazarak aranabilen açılır liste (yazılan metnin başıyla eşleşen öğe seçilir).</summary>
public class AramaliSecimAlani : ContentControl
{
    readonly ComboBox kutu;

    internal AramaliSecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket)
    {
        Focusable = false;
        kutu = new ComboBox { IsEditable = true, IsTextSearchEnabled = true, StaysOpenOnEdit = true, MinWidth = 160 };
        if (bosEtiket != null) kutu.Items.Add(SecimAlani.Oge(new SecimOgesi("", bosEtiket)));
        foreach (var s in secenekler) kutu.Items.Add(SecimAlani.Oge(s));
        SecimAlani.Sec(kutu, secili);
        Content = Ui.Etiketli(etiket, false, kutu);
    }

    /// <summary>Seçili değer; yazılan metin bir öğeyle eşleşmiyorsa null.</summary>
    public string? SeciliDeger => SecimAlani.Deger(kutu);
}

/// <summary>Etiketli metin kutusu; boşken soluk ipucu gösterir.</summary>
public class MetinAlani : ContentControl
{
    internal MetinAlani(string? etiket, string? deger, string? ipucu, bool zorunlu, bool cokSatir)
    {
        Focusable = false;
        Kutu = new TextBox { Text = deger ?? "", Padding = new Thickness(4, 3, 4, 3) };
        if (cokSatir)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 72;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        UIElement govde = Kutu;
        if (!string.IsNullOrEmpty(ipucu))
        {
            var yer = Ui.Yazi(ipucu, true, 12.5);
            yer.IsHitTestVisible = false;
            yer.Margin = cokSatir ? new Thickness(8, 5, 8, 0) : new Thickness(8, 0, 8, 0);
            yer.VerticalAlignment = cokSatir ? VerticalAlignment.Top : VerticalAlignment.Center;
            void Guncelle() => yer.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Kutu.TextChanged += (_, _) => Guncelle();
            Guncelle();
            govde = new Grid { Children = { Kutu, yer } };
        }
        Content = Ui.Etiketli(etiket, zorunlu, govde);
    }

    /// <summary>İçteki metin kutusu.</summary>
    public TextBox Kutu { get; }

    /// <summary>Yazılan metin (hiçbir zaman null değil).</summary>
    public string Deger => Kutu.Text;
}

/// <summary>Etiketli onay kutusu.</summary>
public class OnayAlani : ContentControl
{
    readonly CheckBox kutu;

    internal OnayAlani(string etiket, bool deger)
    {
        Focusable = false;
        kutu = new CheckBox
        {
            IsChecked = deger,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = etiket, TextWrapping = TextWrapping.Wrap },
        };
        Content = kutu;
    }

    /// <summary>İşaretli mi.</summary>
    public bool Deger => kutu.IsChecked == true;
}

/// <summary>Etiketli tarih seçici.</summary>
public class TarihAlani : ContentControl
{
    readonly DatePicker kutu;

    internal TarihAlani(string? etiket, DateTime? deger)
    {
        Focusable = false;
        kutu = new DatePicker { SelectedDate = deger };
        Content = Ui.Etiketli(etiket, false, kutu);
    }

    /// <summary>Seçili gün (saatsiz) ya da null.</summary>
    public DateTime? Deger => kutu.SelectedDate?.Date;
}

/// <summary>Etiketli tutar kutusu: Türkçe ("1.250,50") ya da noktalı ("1250.50") yazım kabul edilir.</summary>
public class ParaAlani : ContentControl
{
    static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");
    readonly TextBox kutu;
    readonly string etiket;

    internal ParaAlani(string? etiket, decimal? deger)
    {
        Focusable = false;
        this.etiket = etiket ?? "Tutar";
        kutu = new TextBox { Text = deger?.ToString("0.##", TrKultur) ?? "", TextAlignment = TextAlignment.Right, Padding = new Thickness(4, 3, 4, 3) };
        Content = Ui.Etiketli(etiket, false, kutu);
    }

    /// <summary>Tutar; boşsa null. Okunamayan yazım sessizce "tutar yok" sayılmaz, <see cref="Hata"/> atılır.</summary>
    public decimal? Deger
    {
        get
        {
            var t = kutu.Text.Replace("₺", "").Trim();
            if (t.Length == 0) return null;
            if (Alan.GirdidenAl(new Alan { Tur = "para" }, t) is decimal d) return d;
            throw new Hata(etiket + ": geçerli bir tutar yazın (örnek: 1250,50).");
        }
    }
}

/// <summary>Tanımlı bir alanın etiketli girdisi ve satır içi hata yazısı.</summary>
public class AlanGirdisi : ContentControl
{
    readonly TextBlock hata;

    internal AlanGirdisi(string etiket, bool zorunlu, UIElement girdi)
    {
        Focusable = false;
        hata = Ui.Yazi("", false, 11.5, false, true);
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        hata.Margin = new Thickness(0, 3, 0, 0);
        hata.Visibility = Visibility.Collapsed;
        var yigin = Ui.Etiketli(etiket, zorunlu, girdi);
        yigin.Children.Add(hata);
        Content = yigin;
    }

    /// <summary>Hata iletisini gösterir; null gizler.</summary>
    public void HataGoster(string? ileti)
    {
        hata.Text = ileti ?? "";
        hata.Visibility = string.IsNullOrEmpty(ileti) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Alan türüne göre formdaki varsayılan genişlik.</summary>
    public static AlanGenisligi Genislik(Alan? alan) => alan?.Tur switch
    {
        "uzun_metin" or "coklu_secim" => AlanGenisligi.Tam,
        "plaka" or "tam" or "ondalik" or "para" or "tarih" or "evet_hayir" or "numara" => AlanGenisligi.Ceyrek,
        "secim" or "telefon" or "tarih_saat" => AlanGenisligi.UcteBir,
        _ => AlanGenisligi.Yarim,
    };
}

/// <summary>Tanımdan üretilmiş alan girdisi: denetim, türüne uygun değer, görünürlük ve değişim olayı.</summary>
public sealed class AlanKontrolu
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    Func<object?> oku = () => null;
    Action<object?> yaz = _ => { };

    AlanKontrolu() { }

    /// <summary>Ekrandaki girdi.</summary>
    public AlanGirdisi Girdi { get; private set; } = null!;

    /// <summary>Türüne uygun değer (metin, long, decimal, "yyyy-MM-dd", 0/1); boşsa ya da gizliyse null.</summary>
    public object? Deger => Gorunur ? oku() : null;

    /// <summary>Girdinin görünürlüğü (gizli alan formda yer tutmaz).</summary>
    public bool Gorunur
    {
        get => Girdi.Visibility == Visibility.Visible;
        set => Girdi.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Kullanıcı değeri değiştirince.</summary>
    public event EventHandler? Degisti;

    void Bildir() => Degisti?.Invoke(this, EventArgs.Empty);

    /// <summary>Alanın türüne göre girdi kurar ve başlangıç değerini yazar.</summary>
    internal static AlanKontrolu Olustur(Uygulama app, Alan? alan, object? deger)
    {
        var k = new AlanKontrolu();
        string tur = alan?.Tur ?? "metin";
        UIElement girdi;
        switch (tur)
        {
            case "evet_hayir":
            {
                var cb = new CheckBox { Content = "Evet", Margin = new Thickness(0, 4, 0, 4) };
                cb.Checked += (_, _) => k.Bildir();
                cb.Unchecked += (_, _) => k.Bildir();
                k.oku = () => cb.IsChecked == true ? 1L : 0L;
                k.yaz = v => cb.IsChecked = v is bool b ? b : Cevir.Tam(v) == 1;
                girdi = cb;
                break;
            }
            case "secim":
            case "referans":
            {
                bool referans = tur == "referans";
                var cb = new ComboBox { IsEditable = referans, IsTextSearchEnabled = true, MinWidth = 120 };
                if (alan?.Zorunlu != true) cb.Items.Add(SecimAlani.Oge(new SecimOgesi("", "—")));
                var secenekler = referans
                    ? ReferansSecenekleri(app, alan?.Hedef, Cevir.Tam(deger))
                    : (alan?.Secenekler ?? new List<Secenek>()).Select(s => new SecimOgesi(s.Deger, s.Etiket, s.Renk));
                foreach (var s in secenekler) cb.Items.Add(SecimAlani.Oge(s));
                cb.SelectionChanged += (_, _) => k.Bildir();
                k.oku = () => SecimAlani.Deger(cb) is { } d ? (referans ? Cevir.Tam(d) : d) : null;
                k.yaz = v => SecimAlani.Sec(cb, Cevir.Bos(v) ? null : Cevir.Metin(v));
                girdi = cb;
                break;
            }
            case "coklu_secim":
            {
                var panel = new WrapPanel();
                foreach (var s in alan?.Secenekler ?? new List<Secenek>())
                {
                    var cb = new CheckBox { Content = s.Etiket, Tag = s.Deger, Margin = new Thickness(0, 3, 14, 3) };
                    cb.Checked += (_, _) => k.Bildir();
                    cb.Unchecked += (_, _) => k.Bildir();
                    panel.Children.Add(cb);
                }
                var kutular = panel.Children.OfType<CheckBox>().ToList();
                k.oku = () =>
                {
                    var secili = kutular.Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
                    return secili.Count == 0 ? null : string.Join(",", secili);
                };
                k.yaz = v =>
                {
                    var degerler = Cevir.Metin(v).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    foreach (var c in kutular) c.IsChecked = degerler.Contains((string)c.Tag);
                };
                girdi = panel;
                break;
            }
            case "tarih":
            {
                var dp = new DatePicker();
                dp.SelectedDateChanged += (_, _) => k.Bildir();
                k.oku = () => dp.SelectedDate?.ToString("yyyy-MM-dd", Inv);
                k.yaz = v => dp.SelectedDate = Cevir.Tarih(v)?.Date;
                girdi = dp;
                break;
            }
            default:
            {
                var tb = new TextBox { Padding = new Thickness(4, 3, 4, 3) };
                if (tur == "uzun_metin")
                {
                    tb.AcceptsReturn = true;
                    tb.TextWrapping = TextWrapping.Wrap;
                    tb.MinHeight = 64;
                    tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                if (tur == "plaka") tb.CharacterCasing = CharacterCasing.Upper;
                if (tur is "tam" or "ondalik" or "para") tb.TextAlignment = TextAlignment.Right;
                if (tur == "numara") { tb.IsReadOnly = true; tb.ToolTip = "Kayıtta otomatik verilir"; }
                if (tur == "tarih_saat") tb.ToolTip = "gg.aa.yyyy ss:dd";
                tb.TextChanged += (_, _) => k.Bildir();
                k.oku = () =>
                {
                    var t = tur == "uzun_metin" ? tb.Text : tb.Text.Trim();
                    if (t.Trim().Length == 0) return null;
                    return alan == null ? t : Alan.GirdidenAl(alan, t);
                };
                k.yaz = v => tb.Text = tur == "tarih_saat" && Cevir.Tarih(v) is { } z ? z.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(v);
                girdi = tb;
                break;
            }
        }
        k.Girdi = new AlanGirdisi(alan?.Etiket ?? "", alan?.Zorunlu == true, girdi);
        k.yaz(deger);
        return k;
    }

    /// <summary>Hedef varlığın kayıtları (kullanıcıda etkin kullanıcılar; görünen adına göre sıralı); seçili kayıt listede yoksa eklenir.</summary>
    static List<SecimOgesi> ReferansSecenekleri(Uygulama app, string? hedef, long secili)
    {
        var liste = new List<SecimOgesi>();
        if (string.IsNullOrEmpty(hedef)) return liste;
        var idler = app.Tanim.Varliklar.ContainsKey(hedef) ? app.Listele(hedef, new Kosul(), "id DESC", 500).Select(x => x.Id).ToList()
            : hedef == "kullanici" ? app.Db.KolonTam("SELECT `id` FROM `kullanici` WHERE `aktif` = 1") : new List<long>();
        if (secili > 0 && !idler.Contains(secili)) idler.Add(secili);
        foreach (var id in idler) liste.Add(new SecimOgesi(id.ToString(Inv), app.GorunumAdi(hedef, id)));
        liste.Sort((a, b) => string.Compare(a.Etiket, b.Etiket, CultureInfo.GetCultureInfo("tr-TR"), CompareOptions.IgnoreCase));
        return liste;
    }
}
