/*
 * The manifest is the maker's description of what can be fetched: the announcement and links the
 * app shows, the app update and the download engine's parts. Refresh fetches it and keeps a copy in
 * AppPaths.ManifestFile, which Current reads on first use so the app works offline with the last
 * one. Updater offers the app entry only when it is newer than this build and carries a server
 * signature that verifies with the build's key, then downloads, checks and starts the installer.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TelleVio.Core;

/// <summary>One file the server offers: the app installer or a part of the download engine.</summary>
public class RemoteFile
{
    /// <summary>Engine parts: the file name in AppPaths.EngineDir, e.g. "yt-dlp.exe".</summary>
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>App entry: the server's signature of Version, a line break and Sha256.</summary>
    public string Sig { get; set; } = "";
}

public class Manifest
{
    public string Announcement { get; set; } = "";
    public string PricingUrl { get; set; } = Server.BaseUrl + "pricing";
    public string SupportEmail { get; set; } = "support@" + new Uri(Server.BaseUrl).Host;
    /// <summary>Builds below this version must update before they download anything.</summary>
    public string MinVersion { get; set; } = "";
    public RemoteFile? App { get; set; }
    public List<RemoteFile> EngineParts { get; set; } = new();

    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    static Manifest? _current;
    public static Manifest Current => _current ??= Load();

    internal static Manifest Load()
    {
        try
        {
            if (File.Exists(AppPaths.ManifestFile))
                return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(AppPaths.ManifestFile), Json) ?? new();
        }
        catch (Exception ex) { AppPaths.Log("Saved manifest unreadable: " + ex.Message); }
        return new();
    }

    /// <summary>False when the server can't be reached; Current then keeps the last copy.</summary>
    public static async Task<bool> Refresh()
    {
        try
        {
            var text = await Server.GetText("api/manifest.php");
            _current = JsonSerializer.Deserialize<Manifest>(text, Json) ?? throw new InvalidDataException("empty manifest");
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(AppPaths.ManifestFile, text);
            return true;
        }
        catch (Exception ex)
        {
            AppPaths.Log("Manifest refresh failed: " + ex.Message);
            return false;
        }
    }
}

public static class Updater
{
    /// <summary>The manifest's app update when it is newer than this build and signed by the server.</summary>
    public static RemoteFile? Available()
    {
        var up = Manifest.Current.App;
        if (up == null || !Version.TryParse(up.Version, out var v) || v <= Server.AppVersion) return null;
        return Server.Verify(up.Version + "\n" + up.Sha256, up.Sig) ? up : null;
    }

    public static bool Required() => Available() != null
        && Version.TryParse(Manifest.Current.MinVersion, out var min) && min > Server.AppVersion;

    /// <summary>
    /// Downloads the installer, checks it and starts it; the installer closes this copy and opens
    /// the app again with the --updated it is handed.
    /// </summary>
    public static async Task DownloadAndRun(RemoteFile up, IProgress<int>? progress)
    {
        var file = Path.Combine(AppPaths.TempDir, $"update-{up.Version}.exe");
        await Server.Download(up.Url, up.Sha256, file, progress);
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Arguments = "/SILENT --updated" }); }
        catch (Exception ex) { throw new Exception("The installer couldn't start: " + ex.Message, ex); }
    }
}
