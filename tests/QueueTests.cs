/*
 * Runs downloads through the queue with the real engine against the local test site. Each test
 * checks files on disk, history, daily counts, stats and failure reports. NewQueue deletes the
 * saved queue file before building a queue, so no job from an earlier test is reloaded. Most tests
 * then wait with Finish. AppSettings.Current, Stats.Current and the license allowance are static
 * and persist between tests, so later tests read what earlier ones added.
 */
using TelleVio.Core;
using Xunit;

namespace Tests;

/// <summary>
/// The jobs end to end, as MainWindow joins MediaInfo, DownloadQueue, DownloadJob and Converter,
/// with the real engine against the stand-in. They share the free daily allowance, so they run in
/// order and the allowance test comes last.
/// </summary>
[TestCaseOrderer("Tests.InDeclarationOrder", "Tests")]
public class QueueTests
{
    static AppSettings S => AppSettings.Current;

    static async Task<DownloadQueue> NewQueue()
    {
        await Site.Ready();
        File.Delete(AppPaths.QueueFile);
        return new DownloadQueue();
    }

    /// <summary>
    /// Waits until the job fails, or is Done and its file appears in history. Because &amp;&amp;
    /// binds tighter than ||, a Done job whose history entry is not yet written keeps the wait
    /// going. On failure, the job's error becomes the assertion message.
    /// </summary>
    static async Task<DownloadJob> Finish(DownloadQueue q, DownloadJob j)
    {
        await Site.Until(() => j.State == JobState.Failed || j.State == JobState.Done && q.History.Any(h => h.FilePath == j.FilePath));
        Assert.True(j.State == JobState.Done, j.Error);
        return j;
    }

    [Fact]
    public async Task ProbeReadsTitleAndSite()
    {
        await Site.Ready();
        var info = await MediaInfo.Probe(Site.Url("clip.mp4"));
        Assert.Equal("clip", info.Title);
        Assert.Equal("generic", info.Site);
        Assert.False(info.IsPlaylist);
    }

    [Fact]
    public async Task AFailedLinkIsExplainedCountedAndReported()
    {
        var q = await NewQueue();
        var reports = Path.Combine(Site.Dir, "reports.jsonl");
        var j = q.Add(Site.Url("missing.mp4"), "", "generic", "", new JobOptions { Folder = S.VideoFolder });
        // Waits for the counted reason as well as the state, so neither is read before it is set.
        await Site.Until(() => j.State == JobState.Failed && Stats.Current.FailReasons.ContainsKey("Removed or wrong link"));
        Assert.Equal(Errors.Friendly("HTTP Error 404"), j.Error);
        Assert.True(j.CanResume);

        // Shutdown is what gets the report written here. The last line of the file holds a reports
        // array, whose first item carries the site and ok flag, plus the engine version.
        q.Shutdown();
        await Site.Until(() => File.Exists(reports) && File.ReadAllText(reports).Contains("unavailable"), 20);
        var sent = System.Text.Json.Nodes.JsonNode.Parse(File.ReadLines(reports).Last())!;
        Assert.Equal("generic", (string?)sent["reports"]![0]!["site"]);
        Assert.False((bool)sent["reports"]![0]!["ok"]!);
        Assert.Equal(Engine.YtDlpVersion, (string?)sent["engine"]);
        q.Remove(j);
    }

    [Fact]
    public async Task OneClickDownloadLandsInTheVideoFolderAndLibrary()
    {
        var q = await NewQueue();
        // Both counters are read first, so the test checks that one download adds exactly one to
        // each, whatever earlier tests did.
        var used = License.UsedToday;
        var today = Stats.Current.Day(DateTime.Today)[0];
        var info = await MediaInfo.Probe(Site.Url("clip.mp4"));
        var opts = JobOptions.FromPreset(S.OneClickPreset);
        opts.Folder = S.VideoFolder;
        var j = await Finish(q, q.Add(info.Url, info.Title, info.Site, info.Thumbnail, opts));

        Assert.Equal(Path.Combine(S.VideoFolder, "clip.mp4"), j.FilePath);
        Assert.True(File.Exists(j.FilePath));
        Assert.Equal("MP4 · 1080p", q.History[0].Label);
        Assert.Equal(used + 1, License.UsedToday);
        Assert.Equal(today + 1, Stats.Current.Day(DateTime.Today)[0]);

        // A folder of the same name refuses the video: it stays where it was made, not lost.
        var blocked = Path.Combine(Site.Root, "blocked");
        // A directory named clip.mp4 occupies the target name, so the finished file cannot go
        // there. Job k must still finish, with its FilePath pointing at a file that exists.
        Directory.CreateDirectory(Path.Combine(blocked, "clip.mp4"));
        opts = JobOptions.FromPreset(S.OneClickPreset);
        opts.Folder = blocked;
        var k = await Finish(q, q.Add(info.Url, info.Title, info.Site, info.Thumbnail, opts));
        Assert.True(File.Exists(k.FilePath));
    }

