/*
 * Checks how screen readings become saved results and replay comparisons. ResultRecognitionGate
 * saves a live result only after two play reads in a row and two matching result reads, while
 * RecordedResultGate pairs matching reads from recorded video; both depend on the value parsing
 * and validation tested here. Replay judgment tables are validated, followed by ReplayTimeline
 * into segments and compared with a measured session. The remaining tests cover locating the
 * result screen, the replay table and the selected song, and the gate that applies a recognised
 * song.
 */
using Soltanix.Core;
using static SoltanixCore.Tests.Kit;

namespace SoltanixCore.Tests;

public class ScreenParsingTests
{
    /// <summary>
    /// The five judgment counts 2496 + 7 + 1 + 0 + 1 sum to 2505, the total-notes value. The max
    /// combo of 2083 is below that total, so Validate finds nothing.
    /// </summary>
    static readonly GameResultValues Valid = new(1_100_370, 99.81, 2496, 7, 1, 0, 1, 2505, 2083);
    static ResultObservation Result(string? song = "Dream Walker", GameResultValues? values = null, string difficulty = "SHD", int level = 18) =>
        new(values ?? Valid, song, difficulty, level, DateTimeOffset.UnixEpoch, "Test", [], []);

    [Fact]
    public void ResultIsSavedOnlyAfterPlayAndTwoMatchingReads()
    {
        var gate = new ResultRecognitionGate(Session("Dream Walker", "SHD Lv.18"));
        Assert.Null(gate.Consider(Result()));
        gate.ObservePlay(false, 20, 5); gate.ObservePlay(false, 20, 5);
        Assert.True(gate.PlaySeen);
        // The first matching read is only held. The second one, with the song in a different case
        // and punctuation, saves the result against the session with no warnings.
        Assert.Null(gate.Consider(Result()));
        var saved = gate.Consider(Result("dream walker!"))!;
        Assert.Equal(("s1", "자동 저장", false), (saved.SessionId, saved.State, saved.UserReviewed));
        Assert.Empty(saved.Warnings);
        gate.MarkSaved();
        Assert.Null(gate.Consider(Result())); Assert.Null(gate.Consider(Result()));
        // The recorded-video path confirms a result from two screenshots 100–2500 ms apart.
        var recorded = new RecordedResultGate();
        Assert.Null(recorded.Observe(1000, Result()));
        Assert.Equal(250, recorded.NextDelayMs);
        // A read 50 ms later is too close to pair. The read at 1600 ms pairs with the one at 1000
        // ms and returns the later time.
        Assert.Null(recorded.Observe(1050, Result()));
        Assert.Equal(1600, recorded.Observe(1600, Result())!.TimeMs);
        Assert.Null(recorded.State.Pending);
    }

    [Fact]
    public void ResultGateNeedsSteadyPlayAndMarksMismatchesForReview()
    {
        var gate = new ResultRecognitionGate(Session("Dream Walker", "SHD 18"));
        // A selection screen, or a read with few inputs and no match, restarts the play count.
        gate.ObservePlay(false, 20, 0); gate.ObservePlay(true, 20, 5); gate.ObservePlay(false, 5, 0); gate.ObservePlay(false, 20, 0);
        // The selection read and the read with 5 and 0 both reset the count, so only one
        // qualifying read remains and play is not yet seen.
        Assert.False(gate.PlaySeen);
        gate.ObservePlay(false, 0, 1);
        Assert.True(gate.PlaySeen);
        // A read with no result between the two breaks the pair; a play read drops a pending result.
        gate.Consider(Result()); gate.Consider(null); Assert.Null(gate.Consider(Result()));
        gate.ObservePlay(false, 20, 5); Assert.Null(gate.Consider(Result()));
        Assert.Null(gate.Consider(Result("Other Song", difficulty: "HD")));
        var other = gate.Consider(Result("Other Song", difficulty: "HD"))!;
        // A result that does not match the session's song and difficulty is still saved, but
        // without a session, marked for checking and with two warnings.
        Assert.Equal((null, "확인 필요", 2), (other.SessionId, other.State, other.Warnings.Length));
        var bad = new ResultRecognitionGate(Session("Dream Walker", "SHD 18"));
        // Reads with 9 and 0 count as play, where the read with 5 and 0 above did not.
        bad.ObservePlay(false, 9, 0); bad.ObservePlay(false, 9, 0);
        bad.Consider(Result(values: Valid with { Kool = 2000 }));
        // With Kool at 2000 the counts sum to 2009 instead of 2505, and that is the only warning.
        Assert.Equal("판정 수 합계와 TOTAL NOTES가 다릅니다.", bad.Consider(Result(values: Valid with { Kool = 2000 }))!.Warnings.Single());
    }

