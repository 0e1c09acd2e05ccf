/*
 * Starts this exe again as a recording worker, hands it one request line and follows its stdout
 * messages until it exits. A reader task passes each message to progress and to a shared health
 * tracker, while the main loop polls every 250 ms, asks for a stop on cancellation and kills the
 * worker when it stalls or overruns the grace after stop, unless a final status already came in.
 * The result is the worker's final info, or one rebuilt from the folder when the worker left it
 * mid-recording or saved nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Soltanix.Core;

namespace Soltanix.Windows;

public sealed record AutomaticRecordingProgress(string Message, string? Directory, AutomaticRecordingInfo? Info = null);

// Parent to worker: one JSON line on stdin, then any line or the end of stdin means "finish".
// Worker to parent: one JSON line a message on stdout.
internal sealed record RecordingWorkerRequest(long Handle, string WindowTitle, string Id, string Directory, long MinimumFreeBytes,
    PlayerKeyProfile Keys, string QuickPlayId, string Kind, int TargetFrameRate, bool RequireForeground);
/// <summary>
/// Pending is the length of the worker's encode queue when the message was written.
/// </summary>
internal sealed record RecordingWorkerMessage(string Message, string? Directory, AutomaticRecordingInfo? Info, int Pending);

/// <summary>Runs one recording in a worker process of this exe, so a capture or encoder crash cannot take the app down.</summary>
public static class RecordingWorkerProcess
{
    /// <summary>
    /// StallMs is the limit given to the health check; StopGraceMs is how long the worker may run
    /// on after the stop request.
    /// </summary>
    const double StallMs = 10000, StopGraceMs = 5000;

    public static async Task<AutomaticRecordingInfo> RunAsync(CaptureWindow target, string root, long minimumFreeBytes,
        Action<AutomaticRecordingProgress> progress, CancellationToken token, PlayerKeyProfile keys, string quickPlayId, string kind,
        int targetFrameRate, Action? activate, bool requireForeground)
    {
        // Ids sort by start time, the order the analysis loop visits folders in.
        string id = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..22];
        string directory = Path.Combine(root, id);
        using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--recording-worker")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8
        }) ?? throw new InvalidOperationException("기록 작업을 시작하지 못했습니다.");
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new RecordingWorkerRequest(target.Handle, target.Title, id,
            directory, minimumFreeBytes, keys, quickPlayId, kind, targetFrameRate, requireForeground))).ConfigureAwait(false);
        // Flushed at once so the worker is not left waiting on a buffered request.
        await process.StandardInput.FlushAsync().ConfigureAwait(false);

        var health = new RecordingWorkerHealth();
        var clock = Stopwatch.StartNew();
        health.Observe(0);
        RecordingWorkerMessage? last = null;
        var reader = Task.Run(async () =>
        {
            bool activated = false;
            // ReadLineAsync returns null at the end of stdout, which ends this task once the
            // worker has exited.
            while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                RecordingWorkerMessage? message;
                try { message = JsonSerializer.Deserialize<RecordingWorkerMessage>(line); }
                catch (JsonException) { continue; }
                if (message is null) continue;
                // Under the health lock, since the polling loop reads health and last from another
                // thread.
                lock (health) { health.Observe(clock.Elapsed.TotalMilliseconds, message.Info?.Frames ?? 0, message.Info?.Inputs ?? 0, message.Pending); last = message; }
                progress(new(message.Message, message.Directory, message.Info));
                if (!activated && message.Info?.Status == "Recording") { activated = true; activate?.Invoke(); }
            }
        });
        var exited = process.WaitForExitAsync();
        double? stopAt = null;
        bool killed = false;
        while (!exited.IsCompleted)
        {
            await Task.WhenAny(exited, Task.Delay(250)).ConfigureAwait(false);
            double now = clock.Elapsed.TotalMilliseconds;
            if (token.IsCancellationRequested && stopAt is null)
            {
                stopAt = now;
                // Either a line or the closed stdin counts as stop for the worker; an IOException
                // means the pipe is already gone.
                try { process.StandardInput.WriteLine("stop"); process.StandardInput.Close(); } catch (IOException) { }
            }
            bool stalled, finishing;
            // Once the final status is in, the worker is only writing comparisons: it is not hurried.
            lock (health) { stalled = health.Stalled(now, StallMs); finishing = last?.Info is { Status: not "Recording" }; }
            // While no stop was asked, now − stopAt is null and the comparison is false, so only a
            // stall kills. E.g. stop at 3000 ms: at 8250 ms the gap of 5250 ms passes StopGraceMs
            // and the worker is killed.
            if (!exited.IsCompleted && !finishing && (stalled || now - stopAt > StopGraceMs))
            {
                killed = true;
                process.Kill(true);
                await exited.ConfigureAwait(false);
            }
        }
        // Awaited so last holds the final message before it is checked.
        await reader.ConfigureAwait(false);

        if (last?.Info is { Status: not "Recording" } final) return final;
        // The worker ended without a final status: killed, crashed or failed before recording.
        string error = killed ? (stopAt is null ? "기록 작업이 응답하지 않아 종료했습니다." : "기록 작업이 제때 끝나지 않아 종료했습니다.")
            : last is { Info: null } ? last.Message : "기록 작업이 예기치 않게 끝났습니다.";
        var saved = File.Exists(Path.Combine(directory, "recording.json")) ? RecordingArchive.LoadInfo(directory) : null;
        AutomaticRecordingInfo info;
        if (saved is null)
            info = new AutomaticRecordingInfo(id, DateTimeOffset.Now, target.Title, 0, 0, 0, 0, WindowCapture.PreferredBackend)
            { Status = "Failed", Error = error, PlayerKeys = keys, RecordingKind = kind, QuickPlayId = quickPlayId };
        else if (saved.Status == "Recording")
        {
            // The folder still says Recording, so the worker stopped mid-run: frames are
            // recovered, then counts, duration and size are taken from the journals and the video
            // file on disk.
            saved = RecordingRecovery.RecoverGpuFrames(directory, saved);
            var frames = RecordingArchive.ReadJournal<RecordedFrame>(Path.Combine(directory, "frames.jsonl"));
            var inputs = RecordingArchive.ReadJournal<RecordedInput>(Path.Combine(directory, "inputs.jsonl"));
            string video = Path.Combine(directory, RecordingArchive.VideoFile);
            // Interrupted when the parent had asked for a stop, Failed otherwise.
            info = saved with
            {
                Status = stopAt is null ? "Failed" : "Interrupted", Error = error, Frames = frames.Length, Inputs = inputs.Length,
                DurationMs = Math.Max(frames.LastOrDefault()?.TimeMs ?? 0, inputs.LastOrDefault()?.TimeMs ?? 0),
                VideoBytes = File.Exists(video) ? new FileInfo(video).Length : 0
            };
            RecordingArchive.SaveInfo(directory, info);
            RecordingArchive.WriteComparisons(directory);
        }
        else info = saved;
        // The same closing message the worker sends, so the caller sees a final status either way.
        progress(new(info.Status == "Failed" ? "기록 실패 · " + (info.Error ?? error) : "기록을 저장했습니다. 앱으로 돌아오면 분석을 시작합니다.",
            saved is null ? null : directory, info));
        return info;
    }
}
