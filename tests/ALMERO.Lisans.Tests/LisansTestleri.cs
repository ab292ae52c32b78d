/*
 * Exercises the licence service and its encoder end to end, each test against its own temporary
 * folder, a registry path with a fresh GUID and a clock moved through _simdi. Keys are signed with
 * one generated pair held for the whole class. Hizmet builds a new service on each call, so state
 * a test sees again must have been persisted to files or the registry. Anahtar builds and signs a
 * payload, and KalanGun moves the clock and then reads the trial days left.
 */
namespace ALMERO.Lisans.Tests;

/// <summary>
/// Lisans Hizmeti, testler için bırakılan iç kurucusuyla kurulur: test anahtar çifti, geçici veri klasörü,
/// teste özel Kayıt Defteri yolu ve testin ilerlettiği saat. Gömülü açık anahtar için anahtar üretilmez.
/// </summary>
public sealed class LisansTestleri : IDisposable
{
    /// <summary>
    /// Generated once for the class, so every test signs with the same private key and the service
    /// verifies with its public half.
    /// </summary>
    private static readonly (string Gizli, string Acik) Cift = LisansKodlayici.AnahtarCiftiUret();
    private static readonly DateTime Baslangic = new(2030, 1, 1);
    private const string Sahip = "Ayşe Yılmaz";

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, which holds
    /// kurulum.dat and the licence file.
    /// </summary>
    private readonly string _veri = Directory.CreateTempSubdirectory("almero-lisans-").FullName;
    private readonly string _kayitYolu = $@"Software\ALMERO.Lisans.Tests\{Guid.NewGuid():N}";
    /// <summary>
    /// Read by the service through the lambda in Hizmet, so assigning it takes effect even for
    /// services already built.
    /// </summary>
    private DateTime _simdi = Baslangic;

    public void Dispose() => Directory.Delete(_veri, recursive: true);

    /// <summary>
    /// The lambda captures this, which is why a held service sees later clock changes.
    /// </summary>
    private LisansHizmeti Hizmet(string urun = "ABC") => new(urun, _veri, _kayitYolu, Cift.Acik, () => _simdi);

    private static string Anahtar(string makine, string urun = "ABC", string tur = LisansKodlayici.TurLisans,
        DateTime? bitis = null, string? gizli = null)
    {
        // The issue date is always Baslangic, and an end date is set only when bitis is given,
        // which otherwise yields an unlimited licence.
        var yuk = new LisansYuku { Urun = urun, Tur = tur, Sahip = Sahip, LisansNo = "L-1", BilgisayarKodu = makine,
            VerilisTarihi = LisansYuku.TarihMetni(Baslangic) };
        if (bitis is { } b) yuk.BitisTarihi = LisansYuku.TarihMetni(b);
        // Passing gizli signs with a foreign private key, so rejection of a wrong signature can be
        // checked.
        return LisansKodlayici.Imzala(yuk, gizli ?? Cift.Gizli);
    }

    /// <summary>
    /// Every call persists trial state, so the order of calls matters. For example, KalanGun(13)
    /// returns 1 because 14 minus 13 days used leaves one.
    /// </summary>
    private int KalanGun(int gun)
    {
        _simdi = Baslangic.AddDays(gun);
        return Hizmet().Durum().DenemeKalanGun;
    }

    // ---- Bilgisayar kodu ----

    [Fact]
    public void BilgisayarKodu_UruneOzgu_Sabit_OkunurKod()
    {
        var kod = LisansHizmeti.BilgisayarKoduHesapla("ABC");
        Assert.Matches("^(.{4}-){3}.{4}$", kod);
        Assert.True(LisansKodlayici.BilgisayarKoduGecerli(kod));
        // The product code is trimmed and upper-cased before hashing, so " abc " yields the same
        // code as "ABC".
        Assert.Equal(kod, Hizmet(" abc ").BilgisayarKodu);
        Assert.NotEqual(kod, LisansHizmeti.BilgisayarKoduHesapla("XYZ"));
    }

