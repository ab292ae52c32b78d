namespace ALMERO.Lisans;

/// <summary>Lisans durumunun anlık görüntüsü: durum, lisans yükü, kalan deneme günü ve hesaplandığı gün.</summary>
public sealed record LisansBilgisi(LisansDurumu Durum, LisansYuku? Yuk, int DenemeKalanGun, DateTime Tarih)
{
    /// <summary>Program kullanılabilir mi (lisanslı ya da deneme süresinde).</summary>
    public bool Kullanilabilir => Durum is LisansDurumu.Lisansli or LisansDurumu.Deneme;

    public bool Lisansli => Durum == LisansDurumu.Lisansli;

    public string? Sahip => Yuk?.Sahip;

    public string? LisansNo => Yuk?.LisansNo;

    public DateTime? Bitis => Yuk?.Bitis;

    /// <summary>Deneme sürümünde kullanılabilecek son gün.</summary>
    public DateTime? DenemeSonGunu =>
        Durum == LisansDurumu.Deneme ? Tarih.Date.AddDays(DenemeKalanGun - 1) : null;

    /// <summary>Süreli lisansta bitişe kalan gün; süresiz lisansta null.</summary>
    public int? LisansKalanGun =>
        Yuk?.Bitis is { } bitis ? (int)(bitis.Date - Tarih.Date).TotalDays : null;

    /// <summary>Durumun kullanıcıya gösterilecek kısa özeti.</summary>
    public string Ozet => Durum switch
    {
        LisansDurumu.Lisansli => Yuk?.Bitis is { } bitis
            ? $"Lisanslı • {Yuk.Sahip} • bitiş {bitis:dd.MM.yyyy}"
            : "Lisanslı • " + Yuk?.Sahip + " • Süresiz",
        LisansDurumu.Deneme => $"Deneme sürümü • {DenemeKalanGun} gün kaldı",
        LisansDurumu.DenemeBitti => "Deneme süresi doldu",
        LisansDurumu.LisansBitti => "Lisans süresi doldu",
        _ => string.Empty,
    };
}
