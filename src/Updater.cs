using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace IPSnap;

/// <summary>
/// Checks a JSON feed for a newer version and installs it through msiexec.
/// </summary>
internal static class Updater
{
    private const string FeedUrl = "https://snaphost.example/downloads/ipsnap-latest.json";
    /// <summary>
    /// The long timeout covers the MSI download, which shares this client with the feed check.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    internal sealed record UpdateInfo(Version Version, string Url, string? Notes);

    /// <summary>
    /// With no version stamped, any parseable feed version counts as newer.
    /// </summary>
    public static Version CurrentVersion() =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// Returns update info if a newer version is available, otherwise null. Throws when the feed
    /// can't be fetched (offline or a server error).
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            using var resp = await Http.GetAsync(FeedUrl);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var versionStr = root.TryGetProperty("version", out var v) ? v.GetString() : null;
            var url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
            var notes = root.TryGetProperty("notes", out var n) ? n.GetString() : null;
            if (string.IsNullOrWhiteSpace(versionStr) || string.IsNullOrWhiteSpace(url)) return null;
            if (!Version.TryParse(versionStr, out var latest)) return null;
            // Only ever install from our own server, over HTTPS.
            if (!url.StartsWith("https://snaphost.example/", StringComparison.OrdinalIgnoreCase)) return null;
            // Only a strictly greater version is offered. The url was already checked to be
            // non-empty.
            return latest > CurrentVersion() ? new UpdateInfo(latest, url!, notes) : null;
        }
        catch (Exception ex) when (ex is not HttpRequestException and not TaskCanceledException) { return null; }
    }

    /// <summary>Downloads the new MSI and runs it, relaunching the app afterwards.</summary>
    public static async Task<bool> DownloadAndApplyAsync(UpdateInfo info)
    {
        try
        {
            var data = await Http.GetByteArrayAsync(info.Url);
            // The version in the name keeps downloads apart. A repeat of the same version
            // overwrites the file.
            var msiPath = Path.Combine(Path.GetTempPath(), $"IPSnap-{info.Version}-setup-x64.msi");
            await File.WriteAllBytesAsync(msiPath, data);

            // Where the app lives: per-user MSIs install to LocalAppData\Programs\IPSnap.
            var exePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IPSnap", "IPSnap.exe");
            var msiLog = Path.Combine(Path.GetTempPath(), "IPSnap-update.log");
            // A small helper runs the installer with a log and then starts the app again.
            var args = $"/c msiexec /i \"{msiPath}\" /qb /l*v \"{msiLog}\" & start \"\" \"{exePath}\"";
            Process.Start(new ProcessStartInfo("cmd.exe", args)
            {
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // True only means the helper was started, not that the install succeeded. "start \"\""
            // needs the empty title, and "&" relaunches even if msiexec fails.
            return true;
        }
        catch { return false; }
    }
}