    // ---- Üretici: anahtar çifti, imzalama, çözme ----

    [Fact]
    public void AnahtarCifti_AcikAnahtarTuretilir_GomuluAnahtarlaEslesmez()
    {
        var (gizli, acik) = LisansKodlayici.AnahtarCiftiUret();
        // The public key is derived from the private one, and non-Base64 input gives null instead
        // of an exception.
        Assert.Equal(acik, LisansKodlayici.AcikAnahtarTuret(gizli));
        Assert.NotEqual(Cift.Acik, acik);
        Assert.False(LisansKodlayici.GizliAnahtarEslesir(gizli));
        Assert.Null(LisansKodlayici.AcikAnahtarTuret("bozuk"));
        Assert.Null(LisansKodlayici.AcikAnahtarTuret(Convert.ToBase64String(new byte[16])));
    }

    [Fact]
    public void Imzala_CozVeDogrulaYukuVerir()
    {
        var makine = LisansHizmeti.BilgisayarKoduHesapla("ABC");
        // The payload gets a lowercase machine code without dashes and a padded lowercase product,
        // and Coz returns both normalized, as the tuple below checks.
        var anahtar = Anahtar(makine.Replace("-", "").ToLowerInvariant(), urun: " abc ");
        // The key has dot-separated parts: the prefix, the payload and the signature, which is
        // split at dots further down.
        Assert.StartsWith("CY1.", anahtar);

        var yuk = LisansKodlayici.Coz(anahtar, Cift.Acik);
        Assert.Equal(("ABC", LisansKodlayici.TurLisans, Sahip, makine), (yuk!.Urun, yuk.Tur, yuk.Sahip, yuk.BilgisayarKodu));
        Assert.NotNull(LisansKodlayici.Dogrula(anahtar, "abc", LisansKodlayici.TurLisans, Cift.Acik));
    }

    [Fact]
    public void Imzala_VeCoz_HataYollari()
    {
        var makine = LisansHizmeti.BilgisayarKoduHesapla("ABC");
        Assert.Throws<ArgumentException>(() => Anahtar(makine, urun: "A1"));
        Assert.Throws<ArgumentException>(() => Anahtar("ABCD-EFGH-JKLM"));

        var anahtar = Anahtar(makine);
        var parca = anahtar.Split('.');
        var baskaYuk = Anahtar(makine, bitis: Baslangic.AddYears(9)).Split('.')[1];
        // Pairing another key's payload with this signature must fail verification.
        Assert.Null(LisansKodlayici.Coz($"CY1.{baskaYuk}.{parca[2]}", Cift.Acik));
        Assert.Null(LisansKodlayici.Coz($"XY1.{parca[1]}.{parca[2]}", Cift.Acik));
        Assert.Null(LisansKodlayici.Coz("CY1.@@.@@", Cift.Acik));
        // Without an explicit public key, Coz uses the embedded one, which does not match the test
        // pair.
        Assert.Null(LisansKodlayici.Coz(anahtar));
        // Dogrula also requires the expected type and product.
        Assert.Null(LisansKodlayici.Dogrula(anahtar, "ABC", LisansKodlayici.TurSifirlama, Cift.Acik));
        Assert.Null(LisansKodlayici.Dogrula(anahtar, "XYZ", LisansKodlayici.TurLisans, Cift.Acik));
    }

    // ---- Durum ve deneme süresi ----

    [Fact]
    public void Durum_TazeKurulumOnDortGunlukDeneme()
    {
        var durum = Hizmet().Durum();
        Assert.Equal(LisansDurumu.Deneme, durum.Durum);
        Assert.Equal("Deneme sürümü • 14 gün kaldı", durum.Ozet);
        // The trial counts its first day, so 14 days end on start plus 13.
        Assert.Equal(Baslangic.AddDays(13), durum.DenemeSonGunu);
        Assert.True(durum.Kullanilabilir);
    }

