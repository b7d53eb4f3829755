/*
 * Lists every location the app uses. Data, tools, temp, caches, JSON state, the login cookie file
 * and the browser profile all sit under LocalApplicationData\TelleVio. Default output goes under
 * the user's Downloads folder. Every path except DataDir is rebuilt on each access. Only Ensure,
 * Writable and Log create folders. Log is the shared sink the other files write failures to.
 */
using System;
using System.IO;

namespace TelleVio.Core;

public static class AppPaths
{
    /// <summary>
    /// Computed once when the class is first used; every other path derives from it.
    /// </summary>
    public static readonly string DataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelleVio");
    public static string EngineDir => Path.Combine(DataDir, "engine");
    public static string TempDir => Path.Combine(DataDir, "tmp");
    public static string CacheDir => Path.Combine(DataDir, "cache");
    public static string ThumbDir => Path.Combine(DataDir, "thumbs");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string LicenseFile => Path.Combine(DataDir, "license.json");
    public static string HistoryFile => Path.Combine(DataDir, "history.json");
    public static string QueueFile => Path.Combine(DataDir, "queue.json");
    public static string StatsFile => Path.Combine(DataDir, "stats.json");
    public static string UsageFile => Path.Combine(DataDir, "usage.json");
    public static string ManifestFile => Path.Combine(DataDir, "manifest.json");
    public static string YouTubeCookies => Path.Combine(DataDir, "youtube-login.txt");
    public static string WebViewDir => Path.Combine(DataDir, "webview");
    public static string LogFile => Path.Combine(DataDir, "log.txt");

    public static string YtDlp => Path.Combine(EngineDir, "yt-dlp.exe");
    public static string Ffmpeg => Path.Combine(EngineDir, "ffmpeg.exe");
    public static string Ffprobe => Path.Combine(EngineDir, "ffprobe.exe");
    public static string Deno => Path.Combine(EngineDir, "deno.exe");

    /// <summary>
    /// Built as UserProfile\Downloads, so it assumes the Downloads folder sits directly inside the
    /// user profile.
    /// </summary>
    private static string DownloadsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    public static string DefaultVideoFolder => Path.Combine(DownloadsDir, "TelleVio", "Videos");
    public static string DefaultMusicFolder => Path.Combine(DownloadsDir, "TelleVio", "Music");

    /// Caller's folder if it can be written, else the default. Never throws.
    public static string Writable(string folder, bool music, out bool fellBack)
    {
        fellBack = false;
        try
        {
            Directory.CreateDirectory(folder);
            // Actually writing and deleting a file proves write permission. CreateDirectory alone
            // succeeds on a folder that already exists but is read-only.
            var test = Path.Combine(folder, ".sdlr-write-test");
            File.WriteAllText(test, "ok");
            File.Delete(test);
            return folder;
        }
        catch (Exception ex)
        {
            Log("Can't write to " + folder + ": " + ex.Message);
            fellBack = true;
            // The fallback depends only on the music flag: Downloads\TelleVio\Music or
            // Downloads\TelleVio\Videos. The caller learns of the switch through fellBack.
            var d = music ? DefaultMusicFolder : DefaultVideoFolder;
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static void Ensure()
    {
        // CreateDirectory does nothing for folders that already exist, so this can run on every
        // start.
        foreach (var d in new[] { DataDir, EngineDir, TempDir, CacheDir, ThumbDir })
            Directory.CreateDirectory(d);
    }

    public static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            var fi = new FileInfo(LogFile);
            // A log over 1,000,000 bytes is deleted, not trimmed, so the next line starts a fresh
            // file.
            if (fi.Exists && fi.Length > 1_000_000) fi.Delete();   // keep the log small
            // Each line carries the local time to the second, two spaces, then the text.
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch { /* logging must never crash the app */ }
    }
}
