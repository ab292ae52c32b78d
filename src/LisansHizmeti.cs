using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ALMERO.Lisans;

/// <summary>
/// Lisans durumu: deneme/lisanslı ayrımı, etkinleştirme ve doğrulama.
/// Lisans anahtarı veri klasöründeki 'lisans.key' dosyasında ve Kayıt Defteri'nde tutulur;
/// dosyadaki anahtar kullanılamazsa Kayıt Defteri'ndeki kopya kullanılır.
/// <para>
/// Deneme başlangıcı, Kayıt Defteri'ndeki ve veri klasöründeki kurulum kayıtlarının EN ESKİSİDİR.
/// </para>
/// </summary>
public sealed class LisansHizmeti
{
    public const int DenemeGunu = 14;
    public const int SifirlamaKoduGecerlilikGunu = 3;

    public const string KayitDefteriKoku = @"Software\SelsaNex";
    public const string LisansDosyaAdi = "lisans.key";
    internal const string KurulumDosyaAdi = "kurulum.dat";

    private readonly string _acikAnahtar;
    private readonly Func<DateTime> _saat;
    private readonly KayitDefteriDeposu _kayit;
    private string? _bilgisayarKodu;

    public LisansHizmeti(string urunKodu, string veriKlasoru)
        : this(urunKodu, veriKlasoru, null, null, null) { }

    /// <summary>
    /// Test ve özel kurulumlar için tam denetim: Kayıt Defteri yolu, açık anahtar ve
    /// zaman kaynağı verilerek Lisans Hizmeti kurulabilir.
    /// </summary>
    internal LisansHizmeti(string urunKodu, string veriKlasoru, string? kayitDefteriYolu, string? acikAnahtar, Func<DateTime>? saat)
    {
        // Normalizing first means " ab " becomes "AB", so the registry path and the machine code
        // never differ by case or spacing.
        var kod = (urunKodu ?? string.Empty).Trim().ToUpperInvariant();
        if (!LisansKodlayici.UrunKoduGecerli(kod))
            throw new ArgumentException($"Ürün kodu geçersiz: \"{urunKodu}\" (2-4 büyük harf olmalı).", nameof(urunKodu));
        ArgumentException.ThrowIfNullOrWhiteSpace(veriKlasoru);

        UrunKodu = kod;
        VeriKlasoru = veriKlasoru;
        LisansDosyasi = Path.Combine(veriKlasoru, LisansDosyaAdi);
        // Each product gets its own registry subkey, so the trial and licence records of different
        // products stay apart.
        KayitDefteriYolu = kayitDefteriYolu ?? $@"{KayitDefteriKoku}\{kod}";
        _kayit = new KayitDefteriDeposu(KayitDefteriYolu);
        _acikAnahtar = acikAnahtar ?? LisansKodlayici.AcikAnahtar;
        _saat = saat ?? (() => DateTime.Now);
    }

    public string UrunKodu { get; }
    public string VeriKlasoru { get; }
    public string LisansDosyasi { get; }
    public string KayitDefteriYolu { get; }

    /// <summary>Bu bilgisayarın bu ürün için lisans kodu.</summary>
    public string BilgisayarKodu => _bilgisayarKodu ??= BilgisayarKoduHesapla(UrunKodu);

