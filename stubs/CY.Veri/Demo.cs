// CY platformunun yerine geçen küçük çalışan kopya: tekrarlanabilir örnek veri üreticileri.
using System.Globalization;
using System.Numerics;

namespace CY.Veri;

/// <summary>Sabit tohumlu, her çalıştırmada aynı sırayı veren örnek veri.</summary>
public static class Demo
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Random Zar = new(20260101);

    static readonly string[] Operatorler = ["530", "532", "533", "535", "536", "542", "543", "544", "545", "546", "505", "506", "507", "552", "553", "555"];
    static readonly string[] Bankalar = ["00010", "00012", "00015", "00046", "00062", "00064", "00067"];
    static readonly string[] Mahalleler = ["Atatürk", "Cumhuriyet", "Fatih", "Yıldırım", "Hürriyet", "Kültür", "İstiklal", "Gazi"];
    static readonly string[] Caddeler = ["İnönü", "Mimar Sinan", "Kazım Karabekir", "Ulubatlı Hasan", "Fevzi Çakmak", "Barış", "Çamlık", "Menekşe"];

    /// <summary>[enAz, enCok] aralığında rastgele tam sayı.</summary>
    public static long Sayi(long enAz, long enCok) => Zar.NextInt64(enAz, enCok + 1);

    /// <summary>Listeden rastgele bir öğe.</summary>
    public static T Sec<T>(IReadOnlyList<T> secenekler) => secenekler[Zar.Next(secenekler.Count)];

    /// <summary>Cep telefonu, 11 hane: 05xx xxx xx xx.</summary>
    public static string Telefon() => "0" + Sec(Operatorler) + Haneler(7);

    /// <summary>Denetim hanesi doğru 10 haneli vergi kimlik numarası.</summary>
    public static string Vkn()
    {
        var d = Haneler(9);
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var a = (d[i] - '0' + 9 - i) % 10;
            var b = (int)(a * BigInteger.Pow(2, 9 - i) % 9);
            toplam += a != 0 && b == 0 ? 9 : b;
        }
        return d + ((10 - toplam % 10) % 10).ToString(Inv);
    }

    /// <summary>Denetim haneleri doğru 11 haneli T.C. kimlik numarası.</summary>
    public static string Tckn()
    {
        var d = Zar.Next(1, 10).ToString(Inv) + Haneler(8);
        int tek = 0, cift = 0;
        for (var i = 0; i < 9; i++)
            if (i % 2 == 0) tek += d[i] - '0'; else cift += d[i] - '0';
        var onuncu = ((tek * 7 - cift) % 10 + 10) % 10;
        var onbirinci = (tek + cift + onuncu) % 10;
        return d + onuncu.ToString(Inv) + onbirinci.ToString(Inv);
    }

    /// <summary>Denetim haneleri (mod 97) doğru 26 karakterlik TR IBAN.</summary>
    public static string Iban()
    {
        var bban = Sec(Bankalar) + "0" + Haneler(16);
        var kalan = (int)(BigInteger.Parse(bban + "292700", Inv) % 97);
        return "TR" + (98 - kalan).ToString("00", Inv) + bban;
    }

    /// <summary>İl adıyla biten örnek açık adres.</summary>
    public static string Adres(string il)
        => $"{Sec(Mahalleler)} Mah. {Sec(Caddeler)} Cad. No: {Sayi(1, 120).ToString(Inv)}/{Sayi(1, 12).ToString(Inv)} {il}";

    static string Haneler(int adet)
    {
        var c = new char[adet];
        for (var i = 0; i < adet; i++) c[i] = (char)('0' + Zar.Next(10));
        return new string(c);
    }
}
