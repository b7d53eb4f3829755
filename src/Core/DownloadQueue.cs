/*
 * Holds the download job list and the finished-file history, saves both as JSON, and decides when
 * queued jobs start. Each job-state change ends with SaveQueue and Pump, and Pump starts queued
 * jobs in Seq order until MaxParallel are running or the free daily allowance is used up. A job
 * runs on a pool thread, and its result is posted back to the captured synchronization context.
 * There, history, stats and health reports are updated before Pump runs again. Health reports
 * collect in a locked list and are sent in batches.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace TelleVio.Core;

/// <summary>
/// One finished file, as listed in History and stored in the history file.
/// </summary>
public class HistoryItem
{
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Site { get; set; } = "";
    public string Label { get; set; } = "";
    public string Thumbnail { get; set; } = "";
    public DateTime When { get; set; } = DateTime.Now;
    public long Size { get; set; }
    /// <summary>
    /// Joins site, label, size text and time with a middle dot, dropping any part that is empty.
    /// </summary>
    public string SubLine => string.Join(" · ", new[] { Site, Label, Quality.Bytes(Size), When.ToString("MMM d, h:mm tt") }.Where(s => !string.IsNullOrEmpty(s)));
    /// <summary>
    /// Checked against the disk on every read, so a moved or deleted file shows as missing.
    /// </summary>
    public bool Exists => File.Exists(FilePath);
    public bool IsVideo => Converter.IsVideo(FilePath);
}

/// <summary>The app brain: data, policy, and the job list.</summary>
public class DownloadQueue
{
    /// <summary>
    /// Captured at construction; job results are posted through it, and jobs get it as their Ui
    /// context.
    /// </summary>
    private readonly SynchronizationContext _ui;
    public event Action? Changed;
    public event Action<DownloadJob>? Finished;
    public ObservableCollection<DownloadJob> Jobs { get; } = new();
    public ObservableCollection<HistoryItem> History { get; } = new();

    public DownloadQueue()
    {
        // Without a current context, posts go to a plain SynchronizationContext, which runs them
        // on the thread pool.
        _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        // Saved jobs are loaded but not started here; they wait for the first Pump.
        LoadQueue();
        LoadHistory();
    }

    public int RunningCount => Jobs.Count(j => j.IsRunning);
    public int ActiveCount => Jobs.Count(j => j.State is JobState.Queued or JobState.Resolving or JobState.Running);
    public double TotalSpeed => Jobs.Where(j => j.State == JobState.Running).Sum(j => j.SpeedBytes);
    public bool EngineBusy => RunningCount > 0;

    /// <summary>
    /// Returns the existing job instead of a new one when the same URL and format label is already
    /// queued, resolving, running or paused; finished, failed or canceled jobs don't block a new
    /// one. insertAt is clamped, so 0 puts the job at the top and a large value at the end.
    /// </summary>
    public DownloadJob Add(string url, string title, string site, string thumb, JobOptions o, int insertAt = 0)
    {
        var dup = Jobs.FirstOrDefault(x => x.Url == url && x.Options.Label == o.Label &&
                                           x.State is JobState.Queued or JobState.Running or JobState.Paused or JobState.Resolving);
        if (dup != null) return dup;
        var job = new DownloadJob
        {
            Url = url, Title = string.IsNullOrWhiteSpace(title) ? url : title,
            Site = site, Thumbnail = thumb, Options = o, Ui = _ui
        };
        // Hooked before insertion so its state changes raise Changed from the start.
        Hook(job);
        Jobs.Insert(Math.Clamp(insertAt, 0, Jobs.Count), job);
        SaveQueue();
        Pump();
        return job;
    }

    private void Hook(DownloadJob j)
    {
        j.Ui = _ui;
        j.PropertyChanged += (_, e) =>
        {
            // Only speed and state changes are forwarded, the ones the totals above depend on.
            if (e.PropertyName is "SpeedBytes" or "State") Changed?.Invoke();
        };
    }

    /// <summary>
    /// Nothing starts until Engine.Ready. RunJob sets a job to Running before its first await, so
    /// RunningCount is checked again on each pass.
    /// </summary>
    public void Pump()
    {
        if (!Engine.Ready) return;
        int max = AppSettings.Current.MaxParallel;
        foreach (var j in Jobs.Where(j => j.State == JobState.Queued).OrderBy(j => j.Seq).ToList())
        {
            if (RunningCount >= max) break;
            // Paid plans have no per-day cap; counting one then would be pointless.
            if (!License.Current.IsPaid && License.LeftToday <= 0) break;
            _ = RunJob(j);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// j.Run works on a pool thread and returns success plus an error code. Everything after it is
    /// posted to the UI context, so history, stats and the job list change on one thread.
    /// </summary>
    private async Task RunJob(DownloadJob j)
    {
        j.State = JobState.Running;
        var (ok, code) = await Task.Run(j.Run);
        _ui.Post(_ =>
        {
            if (ok)
            {
                License.CountDownload();
                Stats.RecordOk(j);
                AddHistory(j);
                Finished?.Invoke(j);
            }
            // A failure counts in stats only when the job really ended Failed, so a pause or
            // cancel is not counted. Health is reported on success or on any failure that has a
            // code.
            if (!ok && code != null && j.State == JobState.Failed)
                Stats.RecordFail(j, code);
            if (code != null || ok) ReportHealth(j.Site, ok, code);
            SaveQueue();
            Pump();
        }, null);
    }

    public void Pause(DownloadJob j)
    {
        // Only queued, resolving or running jobs can be paused; the queue is still saved and
        // pumped, so a freed slot goes to the next job.
        if (j.State is JobState.Queued or JobState.Running or JobState.Resolving) j.Stop(JobState.Paused);
        SaveQueue();
        Pump();
    }

    public void Resume(DownloadJob j)
    {
        // Failed jobs resume too, with the old error cleared; Pump decides whether they start now.
        if (j.State == JobState.Paused || j.State == JobState.Failed)
        {
            j.Error = "";
            j.State = JobState.Queued;
        }
        SaveQueue();
        Pump();
    }

    public void Remove(DownloadJob j)
    {
        // Read before Stop, which changes the state.
        bool wasActive = j.IsRunning;
        if (j.IsRunning || j.State == JobState.Queued) j.Stop(JobState.Canceled);
        // A running FFmpeg process still holds the .frag files for a moment
        // after we signal it — trying to delete them then fails, and they'd
        // linger in Downloads forever. Give the process a beat to let go.
        if (j.State != JobState.Done)
            _ = Task.Run(async () => { if (wasActive) await Task.Delay(1500); j.CleanTemp(); });
        Jobs.Remove(j);
        SaveQueue();
        Pump();
    }

    /// <summary>
    /// Failed and paused jobs stay in the list.
    /// </summary>
    public void ClearFinished()
    {
        foreach (var j in Jobs.Where(j => j.State is JobState.Done or JobState.Canceled).ToList()) Jobs.Remove(j);
        SaveQueue();
        Changed?.Invoke();
    }

    public void PauseAll()
    {
        // Unlike Pause, this ends without Pump, so no other job is started.
        foreach (var j in Jobs.ToList()) if (j.CanPause) j.Stop(JobState.Paused);
        SaveQueue();
        Changed?.Invoke();
    }

    public void ResumeAll()
    {
        // Only paused jobs are resumed; failed ones need Resume one at a time.
        foreach (var j in Jobs) if (j.State == JobState.Paused) j.State = JobState.Queued;
        SaveQueue();
        Pump();
    }

    public void Shutdown()
    {
        // Running jobs are put back to Queued, so the saved queue starts them again on the next
        // launch.
        foreach (var j in Jobs.Where(j => j.IsRunning).ToList()) j.Stop(JobState.Queued);
        SaveQueue();
        // Send whatever health reports are still waiting.
        _ = SendHealth(true);
    }

    // ---------------------------------------------------------- persistence

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };

    /// <summary>Keep queued and in-progress downloads across restarts; finished ones live in History.</summary>
    private void SaveQueue()
    {
        try
        {
            // Done and Canceled jobs are left out, so failed and paused jobs last across restarts;
            // write errors are ignored.
            var pending = Jobs.Where(j => j.State is not (JobState.Done or JobState.Canceled)).ToList();
            File.WriteAllText(AppPaths.QueueFile, JsonSerializer.Serialize(pending, Opts));
        }
        catch { }
    }

    private void LoadQueue()
    {
        try
        {
            if (!File.Exists(AppPaths.QueueFile)) return;
            // A missing or malformed file leaves the queue empty. Each job is hooked the same way
            // Add does.
            var saved = JsonSerializer.Deserialize<List<DownloadJob>>(File.ReadAllText(AppPaths.QueueFile)) ?? new();
            foreach (var j in saved)
            {
                // Saved jobs that were mid-run (finishing included) are put back to Queued.
                if (j.State is JobState.Running or JobState.Resolving or JobState.Processing) j.State = JobState.Queued; // was in progress when we closed
                Hook(j);
                Jobs.Add(j);
            }
        }
        catch { }
    }

    /// <summary>
    /// The MP3, when one was made and exists, is inserted after the download, so it shows above it.
    /// History is then trimmed to 500 entries from the oldest end.
    /// </summary>
    private void AddHistory(DownloadJob j)
    {
        var item = new HistoryItem
        {
            Title = j.Title, FilePath = j.FilePath, Site = j.SiteName,
            Label = j.Options.Label, Thumbnail = j.Thumbnail,
            Size = File.Exists(j.FilePath) ? new FileInfo(j.FilePath).Length : 0
        };
        History.Insert(0, item);
        if (!string.IsNullOrEmpty(j.Mp3Path) && File.Exists(j.Mp3Path))
            History.Insert(0, new HistoryItem
            {
                Title = j.Title, FilePath = j.Mp3Path, Site = j.SiteName,
                Label = "MP3 320", Thumbnail = j.Thumbnail,
                Size = new FileInfo(j.Mp3Path).Length
            });
        while (History.Count > 500) History.RemoveAt(History.Count - 1);
        SaveHistory();
    }

    /// <summary>Track an "Extract Audio" conversion in History (stats + recents). Called after it completes.</summary>
    public void AddConverted(HistoryItem from, string mp3)
    {
        // Unlike AddHistory, this doesn't trim History to 500.
        Stats.RecordConverted();
        History.Insert(0, new HistoryItem
        {
            Title = from.Title, FilePath = mp3, Site = from.Site,
            Label = "MP3 320 (converted)", Thumbnail = from.Thumbnail,
            Size = File.Exists(mp3) ? new FileInfo(mp3).Length : 0
        });
        SaveHistory();
    }

    public void RemoveHistory(HistoryItem h) { History.Remove(h); SaveHistory(); }

    private void SaveHistory()
    {
        try { File.WriteAllText(AppPaths.HistoryFile, JsonSerializer.Serialize(History.ToList(), Opts)); } catch { }
    }

    private void LoadHistory()
    {
        try
        {
            if (!File.Exists(AppPaths.HistoryFile)) return;
            var saved = JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(AppPaths.HistoryFile)) ?? new();
            foreach (var h in saved) History.Add(h);
        }
        catch { }
    }

    // ---------------------------------------------------- anonymous health logging

    /// <summary>Batched, fire-and-forget reports of which sites work and which fail.</summary>
    private readonly List<object> _health = new();
    /// <summary>
    /// Starts at construction, so the time rule can't send a batch until ten minutes in.
    /// </summary>
    private DateTime _lastHealthSend = DateTime.Now;

    private void ReportHealth(string site, bool ok, string? code)
    {
        // Nothing is collected when the setting is off or the site is empty; each row holds only
        // the site, success and code.
        if (!AppSettings.Current.SendHealth || string.IsNullOrEmpty(site)) return;
        lock (_health) _health.Add(new { site = site.ToLowerInvariant(), ok, code = code ?? "" });
        _ = SendHealth();
    }

    private async Task SendHealth(bool force = false)
    {
        object[] rows; // anonymous {site, ok, code}
        lock (_health)
        {
            if (_health.Count == 0) return;
            // Without force, a batch waits for 10 rows or for 10 minutes since the last send; for
            // example, 4 rows 3 minutes after a send stay waiting. At most 50 rows go per send,
            // and the rest wait for a later call.
            if (!force && _health.Count < 10 && DateTime.Now - _lastHealthSend < TimeSpan.FromMinutes(10)) return;
            rows = _health.Take(50).ToArray();
            _health.RemoveRange(0, rows.Length);
            // Rows are removed under the lock before posting, so a failed send drops them.
            _lastHealthSend = DateTime.Now;
        }
        try
        {
            await Server.PostJson("api/report.php", new
            {
                reports = rows,
                engine = Engine.YtDlpVersion, app_version = Server.AppVersion.ToString()
            });
        }
        catch { } // logging must never trouble a user
    }
}
