/*
 * Runs drawn recordings through the video analysis end to end. VideoBlockScanner splits the frames
 * into menu blocks and lane-screen blocks, finds the layout and times the notes, and
 * VideoCoachingReport sums notes, patterns and judgment spans into feedback. The other tests check
 * that VideoLayoutFinder needs moving notes, how graded screens merge into judgment spans, and how
 * RecordingAnalysisSnapshot weights the progress of several parts by their frame counts.
 */
using Soltanix.Core;

namespace SoltanixCore.Tests;

public class RecordingAnalysisTests
{
    // A 640x360 lane screen: four lanes between 0.35 and 0.65 with rails beside them, white notes whose bottom
    // reaches the line at 45% of the height at their hit time, falling 0.27 px/ms. Before 1 s and after 4.6 s a menu shows.
    static readonly (int Lane, double HitMs)[] Chart =
        [(0, 1600), (1, 1750), (2, 1900), (3, 2050), (1, 2450), (2, 2570), (1, 2690), (2, 2810), (1, 2930), (0, 3400), (3, 3400), (2, 3800), (2, 3950), (2, 4100)];

    static VideoFrame Draw(double t, (int Lane, double HitMs)[] chart, bool menu)
    {
        var f = Kit.Frame(640, 360, t);
        if (menu) return f.Fill(.45, .4, .1, .05);
        f.Fill(.336, 0, .012, 1, 40, 120, 90).Fill(.652, 0, .012, 1, 40, 120, 90).Fill(.35, .4556, .3, .006, 200, 200, 200);
        foreach (var (lane, hit) in chart)
            if ((162 - (hit - t) * .27) / 360 is var bottom and >= 0 and <= .45 && t <= hit) f.Fill(.35 + lane * .075 + .005, bottom - 8 / 360.0, .065, 8 / 360.0);
        return f;
    }

    [Fact]
    public void FindsTheLanesAndReportsTheNotesOfADrawnRecording()
    {
        var times = Enumerable.Range(0, 301).Select(i => i * 1000 / 60.0).ToArray();
        var scanner = new VideoBlockScanner(times, i => Draw(times[i], Chart, times[i] < 1000 || times[i] > 4600));
        var blocks = new List<VideoAnalysisBlock>();
        // Each Next call returns a block and the index to resume from, so the loop covers all 301
        // frames once.
        for (var next = 0; next < times.Length;) { var (block, after) = scanner.Next(next, _ => true)!.Value; blocks.Add(block); next = after; }

        Assert.Equal(["레인 화면 없음 · 메뉴·결과·정지 화면", "레인별 연속 추적 · 저장된 모든 프레임 분석", "레인 화면 없음 · 메뉴·결과·정지 화면"], blocks.Select(b => b.Status));
        var layout = blocks[1].Layout!;
        Assert.Equal((4, .35, .65), (layout.Lanes, Math.Round(layout.Left, 2), Math.Round(layout.Right, 2)));
        Assert.InRange(layout.NormalizedSpeed * 360, .26, .28);
        Assert.InRange(layout.ReferenceY, .43, .437);
        var notes = blocks[1].Notes;
        Assert.Equal(Chart.Length, notes.Length);
        // A reported time may be up to 3 ms later or 20 ms earlier than the drawn hit time.
        Assert.All(notes.Zip(Chart.OrderBy(c => c.HitMs).ThenBy(c => c.Lane)), p => { Assert.Equal(p.Second.Lane, p.First.Lane); Assert.InRange(p.Second.HitMs - p.First.TimeMs, -3, 20); });

        var report = new VideoCoachingReport("video-coach-v6", times.Length, true, [.. blocks], null);
        Assert.Equal(14, report.ObservedNotes);
        // The lane 0–3 run, the pair at 3400 ms, the three lane 2 notes and the five notes
        // alternating between lanes 1 and 2 give the four kinds.
        Assert.Equal(["계단:4", "동시치기:2", "연타:3", "트릴:5"], report.Patterns.Select(r => $"{r.Kind}:{r.Notes}").Order());
    }

    [Fact]
    public void FindsNoLayoutWithoutMovingNotes()
    {
        var finder = new VideoLayoutFinder();
        // Notes due at 9000 ms would only appear from 8400 ms, so no frame before 1000 ms shows
        // one.
        for (var t = 0.0; t < 1000; t += 1000 / 60.0) finder.Observe(Draw(t, [(0, 9000), (3, 9000)], false));
        Assert.Null(finder.Find());
    }