    [Fact]
    public async Task Mp4PlusMp3KeepsTheVideoAndAddsItsMp3()
    {
        var q = await NewQueue();
        var opts = new JobOptions { Mode = "video", Height = 1080, Container = "mp4", AlsoMp3 = true, Folder = S.VideoFolder };
        var j = await Finish(q, q.Add(Site.Url("clip.mp4"), "", "generic", "", opts));

        Assert.Equal(S.VideoFolder, Path.GetDirectoryName(j.FilePath));
        Assert.Equal(S.MusicFolder, Path.GetDirectoryName(j.Mp3Path));
        Assert.True(File.Exists(j.FilePath) && File.Exists(j.Mp3Path));
        // History lists newest first, so the MP3 made after the video comes before it.
        Assert.Equal(new[] { j.Mp3Path, j.FilePath }, q.History.Take(2).Select(h => h.FilePath));
        Assert.EndsWith("+ MP3 ✓", j.Detail);
    }

    [Fact]
    public async Task AnAudioLinkGivesJustTheMp3()
    {
        var q = await NewQueue();
        var info = await MediaInfo.Probe(Site.Url("song.m4a"));
        Assert.False(info.HasVideo);
        var opts = new JobOptions { Mode = "audio", AudioFormat = "mp3", Folder = S.MusicFolder };
        var j = await Finish(q, q.Add(info.Url, info.Title, info.Site, "", opts));
        Assert.Equal(Path.Combine(S.MusicFolder, "song.mp3"), j.FilePath);
        Assert.True(File.Exists(j.FilePath));
    }

    [Fact]
    public async Task ConvertToMp3AddsItBesideTheVideoUnderAFreeName()
    {
        var q = await NewQueue();
        var dir = Path.Combine(Site.Root, "convert");
        Directory.CreateDirectory(dir);
        var video = Path.Combine(dir, "clip.mp4");
        File.Copy(Path.Combine(Site.Dir, "clip.mp4"), video, true);
        // clip.mp3 already exists, so the converter must pick clip (2).mp3 instead of overwriting
        // it.
        File.WriteAllText(Path.Combine(dir, "clip.mp3"), "taken");
        var converted = Stats.Current.Converted;

        var seen = new List<int>();
        // SyncProgress reports inline, so every percentage is in seen by the time ToMp3 returns,
        // and the last one must be 100.
        var mp3 = await Converter.ToMp3(video, new SyncProgress<int>(p => { lock (seen) seen.Add(p); }));
        q.AddConverted(new HistoryItem { Title = "clip", Site = "Generic" }, mp3);

        Assert.Equal(Path.Combine(dir, "clip (2).mp3"), mp3);
        Assert.True(new FileInfo(mp3).Length > 1000);
        Assert.Equal(100, seen.Last());
        Assert.Equal("MP3 320 (converted)", q.History[0].Label);
        Assert.Equal(converted + 1, Stats.Current.Converted);
        var e = await Assert.ThrowsAnyAsync<Exception>(() => Converter.ToMp3(Path.Combine(dir, "gone.mp4")));
        Assert.Equal("That file was moved or deleted.", e.Message);
    }

