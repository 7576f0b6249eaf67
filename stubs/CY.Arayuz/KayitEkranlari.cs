// CY platformunun yerine geçen küçük çalışan kopya: kayıt listesi, kayıt ayrıntısı ve kayıt formu.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Liste tablosunun bir satırı: kayıt, gösterilen hücreler ve satır rengi.</summary>
internal sealed class ListeSatiri(Kayit kayit, string[] hucreler, string? renk)
{
    public Kayit Kayit { get; } = kayit;
    public string[] Hucreler { get; } = hucreler;
    public string? Renk { get; } = renk;
}

/// <summary>Varlık listesi ve kayıt ayrıntısı ekranları.</summary>
internal static class KayitEkranlari
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sayı türündeki alanlar sağa hizalanır.</summary>
    internal static bool SayiMi(Alan a) => a.Tur is "tam" or "ondalik" or "para";

    /// <summary>Forma girilen alan: hesaplanan ve sanal alanlar girilmez.</summary>
    internal static bool Girilir(Alan a) => !a.Hesaplanan && !a.Sanal;

    /// <summary>İşlemi yapar; <see cref="Hata"/> olursa bildirim şeridine yazar.</summary>
    internal static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message.Replace('\n', ' '));
            return false;
        }
    }

    /// <summary>Liste: "liste" işaretli alanlar, arama kutusu, satır renkleri, çift tıkla ayrıntı, yazabilene "Yeni".</summary>
    internal static SayfaIcerigi Liste(AnaPencere pencere, Uygulama app, Ekran e)
    {
        string v = e.Kod;
        var vt = app.Varlik(v);
        if (!app.Kimlik.Izin(v, "oku"))
            return new SayfaIcerigi(Ui.Uyari("Bu listeyi görme yetkiniz yok.", "hata")) { Baslik = vt.Cogul };
        var d = app.Davranis;
        var alanlar = vt.Alanlar.Where(a => a.Liste).ToList();
        if (alanlar.Count == 0) alanlar = vt.Alanlar.Take(4).ToList();
        var satirlar = app.Listele(v, d.ListeKosuluBul(v, app) ?? new Kosul(), "id DESC")
            .Select(k => new ListeSatiri(k, alanlar.Select(a => app.Goster(v, a.Ad, k.GetValueOrDefault(a.Ad))).ToArray(), d.SatirRengiBul(v, k)))
            .ToList();

        var tablo = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            ColumnWidth = DataGridLength.Auto,
        };
        for (int i = 0; i < alanlar.Count; i++)
        {
            var sutun = new DataGridTextColumn { Header = alanlar[i].Etiket, Binding = new Binding("Hucreler[" + i.ToString(Inv) + "]") };
            if (SayiMi(alanlar[i]))
            {
                var sag = new Style(typeof(TextBlock));
                sag.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                sutun.ElementStyle = sag;
            }
            tablo.Columns.Add(sutun);
        }
        tablo.LoadingRow += (_, a) =>
        {
            if (a.Row.Item is ListeSatiri { Renk: { } renk } && RenkPaleti.Anahtar(renk, "Zemin") is { } anahtar)
                a.Row.SetResourceReference(Control.BackgroundProperty, anahtar);
            else a.Row.ClearValue(Control.BackgroundProperty);
        };
        tablo.MouseDoubleClick += (_, a) =>
        {
            if (a.OriginalSource is DependencyObject o && Ui.Ata<DataGridRow>(o)?.Item is ListeSatiri s) pencere.Detay(v, s.Kayit.Id);
        };

        var arama = Ui.Metin(null, e.Arama, "Ara…");
        arama.Width = 320;
        var sayac = Ui.Yazi("", soluk: true);
        sayac.VerticalAlignment = VerticalAlignment.Center;
        sayac.Margin = new Thickness(12, 0, 0, 0);
        void Suz()
        {
            string q = arama.Deger.Trim();
            e.Arama = q;
            var gorunen = q.Length == 0 ? satirlar
                : satirlar.Where(s => s.Hucreler.Any(h => h.Contains(q, StringComparison.CurrentCultureIgnoreCase))).ToList();
            tablo.ItemsSource = gorunen;
            sayac.Text = gorunen.Count.ToString(Inv) + " / " + satirlar.Count.ToString(Inv) + " kayıt";
        }
        arama.Kutu.TextChanged += (_, _) => Suz();
        Suz();
        if (tablo.Items.OfType<ListeSatiri>().FirstOrDefault(s => s.Kayit.Id == e.Id) is { } hedef) tablo.ScrollIntoView(hedef);

        var ustSatir = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12), Children = { arama, sayac } };
        var govde = new DockPanel();
        DockPanel.SetDock(ustSatir, Dock.Top);
        govde.Children.Add(ustSatir);
        govde.Children.Add(satirlar.Count == 0 ? Ui.Bos("Henüz kayıt yok.", "kutu") : tablo);

        var sonuc = new SayfaIcerigi(govde) { Baslik = vt.Cogul, AltBaslik = "Açmak için satıra çift tıklayın." };
        if (app.Kimlik.Izin(v, "yaz"))
            sonuc.Aksiyonlar.Add(Ui.Buton("Yeni " + Tr.TrKucuk(vt.Etiket), "ana", "ekle", () =>
            {
                if (Gezgin.YeniKayit(v) is { } yeni) pencere.Detay(v, yeni);
            }));
        return sonuc;
    }

    /// <summary>Ayrıntı: alanlar, sektörün ek paneli, kalemler; izinli işlemler, belgeler, düzenle ve sil.</summary>
    internal static SayfaIcerigi Detay(AnaPencere pencere, Uygulama app, string v, long id)
    {
        var vt = app.Varlik(v);
        if (!app.Kimlik.Izin(v, "oku"))
            return new SayfaIcerigi(Ui.Uyari("Bu kaydı görme yetkiniz yok.", "hata")) { Baslik = vt.Etiket };
        var k = app.Bul(v, id);
        if (k == null)
            return new SayfaIcerigi(Ui.Bos("Kayıt bulunamadı; silinmiş olabilir.", "uyari", Ui.Buton(vt.Cogul, "ikincil", "geri", () => pencere.Liste(v))))
                { Baslik = vt.Etiket };
        var d = app.Davranis;

        var ciftler = vt.Alanlar.Select(a => new KeyValuePair<string, object?>(a.Etiket, AlanDegeri(app, v, a, k))).ToList();
        var govde = Ui.Dikey(16, Ui.Kart(Ui.TanimListesi(ciftler, 2), "Bilgiler"));
        if (d.DetayEkleri.TryGetValue(v, out var ek) && ek(k, app) is UIElement ekOge) govde.Children.Add(ekOge);
        if (vt.Kalem is { } kalemVarligi)
            govde.Children.Add(Ui.Kart(KalemTablosu(app, kalemVarligi, app.Kalemler(v, id)), app.Varlik(kalemVarligi).Cogul));

        var sonuc = new SayfaIcerigi(govde) { Baslik = app.GorunumAdi(v, id), AltBaslik = vt.Etiket };
        var eylemler = sonuc.Aksiyonlar;
        eylemler.Add(Ui.Buton(vt.Cogul, "hayalet", "geri", () => pencere.Liste(v)));
        for (int i = 0; i < vt.Islemler.Count; i++)
        {
            var islem = vt.Islemler[i];
            if (!d.IslemIzinli(v, i, k, app)) continue;
            if (islem.Sayfa is { } sayfa)
            {
                if (app.Tanim.Sayfalar.TryGetValue(sayfa, out var st) && !app.Kimlik.RolIzinli(st.Roller)) continue;
                eylemler.Add(Ui.Buton(islem.Etiket, "ana", null, () =>
                    Gezgin.Sayfa(sayfa, new Dictionary<string, string> { ["v"] = v, ["id"] = id.ToString(Inv) })));
            }
            else if (islem.Alan is { } alan && app.Kimlik.Izin(v, "yaz"))
                eylemler.Add(Ui.Buton(islem.Etiket, "ikincil", null, () =>
                {
                    if (!Ileti.Sor(islem.Etiket + ": bu kayda uygulansın mı?", vt.Etiket, "Evet", "Hayır")) return;
                    Dene(app, () =>
                    {
                        app.Kaydet(v, new Kayit { [alan] = islem.Deger }, id);
                        app.Bildir("basari", islem.Etiket + " uygulandı.");
                    });
                }));
        }
        foreach (var b in vt.Belgeler)
            if (d.BelgeIzinli(b.Kod, k, app))
            {
                string kod = b.Kod;
                eylemler.Add(Ui.Buton(b.Baslik, "hayalet", "yazdir", () => Gezgin.Yazdir(v, id, kod)));
            }
        if (app.Kimlik.Izin(v, "yaz"))
        {
            eylemler.Add(Ui.Buton("Düzenle", "ikincil", null, () => Gezgin.Duzenle(v, id)));
            eylemler.Add(Ui.Buton("Sil", "tehlike", "sil", () =>
            {
                if (!Ileti.Sor(app.GorunumAdi(v, id) + " silinsin mi? Bu işlem geri alınamaz.", vt.Etiket, "Sil", "Vazgeç")) return;
                Dene(app, () =>
                {
                    app.Sil(v, id);
                    app.Bildir("basari", vt.Etiket + " silindi.");
                    pencere.Liste(v);
                });
            }));
        }
        return sonuc;
    }

    /// <summary>Ayrıntıdaki değer: gösterim metni; okunabilen referans bağlantı olur, boşsa "—".</summary>
    static object? AlanDegeri(Uygulama app, string v, Alan a, Kayit k)
    {
        string metin = app.Goster(v, a.Ad, k.GetValueOrDefault(a.Ad));
        if (metin.Length == 0) return "—";
        long hedefId = a.Tur == "referans" ? k.Tam(a.Ad) : 0;
        if (hedefId > 0 && a.Hedef is { } hedef && app.Tanim.Varliklar.ContainsKey(hedef) && app.Kimlik.Izin(hedef, "oku"))
            return Ui.Baglanti(metin, () => Gezgin.Ac(hedef, hedefId));
        return metin;
    }

    /// <summary>Kalem tablosu: kalem varlığının liste alanları (üst alan hariç).</summary>
    static FrameworkElement KalemTablosu(Uygulama app, string kalemVarligi, List<Kayit> kalemler)
    {
        var kt = app.Varlik(kalemVarligi);
        var alanlar = kt.Alanlar.Where(a => a.Liste && a.Ad != kt.Ust).ToList();
        if (alanlar.Count == 0) alanlar = kt.Alanlar.Where(a => a.Ad != kt.Ust).ToList();
        var sutunlar = alanlar.Select(a => new TabloSutunu(a.Etiket, SayiMi(a))).ToList();
        var satirlar = kalemler
            .Select(kl => alanlar.Select(a => (object?)app.Goster(kalemVarligi, a.Ad, kl.GetValueOrDefault(a.Ad))).ToArray())
            .ToList();
        return Ui.Tablo(sutunlar, satirlar, emptyText: "Kalem yok.");
    }
}

