using System.Diagnostics;
using System.IO;
using System.Windows;
using Soltanix.Core;
namespace Soltanix.Windows;

/// <summary>One replay table read; a tracking run adds its id, the step's segment and time, and its report.</summary>
public sealed record ReplayWatchResult(ReplayJudgmentObservation Observation, string? RunId = null, int? Segment = null, double? ElapsedSeconds = null, ReplayRunReport? Run = null)
{
    /// <summary>The run's kept steps before this last one; each is stored as a step of its own.</summary>
    public ReplayWatchResult[] Earlier { get; init; } = [];
}

public static class ReplayWatchRunner
{
    /// <summary>The report of the latest tracking run, under the data folder's replay-runs/.</summary>
    public static string? ReportPath { get; private set; }
    /// <summary>The last frame a read looked at, shown even when no table could be stored.</summary>
    public static VideoFrame? LatestFrame { get; private set; }

    public static async Task<ReplayWatchResult> ReadJudgmentsAsync(string imagePath, Func<string, string> sourceName)
    {
        var frame = LatestFrame = await Task.Run(() => SongSelectionReader.LoadImage(imagePath));
        return new(await Task.Run(() => ReadAsync(frame, "Image:" + sourceName(imagePath)))
            ?? throw new InvalidOperationException("이미지에서 리플레이 판정 표(1~40ms)를 찾지 못했습니다."));
    }

    /// <summary>Waits up to 30 s, with the game in front, for a table that passes its own checks; else keeps the last one found.</summary>
    public static ReplayWatchResult ReadJudgmentsFromWindow(CaptureWindow target, Action<VideoFrame> onFrame)
    {
        using var capture = WindowCapture.Create(target.Handle, new QpcClock(), true);
        var watch = Stopwatch.StartNew();
        ReplayJudgmentObservation? found = null;
        while (watch.Elapsed.TotalSeconds < 30)
        {
            if (capture.Next(200) is not { } frame) continue;
            Show(frame, onFrame);
            if (ReadAsync(frame, "ReplayScreen").GetAwaiter().GetResult() is not { } observation) continue;
            if (observation.Validate().Length == 0) return new(observation);
            found = observation;
        }
        return found is null ? throw new InvalidOperationException("30초 동안 게임 창에서 리플레이 판정 표를 찾지 못했습니다. 게임을 앞에 두고 표가 보일 때 다시 읽으세요.")
            : new(found);
    }

