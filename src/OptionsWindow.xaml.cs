/*
 * Shows the details of a video or playlist and collects the settings for one download job,
 * returning them through Result, Picked, Remember and WantsUpgrade when the dialog closes. The
 * constructor fills in the header, builds the playlist checkbox list and the subtitle language
 * chips, then calls Build to create the quality cards for the current tab. Build runs again on
 * every tab switch and rewrites _picked, the card value that Go_Click later turns into a height or
 * an audio format. Feature flags in _f lock cards and extras. Go_Click checks the picks and trim
 * times before it sets DialogResult.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TelleVio.Core;

namespace TelleVio;

public partial class OptionsWindow : Window
{
    /// <summary>
    /// Must stay in descending order: Build takes the first step a height reaches within 90%, so
    /// the largest matching step wins.
    /// </summary>
    static readonly int[] Steps = { 4320, 2160, 1440, 1080, 720, 480, 360 };
    /// <summary>
    /// Accepts forms like "90", "12:30", "1:02:05" or "12.5", which means one to three
    /// colon-separated groups with an optional fraction.
    /// </summary>
    static readonly Regex TimeRx = new(@"^\d{1,2}(:\d{1,2}){0,2}(\.\d+)?$");

    private readonly MediaInfo _info;
    private readonly Features _f;
    private readonly Preset _preset;
    /// <summary>
    /// Value of the selected quality card, either a height such as "1080" or "0", or an audio
    /// format such as "mp3".
    /// </summary>
    private string _picked = "";
    private string _subLang = "en";

    /// <summary>The chosen options (null if cancelled).</summary>
    public JobOptions? Result { get; private set; }
    /// <summary>
    /// Set only when Download succeeds, from RememberCheck.
    /// </summary>
    public bool Remember { get; private set; }
    /// <summary>
    /// True when a playlist is blocked by the plan and the user pressed the upgrade button.
    /// DialogResult is then false and Result stays null.
    /// </summary>
    public bool WantsUpgrade { get; private set; }

    /// <summary>Playlist entries the user picked (in playlist order), or empty for a single video.</summary>
    public List<Entry> Picked { get; private set; } = new();
    /// <summary>
    /// Pairs each playlist checkbox with its entry in playlist order, so Go_Click can read the
    /// ticked entries back in that order.
    /// </summary>
    private readonly List<(CheckBox Cb, Entry Entry)> _picks = new();

    public OptionsWindow(MediaInfo info, LicenseInfo lic, Preset preset)
    {
        InitializeComponent();
        // A null preset falls back to a default Preset, so later reads of its fields need no null
        // checks.
        _info = info; _f = lic.Features; _preset = preset ?? new Preset();
        Ui.DarkTitleBar(this);

        TitleText.Text = info.IsPlaylist ? info.PlaylistTitle : info.Title;
        // Capitalises the first letter of the site name, e.g. "vimeo" becomes "Vimeo".
        var meta = new List<string> { char.ToUpperInvariant(info.Site.FirstOrDefault()) + new string(info.Site.Skip(1).ToArray()) };
        if (info.IsPlaylist) meta.Add($"{info.Entries.Count} videos");
        // Durations of an hour or more include hours: 3725 s shows as 1:02:05 and 125 s as 2:05.
        if (info.Duration > 0) meta.Add(TimeSpan.FromSeconds(info.Duration).ToString(info.Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss"));
        if (!string.IsNullOrEmpty(info.Uploader)) meta.Add(info.Uploader!);
        if (info.SubLangs.Count > 0) meta.Add($"subtitles in {info.SubLangs.Count} languages");
        MetaText.Text = string.Join(" · ", meta.Where(m => !string.IsNullOrWhiteSpace(m)));

        if (Uri.TryCreate(info.Thumbnail, UriKind.Absolute, out var u))
        {
            // Any exception while creating the image is swallowed and the thumbnail stays blank,
            // so it can't stop the dialog from opening.
            try { Thumb.ImageSource = new BitmapImage(u); } catch { /* ignore */ }
        }

        if (info.IsPlaylist)
        {
            PlaylistBox.Visibility = Visibility.Visible;
            int count = info.Entries.Count;

            // Plans without playlists get the go-pro screen.
            if (_f.PlaylistLimit < 0)
            {
                PlaylistText.Text = $"This is a playlist with {count} videos. Whole playlists and channels are part of Premium.";
                GoButton.Content = "⭐ Go Premium";
            }
            else if (_f.PlaylistLimit > 0 && count > _f.PlaylistLimit)
                PlaylistText.Text = $"This playlist has {count} videos. Your plan saves up to {_f.PlaylistLimit} at a time — we'll get the first {_f.PlaylistLimit}. They go in a folder called “{info.PlaylistTitle}”.";
            else
                PlaylistText.Text = $"Pick the videos you want ({count} in this playlist). They go in a folder called “{info.PlaylistTitle}”.";

            // Let the user choose exactly which videos to grab (YouTube-style checkbox list).
            if (_f.PlaylistLimit >= 0)
            {
                // A PlaylistLimit of 0 means no cap. A negative limit never reaches this block,
                // and a positive one pre-ticks only the first N entries.
                int cap = _f.PlaylistLimit > 0 ? _f.PlaylistLimit : int.MaxValue;
                int n = 0;
                foreach (var en in info.Entries)
                {
                    n++;
                    string dur = en.Duration > 0 ? "  ·  " + TimeSpan.FromSeconds(en.Duration).ToString(en.Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss") : "";
                    var cb = new CheckBox
                    {
                        Content = $"{n}. {(string.IsNullOrWhiteSpace(en.Title) ? en.Url : en.Title)}{dur}",
                        IsChecked = n <= cap,
                        Margin = new Thickness(0, 0, 0, 6)
                    };
                    // Click fires only on user clicks. Code that sets IsChecked (select all or
                    // none) calls UpdatePickCount itself.
                    cb.Click += (_, _) => UpdatePickCount();
                    _picks.Add((cb, en));
                    PickList.Children.Add(cb);
                }
                PickRow.Visibility = Visibility.Visible;
                PickScroll.Visibility = Visibility.Visible;
                UpdatePickCount();
            }
            // Trimming is offered only for single videos, so TrimCheck stays unticked and Go_Click
            // sends empty trim times.
            TrimCheck.Visibility = Visibility.Collapsed; // don't trim a whole playlist
        }

        SubsCheck.Content = "Save subtitles (.srt)" + (_f.Subtitles ? "" : "   · PRO");
        TrimCheck.Content = "Only save part of it (trim)" + (_f.Trim ? "" : "   · PRO");
        DjCheck.Content = "Send to ELLENIA DJ (copies the song to your DJ music folder)" + (_f.DjSend ? "" : "   · PRO");
        SponsorCheck.IsChecked = _preset.SkipSponsors;
        SponsorCheck.Visibility = info.IsYouTube ? Visibility.Visible : Visibility.Collapsed;
        // Single videos with no subtitle languages hide the subtitle option. Playlists keep it.
        if (info.SubLangs.Count == 0 && !info.IsPlaylist) SubsCheck.Visibility = Visibility.Collapsed;
        // MP4 is the default checked in XAML. MKV is checked only when the preset asks for it.
        Mkv.IsChecked = _preset.Container == "mkv";

        // subtitle language choices
        var common = new[] { "en", "fr", "ht", "es", "pt" };
        // Without known languages all five common codes are offered. Otherwise the available
        // common codes come first, then up to six others, e.g. SubLangs [de, en, ja] gives [en,
        // de, ja].
        var langs = common.Where(c => info.SubLangs.Count == 0 || info.SubLangs.Contains(c))
                          .Concat(info.SubLangs.Where(l => !common.Contains(l)).Take(6)).ToList();
        if (langs.Count == 0) langs = common.ToList();
        // Keeps the preset's language when it is offered, otherwise the first chip.
        _subLang = langs.Contains(_preset.SubLang) ? _preset.SubLang : langs[0];
        foreach (var lc in langs)
        {
            var rb = new RadioButton { Style = (Style)FindResource("Chip"), Content = LangName(lc), GroupName = "lang", IsChecked = lc == _subLang, Tag = lc };
            // Each chip's Tag holds its language code, which becomes the chosen subtitle language.
            rb.Checked += (s, _) => _subLang = (string)((RadioButton)s).Tag;
            SubLangs.Children.Add(rb);
        }

        var settings = AppSettings.Current;
        // Checking TabAudio here already fires Tab_Checked, which runs Build. Build clears the
        // grid first, so running it again below does no harm.
        if (!info.HasVideo) { TabAudio.IsChecked = true; TabVideo.IsEnabled = false; }
        else if (_preset.Mode == "audio") TabAudio.IsChecked = true;

        Build();
        SaveToText.Text = $"Saves to: {(TabAudio.IsChecked == true ? settings.MusicFolder : settings.VideoFolder)}";
    }

    /// <summary>
    /// Only the part before the first dash selects the name, e.g. "pt-BR" gives "Português" and
    /// "en-orig" gives "English (original)". Unknown codes are shown as they are.
    /// </summary>
    private static string LangName(string code) => (code.Split('-')[0]) switch
    {
        "en" => "English", "fr" => "Français", "es" => "Español", "ht" => "Kreyòl",
        "pt" => "Português", "de" => "Deutsch", "it" => "Italiano", "ar" => "العربية",
        "zh" => "中文", "ja" => "日本語", "ko" => "한국어", "ru" => "Русский",
        "hi" => "हिन्दी", "nl" => "Nederlands", _ => code
    } + (code.Contains("-orig") ? " (original)" : "");

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // TabVideo is checked in XAML, so this handler fires inside InitializeComponent before
        // _info is assigned.
        if (_info == null || OptionGrid == null) return; // during initialization
        Build();
        if (SaveToText != null)
            SaveToText.Text = $"Saves to: {(TabAudio.IsChecked == true ? AppSettings.Current.MusicFolder : AppSettings.Current.VideoFolder)}";
    }

    /// <summary>
    /// The null-conditional allows this to run before TabAudio is created.
    /// </summary>
    private bool Audio => TabAudio?.IsChecked == true;

    private void Build()
    {
        if (OptionGrid == null || _info == null) return;
        // Build runs on every tab switch, so the old cards must go before the new set is added.
        OptionGrid.Children.Clear();
        var items = new List<(string Value, string Label, string Sub, bool Locked)>();

        if (!Audio)
        {
            var heights = _info.Heights; // actual resolutions available, e.g. [1440, 1080, 720]
            // offer each available height, bucketed by friendly name, top few
            var showHeights = heights.Select(h => Steps.FirstOrDefault(st => h >= st * 0.9)).Where(x => x > 0).Distinct().OrderByDescending(x => x).ToList();
            if (heights.Count > 0 && showHeights.Count == 0) showHeights.Add(heights[0]); // unmapped (e.g. 240) -> show max
            foreach (var h in showHeights.Take(6))
            {
                string friendly = h switch { >= 4320 => "8K", >= 2160 => "4K Ultra HD", >= 1440 => "2K", >= 1080 => "Full HD", >= 720 => "HD", _ => "Data saver" };
                // A card is locked when its height is above the plan's MaxHeight.
                items.Add((h.ToString(), friendly, $"{h}p" + (h >= 2160 ? " · big files" : ""), h > _f.MaxHeight));
            }
            // With no known heights, a single "0" card stands for whatever the site offers.
            if (heights.Count == 0) items.Add(("0", "Best available", "Whatever the site offers", false));
            ContainerRow.Visibility = Visibility.Visible;
            DjCheck.Visibility = Visibility.Collapsed;
            if (_info.SubLangs.Count > 0 || _info.IsPlaylist) SubsCheck.Visibility = Visibility.Visible;
            if (SubsCheck.IsChecked == true) SubLangs.Visibility = Visibility.Visible;
        }
        else
        {
            items.Add(("mp3", "MP3 320 kbps", "Plays everywhere · cover art + tags", false));
            items.Add(("m4a", "M4A (original)", "Best quality, small file", false));
            items.Add(("flac", "FLAC", "Lossless", !_f.Lossless));
            items.Add(("wav", "WAV", "For DJs & editing", !_f.Lossless));
            items.Add(("ogg", "OGG", "Small & open", false));
            ContainerRow.Visibility = Visibility.Collapsed;
            DjCheck.Visibility = Visibility.Visible;
            SubsCheck.Visibility = Visibility.Collapsed;
            SubLangs.Visibility = Visibility.Collapsed;
        }
        // A playlist with no subtitle languages hides subtitles in audio mode.
        if (_info.IsPlaylist && SubsCheck.Visibility == Visibility.Visible && _info.SubLangs.Count == 0 && Audio) SubsCheck.Visibility = Visibility.Collapsed;

        var unlocked = items.Where(o => !o.Locked).ToList();
        string want = Audio ? _preset.AudioFormat : _preset.Height.ToString();
        // If the preset's choice is missing or locked, audio falls back to mp3 and video to the
        // first unlocked height at or under 1080. Example: preset 2160, MaxHeight 1080, heights
        // [2160,1080,720] gives 1080. Failing that, the first unlocked card, then the first card.
        if (!unlocked.Any(o => o.Value == want))
            want = Audio ? "mp3" : (unlocked.FirstOrDefault(o => int.TryParse(o.Value, out int h) && h <= 1080).Value ?? unlocked.FirstOrDefault().Value ?? items[0].Value);
        _picked = want;

        foreach (var o in items)
        {
            var stack = new StackPanel();
            var title = new TextBlock { Text = o.Label + (o.Locked ? "   PRO" : ""), FontSize = 15, FontWeight = FontWeights.Bold };
            if (o.Locked) title.Foreground = (System.Windows.Media.Brush)FindResource("Orange");
            stack.Children.Add(title);
            stack.Children.Add(new TextBlock { Text = o.Sub, FontSize = 12, Foreground = (System.Windows.Media.Brush)FindResource("Muted"), Margin = new Thickness(0, 3, 0, 0) });
            var rb = new RadioButton { Style = (Style)FindResource("OptionCard"), Content = stack, GroupName = "opt", Tag = o.Value, IsChecked = o.Value == _picked };
            bool locked = o.Locked;
            rb.Checked += (s, _) =>
            {
                string val = (string)((RadioButton)s).Tag;
                // A locked card shows the warning and re-checks the card whose value matches
                // _picked, so a locked value never reaches _picked.
                if (locked) { ShowWarn("That quality is part of Premium. Pick another, or tap “Go Premium”."); foreach (var rb2 in OptionGrid.Children.OfType<RadioButton>()) if ((string)rb2.Tag == _picked) rb2.IsChecked = true; return; }
                _picked = val; WarnText.Visibility = Visibility.Collapsed;
            };
            OptionGrid.Children.Add(rb);
        }
    }

    private void ShowWarn(string text) { WarnText.Text = text; WarnText.Visibility = Visibility.Visible; }

    private void Extra_Click(object sender, RoutedEventArgs e)
    {
        var cb = (CheckBox)sender;
        // Extras without a feature flag, such as SponsorCheck, are always allowed.
        bool ok = cb == SubsCheck ? _f.Subtitles : cb == TrimCheck ? _f.Trim : cb == DjCheck ? _f.DjSend : true;
        if (!ok && cb.IsChecked == true) { cb.IsChecked = false; ShowWarn("That's part of Premium. Tap “Go Premium” to unlock it."); return; }
        // DJ copying is still allowed without a DJ folder. The user is only warned.
        if (cb == DjCheck && cb.IsChecked == true && string.IsNullOrEmpty(AppSettings.Current.DjFolder))
            ShowWarn("Choose your ELLENIA DJ music folder in Settings first (the song still downloads to your Music folder).");
        SubLangs.Visibility = SubsCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TrimRow.Visibility = TrimCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Go_Click(object sender, RoutedEventArgs e)
    {
        // A plan without playlists → send them to upgrade.
        if (_info.IsPlaylist && _f.PlaylistLimit < 0) { WantsUpgrade = true; DialogResult = false; return; }
        if (_info.IsPlaylist)
        {
            // Reads the ticks in playlist order.
            Picked = _picks.Where(p => p.Cb.IsChecked == true).Select(p => p.Entry).ToList();
            if (Picked.Count == 0) { ShowWarn("Tick at least one video."); return; }
            // Checkboxes can be ticked by hand past the cap, so the limit is checked again here.
            if (_f.PlaylistLimit > 0 && Picked.Count > _f.PlaylistLimit) { ShowWarn($"Your plan saves up to {_f.PlaylistLimit} videos at a time. Untick some."); return; }
        }

        string ts = TrimCheck.IsChecked == true ? TrimStart.Text.Trim() : "";
        string te = TrimCheck.IsChecked == true ? TrimEnd.Text.Trim() : "";
        // Empty trim times are allowed. Each non-empty one must match TimeRx.
        if ((ts != "" && !TimeRx.IsMatch(ts)) || (te != "" && !TimeRx.IsMatch(te)))
        {
            ShowWarn("Write trim times like 12:30 or 1:02:05."); return;
        }

        var s = AppSettings.Current;
        Result = new JobOptions
        {
            Mode = Audio ? "audio" : "video",
            Height = !Audio && int.TryParse(_picked, out int h) ? h : 1080,
            AudioFormat = Audio ? _picked : _preset.AudioFormat,
            Container = Mkv.IsChecked == true ? "mkv" : "mp4",
            Subtitles = !Audio && SubsCheck.IsChecked == true,
            SubLang = _subLang,
            TrimStart = ts, TrimEnd = te,
            SkipSponsors = SponsorCheck.IsChecked == true && _info.IsYouTube,
            SendToDj = Audio && DjCheck.IsChecked == true,
            Folder = Audio ? s.MusicFolder : s.VideoFolder,
            SubFolder = _info.IsPlaylist ? _info.PlaylistTitle : ""
        };
        // The dialog closes when DialogResult is set, after Result is filled.
        Remember = RememberCheck.IsChecked == true;
        DialogResult = true;
    }

    /// <summary>
    /// Result stays null, which marks the dialog as cancelled.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Counts ticked videos and updates the "N of M selected" text.</summary>
    private void UpdatePickCount()
    {
        int n = _picks.Count(p => p.Cb.IsChecked == true);
        PickCount.Text = $"{n} of {_picks.Count} selected";
        // The button is relabelled only for playlists where picking is offered.
        if (GoButton != null && _info?.IsPlaylist == true && _f.PlaylistLimit >= 0)
            GoButton.Content = n == 1 ? "Download 1 video" : $"Download {n} videos";
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        int cap = _f.PlaylistLimit > 0 ? _f.PlaylistLimit : int.MaxValue;
        int n = 0;
        // Ticks only the first cap entries, e.g. a limit of 25 with 40 entries ticks 1–25 and
        // leaves 26–40 unticked.
        foreach (var p in _picks) p.Cb.IsChecked = (++n) <= cap;   // stops at the plan's limit
        if (_f.PlaylistLimit > 0 && _picks.Count > _f.PlaylistLimit) ShowWarn($"Your plan saves up to {_f.PlaylistLimit} videos at a time.");
        UpdatePickCount();
    }

    private void SelectNone_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in _picks) p.Cb.IsChecked = false;
        UpdatePickCount();
    }
}
