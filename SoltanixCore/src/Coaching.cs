/*
 * Builds a coaching report from detected note crossings, input timing samples and captured frame
 * times, and compares two reports. Notes are cleaned and paired one-to-one with samples. The pairs
 * feed robust timing statistics, and the notes feed pattern detection. Per-pattern performance
 * then ranks practice candidates, and fixed rules pick the recommendation texts.
 * CoachingComparison only compares reports whose session metadata match and whose coverage and
 * evidence pass its gates.
 */
using System.Text.Json;

namespace Soltanix.Core;

public static class CoachingAnalysis
{
    public const string Version = "coach-v1";

    public static CoachingReport Analyze(
        IReadOnlyList<NoteCrossing> notes,
        IReadOnlyList<TimingSample> samples,
        int lanes,
        IReadOnlyList<double> frameTimes,
        double maxFrameGapMs = 50)
    {
        // Keeps notes with a finite time and a lane in [0, lanes); when several notes share a
        // TrackId, only the first survives, so lanes <= 0 leaves nothing.
        var validNotes = notes
            .Where(n => double.IsFinite(n.TimeMs) && n.Lane >= 0 && n.Lane < lanes)
            .GroupBy(n => n.TrackId)
            .Select(g => g.First())
            .ToDictionary(n => n.TrackId);

        // A sample counts only if it hits the same track and lane and its crossing time is within
        // 0.01 ms of the note. Tracks with two samples are then dropped entirely, and inputs
        // claiming two tracks are dropped too, so every surviving pair is one-to-one.
        var matches = samples
            .Where(s => double.IsFinite(s.DeltaMs) && double.IsFinite(s.CrossingMs) &&
                        validNotes.TryGetValue(s.TrackId, out var note) && note.Lane == s.Lane &&
                        Math.Abs(note.TimeMs - s.CrossingMs) < 0.01)
            .GroupBy(s => s.TrackId)
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .GroupBy(s => s.InputId)
            .Where(g => g.Count() == 1)
            .Select(g => g.Single())
            .ToDictionary(s => s.TrackId);

        var robust = RobustTiming.Analyze(matches.Values);
        var patterns = PatternRecognition.Detect(validNotes.Values, lanes, frameTimes, maxFrameGapMs);
        // Frame times are sorted so the first and last entries bound the captured span.
        var times = frameTimes.Where(double.IsFinite).Order().ToArray();
        var available = times.Length >= 2;
        // Needs at least two frames spanning the earliest to latest note with no step over
        // maxFrameGapMs; frames at 0, 40 and 100 fail the default 50 ms limit because of the 60 ms
        // step.
        var continuousEvidence = available && validNotes.Count > 0 && times[0] <= validNotes.Values.Min(n => n.TimeMs) &&
                           times[^1] >= validNotes.Values.Max(n => n.TimeMs) &&
                           !times.Zip(times.Skip(1)).Any(pair => pair.Second - pair.First > maxFrameGapMs);

        var performance = patterns.GroupBy(p => p.Kind).Select(group =>
        {
            var ids = group.SelectMany(p => p.TrackIds).Distinct().ToArray();
            var groupMatches = ids.Where(matches.ContainsKey).Select(id => matches[id]).ToArray();
            var stats = Statistics.Calculate(groupMatches);
            // Distance of each matched delta from the overall median, using 0 when no median
            // exists, so a steady early or late bias is not counted against a pattern.
            var centered = groupMatches.Select(s => Math.Abs(s.DeltaMs - (robust.Overall.Median ?? 0))).Order().ToArray();
            var intervals = group.Where(p => p.IntervalMs.HasValue).Select(p => p.IntervalMs!.Value).ToArray();
            var coverage = (double)groupMatches.Length / ids.Length;
            return new PatternPerformance(group.Key, group.Count(), ids.Length, groupMatches.Length, coverage,
                stats.Median, stats.P95Absolute,
                centered.Length == 0 ? null : Statistics.Quantile(centered, 0.9),
                ids.Count(id => robust.SeparatedTrackIds.Contains(id)),
                group.Count() >= 3 && groupMatches.Length >= 12 && coverage >= 0.8 &&
                group.All(p => available && times[0] <= p.StartMs && times[^1] >= p.EndMs),
                intervals.Length == 0 ? null : intervals.Min(), intervals.Length == 0 ? null : intervals.Max());
        }).OrderByDescending(r => r.Sufficient).ThenByDescending(r => r.CenteredP90Ms).ToArray();

        var recommendations = new List<string>();
        if (robust.Typical is { } typical)
        {
            recommendations.Add($"평소 평균 {typical.Mean:+0.0;-0.0;0.0} ms · 전체 평균 {robust.Overall.Mean:+0.0;-0.0;0.0} ms. 큰 이탈 {robust.SeparatedTrackIds.Length}개는 평소 평균에서만 분리했습니다.");
        }
        else recommendations.Add(robust.Status);

        // With no valid notes, coverage is 0, so the low-coverage message is added; 30 matches
        // over 50 notes gives 0.6 and also triggers it.
        var inputCoverage = validNotes.Count == 0 ? 0 : (double)matches.Count / validNotes.Count;
        if (inputCoverage < 0.8)
            recommendations.Add($"검출 노트의 입력 대응률이 {inputCoverage:P0}입니다. 미대응은 미스 확정이 아니며, 판독·입력 대응 상태를 먼저 확인하세요.");
        if (robust.Breakdowns.Length > 0)
        {
            // Only the breakdown with the most samples is reported; on a tie the earliest in the
            // list wins.
            var issue = robust.Breakdowns.OrderByDescending(b => b.Samples).First();
            recommendations.Add($"다시 볼 구간: 측정 시작 후 {issue.StartMs / 1000:F1}~{issue.EndMs / 1000:F1}초. 대응된 입력에서 큰 이탈이 {issue.Samples}개 이어졌습니다. 이 구간을 다시 보며 읽기와 손 순서 중 어디서 흐트러졌는지 확인하세요.");
        }
        // Because of the ordering, this finds a candidate only if the worst sufficient kind
        // reaches 15 ms.
        var pattern = performance.FirstOrDefault(r => r.Sufficient && r.CenteredP90Ms >= 15);
        if (robust.Typical is null)
            recommendations.Add("평소 기준이 아직 불확실해 특정 패턴을 약점으로 추천하지 않습니다. 원본 통계와 패턴별 관측값을 먼저 확인하세요.");
        else if (pattern is not null)
        {
            // Kinds not listed here get the fallback drill.
            var drill = pattern.Kind switch
            {
                "계단" => "손가락 진행 순서를 먼저 확인하고, 여유 있게 처리되는 템포에서 끝 음까지 간격을 유지해 보세요.",
                "트릴" => "두 레인을 번갈아 누르는 간격에 집중하세요. 시작 박자를 급하게 당기지 않는지 짧게 반복해 보세요.",
                "연타" => "같은 키를 누른 뒤 힘을 풀고 다음 입력을 준비하는 동작을 짧은 구간에서 점검하세요.",
                _ => "여러 손가락이 함께 내려가는지 입력 전후 화면을 확인하고, 쉬운 동시치기부터 맞춰 보세요."
            };
            recommendations.Add($"연습 후보: {pattern.Kind} ({pattern.Evidence}). 평소 중심에서 벗어난 정도의 P90이 {pattern.CenteredP90Ms:F1} ms입니다. {drill}");
        }
        else recommendations.Add(performance.Any(r => r.Sufficient)
            ? "충분히 관측된 패턴에서 두드러진 타이밍 이탈은 찾지 못했습니다. 같은 곡·난도에서 반복해 일관성을 확인하세요."
            : "패턴별 연습 제안은 같은 유형 3회·대응 표본 12개·대응률 80% 이상부터 제공합니다.");
        // This closing advice is added to every report.
        recommendations.Add("다음 목표: 한 번에 패턴 하나를 골라 반복하고, 같은 곡·키 모드·설정에서 평소 산포와 무너진 구간이 함께 줄었는지 비교하세요. 배속·딜레이 변경을 자동 처방하지 않습니다.");
        return new CoachingReport(Version, robust, patterns, performance, validNotes.Count, matches.Count, continuousEvidence, recommendations.ToArray());
    }
}

