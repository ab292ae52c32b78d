using System.Text.Json.Serialization;

namespace ALMERO.Lisans;

/// <summary>Lisans dosyasının içindeki yük.</summary>
public sealed class LisansYuku
{
    [JsonPropertyName("urun")]
    public string Urun { get; set; } = string.Empty;

    [JsonPropertyName("tur")]
    public string Tur { get; set; } = "tam";

    [JsonPropertyName("no")]
    public string LisansNo { get; set; }

    [JsonPropertyName("ad")]
    public string Sahip { get; set; } = string.Empty;

    /// <summary>Bilgisayarın parmak izi.</summary>
    [JsonPropertyName("mk")]
    public string BilgisayarKodu { get; set; } = string.Empty;

    [JsonPropertyName("vt")]
    public string VerilisTarihi { get; set; } = TarihMetni(System.DateTime.Today);

    /// <summary>Boşsa lisans süresizdir.</summary>
    [JsonPropertyName("bt")]
    public string BitisTarihi { get; set; }

    [JsonIgnore]
    public System.DateTime? Bitis => TarihCoz(BitisTarihi);

    [JsonIgnore]
    public System.DateTime? Verilis => TarihCoz(VerilisTarihi);

    [JsonIgnore]
    public bool Suresiz => Bitis is null;

    public static string TarihMetni(System.DateTime tarih) => tarih.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    internal static System.DateTime? TarihCoz(string metin) =>
        System.DateTime.TryParseExact(metin, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var sonuc)
            ? sonuc : null;
}
