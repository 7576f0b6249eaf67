using System;
using CY.Veri;
using CY.Arayuz;

namespace PlakaDefter;

/// <summary>
/// Uygulamanın başlangıç noktası. Sektör tanımını ve komut satırı
/// argümanlarını ortak başlatıcıya verir, çıkış kodunu döndürür.
/// </summary>
public static class Giris {
	[STAThread]
	public static int Main(string[] args) {
		return Baslat.Calistir(new PlakaDefterSektoru(), args);
		}
	}
