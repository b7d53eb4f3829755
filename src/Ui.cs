/*
 * Shared window helpers. DarkTitleBar asks DWM to paint a window's caption dark, either
 * immediately or once its handle exists. Open and ShowInFolder hand paths to the Windows shell.
 * Ask and Say route every confirmation and message through Dialog.Show, choosing the title and
 * icon kind from the wording.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Diagnostics;
using System.Windows.Interop;

namespace TelleVio;

/// <summary>
/// One place for window chrome and small helpers.  The title bar is the only piece of a Windows app
/// that doesn't come from the theme, and the default one is bright white even when the body is dark —
/// it sticks out and doesn't belong.  Asking DWM to paint it dark makes it disappear into the window,
/// the same way a Windows 11 app's does.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Returns an HRESULT: 0 means DWM accepted the attribute, nonzero means it did not.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>Call after InitializeComponent.  Safe to call more than once.</summary>
    public static void DarkTitleBar(Window w)
    {
        // A window that already has an HWND is styled now. Otherwise the work waits for
        // SourceInitialized, the first moment the handle exists.
        if (new WindowInteropHelper(w).Handle != IntPtr.Zero) Apply();
        else w.SourceInitialized += (_, _) => Apply();

        void Apply()
        {
            try
            {
                var h = new WindowInteropHelper(w).Handle;
                int on = 1;
                // 20 on Windows 11 / recent 10, 19 on older 10.  Asking for both is harmless.
                if (DwmSetWindowAttribute(h, 20, ref on, sizeof(int)) != 0)
                    DwmSetWindowAttribute(h, 19, ref on, sizeof(int));

                // Make the caption match the page behind it instead of floating above it.
                int bg = 0x110F0F;           // BGR
                // The result is ignored, so where this attribute is unsupported the caption simply
                // keeps its default colour.
                DwmSetWindowAttribute(h, 35, ref bg, sizeof(int));
            }
            catch { /* old Windows: the window just keeps its normal title bar and works exactly as before */ }
        }
    }

    /// <summary>Open a file or folder in its default app. Never throws — a dialog explains why if it can't.</summary>
    public static void Open(string target)
    {
        // UseShellExecute must be true (it defaults to false in .NET) so folders and documents
        // open in their associated app instead of being launched as programs.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Say(System.Windows.Application.Current?.MainWindow, "Couldn't open it: " + ex.Message, "Couldn't open it"); }
    }

    public static void ShowInFolder(string file)
    {
        // An existing file opens Explorer with it selected. A missing file opens its folder if
        // that still exists. Otherwise nothing happens.
        try { if (File.Exists(file)) Process.Start("explorer.exe", $"/select,\"{file}\""); else if (Directory.Exists(Path.GetDirectoryName(file))) Open(Path.GetDirectoryName(file)); }
        catch { /* best effort */ }
    }

    /// <summary>The app's own confirm — same window as Say, so a warning doesn't look different from everything else.</summary>
    public static bool Ask(Window? owner, string text, string title = "TelleVio")
    {
        // Buttons are numbered in the order given, so "Yes" is index 1. Any other result counts as
        // no. The default title becomes "Are you sure?".
        var r = Dialog.Show(owner, title == "TelleVio" ? "Are you sure?" : title, text,
            "info",
            ("Not now", "Ghost", null), ("Yes", "Primary", null));
        return r == 1;
    }

    /// <summary>Say something to the user, in the same window as everything else.</summary>
    public static void Say(Window? owner, string text, string title = "TelleVio")
    {
        // The error check runs first. A title starting "Couldn", or text containing "didn't" or
        // "Couldn", gives "error" even if a ✓ is present. Text with ✓ gives "ok", anything else
        // "info".
        string kind = (title.StartsWith("Couldn") || text.Contains("didn't") || text.Contains("Couldn")) ? "error" : (text.Contains('✓') ? "ok" : "info");
        // Only the default title is swapped out: for errors it becomes "Something went wrong". Any
        // other title is shown as given.
        Dialog.Show(owner, title == "TelleVio" ? (kind == "error" ? "Something went wrong" : "TelleVio") : title, text, kind, ("OK", "Primary", null));
    }
}
