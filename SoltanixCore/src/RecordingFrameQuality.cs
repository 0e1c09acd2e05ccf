/*
 * Summarizes a recording's capture timing as frame count, effective rate, frame-gap percentiles
 * and losses, with a one-line Korean description for display.
 */
namespace Soltanix.Core;

public sealed record RecordingFrameQuality(int Frames, double EffectiveFps, double MedianGapMs, double P95GapMs, double MaxGapMs, int QueuedDrops, int? TargetFrameRate)
{
    public int UnavailableFrames { get; init; }
    public string Description => $"목표 {TargetFrameRate?.ToString() ?? "미기록"} fps · 실제 {EffectiveFps:F1} fps · 프레임 간격 중앙 {MedianGapMs:F1} / P95 {P95GapMs:F1} ms · 저장 대기 손실 {QueuedDrops}프레임" + (UnavailableFrames > 0 ? $" · 복구 불가 {UnavailableFrames}프레임" : "");
    public static RecordingFrameQuality Calculate(RecordedFrame[] frames, AutomaticRecordingInfo info)
    {
        // Only positive, finite gaps are kept, so repeated or backward timestamps drop out. The
        // gaps are sorted, which makes the last element the maximum, or 0 when there are none.
        var gaps = frames.Zip(frames.Skip(1)).Select(p => p.Second.TimeMs - p.First.TimeMs).Where(g => g > 0 && double.IsFinite(g)).Order().ToArray();
        // Effective fps counts intervals over the span: 11 frames over 500 ms give 10 × 1000 / 500
        // = 20 fps.
        return new RecordingFrameQuality(frames.Length, frames.Length < 2 || frames[^1].TimeMs <= frames[0].TimeMs ? 0 : (frames.Length - 1) * 1000 / (frames[^1].TimeMs - frames[0].TimeMs), gaps.Length == 0 ? 0 : Statistics.Quantile(gaps, .5), gaps.Length == 0 ? 0 : Statistics.Quantile(gaps, .95), gaps.LastOrDefault(), info.DroppedFrames, info.TargetFrameRate) { UnavailableFrames = info.UnavailableFrames };
    }
}
