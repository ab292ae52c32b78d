using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;

namespace ALMERO.Lisans;

/// <summary>
/// İmzalanmış lisans anahtarı üreten ve doğrulayan motor.
/// Anahtar biçimi: "CY1.&lt;yük&gt;.&lt;imza&gt;"
///   yük   = base64url(JSON)
///   imza  = base64url(ECDSA-P256 imzası)
/// Doğrulama gömülü AÇIK anahtar (ya da verilen açık anahtar) ile yapılır.
/// </summary>
public static partial class LisansKodlayici
{
    public const string Onek = "CY1";
    public const string TurLisans = "tam";
    public const string TurSifirlama = "sifirlama";

    /// <summary>Programlara GÖMÜLEN AÇIK ANAHTAR (sabit).</summary>
    public const string AcikAnahtar = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEARlASZdbt39ze7w2N4/Hgpg8Hbd5stv+kAMnZ7OtQuPkwOEiEX0l00B1Z8X0dwTUEXJF2xbxdBkg+1zEx1IDng==";

    /// <summary>32 karakterli okunur kod alfabesi — 0/O/1/I kullanılmaz (elle yazılabilirlik).</summary>
    public const string KodAlfabesi = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Null fields are left out of the signed JSON, and relaxed escaping keeps non-ASCII text
    /// readable. Coz verifies the bytes it receives, not a re-serialization, so changing these
    /// options does not invalidate existing keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonAyarlari = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    #region Üretim

    /// <summary>
    /// Lisans anahtarı üretir. <paramref name="gizliAnahtar"/> yalnızca ÜRETİCİ tarafında bulunmalıdır;
    /// programlara asla eklenmez.
    /// </summary>
    public static string Imzala(LisansYuku yuk, string gizliAnahtar)
    {
        ArgumentNullException.ThrowIfNull(yuk);
        // Normalized before signing, so a signed payload always holds the upper-case product code
        // and the dashed machine code.
        yuk.Urun = (yuk.Urun ?? string.Empty).Trim().ToUpperInvariant();
        if (!UrunKoduGecerli(yuk.Urun))
            throw new ArgumentException($"Ürün kodu geçersiz: \"{yuk.Urun}\" (2-4 büyük harf olmalı).", nameof(yuk));
        if (!BilgisayarKoduGecerli(yuk.BilgisayarKodu))
            throw new ArgumentException("Bilgisayar kodu geçersiz (XXXX-XXXX-XXXX-XXXX biçiminde 16 karakter olmalı).", nameof(yuk));
        yuk.BilgisayarKodu = BilgisayarKoduBicimle(yuk.BilgisayarKodu);

        using var ecdsa = ECDsa.Create();
        // The curve is taken from the imported key, not chosen here.
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(gizliAnahtar.Trim()), out _);

