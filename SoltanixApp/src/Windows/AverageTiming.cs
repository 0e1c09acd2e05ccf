using System.Collections.Concurrent;
using Soltanix.Core;
namespace Soltanix.Windows;

/// <summary>LIVE CTRL's mean and input count as read, with the texts they came from.</summary>
public sealed record AverageTimingRead(double? Value, int? Count, string RawMean, string RawCount)
{
    public string Raw => $"평균 {RawMean} · 횟수 {RawCount}";
}

public static class AverageTimingReader
{
    public static async Task<TimingDisplayRegions?> FindRegionsAsync(VideoFrame frame) =>
        ScreenReading.FindTimingRegions(await WindowsOcr.ReadAsync(frame), frame.Width, frame.Height);

    public static async Task<AverageTimingRead> ReadAsync(VideoFrame frame, TimingDisplayRegions regions)
    {
        var mean = (await WindowsOcr.ReadAsync(frame, regions.Mean)).Words.Select(w => w.Text).ToArray();
        var count = (await WindowsOcr.ReadAsync(frame, regions.Count)).Words.Select(w => w.Text).ToArray();
        return new(ScreenReading.MeanIn(mean), ScreenReading.CountIn(count), string.Join(" ", mean), string.Join(" ", count));
    }
}

public static class AverageTimingCapture
{
    /// <summary>
    /// Captures the game and the lane's key until token is cancelled (the user's stop), pairing each
    /// key-down with the note it hit. LIVE CTRL is read twice a second: a count of 0 confirms the
    /// statistics reset and drops the keys before it; the last read made at least 400 ms after the
    /// last key, with the game in front, gives the block's mean and count.
    /// </summary>
    public static async Task<(AverageTimingBlock? Block, string Message)> RunAsync(nint handle, ScreenRect bounds, MeasurementSettings settings,
        TimingDisplayRegions regions, int lane, Action<VideoFrame?, int, string, string> progress, CancellationToken token)
    {
        var clock = new QpcClock();
        int key = settings.VirtualKeys[lane];
        var keys = new ConcurrentQueue<KeyInput>();
        using var input = new KeyboardInput(clock, k => { if (k.IsDown && k.VirtualKey == key) keys.Enqueue(k); });
        using var capture = WindowCapture.Create(handle, clock, true);
        var detector = new NoteDetector(settings);
        var tracker = new NoteTracker(settings);
        var motions = new Dictionary<long, NoteMotion>();
        var pending = new List<KeyInput>();
        var inputs = new List<CalibrationKeystroke>();
        Task<AverageTimingRead>? reading = null;
        VideoFrame? readFrame = null;
        AverageTimingRead? settled = null;
        bool reset = false;
        double lastKey = double.NegativeInfinity;
        string message = "게임 통계를 초기화하세요. 평균과 입력 횟수가 0이 되면 수집을 시작합니다.";
        while (!token.IsCancellationRequested)
        {
            // Keys pressed while the game is not in front never reach it, so they are not counted.
            bool front = WindowCatalog.IsForeground(handle);
            while (keys.TryDequeue(out var k)) if (front) { pending.Add(k); lastKey = k.TimeMs; settled = null; }
            if (capture.Next(50) is not { } frame) continue;
            if (frame.Width != bounds.Width || frame.Height != bounds.Height)
                return (null, "수집 중 게임 창 크기가 바뀌었습니다. 네 구간을 다시 수집하세요.");
            tracker.Update(frame.TimeMs, detector.Detect(frame), settings.JudgmentY * frame.Height);
            // The tracker drops a track once its note is gone, so each motion is kept as last seen.
            foreach (var m in tracker.Motions) motions[m.TrackId] = m;
            foreach (var old in motions.Values.Where(m => m.LastMs < frame.TimeMs - 3000).ToArray()) motions.Remove(old.TrackId);
            // A key is paired once the frames 150 ms past it are in, so the hit note's last points are known.
            foreach (var k in pending.Where(k => k.TimeMs < frame.TimeMs - 150).ToArray())
            {
                pending.Remove(k);
                inputs.Add(ScreenReading.Keystroke(k.QpcTicks, lane, k.TimeMs, motions.Values, frame.Height, settings.MaxExtrapolationMs));
            }
            if (reading is { IsCompleted: true })
            {
                var read = await reading;
                if (read.Count == 0)
                {
                    // The game was reset at that frame: keys before it are not in its count.
                    reset = true; settled = null;
                    inputs.RemoveAll(i => i.TimeMs < readFrame!.TimeMs);
                    pending.RemoveAll(k => k.TimeMs < readFrame!.TimeMs);
                }
                if (reset && readFrame!.TimeMs > lastKey + 400) settled = read;
                message = reset ? "통계 초기화 확인 · 노트에 맞춰 천천히 입력하고, 끝나면 손을 뗀 뒤 중지하세요." : message;
                progress(readFrame, inputs.Count, message, read.Raw);
                reading = null;
            }
            if (reading is null && (readFrame is null || frame.TimeMs - readFrame.TimeMs >= 500))
            {
                readFrame = frame;
                reading = AverageTimingReader.ReadAsync(frame, regions);
            }
        }
        foreach (var k in pending) inputs.Add(ScreenReading.Keystroke(k.QpcTicks, lane, k.TimeMs, motions.Values, bounds.Height, settings.MaxExtrapolationMs));
        if (reading is not null)
        {
            var read = await reading;
            if (reset && readFrame!.TimeMs > lastKey + 400) settled = read;
        }
        if (!reset) return (null, "게임 통계 초기화(평균·입력 횟수 0)를 확인하지 못했습니다. 초기화한 뒤 다시 수집하세요.");
        if (inputs.Count == 0) return (null, "수집한 입력이 없습니다.");
        if (settled?.Value is not { } mean)
            return (null, "마지막 입력 뒤 게임의 평균을 읽지 못했습니다. 입력을 마치고 1초 이상 기다린 뒤 중지하세요.");
        var block = new AverageTimingBlock(Guid.NewGuid().ToString("N"), bounds.Width, bounds.Height, lane, [.. inputs.OrderBy(i => i.TimeMs)],
            mean, settled.RawMean, reset, settled.Count == inputs.Count, settled.Count ?? -1);
        return (block, block.InvalidReason() ?? $"구간 수집 완료 · 입력 {inputs.Count}개 · 게임 평균 {mean:+0.00;-0.00;0.00} ms · 게임 횟수 {settled.Count}");
    }
}
