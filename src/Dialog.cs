/*
 * Builds a borderless, transparent card window entirely in code and shows it modally. The window
 * holds an icon badge, a title, an optional message and a set of buttons. The static Show method
 * constructs it, blocks on ShowDialog and returns _result, which a button click sets to that
 * button's index before closing. Layout depends on whether any button has a hint: if so, buttons
 * become stacked panes, otherwise a compact row. Brushes and styles are looked up from application
 * resources by key, so every key used here, including each button's Tone, must exist or
 * FindResource throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TelleVio;

// Themed popup — replaces the OS message box (the old yellow TaskDialog look).
// Modal; returns the index of the pressed button, -1 if dismissed.
// icon: "info" | "warn" | "error" | "ok" | "list"
// label = short answer, hint = one-line consequence spelled out for a beginner.
public class Dialog : Window
{
    /// <summary>
    /// Stays -1 when the window closes without a button press, such as Escape or any other close.
    /// </summary>
    private int _result = -1;

    private Dialog(Window? owner, string title, string message, string icon, (string Label, string Tone, string? hint)[] buttons)
    {
        // Only a loaded owner is used; a null or unloaded owner gives centre-screen placement and
        // a taskbar entry of its own.
        Owner = owner?.IsLoaded == true ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = Owner == null; SizeToContent = SizeToContent.Height;
        // The hint layout needs room for consequence text, so it gets 500 instead of 460.
        Width = buttons.Any(b => b.hint != null) ? 500 : 460;
        Title = title; FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");

        var card = new Border
        {
            Background = (Brush)Application.Current.FindResource("Card"), BorderBrush = (Brush)Application.Current.FindResource("Line2"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Margin = new Thickness(18),
            Padding = new Thickness(26, 24, 26, 22),
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 6, Opacity = .55, Color = Colors.Black },
        };
        var stack = new StackPanel(); card.Child = stack; Content = card;

        // Header: tinted icon badge + title
        var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        // Chooses a background and foreground colour string per icon kind; "list" and unknown
        // kinds share the default pair, and only the badge glyph tells "list" apart.
        var (bg, fg) = icon switch
        {
            "warn"  => ("#3A2A0A", "#FBBF24"),
            "error" => ("#3B1219", "#FF4D4D"),
            "ok"    => ("#13241D", "#3DDC97"),
            _       => ("#162033", "#7AA7FF"),
        };
        var badge = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(bg)! };
        badge.Child = new TextBlock { Text = icon switch { "warn" => "!", "error" => "✕", "ok" => "✓", "list" => "≡", _ => "i" }, FontSize = 20, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(fg)! };
        head.Children.Add(badge);
        head.Children.Add(new TextBlock { Text = title, FontSize = 19, FontWeight = System.Windows.FontWeights.Bold, Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 360 });
        stack.Children.Add(head);

        if (!string.IsNullOrWhiteSpace(message))
            stack.Children.Add(new TextBlock { Text = message, FontSize = 14, LineHeight = 21, TextWrapping = System.Windows.TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.FindResource("Soft"), Margin = new Thickness(0, 0, 0, 18) });

        // Shared by every button handler and by Escape; it stores the index and then closes, which
        // lets ShowDialog return so Show can read _result.
        void Done(int i) { _result = i; Close(); }

        // Any button with a hint → stacked decision panes (big, labelled, consequence underneath).
        // No hints → compact right-aligned button row.
        if (buttons.Any(b => b.hint != null))
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                // A per-iteration copy is needed because the lambdas would otherwise all capture
                // the same loop variable and see buttons.Length when clicked.
                int idx = i;
                var (label, tone, hint) = buttons[i];
                // In the pane layout, a Ghost button without a hint becomes a small right-aligned
                // plain button instead of a full pane.
                if (tone == "Ghost" && hint == null)
                {
                    var x = new Button { Content = label, Style = (Style)Application.Current.FindResource("Ghost"), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                    x.Click += (_, _) => Done(idx);
                    stack.Children.Add(x);
                    continue;
                }
                bool primary = tone == "Primary";
                // A NaN height lets the pane grow to fit both the label and the wrapped hint.
                var b = new Button
                {
                    Style = (Style)Application.Current.FindResource("Ghost"), Height = double.NaN, Padding = new Thickness(18, 14, 18, 14),
                    Margin = new Thickness(0, 0, 0, 10), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                };
                if (primary) { b.Background = (Brush)Application.Current.FindResource("GreenBg"); b.BorderBrush = (Brush)Application.Current.FindResource("Green"); b.BorderThickness = new Thickness(2); }
                var content = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                content.Children.Add(new TextBlock { Text = label, FontSize = 15.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = primary ? (Brush)Application.Current.FindResource("Green") : (Brush)Application.Current.FindResource("Text") });
                // A non-Ghost button with no hint still gets a pane here, but its hint line is
                // empty.
                content.Children.Add(new TextBlock { Text = hint, FontSize = 12.5, Margin = new Thickness(0, 3, 0, 0),
                    Foreground = (Brush)Application.Current.FindResource("Muted"), TextWrapping = System.Windows.TextWrapping.Wrap });
                b.Content = content;
                b.Click += (_, _) => Done(idx);
                stack.Children.Add(b);
                // Focus is deferred to Loaded because controls cannot take focus before the window
                // is shown; with several Primary buttons, the last handler runs last and keeps
                // focus.
                if (primary) Loaded += (_, _) => b.Focus();
            }
        }
        else
        {
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            for (int i = 0; i < buttons.Length; i++)
            {
                int idx = i;
                // Tone is used directly as the style resource key, for example "Ghost" or
                // "Primary".
                var b = new Button { Content = buttons[i].Label, Style = (Style)Application.Current.FindResource(buttons[i].Tone), Margin = new Thickness(10, 0, 0, 0), MinWidth = 96 };
                // Primary and Upgrade buttons become IsDefault so Enter activates them, and they
                // take focus once loaded.
                if (buttons[i].Tone is "Primary" or "Upgrade") { b.IsDefault = true; Loaded += (_, _) => b.Focus(); }
                b.Click += (_, _) => Done(idx);
                actions.Children.Add(b);
            }
            stack.Children.Add(actions);
        }

        // Lets the chromeless window be dragged from anywhere; DragMove can throw if the mouse
        // button is no longer down, so failures are ignored.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
        // Escape dismisses with -1, matching the result for a close without a button.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Done(-1); };
    }

    // buttons: Label, Tone, optional hint ("⏸ Pause — keep installed, resume later").
    public static int Show(Window? owner, string title, string message, string icon = "info",
                           params (string Label, string Tone, string? hint)[] buttons)
    {
        // Show blocks until the dialog closes.
        var d = new Dialog(owner, title, message, icon, buttons);
        d.ShowDialog();
        // Returns an index into buttons exactly as passed, or -1 if the dialog was dismissed.
        return d._result;
    }
}