    [Fact]
    public void GroupsJudgmentsShownNearPatternsIntoAdviceAndDetails()
    {
        var spans = new List<VideoJudgment>();
        foreach (var (t, word) in new[] { (1000.0, "KOOL"), (1100, "K00L"), (1500, "G00D"), (1600, "GOOD"), (1700, "MISS"), (5000, "COOL") })
            VideoJudgmentReading.Add(spans, t, VideoJudgmentReading.Grade(Kit.Screen([Kit.W("123", .4, .5, h: .01), Kit.W(word, .4, .4)])), 100);
        VideoJudgmentReading.Add(spans, 1800, VideoJudgmentReading.Grade(Kit.Screen([Kit.W("COMBO", .4, .4)])), 100);
        // KOOL and K00L 100 ms apart merge into one span, and so do G00D and GOOD. MISS starts a
        // new span, and the COMBO screen adds nothing.
        Assert.Equal(["KOOL 1000-1100", "GOOD 1500-1600", "MISS 1700-1700", "COOL 5000-5000"], spans.Select(j => $"{j.Grade} {j.StartMs}-{j.EndMs}"));

        VideoNote[] notes = [new(1, 0, 1000, 3), new(2, 1, 1100, 3), new(3, 2, 1200, 3), new(4, 3, 1300, 3), new(5, 0, 4500, 3), new(6, 1, 4500, 3)];
        PatternOccurrence[] patterns = [new("계단", 1000, 1300, [1, 2, 3, 4], 100), new("동시치기", 4500, 4500, [5, 6])];
        var block = new VideoAnalysisBlock(0, 6000, 360, 4, .35, .65, .43, notes, patterns, [.. spans], "추적") { TrackingDetail = "행 후보 40" };
        var report = new VideoCoachingReport("video-coach-v6", 360, true, [block, block with { Notes = [], Patterns = [], Judgments = [], Lanes = 0 }], null);

        // The 계단 pattern counts three nearby spans, two of them GOOD or MISS. The pair at 4500 ms
        // has none, so the COOL at 5000 ms is not counted for it.
        Assert.Equal(["계단 3/2", "동시치기 1/0"], report.Patterns.Select(r => $"{r.Kind} {r.NearbyJudgments}/{r.ReviewSignals}"));
        Assert.Equal(3, report.Feedback.Length);
        Assert.StartsWith("계단: 1회 중 GOOD/MISS/FAIL 표시가 2구간", report.Feedback[0]);
        Assert.Equal("관측 노트 6개 · 노트 구간 1/2 · 패턴 2회 · 판정 표시 4구간 (GOOD/MISS/FAIL 2)", report.Feedback[1]);
        Assert.EndsWith("0.0~6.0초 · 4레인 · 행 후보 40", report.Feedback[2]);
        Assert.StartsWith("움직이는 노트를 찾지 못했어요", (report with { Blocks = [] }).Feedback[0]);
    }

    [Fact]
    public void CombinesPartsByFramesAndKeepsTheFirstError()
    {
        var done = new RecordingAnalysisSnapshot(1, 1, 1, 1, null);
        var running = new RecordingAnalysisSnapshot(1, .2, 0, 0, null).WithLive(new AnalysisProgressUpdate("Video", 60, 100));
        Assert.Equal(.6, running.Video, 6);
        Assert.Equal(running, running.WithLive(new AnalysisProgressUpdate("Screen", 1, 100)));

        var both = RecordingAnalysisSnapshot.Combine([(done, 300), (running, 100)]);
        // Weighted by 300 and 100 frames, video is (300 * 1 + 100 * 0.6) / 400 = 0.9, and kind and
        // identity are each 300 / 400 = 0.75.
        Assert.Equal((.9, .75, .75), (both.Video, both.Kind, both.Identity));
        // The overall fraction is 0.25 plus stage shares of 0.6, 0.05 and 0.1, which sum to 1 once
        // every stage is done.
        Assert.Equal(.25 + .9 * .6 + .75 * .05 + .75 * .1, both.Fraction, 6);
        Assert.False(both.Completed);
        Assert.Equal("노트와 패턴을 분석하고 있어요", both.Label);
        Assert.True(RecordingAnalysisSnapshot.Combine([(done, 300), (done, 5)]).Completed);
        Assert.Equal("영상 오류", RecordingAnalysisSnapshot.Combine([(done, 1), (done with { Error = "영상 오류" }, 1), (done with { Error = "다른 오류" }, 1)]).Error);
    }
}