    /// <summary>
    /// Follows a playing replay's table through ReplayTimeline, two reads a second while the game is
    /// in front, until isCancelled, the window closes, 20 s pass with no new table after one was
    /// kept (the replay ended), or 10 minutes pass without any. Returns the last kept step.
    /// </summary>
    public static ReplayWatchResult TrackFromWindow(CaptureWindow target, Action<VideoFrame> onFrame, Func<bool> isCancelled)
    {
        var report = new ReplayRunReport { Id = Guid.NewGuid().ToString("N"), Source = "ReplayLiveTable", CaptureBackend = WindowCapture.PreferredBackend, NoTable = 0 };
        var folder = Path.Combine(DataDiagnostics.DataDirectory, "replay-runs");
        Directory.CreateDirectory(folder);
        ReportPath = Path.Combine(folder, report.Id + ".json");
        var timeline = new ReplayTimeline();
        var watch = Stopwatch.StartNew();
        ReplayWatchResult? kept = null;
        var earlier = new List<ReplayWatchResult>();
        double keptAt = 0, lastRead = double.NegativeInfinity;
        bool away = false;
        WindowCapture? capture = null;
        try
        {
            while (true)
            {
                double now = watch.Elapsed.TotalSeconds;
                (string Status, string Reason)? end = isCancelled() ? ("Cancelled", "측정 시작 또는 창 닫기로 추적을 멈췄습니다.")
                    : WindowCatalog.TryClientBounds(target.Handle) is null ? ("WindowClosed", "게임 창이 닫히거나 최소화되어 추적을 마쳤습니다.")
                    : kept is not null && now - keptAt > 20 ? ("Completed", "20초 동안 표가 늘지 않아 리플레이 종료로 보고 추적을 마쳤습니다.")
                    : kept is null && now > 600 ? ("TimedOut", "10분 동안 리플레이 판정 표를 찾지 못했습니다.") : null;
                if (end is { } e) { report.Status = e.Status; report.LastWarning = e.Reason; break; }
                if (!WindowCatalog.IsForeground(target.Handle))
                {
                    // What covers the game would be captured instead, so reading waits; the gap breaks continuity.
                    if (!away) { report.ForegroundPauses++; timeline.BreakContinuity(); away = true; }
                    Thread.Sleep(200);
                    continue;
                }
                away = false;
                VideoFrame? frame;
                try { frame = (capture ??= WindowCapture.Create(target.Handle, new QpcClock(), true)).Next(100); }
                catch (Exception ex) when (report.CaptureRetries < 5)
                {
                    // A lost duplication (mode change, secure desktop) is opened again after a pause.
                    capture?.Dispose(); capture = null; report.CaptureRetries++; report.LastWarning = ex.Message;
                    timeline.BreakContinuity(); Thread.Sleep(500);
                    continue;
                }
                if (frame is null) continue;
                report.Frames++;
                if (now - lastRead < .5) continue;
                lastRead = now; report.FreshFrames++; report.Width = frame.Width; report.Height = frame.Height;
                Show(frame, onFrame);
                ReplayJudgmentObservation? observation;
                try { observation = ReadAsync(frame, "ReplayLiveTable").GetAwaiter().GetResult(); }
                catch (Exception ex) { report.OcrErrors++; report.LastWarning = ex.Message; continue; }
                if (observation is null) { report.NoTable++; report.LastWarning = "리플레이 판정 표가 보이지 않습니다."; timeline.BreakContinuity(); }
                else
                {
                    var step = timeline.Observe(observation);
                    report.LastWarning = step.Message;
                    if (step.Save) { report.Saved++; if (kept is not null) earlier.Add(kept); kept = new(observation, report.Id, step.Segment, now); keptAt = now; }
                    else if (step.AddedNotes == 0) report.Unchanged++;
                    else if (step.Message.StartsWith("되감기")) report.PendingReset++;
                    else report.Unreadable++;
                }
                report.Segments = timeline.Segment;
                report.DurationSeconds = now;
                Write(report);
            }
        }
        catch (Exception ex) { report.Status = "Failed"; report.LastWarning = ex.Message; throw; }
        finally
        {
            capture?.Dispose();
            report.FinishedAt = DateTimeOffset.UtcNow; report.DurationSeconds = watch.Elapsed.TotalSeconds;
            Write(report);
        }
        return kept is null ? throw new InvalidOperationException($"리플레이 표를 저장하지 못했습니다 · {report.LastWarning}") : kept with { Run = report, Earlier = [.. earlier] };
    }

    static void Write(ReplayRunReport report) => RecordingArchive.WriteJson(ReportPath!, report, indented: true);

    /// <summary>onFrame touches the window's controls, so it runs on the UI thread.</summary>
    static void Show(VideoFrame frame, Action<VideoFrame> onFrame)
    {
        LatestFrame = frame;
        if (Application.Current?.Dispatcher is { } dispatcher) dispatcher.Invoke(() => onFrame(frame));
    }

    /// <summary>
    /// The whole frame's words place the table (ReplayTableLocator); each count column and each box
    /// is then read on its own, and a cell or box that read gives nothing falls back to the
    /// whole-frame words inside it. screen, when given, is the whole frame already read.
    /// </summary>
    public static async Task<ReplayJudgmentObservation?> ReadAsync(VideoFrame frame, string source, ScreenText? screen = null)
    {
        screen ??= await WindowsOcr.ReadAsync(frame);
        if (ReplayTableLocator.Find(screen) is not { } layout) return null;
        var cells = layout.Cumulative!;
        NormalizedRect?[] areas = [ResultScreenLayout.Union(cells[..20]), ResultScreenLayout.Union(cells[20..]), layout.LnKool, layout.LnGood, layout.NotesRegion,
            layout.Level is null ? layout.LevelRegion : null, string.IsNullOrWhiteSpace(layout.TitleText) ? layout.Title : null];
        var reads = new List<(NormalizedRect Area, ScreenText Text)>();
        foreach (var area in areas.OfType<NormalizedRect>()) reads.Add((area, await WindowsOcr.ReadAsync(frame, area)));
        string Read(NormalizedRect r)
        {
            var own = reads.Where(a => r.X >= a.Area.X && r.Y >= a.Area.Y && r.X + r.Width <= a.Area.X + a.Area.Width + 1e-9 && r.Y + r.Height <= a.Area.Y + a.Area.Height + 1e-9)
                .Select(a => ScreenReading.TextIn(a.Text, r)).FirstOrDefault(t => t.Length > 0);
            return own ?? ScreenReading.TextIn(screen, r);
        }
        return ScreenReading.ReplayObservation(layout, Read, source);
    }
}
