using System.Text.Json;

namespace IPSnap;

/// <summary>
/// Inställningarna, sparade som JSON i programmets mapp under användarens AppData.
/// Saknas filen gäller standardvärdena.
/// </summary>
internal sealed class AppSettings
{
    internal static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IPSnap", "settings.json");

    public string ApiKey { get; set; } = "";
    public bool UseWithoutKey { get; set; }
    public bool ShowPreview { get; set; } = true;
    public bool PlaySound { get; set; } = true;
    /// <summary>Uppladdningsadressen; visas inte i inställningsdialogen.</summary>
    public string UploadUrl { get; set; } = "https://snaphost.example/api/upload";

    public static AppSettings Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
