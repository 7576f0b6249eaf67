/*
 * Renders document templates through BelgeServisi against the demo data and checks the decoded
 * HTML for values read back from the same records with Listele, Bul and Kalemler. Because the
 * expectations are read from those records, the tests follow whatever the demo holds instead of
 * fixed numbers. The Belge helper is the common path for documents that must be produced. Cases
 * where a template must refuse a record call BelgeServisi.Olustur or Yaz directly and assert null,
 * because Belge would fail on null.
 */
using System.Net;
using CY.Belge;
using CY.Veri;

namespace PlakaDefter.Tests;

/// <summary>Altı belge demo kayıtlarında anahtar değerleriyle yazılır; koşulu reddeden belge yazılmaz.</summary>
[Collection("demo")]
public sealed class BelgeTestleri(DemoVerisi demo)
{
    Uygulama App => demo.App;

    /// <summary>
    /// Asserts a non-null result, so use it only where the document is expected. It decodes HTML
    /// entities before returning, so that raw values such as Turkish names and formatted money can
    /// be searched for as plain text. It also requires the firma_adi setting to appear in every
    /// document.
    /// </summary>
    string Belge(string belge, string varlik, long id)
    {
        var html = BelgeServisi.Olustur(App, belge, varlik, id);
        Assert.NotNull(html);
        var metin = WebUtility.HtmlDecode(html);
        Assert.Contains(App.Ayar("firma_adi", "")!, metin);
        return metin;
    }

    [Fact]
    public void Is_emri_fisleri_anahtar_degerleriyle_yazilir()
    {
        // Picks the first delivered work order in id order that has a next-service km, so the
        // "Sonraki bakım" line asserted below has a value to print.
        var ie = App.Listele("is_emri", new Kosul { ["durum"] = "teslim_edildi", ["sonraki_bakim_km !="] = null }, "id ASC").First();
        var servis = Belge("servis-fisi", "is_emri", ie.Id);
        Assert.Contains(ie.Metin("plaka"), servis);
        // The expected text is built with the same Tr formatters the template output is compared
        // against, so a change in number format moves both sides together.
        Assert.Contains(Tr.ParaBicim(ie["genel_toplam"]), servis);
        Assert.Contains(Tr.Yaziyla(ie.Ondalik("musteri_payi")), servis);
        Assert.Contains("Sonraki bakım: " + Tr.SayiBicim(ie["sonraki_bakim_km"], 0) + " km", servis);
        foreach (var k in App.Kalemler("is_emri", ie.Id)) Assert.Contains(k.Metin("aciklama"), servis);

        var kabul = Belge("kabul-fisi", "is_emri", ie.Id);
        Assert.Contains(ie.Metin("is_emri_no"), kabul);
        Assert.Contains(Tr.SayiBicim(ie["giris_km"], 0) + " km", kabul);

        // The mechanic's copy is refused for the delivered order but produced for one in
        // "islemde", so the template has a status condition.
        Assert.Null(BelgeServisi.Olustur(App, "usta-kopyasi", "is_emri", ie.Id));
        var acik = App.Listele("is_emri", new Kosul { ["durum"] = "islemde" }).First();
        Assert.Contains(acik.Metin("plaka"), Belge("usta-kopyasi", "is_emri", acik.Id));

        var iptal = App.Listele("is_emri", new Kosul { ["durum"] = "iptal" }).First();
        // Yaz gives null for a cancelled order and no file is read. For the delivered order it
        // gives a path, and the file's text must contain the plate.
        Assert.Null(BelgeServisi.Yaz(App, "servis-fisi", "is_emri", iptal.Id));
        string yol = BelgeServisi.Yaz(App, "servis-fisi", "is_emri", ie.Id)!;
        Assert.Contains(ie.Metin("plaka"), File.ReadAllText(yol));
    }