    [Fact]
    public void RecordedResultGateIgnoresStaleInvalidAndDistantReads()
    {
        var gate = new RecordedResultGate();
        // A blank song is refused, but the gate records the read time and keeps retrying until
        // 3000 ms, which is 2000 ms later.
        Assert.Null(gate.Observe(1000, Result(song: " ")));
        Assert.Equal((null, 3000.0, 1000.0), (gate.State.Pending, gate.State.RetryUntilMs, gate.State.LastTimeMs));
        Assert.Equal(250, gate.NextDelayMs);
        Assert.Null(gate.Observe(1100, Result(values: Valid with { MaxCombo = 9999 })));
        Assert.Null(gate.Observe(1200, Result()));
        // A repeat at the same time and a NaN time are both ignored, leaving the 1200 ms read
        // pending.
        Assert.Null(gate.Observe(1200, Result())); Assert.Null(gate.Observe(double.NaN, Result()));
        Assert.Equal(1200, gate.State.Pending!.TimeMs);
        // 2600 ms later is too far to pair; a different result starts over.
        Assert.Null(gate.Observe(3800, Result()));
        Assert.Null(gate.Observe(4000, Result(values: Valid with { Score = 1_100_000 })));
        Assert.Null(gate.Observe(4500, Result()));
        gate.Break(5000);
        // After Break the next read is asked for 2000 ms later, and a read at the break time is
        // not kept.
        Assert.Equal(2000, gate.NextDelayMs);
        Assert.Null(gate.Observe(5000, Result()));
        Assert.Null(gate.State.Pending);
        var restored = new RecordedResultGate(new(new RecordedResult(100, Result()), 2100, 100));
        // A restored state with a pending read at 100 ms pairs with a matching read 300 ms later.
        Assert.NotNull(restored.Observe(400, Result()));
    }

    [Fact]
    public void ResultValuesParseAndValidate()
    {
        // The letters O and l are read as 0 and 1, and the comma is dropped. Another letter gives
        // null, and so does 1000001.
        Assert.Equal(10510, ResultValueParser.Integer("1O,5l0"));
        Assert.Null(ResultValueParser.Integer("12a"));
        Assert.Null(ResultValueParser.Integer("1000001"));
        // Accuracy needs a percent sign and accepts a comma as the decimal point. The value 100.5
        // is refused.
        Assert.Equal(99.87, ResultValueParser.Accuracy("99,87 %"));
        Assert.Null(ResultValueParser.Accuracy("99.87"));
        Assert.Null(ResultValueParser.Accuracy("100.5%"));
        // Parse reads the letter O as 0 and leaves missing fields null, which Validate reports as
        // unread values.
        var parsed = ResultValueParser.Parse(new Dictionary<string, string> { ["Score"] = "9,999,999", ["Accuracy"] = "98%", ["Kool"] = "O" });
        Assert.Equal((9_999_999, 98.0, 0, null), (parsed.Score, parsed.Accuracy, parsed.Kool, parsed.Cool));
        Assert.Equal(["읽지 못한 값이 있습니다."], parsed.Validate());
        Assert.Empty(Valid.Validate());
        Assert.Contains("점수 또는 정확도 범위를 확인하세요.", (Valid with { Score = 10_000_001 }).Validate());
        Assert.Contains("점수 또는 정확도 범위를 확인하세요.", (Valid with { Accuracy = double.NaN }).Validate());
        Assert.Contains("판정 수 범위를 확인하세요.", (Valid with { Miss = -1 }).Validate());
        Assert.Equal(["MAX COMBO가 TOTAL NOTES보다 큽니다."], (Valid with { MaxCombo = 2506 }).Validate());
        Assert.Equal(Result("Dream-Walker").Fingerprint, Result("dream walker").Fingerprint);
        Assert.NotEqual(Result().Fingerprint, Result(level: 17).Fingerprint);
    }

