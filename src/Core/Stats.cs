/*
 * The user's own numbers for the Account page, kept as JSON in AppPaths.StatsFile: totals, sizes,
 * a per-day count of successes and failures, the sites downloaded from and why downloads failed.
 * The queue records each finished or failed job; Changed is raised after every change so the page
 * can redraw.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelleVio.Core;

public class Stats
{
    /// <summary>
    /// Set to the moment a new Stats is created, so it restarts on a first run without a file and
    /// after Reset; a loaded file overwrites it.
    /// </summary>
    public DateTime Since { get; set; } = DateTime.Now;
    public int Ok { get; set; }
    public int Failed { get; set; }
    public long Bytes { get; set; }
    public long BiggestFile { get; set; }
    public int Videos { get; set; }
    public int Mp3s { get; set; }
    public int Converted { get; set; }
    public int Playlists { get; set; }
    public double PeakSpeed { get; set; }
    /// <summary>"yyyy-MM-dd" to [successes, failures].</summary>
    public Dictionary<string, int[]> Days { get; set; } = new();
    public Dictionary<string, int> Sites { get; set; } = new();
    public Dictionary<string, int> FailReasons { get; set; } = new();

    [JsonIgnore] public int Total => Ok + Failed;
    /// <summary>
    /// Rounded to the nearest percent: 2 successes out of 3 tries gives 67, and no tries gives 0
    /// rather than dividing by zero.
    /// </summary>
    [JsonIgnore] public int SuccessRate => Total == 0 ? 0 : (int)Math.Round(Ok * 100.0 / Total);

    /// <summary>
    /// Invariant yyyy-MM-dd keys sort ordinally in date order, which lets OkSince compare keys as
    /// strings.
    /// </summary>
    static string Key(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Successes at index 0, failures at 1.</summary>
    public int[] Day(DateTime d) => Days.TryGetValue(Key(d), out var c) ? c : new int[2];

    /// <summary>Successes from that day through today.</summary>
    public int OkSince(DateTime d) => Days.Where(kv => string.CompareOrdinal(kv.Key, Key(d)) >= 0).Sum(kv => kv.Value[0]);

    /// <summary>
    /// The size badge needs 1L &lt;&lt; 30 bytes (1 GiB), and the speed badge needs a PeakSpeed of
    /// 10 × 1024 × 1024 bytes a second.
    /// </summary>
    public IEnumerable<(string Icon, string Label, bool Earned)> Badges() => new[]
    {
        ("🎬", "First download", Ok >= 1),
        ("🔟", "10 downloads", Ok >= 10),
        ("💯", "100 downloads", Ok >= 100),
        ("🏆", "1,000 downloads", Ok >= 1000),
        ("🎵", "First song", Mp3s >= 1),
        ("📚", "First playlist", Playlists >= 1),
        ("💾", "1 GB saved", Bytes >= 1L << 30),
        ("🚀", "10 MB/s", PeakSpeed >= 10 * 1024 * 1024),
    };

    /// <summary>
    /// On first use each day, the entry is created and stored in Days, so callers can increment the
    /// returned array and the change is kept.
    /// </summary>
    int[] Today() => Days.TryGetValue(Key(DateTime.Today), out var c) ? c : Days[Key(DateTime.Today)] = new int[2];

    public static event Action? Changed;

    static Stats? _current;
    public static Stats Current => _current ??= Load();

    internal static Stats Load()
    {
        try
        {
            if (File.Exists(AppPaths.StatsFile))
                return JsonSerializer.Deserialize<Stats>(File.ReadAllText(AppPaths.StatsFile)) ?? new();
        }
        catch (Exception ex) { AppPaths.Log("Stats unreadable, starting over: " + ex.Message); }
        return new();
    }

    static void Save()
    {
        // Always writes Current, not the instance the caller holds; a failed write is only logged,
        // and Changed is still raised.
        try { File.WriteAllText(AppPaths.StatsFile, JsonSerializer.Serialize(Current)); }
        catch (Exception ex) { AppPaths.Log("Stats not saved: " + ex.Message); }
        Changed?.Invoke();
    }

    public static void RecordOk(DownloadJob j)
    {
        var s = Current;
        // A missing file still counts as a success, but it adds 0 bytes.
        long size = File.Exists(j.FilePath) ? new FileInfo(j.FilePath).Length : 0;
        s.Ok++;
        s.Bytes += size;
        s.BiggestFile = Math.Max(s.BiggestFile, size);
        // A video job that also made an MP3 copy (Mp3Path set) counts once as a video and once as
        // a song.
        if (j.Options.Mode == "audio") s.Mp3s++; else s.Videos++;
        if (!string.IsNullOrEmpty(j.Mp3Path)) s.Mp3s++;
        // When the job has no site name, the site is taken from its URL instead.
        var site = j.SiteName is { Length: > 0 } n ? n : Errors.SiteFromUrl(j.Url);
        s.Sites[site] = s.Sites.GetValueOrDefault(site) + 1;
        s.PeakSpeed = Math.Max(s.PeakSpeed, j.PeakSpeed);
        s.Today()[0]++;
        Save();
    }

    public static void RecordFail(DownloadJob j, string code)
    {
        var s = Current;
        s.Failed++;
        s.Today()[1]++;
        // Codes that Reason doesn't list are tallied under "Other".
        var why = Reason(code);
        s.FailReasons[why] = s.FailReasons.GetValueOrDefault(why) + 1;
        Save();
    }

    /// <summary>A plain reason for an Errors.Code code (or "app_error").</summary>
    static string Reason(string code) => code switch
    {
        "bot_check" or "login" or "cookies" => "YouTube sign-in",
        "http403" => "Site refused",
        "http429" => "Too many at once",
        "drm" => "Copy-protected",
        "private" => "Private video",
        "geo" => "Not in your country",
        "unavailable" => "Removed or wrong link",
        "unsupported" => "Unsupported site",
        "network" => "Connection",
        "ffmpeg" => "Couldn't finish the file",
        "disk_full" => "Disk full",
        "app_error" => "App error",
        _ => "Other",
    };

    public static void RecordPlaylist() { Current.Playlists++; Save(); }

    /// <summary>
    /// A conversion produces an MP3, so it also raises the song count.
    /// </summary>
    public static void RecordConverted() { Current.Converted++; Current.Mp3s++; Save(); }

    /// <summary>
    /// Replaces the instance, which resets Since to now; Save then writes the empty numbers and
    /// raises Changed so the page redraws.
    /// </summary>
    public static void Reset() { _current = new Stats(); Save(); }
}
