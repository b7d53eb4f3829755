/*
 * Checks several paths: saved settings coming back and shaping engine arguments, and the manifest
 * being fetched, stored and kept when the server is unreachable. It also checks that updates are
 * refused without a key, on a wrong checksum, or while the queue is busy, and how engine start
 * arguments and error text are sorted. Tests that change shared state, such as settings, the
 * manifest or SERVER_URL, put it back in finally.
 */
using System.Text.Json;
using TelleVio.Core;
using Xunit;

namespace Tests;

public class SettingsTests
{
    [Fact]
    public async Task SavedChoicesComeBackOnNextStartAndReachTheEngine()
    {
        await Site.Ready();
        var s = AppSettings.Current;
        try
        {
            // As the quality chips do: edit the preset in place, then save.
            s.OneClickPreset.Height = 720;
            s.VideoFolder = Path.Combine(Site.Root, "Clips");
            s.SpeedLimitMB = 2.5;
            s.Save();

            // Load builds a new instance from the saved file, so matching values prove Save wrote
            // them.
            var next = AppSettings.Load();
            Assert.Equal(720, next.OneClickPreset.Height);
            Assert.Equal(s.VideoFolder, next.VideoFolder);
            Assert.Equal(2.5, next.SpeedLimitMB);

            var args = new DownloadJob { Url = "https://example.org/v", Options = JobOptions.FromPreset(next.OneClickPreset) }.BuildArgs();
            // A speed limit of 2.5 MB becomes "2.5M" after -r, and the 720 height appears in the
            // format-sort argument.
            Assert.Equal("2.5M", args[args.IndexOf("-r") + 1]);
            Assert.Contains("res:720,fps,vcodec:h264,acodec:m4a", args);
        }
        finally
        {
            s.OneClickPreset.Height = 1080;
            s.VideoFolder = Path.Combine(Site.Root, "Videos");
            s.SpeedLimitMB = 0;
            s.Save();
        }
    }
}

public class ServerTests
{
    [Fact]
    public async Task ManifestRefreshFillsCurrentAndKeepsTheLastCopyOffline()
    {
        await Site.Ready();
        // Refresh returns true after fetching the manifest, and the fetched copy is also stored on
        // disk.
        Assert.True(await Manifest.Refresh());
        Assert.Equal("Test announcement", Manifest.Current.Announcement);
        Assert.Equal("Test announcement", Manifest.Load().Announcement);   // the copy read on the next start

        var url = Server.BaseUrl;
        Environment.SetEnvironmentVariable("SERVER_URL", $"http://127.0.0.1:{Site.FreePort()}/");
        try
        {
            // With nothing listening, Refresh returns false and Current keeps the last good copy.
            Assert.False(await Manifest.Refresh());
            Assert.Equal("Test announcement", Manifest.Current.Announcement);
        }
        finally { Environment.SetEnvironmentVariable("SERVER_URL", url); }
    }

    [Fact]
    public async Task WithoutTheServerKeyNoUpdateIsOfferedOrForced()
    {
        await Site.Ready();
        await Manifest.Refresh();
        Assert.Equal("99.0.0", Manifest.Current.App!.Version);   // newer, and "signed"
        // Without the server key, the newer version is neither offered nor forced.
        Assert.False(Server.HasKey);
        Assert.Null(Updater.Available());
        Assert.False(Updater.Required());
    }

    [Fact]
    public async Task AnUpdateWhoseChecksumDiffersIsRefused()
    {
        await Site.Ready();
        // This checksum does not match the served file, so the download must be refused and no
        // temp file left behind.
        var up = new RemoteFile { Version = "99.0.0", Url = Site.Url("clip.mp4"), Sha256 = new string('0', 64) };
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Updater.DownloadAndRun(up, null));
        Assert.Contains("checksum", ex.Message);
        Assert.False(File.Exists(Path.Combine(AppPaths.TempDir, "update-99.0.0.exe")));
    }
}