    static List<ScreenWord> ResultWords()
    {
        // SCORE sits just above its number. Each judgment label is 0.04 lower than the one before,
        // with its count at 0.55, and the two-word labels are split into separate words.
        var words = new List<ScreenWord> { W("SCORE", .40, .22), W("1100370", .40, .24, .12, .03) };
        string[] labels = ["KOOL", "COOL", "GOOD", "MISS", "FAIL"];
        for (var i = 0; i < 5; i++) { words.Add(W(labels[i], .40, .30 + i * .04)); words.Add(W("7", .55, .30 + i * .04, .05)); }
        words.AddRange([W("TOTAL", .40, .52, .05), W("NOTES", .455, .52, .05), W("MAX", .40, .56, .05), W("COMBO", .455, .56, .05), W("JUDGE", .40, .60, .05), W("RATE", .455, .60)]);
        return words;
    }

    [Fact]
    public void ResultLayoutNeedsOneWholeJudgementColumnAndOneBadge()
    {
        Assert.NotNull(ResultScreenLayout.Find(Screen(ResultWords())));
        Assert.NotNull(ResultScreenLayout.Find(Screen(ResultWords().Select(w => w.Text == "KOOL" ? w with { Text = "K00L" } : w))));
        // An extra MY BEST RESULT heading, a missing FAIL or SCORE label, or a second judgment
        // column at 0.75 each leaves the layout unfound.
        Assert.Null(ResultScreenLayout.Find(Screen([.. ResultWords(), W("MY", .1, .05), W("BEST", .145, .05), W("RESULT", .19, .05)])));
        Assert.Null(ResultScreenLayout.Find(Screen(ResultWords().Where(w => w.Text != "FAIL"))));
        Assert.Null(ResultScreenLayout.Find(Screen(ResultWords().Where(w => w.Text != "SCORE"))));
        Assert.Null(ResultScreenLayout.Find(Screen([.. ResultWords(), .. ResultWords().Where(w => w.Text is "KOOL" or "COOL" or "GOOD" or "MISS" or "FAIL").Select(w => w with { Bounds = w.Bounds with { X = .75 } })])));
        // The difficulty word counts only with a saturated badge drawn under it.
        var screen = Screen([W("HD", .80, .15, .04, .03), W("NM", .80, .40, .04, .03)]);
        var frame = Frame(1280, 720).Fill(.80, .18, .04, .02, 40, 80, 220);
        // Only HD has the saturated fill under it, so HD is chosen. NM, at 0.40, has none.
        var (difficulty, badge) = ResultScreenLayout.Difficulty(frame, screen)!.Value;
        Assert.Equal(("HD", .797, .103), (difficulty, Math.Round(badge.X, 6), Math.Round(badge.Y, 6)));
        // A grey fill is refused, and two words that each have a coloured badge give null as well.
        Assert.Null(ResultScreenLayout.Difficulty(Frame(1280, 720).Fill(.80, .18, .04, .02, 200, 200, 200), screen));
        Assert.Null(ResultScreenLayout.Difficulty(frame.Fill(.88, .18, .04, .02, 40, 80, 220), Screen([.. screen.Words, W("EZ", .88, .15, .04, .03)])));
    }

    /// <summary>
    /// The cumulative table rises by one per ms until it reaches the note count. With 40 notes,
    /// each bin from 1 to 40 ms holds one press, and the 22 ms selection covers 22 notes, or 55 %.
    /// </summary>
    static ReplayJudgmentObservation Replay(int notes = 40, int within = 22, string? song = "Dream Walker", int?[]? cumulative = null) =>
        new(ReplayJudgmentObservation.FromCumulative(cumulative ?? Enumerable.Range(1, 40).Select(i => (int?)Math.Min(i, notes)).ToArray()), notes, 5, 1, 22, within,
            100.0 * within / notes, song, "HD", 15, 4, DateTimeOffset.UnixEpoch, "Test", [], []);

