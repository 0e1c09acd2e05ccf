/*
 * Merges coaching reports from several recordings of one quick-play request into a single report.
 * Every block is placed on a shared timeline measured from the earliest recording's start.
 */
namespace Soltanix.Core;

public static class VideoReportGrouping
{
    public static VideoCoachingReport? Combine((AutomaticRecordingInfo Info, VideoCoachingReport? Report)[] parts)
    {
        if (parts.Length == 0 || parts.All(p => p.Report is null)) return null;
        if (parts.Length == 1) return parts[0].Report;
        string? id = parts[0].Info.QuickPlayId;
        if (string.IsNullOrWhiteSpace(id) || parts.Any(p => p.Info.QuickPlayId != id)) throw new ArgumentException("다른 시작 요청의 영상은 합칠 수 없습니다.");
        var origin = parts.Min(p => p.Info.StartedAt);
        // Each part's times shift by its start offset: a part starting 1.5 s after the earliest
        // one adds 1500 ms to its block, note, pattern and judgment times.
        var blocks = parts.OrderBy(p => p.Info.StartedAt).SelectMany(p => { double offset = (p.Info.StartedAt - origin).TotalMilliseconds; return (p.Report?.Blocks ?? [])
            .Select(b => b with { StartMs = b.StartMs + offset, EndMs = b.EndMs + offset, Notes = b.Notes.Select(n => n with { TimeMs = n.TimeMs + offset }).ToArray(), Patterns = b.Patterns.Select(n => n with { StartMs = n.StartMs + offset, EndMs = n.EndMs + offset }).ToArray(), Judgments = b.Judgments.Select(n => n with { StartMs = n.StartMs + offset, EndMs = n.EndMs + offset }).ToArray() }); }).ToArray();
        // Frame counts add up, completion needs every part complete, and the first non-null error
        // is kept.
        return new VideoCoachingReport("video-coach-v6", parts.Sum(p => p.Report?.NextFrame ?? 0), parts.All(p => p.Report?.Completed == true), blocks, parts.Select(p => p.Report?.Error).FirstOrDefault(e => e is not null));
    }
}
