/*
 * The download engine: yt-dlp with ffmpeg, ffprobe and deno beside it in AppPaths.EngineDir. The
 * manifest lists each part with its version; Update fetches the parts that are missing or of
 * another version, checks them and records the installed versions in versions.json. StartInfo
 * builds the engine process for every probe and download, adding the ffmpeg location, the login to
 * use and the YouTube client to try. IsCookieError and IsBotCheck sort the engine's complaints.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace TelleVio.Core;

public static class Engine
{
    static string VersionsFile => Path.Combine(AppPaths.EngineDir, "versions.json");

    public static bool Ready => File.Exists(AppPaths.YtDlp) && File.Exists(AppPaths.Ffmpeg);

    public static string YtDlpVersion => Installed().GetValueOrDefault(Path.GetFileName(AppPaths.YtDlp), "");

    /// <summary>YouTube player clients tried in this order after a bot check.</summary>
    public static readonly string[] BotRetryClients = { "tv", "mweb", "web_safari" };

    static Dictionary<string, string> Installed()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(VersionsFile)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>The parts the manifest lists whose file is missing or of another version.</summary>
    public static List<RemoteFile> Needed()
    {
        var have = Installed();
        return Manifest.Current.EngineParts.Where(p => !File.Exists(Path.Combine(AppPaths.EngineDir, p.Name))
            || have.GetValueOrDefault(p.Name) != p.Version).ToList();
    }

    /// <summary>
    /// Installs the needed parts; null when all went in, else a plain message. Nothing is replaced
    /// while busy() says the queue is using the engine.
    /// </summary>
    public static async Task<string?> Update(IProgress<(string, int)>? progress, Func<bool> busy)
    {
        var parts = Needed();
        try
        {
            Directory.CreateDirectory(AppPaths.EngineDir);
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                var msg = $"Getting the download engine ready: {p.Name} ({i + 1} of {parts.Count})…";
                progress?.Report((msg, 0));
                var tmp = Path.Combine(AppPaths.TempDir, p.Name + ".download");
                await Server.Download(p.Url, p.Sha256, tmp, new Progress<int>(pct => progress?.Report((msg, pct))));
                if (busy())
                {
                    File.Delete(tmp);
                    return "Downloads are running, so the engine will update after they finish.";
                }
                var dest = Path.Combine(AppPaths.EngineDir, p.Name);
                File.Move(tmp, dest, true);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(dest, File.GetUnixFileMode(dest) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                var have = Installed();
                have[p.Name] = p.Version;
                File.WriteAllText(VersionsFile, JsonSerializer.Serialize(have));
            }
            return null;
        }
        catch (Exception ex)
        {
            AppPaths.Log("Engine update failed: " + ex);
            return "The download engine couldn't be set up. " + ex.Message;
        }
    }

    /// <summary>
    /// The engine process: no shell or window, all three streams redirected as UTF-8. The caller's
    /// arguments come last, after the ffmpeg location, the login and the player client.
    /// </summary>
    public static ProcessStartInfo StartInfo(IEnumerable<string> args, bool noCookies = false, string? client = null)
    {
        var utf8 = new UTF8Encoding(false);
        var psi = new ProcessStartInfo(AppPaths.YtDlp)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = utf8, StandardOutputEncoding = utf8, StandardErrorEncoding = utf8,
        };
        // The other parts (ffprobe, deno) are found on PATH, with the engine folder first.
        psi.Environment["PATH"] = AppPaths.EngineDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["PYTHONIOENCODING"] = "utf-8";
        psi.ArgumentList.Add("--ffmpeg-location");
        psi.ArgumentList.Add(AppPaths.Ffmpeg);
        if (!noCookies)
        {
            if (YouTubeLogin.SignedIn) { psi.ArgumentList.Add("--cookies"); psi.ArgumentList.Add(AppPaths.YouTubeCookies); }
            else if (AppSettings.Current.BrowserCookies is { Length: > 0 } browser) { psi.ArgumentList.Add("--cookies-from-browser"); psi.ArgumentList.Add(browser); }
        }
        if (!string.IsNullOrEmpty(client)) { psi.ArgumentList.Add("--extractor-args"); psi.ArgumentList.Add("youtube:player_client=" + client); }
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>The browser login couldn't be read, or the site no longer accepts it.</summary>
    public static bool IsCookieError(string? err)
    {
        var s = (err ?? "").ToLowerInvariant();
        return s.Contains("cookie") && (s.Contains("could not") || s.Contains("failed to") || s.Contains("no longer valid")
            || s.Contains("unsupported browser") || s.Contains("decrypt") || s.Contains("permission denied"));
    }

    /// <summary>YouTube's "Sign in to confirm you're not a bot".</summary>
    public static bool IsBotCheck(string? err) => (err ?? "").Contains("not a bot", StringComparison.OrdinalIgnoreCase);
}