public class EngineTests
{
    [Fact]
    public async Task UpdateInstallsRunnablePartsFromTheServer()
    {
        await Site.Ready();
        await Manifest.Refresh();
        File.Delete(AppPaths.YtDlp);
        File.Delete(AppPaths.Ffmpeg);
        Assert.False(Engine.Ready);
        // With both files deleted, the engine is not ready and both parts are needed.
        Assert.Equal(2, Engine.Needed().Count);

        var said = new List<string>();
        // The second argument tells Update whether the queue is using the engine. Returning false
        // lets it proceed, and a null result means success.
        Assert.Null(await Engine.Update(new SyncProgress<(string, int)>(p => { lock (said) said.Add(p.Item1); }), () => false));

        Assert.True(Engine.Ready);
        Assert.Empty(Engine.Needed());
        Assert.Equal(Site.EngineVersion, Engine.YtDlpVersion);
        Assert.Contains(said, m => m.Contains("ffmpeg.exe"));
        // Running the installed engine proves the file works, not just that it exists.
        var psi = Engine.StartInfo(new[] { "--version" }, noCookies: true);
        using var p = System.Diagnostics.Process.Start(psi)!;
        Assert.Equal(Site.EngineVersion, (await p.StandardOutput.ReadToEndAsync()).Trim());
    }

    [Fact]
    public async Task APartWithTheWrongChecksumReplacesNothing()
    {
        await Site.Ready();
        await Manifest.Refresh();
        var before = File.ReadAllBytes(AppPaths.YtDlp);
        // The in-memory manifest is edited to offer a newer part with a non-matching checksum. The
        // finally block refreshes it back.
        var part = Manifest.Current.EngineParts[0];
        part.Version = "2099.01.01";
        part.Sha256 = new string('0', 64);
        try
        {
            var msg = await Engine.Update(null, () => false);
            Assert.Contains("checksum", msg);
            Assert.Equal(before, File.ReadAllBytes(AppPaths.YtDlp));
            Assert.Equal(Site.EngineVersion, Engine.YtDlpVersion);
            // The newer version is still wanted, so that part stays in Needed.
            Assert.Single(Engine.Needed());
        }
        finally { await Manifest.Refresh(); }
    }

    [Fact]
    public async Task NothingIsReplacedWhileTheQueueUsesTheEngine()
    {
        await Site.Ready();
        await Manifest.Refresh();
        Manifest.Current.EngineParts[0].Version = "2099.01.01";
        try
        {
            // With the queue reported busy, Update returns a message and keeps the current
            // version.
            Assert.NotNull(await Engine.Update(null, () => true));
            Assert.Equal(Site.EngineVersion, Engine.YtDlpVersion);
        }
        finally { await Manifest.Refresh(); }
    }

    [Fact]
    public void StartInfoAddsTheBrowserLoginAndClientBeforeTheCallersArguments()
    {
        var s = AppSettings.Current;
        s.BrowserCookies = "firefox";
        try
        {
            // With browser cookies set and the tv client given, both options are added, and the
            // caller's arguments stay last.
            var withLogin = Engine.StartInfo(new[] { "-J", "--", "u" }, false, "tv").ArgumentList;
            Assert.Equal("firefox", withLogin[withLogin.IndexOf("--cookies-from-browser") + 1]);
            Assert.Equal("youtube:player_client=tv", withLogin[withLogin.IndexOf("--extractor-args") + 1]);
            Assert.Equal(new[] { "-J", "--", "u" }, withLogin.TakeLast(3));

            // noCookies true drops the browser login and a null client drops the extractor args,
            // while the ffmpeg location is still passed.
            var without = Engine.StartInfo(new[] { "-J", "--", "u" }, true, null).ArgumentList;
            Assert.DoesNotContain("--cookies-from-browser", without);
            Assert.DoesNotContain("--extractor-args", without);
            Assert.Equal(AppPaths.Ffmpeg, without[without.IndexOf("--ffmpeg-location") + 1]);
        }
        finally { s.BrowserCookies = ""; }
    }

    [Fact]
    public void EngineComplaintsAreSorted()
    {
        Assert.True(Engine.IsCookieError("ERROR: could not find firefox cookies database in /home/u/.mozilla"));
        Assert.True(Engine.IsCookieError("ERROR: Could not copy Chrome cookie database. See issue 7271"));
        Assert.True(Engine.IsCookieError("WARNING: The provided YouTube account cookies are no longer valid"));
        Assert.False(Engine.IsCookieError("ERROR: HTTP Error 404: Not Found"));
        // The curly apostrophe in you’re is still recognised as a bot check.
        Assert.True(Engine.IsBotCheck("ERROR: [youtube] abc: Sign in to confirm you’re not a bot. Use --cookies"));
        Assert.False(Engine.IsBotCheck("ERROR: [youtube] abc: Sign in to confirm your age"));
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before it goes on.</summary>
sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback directly instead of posting it through a synchronization context as
    /// Progress&lt;T&gt; does. Reports can therefore arrive on other threads, which is why callers
    /// lock their lists.
    /// </summary>
    public void Report(T value) => report(value);
}
