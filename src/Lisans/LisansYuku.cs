/*
 * Holds the JSON-mapped fields of a licence payload, keeping dates as invariant yyyy-MM-dd strings
 * and reading them back through TarihCoz.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace ALMERO.Lisans;

/// <summary>Lisans dosyasının içindeki yük.</summary>
public sealed class LisansYuku
{
    [JsonPropertyName("urun")]
    public string Urun { get; set; } = string.Empty;

    [JsonPropertyName("tur")]
    public string Tur { get; set; } = LisansKodlayici.TurLisans;

    [JsonPropertyName("no")]
    public string LisansNo { get; set; }

    [JsonPropertyName("ad")]
    public string Sahip { get; set; } = string.Empty;

    /// <summary>Bilgisayarın parmak izi.</summary>
    [JsonPropertyName("mk")]
    public string BilgisayarKodu { get; set; } = string.Empty;

    [JsonPropertyName("vt")]
    public string VerilisTarihi { get; set; } = TarihMetni(DateTime.Today);

    /// <summary>Boşsa lisans süresizdir.</summary>
    [JsonPropertyName("bt")]
    public string BitisTarihi { get; set; }

    [JsonIgnore]
    public DateTime? Bitis => TarihCoz(BitisTarihi);

    [JsonIgnore]
    public DateTime? Verilis => TarihCoz(VerilisTarihi);

    /// <summary>
    /// Any BitisTarihi that TarihCoz rejects, including null or empty, makes the licence count as
    /// unlimited.
    /// </summary>
    [JsonIgnore]
    public bool Suresiz => Bitis is null;

    public static string TarihMetni(DateTime tarih) => tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts only the exact four-digit year, two-digit month and two-digit day form, so values
    /// written by TarihMetni round-trip; anything else yields null instead of throwing.
    /// </summary>
    internal static DateTime? TarihCoz(string metin) =>
        DateTime.TryParseExact(metin, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var sonuc)
            ? sonuc : null;
}
