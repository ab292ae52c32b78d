using System.Security;
using System.Text;
using Microsoft.Win32;

namespace ALMERO.Lisans;

/// <summary>
/// Lisans Hizmeti'nin HKEY_CURRENT_USER\&lt;yol&gt; altındaki Kayıt Defteri değerleri.
/// Kayıt Defteri hatalarında okuma null döner, yazma ve silme atlanır (dosya işlemlerindeki gibi).
/// </summary>
internal sealed class KayitDefteriDeposu(string yol)
{
    public string? Oku(string ad)
    {
        try
        {
            using var anahtar = Registry.CurrentUser.OpenSubKey(yol);
            // A value of a kind other than string gives null, as does a missing key.
            return anahtar?.GetValue(ad) as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    public void Yaz(string ad, string deger)
    {
        try
        {
            // CreateSubKey makes the key when it is missing, so the first write for a fresh user
            // still lands.
            using var anahtar = Registry.CurrentUser.CreateSubKey(yol);
            anahtar.SetValue(ad, deger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
    }

    public void Sil(string ad)
    {
        try
        {
            // Opened writable because DeleteValue needs write access; a missing key leaves nothing
            // to delete.
            using var anahtar = Registry.CurrentUser.OpenSubKey(yol, writable: true);
            anahtar?.DeleteValue(ad, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { }
    }

    /// <summary>Gizlenmiş "yyyy-MM-dd" tarihi okur; yoksa ya da bozuksa null.</summary>
    public DateTime? TarihOku(string ad) => LisansYuku.TarihCoz(DecodeText(Oku(ad)));

    public void TarihYaz(string ad, DateTime tarih) => Yaz(ad, Gizle(LisansYuku.TarihMetni(tarih)));

    /// <summary>Metni anahtarsız, geri çevrilebilir biçimde gizler (UTF-8 → Base64).</summary>
    public static string Gizle(string metin) => Convert.ToBase64String(Encoding.UTF8.GetBytes(metin));

    /// <summary><see cref="Gizle"/> ile gizlenmiş metni açar; metin yoksa ya da bozuksa null.</summary>
    public static string? DecodeText(string? gizli)
    {
        if (string.IsNullOrWhiteSpace(gizli)) return null;
        // Surrounding whitespace is trimmed first, so a hand-edited value with a trailing newline
        // still decodes.
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(gizli.Trim())); }
        catch (FormatException) { return null; }
    }
}