    /// <summary>
    /// Ürün kodu, Windows MachineGuid (okunamazsa bilgisayar adı) ve işlemci tanımından
    /// 16 karakterlik okunur bilgisayar kodu türetir.
    /// </summary>
    public static string BilgisayarKoduHesapla(string urunKodu)
    {
        var urun = (urunKodu ?? string.Empty).Trim().ToUpperInvariant();
        string makine;
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var anahtar = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value falls back to the machine name, so a code can
            // always be computed; in that case it changes if the computer is renamed.
            makine = anahtar?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            makine = Environment.MachineName;
        }
        var islemci = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty;
        // The hash gives 32 bytes, which is more than enough bits for the 16 characters OkunurKod
        // keeps.
        return LisansKodlayici.OkunurKod(SHA256.HashData(Encoding.UTF8.GetBytes($"ALMERO|{urun}|{makine}|{islemci}")));
    }

    public LisansBilgisi Durum()
    {
        // Evaluated on every status query, so each query also moves the stored last seen day
        // forward.
        var bugun = EtkinBugun();
        var lisans = GecerliLisans();
        if (lisans is not null)
        {
            // An expired licence still carries its payload, so callers can show the owner and the
            // end date; the trial is not consulted then.
            if (lisans.Bitis is { } bitis && bitis.Date < bugun)
                return new LisansBilgisi(LisansDurumu.LisansBitti, lisans, 0, bugun);
            return new LisansBilgisi(LisansDurumu.Lisansli, lisans, 0, bugun);
        }

        var dBaslangic = DenemeBaslangici(bugun);
        // A start date later than today gives a negative span; clamping it to zero keeps the
        // result at 14 days or fewer. Example: start 01.03, today 05.03 gives 4 used and 10 left.
        var kullanilan = Math.Max(0, (int)(bugun - dBaslangic).TotalDays);
        var kalan = DenemeGunu - kullanilan;
        // Counting distinct days of use ends the trial once the counter passes 15, even when
        // calendar days remain. Repeated calls on the same day do not raise the counter.
        if (KullanimGunuSayaci() > 15) kalan = 0;

        return kalan <= 0
            ? new LisansBilgisi(LisansDurumu.DenemeBitti, null, 0, bugun)
            : new LisansBilgisi(LisansDurumu.Deneme, null, kalan, bugun);
    }

    /// <summary>
    /// Lisans anahtarını doğrular ve etkinleştirir. Hata durumunda Türkçe açıklama,
    /// başarıda null döner.
    /// </summary>
    public string? Etkinlestir(string anahtar)
    {
        var temiz = LisansKodlayici.Temizle(anahtar);
        if (temiz.Length == 0)
            return "Lisans anahtarını yapıştırın.";

        var yuk = LisansKodlayici.Coz(temiz, _acikAnahtar);
        if (yuk is null)
            return "Lisans anahtarı geçersiz. Anahtarı eksiksiz kopyaladığınızdan emin olun.";
        // Reset codes are signed with the same key, so the type check is the only thing keeping a
        // reset code from activating a licence.
        if (yuk.Tur == LisansKodlayici.TurSifirlama)
            return "Bu bir şifre sıfırlama kodu; lisans anahtarı değil. Giriş ekranındaki \"Şifremi unuttum\" bölümünde kullanın.";
        if (yuk.Tur != LisansKodlayici.TurLisans)
            return "Lisans anahtarı geçersiz. Anahtarı eksiksiz kopyaladığınızdan emin olun.";
        if (!LisansKodlayici.UrunEslesir(yuk.Urun, UrunKodu))
            return "Bu lisans anahtarı başka bir program için üretilmiş"
                + (string.IsNullOrWhiteSpace(yuk.Urun) ? "." : $" (ürün kodu: {yuk.Urun}).")
                + $"\nBu programın ürün kodu: {UrunKodu}";
        if (!LisansKodlayici.BilgisayarKoduEslesir(yuk.BilgisayarKodu, BilgisayarKodu))
            return $"Bu lisans anahtarı başka bir bilgisayar için üretilmiş.\nBu bilgisayarın kodu: {BilgisayarKodu}";
        // Uses the guarded day, so turning the clock back more than one day does not make an
        // expired key accepted.
        if (yuk.Bitis is { } bitis && bitis.Date < EtkinBugun())
            return $"Bu lisans anahtarının süresi {bitis:dd.MM.yyyy} tarihinde dolmuş.";

        // Both copies are written so that either one alone can restore the licence; a failed file
        // write is swallowed and the registry copy is still written.
        LisansDosyasinaYaz(temiz);
        _kayit.Yaz("Lisans", temiz);
        return null;
    }

    /// <summary>
    /// Sıfırlama kodunu doğrular (ürün + bu bilgisayar + 3 gün geçerlilik).
    /// Hata durumunda Türkçe açıklama, başarıda null döner.
    /// </summary>
    public string? SifirlamaKoduDogrula(string? kod)
    {
        var yuk = LisansKodlayici.Coz(kod, _acikAnahtar);
        if (yuk is null || yuk.Tur != LisansKodlayici.TurSifirlama)
            return "Sıfırlama kodu geçersiz. Kodu eksiksiz kopyaladığınızdan emin olun.";
        if (!LisansKodlayici.UrunEslesir(yuk.Urun, UrunKodu))
            return "Bu sıfırlama kodu başka bir program için üretilmiş.";
        if (!LisansKodlayici.BilgisayarKoduEslesir(yuk.BilgisayarKodu, BilgisayarKodu))
            return $"Bu sıfırlama kodu başka bir bilgisayar için üretilmiş.\nBu bilgisayarın kodu: {BilgisayarKodu}";
        DateTime verilis;
        if (yuk.Verilis is { } d)
            verilis = d;
        else
            return "Sıfırlama kodu geçersiz.";
        // Counted in whole days from the issue day: issued 10.05, still accepted on 13.05 (3),
        // rejected on 14.05 (4 > 3).
        if ((EtkinBugun() - verilis.Date).TotalDays > SifirlamaKoduGecerlilikGunu)
            return $"Bu sıfırlama kodunun süresi dolmuş (kod {SifirlamaKoduGecerlilikGunu} gün geçerlidir). Yeni kod isteyin.";
        return null;
    }

    /// <summary>Geçerli bir sıfırlama kodu mu (ürün + bu bilgisayar + 3 gün geçerlilik)?</summary>
    public bool SifirlamaKoduGecerli(string? kod) => SifirlamaKoduDogrula(kod) is null;

    /// <summary>Etkinleştirilmiş lisansı kaldırır.</summary>
    public void LisansiKaldir()
    {
        // File errors are ignored so that the registry copy is still removed.
        try { if (File.Exists(LisansDosyasi)) File.Delete(LisansDosyasi); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _kayit.Sil("Lisans");
    }

    /// <summary>
    /// Etkin "bugün": sistem saati son görülen günden bir günden fazla geri alınmışsa
    /// son görülen gün kullanılır; ileri giden gün kaydedilir.
    /// </summary>
    private DateTime EtkinBugun()
    {
        var bugun = _saat().Date;
        var son = _kayit.TarihOku("SonGorulme");
        // A one-day step back is tolerated; anything further pins the day to the last seen day.
        // Example: last seen 10.05 and clock 08.05 gives 10.05, while clock 09.05 is used as is.
        if (son is { } s && bugun < s.AddDays(-1))
            bugun = s;
        // Only forward moves are stored, so the stored last seen day never decreases.
        if (son is null || bugun > son)
            _kayit.TarihYaz("SonGorulme", bugun);
        return bugun;
    }

    /// <summary>Programın kullanıldığı farklı günlerin sayacı; her yeni günde bir artar.</summary>
    private int KullanimGunuSayaci()
    {
        var bugun = _saat().Date;
        var son = _kayit.TarihOku("SonKullanim");
        // A missing or unparsable value leaves the counter at 0, and a negative value is clamped,
        // so counting restarts at 1.
        int.TryParse(KayitDefteriDeposu.DecodeText(_kayit.Oku("KullanimGunu")), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sayac);
        if (son is null || son.Value != bugun)
        {
            sayac = Math.Max(0, sayac) + 1;
            _kayit.Yaz("KullanimGunu", KayitDefteriDeposu.Gizle(sayac.ToString(CultureInfo.InvariantCulture)));
            _kayit.TarihYaz("SonKullanim", bugun);
        }
        return sayac;
    }

    /// <summary>
    /// Deneme süresi başlangıcı: Kayıt Defteri ve veri klasöründeki kurulum kayıtlarının en eski tarihidir;
    /// hiçbiri yoksa bugün. Bulunan tarih eksik ya da farklı olan kayda geri yazılır.
    /// </summary>
    private DateTime DenemeBaslangici(DateTime bugun)
    {
        var kayitDefteri = _kayit.TarihOku("Kurulum");
        var dosyaTarihi = LisansYuku.TarihCoz(KayitDefteriDeposu.DecodeText(DosyaOku(Path.Combine(VeriKlasoru, KurulumDosyaAdi))));

        var tarihler = new[] { kayitDefteri, dosyaTarihi }
            .Where(t => t.HasValue).Select(t => t!.Value.Date).ToList();
        // Taking the earliest date means removing only one of the two records cannot restart the
        // trial. With neither record present, today becomes the start and is written to both.
        var dBaslangic = tarihler.Count > 0 ? tarihler.Min() : bugun;

        // Both records are rewritten whenever they differ from the chosen start, which brings them
        // back in line after one of them is lost or altered.
        if (kayitDefteri != dBaslangic)
            _kayit.TarihYaz("Kurulum", dBaslangic);
        if (dosyaTarihi != dBaslangic)
            DosyaYaz(Path.Combine(VeriKlasoru, KurulumDosyaAdi), KayitDefteriDeposu.Gizle(LisansYuku.TarihMetni(dBaslangic)));

        return dBaslangic;
    }

    /// <summary>Kullanılabilir lisans: lisans.key → KayıtDefteri sırasıyla (yalnız bu bilgisayar kodu eşleşirse).</summary>
    private LisansYuku? GecerliLisans()
    {
        var dosya = DosyaOku(LisansDosyasi);
        var dosyaLisans = UygunLisans(dosya);
        if (dosyaLisans is not null)
            return dosyaLisans;

        var kayitDefteri = _kayit.Oku("Lisans");
        var kayitDefteriLisans = UygunLisans(kayitDefteri);
        // The file is rebuilt from the registry only when it is missing or empty; a file that is
        // present but unusable is left as it is.
        if (kayitDefteriLisans is not null && string.IsNullOrWhiteSpace(dosya))
            LisansDosyasinaYaz(LisansKodlayici.Temizle(kayitDefteri));

        return kayitDefteriLisans;
    }

    /// <summary>Anahtar bu ürün için geçerli bir tam lisanssa ve bu bilgisayara aitse yükünü döndürür.</summary>
    private LisansYuku? UygunLisans(string? anahtar)
    {
        var yuk = LisansKodlayici.Dogrula(anahtar, UrunKodu, LisansKodlayici.TurLisans, _acikAnahtar);
        if (yuk is null || !LisansKodlayici.BilgisayarKoduEslesir(yuk.BilgisayarKodu, BilgisayarKodu))
            return null;
        return yuk;
    }

    private void LisansDosyasinaYaz(string anahtar)
    {
        DosyaYaz(LisansDosyasi, anahtar);
    }

    private static string? DosyaOku(string yol)
    {
        try { return File.Exists(yol) ? File.ReadAllText(yol, Encoding.UTF8) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void DosyaYaz(string yol, string icerik)
    {
        try
        {
            var dir = Path.GetDirectoryName(yol);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(yol, icerik, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
