// CY platformunun yerine geçen küçük çalışan kopya: WPF açılışı (kurulum, giriş, ana pencere) ve --ekran resimleri.
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>WPF programının açılış akışı.</summary>
internal static class Pencereler
{
    /// <summary>İlk açılışta kurulum (ya da demo), sonra giriş, sonra ana pencere; çıkış kodu döner.</summary>
    internal static int Calistir(ArayuzSektoru sektor, UygulamaTanimi tanim, Davranis d, string klasor)
    {
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(application);
        application.DispatcherUnhandledException += (_, e) =>
        {
            if (e.Exception is not Hata h || Kabuk.AnaPencere == null) return;
            Kabuk.App.Bildir("hata", h.Message.Replace('\n', ' '));
            e.Handled = true;
        };
        // Veri dosyası yoksa kurulum hiçbir bağlantı açmadan başlar: "Demo ile dene" dosyayı silip yeniden kurabilsin.
        var app = File.Exists(Path.Combine(klasor, "veri.db")) ? Uygulama.Ac(klasor, tanim, d) : null;
        string? eposta = null, parola = null;
        if (app == null || !app.KullaniciVar)
        {
            var kurulum = new KurulumPenceresi(sektor, tanim, d, app, klasor);
            if (kurulum.ShowDialog() != true) return 0;
            (app, eposta, parola) = (kurulum.App!, kurulum.Eposta, kurulum.Parola);
        }
        if (new GirisPenceresi(sektor, app, eposta, parola).ShowDialog() != true) return 0;
        var ana = new AnaPencere(sektor, app);
        application.MainWindow = ana;
        application.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return application.Run(ana);
    }
}

/// <summary>İlk açılış: firma adı ve ilk yönetici kullanıcı, ya da "Demo ile dene".</summary>
internal sealed class KurulumPenceresi : Window
{
    readonly MetinAlani firma, ad, eposta;
    readonly PasswordBox parola = new() { Padding = new Thickness(6, 5, 6, 5) };
    readonly TextBlock hata = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>Kurulan (ya da demo) uygulama.</summary>
    public Uygulama? App { get; private set; }

    /// <summary>Giriş penceresine önerilecek e-posta.</summary>
    public string? Eposta { get; private set; }

    /// <summary>Giriş penceresine önerilecek parola (yalnız demo).</summary>
    public string? Parola { get; private set; }

    internal KurulumPenceresi(ArayuzSektoru sektor, UygulamaTanimi tanim, Davranis d, Uygulama? app, string klasor)
    {
        App = app;
        Title = sektor.Marka.Ad + " — İlk kurulum";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "BgBrush");
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");

        firma = Ui.Metin(sektor.FirmaEtiketi + " adı", null, sektor.FirmaOrnegi, zorunlu: true);
        ad = Ui.Metin("Adınız soyadınız", null, null, zorunlu: true);
        eposta = Ui.Metin("E-posta", null, null, zorunlu: true);
        var kur = Ui.Buton("Kur ve başla", "ana", "onay", () =>
        {
            string f = firma.Deger.Trim(), a = ad.Deger.Trim(), e = eposta.Deger.Trim();
            if (f.Length == 0 || a.Length == 0 || e.Length == 0 || parola.Password.Length == 0)
            {
                hata.Text = "Bütün alanları doldurun.";
                return;
            }
            try
            {
                App ??= Uygulama.Ac(klasor, tanim, d);
                App.AyarYaz("firma_adi", f);
                App.KullaniciOlustur(a, e, parola.Password, "yonetici");
            }
            catch (Hata h)
            {
                hata.Text = h.Message;
                return;
            }
            Eposta = e;
            DialogResult = true;
        });
        kur.IsDefault = true;
        var demo = Ui.Buton("Demo ile dene", "ikincil", "izgara", () =>
        {
            Cursor = Cursors.Wait;
            try
            {
                App = Uygulama.DemoKur(klasor, tanim, d, sektor.DemoFirmaAdi);
            }
            catch (Hata h)
            {
                hata.Text = h.Message;
                return;
            }
            finally
            {
                Cursor = null;
            }
            (Eposta, Parola) = ("yonetici@demo.local", "Demo1234");
            DialogResult = true;
        }, "Örnek verilerle dolu bir veritabanı kurar");
        demo.Margin = new Thickness(8, 0, 0, 0);

        Content = new Border
        {
            Padding = new Thickness(28),
            Child = Ui.Dikey(14,
                Ui.Yazi("Hoş geldiniz", boyut: 22, kalin: true),
                Ui.Yazi(sektor.Marka.Ad + " ilk kez açılıyor. " + sektor.FirmaEtiketi
                    + " adını ve ilk yönetici kullanıcıyı girin ya da programı örnek verilerle deneyin.", soluk: true, sar: true),
                firma, ad, eposta,
                Ui.Etiketli("Parola", true, parola),
                hata,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { kur, demo } }),
        };
    }
}

/// <summary>Giriş: marka tanıtımı ve e-posta/parola.</summary>
internal sealed class GirisPenceresi : Window
{
    internal GirisPenceresi(ArayuzSektoru sektor, Uygulama app, string? onerilenEposta, string? onerilenParola)
    {
        var m = sektor.Marka;
        Title = m.Ad + " — Giriş";
        Width = 900;
        Height = 560;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "BgBrush");