    [Fact]
    public void Durum_OnDortGunSonraDenemeBiter()
    {
        Assert.Equal(14, KalanGun(0));
        Assert.Equal(1, KalanGun(13));
        _simdi = Baslangic.AddDays(14);
        var durum = Hizmet().Durum();
        Assert.Equal(LisansDurumu.DenemeBitti, durum.Durum);
        Assert.Equal("Deneme süresi doldu", durum.Ozet);
        Assert.False(durum.Kullanilabilir);
    }

    [Fact]
    public void Durum_SaatGeriAlinincaGunGeriGelmez()
    {
        // Going from day 10 back to day 2 still leaves 4, so the count does not follow the clock
        // backwards.
        Assert.Equal(14, KalanGun(0));
        Assert.Equal(4, KalanGun(10));
        Assert.Equal(4, KalanGun(2));
        Assert.Equal(5, KalanGun(9)); // bir günlük geri alma hoş görülür

        // Saat hep geri alınıp kullanılan gün sayısı 15'i aşınca deneme biter.
        for (var gun = -20; gun < -9; gun++) KalanGun(gun);
        // The loop leaves the clock at day -10, still in trial, and one more day pushes days used
        // past 15.
        Assert.Equal(LisansDurumu.Deneme, Hizmet().Durum().Durum);
        _simdi = Baslangic.AddDays(-9);
        Assert.Equal(LisansDurumu.DenemeBitti, Hizmet().Durum().Durum);
    }

    [Fact]
    public void DenemeBaslangici_IkiKaydinEnEskisi()
    {
        var kurulum = Path.Combine(_veri, "kurulum.dat");
        KalanGun(0);
        File.Delete(kurulum);
        // With the file deleted, day 5 still gives 9 from the registry copy, and the file is
        // written again.
        Assert.Equal(9, KalanGun(5));
        Assert.True(File.Exists(kurulum));

        File.WriteAllText(kurulum, KayitDefteriDeposu.Gizle(LisansYuku.TarihMetni(Baslangic.AddDays(-3))));
        // An earlier start in the file wins: 14 minus (5 - (-3)) = 6.
        Assert.Equal(6, KalanGun(5));
        File.WriteAllText(kurulum, "bozuk*metin");
        // Unreadable file content is ignored, and the earlier start survives in the other record.
        Assert.Equal(6, KalanGun(5));
    }

    // ---- Etkinleştirme ----

    [Fact]
    public void Etkinlestir_LisansliOlur_KayitDefteriKopyasiKalir()
    {
        var hizmet = Hizmet();
        // Spaces, zero-width characters and the line break are stripped before checking, and null
        // means success.
        Assert.Null(hizmet.Etkinlestir(" " + Anahtar(hizmet.BilgisayarKodu, bitis: Baslangic.AddDays(30)) + "\u200B\r\n"));

        var durum = hizmet.Durum();
        Assert.Equal(LisansDurumu.Lisansli, durum.Durum);
        Assert.Equal($"Lisanslı • {Sahip} • bitiş 31.01.2030", durum.Ozet);
        Assert.Equal(30, durum.LisansKalanGun);
        Assert.Null(durum.DenemeSonGunu);

        // After the file is deleted, a new service finds the licence in the registry and rewrites
        // the file.
        File.Delete(hizmet.LisansDosyasi);
        Assert.Equal(LisansDurumu.Lisansli, Hizmet().Durum().Durum);
        Assert.True(File.Exists(hizmet.LisansDosyasi));
    }

    [Fact]
    public void Etkinlestir_SuresizLisans()
    {
        var hizmet = Hizmet();
        Assert.Null(hizmet.Etkinlestir(Anahtar(hizmet.BilgisayarKodu)));
        var durum = hizmet.Durum();
        Assert.Equal($"Lisanslı • {Sahip} • Süresiz", durum.Ozet);
        // Without an end date there are no remaining days to report.
        Assert.Null(durum.LisansKalanGun);
    }