/// <summary>기록된 두 측정을 같은 조건에서만 비교합니다.</summary>
public static class CoachingComparison
{
    /// <summary>
    /// Only compares live sessions with a non-blank song and chart and a known capture backend.
    /// Settings are compared by their serialized JSON text.
    /// </summary>
    public static bool SameConditions(SessionMetadata a, SessionMetadata b)
    {
        return a.Source == "Live" && a.Source == b.Source && a.GameId == b.GameId &&
               !string.IsNullOrWhiteSpace(a.Song) && !string.IsNullOrWhiteSpace(a.Chart) &&
               a.Song == b.Song && a.Chart == b.Chart && a.GameVersion == b.GameVersion &&
               a.NoteSpeed == b.NoteSpeed && a.VisualOffset == b.VisualOffset &&
               a.AudioOffset == b.AudioOffset && a.NoteSkin == b.NoteSkin && a.GearSkin == b.GearSkin &&
               a.CaptureBackend is not null && a.CaptureBackend == b.CaptureBackend &&
               JsonSerializer.Serialize(a.Settings) == JsonSerializer.Serialize(b.Settings);
    }

    public static string Describe(CoachingReport current, CoachingReport previous)
    {
        var currentTiming = current.Timing;
        var previousTiming = previous.Timing;
        // An empty session counts as 0 coverage and therefore fails the 0.8 gate below.
        var currentCoverage = current.ObservedNotes == 0 ? 0 : (double)current.MatchedNotes / current.ObservedNotes;
        var previousCoverage = previous.ObservedNotes == 0 ? 0 : (double)previous.MatchedNotes / previous.ObservedNotes;
        // Coverage of 0.85 against 0.97 differs by 0.12 and withholds the comparison even though
        // both pass 0.8.
        if (current.Version != previous.Version || currentTiming.Typical is null || previousTiming.Typical is null ||
            currentCoverage < .8 || previousCoverage < .8 || Math.Abs(currentCoverage - previousCoverage) > .1 ||
            !current.ContinuousEvidence || !previous.ContinuousEvidence)
        {
            return "같은 기록 조건의 이전 측정이 있지만, 표본·입력 대응률이 충분하지 않아 성장 비교를 보류합니다.";
        }

        // Reports the typical MAD, then the share of separated tracks among all samples in the
        // overall statistics.
        return $"직전 같은 기록 조건 대비 · 평소 산포(MAD) {previousTiming.Typical.Mad:F1} → {currentTiming.Typical.Mad:F1} ms\n" +
               $"큰 이탈 비율 {(double)previousTiming.SeparatedTrackIds.Length / previousTiming.Overall.Count:P1} → {(double)currentTiming.SeparatedTrackIds.Length / currentTiming.Overall.Count:P1}\n" +
               "작을수록 일관된 측정입니다. 관측 구간·당일 상태가 다를 수 있어 한 번의 차이로 실력 향상을 확정하지 않습니다.";
    }
}
