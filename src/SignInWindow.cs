/*
 * Shows a modal window with an embedded Edge browser that opens Google sign-in aimed at YouTube.
 * After every finished navigation it checks whether the profile now holds YouTube login cookies.
 * The first time it finds them it hands them to YouTubeLogin.Save, sets _saved and closes itself.
 * Run returns that flag. The browser profile is kept in AppPaths.WebViewDir. If WebView2 cannot
 * start, the banner is replaced with install instructions.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using TelleVio.Core;

namespace TelleVio;

/// <summary>In-app YouTube sign-in: real browser, captured cookies, closes itself when you're in.</summary>
public class SignInWindow : Window
{
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _web = new();
    private readonly TextBlock _status = new() { FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Set only after cookies reach YouTubeLogin.Save. It stops TrySave from saving again when more
    /// navigations finish during the closing delay, and it is what Run returns.
    /// </summary>
    private bool _saved;

    /// <summary>True if fresh cookies were captured.</summary>
    public static bool Run(Window owner)
    {
        // WPF refuses an Owner window that has never been shown, so an unloaded or null owner
        // leaves the dialog unowned.
        var w = new SignInWindow { Owner = owner?.IsLoaded == true ? owner : null };
        w.ShowDialog();
        // ShowDialog blocks until the window closes, so this is false when the user closes it
        // before a login was captured.
        return w._saved;
    }

    private SignInWindow()
    {
        Title = "Sign in to YouTube — TelleVio";
        Width = 520; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Bg");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Text");
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        SourceInitialized += (_, _) => Ui.DarkTitleBar(this);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());

        var banner = new Border { Padding = new Thickness(16, 12, 16, 12), Background = (System.Windows.Media.Brush)Application.Current.FindResource("Panel") };
        _status.Text = "Sign in with your Google account. This window closes by itself when you're done. Your login stays only on this PC.";
        banner.Child = _status;
        root.Children.Add(banner);

        Grid.SetRow(_web, 1);
        root.Children.Add(_web);
        Content = root;

        Loaded += async (_, _) =>
        {
            try
            {
                Directory.CreateDirectory(AppPaths.WebViewDir);
                // A null browser folder uses the installed WebView2 runtime. The second argument
                // puts cookies and profile data under the app's own data folder.
                var env = await CoreWebView2Environment.CreateAsync(null, AppPaths.WebViewDir);
                await _web.EnsureCoreWebView2Async(env);
                // Hooked only after EnsureCoreWebView2Async, because CoreWebView2 is null before
                // then. Every completed navigation, including each Google redirect, triggers a
                // check.
                _web.CoreWebView2.NavigationCompleted += async (_, _) => await TrySave();
                _web.CoreWebView2.Navigate("https://accounts.google.com/ServiceLogin?service=youtube&continue=https%3A%2F%2Fwww.youtube.com%2F");
            }
            catch (Exception ex)
            {
                AppPaths.Log("WebView2 failed: " + ex);
                _status.Text = "This PC is missing the Microsoft Edge WebView2 component. Install it from microsoft.com/edge/webview2 (free), then try again.";
                _status.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Orange");
            }
        };
    }

    private async Task TrySave()
    {
        if (_saved) return;
        try
        {
            var url = _web.CoreWebView2.Source ?? "";
            // Google sign-in pages are ignored. Cookies are only read once the browser has landed
            // on YouTube.
            if (!url.StartsWith("https://www.youtube.com", StringComparison.OrdinalIgnoreCase)) return;

            // An empty URI asks the cookie manager for every cookie in the profile, so the domain
            // filter below does the selecting.
            var all = await _web.CoreWebView2.CookieManager.GetCookiesAsync("");
            var cookies = all.Where(c => c.Domain.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase) || c.Domain.EndsWith("google.com", StringComparison.OrdinalIgnoreCase)).ToList();
            // Any one of these cookie names on a youtube.com domain counts as signed in. A visitor
            // without an account gets the hint below instead.
            bool signedIn = cookies.Any(c => c.Domain.EndsWith("youtube.com", StringComparison.OrdinalIgnoreCase)
                && (c.Name == "LOGIN_INFO" || c.Name == "SAPISID" || c.Name == "__Secure-3PAPISID"));
            if (!signedIn)
            {
                _status.Text = "You're on YouTube but not signed in yet — click “Sign in” at the top right of YouTube.";
                return;
            }

            // Session cookies are saved with no expiry (null) rather than the value WebView2
            // reports for them.
            YouTubeLogin.Save(cookies.Select(c => new YouTubeLogin.Cookie(c.Domain, c.Path, c.IsSecure, c.IsHttpOnly,
                c.IsSession ? null : c.Expires, c.Name, c.Value)));
            _saved = true;
            _status.Text = "✓ Signed in! YouTube downloads will use this login.";
            _status.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Green");
            // Keeps the green confirmation visible briefly before the window closes.
            await Task.Delay(1400);
            Close();
        }
        catch (Exception ex) { AppPaths.Log("Sign-in save failed: " + ex.Message); }
    }

    /// <summary>
    /// Disposing the control releases the embedded browser. A failure there is swallowed so closing
    /// always completes.
    /// </summary>
    protected override void OnClosed(EventArgs e) { try { _web.Dispose(); } catch { } base.OnClosed(e); }
}