/// <summary>Yeni kayıt ve düzenleme formu (kalemleriyle); kaydedilen id'yi döndüren modal pencere.</summary>
internal sealed class KayitFormu : Window
{
    /// <summary>Bir kalem satırı: özgün kalem (id'siyle) ve girdileri.</summary>
    sealed class KalemSatiri(Kayit ozgun)
    {
        public Kayit Ozgun { get; } = ozgun;
        public Dictionary<string, AlanKontrolu> Girdiler { get; } = new();
    }

    readonly Uygulama app;
    readonly string v;
    readonly long? id;
    readonly Kayit? eski;
    readonly Kayit varsayilan;
    readonly VarlikTanimi vt;
    readonly VarlikTanimi? kalemTanimi;
    readonly Dictionary<string, AlanKontrolu> girdiler = new();
    readonly List<KalemSatiri> kalemler = new();
    readonly StackPanel kalemPaneli = new();
    readonly TextBlock hataSatiri = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    long? sonuc;

    /// <summary>Formu gösterir; kaydedilirse id, vazgeçilirse ya da yetki yoksa null.</summary>
    internal static long? Goster(Uygulama app, string v, long? id, Kayit? varsayilan)
    {
        var vt = app.Varlik(v);
        if (!app.Kimlik.Izin(v, "yaz"))
        {
            app.Bildir("hata", vt.Cogul + " için yazma yetkiniz yok.");
            return null;
        }
        Kayit? eski = id is { } i ? app.Bul(v, i) : null;
        if (id != null && eski == null)
        {
            app.Bildir("hata", "Kayıt bulunamadı.");
            return null;
        }
        var form = new KayitFormu(app, v, id, eski, varsayilan ?? new Kayit());
        if (Kabuk.AnaPencere is { IsVisible: true } ana) form.Owner = ana;
        return form.ShowDialog() == true ? form.sonuc : null;
    }