    [Fact]
    public void Etkinlestir_HataYanitlari()
    {
        var hizmet = Hizmet();
        var makine = hizmet.BilgisayarKodu;
        const string gecersiz = "Lisans anahtarı geçersiz. Anahtarı eksiksiz kopyaladığınızdan emin olun.";

        Assert.Equal("Lisans anahtarını yapıştırın.", hizmet.Etkinlestir(" \u200B\uFEFF "));
        Assert.Equal(gecersiz, hizmet.Etkinlestir("CY1.abc.def"));
        // A wrong signature and an unknown type both get the generic message, while a reset code,
        // another product, another machine and an expired key each get their own.
        Assert.Equal(gecersiz, hizmet.Etkinlestir(Anahtar(makine, gizli: LisansKodlayici.AnahtarCiftiUret().GizliAnahtarPkcs8)));
        Assert.Equal(gecersiz, hizmet.Etkinlestir(Anahtar(makine, tur: "deneme")));
        Assert.StartsWith("Bu bir şifre sıfırlama kodu", hizmet.Etkinlestir(Anahtar(makine, tur: LisansKodlayici.TurSifirlama)));
        Assert.Equal("Bu lisans anahtarı başka bir program için üretilmiş (ürün kodu: XYZ).\nBu programın ürün kodu: ABC",
            hizmet.Etkinlestir(Anahtar(makine, urun: "XYZ")));
        Assert.Equal($"Bu lisans anahtarı başka bir bilgisayar için üretilmiş.\nBu bilgisayarın kodu: {makine}",
            hizmet.Etkinlestir(Anahtar("AAAA-AAAA-AAAA-AAAA")));
        Assert.Equal("Bu lisans anahtarının süresi 31.12.2029 tarihinde dolmuş.",
            hizmet.Etkinlestir(Anahtar(makine, bitis: Baslangic.AddDays(-1))));

        // Başka bilgisayarın anahtarı dosyaya elle konsa da lisans sayılmaz.
        File.WriteAllText(hizmet.LisansDosyasi, Anahtar("AAAA-AAAA-AAAA-AAAA"));
        // Durum checks the machine code again, so a foreign key in the file falls back to the
        // trial.
        Assert.Equal(LisansDurumu.Deneme, hizmet.Durum().Durum);
    }

    [Fact]
    public void Durum_LisansBitisiGecinceLisansBitti()
    {
        var hizmet = Hizmet();
        Assert.Null(hizmet.Etkinlestir(Anahtar(hizmet.BilgisayarKodu, bitis: Baslangic.AddDays(30))));
        // The licence holds through its end day and lapses the day after.
        _simdi = Baslangic.AddDays(30);
        Assert.Equal(LisansDurumu.Lisansli, hizmet.Durum().Durum);
        _simdi = Baslangic.AddDays(31);
        var durum = hizmet.Durum();
        Assert.Equal(LisansDurumu.LisansBitti, durum.Durum);
        Assert.Equal("Lisans süresi doldu", durum.Ozet);
        Assert.False(durum.Kullanilabilir);
    }

    // ---- Sıfırlama kodu ----

    [Fact]
    public void SifirlamaKodu_UcGunGecerli()
    {
        var hizmet = Hizmet();
        var kod = Anahtar(hizmet.BilgisayarKodu, tur: LisansKodlayici.TurSifirlama);
        Assert.True(hizmet.SifirlamaKoduGecerli(kod));
        // A reset code is accepted at day 3 and refused at day 4.
        _simdi = Baslangic.AddDays(3);
        Assert.Null(hizmet.SifirlamaKoduDogrula(kod));
        _simdi = Baslangic.AddDays(4);
        Assert.StartsWith("Bu sıfırlama kodunun süresi dolmuş", hizmet.SifirlamaKoduDogrula(kod));
    }