    /// <summary>Bulgusuz bir iş emrinin teklifi: bulgu fotoğraf mozaiği WPF yüklediği için burada bulgusuz çalışılır.</summary>
    [Fact]
    public void Teklif_formu_kalemleri_ve_kararlari_gosterir()
    {
        long mus = App.Kaydet("musteri", new Kayit { ["ad_unvan"] = "Belge Müşteri", ["tur"] = "bireysel", ["telefon"] = "05321112233", ["aktif"] = 1 });
        long arac = App.Kaydet("arac", new Kayit { ["plaka"] = "34 BLG 801", ["musteri_id"] = mus, ["aktif"] = 1 });
        long ie = App.Kaydet("is_emri", new Kayit { ["arac_id"] = arac, ["giris_km"] = 1000, ["durum"] = "kabul" });
        // Two items at 20% VAT: labour 1 × 1000 and a part 1 × 4000.
        long t = App.Kaydet("teklif", new Kayit { ["is_emri_id"] = ie, ["durum"] = "gonderildi" }, kalemler: new Kayit[]
        {
            new() { ["tur"] = "iscilik", ["aciklama"] = "Debriyaj işçiliği", ["miktar"] = 1, ["birim"] = "saat", ["birim_fiyat"] = 1000, ["kdv_orani"] = 20 },
            new() { ["tur"] = "parca", ["aciklama"] = "Debriyaj seti", ["miktar"] = 1, ["birim"] = "set", ["birim_fiyat"] = 4000, ["kdv_orani"] = 20 },
        });
        // The index lookups below rely on Kalemler returning the items in insertion (id) order, so
        // [0] is the labour item and [1] is the part.
        var kalemler = App.Kalemler("teklif", t);
        ServiceHelpers.TeklifOnayla(App, t, new Dictionary<long, string> { [kalemler[0].Id] = "onay", [kalemler[1].Id] = "ret" }, "Belge Müşteri", "yuz_yuze", "10.0.0.7", "Test");

        var metin = Belge("teklif-formu", "teklif", t);
        Assert.Contains(App.Bul("teklif", t)!.Metin("teklif_no"), metin);
        Assert.Contains("34 BLG 801", metin);
        Assert.Contains("Debriyaj işçiliği", metin);
        Assert.Contains("Debriyaj seti", metin);
        Assert.Contains("Onaylandı", metin);
        Assert.Contains("Reddedildi", metin);
        Assert.Contains("Onaylanan", metin);
        // Only the approved labour item counts toward the approved total: 1000 + 20% VAT = 1200.
        // The rejected 4000 part is left out.
        Assert.Contains(Tr.ParaBicim(1200m), metin);
    }

    [Fact]
    public void Arac_gecmisi_ve_makbuz()
    {
        // Chooses the vehicle with the most delivered work orders, so the history document has as
        // many order numbers to check as the demo allows.
        long arac = App.Db.DegerTam("SELECT `arac_id` FROM `is_emri` WHERE `durum` = 'teslim_edildi' GROUP BY `arac_id` ORDER BY COUNT(*) DESC LIMIT 1");
        var gecmis = Belge("arac-gecmisi", "arac", arac);
        Assert.Contains(App.Bul("arac", arac)!.Metin("plaka"), gecmis);
        foreach (var ie in App.Listele("is_emri", new Kosul { ["arac_id"] = arac, ["durum"] = "teslim_edildi" }))
            Assert.Contains(ie.Metin("is_emri_no"), gecmis);

        // The receipt is checked on a collection tied to a work order: it must show the receipt
        // number, the amount and the order's remaining balance "kalan" as Bul returns it.
        var tahsilat = App.Listele("kasa_hareket", new Kosul { ["yon"] = "tahsilat", ["is_emri_id !="] = null }).First();
        var makbuz = Belge("makbuz", "kasa_hareket", tahsilat.Id);
        Assert.Contains(tahsilat.Metin("makbuz_no"), makbuz);
        Assert.Contains(Tr.ParaBicim(tahsilat["tutar"]), makbuz);
        Assert.Contains(Tr.ParaBicim(App.Bul("is_emri", tahsilat.Tam("is_emri_id"))!["kalan"]), makbuz);

        // Any cash movement whose direction is not "tahsilat" must produce no receipt.
        var odeme = App.Listele("kasa_hareket", new Kosul { ["yon !="] = "tahsilat" }).First();
        Assert.Null(BelgeServisi.Olustur(App, "makbuz", "kasa_hareket", odeme.Id));
    }
}