        var tanitim = Ui.Dikey(12,
            Ui.Yazi(m.Ad, boyut: 30, kalin: true),
            Ui.Yazi(sektor.SektorSatiri, soluk: true, sar: true),
            Ui.Yazi(m.Slogan, boyut: 14, sar: true),
            Ui.Yazi(sektor.GirisBasligi, boyut: 17, kalin: true, sar: true));
        foreach (var madde in m.GirisMaddeleri)
        {
            var parca = madde.Split('|', 2);
            var simge = new Simge { Ad = parca.Length == 2 ? parca[0] : "tik", Boyut = 18, Margin = new Thickness(0, 0, 10, 0) };
            simge.SetResourceReference(Simge.RenkProperty, "AccentBrush");
            var satir = new DockPanel();
            DockPanel.SetDock(simge, Dock.Left);
            satir.Children.Add(simge);
            satir.Children.Add(Ui.Yazi(parca[^1], sar: true));
            tanitim.Children.Add(satir);
        }
        var sol = new Border { Padding = new Thickness(36), Child = tanitim };
        sol.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");

        var eposta = Ui.Metin("E-posta", onerilenEposta);
        var parola = new PasswordBox { Password = onerilenParola ?? "", Padding = new Thickness(6, 5, 6, 5) };
        var hata = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var gir = Ui.Buton("Giriş yap", "ana", "giris", () =>
        {
            if (app.GirisYap(eposta.Deger.Trim(), parola.Password)) DialogResult = true;
            else
            {
                hata.Text = "E-posta ya da parola hatalı.";
                parola.Clear();
            }
        });
        gir.IsDefault = true;
        gir.HorizontalAlignment = HorizontalAlignment.Left;
        var form = Ui.Dikey(14,
            Ui.Yazi("Oturum açın", boyut: 20, kalin: true),
            Ui.Yazi(app.Ayar("firma_adi", "") ?? "", soluk: true, sar: true),
            eposta,
            Ui.Etiketli("Parola", false, parola),
            hata, gir,
            Ui.Yazi("Sürüm " + m.Surum, soluk: true, boyut: 11));
        form.VerticalAlignment = VerticalAlignment.Center;
        var sag = new Border { Padding = new Thickness(36), Child = form };

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(sag, 1);
        izgara.Children.Add(sol);
        izgara.Children.Add(sag);
        Content = izgara;
        Loaded += (_, _) => { if (onerilenEposta == null) eposta.Kutu.Focus(); else parola.Focus(); };
    }
}

/// <summary><c>--ekran</c>: taze demo veritabanında her senaryoyu (sayfa ya da varlık listesi) ana pencerede açar ve PNG olarak kaydeder.</summary>
internal static class EkranKaydi
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Senaryoların resimlerini klasöre yazar; hepsi kaydedildiyse 0.</summary>
    internal static int Calistir(ArayuzSektoru sektor, UygulamaTanimi tanim, Davranis d, string klasor)
    {
        Directory.CreateDirectory(klasor);
        var veri = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-ekran-" + Guid.NewGuid().ToString("N"));
        var app = Uygulama.DemoKur(veri, tanim, d, sektor.DemoFirmaAdi);
        var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        Tema.Uygula(application);
        var ana = new AnaPencere(sektor, app) { Width = 1440, Height = 900 };
        ana.Show();
        int hatali = 0;
        foreach (var s in sektor.EkranSenaryolari(app).ToList())
        {
            try
            {
                string kod = s.Hedef.Length > 2 ? s.Hedef[2..] : "";
                if (s.Hedef.StartsWith("s:", StringComparison.Ordinal)) ana.Sayfa(kod, SayfaBaglami.Parametrelerden(s.Parametre));
                else if (s.Hedef.StartsWith("v:", StringComparison.Ordinal)) ana.Liste(kod, Convert.ToInt64(s.Parametre, Inv));
                else throw new ArgumentException("Bilinmeyen ekran hedefi: " + s.Hedef);
                ana.DurumTemizle();
                Bekle();
                var yol = Path.Combine(klasor, s.Ad + ".png");
                ResimKaydet((FrameworkElement)ana.Content, yol);
                Console.WriteLine(yol);
            }
            catch (Exception ex)
            {
                hatali++;
                Console.Error.WriteLine(s.Ad + ": " + ex.Message);
            }
        }
        ana.Close();
        return hatali == 0 ? 0 : 1;
    }

    /// <summary>Yerleşim, yükleme ve çizim bitene kadar bekler.</summary>
    static void Bekle()
    {
        var cerceve = new DispatcherFrame();
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => cerceve.Continue = false));
        Dispatcher.PushFrame(cerceve);
    }

    /// <summary>Öğeyi 96 dpi PNG olarak kaydeder.</summary>
    static void ResimKaydet(FrameworkElement oge, string yol)
    {
        oge.UpdateLayout();
        var resim = new RenderTargetBitmap((int)Math.Ceiling(oge.ActualWidth), (int)Math.Ceiling(oge.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        resim.Render(oge);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var dosya = File.Create(yol);
        kodlayici.Save(dosya);
    }
}
