// Örnek: programın lisans modülünü nasıl kullandığı.
// Kullanım: dotnet run --project ornek -- [ürün kodu] [veri klasörü] [lisans anahtarı]
using ALMERO.Lisans;

var urunKodu = args.Length > 0 ? args[0] : "ORN";
var veriKlasoru = args.Length > 1 ? args[1]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ALMERO", urunKodu);

var lisans = new LisansHizmeti(urunKodu, veriKlasoru);
Console.WriteLine($"Bilgisayar kodu: {lisans.BilgisayarKodu}");

// Etkinlestir returns null on success and an error message otherwise, so the fallback text prints
// only on success.
if (args.Length > 2)
    Console.WriteLine(lisans.Etkinlestir(args[2]) ?? "Lisans etkinleştirildi.");

Console.WriteLine(lisans.Durum().Ozet);