    KayitFormu(Uygulama app, string v, long? id, Kayit? eski, Kayit varsayilan)
    {
        this.app = app;
        this.v = v;
        this.id = id;
        this.eski = eski;
        this.varsayilan = varsayilan;
        vt = app.Varlik(v);
        Title = id is { } i ? vt.Etiket + " — " + app.GorunumAdi(v, i) : "Yeni " + Tr.TrKucuk(vt.Etiket);
        Width = 980;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "BgBrush");

        var kaynak = eski ?? varsayilan;
        var ogeler = new List<(UIElement, AlanGenisligi)>();
        foreach (var a in vt.Alanlar.Where(KayitEkranlari.Girilir))
        {
            var kk = Ui.AlanGirdisi(app, a, kaynak.GetValueOrDefault(a.Ad));
            girdiler[a.Ad] = kk;
            ogeler.Add((kk.Girdi, AlanGirdisi.Genislik(a)));
        }
        var govde = Ui.Dikey(16, Ui.Kart(Ui.Form(ogeler.ToArray()), vt.Etiket));
        if (vt.Kalem is { } kalemVarligi)
        {
            kalemTanimi = app.Varlik(kalemVarligi);
            foreach (var kl in id is { } pid ? app.Kalemler(v, pid) : new List<Kayit>()) KalemEkle(kl);
            var ekle = Ui.Buton("Kalem ekle", "ikincil", "ekle", () => KalemEkle(new Kayit()));
            ekle.HorizontalAlignment = HorizontalAlignment.Left;
            govde.Children.Add(Ui.Kart(Ui.Dikey(8, kalemPaneli, ekle), kalemTanimi.Cogul));
        }

