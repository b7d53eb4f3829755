/*
 * Runs the app as a single instance and sets up app-wide error handling. OnStartup first prepares
 * the app paths, then takes a named local mutex. If another process already holds the mutex, it
 * tries to restore and focus that process's window and then shuts this copy down. The copy that
 * owns the mutex logs unhandled dispatcher and task exceptions, shows dispatcher ones in a popup,
 * records the update flag and opens MainWindow.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using TelleVio.Core;

namespace TelleVio;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a static field so the mutex created at startup stays referenced for the whole life
    /// of the process.
    /// </summary>
    private static System.Threading.Mutex? _single;

    // Bring the already-running copy (the tray one, window closed) to the foreground.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Set once in OnStartup; it is true when any command-line argument equals --updated, ignoring
    /// case.
    /// </summary>
    public static bool JustUpdated { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths.Ensure();

        // Single instance — the app may keep living in the tray (task
        // stopped), so report instead of stacking copies on every click.
        _single = new System.Threading.Mutex(true, @"Local\TelleVio-Single", out var owner);
        if (!owner)
        {
            try
            {
                var me = Process.GetCurrentProcess();
                // Only a same-named process other than this one, and with a nonzero main window
                // handle, is targeted; if none qualifies, nothing is brought forward.
                var other = Process.GetProcessesByName(me.ProcessName)
                    .FirstOrDefault(p => p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero);
                if (other != null) { ShowWindow(other.MainWindowHandle, 9 /*SW_RESTORE*/); SetForegroundWindow(other.MainWindowHandle); }
            }
            catch { }
            // Reached whether or not activation worked, so a second launch always exits without
            // creating its own window.
            Shutdown();
            return;
        }

        // Ui.Say is tried first with MainWindow as owner; if that throws, a plain MessageBox shows
        // the same message.
        DispatcherUnhandledException += (_, args) =>
        {
            AppPaths.Log("Crash: " + args.Exception);
            // One-line, dismissable.
            try { Ui.Say(MainWindow, args.Exception.Message, "Something went wrong"); }
            catch { MessageBox.Show("Something went wrong: " + args.Exception.Message, "TelleVio"); }
            // Marking the exception handled keeps the app running after the popup instead of
            // terminating.
            args.Handled = true;
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppPaths.Log("Task error: " + args.Exception);
            // After logging, SetObserved keeps the faulted task's exception from being escalated
            // any further.
            args.SetObserved();
        };

        JustUpdated = e.Args.Any(a => a.Equals("--updated", StringComparison.OrdinalIgnoreCase));
        var w = new MainWindow();
        // Assigned before Show so the crash handler can use it as the popup owner.
        MainWindow = w;
        w.Show();
    }
}
