/*
 * Checks three things: how engine JSON is parsed into MediaInfo, how error text is sorted into
 * codes and site names, and how DownloadJob turns engine output lines into progress. The last
 * three tests run real jobs against a RefusingSite. Its Cookies list gets one entry per request,
 * null when no Cookie header came. Its count therefore shows how many attempts were made, and its
 * nulls show which attempts carried a login.
 */
using System.Text.Json.Nodes;
using TelleVio.Core;
using Xunit;

namespace Tests;

public class ParseTests
{
    [Fact]
    public void PlaylistKeepsUrlsRebuildsBareYouTubeIdsAndSkipsPlaceholders()
    {
        // On a YouTube tab playlist, entries with a bare id are rebuilt into watch URLs. The
        // private and deleted placeholders, the null entry and the entry without a URL are all
        // dropped.
        var yt = MediaInfo.Parse(JsonNode.Parse("""
            {"_type": "playlist", "title": "Mix", "extractor_key": "YoutubeTab", "entries": [
              {"url": "https://www.youtube.com/watch?v=a1", "title": "One", "id": "a1", "duration": 212.5},
              {"url": "b2", "title": "Two", "duration": "300"},
              {"url": "c3", "title": "[Private video]"},
              {"url": "d4", "title": "[Deleted video]"},
              null,
              {"title": "no url"}]}
            """)!, "https://www.youtube.com/playlist?list=PL1");
        Assert.True(yt.IsPlaylist);
        Assert.Equal("Mix", yt.PlaylistTitle);
        Assert.Equal(new[] { "https://www.youtube.com/watch?v=a1", "https://www.youtube.com/watch?v=b2" }, yt.Entries.Select(e => e.Url));
        // The duration 212.5 comes back as 212, and the string "300" is read as 300.
        Assert.Equal(new[] { 212.0, 300.0 }, yt.Entries.Select(e => e.Duration));

        var other = MediaInfo.Parse(JsonNode.Parse("""
            {"_type": "playlist", "title": "Set", "extractor": "vimeo:album", "entries": [
              {"url": "e5", "title": "Bare"}, {"webpage_url": "https://vimeo.com/6", "title": "Full"}]}
            """)!, "https://vimeo.com/album/1");
        // Outside YouTube the bare "e5" is dropped, and webpage_url is used where url is missing.
        Assert.Equal(new[] { "https://vimeo.com/6" }, other.Entries.Select(e => e.Url));
    }

    [Fact]
    public void SingleVideoGathersHeightsLanguagesAndSize()
    {
        var m = MediaInfo.Parse(JsonNode.Parse("""
            {"title": "T", "id": "x", "webpage_url": "https://www.youtube.com/watch?v=x", "extractor_key": "Youtube",
             "thumbnails": [{"url": "https://i/1.jpg"}, {"url": "https://i/2.jpg"}],
             "formats": [{"vcodec": "avc1", "height": 720, "filesize": 10},
                         {"vcodec": "vp9", "height": 1080, "filesize_approx": "50"},
                         {"vcodec": "avc1", "height": 720},
                         {"vcodec": "none", "acodec": "opus", "filesize": 999}],
             "subtitles": {"de": [], "live_chat": []},
             "automatic_captions": {"en": [], "en-US": [], "de": []}}
            """)!, "https://youtu.be/x");
        Assert.False(m.IsPlaylist);
        Assert.True(m.IsYouTube);
        // The last thumbnail is taken. Heights are distinct and highest first, with the audio-only
        // format ignored. "live_chat" and "en-US" are left out of the languages, and "de" appears
        // only once. The size comes from the 1080 format's string filesize_approx, not the audio
        // format's 999.
        Assert.Equal("https://i/2.jpg", m.Thumbnail);
        Assert.Equal(new[] { 1080, 720 }, m.Heights);
        Assert.Equal(new[] { "de", "en" }, m.SubLangs);
        Assert.Equal(50, m.ApproxBytesBest);
        Assert.True(m.HasVideo);
    }

