/*
 * Feeds synthetic 320x240 frames of falling notes to LaneMotionAnalysis, in rising time order
 * through Observe and then one Complete call, and checks the timed notes, patterns and layout it
 * reports as well as the inputs it rejects. It also checks how VideoReportGrouping.Combine joins
 * the reports from parts of one quick-play request.
 */
using Soltanix.Core;
using static SoltanixCore.Tests.Kit;

namespace SoltanixCore.Tests;

public class LaneMotionTests
{
    // Four lanes between 30% and 70% of a 320x240 frame; notes fall .001 of the height per ms and cross at 45%.
    static readonly VideoLaneLayout Layout = new(.3, .7, 4, .001, .45);
    const int Width = 320, Height = 240;

    // Draws 5 px tall notes so that the row the analysis reports is on the line at each note's crossing time.
    static VideoFrame Draw(double t, (int Lane, double Ms)[] notes, double speed = 1)
    {
        var f = Frame(Width, Height, t);
        foreach (var (lane, ms) in notes)
        {
            // At t equal to ms, top is round(0.45 * 240 - 0.64) = round(107.36) = 107. Before that
            // the note sits higher by 0.24 px per ms at speed 1 (0.001 * 240), so 100 ms before
            // the crossing top is 83.
            var top = Math.Round(Layout.ReferenceY * Height - .64 + Layout.NormalizedSpeed * Height * speed * (t - ms));
            // The lanes span 96 to 224 px, 32 px each. A note starts 1 px inside its lane and is
            // 30 px wide.
            f.Fill((96 + 32 * lane + 1) / (double)Width, top / Height, 30.0 / Width, 5.0 / Height);
        }
        return f;
    }

    static VideoAnalysisBlock Analyse(VideoLaneLayout layout, (int Lane, double Ms)[] notes, double speed = 1, double endMs = 1600, Func<VideoFrame, VideoFrame>? paint = null)
    {
        var analysis = new LaneMotionAnalysis(layout);
        // Times are computed from the index, so the last one is exactly 1600 ms. The default run
        // therefore feeds 97 frames, the count the first report below carries.
        for (var i = 0; i * 1000 / 60.0 <= endMs; i++) { var f = Draw(i * 1000 / 60.0, notes, speed); analysis.Observe(paint?.Invoke(f) ?? f); }
        return analysis.Complete();
    }

    /// <summary>
    /// The start time is the Unix epoch plus startSeconds, so Info(2.5) starts 2500 ms after
    /// Info(0).
    /// </summary>
    static AutomaticRecordingInfo Info(double startSeconds, string? quickPlay = "q1") =>
        new("r" + startSeconds, DateTimeOffset.UnixEpoch.AddSeconds(startSeconds), "EZ2ON", 1920, 1080, 0, 10_000_000, "DesktopDuplication") { QuickPlayId = quickPlay };

    [Fact]
    public void DrawnNotesBecomeTimedNotesAndPatternsAcrossRecordingParts()
    {
        (int, double)[] notes = [(0, 800), (1, 950), (2, 1100), (3, 1250), (0, 1500), (2, 1500)];
        var block = Analyse(Layout, notes);
        Assert.Equal((4, .3, .7, .45), (block.Lanes, block.Left, block.Right, block.ReferenceY));
        Assert.Equal(notes.Length, block.Notes.Length);
        foreach (var (note, (lane, ms)) in block.Notes.Zip(notes.OrderBy(n => n.Item2).ThenBy(n => n.Item1)))
        {
            Assert.Equal(lane, note.Lane);
            Assert.Equal(ms, note.TimeMs, 5.0);
        }
        Assert.Equal(["계단", "동시치기"], block.Patterns.Select(p => p.Kind));
        Assert.Same(Layout, block.Layout);
        // A later part of the same start request is shifted by its start offset.
        var first = new VideoCoachingReport("video-coach-v6", 97, true, [block], null);
        var second = new VideoCoachingReport("video-coach-v6", 10, false, [block], "디코딩 실패");
        // The parts are passed out of order and Combine sorts them by start time. Frames add to 97
        // + 10 = 107, and only the second block is shifted by 2500 ms.
        var combined = VideoReportGrouping.Combine([(Info(2.5), second), (Info(0), first)])!;
        Assert.Equal((107, false, "디코딩 실패"), (combined.NextFrame, combined.Completed, combined.Error));
        Assert.Equal(block.StartMs, combined.Blocks[0].StartMs);
        Assert.Equal(block.Notes[0].TimeMs + 2500, combined.Blocks[1].Notes[0].TimeMs, 6);
        Assert.Equal(block.Patterns[0].EndMs + 2500, combined.Blocks[1].Patterns[0].EndMs, 6);
    }

    [Fact]
    public void TracksThatDoNotMoveLikeTheLayoutAreRejected()
    {
        var blank = Analyse(Layout, []);
        Assert.Equal((0, null, 0), (blank.Lanes, blank.Layout, blank.Patterns.Length));
        Assert.StartsWith("움직임 근거 부족", blank.Status);
        // 40% too fast for the layout's speed.
        var fast = Analyse(Layout, [(1, 900)], 1.4);
        Assert.Empty(fast.Notes);
        Assert.Contains("움직임 불일치 1", fast.TrackingDetail);
        // Frames whose rails differ from the layout's are not lane screens.
        var railed = Layout with { Rails = Layout.ReadRails(Frame(Width, Height)) };
        var covered = Analyse(railed, [(1, 900)], paint: f => f.Fill(.28, 0, .02, 1));
        Assert.Empty(covered.Notes);
        Assert.Contains($"레인 화면 아님 {covered.Frames}프레임", covered.TrackingDetail);
        Assert.Single(Analyse(railed, [(1, 900)]).Notes);
        var analysis = new LaneMotionAnalysis(Layout);
        analysis.Observe(Frame(Width, Height, 10));
        Assert.Throws<ArgumentException>(() => analysis.Observe(Frame(Width, Height, 10)));
        Assert.Throws<ArgumentException>(() => analysis.Observe(Frame(Width + 2, Height, 20)));
    }

    [Fact]
    public void OnlyPartsOfOneStartRequestCombine()
    {
        var report = new VideoCoachingReport("video-coach-v6", 1, true, [], null);
        Assert.Null(VideoReportGrouping.Combine([]));
        Assert.Null(VideoReportGrouping.Combine([(Info(0), null), (Info(1), null)]));
        // A lone part comes back as the same report object.
        Assert.Same(report, VideoReportGrouping.Combine([(Info(0, null), report)]));
        // Quick-play ids that differ, or are blank, throw instead of combining.
        Assert.Throws<ArgumentException>(() => VideoReportGrouping.Combine([(Info(0), report), (Info(1, "q2"), report)]));
        Assert.Throws<ArgumentException>(() => VideoReportGrouping.Combine([(Info(0, " "), report), (Info(1, " "), report)]));
        Assert.True(VideoReportGrouping.Combine([(Info(0), report), (Info(1), null)])!.Completed is false);
    }
}