        var json = JsonSerializer.SerializeToUtf8Bytes(yuk, JsonAyarlari);
        var imza = ecdsa.SignData(json, HashAlgorithmName.SHA256);
        return $"{Onek}.{B64Url(json)}.{B64Url(imza)}";
    }

    #endregion

    #region Doğrulama

    /// <summary>
    /// Anahtarı gömülü açık anahtarla doğrular ve yükü çözer.
    /// Geçersiz biçim/imza/önek için null döner (istisna fırlatmaz). Ürün eşleşmesi
    /// ve tür denetimi çağıran tarafındadır.
    /// </summary>
    public static LisansYuku? Coz(string? anahtar, string? acikAnahtar = null)
    {
        if (string.IsNullOrWhiteSpace(anahtar)) return null;
        var parcalar = Temizle(anahtar).Split('.');
        // Exactly three dot-separated parts are required; the prefix comparison ignores case.
        if (parcalar.Length != 3 || !string.Equals(parcalar[0], Onek, StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            var json = FromB64Url(parcalar[1]);
            var imza = FromB64Url(parcalar[2]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(acikAnahtar ?? AcikAnahtar), out _);
            if (!ecdsa.VerifyData(json, imza, HashAlgorithmName.SHA256))
                return null;

            return JsonSerializer.Deserialize<LisansYuku>(json, JsonAyarlari);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Geçerli imza + ürün + tür denetimi. <paramref name="tur"/> 'tam' (lisans) veya
    /// 'sifirlama' olmalıdır (kasıtlı ayrım — ikisi karışmaz).
    /// </summary>
    public static LisansYuku? Dogrula(string? anahtar, string urunKodu, string tur = TurLisans, string? acikAnahtar = null)
    {
        var yuk = Coz(anahtar, acikAnahtar);
        if (yuk is null) return null;
        // The type is compared case-sensitively, unlike the product code.
        if (!string.Equals(yuk.Tur, tur, StringComparison.Ordinal)) return null;
        if (!UrunEslesir(yuk.Urun, urunKodu)) return null;
        return yuk;
    }

    #endregion

    #region Kimlik yardımcıları

    /// <summary>Ürün kodu karşılaştırması (baştaki/sondaki boşluk ve büyük/küçük harf duyarsız).</summary>
    public static bool UrunEslesir(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) &&
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Bilgisayar kodu karşılaştırması (tire/boşluk/büyük harf duyarsız).</summary>
    public static bool BilgisayarKoduEslesir(string? a, string? b)
    {
        var x = BilgisayarKoduNormal(a);
        // An empty code never matches, even another empty one, so a payload without a machine code
        // is always rejected.
        return x.Length > 0 && x == BilgisayarKoduNormal(b);
    }

    /// <summary>Yeni ECDSA lisans imzalama anahtar çifti üretir. Yalnızca üretici aracı kullanır.</summary>
    public static (string GizliAnahtarPkcs8, string AcikAnahtarSpki) AnahtarCiftiUret()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>Gizli anahtarın AÇIK anahtarını üretir. Gizli anahtar geçersizse null.</summary>
    public static string? AcikAnahtarTuret(string gizliAnahtar)
    {
        if (string.IsNullOrWhiteSpace(gizliAnahtar)) return null;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(gizliAnahtar.Trim()), out _);
            return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Girilen ÜRETİCİ anahtarı programlara gömülü AÇIK anahtarla eşleşiyor mu.</summary>
    public static bool GizliAnahtarEslesir(string gizliAnahtar) =>
        AcikAnahtarTuret(gizliAnahtar) == AcikAnahtar;

    /// <summary>Ürün kodu kuralı: 2-4 büyük harf.</summary>
    public static bool UrunKoduGecerli(string? kod) =>
        kod is not null && UrunKoduDeseni().IsMatch(kod.Trim());

    [GeneratedRegex("^[A-Z]{2,4}$")]
    private static partial Regex UrunKoduDeseni();

    /// <summary>Bilgisayar kodunu büyük harfe çevirip yalnız ASCII harf ve rakamları bırakır.</summary>
    public static string BilgisayarKoduNormal(string? kod) =>
        new string((kod ?? string.Empty).ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>Bilgisayar kodu geçerli mi: kod alfabesinden 16 karakter.</summary>
    public static bool BilgisayarKoduGecerli(string? kod)
    {
        var n = BilgisayarKoduNormal(kod);
        return n.Length == 16 && n.All(ch => KodAlfabesi.Contains(ch));
    }

    /// <summary>16 karakterli kodu "XXXX-XXXX-XXXX-XXXX" biçimine getirir; diğerlerini kırpılmış büyük harfle döndürür.</summary>
    public static string BilgisayarKoduBicimle(string? kod)
    {
        var n = BilgisayarKoduNormal(kod);
        // A code that is not 16 characters long is returned trimmed and upper-cased, without
        // grouping.
        if (n.Length != 16)
            return (kod ?? string.Empty).Trim().ToUpperInvariant();
        return string.Join("-", Enumerable.Range(0, 4).Select(i => n.Substring(i * 4, 4)));
    }

    #endregion

    #region Kodlama

    /// <summary>Anahtardan boşlukları ve görünmez karakterleri (sıfır genişlikli boşluk, BOM) ayıklar.</summary>
    public static string Temizle(string? anahtar)
    {
        if (anahtar is null) return string.Empty;
        var temiz = new StringBuilder(anahtar.Length);
        foreach (var ch in anahtar)
        {
            // All whitespace, line breaks included, is dropped, so a key that was wrapped or split
            // when pasted still parses.
            if (char.IsWhiteSpace(ch) || ch == '\u200B' || ch == '\uFEFF') continue;
            temiz.Append(ch);
        }
        return temiz.ToString();
    }

    private static string B64Url(byte[] veri) =>
        Convert.ToBase64String(veri).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string metin)
    {
        var b64 = metin.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64Url strips. Length 22 gets 2 '='. A remainder of 1 gets 3
        // '=' and cannot decode, so Convert throws FormatException, which Coz turns into null.
        b64 = b64.PadRight(b64.Length + ((4 - (b64.Length % 4)) % 4), '=');
        return Convert.FromBase64String(b64);
    }

    /// <summary>Bayt dizisinden okunur kod üretir (32 karakterli alfabeden, 16 karaktere kadar, 4'erli gruplar).</summary>
    public static string OkunurKod(byte[] veri, int uzunluk = 16)
    {
        var sb = new StringBuilder();
        int tampon = 0, bits = 0;
        foreach (var b in veri)
        {
            tampon = (tampon << 8) | b;
            bits += 8;
            while (bits >= 5 && sb.Length < uzunluk)
            {
                // Each symbol takes the top 5 unread bits. Two bytes give 16 bits, which is 3
                // symbols with 1 bit carried over.
                sb.Append(KodAlfabesi[(tampon >> (bits - 5)) & 31]);
                bits -= 5;
            }
            tampon &= (1 << bits) - 1;
        }
        var ham = sb.ToString();
        // Groups of four characters; characters beyond a multiple of four are dropped.
        return string.Join("-", Enumerable.Range(0, ham.Length / 4).Select(i => ham.Substring(i * 4, 4)));
    }

    #endregion
}