        hataSatiri.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        var vazgec = Ui.Buton("Vazgeç", "ikincil", "kapat", () => DialogResult = false);
        vazgec.IsCancel = true;
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", Kaydet);
        kaydet.Margin = new Thickness(8, 0, 0, 0);
        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, Children = { vazgec, kaydet } };
        var alt = new DockPanel { Margin = new Thickness(16, 8, 16, 16) };
        DockPanel.SetDock(dugmeler, Dock.Right);
        alt.Children.Add(dugmeler);
        alt.Children.Add(hataSatiri);
        var kok = new DockPanel();
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(16), Child = govde },
        });
        Content = kok;
    }

    /// <summary>Kalem satırı ekler: kalem varlığının girilen alanları (üst alan hariç) ve çıkarma düğmesi.</summary>
    void KalemEkle(Kayit kalem)
    {
        var kt = kalemTanimi!;
        var satir = new KalemSatiri(kalem);
        var ogeler = new List<(UIElement, AlanGenisligi)>();
        foreach (var a in kt.Alanlar.Where(x => KayitEkranlari.Girilir(x) && x.Ad != kt.Ust))
        {
            var kk = Ui.AlanGirdisi(app, a, kalem.GetValueOrDefault(a.Ad));
            satir.Girdiler[a.Ad] = kk;
            ogeler.Add((kk.Girdi, AlanGirdisi.Genislik(a)));
        }
        var kart = new Border { Padding = new Thickness(10), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var cikar = Ui.Buton("Kalemi çıkar", "hayalet", "sil", () =>
        {
            kalemler.Remove(satir);
            kalemPaneli.Children.Remove(kart);
        });
        cikar.HorizontalAlignment = HorizontalAlignment.Right;
        kart.Child = Ui.Dikey(6, Ui.Form(ogeler.ToArray()), cikar);
        kalemler.Add(satir);
        kalemPaneli.Children.Add(kart);
    }

    /// <summary>Değişen alanları ve kalemlerin tam listesini kaydeder; doğrulama iletilerini alanların yanında gösterir.</summary>
    void Kaydet()
    {
        hataSatiri.Text = "";
        foreach (var kk in girdiler.Values) kk.Girdi.HataGoster(null);
        var veri = new Kayit();
        foreach (var (ad, deger) in varsayilan) veri[ad] = deger;
        // Yeni kayıtta boş girdiler (işaretsiz evet/hayır da) gönderilmez (sektörün varsayılanları dolsun); düzenlemede yalnız değişenler.
        foreach (var (ad, kk) in girdiler)
            if (eski == null ? !Cevir.Bos(kk.Deger) && !(vt.Alan(ad)?.Tur == "evet_hayir" && Cevir.Tam(kk.Deger) == 0) || veri.ContainsKey(ad)
                : Cevir.Metin(kk.Deger) != Cevir.Metin(eski.GetValueOrDefault(ad)))
                veri[ad] = kk.Deger;
        List<Kayit>? yeniKalemler = null;
        if (kalemTanimi != null)
        {
            yeniKalemler = new List<Kayit>();
            foreach (var s in kalemler)
            {
                if (s.Ozgun.Id == 0 && s.Girdiler.Values.All(g => Cevir.Bos(g.Deger))) continue;
                var kl = s.Ozgun.Kopya();
                foreach (var (ad, g) in s.Girdiler) kl[ad] = g.Deger;
                yeniKalemler.Add(kl);
            }
        }
        try
        {
            sonuc = app.Kaydet(v, veri, id, yeniKalemler);
            app.Bildir("basari", vt.Etiket + " kaydedildi.");
            DialogResult = true;
        }
        catch (DogrulamaHatasi h)
        {
            foreach (var (ad, ileti) in h.Hatalar)
                if (girdiler.TryGetValue(ad, out var kk)) kk.Girdi.HataGoster(ileti);
            hataSatiri.Text = string.Join("\n", h.Hatalar.Values);
            app.Bildir("hata", "Kaydedilemedi: " + string.Join(" ", h.Hatalar.Values));
        }
        catch (Hata h)
        {
            hataSatiri.Text = h.Message;
            app.Bildir("hata", h.Message.Replace('\n', ' '));
        }
    }
}