    [Fact]
    public void SifirlamaKodu_Reddedilenler()
    {
        var hizmet = Hizmet();
        // A licence-type key is refused as a reset code with the generic message.
        Assert.Equal("Sıfırlama kodu geçersiz. Kodu eksiksiz kopyaladığınızdan emin olun.",
            hizmet.SifirlamaKoduDogrula(Anahtar(hizmet.BilgisayarKodu)));
        Assert.False(hizmet.SifirlamaKoduGecerli(null));
        Assert.Equal("Bu sıfırlama kodu başka bir program için üretilmiş.",
            hizmet.SifirlamaKoduDogrula(Anahtar(hizmet.BilgisayarKodu, urun: "XYZ", tur: LisansKodlayici.TurSifirlama)));
        Assert.StartsWith("Bu sıfırlama kodu başka bir bilgisayar için üretilmiş.",
            hizmet.SifirlamaKoduDogrula(Anahtar("AAAA-AAAA-AAAA-AAAA", tur: LisansKodlayici.TurSifirlama)));
    }

    // ---- Kaldırma ----

    [Fact]
    public void LisansiKaldir_DenemeyeDoner()
    {
        var hizmet = Hizmet();
        Assert.Null(hizmet.Etkinlestir(Anahtar(hizmet.BilgisayarKodu)));
        hizmet.LisansiKaldir();
        Assert.False(File.Exists(hizmet.LisansDosyasi));
        Assert.Equal("Deneme sürümü • 14 gün kaldı", Hizmet().Durum().Ozet);
    }

    // ---- Kod kuralları ----

    [Fact]
    public void KodKurallari()
    {
        // Whitespace, zero-width spaces and byte-order marks are removed anywhere in the text, and
        // null gives an empty string.
        Assert.Equal("CY1.ab.cd", LisansKodlayici.Temizle(" CY1.a b\t.\u200Bcd\uFEFF\r\n"));
        Assert.Equal(string.Empty, LisansKodlayici.Temizle(null));

        Assert.Equal("ABCD-EFGH-JKLM-NPQR", LisansKodlayici.BilgisayarKoduBicimle(" abcd efgh-jklmnpqr"));
        // A short input is only trimmed and upper-cased, not regrouped.
        Assert.Equal("AB-12", LisansKodlayici.BilgisayarKoduBicimle(" ab-12 "));
        Assert.True(LisansKodlayici.BilgisayarKoduGecerli("abcd-efgh-jklm-npqr"));
        // 0 is not in the alphabet, and three groups are too few.
        Assert.False(LisansKodlayici.BilgisayarKoduGecerli("ABCD-EFGH-JKLM-NPQ0"));
        Assert.False(LisansKodlayici.BilgisayarKoduGecerli("ABCD-EFGH-JKLM-NPQ"));

        // Product codes are checked after trimming and must be 2 to 4 upper-case letters.
        // Lowercase is rejected here, and the constructor throws on an invalid code.
        Assert.True(LisansKodlayici.UrunKoduGecerli(" AB "));
        Assert.True(LisansKodlayici.UrunKoduGecerli("ABCD"));
        Assert.False(LisansKodlayici.UrunKoduGecerli("A"));
        Assert.False(LisansKodlayici.UrunKoduGecerli("ABCDE"));
        Assert.False(LisansKodlayici.UrunKoduGecerli("ab"));
        Assert.Throws<ArgumentException>(() => Hizmet("A1"));

        // 5 bitlik gruplar 0..15 → alfabenin ilk 16 harfi; 16 karakterden sonrası kesilir.
        Assert.Equal("ABCD-EFGH-JKLM-NPQR",
            LisansKodlayici.OkunurKod([0x00, 0x44, 0x32, 0x14, 0xC7, 0x42, 0x54, 0xB6, 0x35, 0xCF]));
        // All-one bytes give 5-bit groups of 31, which map to 9, and 32 bytes give more than 16
        // groups, so the output is cut.
        Assert.Equal("9999-9999-9999-9999", LisansKodlayici.OkunurKod(Enumerable.Repeat((byte)0xFF, 32).ToArray()));
    }
}
