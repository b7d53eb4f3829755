/*
 * The user's settings, kept as JSON in AppPaths.SettingsFile. Current loads them on first use,
 * with defaults when the file is missing or unreadable; callers change the properties and call
 * Save. Preset holds the One-Click choices, which JobOptions.FromPreset copies into each job.
 */
using System.IO;
using System.Text.Json;

namespace TelleVio.Core;

/// <summary>The saved One-Click choices, with the same defaults as JobOptions.</summary>
public class Preset
{
    public string Mode { get; set; } = "video";      // video | audio
    public int Height { get; set; } = 1080;
    public string Container { get; set; } = "mp4";
    public string AudioFormat { get; set; } = "mp3";
    public bool Subtitles { get; set; }
    public string SubLang { get; set; } = "en";
    public bool SkipSponsors { get; set; }
}

public class AppSettings
{
    public string VideoFolder { get; set; } = AppPaths.DefaultVideoFolder;
    public string MusicFolder { get; set; } = AppPaths.DefaultMusicFolder;
    public string DjFolder { get; set; } = "";               // empty = not set
    public int MaxParallel { get; set; } = 2;
    public double SpeedLimitMB { get; set; }                // 0 = no limit
    public string BrowserCookies { get; set; } = "";         // "" = don't use, else firefox | edge | chrome | brave
    public bool WatchClipboard { get; set; } = true;
    public bool SendHealth { get; set; } = true;
    public bool OneClick { get; set; }
    public Preset OneClickPreset { get; set; } = new();

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    static AppSettings? _current;
    public static AppSettings Current => _current ??= Load();

    internal static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new();
        }
        catch (Exception ex) { AppPaths.Log("Settings unreadable, using defaults: " + ex.Message); }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, Opts));
        }
        catch (Exception ex) { AppPaths.Log("Settings not saved: " + ex.Message); }
    }
}