    [Fact]
    public void HasVideoNeedsAVideoFormatOrAVideoExtension()
    {
        // Audio-only formats rule out video even with an mp4 extension. The site comes from the
        // host, and a missing title becomes Untitled.
        var audio = MediaInfo.Parse(JsonNode.Parse("""{"formats": [{"vcodec": "none", "acodec": "mp3"}], "ext": "mp4"}""")!, "https://soundcloud.com/a/b");
        Assert.False(audio.HasVideo);
        Assert.Equal("soundcloud", audio.Site);
        Assert.Equal("Untitled", audio.Title);
        // With no formats at all, the extension decides: webm counts as video, m4a does not.
        var bare = MediaInfo.Parse(JsonNode.Parse("""{"ext": "webm", "title": "B"}""")!, "https://x.org/b");
        Assert.True(bare.HasVideo);
        var song = MediaInfo.Parse(JsonNode.Parse("""{"ext": "m4a"}""")!, "https://x.org/c");
        Assert.False(song.HasVideo);
    }
}

public class ErrorsTests
{
    [Fact]
    public void CodesAreCheckedInOrder()
    {
        // The 403 text also carries the bot phrase, yet http403 is returned, so the status check
        // comes before the bot check.
        Assert.Equal("http403", Errors.Code("HTTP Error 403: Forbidden; Sign in to confirm you're not a bot"));
        Assert.Equal("http429", Errors.Code("Too Many Requests"));
        // Errors.Code counts an age prompt as bot_check, while Engine.IsBotCheck in EngineTests
        // does not.
        Assert.Equal("bot_check", Errors.Code("Sign in to confirm your age"));
        Assert.Equal("private", Errors.Code("ERROR: Private video. Sign in if you've been granted access"));
        Assert.Equal("login", Errors.Code("This video requires login"));
        Assert.Equal("geo", Errors.Code("This video is not available in your country"));
        Assert.Equal("unavailable", Errors.Code("HTTP Error 404: Not Found"));
        Assert.Equal("unsupported", Errors.Code("ERROR: Unsupported URL: https://x"));
        Assert.Equal("network", Errors.Code("[Errno -2] getaddrinfo failed"));
        Assert.Equal("ffmpeg", Errors.Code("ERROR: Postprocessing: Conversion failed!"));
        Assert.Equal("disk_full", Errors.Code("[Errno 28] No space left on device"));
        // Blank text gives unknown, and text matching no rule gives other.
        Assert.Equal("unknown", Errors.Code("  "));
        Assert.Equal("other", Errors.Code("strange"));
        // Friendly drops the ERROR: prefix from text it does not recognise. LastError takes the
        // last ERROR line, skipping the warning and the trailing line.
        Assert.Equal("strange thing", Errors.Friendly("ERROR: strange thing"));
        Assert.Equal("ERROR: last", Errors.LastError("ERROR: first\r\nWARNING: w\r\nERROR: last\r\ntrailing\r\n"));
    }

    [Fact]
    public void SiteFromUrlNamesTheSite()
    {
        // Every YouTube host form shown, including youtu.be, music. and m., maps to youtube. Other
        // hosts give their name without www and .com, and text that is not a URL gives unknown.
        Assert.Equal("youtube", Errors.SiteFromUrl("https://youtu.be/x"));
        Assert.Equal("youtube", Errors.SiteFromUrl("https://music.youtube.com/watch?v=x"));
        Assert.Equal("youtube", Errors.SiteFromUrl("https://m.youtube.com/watch?v=x"));
        Assert.Equal("dailymotion", Errors.SiteFromUrl("https://www.dailymotion.com/video/x9"));
        Assert.Equal("unknown", Errors.SiteFromUrl("not a url"));
    }
}

