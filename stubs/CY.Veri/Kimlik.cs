// CY platformunun yerine geçen küçük çalışan kopya: oturum açmış kullanıcı ve izinleri.
namespace CY.Veri;

/// <summary>Oturumdaki kullanıcı; izinler varlık tanımlarının oku/yaz rol listelerinden gelir.</summary>
public sealed class Kimlik
{
    readonly UygulamaTanimi tanim;

    internal Kimlik(long kullaniciId, string ad, string rol, UygulamaTanimi tanim)
    {
        KullaniciId = kullaniciId;
        Ad = ad;
        Rol = rol;
        this.tanim = tanim;
    }

    /// <summary>Kullanıcı id'si (oturum yoksa 0).</summary>
    public long KullaniciId { get; }

    /// <summary>Ad soyad.</summary>
    public string Ad { get; }

    /// <summary>Rol kodu (yonetici, danisman, usta, depo, muhasebe).</summary>
    public string Rol { get; }

    /// <summary>Yönetici her şeye yetkilidir.</summary>
    public bool Yonetici => KullaniciId > 0 && Rol == "yonetici";

    /// <summary>Varlık için "oku" ya da "yaz" izni; yaz okumayı da kapsar.</summary>
    public bool Izin(string varlik, string islem)
    {
        if (Yonetici) return true;
        if (KullaniciId <= 0 || !tanim.Varliklar.TryGetValue(varlik, out var v)) return false;
        return islem switch
        {
            "yaz" => v.Yaz.Contains(Rol),
            "oku" => v.Yaz.Contains(Rol) || v.Oku.Contains(Rol),
            _ => false,
        };
    }

    /// <summary>Rol verilen rollerden biriyse (ya da yöneticiyse; liste boşsa her oturum) true.</summary>
    public bool RolIzinli(params string[] roller) => Yonetici || (KullaniciId > 0 && (roller.Length == 0 || roller.Contains(Rol)));
}
