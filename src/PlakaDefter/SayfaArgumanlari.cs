namespace PlakaDefter;

// Sayfa parametre kayıtları: özellik adları olduğu gibi SayfaBaglami.Parametreler anahtarı olur (bilerek küçük harfli).

/// <summary>hizli-kabul sayfasına plaka verir (<c>plaka</c>).</summary>
public sealed record PlateArg<T>(T plaka);

/// <summary>teklif-onay ve teslim sayfalarına iş emri id'si verir (<c>ie</c>).</summary>
public sealed record WorkOrderIdArg<T>(T ie);

/// <summary>teklif-onay sayfasına teklif id'si verir (<c>teklif</c>).</summary>
public sealed record QuoteIdArg<T>(T teklif);

/// <summary>hizli-kabul sayfasına randevu id'si verir (<c>randevu</c>).</summary>
public sealed record AppointmentIdArg<T>(T randevu);

/// <summary>usta-ekrani sayfasına personel id'si verir (<c>usta</c>).</summary>
public sealed record MechanicIdArg<T>(T usta);

/// <summary>hatirlatma-merkezi sayfasına sekme kodu ve gün aralığı verir (<c>sekme</c>, <c>gun</c>).</summary>
public sealed record ReminderArgs<T1, T2>(T1 sekme, T2 gun);

/// <summary>parca-takip sayfasına süzgeç verir (<c>durum</c>: bekleyen, siparis, hepsi).</summary>
public sealed record PartOrderArg<T>(T durum);
