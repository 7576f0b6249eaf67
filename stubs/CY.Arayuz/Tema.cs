// CY platformunun yerine geçen küçük çalışan kopya: tek kaynak sözlüğüyle açık tema (fırçalar ve stiller).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Uygulamanın fırça ve stil kaynakları; kabuk açılışta <see cref="Uygula"/> çağırır.</summary>
public static class Tema
{
    static readonly (string Anahtar, string Renk)[] Fircalar =
    {
        ("TextBrush", "#111827"), ("MutedBrush", "#6B7280"), ("CardBrush", "#FFFFFF"), ("CardAltBrush", "#F9FAFB"),
        ("LineBrush", "#E5E7EB"), ("BgBrush", "#F1F3F6"), ("AccentBrush", "#1D4ED8"), ("AccentLightBrush", "#DBEAFE"),
        ("DangerBrush", "#DC2626"), ("DangerLightBrush", "#FEE2E2"), ("WarnBrush", "#D97706"), ("WarnLightBrush", "#FEF3C7"),
        ("OkBrush", "#16A34A"), ("OkLightBrush", "#DCFCE7"), ("OnAccentBrush", "#FFFFFF"),
    };

    /// <summary>Düğme türü → (zemin, yazı, kenar) fırça anahtarları.</summary>
    static readonly (string Tur, string Zemin, string Yazi, string Kenar)[] Dugmeler =
    {
        ("ana", "AccentBrush", "OnAccentBrush", "AccentBrush"),
        ("ikincil", "CardBrush", "TextBrush", "LineBrush"),
        ("hayalet", "TransparentBrush", "AccentBrush", "TransparentBrush"),
        ("basari", "OkBrush", "OnAccentBrush", "OkBrush"),
        ("tehlike", "DangerBrush", "OnAccentBrush", "DangerBrush"),
    };

    static void Ekle(Style stil, DependencyProperty dp, object deger) => stil.Setters.Add(new Setter(dp, deger));

    static void Ekle(Trigger tetik, DependencyProperty dp, object deger) => tetik.Setters.Add(new Setter(dp, deger));

    static DynamicResourceExtension Kaynak(string anahtar) => new(anahtar);

    /// <summary>Kaynak sözlüğünü uygulamanın kaynaklarına ekler.</summary>
    public static void Uygula(Application app) => app.Resources.MergedDictionaries.Add(Olustur());

    /// <summary>Tüm fırçaları ve stilleri tek sözlükte kurar.</summary>
    static ResourceDictionary Olustur()
    {
        var s = new ResourceDictionary();
        foreach (var (anahtar, renk) in Fircalar) s[anahtar] = RenkAraclari.Firca(renk);
        s["TransparentBrush"] = Brushes.Transparent;
        foreach (var (ad, r) in RenkPaleti.Renkler)
        {
            s[RenkPaleti.Anahtar(ad)!] = RenkAraclari.Firca(r.On);
            s[RenkPaleti.Anahtar(ad, "Zemin")!] = RenkAraclari.Firca(r.Zemin);
        }

        var etiket = new Style(typeof(TextBlock));
        Ekle(etiket, TextBlock.FontSizeProperty, 12.0);
        Ekle(etiket, TextBlock.FontWeightProperty, FontWeights.SemiBold);
        Ekle(etiket, TextBlock.ForegroundProperty, Kaynak("MutedBrush"));
        Ekle(etiket, FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4));
        s["FieldLabel"] = etiket;

        s["SegmentToggle"] = SegmentStili();
        foreach (var d in Dugmeler) s["Buton." + d.Tur] = DugmeStili(d.Zemin, d.Yazi, d.Kenar);
        return s;
    }

    /// <summary>Segment seçicideki radyo düğmesi: seçili olan kart zeminli ve kalın.</summary>
    static Style SegmentStili()
    {
        var kutu = new FrameworkElementFactory(typeof(Border));
        kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        kutu.SetValue(Border.PaddingProperty, new Thickness(12, 5, 12, 5));
        kutu.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kutu.AppendChild(icerik);

        var stil = new Style(typeof(RadioButton));
        Ekle(stil, Control.TemplateProperty, new ControlTemplate(typeof(RadioButton)) { VisualTree = kutu });
        Ekle(stil, Control.BackgroundProperty, Brushes.Transparent);
        Ekle(stil, Control.ForegroundProperty, Kaynak("MutedBrush"));
        Ekle(stil, Control.FontSizeProperty, 12.5);
        Ekle(stil, FrameworkElement.CursorProperty, Cursors.Hand);
        var secili = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        Ekle(secili, Control.BackgroundProperty, Kaynak("CardBrush"));
        Ekle(secili, Control.ForegroundProperty, Kaynak("TextBrush"));
        Ekle(secili, Control.FontWeightProperty, FontWeights.SemiBold);
        stil.Triggers.Add(secili);
        return stil;
    }

    /// <summary>Yuvarlak köşeli düz düğme; üzerine gelince hafif solar, pasifken yarı saydam.</summary>
    static Style DugmeStili(string zemin, string yazi, string kenar)
    {
        var kutu = new FrameworkElementFactory(typeof(Border));
        kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        kutu.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kutu.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kutu.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kutu.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kutu.AppendChild(icerik);

        var stil = new Style(typeof(Button));
        Ekle(stil, Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = kutu });
        Ekle(stil, Control.BackgroundProperty, Kaynak(zemin));
        Ekle(stil, Control.ForegroundProperty, Kaynak(yazi));
        Ekle(stil, Control.BorderBrushProperty, Kaynak(kenar));
        Ekle(stil, Control.BorderThicknessProperty, new Thickness(1));
        Ekle(stil, Control.PaddingProperty, new Thickness(12, 6, 12, 6));
        Ekle(stil, Control.FontWeightProperty, FontWeights.SemiBold);
        Ekle(stil, FrameworkElement.CursorProperty, Cursors.Hand);
        var uzerinde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        Ekle(uzerinde, UIElement.OpacityProperty, 0.85);
        stil.Triggers.Add(uzerinde);
        var pasif = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        Ekle(pasif, UIElement.OpacityProperty, 0.5);
        stil.Triggers.Add(pasif);
        return stil;
    }
}