    [Fact]
    public void ReplayTableIsFollowedAndComparedWithTheMeasuredSession()
    {
        var replay = Replay();
        Assert.Empty(replay.Validate());
        var timeline = new ReplayTimeline();
        var step = timeline.Observe(replay);
        Assert.Equal((true, 1, 40), (step.Save, step.Segment, step.AddedNotes));
        // One press per millisecond window: the measured deltas land in the same bins as the game's table.
        var samples = Enumerable.Range(0, 40).Select(i => Sample(i, i % 2 == 0 ? i + .5 : -(i + .5))).ToArray();
        var comparison = ReplayJudgmentComparison.Calculate(replay, Session("Dream Walker", "hd Lv.15"), samples, true);
        Assert.True(comparison.Comparable);
        // Rows at 5, 10, 15, 20, 22, 30 and 40 ms appear in both comparisons, and a selected 25 ms
        // threshold adds its own row below.
        Assert.Equal([5, 10, 15, 20, 22, 30, 40], comparison.Rows.Select(r => r.ThresholdMs));
        Assert.All(comparison.Rows, r => { Assert.Equal(r.GameWithin, r.MeasuredWithin); Assert.Equal(0, r.DifferencePoints); });
        Assert.Equal(55, comparison.Rows[4].GamePercent);
    }

    [Fact]
    public void ReplayTableChecksCountsTotalsAndPercent()
    {
        // Bins are the differences between running totals: 3, then 7 − 3 = 4, then 7 − 7 = 0. An
        // unread total makes both bins next to it unread.
        Assert.Equal([3, 4, 0], ReplayJudgmentObservation.FromCumulative([3, 7, 7]).Select(b => b.Count));
        Assert.Equal([3, null, null, 2], ReplayJudgmentObservation.FromCumulative([3, null, 9, 11]).Select(b => b.Count));
        var bins = Replay().Bins;
        // Each of these tables is refused: one with 39 rows, a count that disagrees with the
        // totals, a total that falls, an unread count, fewer notes than the 40 ms total, or a
        // selected count that disagrees with the table.
        Assert.Contains("1~40ms의 표 행을 모두 확인하세요.", (Replay() with { Bins = bins[..39] }).Validate());
        Assert.Contains("5ms의 개수와 누계가 다릅니다.", (Replay() with { Bins = [.. bins[..4], bins[4] with { Count = 2 }, .. bins[5..]] }).Validate());
        Assert.Contains("6ms의 개수/누계를 확인하세요.", (Replay() with { Bins = [.. bins[..5], bins[5] with { Cumulative = 4 }, .. bins[6..]] }).Validate());
        Assert.Contains("12ms 값을 읽지 못했습니다.", (Replay() with { Bins = [.. bins[..11], bins[11] with { Count = null }, .. bins[12..]] }).Validate());
        Assert.Contains("40ms 누계보다 전체 노트 수가 작습니다.", (Replay() with { Notes = 39 }).Validate());
        Assert.Contains("선택된 기준의 처리 수와 표 누계가 다릅니다.", (Replay() with { SelectedWithin = 21, SelectedPercent = 52.5 }).Validate());
        // For the 55 % that 22 of 40 gives, 55.2 % is refused while 55.1 % passes.
        Assert.Contains("선택된 기준의 비율을 확인하세요.", (Replay() with { SelectedPercent = 55.2 }).Validate());
        Assert.Empty((Replay() with { SelectedPercent = 55.1 }).Validate());
    }

    [Fact]
    public void ReplayTimelineHoldsSuspiciousScreensUntilReadTwice()
    {
        var timeline = new ReplayTimeline();
        timeline.BreakContinuity();
        var first = Replay(30);
        // On a fresh timeline the first table is saved even right after a break.
        Assert.True(timeline.Observe(first).Save);
        Assert.Equal((false, 0), (timeline.Observe(first).Save, timeline.Observe(first).AddedNotes));
        Assert.Equal((true, 10), timeline.Observe(Replay(40)) is var s ? (s.Save, s.AddedNotes) : default);
        Assert.StartsWith("누적 개수가 줄어든 표", timeline.Observe(Replay(41, cumulative: [0, .. Enumerable.Range(2, 39).Select(i => (int?)i)])).Message);
        Assert.False(timeline.Observe(Replay(song: null)).Save);
        // A rewind, an unreadable screen and the rewind again: still held; twice in a row starts segment 2.
        Assert.False(timeline.Observe(first).Save);
        Assert.False(timeline.Observe(first with { LnKool = null }).Save);
        Assert.False(timeline.Observe(first).Save);
        var rewind = timeline.Observe(first);
        Assert.Equal((true, 2, null), (rewind.Save, rewind.Segment, rewind.AddedNotes));
        // After a break even a later screen must be seen twice.
        timeline.BreakContinuity();
        Assert.False(timeline.Observe(Replay(40)).Save);
        Assert.Equal((true, 3), timeline.Observe(Replay(40)) is var b ? (b.Save, b.Segment) : default);
    }

