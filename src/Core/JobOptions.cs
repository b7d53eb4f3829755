/*
 * Holds the settings for one download job, seeded from a Preset. Label turns them into a short
 * summary. Quality formats heights, byte counts and remaining time into display text.
 */
namespace TelleVio.Core;

public class JobOptions
{
    public string Mode { get; set; } = "video";      // video | audio
    public int Height { get; set; } = 1080;
    public string Container { get; set; } = "mp4";  // video container
    public string AudioFormat { get; set; } = "mp3"; // audio codec/container
    public bool Subtitles { get; set; }
    public string SubLang { get; set; } = "en";
    public bool SkipSponsors { get; set; }
    public string TrimStart { get; set; } = "";      // HH:MM:SS or SS, blank = from start
    public string TrimEnd { get; set; } = "";
    public string Folder { get; set; } = "";         // where the file lands
    public string SubFolder { get; set; } = "";
    public bool SendToDj { get; set; }
    public bool AlsoMp3 { get; set; }                // video downloads: also make an MP3 (queued right behind it)

    /// <summary>
    /// Copies only the format fields. Folder, SubFolder, trimming, SendToDj and AlsoMp3 stay at
    /// their defaults.
    /// </summary>
    public static JobOptions FromPreset(Preset p) => new()
    {
        Mode = p.Mode, Height = p.Height, Container = p.Container, AudioFormat = p.AudioFormat,
        Subtitles = p.Subtitles, SubLang = p.SubLang, SkipSponsors = p.SkipSponsors,
    };

    /// <summary>
    /// AlsoMp3 is tested first, so it wins even in audio mode. For example, mp4 at 1080 gives "MP4
    /// + MP3 · 1080p", audio mp3 gives "MP3 320", and webm with Height 0 gives "WEBM · Best".
    /// </summary>
    public string Label => AlsoMp3 ? $"{Container.ToUpperInvariant()} + MP3 · {(Height <= 0 ? "Best" : Quality.Name(Height))}"
        : Mode == "audio" ? AudioFormat.ToUpperInvariant() + (AudioFormat == "mp3" ? " 320" : "")
        : Container.ToUpperInvariant() + " · " + (Height <= 0 ? "Best" : Quality.Name(Height));
}

public static class Quality
{
    /// <summary>
    /// Heights between bands round down to the lower label: 2000 gives "1080p", 1440 gives "2K",
    /// and 720 falls through to "720p".
    /// </summary>
    public static string Name(int h) => h >= 4320 ? "8K" : h >= 2160 ? "4K" : h >= 1440 ? "2K" : h >= 1080 ? "1080p" : h + "p";

    public static string Bytes(double b)
    {
        // Zero or negative sizes show nothing.
        if (b <= 0) return "";
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        // Divides by 1024 until below 1024 or at TB. Whole numbers are shown below GB, one decimal
        // from GB up, so 3,221,225,472 gives "3.0 GB".
        while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
        return b.ToString(i >= 3 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " " + u[i];
    }

    public static string Eta(double sec)
    {
        // Zero, negative, NaN, or more than a TimeSpan holds (such as infinity) show nothing.
        if (sec <= 0 || double.IsNaN(sec) || sec >= TimeSpan.MaxValue.TotalSeconds) return "";
        var t = TimeSpan.FromSeconds(sec);
        // 3725 s gives "1 h 2 min left"; 75 s gives "1 min 15 sec left"; 42 s gives "42 sec left".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min left";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} min {t.Seconds:00} sec left";
        return $"{t.Seconds} sec left";
    }
}