public class JobTests
{
    [Fact]
    public void EngineLinesBecomeProgressTitleSiteAndFile()
    {
        var j = new DownloadJob { Url = "https://x.org/v" };
        // Setting Title to the URL first lets the SDLRINFO line replace it. A second info line
        // then changes nothing.
        j.Title = j.Url;
        j.OnLine("SDLRINFO|My clip|https://i/t.jpg|Youtube");
        Assert.Equal("My clip", j.Title);
        Assert.Equal("youtube", j.Site);
        Assert.Equal("https://i/t.jpg", j.Thumbnail);
        j.OnLine("SDLRINFO|Other|NA|Vimeo");
        Assert.Equal("My clip", j.Title);   // set once

        j.OnLine("SDLR|downloading|50|100|NA|2048|30");
        Assert.Equal(JobState.Running, j.State);
        // Half of the first download shows as 46 percent, and 2048 shows as 2 KB/s.
        Assert.Equal(46, j.Percent);
        Assert.Equal("2 KB/s", j.SpeedText);
        j.OnLine("SDLR|downloading|NA|NA|NA|NA|NA");
        Assert.Equal(46, j.Percent);   // never backwards
        j.OnLine("SDLR|finished|100|100|NA|NA|NA");
        // The finished line moves the job to Processing. A later download of 50 against an
        // estimated 100 then reads 96, and a complete one is held at 99.
        Assert.Equal(JobState.Processing, j.State);
        j.OnLine("SDLR|downloading|50|NA|100|4096|1");
        Assert.Equal(96, j.Percent);
        Assert.Equal(4096, j.PeakSpeed);
        j.OnLine("SDLR|downloading|100|100|NA|10|0");
        Assert.Equal(99, j.Percent);
        j.OnLine("[Merger] Merging formats into \"x.mp4\"");
        Assert.Equal(JobState.Processing, j.State);
        // The trailing space is trimmed from the path, while the space inside it is kept.
        j.OnLine("SDLRFILE|/tmp/a b.mp4 ");
        Assert.Equal("/tmp/a b.mp4", j.FilePath);
        // 1999999999999 seconds is more than the roughly 9.2e11 seconds a TimeSpan can hold, so
        // the ETA is left empty instead of throwing.
        j.OnLine("SDLR|downloading|1|2000000000000|NA|1|1999999999999");
        Assert.Equal("", j.EtaText);   // beyond what a TimeSpan holds
        j.Stop(JobState.Paused);
        j.OnLine("SDLR|downloading|100|100|NA|10|0");   // still in the pipe when paused
        Assert.Equal(JobState.Paused, j.State);
    }

    [Fact]
    public async Task ABotCheckTriesEveryOtherClientThenAsksForSignIn()
    {
        await Site.Ready();
        using var site = new RefusingSite();
        // NeedYouTubeSignIn is static, so it is cleared before the run and again at the end.
        MediaInfo.NeedYouTubeSignIn = false;
        var j = new DownloadJob { Url = site.Base + "bot/clip.mp4", Options = new JobOptions { Folder = Site.Root } };
        var (ok, code) = await j.Run();
        Assert.False(ok);
        Assert.Equal("bot_check", code);
        // One request for the first try plus one for each client in BotRetryClients, so every
        // alternative was tried before giving up.
        Assert.Equal(1 + Engine.BotRetryClients.Length, site.Cookies.Count);
        Assert.Equal(JobState.Failed, j.State);
        Assert.Equal(Errors.Friendly("not a bot"), j.Error);
        Assert.True(j.NeedsLogin);
        Assert.True(MediaInfo.NeedYouTubeSignIn);
        MediaInfo.NeedYouTubeSignIn = false;
    }

    [Fact]
    public async Task MissingSubtitlesRetryWithoutThem()
    {
        await Site.Ready();
        using var site = new RefusingSite();
        var j = new DownloadJob { Url = site.Base + "subs/clip.mp4", Options = new JobOptions { Subtitles = true, Folder = Site.Root } };
        await j.Run();
        // The failed first try switches Subtitles off on the job's own options, so the retry and
        // any later BuildArgs run without them.
        Assert.False(j.Options.Subtitles);
        Assert.Equal(2, site.Cookies.Count);
        Assert.DoesNotContain("--write-subs", j.BuildArgs());
    }

    [Fact]
    public async Task ARejectedLoginIsDroppedForTheRetry()
    {
        await Site.Ready();
        using var site = new RefusingSite();
        // With this login saved, the first request carries cookies. The site refuses it, the retry
        // goes without cookies, and that retry ends in a 404.
        YouTubeLogin.Save(new[] { new YouTubeLogin.Cookie("127.0.0.1", "/", false, false, null, "SID", "old") });
        MediaInfo.CookieTrouble = false;
        try
        {
            var j = new DownloadJob { Url = site.Base + "reject/clip.mp4", Options = new JobOptions { Folder = Site.Root } };
            var (ok, code) = await j.Run();
            Assert.False(ok);
            Assert.Equal("unavailable", code);   // the retry went without the login, and the link is gone
            Assert.Equal(new[] { true, false }, site.Cookies.Select(c => c != null));
            Assert.True(MediaInfo.CookieTrouble);

            // Probing falls back the same way before it gives up.
            var ex = await Assert.ThrowsAnyAsync<Exception>(() => MediaInfo.Probe(site.Base + "reject/clip.mp4"));
            Assert.Equal(Errors.Friendly("404"), ex.Message);
            // Probe adds two more requests, again first with the login and then without it.
            Assert.Equal(new[] { true, false, true, false }, site.Cookies.Select(c => c != null));
        }
        finally { YouTubeLogin.SignOut(); MediaInfo.CookieTrouble = false; }
    }
}
