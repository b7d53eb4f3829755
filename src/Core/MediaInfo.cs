/*
 * Turns a link into a description of what it offers by running the download engine with -J and
 * reading its JSON, and turns engine error text into short codes and plain messages. Probe drives
 * ProbeOnce through a fallback order: first with account cookies, then without them if the cookies
 * were rejected, then once for each alternate client in Engine.BotRetryClients. ProbeOnce sorts
 * failures into two private exception types that only Probe catches. Parse builds either a
 * playlist of entries or a single video's heights, subtitle languages and size. Two static flags,
 * NeedYouTubeSignIn and CookieTrouble, are set here for the UI to read and are never cleared in
 * this code.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;

namespace TelleVio.Core;

/// <summary>One item of a playlist, as the engine's flat listing gives it.</summary>
public class Entry
{
    public string Url = "";
    public string Title = "";
    public string Id = "";
    public double Duration;
}

/// <summary>What a URL points at: one video or a whole playlist.</summary>
public class MediaInfo
{
    public string Url = "";
    public string Title = "";
    public string Id = "";
    public string Site = "";
    public string Thumbnail = "";
    public double Duration;
    public string Uploader = "";

    public bool IsPlaylist;
    public string PlaylistTitle = "";
    public List<Entry> Entries = new();

    // Capabilities
    public List<int> Heights = new();          // available heights, desc
    /// <summary>
    /// Subtitle language codes with no duplicates, manual subtitles first and automatic captions
    /// after; see Langs in Parse.
    /// </summary>
    public List<string> SubLangs = new();
    public bool HasVideo = true;

    /// <summary>
    /// Largest filesize among formats that have a video codec; stays 0 when none report one.
    /// </summary>
    public long ApproxBytesBest;               // biggest known video size

    /// <summary>
    /// Site is lower-cased in Parse, so this matches youtube and any extractor key that begins with
    /// it.
    /// </summary>
    public bool IsYouTube => Site.StartsWith("youtube", StringComparison.OrdinalIgnoreCase);

    /// <summary>YouTube blocked this connection — the UI offers a one-click sign-in.</summary>
    public static bool NeedYouTubeSignIn;
    /// <summary>Account cookies are being rejected (logged out / changed password).</summary>
    public static bool CookieTrouble;

    /// <summary>
    /// Returns on the first attempt that succeeds. A bot check moves on to the next attempt, and a
    /// cookie rejection switches every later attempt to no cookies. If the whole chain fails, the
    /// sign-in flag is raised only when not already signed in, and the thrown message is the
    /// friendly bot-check text.
    /// </summary>
    public static async Task<MediaInfo> Probe(string url, CancellationToken ct = default)
    {
        // YouTube's account rules: -J with the account cookies is how logged
        // out / password-changed accounts get rejected ("Please sign in").
        // Without cookies the same request succeeds — so that's the first
        // real fallback, before any client swapping.
        bool noCookies = false;
        // First try uses the default client with cookies allowed; ProbeOnce throws CookieException
        // only when cookies were in use.
        try { return await ProbeOnce(url, false, null, ct); }
        catch (CookieException) { CookieTrouble = true; noCookies = true; /* fall through to retry without cookies */ }
        catch (BotException) { /* fall through to the client chain */ }
        if (noCookies)
        {
            // Retry with cookies off, so a cookie error can't recur; any failure other than a bot
            // check reaches the caller as a plain Exception.
            try { return await ProbeOnce(url, true, null, ct); }
            catch (BotException) { /* climb the chain below */ }
        }

        // youtube's current rules: the main clients may demand a sign-in
        // that we don't have — the alternate ones usually don't.
        foreach (string client in Engine.BotRetryClients)
        {
            // Each alternate client runs with the current cookie setting; a cookie rejection here
            // turns cookies off for the clients after it.
            try { return await ProbeOnce(url, noCookies, client, ct); }
            catch (BotException) { /* climb the chain */ }
            catch (CookieException) { noCookies = true; }
        }
        if (!YouTubeLogin.SignedIn) NeedYouTubeSignIn = true;
        throw new Exception(Errors.Friendly("sign in to confirm you're not a bot"));
    }

    /// <summary>
    /// Signals a bot check so Probe tries the next client; it is always caught inside Probe.
    /// </summary>
    private class BotException : Exception
    {
        public BotException(string m) : base(m) { }
    }

    /// <summary>
    /// Signals rejected account cookies so Probe retries without them; it is always caught inside
    /// Probe.
    /// </summary>
    private class CookieException : Exception
    {
        public CookieException(string m) : base(m) { }
    }

    /// <summary>
    /// Runs one engine process and waits for it to exit. Both output streams start reading before
    /// the wait, so a full pipe can't stall the process.
    /// </summary>
    private static async Task<MediaInfo> ProbeOnce(string url, bool noCookies, string? client, CancellationToken ct)
    {
        // --flat-playlist lists playlist entries without resolving each one, --no-playlist keeps a
        // video link that also names a playlist to the single video, and -- stops the URL from
        // being read as an option.
        var psi = Engine.StartInfo(new[] { "-J", "--flat-playlist", "--no-playlist", "--", url },
            noCookies, client);
        using var p = Process.Start(psi) ?? throw new Exception("Couldn't start the download engine.");
        // With stdin closed, the engine sees end of input rather than waiting on it.
        try { p.StandardInput.Close(); } catch { }
        Task<string> outTask = p.StandardOutput.ReadToEndAsync();
        Task<string> errTask = p.StandardError.ReadToEndAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));   // a stalled probe must never hang forever
        // On timeout the whole process tree is killed. A cancel from the caller is rethrown as
        // OperationCanceledException, while the 90-second limit becomes a readable message.
        try { await p.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            if (ct.IsCancellationRequested) throw;
            throw new Exception("The site took too long to answer. Try again.");
        }
        string json = await outTask;
        string stderr = await errTask;

        // A failure is a nonzero exit or empty stdout. Cookie errors are checked before bot
        // checks, and only when cookies were used, so text matching both counts as a cookie
        // problem.
        if (p.ExitCode != 0 || string.IsNullOrWhiteSpace(json))
        {
            string msg = Errors.LastError(stderr);
            if (!noCookies && Engine.IsCookieError(stderr)) throw new CookieException(msg);
            if (Engine.IsBotCheck(stderr)) throw new BotException(msg);
            throw new Exception(Errors.Friendly(msg));
        }
        return Parse(JsonNode.Parse(json)!, url);
    }

    /// <summary>
    /// Builds a MediaInfo from the engine's JSON, with each field taking the first key present; for
    /// example, Url prefers webpage_url, then original_url, then the input url. A playlist returns
    /// early with Entries filled. Anything else, including a playlist object with no entries array,
    /// is read as a single video.
    /// </summary>
    public static MediaInfo Parse(JsonNode j, string url)
    {
        var m = new MediaInfo
        {
            Url = Server.S(j, "webpage_url") ?? Server.S(j, "original_url") ?? url,
            Title = Server.S(j, "title") ?? "Untitled",
            Id = Server.S(j, "id") ?? "",
            Site = (Server.S(j, "extractor_key") ?? Server.S(j, "extractor") ?? Errors.SiteFromUrl(url)).ToLowerInvariant(),
            Uploader = Server.S(j, "uploader") ?? Server.S(j, "channel") ?? "",
            Thumbnail = Server.S(j, "thumbnail") ?? "",
            Duration = Server.L(j, "duration"),
        };
        // Falls back to the last item of the thumbnails array.
        if (m.Thumbnail == "" && j["thumbnails"] is JsonArray ths && ths.Count > 0)
            m.Thumbnail = Server.S(ths[ths.Count - 1], "url") ?? "";

        var type = Server.S(j, "_type");
        if (type == "playlist")
        {
            if (j["entries"] is JsonArray entries)
            {
                m.IsPlaylist = true;
                m.PlaylistTitle = m.Title;
                foreach (var e in entries)
                {
                    if (e == null) continue;
                    // --flat-playlist gives (usually full) URLs — keep them as-is,
                    // but rebuild a URL for bare ids defensively.
                    string? eu = Server.S(e, "url") ?? Server.S(e, "webpage_url");
                    if (string.IsNullOrEmpty(eu)) continue;
                    if (!eu.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // A bare YouTube id — rebuild the real video URL.
                        if (!m.Site.StartsWith("youtube")) continue; // never invent a URL for other sites
                        eu = "https://www.youtube.com/watch?v=" + eu;
                    }
                    string title = Server.S(e, "title") ?? "";
                    // Private / deleted entries come back as these placeholders —
                    // skip them instead of queueing an item that can never download.
                    if (title == "[Private video]" || title == "[Deleted video]") continue;
                    m.Entries.Add(new Entry
                    {
                        Url = eu,
                        Title = title,
                        Id = Server.S(e, "id") ?? "",
                        Duration = Server.L(e, "duration")
                    });
                }
                // The playlist thumbnail falls back to the first entry's last listed thumbnail.
                if (m.Thumbnail == "" && entries.Count > 0 && entries[0]?["thumbnails"] is JsonArray ets && ets.Count > 0)
                    m.Thumbnail = Server.S(ets[ets.Count - 1], "url") ?? "";
                return m;
            }
        }

        // Single video: gather capabilities from formats.
        var hs = new SortedSet<int>(Comparer<int>.Create((a, b) => b.CompareTo(a)));
        // Set when any format has a video codec and a positive height.
        bool anyVideo = false;

        // Adds codes from the subtitles or automatic_captions object and skips live_chat and codes
        // already listed. For automatic captions it also skips codes with a hyphen, so en-US is
        // dropped while en is kept.
        void Langs(string key)
        {
            if (j[key] is not JsonObject o) return;
            foreach (var kv in o)
            {
                string code = kv.Key;
                if (code == "live_chat" || m.SubLangs.Contains(code)) continue;
                if (key == "automatic_captions" && code.Contains('-')) continue;
                m.SubLangs.Add(code);
            }
        }
        if (j["formats"] is JsonArray formats)
        {
            foreach (var f in formats)
            {
                string vcodec = Server.S(f, "vcodec") ?? "";
                int h = (int)Server.L(f, "height");
                if (vcodec != "none" && h > 0) { hs.Add(h); anyVideo = true; }
                long sz = Server.L(f, "filesize", Server.L(f, "filesize_approx"));
                // Only formats with a video codec can raise ApproxBytesBest; audio-only sizes are
                // ignored.
                if (sz > m.ApproxBytesBest && vcodec != "none") m.ApproxBytesBest = sz;
            }
        }
        else if (Server.L(j, "height") > 0) { hs.Add((int)Server.L(j, "height")); anyVideo = true; }

        // The set is sorted high to low, so duplicate heights collapse; formats at 720, 1080 and
        // 720 give Heights [1080, 720].
        m.Heights = hs.ToList();
        string ext = (Server.S(j, "ext") ?? "").ToLowerInvariant();
        // With no formats list, a video container extension in ext counts as video even without a
        // height. Otherwise HasVideo needs a format with a video codec and a height.
        m.HasVideo = anyVideo || (j["formats"] is not JsonArray && ext is "mp4" or "webm" or "mkv" or "mov" or "flv");
        // Manual subtitles are read before automatic captions, so their codes come first.
        Langs("subtitles"); Langs("automatic_captions");
        return m;
    }
}

