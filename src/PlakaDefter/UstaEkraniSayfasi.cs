// Usta ekranı — tezgâhtaki ustanın gördüğü iş: atanmış ve usta aşamasındaki
// işler büyük kartlarda; araç, şikâyet, tespitler, kalemler ve parça stok
// konumu tek bakışta. Süre başlat/durdur, durum ilerletme, bulgu girme (foto
// dahil), parça takıldı, kalite kontrol listesi.
// Fiyat yok. Yönetici önizleme için `usta` seçer; ustanın kendisi görürken bu
// alan gelmez. Bağlı personel yoksa açıklama gösterilir.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Arayuz;
using CY.Veri;
using static PlakaDefter.PdArayuz;

namespace PlakaDefter;

/// <summary>
/// Builds the workshop page for one staff member and gives every card button a single path for
/// saving changes. Render works out whose orders to show: a manager can switch to someone else with
/// the "usta" parameter, and anyone else sees their own linked staff record. It then loads that
/// person's open work orders, sorted by estimated delivery, and turns each into a card through
/// Kart. Each button on a card passes its change through the local Islem wrapper, which checks the
/// assignment again, reloads the order, runs the change inside Dene, announces it and refreshes.
/// The status moves that Gecis may make are limited by Izinli.
/// </summary>
public static class UstaEkraniSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids and counts free of locale formatting, so an id written into the
    /// selection parameter reads back as the same number.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Each item becomes a checkbox in the quality-control box, but no code reads the ticks back,
    /// so they are lost when the page is rebuilt.
    /// </summary>
    static readonly string[] Kontrol = { "Tork / bağlantı kontrolü", "Sıvı seviyeleri",
        "Arıza kodu okuma / silme", "Yol testi", "Eski parçalar ayrıldı",
        "Araç içi temizlik / koruma örtüleri" };

    /// <summary>
    /// Maps a target status to the statuses it may be entered from, compared exactly. Gecis rejects
    /// a move if the target is not a key or the current status is not listed. For example, "hazir"
    /// can only follow "kalite_kontrol", so a move from "islemde" straight to "hazir" throws.
    /// </summary>
    static readonly Dictionary<string, string[]> Izinli =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["islemde"] = new[] { "kabul", "tespit", "onaylandi", "parca_bekliyor", "kalite_kontrol" },
        ["kalite_kontrol"] = new[] { "islemde" },
        ["hazir"] = new[] { "kalite_kontrol" },
    };

    public static object? Render(Uygulama app, SayfaBaglami b)
    {
        bool yonet = app.Kimlik.Yonetici;
        // Defaults to 0 when the parameter is absent, and it only takes effect for managers.
        long ustaId = b.AlTam("usta", 0);
        Kayit? usta = ServiceHelpers.AktifPersonel(app);
        // If the chosen staff id no longer exists, the page falls back to the user's own linked
        // record.
        if (yonet && ustaId > 0) usta = app.Bul("personel", ustaId) ?? usta;
        UIElement? secimSatiri = null;
        if (yonet)
        {
            // Only active staff in the three workshop roles are offered, sorted by name.
            var ustalar = app.Listele("personel", new Kosul { ["gorev"] = new[] { "usta", "kalfa", "cirak" }, ["aktif"] = 1 },
                "ad_soyad ASC");
            var secim = Ui.Secim(null, ustalar.Select(p => new SecimOgesi(p.Id.ToString(Inv), p.Metin("ad_soyad"))),
                usta?.Id.ToString(Inv), "Usta seçin…");
            secim.Width = 240;
            // Selecting a person writes the id into the page parameters and clearing the choice
            // removes it; either way the page re-renders, and an empty choice brings back the
            // manager's own record.
            secim.Kutu.SelectionChanged += (_, _) =>
            {
                if (string.IsNullOrEmpty(secim.SeciliDeger)) b.Parametreler.Remove("usta");
                else b.Parametreler["usta"] = secim.SeciliDeger;
                b.Yenile();
            };
            var not_ = Ui.Yazi("Yönetici görünümü: ustanın ekranda gördüğü iş listesi", true, 12);
            not_.VerticalAlignment = VerticalAlignment.Center;
            secimSatiri = Ui.Kart(Sira(secim, not_));
        }
        // Non-managers have no selector row here, so secimSatiri stays null for them.
        if (usta == null) return Ui.Dikey(16, secimSatiri,
            Ui.Kart(Ui.Bos("Kullanıcınız bir personel kartına bağlı değil. Yönetici, Personel kartında "
                + "\"Program kullanıcısı\" alanından sizi seçmeli.", "alet")));
        long pid = usta.Id;
        var ieIdleri = ServiceHelpers.PersonelIsEmirleri(app, pid, true);
        // The database is queried only when there are ids; an empty id list becomes an empty
        // result directly.
        var liste = ieIdleri.Count > 0
            ? app.Listele("is_emri", new Kosul { ["id"] = ieIdleri.ToArray() }, "tahmini_teslim ASC")
            : new List<Kayit>();
        string baslik = "Usta ekranı — " + usta.Metin("ad_soyad");
        if (liste.Count == 0)
        {
            // The shortcut to the workshop board only appears if the user may open that page.
            var bos = Ui.Kart(Ui.Bos("Size atanmış açık iş yok. Atölye panosundan durumu takip edebilirsiniz.", "alet",
                SayfaIzinli(app, "atolye-panosu") ? Ui.Buton("Atölye panosu", "ikincil", "izgara",
                    () => Gezgin.Sayfa("atolye-panosu")) : null));
            return new SayfaIcerigi(Ui.Dikey(16, secimSatiri, bos), null) { Baslik = baslik };
        }
        // Every card gets the same Islem delegate, so all of its buttons share the checks and
        // refresh logic below.
        var kartlar = liste.Select(ie => Kart(app, ie, pid, Islem)).ToList();
        return new SayfaIcerigi(Ui.Dikey(16, secimSatiri, Ui.Izgara(kartlar, 2, 16, 520)), null)
        {
            Baslik = baslik,
            AltBaslik = liste.Count.ToString(Inv) + " açık iş · fiyatlar gösterilmez",
        };

        // Runs when a button is clicked, which may be long after the card was drawn. The
        // assignment is therefore checked again first: if the order is no longer assigned, the
        // user sees an error and the page refreshes. If the order record is gone, it returns
        // without refreshing. The change is announced only when Dene reports success, but the page
        // refreshes in both cases.
        void Islem(long ieId, Action<Kayit> fn)
        {
            if (!ServiceHelpers.PersonelIsEmirleri(app, pid, true).Contains(ieId))
            {
                app.Bildir("hata", "Bu iş size atanmamış ya da kapanmış.");
                b.Yenile();
                return;
            }
            var is_ = app.Bul("is_emri", ieId);
            if (is_ == null) return;
            if (Dene(app, () => fn(is_))) KayitIslemleri.Duyur("is_emri", ieId);
            b.Yenile();
        }
    }

    static UIElement Kart(Uygulama app, Kayit ie, long pid, Action<long, Action<Kayit>> islem)
    {
        long id = ie.Id;
        var arac = app.Bul("arac", ie.Tam("arac_id"));
        // Hours spent in the current status; used for the summary line and the warning border.
        double bekleme = ServiceHelpers.BeklemeSaat(ie["durum_degisim_zamani"]);

        var icerik = Ui.Dikey(10);
        var ust = new Grid();
        // Three columns: the plate badge and status badge size to their content, and the vehicle
        // text takes the space between them.
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ust.ColumnDefinitions.Add(new ColumnDefinition());
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ust.Children.Add(PlakaRozeti(ie.Metin("plaka"), 15));
        // Trim removes the stray spaces left when the vehicle or some of its fields are missing.
        var marka = Ui.Yazi(((arac?.Metin("marka") ?? "") + " " + (arac?.Metin("model") ?? "")
            + " " + (arac?.Metin("model_yili") ?? "")).Trim(), false, 14, true);
        marka.Margin = new Thickness(10, 0, 10, 0);
        marka.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(marka, 1); ust.Children.Add(marka);
        var durum = DurumRozeti(ie["durum"]);
        Grid.SetColumn(durum, 2); ust.Children.Add(durum);
        icerik.Children.Add(ust);

        icerik.Children.Add(Ui.Yazi(ie.Metin("is_emri_no") + " · " + Tr.SayiBicim(ie["giris_km"], 0) + " km"
            + " · teslim " + (ie.Bos("tahmini_teslim") ? "—" : Tr.TarihSaatBicim(ie["tahmini_teslim"]))
            + " · bu aşamada " + ServiceHelpers.SureMetin(bekleme), true, 12, false, true));
        var sikayet = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.8 };
        // A resource reference rather than a fixed brush, so the text colour follows theme
        // changes.
        sikayet.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        sikayet.Inlines.Add(new Run("Şikâyet: ") { FontWeight = FontWeights.SemiBold });
        sikayet.Inlines.Add(new Run(ie.Metin("musteri_sikayeti")));
        icerik.Children.Add(sikayet);
        if (!ie.Bos("kabul_hasar_notu"))
            icerik.Children.Add(Ui.Ipucu("Kabulde not edilen hasar: " + ie.Metin("kabul_hasar_notu")));

        var kalemler = app.Kalemler("is_emri", id);
        var liste = Ui.Dikey(6);
        foreach (var k in kalemler)
        {
            if (k.Metin("tur") == "parca")
            {
                // Null when the line has no part id or the part is not found; the stock-tracking
                // and shelf-location text both depend on this.
                var parca = k.Bos("parca_id") ? null : app.Bul("parca", k.Tam("parca_id"));
                bool stokTakipli = parca != null && parca.Tam("stok_takip") == 1;
                long kid = k.Id;
                var ps = k.Metin("parca_durumu");
                // A recorded part status gets its label and colour from the lookup maps. With no
                // status, a part that is not stock-tracked gets a grey "Stok dışı" badge and a
                // stock-tracked one gets no badge.
                UIElement? psRozet = ps.Length > 0 ? Ui.Rozet(ServiceHelpers.Etiket(ServiceHelpers.ParcaDurum, ps), ServiceHelpers.Renk(ServiceHelpers.ParcaDurumRenk, ps))
                    : (stokTakipli ? null : Ui.Rozet("Stok dışı", "gri"));
                // The button is offered only for statuses stokta, geldi or empty; any other
                // status, including takildi itself, has no button.
                Button? takildi = ps is "stokta" or "geldi" or ""
                    ? Ui.Buton("Takıldı", "basari", "tik", () => islem(id, x =>
                    {
                        // Checks in the database that the line still belongs to this order before
                        // changing its status. Throwing Hata makes Dene fail, so no announcement
                        // is made.
                        if (app.Db.DegerTam("SELECT `is_emri_id` FROM `is_emri_kalem` WHERE `id` = ?", kid) != id)
                            throw new Hata("Kalem bu iş emrine ait değil.");
                        ServiceHelpers.ParcaDurumAyarla(app, kid, "takildi");
                        app.Bildir("basari", "Parça takıldı olarak işaretlendi ve stoktan düşüldü.");
                    }))
                    : null;
                // Trim keeps the text tidy when the unit label is empty.
                liste.Children.Add(Satir("kutu",
                    k.Metin("aciklama") + " × " + (Tr.SayiKisa(k["miktar"], 2) + " " + ServiceHelpers.Etiket(ServiceHelpers.Birim, k["birim"])).Trim(),
                    parca != null && !parca.Bos("raf_yeri") ? "raf " + parca.Metin("raf_yeri") : null,
                    psRozet, takildi));
            }
            else liste.Children.Add(Satir(k.Metin("tur") == "iscilik" ? "alet" : "dis_baglanti",
                k.Metin("aciklama"), k.Metin("tur") == "iscilik" ? Tr.SayiKisa(k["miktar"], 2) + " saat" : "dış hizmet", null, null));
        }
        icerik.Children.Add(Ui.Baslik("Yapılacak işler", 3));
        icerik.Children.Add(kalemler.Count > 0 ? liste : Ui.Yazi(
            "Henüz onaylı iş kalemi yok. Arıza tespitini girin; servis danışmanı teklif onayını alınca işler burada görünür.",
            true, 12.5, false, true));

        icerik.Children.Add(Ui.Baslik("Bulgular", 3));
        icerik.Children.Add(BulguListesi(app, id, true));

        // The checklist only appears while the order is in quality control.
        if (ie.Metin("durum") == "kalite_kontrol")
        {
            var kontrolListesi = Ui.Dikey(4, Ui.Yazi("Kalite kontrol listesi", false, 12.8, true, true));
            foreach (var madde in Kontrol) kontrolListesi.Children.Add(Ui.OnayKutusu(madde));
            var kutu = new Border { Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(8), Child = kontrolListesi };
            kutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
            icerik.Children.Add(kutu);
        }

        var dugmeler = new List<UIElement>();
        // A non-empty start time means the timer is running: the card shows the elapsed time and a
        // stop button instead of the start button.
        if (!ie.Bos("calisma_baslangic"))
        {
            dugmeler.Add(Ui.Rozet("Süre çalışıyor: " + ServiceHelpers.SureMetin(ServiceHelpers.BeklemeSaat(ie["calisma_baslangic"])), "yesil"));
            dugmeler.Add(Ui.Buton("Durdur", "tehlike", "saat", () => islem(id, x =>
            {
                // Checked against the freshly loaded record x, because the card may be showing an
                // old state.
                if (x.Bos("calisma_baslangic")) throw new Hata("Çalışan süre yok.");
                // The returned record carries calisilan_saat, which the message below reports.
                var veri = ServiceHelpers.CalismaBitir(x);
                ServiceHelpers.Kodla(() => app.Kaydet("is_emri", veri, id));
                app.Bildir("basari", x.Metin("plaka") + ": süre durdu, toplam " + Tr.SayiKisa(veri["calisilan_saat"], 2) + " saat.");
            })));
        }
        else dugmeler.Add(Ui.Buton("İşe başla", "ana", "saat", () => islem(id, x =>
        {
            // Starting the timer also moves the status: onaylandi or parca_bekliyor becomes
            // islemde, and kabul becomes tespit. Other statuses are left as they are, and this
            // path does not consult Izinli.
            if (!x.Bos("calisma_baslangic")) throw new Hata("Süre zaten çalışıyor.");
            var veri = new Kayit { ["calisma_baslangic"] = ServiceHelpers.Simdi() };
            if (x.Metin("durum") is "onaylandi" or "parca_bekliyor") veri["durum"] = "islemde";
            else if (x.Metin("durum") == "kabul") veri["durum"] = "tespit";
            ServiceHelpers.Kodla(() => app.Kaydet("is_emri", veri, id));
            app.Bildir("basari", x.Metin("plaka") + ": süre başladı.");
        })));

        // Statuses not listed here, such as hazir or tespit, get no transition button.
        switch (ie.Metin("durum"))
        {
            case "islemde":
                dugmeler.Add(Gecis("kalite_kontrol", "Kalite kontrole al", "ikincil", "onay"));
                break;
            case "kalite_kontrol":
                dugmeler.Add(Gecis("hazir", "Araç hazır", "basari", "onay"));
                dugmeler.Add(Gecis("islemde", "İşleme geri al", "hayalet", "geri"));
                break;
            case "onaylandi":
            case "parca_bekliyor":
                dugmeler.Add(Gecis("islemde", "İşleme al", "ikincil", "ileri"));
                break;
        }
        icerik.Children.Add(Sira(dugmeler.ToArray()));

        // Bulgu ekleme formu; düğmeye tıklayınca görünür.
        var sistem = Ui.Secim("Sistem", ServiceHelpers.Sistem.Select(kv => new SecimOgesi(kv.Key, kv.Value)),
            null, "Seçiniz…", true);
        // The medium priority is preselected and is also the value saved if the choice is left
        // empty.
        var onem = Ui.Secim("Öncelik", ServiceHelpers.Onem.Select(kv => new SecimOgesi(kv.Key, kv.Value, ServiceHelpers.Renk(ServiceHelpers.OnemRenk, kv.Key))),
            "sari_yakinda");
        var bulguBaslik = Ui.Metin("Bulgu", null, "ör. Ön fren balataları aşınmış", true);
        var olcum = Ui.Metin("Ölçüm", null, "ör. 3 mm");
        var aciklama = Ui.UzunMetin("Açıklama / ek parça ihtiyacı");
        // The photo collection is read when the save button is clicked, so photos picked after the
        // card was drawn are included.
        var (fotoSatiri, fotolar) = FotoSecici("Fotoğraf");
        var form = Ui.Dikey(10, Ui.Form((sistem, AlanGenisligi.Yarim), (onem, AlanGenisligi.Yarim),
            (bulguBaslik, AlanGenisligi.Tam), (olcum, AlanGenisligi.Yarim), (fotoSatiri, AlanGenisligi.Yarim),
            (aciklama, AlanGenisligi.Tam)));
        form.Children.Add(Ui.Buton("Bulguyu kaydet", "ana", "kaydet", () => islem(id, x =>
        {
            // An empty system is saved as "diger" and blank measurement or description text as
            // null. The finding is always marked as visible to the customer.
            long bid = app.Kaydet("ariza_bulgu", new Kayit
            {
                ["is_emri_id"] = id,
                ["tarih"] = ServiceHelpers.Simdi(),
                ["sistem"] = string.IsNullOrEmpty(sistem.SeciliDeger) ? "diger" : sistem.SeciliDeger!,
                ["onem"] = string.IsNullOrEmpty(onem.SeciliDeger) ? "sari_yakinda" : onem.SeciliDeger!,
                ["baslik"] = bulguBaslik.Deger.Trim(),
                ["olcum"] = olcum.Deger.Trim().Length > 0 ? olcum.Deger.Trim() : null,
                ["aciklama"] = aciklama.Deger.Trim().Length > 0 ? aciklama.Deger.Trim() : null,
                ["tespit_eden_id"] = pid,
                ["musteriye_goster"] = 1,
            });
            // Photos are saved after the finding, because they need its new id.
            var fotoAdlari = ServiceHelpers.FotolariKaydet(app, fotolar, "ariza_bulgu", bid);
            app.Bildir("basari", "Bulgu kaydedildi" + (fotoAdlari.Count > 0 ? " (" + fotoAdlari.Count.ToString(Inv) + " fotoğraf)" : "")
                + "; servis danışmanı teklife ekleyecek.");
            KayitIslemleri.Duyur("ariza_bulgu", bid);
        })));
        var formKutu = new Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Child = form,
            Visibility = Visibility.Collapsed,
        };
        formKutu.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        formKutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var ekle = Ui.Buton("Bulgu / fotoğraf ekle", "hayalet", "ekle");
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        // Toggles the form open and closed; it starts collapsed.
        ekle.Click += (_, _) => formKutu.Visibility = formKutu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        icerik.Children.Add(ekle);
        icerik.Children.Add(formKutu);

        // Bekleme süresi 24 / 72 saati geçince kartın sol kenarlığını kalın ve renkli yap.
        var kart = Ui.Kart(icerik);
        // The comparisons are strict: exactly 24 hours gives no border, 30 hours gives yellow and
        // 80 hours gives red.
        if (bekleme > 24)
        {
            kart.BorderThickness = new Thickness(4, 1, 1, 1);
            kart.SetResourceReference(Border.BorderBrushProperty, RenkPaleti.Anahtar(bekleme > 72 ? "kirmizi" : "sari")!);
        }
        return kart;

        // Checks the move against Izinli using the status freshly loaded in x. Any target other
        // than islemde also stops the timer, by merging the fields from CalismaBitir into the same
        // save.
        UIElement Gecis(string hedef, string etiket, string tur, string simge) => Ui.Buton(etiket, tur, simge, () => islem(id, x =>
        {
            if (!Izinli.TryGetValue(hedef, out var onceki) || !onceki.Contains(x.Metin("durum")))
                throw new Hata("Bu durum değişikliği usta ekranından yapılamaz.");
            var veri = new Kayit { ["durum"] = hedef };
            if (hedef != "islemde") veri.Birlestir(ServiceHelpers.CalismaBitir(x));
            ServiceHelpers.Kodla(() => app.Kaydet("is_emri", veri, id));
            app.Bildir("basari", x.Metin("plaka") + ": " + ServiceHelpers.Durumlar[hedef]
                + (hedef == "hazir" ? " — servis danışmanı müşteriye haber verecek." : ""));
        }));
    }

    /// <summary>
    /// Lays out one item row: muted icon, bold text, an optional muted note prefixed with "· ",
    /// then a badge and a button. Missing parts are passed to Parcali as null.
    /// </summary>
    static UIElement Satir(string simge, string metin, string? ek, UIElement? rozet, UIElement? dugme)
    {
        var ikon = new Simge { Ad = simge, Boyut = 15, VerticalAlignment = VerticalAlignment.Center };
        ikon.SetResourceReference(Simge.RenkProperty, "MutedBrush");
        var ic = Ui.Yazi(metin, false, 12.8, true, true);
        return Parcali(new object?[]
        {
            ikon,
            ic, ek == null ? null : Ui.Yazi("· " + ek, true, 12, false, true),
            rozet, dugme,
        });
    }
}
