/*
 * Runs the main window of a link downloader. Links arrive from the text box, the buttons or a
 * clipboard listener and must pass the update, engine and daily-limit checks. Each link is then
 * probed for media details, given options clamped to the current license features, and handed to a
 * DownloadQueue whose Jobs and History collections back the two lists. A 500 ms timer copies queue
 * state (speed, counts, taskbar progress, sign-in problems) into the UI, and a six-hour timer
 * refreshes the manifest and license and updates the engine. One shared banner carries notices,
 * progress and a single action, and a locked banner can't be dismissed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using TelleVio.Core;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using CheckBox = System.Windows.Controls.CheckBox;
using Ellipse = System.Windows.Shapes.Ellipse;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace TelleVio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Owned by this window for its whole life and shut down explicitly before the application
    /// exits, so running downloads are stopped first.
    /// </summary>
    readonly DownloadQueue _q;
    /// <summary>
    /// Drives Tick twice a second; live download state reaches the UI by polling here rather than
    /// through queue events.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    readonly DispatcherTimer _periodic = new() { Interval = TimeSpan.FromHours(6) }; // refresh info & check for updates
    /// <summary>
    /// Matches an http or https address up to the first whitespace, quote or angle bracket;
    /// trailing punctuation is trimmed separately wherever a match is used.
    /// </summary>
    static readonly Regex UrlRx = new(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The last link the app reacted to, so a clipboard change carrying the same address, or a link
    /// already started by hand, is not offered again.
    /// </summary>
    string _lastClip = "";
    /// <summary>
    /// Callback for the banner's single button; replaced by every ShowBanner call and cleared when
    /// the banner is hidden.
    /// </summary>
    Action _bannerAction;
    /// <summary>
    /// True while StartOne is resolving a link, so a second click or a clipboard auto-start during
    /// that time is dropped.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Chip order for the quick quality picker; heights are compared exactly against the One-Click
    /// preset, and the audio entry uses height 0 because only its mode matters.
    /// </summary>
    static readonly (string Label, int H, string Mode)[] QualitySteps =
    {
        ("360p", 360, "video"), ("480p", 480, "video"), ("720p", 720, "video"), ("1080p", 1080, "video"),
        ("2K", 1440, "video"), ("4K", 2160, "video"), ("8K", 4320, "video"), ("MP3 only", 0, "audio")
    };

    /// <summary>
    /// The queue must exist before its collections are bound, and the Build and Refresh calls below
    /// read the queue and settings that are ready by then; network work waits for Loaded so the
    /// window appears first.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Ui.DarkTitleBar(this);
        _q = new DownloadQueue();
        JobsList.ItemsSource = _q.Jobs;
        HistoryList.ItemsSource = _q.History;
        // Dispatched to the UI thread, and the stats are rebuilt only while the account page is
        // visible, since building them replaces the whole panel.
        Stats.Changed += () => Dispatcher.BeginInvoke(() => { if (PageAccount.Visibility == Visibility.Visible) BuildStats(); });
        _q.Finished += j =>
        {
            // A finished job changes today's usage count on the free plan, so the plan card is
            // redrawn.
            RefreshPlan();
            if (!string.IsNullOrEmpty(j.SavedElsewhere))
                ShowBanner($"Windows protection blocked your chosen folder, so it was saved in {j.SavedElsewhere}",
                    "Open folder", () => Ui.Open(j.SavedElsewhere));
        };
        // Marshalled through the dispatcher so the plan card can be redrawn whatever thread raises
        // the event.
        License.Changed += () => Dispatcher.BeginInvoke(RefreshPlan);

        // Keys that start with INV, in any case and after trimming, reveal the extra email box
        // whose text DoActivate sends along with the key.
        KeyBox.TextChanged += (_, _) =>
            InviteEmail.Visibility = KeyBox.Text.Trim().StartsWith("INV", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;

        BuildSettings();
        RefreshPlan();
        RefreshOneClick();
        BuildQualityChips();
        StatusRight.Text = "Version " + Server.AppVersion;
        _tick.Tick += (_, _) => Tick();
        _tick.Start();
        _periodic.Tick += async (_, _) => await Periodic();
        _periodic.Start();
        Loaded += async (_, _) => await Startup();
        Closing += OnClosing;
        // The clipboard listener needs a window handle, which exists only once SourceInitialized
        // has fired.
        SourceInitialized += (_, _) => StartClipboardWatch();
    }

    async Task Startup()
    {
        // Without the server key only that warning appears; the just-updated notice is shown only
        // in builds that have the key.
        if (!Server.HasKey)
            ShowBanner("This copy was built without the server key, so licenses and updates can't be checked. (Builder: set SERVER_PUBLIC_KEY.)");
        else if (App.JustUpdated)
            ShowBanner($"✓ Updated to TelleVio {Server.AppVersion}. Enjoy!");

        // Each step is awaited in turn: the manifest first, then the stored license is reloaded
        // and checked, the engine is made ready with visible progress, and the queue is pumped so
        // restored jobs start. Only then is an app update offered.
        await Manifest.Refresh();
        License.Reload();
        await License.Check();
        RefreshPlan();
        await EnsureEngine(quiet: false);
        _q.Pump();
        CheckAppUpdate();

        // The announcement is shown only when no earlier step left a banner up, so it never covers
        // an engine error or an update notice.
        if (!string.IsNullOrWhiteSpace(Manifest.Current.Announcement) && Banner.Visibility != Visibility.Visible)
            ShowBanner(Manifest.Current.Announcement, "See plans", () => Ui.Open(Manifest.Current.PricingUrl));
    }

    async Task Periodic()
    {
        await Manifest.Refresh();
        await License.Check();
        // Skipped while the queue is using the engine, so a periodic update never replaces it
        // under a running download.
        if (!_q.EngineBusy) await EnsureEngine(quiet: true);
        CheckAppUpdate();
    }

    async Task EnsureEngine(bool quiet = false)
    {
        // Engine.Needed lists what must be fetched; an empty list means nothing to do, but Ready
        // can still be false, which is shown as waiting for internet.
        var missing = Engine.Needed();
        if (missing.Count == 0)
        {
            StatusLeft.Text = Engine.Ready ? "● Engine up to date (" + Engine.YtDlpVersion + ") — updates itself" : "● Engine: waiting for internet…";
            return;
        }
        // Quiet periodic runs stay silent, except for the very first install: nothing can download
        // until it finishes, so the banner is shown regardless.
        var firstTime = !Engine.Ready;
        if (!quiet || firstTime)
            ShowBanner(firstTime ? "Getting the download engine ready (first time only)…" : "Updating the download engine…",
                progress: 0);
        StatusLeft.Text = "● Engine: updating…";
        // Each report carries a message and a percentage that feed the banner only when it is
        // shown; the second argument lets the updater ask whether the queue is using the engine at
        // that moment.
        var err = await Engine.Update(new Progress<(string, int)>(p =>
        {
            if (!quiet || firstTime) { BannerText.Text = p.Item1; BannerBar.Value = p.Item2; }
        }), () => _q.EngineBusy);
        if (err != null)
        {
            // The retry is a non-quiet run, so it always shows its progress banner.
            ShowBanner(err, "Try again", async () => await EnsureEngine());
            StatusLeft.Text = "● Engine: not ready";
            return;
        }
        // HideBanner does nothing while a locked banner such as a forced update is up, so that
        // notice survives.
        if (!quiet || firstTime) HideBanner();
        StatusLeft.Text = "● Engine up to date (" + Engine.YtDlpVersion + ") — updates itself";
        // Jobs held back while the engine was missing or updating get their chance to start now.
        _q.Pump();
    }

    void RefreshUpdateButton()
    {
        // Reads what is already known about updates; the server is contacted only through
        // Manifest.Refresh.
        var up = Updater.Available();
        if (up != null)
        {
            UpdateButton.Content = "⬆ Update to " + up.Version;
            UpdateButton.Style = (Style)FindResource("Primary");
            UpdateButton.Height = 34; UpdateButton.Padding = new Thickness(14, 0, 14, 0);
            UpdateButton.ToolTip = string.IsNullOrWhiteSpace(up.Notes) ? "Install version " + up.Version : up.Notes;
        }
        else
        {
            UpdateButton.Content = "Check for updates";
            UpdateButton.Style = (Style)FindResource("Small");
            UpdateButton.ToolTip = $"You have version {Server.AppVersion}";
        }
    }

    async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        var up = Updater.Available();
        if (up != null)
        {
            // Choice index 1 is "Update now"; "Later", closing the dialog or any other result
            // leaves things as they are.
            if (Dialog.Show(this, "Update to version " + up.Version,
                $"You have {Server.AppVersion}.\n\n" +
                (string.IsNullOrWhiteSpace(up.Notes) ? "" : "What's new:\n" + up.Notes + "\n\n") +
                "The app closes, installs the update and opens again by itself.",
                "ok", ("Later", "Ghost", null), ("Update now", "Primary", null)) == 1)
                await RunUpdate(up);
            return;
        }
        // No update cached — actively check the server now.
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "Checking…";
        // A false result means the server could not be reached; the button is restored before
        // either outcome is reported.
        var ok = await Manifest.Refresh();
        UpdateButton.IsEnabled = true;
        RefreshUpdateButton();
        if (!ok)
        {
            Ui.Say(this, "Couldn't reach the ELLENIA server. Check your internet and try again.", "TelleVio");
            return;
        }
        // If the fresh check found an update, the handler calls itself, which takes the first
        // branch and shows the install dialog.
        up = Updater.Available();
        if (up == null)
            Ui.Say(this, $"You have the latest version ({Server.AppVersion}). ✓", "TelleVio");
        else
            UpdateButton_Click(sender, e); // there's one now — ask/install
    }

    void CheckAppUpdate()
    {
        // Shared by startup, the six-hour timer and the settings button; the update button is
        // always refreshed, the banner only when an update exists.
        RefreshUpdateButton();
        var up = Updater.Available();
        if (up == null) return;
        var forced = Updater.Required();
        // Only the first line of the release notes goes into the banner, e.g. notes "Faster
        // merges\nBug fixes" add "  Faster merges".
        var when = string.IsNullOrWhiteSpace(up.Notes) ? "" : "  " + up.Notes.Split('\n')[0];
        // Locked when the update is required, so the close button is hidden and the banner stays;
        // CanStartMore also refuses new downloads in that state.
        ShowBanner($"TelleVio {up.Version} is ready.{when}", "Update now",
            async () => await RunUpdate(up), locked: forced);
    }

    async Task RunUpdate(RemoteFile up)
    {
        // The question is asked only while downloads are active, and a false answer from Ui.Ask
        // returns without updating.
        if (_q.ActiveCount > 0 && !Ui.Ask(this, "Downloads are running. Pause them and update now? They'll continue after the update.", "TelleVio"))
            return;
        try
        {
            BannerAction.IsEnabled = false;
            ShowBanner("Downloading the update…", progress: 0, locked: true);
            // The banner bar follows the download percentage; once DownloadAndRun returns, the
            // queue is shut down before the application exits, so its downloads are stopped first.
            await Updater.DownloadAndRun(up, new Progress<int>(p => BannerBar.Value = p));
            _q.Shutdown();
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception e)
        {
            BannerAction.IsEnabled = true;
            // Any failure shows as a banner whose action repeats the whole routine, including the
            // running-downloads question.
            ShowBanner("The update didn't download: " + e.Message, "Try again", async () => await RunUpdate(up));
        }
    }

    void OnClosing(object sender, CancelEventArgs e)
    {
        // The question is asked only while something is running; choice 1 is "Close", so "Keep
        // downloading", dismissing the dialog or any other result cancels the close.
        if (_q.RunningCount > 0 &&
            Dialog.Show(this, "Downloads are still running",
                "Close anyway? They'll pick up where they stopped next time you open the app.",
                "warn", ("Keep downloading", "Primary", null), ("Close", "Ghost", null)) != 1)
        {
            e.Cancel = true; return;
        }
        // Reached for every close that goes ahead, including the silent one when nothing was
        // running.
        _q.Shutdown();
    }

    // ---- ticking / banner --------------------------------------------------

    void Tick()
    {
        // Runs every 500 ms on the UI thread and polls the queue, so anything shown here can lag
        // behind the queue by up to one tick.
        var spd = _q.TotalSpeed;
        TotalSpeedPill.Visibility = spd > 0 ? Visibility.Visible : Visibility.Collapsed;
        TotalSpeedText.Text = "▼ " + Quality.Bytes(spd) + "/s total";

        var a = _q.ActiveCount;
        ActiveBadge.Visibility = a > 0 ? Visibility.Visible : Visibility.Collapsed;
        ActiveCount.Text = a.ToString();

        EmptyState.Visibility = _q.Jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LibraryEmpty.Visibility = _q.History.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Each job refreshes its own displayed values on this same beat.
        foreach (var j in _q.Jobs) j.Tick();
        RefreshRetryButton();

        // These flags are raised elsewhere while probing or downloading and are cleared as soon as
        // they are shown, so each problem raises one banner; a sign-in demand takes precedence
        // over the browser-login warning.
        if (MediaInfo.NeedYouTubeSignIn)
        {
            MediaInfo.NeedYouTubeSignIn = false;
            ShowBanner("YouTube is asking you to sign in. Sign in once and your downloads will go through.", "Sign in to YouTube",
                () => { if (SignInWindow.Run(this)) { RefreshYouTubeLogin(); ResumeAllFailed(); } });
        }
        else if (MediaInfo.CookieTrouble && !YouTubeLogin.SignedIn)
        {
            MediaInfo.CookieTrouble = false;
            // The warning is skipped when the user is signed in inside the app; the browser name
            // from settings is capitalised for display, e.g. "chrome" becomes "Chrome".
            var s = AppSettings.Current.BrowserCookies;
            ShowBanner($"Couldn't use your {char.ToUpperInvariant(s.FirstOrDefault())}{(s.Length > 1 ? s.Substring(1) : "")} login (close {s} first, or pick Firefox/Edge). Downloading without it.",
                "Settings", () => NavSettings.IsChecked = true);
        }

        // Taskbar progress is the plain mean of the running jobs' percentages, e.g. jobs at 40 and
        // 80 give 0.6; with nothing running the indicator is removed.
        var running = _q.Jobs.Where(j => j.IsRunning).ToList();
        if (running.Count > 0)
        {
            Taskbar.ProgressState = TaskbarItemProgressState.Normal;
            Taskbar.ProgressValue = running.Average(j => j.Percent) / 100.0;
        }
        else Taskbar.ProgressState = TaskbarItemProgressState.None;
    }

    /// <summary>
    /// Every call replaces the text, action and lock state of the one banner: a progress value
    /// shows the bar at that value, no action text hides the button, and locked hides the close
    /// button.
    /// </summary>
    void ShowBanner(string text, string actionText = null, Action action = null, int? progress = null, bool locked = false)
    {
        Banner.Visibility = Visibility.Visible;
        BannerText.Text = text;
        _bannerAction = action;
        _bannerLocked = locked;
        BannerAction.Visibility = actionText == null ? Visibility.Collapsed : Visibility.Visible;
        BannerAction.IsEnabled = true;
        if (actionText != null) BannerAction.Content = actionText;
        BannerBar.Visibility = progress.HasValue ? Visibility.Visible : Visibility.Collapsed;
        if (progress.HasValue) BannerBar.Value = progress.Value;
        BannerClose.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Set only by ShowBanner; while true, HideBanner and the action button both leave the banner
    /// on screen.
    /// </summary>
    bool _bannerLocked;

    void HideBanner()
    {
        if (_bannerLocked) return;
        Banner.Visibility = Visibility.Collapsed;
        _bannerAction = null;
    }

    void BannerAction_Click(object sender, RoutedEventArgs e)
    {
        // The action is read into a local first because running it may call ShowBanner and replace
        // _bannerAction.
        var a = _bannerAction;
        // A locked banner stays visible after its action runs, e.g. the forced-update banner that
        // then shows download progress.
        if (!_bannerLocked) Banner.Visibility = Visibility.Collapsed;
        a?.Invoke();
    }
    void BannerClose_Click(object sender, RoutedEventArgs e) => HideBanner();

    // ---- adding links ------------------------------------------------------

    async void Grab_Click(object sender, RoutedEventArgs e)
    {
        // An empty box falls back to the clipboard; reading the clipboard can throw while another
        // program holds it open, and that case counts as no text.
        var text = LinkBox.Text.Trim();
        if (text == "")
            try { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; }
            catch (Exception) { text = ""; }
        await StartLinks(text);
    }

    async void Mp3_Click(object sender, RoutedEventArgs e)
    {
        var text = LinkBox.Text.Trim();
        if (text == "")
            try { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; }
            catch (Exception) { text = ""; }
        // Only the first address found is used, trimmed of trailing punctuation, and it always
        // goes through StartOne with forceMp3 set.
        var m = UrlRx.Match(text ?? "");
        if (!m.Success) { Ui.Say(this, "Copy a video or song link first, then click MP4 + MP3.", "TelleVio"); return; }
        await StartOne(m.Value.TrimEnd('.', ',', ')', ']'), forceMp3: true);
    }

    async void LinkBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await StartLinks(LinkBox.Text);
    }

    async Task StartLinks(string text)
    {
        var urls = UrlRx.Matches(text ?? "").Select(m => m.Value.TrimEnd('.', ',', ')', ']')).Distinct().ToList();
        if (urls.Count == 0)
        {
            Ui.Say(this, "Copy a video link first (it starts with https://), then click Paste & Download.", "TelleVio");
            return;
        }
        // With bulk import, several links go straight to the queue without probing; otherwise only
        // the first one is started and the rest are dropped with a notice.
        if (urls.Count > 1)
        {
            if (License.Current.Features.BulkImport)
            {
                foreach (var u in urls) AddQuick(u);
                LinkBox.Text = "";
                ShowBanner($"Added {urls.Count} links with your One-Click choices.");
                return;
            }
            ShowBanner($"You pasted {urls.Count} links. Adding many at once is a Pro feature — starting with the first one.",
                "See Pro", () => Ui.Open(Manifest.Current.PricingUrl));
        }
        await StartOne(urls[0]);
    }

    bool CanStartMore()
    {
        // The checks run in a fixed order (required update, engine readiness, then the free daily
        // allowance), and each refusal passes its own message to Ui.Say and returns false.
        if (Updater.Required())
        {
            Ui.Say(this, "Please install the update first (top of the window). This version is too old to keep working.", "TelleVio");
            return false;
        }
        if (!Engine.Ready)
        {
            Ui.Say(this, "The download engine is still getting ready. Give it a minute (see the top of the window).", "TelleVio");
            return false;
        }
        // Paid plans skip the allowance entirely; on the free plan a LeftToday of zero or less
        // blocks new work.
        if (!License.Current.IsPaid && License.LeftToday <= 0)
        {
            if (Ui.Ask(this, $"You've used your {License.FreeLimit} free downloads for today.\n\nGo Premium now? (Or come back tomorrow — the free plan resets every day.)",
                    "TelleVio"))
                OpenAccount();
            return false;
        }
        return true;
    }

    void AddQuick(string url)
    {
        // Bulk-added links use the One-Click preset clamped to the plan, with the folder chosen by
        // mode; the URL doubles as the title and no thumbnail is stored, because the link is never
        // probed.
        var preset = JobOptions.FromPreset(AppSettings.Current.OneClickPreset);
        Clamp(preset);
        preset.Folder = preset.Mode == "audio" ? AppSettings.Current.MusicFolder : AppSettings.Current.VideoFolder;
        _q.Add(url, url, Errors.SiteFromUrl(url), "", preset);
    }

    /// <summary>
    /// Lowers options in place to what the current plan allows: a height of 0 or one above the
    /// plan's cap becomes the cap (e.g. 2160 with a 1080 cap becomes 1080), locked extras are
    /// switched off, and FLAC or WAV falls back to MP3.
    /// </summary>
    static void Clamp(JobOptions opts)
    {
        var f = License.Current.Features;
        if (opts.Height == 0 || opts.Height > f.MaxHeight) opts.Height = f.MaxHeight;
        if (!f.Subtitles) opts.Subtitles = false;
        if (!f.Lossless && opts.AudioFormat is "flac" or "wav") opts.AudioFormat = "mp3";
        if (!f.DjSend) opts.SendToDj = false;
        if (!f.Trim) { opts.TrimStart = ""; opts.TrimEnd = ""; }           // trimming is Premium too
    }

    /// <summary>
    /// Takes one link from the gate checks through probing and option choice to the queue; the
    /// finally block always restores the Paste &amp; Download button, whatever path returns early.
    /// </summary>
    async Task StartOne(string url, bool forceMp3 = false)
    {
        if (_busy) return; // a second click while we're still resolving the first link
        // Already in the list (still working or queued) → just point at it, don't start twice.
        if (_q.Jobs.Any(j => j.Url == url && (j.State == JobState.Queued || j.IsRunning)))
        {
            ShowBanner("That link is already downloading — see it in the list below.");
            return;
        }
        if (!CanStartMore()) return;
        // A pending "Link copied" banner is cleared because that link is now being handled.
        if (Banner.Visibility == Visibility.Visible && BannerText.Text.StartsWith("Link copied")) HideBanner();
        _lastClip = url;    // never react to the same clipboard link twice
        _busy = true;
        GrabButton.IsEnabled = false;
        GrabText.Text = "Checking link…";
        try
        {
            // The list id is the value after list= in the query, or empty if there is none; only
            // links that also contain v= and whose id does not start with RD get the choice.
            var listId = Regex.Match(url, @"[?&]list=([A-Za-z0-9_-]+)").Groups[1].Value;
            if (listId != "" && url.Contains("v=") && !listId.StartsWith("RD"))
            {
                var pick = Dialog.Show(this, "This video is in a playlist",
                    "What would you like to download?", "list",
                    ("Just this video", "Primary", "Download only the video you copied"),
                    ("The whole playlist", "Ghost", "See all the videos and pick the ones you want"),
                    ("Cancel", "Ghost", null));
                // Indices follow the button order: 0 keeps the single video, 1 swaps the URL for
                // the playlist page, and 2 or -1 (dialog dismissed) abandons the link.
                if (pick == -1 || pick == 2) return;
                if (pick == 1) url = "https://www.youtube.com/playlist?list=" + listId;
            }

            // A bare channel address (youtube.com/@name, /channel/…, /c/…, /user/…) isn't a video —
            // it's the whole channel, so take it to that channel's uploads list.
            var channel = Regex.Match(url, @"^(https?://(www\.|m\.)?youtube\.com/(@[^/?#]+|channel/[^/?#]+|c/[^/?#]+|user/[^/?#]+))/?(featured)?([?#].*)?$", RegexOptions.IgnoreCase);
            if (channel.Success) url = channel.Groups[1].Value + "/videos";

            GrabText.Text = url.Contains("playlist?list=") || url.Contains("/@") || url.Contains("/channel/") ? "Reading the list…" : "Checking link…";
            MediaInfo info;
            try { info = await MediaInfo.Probe(url); }
            catch (Exception ex)
            {
                // A probe failure caused by a sign-in demand leads to the sign-in offer; any other
                // failure passes the exception message to Ui.Say and drops the link.
                if (MediaInfo.NeedYouTubeSignIn)
                {
                    MediaInfo.NeedYouTubeSignIn = false;
                    if (OfferYouTubeSignIn()) await StartOne(url, forceMp3);
                    return;
                }
                Ui.Say(this, ex.Message, "Couldn't open that link");
                return;
            }

            var s = AppSettings.Current;
            var feat = License.Current;
            JobOptions opts;
            List<Entry> picked = null;

            // The height comes from the One-Click preset only when it is a video preset with a
            // positive height, otherwise 1080, and is then capped by the plan; e.g. an audio
            // preset with a 720 cap gives 720.
            if (forceMp3)
            {
                // The "MP4 + MP3" button: grab the video in the user's One-Click quality (1080p if it's
                // audio) and convert it to MP3 in the same pass.
                var cap = s.OneClickPreset.Mode == "video" ? s.OneClickPreset.Height : 1080;
                if (!info.HasVideo && !info.IsPlaylist)
                    // Audio-only link: there's nothing video-shaped to grab, so just fetch the MP3.
                    opts = new JobOptions { Mode = "audio", AudioFormat = "mp3", Folder = s.MusicFolder };
                else
                {
                    opts = new JobOptions
                    {
                        Mode = "video", Height = Math.Min((cap > 0 ? cap : 1080), feat.Features.MaxHeight),
                        Container = "mp4", AlsoMp3 = true, Folder = s.VideoFolder,
                        SubFolder = info.IsPlaylist ? info.PlaylistTitle : ""
                    };
                }
                // This path bypasses the options window, so a plan with a negative playlist limit
                // is sent to the account page here and nothing is queued.
                if (info.IsPlaylist && feat.Features.PlaylistLimit < 0) { OpenAccount(); return; }
            }
            else if (s.OneClick && !info.IsPlaylist)
            {
                // One-Click skips the options window only for single items; playlists always reach
                // the window so entries can be picked.
                opts = JobOptions.FromPreset(s.OneClickPreset);
                Clamp(opts);
                // The preset is adapted to the probed media: a video preset on audio-only media
                // becomes audio, and subtitles are dropped when the media has none.
                if (opts.Mode == "video" && !info.HasVideo) opts.Mode = "audio";
                if (opts.Subtitles && info.SubLangs.Count == 0) opts.Subtitles = false;
                opts.Folder = opts.Mode == "audio" ? s.MusicFolder : s.VideoFolder;
            }
            else
            {
                // The window starts from the probed info and the One-Click preset, and
                // WantsUpgrade is checked before the dialog result.
                var win = new OptionsWindow(info, feat, s.OneClickPreset) { Owner = this };
                var ok = win.ShowDialog() == true;
                if (win.WantsUpgrade) { OpenAccount(); return; }
                if (!ok || win.Result == null) return;
                opts = win.Result;
                picked = win.Picked;
                // Remember copies the chosen format choices into the preset (trim, folder and DJ
                // settings are not part of it) and turns One-Click on.
                if (win.Remember)
                {
                    s.OneClickPreset = new Preset
                    {
                        Mode = opts.Mode, Height = opts.Height, Container = opts.Container,
                        AudioFormat = opts.AudioFormat, Subtitles = opts.Subtitles,
                        SubLang = opts.SubLang, SkipSponsors = opts.SkipSponsors
                    };
                    s.OneClick = true; s.Save(); RefreshOneClick();
                }
            }

            if (info.IsPlaylist)
            {
                // Entries picked in the window win; otherwise a limit of zero or less queues every
                // entry and a positive limit queues only the first ones, e.g. a limit of 25 on a
                // 40-video list queues 25.
                var limit = feat.Features.PlaylistLimit;
                var list = picked is { Count: > 0 } ? (IEnumerable<Entry>)picked
                        : limit <= 0 ? info.Entries : info.Entries.Take(limit);
                var i = 0;
                Stats.RecordPlaylist();
                // Each entry gets its own options copy and a running index; entries without a
                // title use their URL instead.
                foreach (var en in list)
                    _q.Add(en.Url, string.IsNullOrWhiteSpace(en.Title) ? en.Url : en.Title, info.Site.Replace("tab", ""), "", Copy(opts), i++);
            }
            else _q.Add(info.Url, info.Title, info.Site, info.Thumbnail, opts);

            // The box is cleared and the Downloads page shown only when something was queued;
            // early returns keep the box contents.
            LinkBox.Text = "";
            NavDownloads.IsChecked = true;
        }
        finally { _busy = false; GrabButton.IsEnabled = true; GrabText.Text = "Paste & Download"; }
    }

    /// <summary>
    /// Field-by-field copy so playlist jobs never share one mutable options object; a new
    /// JobOptions field must be added here too, or playlist jobs lose it.
    /// </summary>
    static JobOptions Copy(JobOptions o) => new()
    {
        Mode = o.Mode, Height = o.Height, Container = o.Container, AudioFormat = o.AudioFormat,
        Subtitles = o.Subtitles, SubLang = o.SubLang, TrimStart = o.TrimStart, TrimEnd = o.TrimEnd,
        SkipSponsors = o.SkipSponsors, SendToDj = o.SendToDj, Folder = o.Folder, SubFolder = o.SubFolder, AlsoMp3 = o.AlsoMp3
    };

    // ---- clipboard watch ---------------------------------------------------

    void StartClipboardWatch()
    {
        // The message hook and the listener registration both use this window's handle; any
        // failure leaves clipboard watching off without stopping startup.
        try
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
            AddClipboardFormatListener(new WindowInteropHelper(this).Handle);
        }
        catch (Exception) { }
    }
    /// <summary>
    /// The Windows message sent to windows registered through AddClipboardFormatListener whenever
    /// the clipboard contents change.
    /// </summary>
    const int WM_CLIPBOARDUPDATE = 0x031D;
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern bool AddClipboardFormatListener(IntPtr hwnd);

    /// <summary>
    /// Every message is passed on unhandled; a clipboard change only queues OnClipboard at
    /// Background priority, and only when the setting is on, so the clipboard is read after the
    /// message returns.
    /// </summary>
    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_CLIPBOARDUPDATE && AppSettings.Current.WatchClipboard)
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(OnClipboard));
        return IntPtr.Zero;
    }

    async void OnClipboard()
    {
        string text = "";
        // Up to three reads 100 ms apart, because reading throws while another program still holds
        // the clipboard; after three failures the text stays empty.
        for (var i = 0; i < 3; i++)
        {
            try { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : ""; break; }
            catch (Exception) { await Task.Delay(100); }
        }
        var m = UrlRx.Match(text ?? "");
        // Text longer than 2000 characters is ignored even if it holds a link, so copying a page
        // of text does not trigger anything.
        if (!m.Success || text.Length > 2000) return;          // only react to a copied link
        var url = m.Value.TrimEnd('.', ',', ')', ']');
        // Links to the app's own server and the last handled link are ignored.
        if (url == _lastClip || url.StartsWith(Server.BaseUrl, StringComparison.OrdinalIgnoreCase)) return;
        // A job with this URL in any state, finished or failed included, suppresses the offer.
        if (_q.Jobs.Any(j => j.Url == url)) return;
        _lastClip = url;
        var site = Errors.SiteFromUrl(url);
        // With One-Click on and the window in the background, the link starts without asking;
        // otherwise a banner offers it.
        if (AppSettings.Current.OneClick && !IsActive)
        {
            await StartOne(url);                     // autopilot: grab it, no questions
            return;
        }
        ShowBanner($"Link copied from {char.ToUpperInvariant(site[0]) + site[1..]}: {Shorten(url)}",
            "Download", async () => await StartOne(url));
    }

    /// <summary>
    /// Keeps 57 characters and adds an ellipsis, so a 100-character link is shown as 58 characters.
    /// </summary>
    static string Shorten(string u) => u.Length > 60 ? u[..57] + "…" : u;

    // ---- job actions -------------------------------------------------------

    static DownloadJob JobOf(object sender) => (sender as FrameworkElement)?.DataContext as DownloadJob;

    /// <summary>
    /// Job handlers find their job through the clicked button's DataContext from the list template;
    /// when it is not a DownloadJob nothing happens.
    /// </summary>
    void JobPause_Click(object sender, RoutedEventArgs e) { if (JobOf(sender) is { } j) _q.Pause(j); }

    void JobLogin_Click(object sender, RoutedEventArgs e)
    {
        // The sign-in window opens only when not already signed in; a false result from it aborts,
        // otherwise every failed job is requeued.
        if (!YouTubeLogin.SignedIn && !SignInWindow.Run(this)) return;
        RefreshYouTubeLogin();
        ResumeAllFailed();
    }

    /// <summary>Requeue every failed download.</summary>
    void ResumeAllFailed()
    {
        // The failed jobs are copied into a list before resuming, so the loop never enumerates the
        // live collection while their states change.
        foreach (var job in _q.Jobs.Where(j => j.State == JobState.Failed).ToList()) _q.Resume(job);
        // Also hides the banner, which is usually the sign-in or error notice that led to the
        // retry.
        HideBanner();
    }
    void JobResume_Click(object sender, RoutedEventArgs e)
    {
        if (JobOf(sender) is not { } j) return;
        // With no free downloads left, CanStartMore is called only for its free-limit prompt; its
        // result is ignored and the job stays as it is.
        if (!License.Current.IsPaid && License.LeftToday <= 0) { CanStartMore(); return; }
        _q.Resume(j);
    }
    void JobPlay_Click(object sender, RoutedEventArgs e) { if (JobOf(sender) is { } j) Ui.Open(j.FilePath); }
    void JobFolder_Click(object sender, RoutedEventArgs e) { if (JobOf(sender) is { } j) Ui.ShowInFolder(j.FilePath); }
    void JobRemove_Click(object sender, RoutedEventArgs e) { if (JobOf(sender) is { } j) _q.Remove(j); }
    void PauseAll_Click(object sender, RoutedEventArgs e) => _q.PauseAll();
    void ResumeAll_Click(object sender, RoutedEventArgs e) => _q.ResumeAll();
    void ClearFinished_Click(object sender, RoutedEventArgs e) => _q.ClearFinished();

    /// <summary>
    /// Shared by the job list and the library: the button shows the conversion progress and stays
    /// disabled meanwhile, and its original content is put back in every outcome.
    /// </summary>
    async Task ConvertToMp3(Button b, string file, string title, string site, string thumb)
    {
        var old = b.Content; b.IsEnabled = false;
        try
        {
            var mp3 = await Converter.ToMp3(file, new Progress<int>(p => b.Content = $"Converting {p}%"));
            // The new MP3 enters the library under the source's title, site and thumbnail.
            _q.AddConverted(new HistoryItem { Title = title, Site = site, Thumbnail = thumb }, mp3);
            ShowBanner("✓ MP3 ready: " + Path.GetFileName(mp3), "Show in folder", () => Ui.ShowInFolder(mp3));
        }
        catch (Exception e) { Ui.Say(this, e.Message, "Convert to MP3"); }
        finally { b.Content = old; b.IsEnabled = true; }
    }

    async void JobMp3_Click(object sender, RoutedEventArgs e)
    {
        if (JobOf(sender) is { } j)
            await ConvertToMp3((Button)sender, j.FilePath, j.Title, j.SiteName, j.Thumbnail);
    }
    async void HistMp3_Click(object sender, RoutedEventArgs e)
    {
        if (HistOf(sender) is { } h)
            await ConvertToMp3((Button)sender, h.FilePath, h.Title, h.Site, h.Thumbnail);
    }

    // ---- library actions ---------------------------------------------------

    static HistoryItem HistOf(object sender) => (sender as FrameworkElement)?.DataContext as HistoryItem;

    // ---- library search ----------------------------------------------------

    void LibSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // An empty query removes the filter; otherwise an item stays when its title, site or label
        // contains the text, ignoring case, with null fields treated as empty.
        var q = LibSearch.Text.Trim();
        System.Windows.Data.CollectionViewSource.GetDefaultView(_q.History).Filter =
            q.Length == 0 ? null
            : o => o is HistoryItem h && ((h.Title ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || (h.Site ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
                || (h.Label ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
    }
    void HistPlay_Click(object sender, RoutedEventArgs e)
    {
        if (HistOf(sender) is not { } h) return;
        if (!h.Exists) { Ui.Say(this, "That file was moved or deleted.", "TelleVio"); return; }
        Ui.Open(h.FilePath);
    }
    void HistFolder_Click(object sender, RoutedEventArgs e) { if (HistOf(sender) is { } h) Ui.ShowInFolder(h.FilePath); }
    void HistRemove_Click(object sender, RoutedEventArgs e) { if (HistOf(sender) is { } h) _q.RemoveHistory(h); }
    void OpenVideoFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so opening it works even before anything has been saved
        // there.
        Directory.CreateDirectory(AppSettings.Current.VideoFolder);
        Ui.Open(AppSettings.Current.VideoFolder);
    }
    void OpenMusicFolder_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(AppSettings.Current.MusicFolder);
        Ui.Open(AppSettings.Current.MusicFolder);
    }

    // ---- nav ---------------------------------------------------------------

    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (PageDownloads == null) return;                       // fires while building XAML
        // Exactly one page is visible, the one matching the checked nav button; the account and
        // settings pages are refreshed each time they are opened.
        PageDownloads.Visibility = NavDownloads.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageLibrary.Visibility = NavLibrary.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageSettings.Visibility = NavSettings.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PageAccount.Visibility = NavAccount.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (NavAccount.IsChecked == true) RefreshAccount();
        if (NavSettings.IsChecked == true) RefreshAbout();
    }

    void OpenAccount() => NavAccount.IsChecked = true;
    void GoUnlimited_Click(object sender, RoutedEventArgs e) => OpenAccount();

    // ---- plan & one-click --------------------------------------------------

    void RefreshPlan()
    {
        // Paid plans show their name and renewal date; the free plan shows today's usage, e.g. 3
        // used of 5 reads "3 of 5" with a 60% bar, 7 used still reads "5 of 5" with a full bar,
        // and a limit of 0 gives a full bar.
        var l = License.Current;
        if (l.IsPaid)
        {
            PlanTitle.Text = l.PlanName.ToUpperInvariant() + " PLAN";
            PlanTitle.Foreground = (System.Windows.Media.Brush)FindResource("Green");
            PlanLine.Text = "Unlimited downloads ✓" + (l.Expires.HasValue ? $"\nRenews {l.Expires:MMM d, yyyy}" : "");
            PlanBar.Value = 100;
            PlanButton.Content = "My License"; PlanButton.Style = (Style)FindResource("Ghost");
            TopPremium.Visibility = Visibility.Collapsed;
        }
        else
        {
            var used = License.UsedToday;
            PlanTitle.Text = "FREE PLAN";
            PlanTitle.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
            PlanLine.Text = $"{Math.Min(used, License.FreeLimit)} of {License.FreeLimit} downloads today";
            PlanBar.Value = License.FreeLimit > 0 ? Math.Min(100, used * 100.0 / License.FreeLimit) : 100;
            PlanButton.Content = "⭐ Go Premium"; PlanButton.Style = (Style)FindResource("Upgrade");
            TopPremium.Visibility = Visibility.Visible;
        }
        if (PageAccount.Visibility == Visibility.Visible) RefreshAccount();
        if (QualityChips != null) BuildQualityChips();   // re-styles the chosen quality & which chips are locked
    }

    void OneClick_Click(object sender, RoutedEventArgs e)
    {
        var st = AppSettings.Current;
        // The toggle's new state is saved straight away and the summary redrawn.
        st.OneClick = OneClickToggle.IsChecked == true;
        st.Save();
        RefreshOneClick();
    }

    void BuildQualityChips()
    {
        var s = AppSettings.Current;
        var p = s.OneClickPreset;
        var feat = License.Current.Features;
        // Rebuilt from scratch so lock markers follow the current plan; a video step above the
        // plan's height cap is locked, e.g. with a 1080 cap the 2K, 4K and 8K chips carry a star.
        QualityChips.Children.Clear();
        foreach (var (label, h, mode) in QualitySteps)
        {
            var locked = mode == "video" && h > feat.MaxHeight;
            // A video chip is checked only when the preset height equals its step exactly, so a
            // preset height of 0 leaves no video chip selected.
            var isThis = mode == "audio" ? p.Mode == "audio" : p.Mode == "video" && p.Height == h;
            var rb = new RadioButton
            {
                Style = (Style)FindResource("Chip"), GroupName = "quality", IsChecked = isThis,
                Content = locked ? label + " ⭐" : label,
                ToolTip = locked ? label + " is part of Premium" : mode == "audio" ? "Save just the sound as MP3 320" : "Save videos in " + label + " (or the best below it)"
            };
            rb.Checked += (_, _) =>
            {
                if (locked)
                {
                    // Picking a locked chip is undone by rebuilding the row after this handler
                    // returns, which restores the previous selection, and upgrading is then
                    // offered.
                    Dispatcher.BeginInvoke(BuildQualityChips);      // snap it back
                    if (Ui.Ask(this, label + " is part of Premium. Go Premium now?", "TelleVio")) OpenAccount();
                    return;
                }
                // The chip edits the shared preset object in place and saves the settings;
                // choosing MP3 also sets the audio format to mp3.
                if (mode == "audio") { p.Mode = "audio"; p.AudioFormat = "mp3"; }
                else { p.Mode = "video"; p.Height = h; }
                s.Save();
                RefreshOneClick();
            };
            QualityChips.Children.Add(rb);
        }
    }

    void RefreshOneClick()
    {
        var s = AppSettings.Current;
        OneClickToggle.IsChecked = s.OneClick;
        OneClickText.Text = "⚡ One-Click Mode: " + (s.OneClick ? "ON" : "OFF");
        var p = s.OneClickPreset;
        var bits = new List<string>();
        if (p.Mode == "audio") bits.Add(p.AudioFormat.ToUpperInvariant() + (p.AudioFormat == "mp3" ? " 320" : ""));
        else { bits.Add(p.Container.ToUpperInvariant()); bits.Add(Quality.Name(Math.Min(p.Height <= 0 ? 4320 : p.Height, License.Current.Features.MaxHeight))); }
        if (p.Subtitles && p.Mode != "audio") bits.Add("subtitles");
        // Only the last folder name is shown; trailing slashes are trimmed first so that name is
        // not empty.
        bits.Add("save to " + Path.GetFileName((p.Mode == "audio" ? s.MusicFolder : s.VideoFolder).TrimEnd('\\', '/')));
        OneClickSummary.Text = s.OneClick ? string.Join(" · ", bits) : "Turn on to skip the options box and use your saved choices";
        ClipText.Text = s.WatchClipboard ? "Watching clipboard" : "Clipboard off";
        ClipDot.Visibility = s.WatchClipboard ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- settings ----------------------------------------------------------

    void BuildSettings()
    {
        // Builds one group of chips: each radio button keeps its value in Tag, and IsChecked is
        // set before the Checked handler is attached, so building the settings saves nothing.
        void Chips<T>(WrapPanel panel, string group, IEnumerable<(string Label, T Val)> items,
                      T current, Action<T> set)
        {
            panel.Children.Clear();
            foreach (var (label, val) in items)
            {
                var rb = new RadioButton
                {
                    Style = (Style)FindResource("Chip"), Content = label, GroupName = group,
                    Tag = val, IsChecked = EqualityComparer<T>.Default.Equals(val, current)
                };
                // Any choice is saved at once and the One-Click summary redrawn.
                rb.Checked += (o, _) => { set((T)((RadioButton)o).Tag); AppSettings.Current.Save(); RefreshOneClick(); };
                panel.Children.Add(rb);
            }
        }

        var s = AppSettings.Current;
        // Changing the number of parallel downloads pumps the queue so extra jobs can start
        // straight away.
        Chips(ParallelChips, "par", new[] { ("1", 1), ("2", 2), ("3", 3), ("4", 4) }, s.MaxParallel,
              v => { s.MaxParallel = v; _q.Pump(); });
        Chips(SpeedChips, "spd", new[] { ("No limit", 0.0), ("2 MB/s", 2.0), ("5 MB/s", 5.0), ("10 MB/s", 10.0) }, s.SpeedLimitMB,
              v => s.SpeedLimitMB = v);
        // The empty string stands for not using any browser's login.
        Chips(CookieChips, "ck", new[] { ("Don't use", ""), ("Firefox", "firefox"), ("Edge", "edge"), ("Chrome", "chrome"), ("Brave", "brave") },
              s.BrowserCookies, v => s.BrowserCookies = v);

        ClipboardCheck.IsChecked = s.WatchClipboard;
        HealthCheck.IsChecked = s.SendHealth;
        RefreshFolders();
        RefreshYouTubeLogin();
    }

    /// <summary>Offer the dedicated sign-in window (the robot check). Returns true once signed in.</summary>
    bool OfferYouTubeSignIn()
    {
        // Choice 0 is sign-in; any other result returns false without opening the window.
        if (Dialog.Show(this, "YouTube wants you to sign in",
                "YouTube is asking to confirm you're not a robot. Sign in to YouTube once (with your Google account) and downloads go through again.\n\nYour login stays only on this PC.",
                "warn", ("Sign in to YouTube", "Primary", null), ("Not now", "Ghost", null)) != 0)
            return false;
        // The login display is refreshed whatever the outcome, and failed jobs are requeued only
        // after a successful sign-in.
        var ok = SignInWindow.Run(this);
        RefreshYouTubeLogin();
        if (ok) ResumeAllFailed();
        return ok;
    }

    void RefreshYouTubeLogin()
    {
        var signed = YouTubeLogin.SignedIn;
        YouTubeLoginText.Text = signed ? "✓ Signed in to YouTube on this PC" : "Not signed in";
        YouTubeLoginText.Foreground = (System.Windows.Media.Brush)FindResource(signed ? "Green" : "Muted");
        YouTubeLoginButton.Content = signed ? "Sign out" : "Sign in to YouTube";
    }
    void YouTubeLogin_Click(object sender, RoutedEventArgs e)
    {
        if (YouTubeLogin.SignedIn)
        {
            YouTubeLogin.SignOut();
        }
        else SignInWindow.Run(this);
        RefreshYouTubeLogin();
    }

    void RefreshFolders()
    {
        var s = AppSettings.Current;
        VideoFolderText.Text = s.VideoFolder;
        MusicFolderText.Text = s.MusicFolder;
        DjFolderText.Text = string.IsNullOrEmpty(s.DjFolder) ? "Not set" : s.DjFolder;
    }

    void RefreshAbout()
    {
        var m = Manifest.Current;
        AboutText.Text =
            $"TelleVio {Server.AppVersion}  ·  By J. Rivera\n" +
            $"Website: {Server.BaseUrl.Replace("https://", "")}\n" +
            $"Download engine: {(Engine.Ready ? Engine.YtDlpVersion : "getting ready")}\n" +
            $"Support: {m.SupportEmail}\n" +
            "Download only what you own or have permission to save.";
    }

    void SettingCheck_Click(object sender, RoutedEventArgs e)
    {
        var st = AppSettings.Current;
        st.WatchClipboard = ClipboardCheck.IsChecked == true;
        st.SendHealth = HealthCheck.IsChecked == true;
        st.Save(); RefreshOneClick();
    }

    string PickFolder(string current, string title)
    {
        // Starts in the current folder when it still exists; returns null when cancelled, so
        // callers leave the settings unchanged.
        var d = new Microsoft.Win32.OpenFolderDialog { Title = title, InitialDirectory = Directory.Exists(current) ? current : "" };
        return d.ShowDialog(this) == true ? d.FolderName : null;
    }
    void PickVideoFolder_Click(object sender, RoutedEventArgs e)
    {
        var f = PickFolder(AppSettings.Current.VideoFolder, "Where should videos go?");
        if (f == null) return;
        AppSettings.Current.VideoFolder = f; AppSettings.Current.Save(); RefreshFolders(); RefreshOneClick();
    }
    void PickMusicFolder_Click(object sender, RoutedEventArgs e)
    {
        var f = PickFolder(AppSettings.Current.MusicFolder, "Where should music go?");
        if (f == null) return;
        AppSettings.Current.MusicFolder = f; AppSettings.Current.Save(); RefreshFolders(); RefreshOneClick();
    }
    void PickDjFolder_Click(object sender, RoutedEventArgs e)
    {
        var f = PickFolder(AppSettings.Current.DjFolder, "Your ELLENIA DJ music folder");
        if (f == null) return;
        AppSettings.Current.DjFolder = f; AppSettings.Current.Save(); RefreshFolders();
    }

    async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The refresh must succeed before Updater.Available is consulted; a found update moves to
        // the Downloads page, where CheckAppUpdate puts up its banner.
        var ok = await Manifest.Refresh();
        if (!ok) { Ui.Say(this, "Couldn't reach the ELLENIA server. Check your internet.", "TelleVio"); return; }
        if (Updater.Available() != null) { NavDownloads.IsChecked = true; CheckAppUpdate(); }
        else Ui.Say(this, $"You have the latest version ({Server.AppVersion}).", "TelleVio");
        // This engine check is non-quiet, so its progress banner shows whenever an update runs;
        // the app update's banner, which it replaced, is put back afterwards.
        if (!_q.EngineBusy) await EnsureEngine();
        CheckAppUpdate();
        RefreshAbout();
    }
    void OpenData_Click(object sender, RoutedEventArgs e) => Ui.Open(AppPaths.DataDir);
    void Website_Click(object sender, RoutedEventArgs e) => Ui.Open(Server.BaseUrl);

    // ---- account & stats ---------------------------------------------------

    void RefreshAccount()
    {
        // Rebuilds the stats, then swaps between the paid and free cards; on the free plan a
        // revoked or expired status explains why the key no longer works.
        BuildStats();
        var l = License.Current;
        PaidCard.Visibility = l.IsPaid ? Visibility.Visible : Visibility.Collapsed;
        FreeCard.Visibility = l.IsPaid ? Visibility.Collapsed : Visibility.Visible;
        ActivateTitle.Text = l.IsPaid ? "Use a different key" : "Have a key or an invite code?";
        if (l.IsPaid)
        {
            PaidPlan.Text = l.PlanName + " ✓";
            // Keys longer than 14 characters show their first 9 and last 4 characters, e.g. a
            // 20-character key becomes 9 characters, an ellipsis and 4 characters.
            var shown = l.Key.Length > 14 ? l.Key[..9] + "…" + l.Key[^4..] : l.Key;
            PaidLine.Text = $"Key {shown}" + (string.IsNullOrEmpty(l.Email) ? "" : " · " + l.Email) +
                            $" · up to {l.DevicesMax} PC(s)" + (l.Expires.HasValue ? $" · renews {l.Expires:MMMM d, yyyy}" : " · lifetime");
            var f = l.Features;
            // A playlist limit of 0 is described as whole playlists and channels; any other value
            // is shown as a cap.
            var fl = new List<string> { "✓ Unlimited downloads", "✓ Up to " + Quality.Name(f.MaxHeight),
                f.PlaylistLimit == 0 ? "✓ Whole playlists & channels" : $"✓ Playlists up to {f.PlaylistLimit} videos" };
            if (f.Subtitles) fl.Add("✓ Subtitles");
            if (f.Trim) fl.Add("✓ Trim before saving");
            if (f.Lossless) fl.Add("✓ FLAC / WAV");
            if (f.DjSend) fl.Add("✓ Send to ELLENIA DJ");
            if (f.BulkImport) fl.Add("✓ Paste many links at once");
            if (f.Commercial) fl.Add("✓ Business use");
            PaidFeatures.Text = string.Join("\n", fl);
        }
        else if (l.Status is "revoked" or "expired")
        {
            ActivateMsg.Foreground = (System.Windows.Media.Brush)FindResource("Orange");
            ActivateMsg.Text = l.Status == "expired"
                ? "Your key has expired. Renew it on the website to get Premium back."
                : "Your key was turned off. Contact support if this is a mistake.";
        }
    }

    /// <summary>
    /// Looks up a brush resource by key; FindResource throws when the key is missing.
    /// </summary>
    Brush B(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Parses a colour string such as "#13241D" into a brush.
    /// </summary>
    static Brush Hex(string h) => (Brush)new BrushConverter().ConvertFromString(h);

    void BuildStats()
    {
        // Discards and rebuilds the whole panel on every call: two rows of tiles, a 14-day bar
        // chart, top sites beside failure reasons, and milestones with a reset link.
        var s = Stats.Current;
        StatsSince.Text = $"Counting since {s.Since:MMMM d, yyyy}";
        StatsPanel.Children.Clear();

        Brush G = B("Green"), R = B("Red"), O = B("Orange"), Blue = B("Blue");

        // top row — the headline numbers
        var top = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(-6, 0, -6, 6) };
        // "This week" counts from six days ago, so it covers today plus the six days before it.
        top.Children.Add(Tile("Downloaded", s.Ok.ToString("N0"), G, "#13241D", $"{s.OkSince(DateTime.Today)} today · {s.OkSince(DateTime.Today.AddDays(-6))} this week"));
        top.Children.Add(Tile("Failed", s.Failed.ToString("N0"), R, "#2A1416", s.Failed == 0 ? "Nothing failed 🎉" : "See why below"));
        // Colour bands: 90% or more is green, 70 to 89 orange, anything lower red.
        top.Children.Add(Tile("Success rate", s.SuccessRate + "%", s.SuccessRate >= 90 ? G : s.SuccessRate >= 70 ? O : R, "#171A21", $"{s.Total:N0} tries in all"));
        top.Children.Add(Tile("Saved to your PC", Quality.Bytes(s.Bytes), Blue, "#162033", s.BiggestFile > 0 ? "Biggest: " + Quality.Bytes(s.BiggestFile) : "—"));
        StatsPanel.Children.Add(top);

        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(-6, 0, -6, 8) };
        row.Children.Add(Tile("Videos", s.Videos.ToString("N0"), B("Text"), "#171A21", size: 24));
        row.Children.Add(Tile("Songs (MP3)", s.Mp3s.ToString("N0"), B("Text"), "#171A21", s.Converted > 0 ? $"{s.Converted} converted" : null, 24));
        row.Children.Add(Tile("Playlists & channels", s.Playlists.ToString("N0"), B("Text"), "#171A21", size: 24));
        row.Children.Add(Tile("Fastest speed", s.PeakSpeed > 0 ? Quality.Bytes(s.PeakSpeed) + "/s" : "—", R, "#171A21", "your record", 24));
        StatsPanel.Children.Add(row);

        // 14-day chart
        var card = new Border { Style = (Style)FindResource("CardBorder") };
        var body = new StackPanel();
        var head = new Grid();
        head.Children.Add(new TextBlock { Text = "Last 14 days", Style = (Style)FindResource("H2") });
        var legend = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        legend.Children.Add(Dot(G)); legend.Children.Add(new TextBlock { Text = "Downloaded", Foreground = B("Muted"), FontSize = 12, Margin = new Thickness(6, 0, 14, 0) });
        legend.Children.Add(Dot(R)); legend.Children.Add(new TextBlock { Text = "Failed", Foreground = B("Muted"), FontSize = 12, Margin = new Thickness(6, 0, 0, 0) });
        head.Children.Add(legend);
        body.Children.Add(head);

        // Fourteen dates ending today: i = 0 gives today minus 13 days and i = 13 gives today.
        var days = Enumerable.Range(0, 14).Select(i => DateTime.Today.AddDays(i - 13)).ToList();
        // Day gives successes at index 0 and failures at index 1; the busiest day's total sets the
        // scale, floored at 1 so an empty fortnight never divides by zero.
        var max = Math.Max(1, days.Max(d => s.Day(d).Sum()));
        var chart = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Height = 150, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var d in days)
        {
            var counts = s.Day(d);
            var col = new DockPanel { Margin = new Thickness(5, 0, 5, 0), LastChildFill = false };
            var label = new TextBlock { Text = d == DateTime.Today ? "Today" : string.Concat(d.ToString("ddd").Take(2)) + " " + d.Day, FontSize = 10.5,
                Foreground = d == DateTime.Today ? B("Text") : B("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(label, Dock.Bottom);
            col.Children.Add(label);
            // Bars share a 110-pixel scale inside the 150-pixel chart: with a busiest day of 10, a
            // day with 5 successes and 1 failure draws 55 and 11 pixels.
            var fail = new Border { Background = R, Height = counts[1] * 110.0 / max, CornerRadius = new CornerRadius(0, 0, 4, 4), ToolTip = $"{counts[1]} failed" };
            // The success bar sits on the failure bar, so its lower corners are squared only when
            // a failure bar is beneath it.
            var ok = new Border { Background = G, Height = counts[0] * 110.0 / max, CornerRadius = new CornerRadius(4, 4, counts[1] > 0 ? 0 : 4, counts[1] > 0 ? 0 : 4), ToolTip = $"{counts[0]} downloaded" };
            // Docking from the bottom goes label, failure bar, success bar, then the total, so the
            // stack grows upward.
            DockPanel.SetDock(fail, Dock.Bottom); DockPanel.SetDock(ok, Dock.Bottom);
            col.Children.Add(fail); col.Children.Add(ok);
            if (counts.Sum() > 0)
            {
                var n = new TextBlock { Text = counts.Sum().ToString(), FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, Foreground = B("Soft"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3) };
                DockPanel.SetDock(n, Dock.Bottom);
                col.Children.Add(n);
            }
            chart.Children.Add(col);
        }
        body.Children.Add(chart);
        card.Child = body;
        StatsPanel.Children.Add(card);

        // breakdowns
        var two = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        two.ColumnDefinitions.Add(new ColumnDefinition());
        two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        two.ColumnDefinitions.Add(new ColumnDefinition());
        var sites = ListCard("Top sites", s.Sites, G, "No downloads yet — paste a link to start.");
        var reasons = ListCard("Why downloads failed", s.FailReasons, R, "No fails. Clean run! 💪");
        // When sign-in failures were recorded and the app is not signed in, the failure card gets
        // a button that signs in, requeues failed jobs and redraws the stats.
        if (s.FailReasons.ContainsKey("YouTube sign-in") && !YouTubeLogin.SignedIn)
        {
            var sp = (StackPanel)reasons.Child;
            var yt = new Button { Style = (Style)FindResource("Primary"), Content = "Sign in to YouTube", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(20, 0, 20, 0) };
            yt.Click += (_, _) => { if (SignInWindow.Run(this)) { RefreshYouTubeLogin(); ResumeAllFailed(); BuildStats(); } };
            sp.Children.Add(yt);
        }
        Grid.SetColumn(reasons, 2);
        two.Children.Add(sites); two.Children.Add(reasons);
        StatsPanel.Children.Add(two);

        // milestones
        var ms = new Border { Style = (Style)FindResource("CardBorder") };
        var mb = new StackPanel();
        mb.Children.Add(new TextBlock { Text = "Milestones", Style = (Style)FindResource("H2") });
        var wrap = new WrapPanel();
        // Badges yields an icon, a label and whether it has been earned; unearned ones are drawn
        // faded.
        foreach (var (icon, label, got) in s.Badges())
        {
            var b = new Border
            {
                Background = got ? Hex("#13241D") : Hex("#12151B"),
                BorderBrush = got ? B("Green") : B("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(99), Padding = new Thickness(12, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 8), Opacity = got ? 1 : 0.45,
                ToolTip = got ? "Unlocked!" : "Not yet"
            };
            var inner = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            inner.Children.Add(new TextBlock { Text = icon, FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"), FontSize = 15, Margin = new Thickness(0, 0, 7, 0) });
            inner.Children.Add(new TextBlock { Text = label, FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = got ? B("Text") : B("Muted"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            b.Child = inner;
            wrap.Children.Add(b);
        }
        mb.Children.Add(wrap);
        var reset = new Button { Style = (Style)FindResource("Link"), Content = "Reset my numbers", HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        reset.Click += (_, _) =>
        {
            // Choice 1 is Reset, which clears the counters and redraws at once; any other result
            // keeps them.
            if (Dialog.Show(this, "Reset your numbers?",
                    "Downloads, fails, sizes and milestones go back to zero. Your files and Library stay.",
                    "warn", ("Cancel", "Ghost", null), ("Reset", "Primary", null)) == 1)
            { Stats.Reset(); BuildStats(); }
        };
        mb.Children.Add(reset);
        ms.Child = mb;
        StatsPanel.Children.Add(ms);
    }

    /// <summary>
    /// Headline tiles default to a 34-point value; the second row passes 24.
    /// </summary>
    Border Tile(string label, string value, Brush color, string bg, string sub = null, double size = 34)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, Foreground = B("Muted") });
        sp.Children.Add(new TextBlock { Text = value, FontSize = size, FontWeight = System.Windows.FontWeights.Bold, Foreground = color, Margin = new Thickness(0, 4, 0, 0), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(sub))
            sp.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = B("Muted"), Margin = new Thickness(0, 2, 0, 0), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        var card = new Border
        {
            Background = Hex(bg), BorderBrush = B("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(6, 0, 6, 12)
        };
        card.Child = sp;
        return card;
    }

    static Ellipse Dot(Brush b) => new() { Width = 9, Height = 9, Fill = b, VerticalAlignment = System.Windows.VerticalAlignment.Center };

    /// <summary>A simple bar-list card (used for "top sites" and "why it failed").</summary>
    Border ListCard(string title, Dictionary<string, int> data, Brush color, string empty)
    {
        var card = new Border { Style = (Style)FindResource("CardBorder") };
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("H2") });
        // Shows at most the six largest entries, highest first.
        var rows = data.OrderByDescending(kv => kv.Value).Take(6).ToList();
        if (rows.Count == 0)
            body.Children.Add(new TextBlock { Text = empty, Foreground = B("Muted"), FontSize = 13 });
        // The largest count sets the full width, and each bar is two star columns, count and max
        // minus count: with counts 8, 4 and 2, the row for 4 fills half its track.
        var max = Math.Max(1, rows.Select(t => t.Value).DefaultIfEmpty(1).Max());
        foreach (var (label, count) in rows)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            var l = new TextBlock { Text = label, FontSize = 13, Foreground = B("Soft"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            row.Children.Add(l);
            var track = new Border { Background = Hex("#222733"), CornerRadius = new CornerRadius(99), Height = 8, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var fill = new Border { Background = color, CornerRadius = new CornerRadius(99), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var bar = new Grid();
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(count, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(max - count, GridUnitType.Star) });
            fill.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            bar.Children.Add(fill);
            track.Child = bar;
            Grid.SetColumn(track, 1);
            row.Children.Add(track);
            var num = new TextBlock { Text = count.ToString("N0"), FontSize = 13, FontWeight = System.Windows.FontWeights.Bold, Foreground = color, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Grid.SetColumn(num, 2);
            row.Children.Add(num);
            body.Children.Add(row);
        }
        card.Child = body;
        return card;
    }

    // ---- banner retry button ------------------------------------------------

    void RetryFailed_Click(object sender, RoutedEventArgs e) => ResumeAllFailed();

    /// <summary>
    /// Polled from Tick, so the button appears within half a second of a job failing.
    /// </summary>
    void RefreshRetryButton() => RetryFailedButton.Visibility =
        _q.Jobs.Any(j => j.State == JobState.Failed) ? Visibility.Visible : Visibility.Collapsed;

    async void Activate_Click(object sender, RoutedEventArgs e) => await DoActivate();
    async void KeyBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) await DoActivate(); }

    async Task DoActivate()
    {
        // The button stays disabled during the server call; on success the boxes are cleared,
        // everything that depends on the plan is redrawn, and the queue is pumped because the
        // limits may have changed.
        ActivateButton.IsEnabled = false;
        ActivateMsg.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
        ActivateMsg.Text = "Checking…";
        // The email text is sent even while its box is hidden; only INV keys reveal it.
        var (ok, msg) = await License.Activate(KeyBox.Text, InviteEmail.Text.Trim());
        ActivateButton.IsEnabled = true;
        ActivateMsg.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Green" : "Red");
        ActivateMsg.Text = msg;
        if (ok) { KeyBox.Text = ""; InviteEmail.Text = ""; RefreshPlan(); RefreshAccount(); RefreshOneClick(); _q.Pump(); }
    }

    async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (!Ui.Ask(this, "Remove this PC from your key?\n\nThe app goes back to the free plan here, and you can activate the key on another PC.", "TelleVio")) return;
        // A false result is reported as a connection problem and the plan views are left alone.
        if (await License.Deactivate()) { RefreshPlan(); RefreshAccount(); }
        else Ui.Say(this, "Couldn't reach the ELLENIA server. Check your internet and try again.", "TelleVio");
    }

    async void CheckLicense_Click(object sender, RoutedEventArgs e)
    {
        // After the forced check both plan views are redrawn before the result is reported.
        await License.Check(true); RefreshPlan(); RefreshAccount();
        Ui.Say(this, License.Current.IsPaid ? "Your license is active. ✓" : "Your license isn't active on this PC.", "TelleVio");
    }

    void Buy_Click(object sender, RoutedEventArgs e) => Ui.Open(Manifest.Current.PricingUrl);
    void LostKey_Click(object sender, RoutedEventArgs e) => Ui.Open(Server.RetrieveUrl);
}