    [Fact]
    public async Task JobControlsAndTheQueueAcrossARestart()
    {
        var q = await NewQueue();
        // With one slot, b has to wait queued behind a.
        S.MaxParallel = 1;
        S.SpeedLimitMB = 0.1;   // slow enough to pause it on the way
        try
        {
            var opts = JobOptions.FromPreset(S.OneClickPreset);
            opts.Folder = S.VideoFolder;
            var a = q.Add(Site.Url("slow.mp4"), "", "generic", "", opts);
            var b = q.Add(Site.Url("clip.mp4"), "", "generic", "", JobOptions.FromPreset(S.OneClickPreset));
            Assert.Equal(JobState.Queued, b.State);
            await Site.Until(() => a.Percent > 0);
            q.Pause(b);
            Assert.Equal(JobState.Paused, b.State);

            // The app closed mid-download: the next start has both, the running one queued again.
            var next = new DownloadQueue();
            Assert.Equal(JobState.Queued, next.Jobs.Single(j => j.Id == a.Id).State);
            Assert.Equal(JobState.Paused, next.Jobs.Single(j => j.Id == b.Id).State);
            Assert.Equal(q.History.Select(h => h.FilePath), next.History.Select(h => h.FilePath));

            q.Pause(a);
            Assert.Equal(JobState.Paused, a.State);
            var at = a.Percent;
            // If pausing had left the engine running, Percent would keep rising during this 1.5
            // second wait.
            await Task.Delay(1500);
            Assert.Equal(at, a.Percent);   // the engine stopped
            // The limit is lifted before Resume so the rest of the download runs at full speed.
            S.SpeedLimitMB = 0;
            q.Resume(a);
            await Finish(q, a);
            Assert.Equal(JobState.Paused, b.State);   // one at a time, and b stays paused

            q.ClearFinished();
            Assert.Equal(new[] { b }, q.Jobs);
            q.Remove(b);
            Assert.Empty(q.Jobs);
            // A fresh queue loading the saved file finds nothing, which shows removals are written
            // to disk.
            Assert.Empty(new DownloadQueue().Jobs);
        }
        finally { S.MaxParallel = 2; S.SpeedLimitMB = 0; }
    }

    [Fact]
    public async Task AJobSavedWhileFinishingStartsAgainAfterARestart()
    {
        await Site.Ready();
        // The job is saved as Processing. Loading must turn it back into Queued so it runs again.
        var saved = new DownloadJob { Url = Site.Url("clip.mp4"), State = JobState.Processing };
        File.WriteAllText(AppPaths.QueueFile, System.Text.Json.JsonSerializer.Serialize(new[] { saved }));
        var q = new DownloadQueue();
        Assert.Equal(JobState.Queued, q.Jobs.Single().State);
        Assert.Equal(0, q.RunningCount);   // it holds no download slot
        q.Remove(q.Jobs.Single());
    }

    [Fact]
    public void StatsKeepTheDownloadsAndFailuresUntilReset()
    {
        var s = Stats.Current;
        // These counts come from the downloads and the failed link in earlier tests of this class,
        // which the orderer runs first. All of them happened today on the local site, so the
        // daily, weekly and per-site figures all equal Ok.
        Assert.True(s.Ok >= 4);
        Assert.True(s.Failed >= 1);
        Assert.Equal(s.Ok + s.Failed, s.Total);
        Assert.Equal(s.Ok, s.Day(DateTime.Today)[0]);
        Assert.Equal(s.Ok, s.OkSince(DateTime.Today.AddDays(-6)));
        Assert.Equal(s.Ok, s.Sites["Generic"]);
        Assert.True(s.Videos >= 3 && s.Mp3s >= 3);
        Assert.Contains(s.Badges(), b => b.Label == "First download" && b.Earned);

        // Load reads the stored copy, so equal values show the stats were saved.
        var again = Stats.Load();
        Assert.Equal(s.Ok, again.Ok);
        Assert.Equal(s.FailReasons, again.FailReasons);

        // Reset clears both the in-memory stats and the stored copy, as the Load after it shows.
        Stats.Reset();
        Assert.Equal(0, Stats.Current.Total);
        Assert.Empty(Stats.Current.Sites);
        Assert.Equal(0, Stats.Load().Ok);
    }

    [Fact]
    public async Task NoDownloadStartsOnceTheFreeAllowanceIsUsed()
    {
        var q = await NewQueue();
        while (License.LeftToday > 0) License.CountDownload();
        Assert.False(License.Current.IsPaid);
        var j = q.Add(Site.Url("clip.mp4"), "", "generic", "", new JobOptions { Folder = S.VideoFolder });
        // Pump asks the queue to start jobs. With no allowance left, the job must still be Queued
        // half a second later.
        q.Pump();
        await Task.Delay(500);
        Assert.Equal(JobState.Queued, j.State);
        q.Remove(j);
    }
}
