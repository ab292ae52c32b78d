namespace ALMERO.Lisans;

/// <summary>Uygulamanın çalışmaya hakkı olup olmadığı.</summary>
public enum LisansDurumu
{
    /// <summary>Geçerli lisans</summary>
    Lisansli,
    /// <summary>Deneme süresi devam ediyor</summary>
    Deneme,
    /// <summary>Deneme bitti, lisans yok</summary>
    DenemeBitti,
    /// <summary>Lisans var ama süresi doldu</summary>
    LisansBitti
}
