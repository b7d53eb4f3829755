/*
 * Turns a downloaded video into an MP3 with ffmpeg: the first audio track at 320 kbps, saved
 * beside the video under a name that never overwrites. Output goes to the temp folder and is moved
 * into place only after ffmpeg succeeds. Progress comes from ffmpeg's -progress lines on stdout
 * divided by the duration ffprobe reports. Without a duration no percentages appear until the
 * final 100. IsVideo lets callers decide which files qualify.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TelleVio.Core;

/// <summary>
/// Converts a finished download straight to MP3.  Used when someone downloaded video and wants
/// the audio too, without going back to the site and pulling the whole thing again.
/// </summary>
public static class Converter
{
    /// <returns>Path of the MP3 that was written.</returns>
    public static async Task<string> ToMp3(string video, IProgress<int>? progress = null)
    {
        if (!File.Exists(video)) throw new Exception("That file was moved or deleted.");
        if (!File.Exists(AppPaths.Ffmpeg)) throw new Exception("The video tools aren't ready yet. Try again in a minute.");

        var folder = Path.GetDirectoryName(video)!;
        var mp3 = Path.Combine(folder, Path.GetFileNameWithoutExtension(video) + ".mp3");
        // When "clip.mp3" exists the name becomes "clip (2).mp3", then "clip (3).mp3", until a
        // free name is found.
        for (int n = 2; File.Exists(mp3); n++) mp3 = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(video)} ({n}).mp3");

        // Write to temp first, then move — so a failed run never leaves a half-written MP3 behind.
        var tmp = Path.Combine(AppPaths.TempDir, Guid.NewGuid().ToString("N") + ".mp3");

        var psi = new ProcessStartInfo(AppPaths.Ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        // -map 0:a:0 takes the first audio stream and -vn drops video. -map_metadata 0 carries the
        // source tags over as ID3v2.3. -y lets ffmpeg write the temp file without prompting.
        // ArgumentList passes each path as one argument even with spaces.
        foreach (var a in new[] { "-hide_banner", "-y", "-i", video, "-map", "0:a:0", "-vn",
            "-c:a", "libmp3lame", "-b:a", "320k", "-map_metadata", "0", "-id3v2_version", "3",
            "-progress", "pipe:1", tmp })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new Exception("Couldn't start the converter.");
        // stderr is drained in the background so ffmpeg cannot stall on a full error pipe while
        // stdout is being read.
        var errT = p.StandardError.ReadToEndAsync();

        double total = 0;
        // Probing runs while ffmpeg is already converting. Any failure leaves total at 0, which
        // suppresses percentage reports.
        try { total = await ProbeSeconds(video); } catch { /* progress becomes indeterminate */ }
        string? line;
        // out_time_us is in microseconds, so us/10000 is hundredths of a second, and dividing by
        // total seconds gives a percent. For example, 30,000,000 µs into a 60 s file gives 3000/60
        // = 50. Reports are capped at 99 so 100 arrives only after the move.
        while ((line = await p.StandardOutput.ReadLineAsync()) != null)
            if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us) && total > 0)
                progress?.Report((int)Math.Min(99, (us / 10000.0) / total));

        await p.WaitForExitAsync();
        var err = await errT;
        // Success needs both exit code 0 and the temp file present. Otherwise the temp file is
        // removed.
        if (p.ExitCode != 0 || !File.Exists(tmp))
        {
            try { File.Delete(tmp); } catch { }
            // Only the last 600 characters of stderr are logged, which is where ffmpeg's final
            // error appears.
            AppPaths.Log("MP3 convert failed: " + err[Math.Max(0, err.Length - 600)..]);
            // ffmpeg's "no stream" messages mean the source has no audio. Every other failure gets
            // the general message.
            throw new Exception(err.Contains("does not contain any stream") || err.Contains("matches no streams")
                ? "This file has no sound to convert." : "The conversion didn't work. Try downloading it as MP3 instead.");
        }
        // The MP3 name was chosen before conversion; the finished temp file moves there in one
        // step.
        File.Move(tmp, mp3);
        progress?.Report(100);
        return mp3;
    }

    private static async Task<double> ProbeSeconds(string file)
    {
        // Without ffprobe the duration is 0, which makes progress indeterminate.
        if (!File.Exists(AppPaths.Ffprobe)) return 0;
        var psi = new ProcessStartInfo(AppPaths.Ffprobe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // These options print only the bare duration number, with no key or section wrapper, so
        // the whole output can be parsed directly.
        foreach (var a in new[] { "-v", "error", "-show_entries", "format=duration", "-of", "default=nw=1:nk=1", file })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var o = await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        // Invariant culture makes "123.45" parse correctly on systems that use a comma as the
        // decimal separator. Unparsable output gives 0.
        return double.TryParse(o.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    /// <summary>
    /// The extension check ignores case. A null or extensionless path returns false.
    /// </summary>
    public static bool IsVideo(string? path) => new[] { ".mp4", ".mkv", ".webm", ".mov" }
        .Contains(System.IO.Path.GetExtension(path ?? "").ToLowerInvariant());
}