/// <summary>
/// Turns engine error output into a short code and a plain-language message; Friendly depends on
/// Code, so the order of checks in Code decides which message is shown.
/// </summary>
public static class Errors
{
    /// <summary>The real "ERROR:" line out of yt-dlp's output.</summary>
    public static string LastError(string stderr)
    {
        // Lines are trimmed, so a trailing \r from CRLF output is removed. The result is the last
        // ERROR: line, otherwise the last non-empty line, otherwise an empty string.
        var lines = (stderr ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.LastOrDefault(l => l.StartsWith("ERROR:")) ?? lines.LastOrDefault() ?? "";
    }

    /// <summary>Sort an error message into a short code.</summary>
    public static string Code(string err)
    {
        // Checks run in order and the first match wins on lower-cased substrings. So text holding
        // both http error 403 and not a bot gives http403, and sign in to confirm gives bot_check
        // rather than login.
        string s = (err ?? "").ToLowerInvariant();
        if (s.Contains("http error 403")) return "http403";
        if (s.Contains("http error 429") || s.Contains("too many requests")) return "http429";
        if (s.Contains("sign in to confirm") || s.Contains("not a bot")) return "bot_check";
        if (s.Contains("drm")) return "drm";
        if (s.Contains("private video") || s.Contains("this video is private")) return "private";
        if (s.Contains("sign in") || s.Contains("age") && s.Contains("restrict") || s.Contains("login") || s.Contains("log in")) return "login";
        if (s.Contains("not available in your country") || s.Contains("geo")) return "geo";
        if (s.Contains("unavailable") || s.Contains("removed") || s.Contains("does not exist") || s.Contains("404")) return "unavailable";
        if (s.Contains("unsupported url")) return "unsupported";
        if (s.Contains("getaddrinfo") || s.Contains("timed out") || s.Contains("connection") || s.Contains("network")) return "network";
        if (s.Contains("ffmpeg") || s.Contains("postprocess")) return "ffmpeg";
        if (s.Contains("no space left")) return "disk_full";
        // Empty or whitespace input gives unknown, and anything unmatched gives other.
        return string.IsNullOrWhiteSpace(s) ? "unknown" : "other";
    }

    public static string Friendly(string err)
    {
        switch (Code(err))
        {
            case "http403": return "The site refused the download. The engine may need an update — it updates itself, so try again in a little while.";
            case "http429": return "The site says we're asking too fast. Wait a few minutes and try again.";
            // The bot-check text depends on the sign-in state at the moment of the call.
            case "bot_check":
                return YouTubeLogin.SignedIn
                    ? "YouTube is blocking downloads from your connection right now. Wait a while (or restart your router) and try again."
                    : "YouTube is asking you to sign in. Click “Sign in to YouTube” (Settings) — you only do it once.";
            case "drm": return "This video is copy-protected (DRM), so it can't be downloaded.";
            case "private": return "This video is private.";
            case "login": return "This video needs you to be signed in. Click “Sign in to YouTube” in Settings (or use your Firefox login).";
            case "geo": return "This video isn't available in your country.";
            case "unavailable": return "This video isn't available (removed, private, or the link is wrong).";
            case "unsupported": return "That link isn't supported. Copy the link of the video page itself.";
            case "network": return "Internet connection problem. Check your connection and try again.";
            case "ffmpeg": return "The video downloaded but couldn't be finished (joining/converting). Try another format.";
            case "disk_full": return "Your disk is full. Free some space and try again.";
            // For the unknown and other codes, the raw message is shown with any ERROR: text
            // removed, or a generic line when it is blank.
            default: return string.IsNullOrWhiteSpace(err) ? "Something went wrong. Try again." : err.Replace("ERROR:", "").Trim();
        }
    }

    public static string SiteFromUrl(string url)
    {
        try
        {
            string h = new Uri(url).Host.ToLowerInvariant();
            if (h.StartsWith("www.")) h = h[4..];
            if (h.StartsWith("m.")) h = h[2..];
            if (h is "youtu.be" or "music.youtube.com") return "youtube";
            var parts = h.Split('.');
            return parts.Length >= 2 ? parts[^2] : h;
        }
        catch { return "unknown"; }
    }
}
