// YEDEK (stand-in): Windows Kayıt Defteri'nin küçük, dosya tabanlı yerine geçeni. Yalnız Windows dışı
// derlemelerde derlenir (src/ALMERO.Lisans.csproj) ve çerçevenin Microsoft.Win32 türlerinin yerini alır;
// Windows'ta gerçek Kayıt Defteri kullanılır. Yalnız kütüphanenin çağırdığı üyeler vardır.
// Anahtarlar klasör, değerler dosyadır: <LocalApplicationData>/KayitDefteri/<kök>/<anahtar yolu>/<değer adı>.
namespace Microsoft.Win32;

internal enum RegistryHive { CurrentUser, LocalMachine }

internal enum RegistryView { Default, Registry64 }

internal static class Registry
{
    public static RegistryKey CurrentUser => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
}

internal sealed class RegistryKey : IDisposable
{
    private readonly string _klasor;

    private RegistryKey(string klasor) => _klasor = klasor;

    /// <summary>Kökün klasörü; görünüm (32/64 bit) dosyada ayrışmaz.</summary>
    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "KayitDefteri", hive.ToString()));

    /// <summary>Alt anahtar yoksa null.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false) =>
        Directory.Exists(AltKlasor(name)) ? new RegistryKey(AltKlasor(name)) : null;

    public RegistryKey CreateSubKey(string subkey) => new(Directory.CreateDirectory(AltKlasor(subkey)).FullName);

    public object? GetValue(string name) => File.Exists(DegerDosyasi(name)) ? File.ReadAllText(DegerDosyasi(name)) : null;

    /// <summary>
    /// Values are stored as invariant text, so GetValue always gives a string, unlike Windows,
    /// which keeps the value's type.
    /// </summary>
    public void SetValue(string name, object value) =>
        File.WriteAllText(DegerDosyasi(name), Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (throwOnMissingValue && !File.Exists(DegerDosyasi(name)))
            throw new ArgumentException($"Değer yok: {name}", nameof(name));
        File.Delete(DegerDosyasi(name));
    }

    public void Dispose() { }

    private string DegerDosyasi(string ad) => Path.Combine(_klasor, ad);

    private string AltKlasor(string yol) =>
        Path.Combine([_klasor, .. yol.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);
}
