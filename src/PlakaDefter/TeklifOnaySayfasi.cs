/*
 * Builds the customer-decision screen for quotes, the digital vehicle-intake approval, and the
 * list of items still waiting for either. Ciz first marks sent or viewed quotes past their
 * deadline as expired in the database. It then picks a view from the page parameters: a quote id
 * wins over a work-order id, and with neither it shows the pending lists. For an open quote, each
 * item gets an Onay/Ret radio pair; the checked states drive a running approved total and, on
 * save, become the decision map passed to ServiceHelpers.TeklifOnayla. Intake approval writes a
 * timestamp and a signer line onto the work order, then announces the record and opens it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace PlakaDefter;

/// <summary>Teklif onayı (müşteri kararı) ve dijital kabul onayı.</summary>
public static class TeklifOnaySayfasi
{
    /// <summary>
    /// Formats revision numbers, hour counts and row counts independent of the user's culture, so
    /// "R2" or "72" never pick up locale digit rules.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Stored value and display text for each approval channel; "yuz_yuze" is the preselected value
    /// in KanalSecimi and the fallback in both save paths.
    /// </summary>
    private static readonly (string Deger, string Goruntu)[] Kanallar =
    [
        ("yuz_yuze", "Yüz yüze (bu ekranda)"), ("whatsapp_yaniti", "WhatsApp yanıtı"), ("telefon", "Telefonla"),
    ];

    /// <summary>
    /// Used as the label of the consent toggle on both forms; both saves refuse to proceed while
    /// that toggle is off.
    /// </summary>
    private const string KvkkMetni = "Müşteri KVKK aydınlatma metnini okudu; kararlar müşterinin kendisi tarafından verildi.";

    /// <summary>
    /// Routes to one of three views and returns either a SayfaIcerigi or a bare card element.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Süresi dolan açık teklifler bekleyenler listesini kirletmesin.
        app.Db.Sorgu("UPDATE `teklif` SET `durum` = 'suresi_doldu' WHERE `durum` IN ('gonderildi','goruntulendi') AND `son_gecerlilik` IS NOT NULL AND `son_gecerlilik` < ?", ServiceHelpers.Simdi());
        // With v=teklif&id=5 the generic id overrides any teklif parameter and becomes 5; with
        // v=is_emri&id=9 it becomes the work-order id 9.
        var v = b.Al("v") ?? string.Empty;
        var id = b.AlTam("id");
        var teklifId = b.AlTam("teklif");
        var ieId = b.AlTam("ie");
        if (v == "teklif" && id > 0) teklifId = id;
        if (v == "is_emri" && id > 0) ieId = id;
        // A quote id takes precedence, so when both teklif and ie are given the quote view is
        // shown.
        if (teklifId > 0) return TeklifOnayi(app, b, teklifId);
        if (ieId > 0) return KabulOnayi(app, ieId);
        return Bekleyenler(app);
    }

    // ----- Teklif onayı ------------------------------------------------------

    private static SecimAlani KanalSecimi()
        => Ui.Secim("Onay kanalı", Kanallar.Select(k => new SecimOgesi(k.Deger, k.Goruntu)), "yuz_yuze");

    /// <summary>
    /// Shows a read-only summary for closed quotes, or the per-item decision form for open ones.
    /// </summary>
    private static object TeklifOnayi(Uygulama app, SayfaBaglami b, long teklifId)
    {
        var t = app.Bul("teklif", teklifId);
        // A missing quote returns only an empty-state card, with no title or actions.
        if (t == null) return Ui.Kart(Ui.Bos("Teklif bulunamadı.", "fis"));
        // The work order may be missing; customer and vehicle then stay null and the vehicle row
        // is plain text instead of a link.
        var ie = app.Bul("is_emri", t.Tam("is_emri_id"));
        var musteri = ie == null ? null : app.Bul("musteri", ie.Tam("musteri_id"));
        var arac = ie == null ? null : app.Bul("arac", ie.Tam("arac_id"));
        var kalemler = app.Kalemler("teklif", teklifId);
        var isEmriNo = ie?.Metin("is_emri_no");
        // The validity row shows the deadline once one is stored; before sending it shows the
        // configured hour count instead.
        var ozet = PdArayuz.Tanim(2,
            ("Teklif", PdArayuz.Parcali(t.Metin("teklif_no") + " · revizyon " + t.Tam("revizyon").ToString(Inv), PdArayuz.SecimRozeti(app, "teklif", "durum", t["durum"]))),
            ("Araç", ie != null ? (object)PdArayuz.Parcali(ServiceHelpers.AracAdi(arac), Ui.Baglanti(isEmriNo, () => Gezgin.Ac("is_emri", ie.Id))) : ServiceHelpers.AracAdi(arac)),
            ("Müşteri", musteri?.Metin("ad_unvan")),
            ("Geçerlilik", !t.Bos("son_gecerlilik") ? (object)Tr.TarihSaatBicim(t["son_gecerlilik"])
                : Ui.Yazi("Henüz gönderilmedi (" + t.Tam("gecerlilik_saat").ToString(Inv) + " saat)", true, 12.5, false, true)),
            ("Genel toplam", PdArayuz.Parcali(Tr.ParaBicim(t["genel_toplam"]), Ui.Yazi("KDV dahil", true, 11.5, false, true))));
        // The summary and findings grid is shared by both the read-only and the editable branch.
        var ustKartlar = Ui.Izgara(
            [Ui.Kart(ozet, "Teklif"),
            Ui.Kart(ie == null ? Ui.Yazi("İş emri bulunamadı.", true, 13, false, true) : PdArayuz.BulguListesi(app, ie.Id, true), "Arıza tespiti")],
            2, 16, 420);
        var baslik = "Müşteri onayı — " + t.Metin("teklif_no");
        var yaz = Ui.Buton("Teklif formu", "hayalet", "yazdir", () => Gezgin.Yazdir("teklif", teklifId, "teklif-formu"));
        // A quote is read-only when it is locked, cancelled, or ServiceHelpers.TeklifSuresiDoldu
        // reports it expired.
        if (t.Tam("kilitli") == 1 || t.Metin("durum") == "iptal" || ServiceHelpers.TeklifSuresiDoldu(t))
        {
            // Each row's amount is tutar plus kdv_tutar shown as stored, without the rounding the
            // editable rows apply.
            var kalRows = kalemler.Select(k => new object[] { PdArayuz.Parcali(Ui.Yazi(k.Metin("aciklama"), false, 12.8, false, true), PdArayuz.SecimRozeti(app, "teklif_kalem", "oncelik", k["oncelik"])), Tr.SayiKisa(k["miktar"], 2), Tr.ParaBicim(k.Ondalik("tutar") + k.Ondalik("kdv_tutar")), PdArayuz.SecimRozeti(app, "teklif_kalem", "musteri_karari", k["musteri_karari"]), Tr.TarihSaatBicim(k["karar_zamani"]) }).ToList();
            // The notice is chosen in order locked, then cancelled, then expired, so a locked
            // quote past its deadline still shows the locked message.
            var ek = t.Tam("kilitli") == 1
                ? Ui.Uyari("Teklif " + Tr.TarihSaatBicim(t["onay_zamani"]) + " tarihinde " + t.Metin("onaylayan_ad") + " tarafından karara bağlandı ve kilitlendi. Kanal: " + app.Goster("teklif", "onay_kanali", t["onay_kanali"]) + " · IP: " + t.Metin("onay_ip") + ". Değişiklik için ek teklif açın.", "basari")
                : t.Metin("durum") == "iptal" ? Ui.Uyari("Bu teklif iptal edilmiş (yerine yeni revizyon açılmış olabilir).", "uyari")
                : Ui.Uyari("Teklifin geçerlilik süresi doldu; fiyatlar değişmiş olabilir. Yeni revizyon açıp müşteriye tekrar gönderin.", "uyari");
            // A cancelled quote gets no revision button; a locked one is offered an
            // additional-quote revision instead.
            var revize = t.Metin("durum") != "iptal" ? Ui.Buton(t.Tam("kilitli") == 1 ? "Ek teklif (yeni revizyon) aç" : "Yeni revizyon aç", "ikincil", "kopyala", () => PdArayuz.RevizyonAc(app, teklifId)) : null;
            return new SayfaIcerigi(Ui.Dikey(16, ek, ustKartlar,
                Ui.Kart(Ui.Tablo([new TabloSutunu("Kalem", false, "*", 0, true), "Miktar:sag", "Tutar (KDV dahil):sag", new TabloSutunu("Karar"), new TabloSutunu("Zaman")], kalRows), "Kalemler", revize)))
            { Baslik = baslik, Aksiyonlar = { yaz } };
        }

        // Açık teklif — kalem kalem müşteri kararı.
        var toplamMetni = Ui.Yazi(Tr.ParaBicim(0m), false, 13, true, false);
        toplamMetni.HorizontalAlignment = HorizontalAlignment.Right;
        var kararlar = new Dictionary<long, (System.Windows.Controls.RadioButton Onay, System.Windows.Controls.RadioButton Ret, decimal Tutar)>();
        var satirlar = new List<object[]>();
        foreach (var k in kalemler)
        {
            // The line amount including VAT is rounded to two decimals; for example, tutar 100 and
            // kdv_tutar 20 give 120.00. That amount is shown and summed.
            var tutar = ServiceHelpers.Yuvarla(k.Ondalik("tutar") + k.Ondalik("kdv_tutar"), 2);
            var bulgu = k.Bos("bulgu_id") ? null : app.Bul("ariza_bulgu", k.Tam("bulgu_id"));
            var aciklama = Ui.Dikey(2, PdArayuz.Parcali(Ui.Yazi(k.Metin("aciklama"), false, 12.8, true, true), PdArayuz.SecimRozeti(app, "teklif_kalem", "oncelik", k["oncelik"])));
            if (bulgu != null) aciklama.Children.Add(PdArayuz.RozetliSatir(Ui.Rozet(ServiceHelpers.Etiket(ServiceHelpers.Onem, bulgu["onem"]), ServiceHelpers.Renk(ServiceHelpers.OnemRenk, bulgu["onem"]), true), bulgu.Metin("baslik") + (bulgu.Bos("olcum") ? "" : " · " + bulgu.Metin("olcum")), true));
            aciklama.Children.Add(Ui.Yazi(ServiceHelpers.Etiket(ServiceHelpers.KalemTur, k["tur"]) + " · " + (Tr.SayiKisa(k["miktar"], 2) + " " + ServiceHelpers.Etiket(ServiceHelpers.Birim, k["birim"])).Trim(), true, 11.5, false, true));
            // The group name joins the item id with a fresh GUID, so each Onay/Ret pair is
            // exclusive only with itself, even across separate builds of this page.
            var grup = "PdKarar" + k.Id.ToString(Inv) + "_" + Guid.NewGuid().ToString("N");
            var onay = new System.Windows.Controls.RadioButton { Content = "Onay", GroupName = grup, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            var ret = new System.Windows.Controls.RadioButton { Content = "Ret", GroupName = grup, VerticalAlignment = VerticalAlignment.Center };
            // Only Checked is handled. Choosing one button of a pair unchecks the other and raises
            // Checked on the new choice, so the total stays current.
            onay.Checked += (_, _) => ToplamGuncelle();
            ret.Checked += (_, _) => ToplamGuncelle();
            // Keyed by item id; holds both buttons and the rounded amount for the total and for
            // building the decision map.
            kararlar[k.Id] = (onay, ret, tutar);
            satirlar.Add(new object[] { aciklama, PdArayuz.Kalin(Tr.ParaBicim(tutar)), new StackPanel { Orientation = Orientation.Horizontal, Children = { onay, ret } } });
        }

        // Checks every Onay. The explicit refresh covers the case where all were already checked
        // and no Checked event fires.
        var tumu = Ui.Buton("Tümünü onayla", "hayalet", "tik", () =>
        {
            foreach (var x in kararlar.Values) x.Onay.IsChecked = true;
            ToplamGuncelle();
        });
        var alt = PdArayuz.Parcali(Ui.Yazi("Onaylanan toplam", false, 12.8, true, true), tumu);
        var toplamSatiri = Ui.Dikey(2, toplamMetni, Ui.Yazi("Teklif: " + Tr.ParaBicim(t["genel_toplam"]), true, 11.5, false, true));
        ((FrameworkElement)toplamSatiri.Children[1]).HorizontalAlignment = HorizontalAlignment.Right;
        // The footer places the label and bulk button under the item column and the totals under
        // the amount column; the decision column is left empty.
        var liste = Ui.Tablo([new TabloSutunu("Kalem", false, "*", 0, true), "Tutar (KDV dahil):sag", new TabloSutunu("Karar")], satirlar,
            new object?[] { alt, toplamSatiri, null }, null, "Kayıt bulunamadı.", false);

        // The approver name is prefilled from the work order's teslim_eden_ad, falling back to the
        // customer's name.
        var onaylayan = Ui.Metin("Onaylayan ad soyad", ie != null && !ie.Bos("teslim_eden_ad") ? ie.Metin("teslim_eden_ad") : musteri?.Metin("ad_unvan"), zorunlu: true);
        var kanal = KanalSecimi();
        // Shared by ResimSec and Kaydet: ResimSec stores the chosen local path, and Kaydet copies
        // the file only when saving.
        string? kanitDosyasi = null;
        var kanitAdi = Ui.Yazi("Dosya seçilmedi", true, 12, false, false);
        kanitAdi.VerticalAlignment = VerticalAlignment.Center;
        var kanitEt = new TextBlock { Text = "Onay kanıtı (WhatsApp yanıtı ekran görüntüsü)" };
        // The style is applied by resource reference, so it resolves once the element is placed in
        // the tree.
        kanitEt.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
        var kanitAlan = Ui.Dikey(4, kanitEt,
            PdArayuz.Sira(Ui.Buton("Resim seç…", "ikincil", "resim", ResimSec), kanitAdi));
        var not = Ui.UzunMetin("Müşteri notu");
        var kvkk = Ui.Anahtar(KvkkMetni);
        var ipucu = Ui.Ipucu("Kayıtla birlikte onay zamanı, IP adresi ve cihaz bilgisi saklanır; teklif kilitlenir ve onaylanan kalemler iş emrine aktarılır.");
        var form = Ui.Form((onaylayan, AlanGenisligi.Yarim), (kanal, AlanGenisligi.Yarim), (kanitAlan, AlanGenisligi.Yarim),
            (not, AlanGenisligi.Yarim), (Ui.Dikey(4, kvkk, ipucu), AlanGenisligi.Tam));
        var onayla = Ui.Buton("Kararları kaydet ve teklifi kilitle", "ana", "onay", Kaydet);
        // Computes the initial total from the current radio states, which is 0 while nothing is
        // checked.
        ToplamGuncelle();
        var icerik = new SayfaIcerigi(Ui.Dikey(16, ustKartlar, Ui.Kart(Ui.Dikey(16, liste, form, onayla), "Kalem kalem müşteri kararı"))) { Baslik = baslik };
        // The WhatsApp action exists only when a work order was found. Revisions above 1 use the
        // ek_teklif message kind, and b.Yenile is passed so the page can refresh.
        if (ie != null) icerik.Aksiyonlar.Add(PdArayuz.WaDugmesi(app, new ServiceHelpers.WaVerisi((t.Tam("revizyon") > 1 ? "ek_teklif" : "teklif_onay"), PdArayuz.IsEmriTelefonu(app, ie), ServiceHelpers.MesajTeklif(app, t), ie.TamVeyaNull("musteri_id"), ie.TamVeyaNull("arac_id"), ie.Id, teklifId), "Teklifi WhatsApp ile gönder", "basari", b.Yenile));
        icerik.Aksiyonlar.Add(yaz);
        return icerik;

        // Sums amounts of items whose Onay is checked; rejected and undecided items add nothing.
        // With items of 120 and 80 where only the first is approved, the total shows 120.
        void ToplamGuncelle()
            => toplamMetni.Text = Tr.ParaBicim(kararlar.Values.Where(x => x.Onay.IsChecked == true).Sum(x => x.Tutar));

        // A cancelled file dialog returns null and leaves the previous selection untouched.
        void ResimSec()
        {
            var dosya = Ileti.DosyaSec("Resimler (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp");
            if (dosya == null) return;
            kanitDosyasi = dosya;
            kanitAdi.Text = Path.GetFileName(dosya);
        }

        // All checks and the write run inside PdArayuz.Dene; when it returns false, the method
        // stops without notifying or navigating.
        void Kaydet()
        {
            if (!PdArayuz.Dene(app, () =>
            {
                // Saving requires write permission on both quotes and work orders.
                if (!app.Kimlik.Izin("teklif", "yaz") || !app.Kimlik.Izin("is_emri", "yaz")) throw new Hata("Bu işlem için yetkiniz yok.");
                if (!kvkk.Deger) throw new Hata("Müşterinin KVKK aydınlatma metnini okuduğunu işaretleyin.");
                // Only items with a choice enter the map, as "onay" or "ret"; undecided items are
                // simply absent.
                var karar = kararlar.Where(x => x.Value.Onay.IsChecked == true || x.Value.Ret.IsChecked == true)
                    .ToDictionary(x => x.Key, x => x.Value.Onay.IsChecked == true ? "onay" : "ret");
                // The evidence image is stored only after the permission and consent checks pass,
                // so a rejected attempt stores no file.
                var kanit = kanitDosyasi == null ? null : app.DosyaKaydet(kanitDosyasi, "teklif");
                // When no channel is selected, "yuz_yuze" is used.
                ServiceHelpers.TeklifOnayla(app, teklifId, karar, onaylayan.Deger, kanal.SeciliDeger ?? "yuz_yuze", ServiceHelpers.YerelIp(), ServiceHelpers.CihazBilgisi(app), not.Deger, kanit);
            })) return;
            // Reloads the quote to report the status and approved amount TeklifOnayla wrote; the
            // null-forgiving operator assumes the record still exists.
            var g = app.Bul("teklif", teklifId)!;
            app.Bildir("basari", "Müşteri kararları kaydedildi: " + app.Goster("teklif", "durum", g["durum"]) + ", onaylanan " + Tr.ParaBicim(g["onaylanan_tutar"]) + ". Teklif kilitlendi, onaylanan kalemler iş emrine aktarıldı.");
            // Both the quote and, if present, its work order are announced so other open views can
            // update, and then the quote is opened.
            KayitIslemleri.Duyur("teklif", teklifId);
            if (ie != null) KayitIslemleri.Duyur("is_emri", ie.Id);
            Gezgin.Ac("teklif", teklifId);
        }
    }

    // ----- Dijital kabul onayı ------------------------------------------------

    private static object KabulOnayi(Uygulama app, long ieId)
    {
        // A missing work order returns only an empty-state card.
        var ie = app.Bul("is_emri", ieId);
        if (ie == null) return Ui.Kart(Ui.Bos("İş emri bulunamadı.", "pano"));
        var musteri = app.Bul("musteri", ie.Tam("musteri_id"));
        var arac = app.Bul("arac", ie.Tam("arac_id"));
        // The fuel level shows a dash when empty; the other values are passed to the formatters as
        // stored.
        var bilgi = Ui.Dikey(12,
            PdArayuz.Tanim(2,
                ("Araç", ServiceHelpers.AracAdi(arac)),
                ("Müşteri", musteri?.Metin("ad_unvan")),
                ("Kabul", Tr.TarihSaatBicim(ie["kabul_tarihi"]) + " · " + Tr.SayiBicim(ie["giris_km"], 0) + " km · yakıt " + (ie.Bos("yakit_seviyesi") ? "—" : ServiceHelpers.Etiket(ServiceHelpers.Yakit, ie["yakit_seviyesi"]))),
                ("Şikâyet", ie.Metin("musteri_sikayeti")),
                ("Araç içi eşyalar", ie.Metin("arac_ici_esyalar")),
                ("Mevcut hasar / çizik", ie.Metin("kabul_hasar_notu")),
                ("Tahmini teslim", Tr.TarihSaatBicim(ie["tahmini_teslim"]))));
        // The photo gallery is appended only when PdArayuz.Galeri returns an element.
        var galeri = PdArayuz.Galeri(app, ServiceHelpers.Resimler(app, "is_emri", ieId));
        if (galeri != null) bilgi.Children.Add(galeri);
        System.Windows.UIElement onayAlani;
        // An intake that already has an approval time shows only who approved it and when; no form
        // is built, so this screen cannot overwrite it.
        if (!ie.Bos("kabul_onay_zamani"))
        {
            onayAlani = Ui.Uyari("Kabul bilgileri " + Tr.TarihSaatBicim(ie["kabul_onay_zamani"]) + " tarihinde onaylandı: " + ie.Metin("kabul_onaylayan"), "basari");
        }
        else
        {
            // Prefilled the same way as the quote approver: the work order's handover name first,
            // then the customer name.
            var ad = Ui.Metin("Aracı teslim eden ad soyad", !ie.Bos("teslim_eden_ad") ? ie.Metin("teslim_eden_ad") : musteri?.Metin("ad_unvan"), zorunlu: true);
            var kanal = KanalSecimi();
            var kvkk = Ui.Anahtar(KvkkMetni);
            var onayla = Ui.Buton("Bilgiler doğru, aracımı bu haliyle teslim ettim", "ana", "onay", () =>
            {
                if (!PdArayuz.Dene(app, () =>
                {
                    if (!app.Kimlik.Izin("teklif", "yaz") || !app.Kimlik.Izin("is_emri", "yaz")) throw new Hata("Bu işlem için yetkiniz yok.");
                    // The trimmed name must have at least three characters by Tr.KarakterSayisi;
                    // "Al" is rejected.
                    var adSoyad = ad.Deger.Trim();
                    if (Tr.KarakterSayisi(adSoyad) < 3) throw new Hata("Aracı teslim eden kişinin adını soyadını yazın.");
                    if (!kvkk.Deger) throw new Hata("Müşterinin KVKK aydınlatma metnini okuduğunu işaretleyin.");
                    // Maps the channel to the Turkish text embedded in the signer line; any
                    // unmatched value reads as face to face.
                    var kanalMetni = (kanal.SeciliDeger ?? "yuz_yuze") switch { "whatsapp_yaniti" => "WhatsApp yanıtı", "telefon" => "telefon", _ => "yüz yüze" };
                    // Writes only the approval time and a signer line such as "name (telefon, IP
                    // …)", cut by Tr.AltMetin to at most 250 characters.
                    ServiceHelpers.Kodla(() => app.Kaydet("is_emri", new Kayit
                    {
                        ["kabul_onay_zamani"] = ServiceHelpers.Simdi(),
                        ["kabul_onaylayan"] = Tr.AltMetin(adSoyad + " (" + kanalMetni + ", IP " + ServiceHelpers.YerelIp() + ")", 0, 250),
                    }, ieId, null, KaydetSecenek.SessizSecenek));
                })) return;
                app.Bildir("basari", "Dijital kabul onayı kaydedildi.");
                KayitIslemleri.Duyur("is_emri", ieId);
                Gezgin.Ac("is_emri", ieId);
            });
            onayAlani = Ui.Dikey(14, Ui.Form((ad, AlanGenisligi.Yarim), (kanal, AlanGenisligi.Yarim), (kvkk, AlanGenisligi.Tam)), onayla);
        }
        var icerik = new SayfaIcerigi(Ui.Dikey(16, Ui.Kart(bilgi, "Araç kabul bilgileri"), Ui.Kart(onayAlani, "Müşteri onayı"))) { Baslik = "Dijital kabul onayı — " + ie.Metin("plaka") };
        // Unlike the quote view, this WhatsApp action is added whenever the work order exists and
        // gets no refresh callback.
        icerik.Aksiyonlar.Add(PdArayuz.WaDugmesi(app, new ServiceHelpers.WaVerisi("kabul_fisi", PdArayuz.IsEmriTelefonu(app, ie), ServiceHelpers.MesajKabul(app, ie), ie.TamVeyaNull("musteri_id"), ie.TamVeyaNull("arac_id"), ieId), "Kabul fişini WhatsApp ile gönder", "basari"));
        icerik.Aksiyonlar.Add(Ui.Buton("Kabul fişi", "hayalet", "yazdir", () => Gezgin.Yazdir("is_emri", ieId, "kabul-fisi")));
        return icerik;
    }

    // ----- Bekleyenler ---------------------------------------------------------

    private static object Bekleyenler(Uygulama app)
    {
        var tekRows = new List<object[]>();
        // Loads up to 60 newest unlocked quotes in draft, sent or viewed status.
        foreach (var t in app.Listele("teklif", new Kosul { ["durum"] = new[] { "taslak", "gonderildi", "goruntulendi" }, ["kilitli"] = 0 }, "tarih DESC", 60))
        {
            var ie = app.Bul("is_emri", t.Tam("is_emri_id"));
            // Quotes of missing or closed work orders are skipped, so the count in the card
            // heading reflects only the rows shown.
            if (ie == null || !ServiceHelpers.AcikMi(ie["durum"])) continue;
            // Hours since sending, or 0 for a quote never sent; that case shows "gönderilmedi"
            // instead of an age.
            var gecen = t.Bos("gonderim_zamani") ? 0 : ServiceHelpers.BeklemeSaat(t["gonderim_zamani"]);
            var tid = t.Id;
            // A quote waiting more than 4 hours is shown in the warning colour; 5 hours is
            // highlighted, 4 is not.
            tekRows.Add([PdArayuz.Parcali(PdArayuz.Kalin(t.Metin("teklif_no")), Ui.Yazi("R" + t.Tam("revizyon").ToString(Inv), true, 11.5, false, true)), PdArayuz.PlakaRozeti(ie.Metin("plaka")),
                Tr.ParaBicim(t["genel_toplam"]), PdArayuz.SecimRozeti(app, "teklif", "durum", t["durum"]),
                t.Bos("gonderim_zamani") ? Ui.Yazi("gönderilmedi", true, 12.5, false, false) : gecen > 4 ? PdArayuz.Renkli(ServiceHelpers.SureMetin(gecen) + " önce", "WarnBrush") : Ui.Yazi(ServiceHelpers.SureMetin(gecen) + " önce", false, 12.5, false, false),
                Ui.Buton("Onay ekranı", "ana", "onay", () => Gezgin.Sayfa("teklif-onay", new { teklif = tid }))]);
        }

        // Up to 20 open work orders, newest intake first, whose intake approval time is null in
        // the condition.
        var kabulListe = app.Listele("is_emri", new Kosul { ["durum"] = ServiceHelpers.Acik, ["kabul_onay_zamani"] = null }, "kabul_tarihi DESC", 20);
        var kabulRows = kabulListe.Select(ie =>
        {
            // Copying the id into a local gives each row's button its own captured value.
            var iid = ie.Id;
            return new object[] { PdArayuz.Kalin(ie.Metin("is_emri_no")), PdArayuz.PlakaRozeti(ie.Metin("plaka")), Tr.TarihSaatBicim(ie["kabul_tarihi"]),
                Ui.Buton("Kabul onayı", "ikincil", "onay", () => Gezgin.Sayfa("teklif-onay", new { ie = iid })) };
        }).ToList();

        // Onaylı teklif sonrası yeni bulgu: teklif-baglanmayan + önemi yeşil değil, açık iş emri.
        var ekRows = new List<object[]>();
        // Ids of work orders that have at least one locked quote; findings raised after that lock
        // need an additional quote.
        var onayliIeler = app.Db.KolonTam("SELECT DISTINCT `is_emri_id` FROM `teklif` WHERE `kilitli` = 1");
        // With no such work orders, the findings query is skipped and the table shows its empty
        // text.
        if (onayliIeler.Count > 0)
        {
            // Up to 40 customer-visible findings of those work orders that are not yet on a quote
            // and whose severity is not yesil_iyi.
            foreach (var bf in app.Listele("ariza_bulgu", new Kosul { ["is_emri_id"] = onayliIeler.ToArray(), ["teklife_eklendi"] = 0, ["musteriye_goster"] = 1, ["onem !="] = "yesil_iyi" }, "tarih DESC", 40))
            {
                var ie2 = app.Bul("is_emri", bf.Tam("is_emri_id"));
                if (ie2 == null || !ServiceHelpers.AcikMi(ie2["durum"])) continue;
                // Counts unlocked draft, sent or viewed quotes on the same work order. When one
                // exists, the row shows a note instead of another draft button.
                var taslakVar = app.Db.DegerTam("SELECT COUNT(*) FROM `teklif` WHERE `is_emri_id` = ? AND `kilitli` = 0 AND `durum` IN ('taslak','gonderildi','goruntulendi')", ie2.Id) > 0;
                var iid = ie2.Id;
                ekRows.Add([PdArayuz.PlakaRozeti(ie2.Metin("plaka")),
                    PdArayuz.RozetliSatir(Ui.Rozet(ServiceHelpers.Etiket(ServiceHelpers.Onem, bf["onem"]), ServiceHelpers.Renk(ServiceHelpers.OnemRenk, bf["onem"]), true), bf.Metin("baslik"), false),
                    Tr.TarihSaatBicim(bf["tarih"]),
                    taslakVar ? Ui.Yazi("ek teklif hazırlanıyor", true, 12, false, false) : Ui.Buton("Ek teklif taslağı", "ikincil", "fis", () => PdArayuz.TeklifTaslagiAc(app, iid))]);
            }
        }

        // The hint reads the validity hours from the sector setting teklif_gecerlilik_saat, with
        // 72 passed as the default; its 4-hour figure matches the highlight threshold above.
        return Ui.Dikey(16,
            Ui.Kart(Ui.Tablo([new TabloSutunu("Teklif"), new TabloSutunu("Plaka"), "Tutar:sag", new TabloSutunu("Durum"), new TabloSutunu("Gönderim", false, "*", 0, false), new TabloSutunu("")]
            , satirlar: tekRows, emptyText: "Onay bekleyen teklif yok."), "Müşteri kararı bekleyen teklifler (" + tekRows.Count.ToString(Inv) + ")"),
            Ui.Izgara(
                [Ui.Kart(Ui.Tablo([new TabloSutunu("Bulgu sonrası"), new TabloSutunu("Bulgu", false, "*", 0, true), new TabloSutunu("Tarih"), new TabloSutunu("")], satirlar: ekRows, emptyText: "Onaylı teklif sonrası eklenen yeni bulgu yok."), "Ek teklif gerektiren yeni bulgular"),
                Ui.Kart(Ui.Tablo([new TabloSutunu("İş emri"), new TabloSutunu("Plaka"), "Kabul", new TabloSutunu("")], satirlar: kabulRows,
                    onOpenRow: i => Gezgin.Ac("is_emri", kabulListe[i].Id), emptyText: "Tüm açık işlerde kabul onayı alınmış."), "Dijital kabul onayı alınmamış araçlar")],
                2, 16, 420),
            Ui.Ipucu("Gönderilen teklif " + app.SektorAyarTam("teklif_gecerlilik_saat", 72).ToString(Inv) + " saat geçerlidir; süresi dolan teklif onaylanamaz, yeni revizyonla tekrar gönderilir. Gönderimden 4 saat sonra yanıt gelmeyen teklifler sarı görünür."));
    }
}