    [Fact]
    public void ReplayComparisonNamesEveryReasonItRefuses()
    {
        var replay = Replay();
        var samples = Enumerable.Range(0, 40).Select(i => Sample(i, 3)).ToArray();
        // The comparison fails every check here: the false flag, a replay session, a different
        // song, difficulty and level, six keys, and 39 samples for 40 notes.
        var refused = ReplayJudgmentComparison.Calculate(replay with { SelectedThreshold = 25, SelectedWithin = 25, SelectedPercent = 62.5, Keys = 6 },
            Session("Other", "NM 15", "Replay"), samples[..39], false);
        Assert.False(refused.Comparable);
        Assert.Equal(["같은 플레이·구간·단타 대상임을 먼저 확인하세요.", "실제 플레이의 측정 기록을 선택하세요.", "곡명이 일치하지 않습니다.",
            "난이도·레벨이 일치하지 않습니다.", "키 모드가 일치하지 않습니다.", "게임 표의 노트 수와 유효 측정 표본 수가 다릅니다."], refused.Reasons);
        Assert.Equal([5, 10, 15, 20, 22, 25, 30, 40], refused.Rows.Select(r => r.ThresholdMs));
        Assert.All(refused.Rows, r => Assert.Null(r.DifferencePoints));
        Assert.Equal(100, refused.Rows[0].MeasuredPercent);
        var nan = ReplayJudgmentComparison.Calculate(replay, Session("Dream Walker", "HD 15"), [.. samples[..39], Sample(40, double.NaN)], true);
        // A NaN delta is not a valid sample, so 39 samples remain and only the count reason is
        // left.
        Assert.Equal(["게임 표의 노트 수와 유효 측정 표본 수가 다릅니다."], nan.Reasons);
        Assert.Empty(ReplayJudgmentComparison.IdentityIssues(replay, Session("dream-walker", " HD Lv 15 ")));
    }

    [Fact]
    public void ReplayTableLocatorRejectsAnythingButTwoRegularColumns()
    {
        var table = ReplayTableLocator.Find(Screen(TableWords()))!;
        Assert.Equal(40, table.Cumulative!.Length);
        Assert.Null(table.Threshold);
        // "5ms" split into "5" and "ms" still counts as the fifth row.
        var split = TableWords().Where(w => w.Text != "5ms").Concat([W("5", .62, .167, .008, .01), W("ms", .629, .167, .01, .01)]);
        var fifth = ReplayTableLocator.Find(Screen(split))!.Cumulative![4];
        Assert.Equal((table.Cumulative[4].X, table.Cumulative[4].Y), (fifth.X, fifth.Y));
        // Dropping the rows above 27 ms, moving 3ms sideways or down, adding a second 3ms, or
        // building the words with .70 each keeps the table from being found.
        Assert.Null(ReplayTableLocator.Find(Screen(TableWords().Where(w => !(w.Text.EndsWith("ms") && int.Parse(w.Text[..^2]) > 27)))));
        Assert.Null(ReplayTableLocator.Find(Screen(TableWords().Select(w => w.Text == "3ms" ? w with { Bounds = w.Bounds with { X = .64 } } : w))));
        Assert.Null(ReplayTableLocator.Find(Screen(TableWords().Select(w => w.Text == "3ms" ? w with { Bounds = w.Bounds with { Y = .2 } } : w))));
        Assert.Null(ReplayTableLocator.Find(Screen([.. TableWords(), W("3ms", .62, .40, .02, .01)])));
        Assert.Null(ReplayTableLocator.Find(Screen(TableWords(.70))));
    }

    // The song list's two cyan rails around the selected song and a cyan box on the chosen difficulty.
    static VideoFrame Selection(int width = 640, int height = 360, params int[] difficulties)
    {
        // Rails at 0.40 and 0.46 of the height span 0.38 to 0.95 of the width.
        var f = Frame(width, height).Fill(.38, .40, .57, .006, 230, 230, 40).Fill(.38, .46, .57, .006, 230, 230, 40);
        // These are the left edges of the four difficulty boxes. The index picks the difficulty,
        // with 0 giving EZ and 2 giving HD in the tests below.
        double[] anchors = [.112, .162, .211, .261];
        foreach (var d in difficulties) f.Fill(anchors[d], .48, .045, .075, 230, 230, 40);
        return f;
    }

