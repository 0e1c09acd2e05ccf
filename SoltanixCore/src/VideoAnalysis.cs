using System.Text.Json.Serialization;

namespace Soltanix.Core;

public sealed record VideoAnalysisBlock(
    double StartMs,
    double EndMs,
    int Frames,
    int Lanes,
    double? Left,
    double? Right,
    double? ReferenceY,
    VideoNote[] Notes,
    PatternOccurrence[] Patterns,
    VideoJudgment[] Judgments,
    string Status)
{
    /// <summary>
    /// Layout and TrackingDetail are init-only and outside the positional constructor, so they stay
    /// null unless set.
    /// </summary>
    public VideoLaneLayout? Layout { get; init; }
    public string? TrackingDetail { get; init; }
}

public sealed record VideoAnalysisTiming(
    double ActiveSeconds,
    double DecodeSeconds,
    double LayoutSeconds,
    double TrackingSeconds,
    double JudgmentSeconds,
    int DecodedFrames);

public sealed record VideoCoachingReport(string Version, int NextFrame, bool Completed, VideoAnalysisBlock[] Blocks, string? Error)
{
    public VideoAnalysisTiming? Timing { get; init; }
    public RecordingFrameQuality? FrameQuality { get; init; }
    [JsonIgnore] public int ObservedNotes => Blocks.Sum(b => b.Notes.Length);

    /// <summary>One row a pattern kind; judgments count once a row however many of its occurrences they are near.</summary>
    [JsonIgnore] public VideoPatternRow[] Patterns => Blocks.SelectMany(b => b.Patterns.Select(p => (Block: b, Pattern: p))).GroupBy(x => x.Pattern.Kind).Select(g =>
    {
        // Judgment text shows when a note reaches the line and stays a moment, so the window reaches
        // further past the pattern than before it.
        var near = g.SelectMany(x => x.Block.Judgments.Where(j => j.EndMs >= x.Pattern.StartMs - 200 && j.StartMs <= x.Pattern.EndMs + 700)).Distinct().ToArray();
        return new VideoPatternRow(g.Key, g.Count(), g.Sum(x => x.Pattern.TrackIds.Length), near.Length, near.Count(j => VideoJudgmentReading.IsReview(j.Grade)));
    }).OrderByDescending(r => r.ReviewSignals).ThenByDescending(r => r.Occurrences).ToArray();

    /// <summary>Advice first; the last two entries are the details (what was observed, how it was read).</summary>
    [JsonIgnore] public string[] Feedback
    {
        get
        {
            var rows = Patterns; var judgments = Blocks.SelectMany(b => b.Judgments).ToArray();
            var advice = rows.Where(r => r.ReviewSignals > 0).Take(3)
                .Select(r => $"{r.Kind}: {r.Occurrences}회 중 GOOD/MISS/FAIL 표시가 {r.ReviewSignals}구간 보였어요. 복습 영상에서 이 패턴을 먼저 확인해 보세요.").ToList();
            if (advice.Count == 0) advice.Add(ObservedNotes == 0 ? "움직이는 노트를 찾지 못했어요. 플레이 화면이 가려지지 않게 다시 기록해 주세요."
                : judgments.Length == 0 ? "판정 글자를 읽지 못해 약한 패턴은 고르지 않았어요. 복습 영상에서 노트 배열을 먼저 확인해 보세요."
                : "패턴 근처에서 GOOD/MISS/FAIL 표시가 보이지 않았어요. 같은 패턴을 더 빠른 속도로 연습해 보세요.");
            advice.Add($"관측 노트 {ObservedNotes:N0}개 · 노트 구간 {Blocks.Count(b => b.Notes.Length > 0)}/{Blocks.Length} · 패턴 {rows.Sum(r => r.Occurrences)}회 · 판정 표시 {judgments.Length}구간 (GOOD/MISS/FAIL {judgments.Count(j => VideoJudgmentReading.IsReview(j.Grade))})");
            advice.Add(string.Join("\n", ["판정 표시는 화면 글자를 읽은 구간이며 개별 노트의 판정과 1:1로 대응하지 않습니다.",
                .. Blocks.Where(b => b.Notes.Length > 0).Take(3).Select(b => $"{b.StartMs / 1000:F1}~{b.EndMs / 1000:F1}초 · {b.Lanes}레인 · {b.TrackingDetail}")]));
            return [.. advice];
        }
    }
}

/// <summary>Judgment words read in the lane area, merged into the spans they stay on screen.</summary>
public static class VideoJudgmentReading
{
    public static bool IsReview(string grade) => grade is "GOOD" or "MISS" or "FAIL";

    /// <summary>The largest judgment word; OCR's zero for O is mended first.</summary>
    public static string? Grade(ScreenText text) => text.Words.Select(w => (Word: w, Grade: ResultScreenLayout.Label(w.Text)))
        .Where(x => x.Grade is "KOOL" or "COOL" or "GOOD" or "MISS" or "FAIL").OrderByDescending(x => x.Word.Bounds.Height).Select(x => x.Grade).FirstOrDefault();

    /// <summary>A sighting within 1.5 steps of the same grade extends that span; any other starts a new one.</summary>
    public static void Add(List<VideoJudgment> spans, double timeMs, string? grade, double stepMs)
    {
        if (grade is null) return;
        if (spans.Count > 0 && spans[^1].Grade == grade && timeMs - spans[^1].EndMs <= stepMs * 1.5) spans[^1] = spans[^1] with { EndMs = timeMs };
        else spans.Add(new(timeMs, timeMs, grade));
    }
}