    [Fact]
    public void SelectedSongIsFoundReadAndAppliedAfterTwoReads()
    {
        var regions = Ez2onSelectionLayout.Find(Selection(difficulties: 2))!;
        Assert.Equal("HD", regions.Difficulty);
        Assert.Equal(.40, regions.Song.Y, 3);
        Assert.Equal(.40 + .009, regions.Title.Y, 3);
        Assert.Equal(.216, regions.Level.X, 3);
        // The title is trimmed and its line break becomes a space, and LEVEL 1 5 reads as 15.
        var song = Ez2onSelectionLayout.Parse(regions, " Dream \n Walker ", "LEVEL 1 5", "ko")!;
        Assert.Equal(("Dream Walker", 15, "HD Lv.15", " Dream \n Walker "), (song.Title, song.Level, song.Chart, song.RawTitle));
        var gate = new SongRecognitionGate();
        Assert.False(gate.Consider(song));
        Assert.True(gate.Consider(song));
        Assert.Equal("Dream Walker\nHD Lv.15", gate.AppliedIdentity);
    }

    [Fact]
    public void SelectionNeedsOneSongOneDifficultyAndAWideScreen()
    {
        // A 4:3 frame, a 320x180 frame, two boxes or none, a third rail, or a wholly coloured
        // frame is each refused.
        Assert.Null(Ez2onSelectionLayout.Find(Selection(640, 480, 2)));
        Assert.Null(Ez2onSelectionLayout.Find(Selection(320, 180, 2)));
        Assert.Null(Ez2onSelectionLayout.Find(Selection(difficulties: [1, 2])));
        Assert.Null(Ez2onSelectionLayout.Find(Selection()));
        Assert.Null(Ez2onSelectionLayout.Find(Selection(difficulties: 2).Fill(.38, .52, .57, .006, 230, 230, 40)));
        Assert.Null(Ez2onSelectionLayout.Find(Frame(640, 360).Fill(0, 0, 1, 1, 230, 230, 40)));
        var regions = Ez2onSelectionLayout.Find(Selection(difficulties: 0))!;
        Assert.Equal("EZ", regions.Difficulty);
        // A level of 0, 31 or Lv12, a title of punctuation only, or a 121-character title gives no
        // song.
        Assert.Null(Ez2onSelectionLayout.Parse(regions, "Song", "LEVEL 0", "ko"));
        Assert.Null(Ez2onSelectionLayout.Parse(regions, "Song", "31", "ko"));
        Assert.Null(Ez2onSelectionLayout.Parse(regions, "Song", "Lv12", "ko"));
        Assert.Null(Ez2onSelectionLayout.Parse(regions, " - ", "12", "ko"));
        Assert.Null(Ez2onSelectionLayout.Parse(regions, new string('a', 121), "12", "ko"));
    }

    [Fact]
    public void SongGateTakesExplicitReadsAtOnceAndAutomaticOnesWhenRepeated()
    {
        var regions = new SelectionRegions("HD", new(0, 0, 1, 1), new(0, 0, 1, 1), new(0, 0, 1, 1));
        RecognizedSong Song(string title) => Ez2onSelectionLayout.Parse(regions, title, "12", "ko")!;
        var gate = new SongRecognitionGate();
        Assert.True(gate.Consider(Song("A"), explicitRead: true));
        // Reads that are not the same twice in a row, or that are split by a null read, change
        // nothing.
        Assert.False(gate.Consider(Song("B"))); Assert.False(gate.Consider(Song("C"))); Assert.False(gate.Consider(Song("B")));
        Assert.False(gate.Consider(null)); Assert.False(gate.Consider(Song("B")));
        // Reading the applied song A in between also breaks the B pair.
        Assert.False(gate.Consider(Song("A"))); Assert.False(gate.Consider(Song("B")));
        Assert.Equal("A\nHD Lv.12", gate.AppliedIdentity);
        Assert.True(gate.Consider(Song("B")));
        gate.Reset();
        Assert.Null(gate.AppliedIdentity);
        // Reset also forgets the last read, so a single B read is no longer enough.
        Assert.False(gate.Consider(Song("B")));
    }
}
