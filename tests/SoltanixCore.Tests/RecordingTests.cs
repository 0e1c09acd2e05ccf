/*
 * Checks the recording side of the tool. It covers frame-timing quality and where a key press
 * falls between frames, when the capture worker counts as stalled and when recording ends, and how
 * chart identity is read from HUD words and merged. It also covers how a recording is classed as
 * live, replay, mixed or unknown from analysed notes, key presses and replay-control sightings,
 * how key profiles and quick-play requests are validated, and how the update gate keeps installs
 * and work apart.
 */
using Soltanix.Core;
using static SoltanixCore.Tests.Kit;

namespace SoltanixCore.Tests;

public class RecordingTests
{
    static readonly AutomaticRecordingInfo Info = new("r1", DateTimeOffset.UnixEpoch, "EZ2ON", 1920, 1080, 0, 10_000_000, "DesktopDuplication") { TargetFrameRate = 60, DroppedFrames = 3, UnavailableFrames = 2 };
    /// <summary>
    /// Each frame carries its time both in ms and as ticks at 10,000 per ms, plus a byte offset of
    /// 1000 per index and a length of 1000.
    /// </summary>
    static RecordedFrame F(int index, double ms) => new(index, ms, (long)(ms * 10_000), index * 1000L, 1000);
    static RecordedInput Key(int index, double ms, int? lane, bool down = true) => new(index, 0x44, down, ms, (long)(ms * 10_000)) { Lane = lane };

    // Forty notes 200 ms apart over four lanes, seen in one analysed block.
    static readonly VideoNote[] Notes = Enumerable.Range(0, 40).Select(i => new VideoNote(i, i % 4, 1000 + i * 200, 3)).ToArray();
    /// <summary>
    /// The single block runs from 500 ms before the first note to 500 ms after the last, which is
    /// 500 to 9300 ms for the default forty notes.
    /// </summary>
    static VideoCoachingReport Report(VideoNote[]? notes = null) { notes ??= Notes; return new("video-coach-v6", 500, true, [new VideoAnalysisBlock(notes[0].TimeMs - 500, notes[^1].TimeMs + 500, 500, 4, .3, .7, .45, notes, [], [], "ok")], null); }
    static RecordedInput[] Presses(double lag) => Notes.Select((n, i) => Key(i, n.TimeMs + lag, n.Lane)).ToArray();
    static RecordingKindEvidence Replay(double ms) => new(ms, "Replay", "controls");

    [Fact]
    public void RecordedFramesAndKeysGiveQualityComparisonsKindAndChart()
    {
        // 60 fps for one second, then one frame 100 ms late.
        var frames = Enumerable.Range(0, 61).Select(i => F(i, i * 1000 / 60.0)).Append(F(61, 1100)).ToArray();
        var quality = RecordingFrameQuality.Calculate(frames, Info);
        // The 1000 → 1100 ms step is the largest gap. The effective rate is 61 gaps over 1100 ms,
        // or 55.45 fps, shown as 55.5.
        Assert.Equal((62, 100.0), (quality.Frames, Math.Round(quality.MaxGapMs, 9)));
        Assert.Equal(1000 / 60.0, quality.MedianGapMs, 9);
        Assert.Equal(61 * 1000 / 1100.0, quality.EffectiveFps, 9);
        Assert.Equal("목표 60 fps · 실제 55.5 fps · 프레임 간격 중앙 16.7 / P95 16.7 ms · 저장 대기 손실 3프레임 · 복구 불가 2프레임", quality.Description);
        var press = RecordingTimeline.Compare(frames, Key(0, 1050, 0));
        // A press at 1050 ms falls between the frames at 1000 and 1100 ms, 50 ms from each.
        Assert.Equal((1000.0, 1100.0), (press.Before!.TimeMs, press.After!.TimeMs));
        Assert.Equal((50.0, 50.0, 100.0), (press.BeforeMs!.Value, press.AfterMs!.Value, press.FrameGapMs!.Value));
        // Keys that follow the notes 100 ms late make it live play.
        var kind = RecordingKindDetection.Decide(Report(), [.. Presses(100), Key(99, 2000, 0, down: false), Key(98, 2100, null)], []);
        Assert.Equal(("Live", 40, 40), (kind.Kind, kind.MatchedInputs, kind.GameplayInputs));
        var hud = RecordingChartIdentity.FromHud(Screen([W("Dream", .05, .77, .05), W("Walker", .11, .77, .06), W("·4K", .05, .80, .03), W("HD", .09, .80, .03), W("15", .125, .80, .02)]), kind.Kind)!;
        Assert.Equal("EZ2ON / Dream Walker / HD / Lv.15 / 실플레이", hud.Label);
        Assert.Equal(hud.Label, RecordingChartIdentity.Format([hud, hud with { Song = "DREAM-WALKER", Difficulty = null }], "EZ2ON", "Unknown"));
    }

    [Fact]
    public void FrameQualityAndTimelineHandleEdges()
    {
        var single = RecordingFrameQuality.Calculate([F(0, 5)], Info with { UnavailableFrames = 0, TargetFrameRate = null });
        // One frame has no gaps, so every timing value is zero. An unset target prints its
        // placeholder, and zero unavailable frames drop that part of the description.
        Assert.Equal((0.0, 0.0, 0.0), (single.EffectiveFps, single.MedianGapMs, single.MaxGapMs));
        Assert.Equal("목표 미기록 fps · 실제 0.0 fps · 프레임 간격 중앙 0.0 / P95 0.0 ms · 저장 대기 손실 3프레임", single.Description);
        Assert.Equal(0, RecordingFrameQuality.Calculate([F(0, 5), F(1, 5)], Info).EffectiveFps);
        RecordedFrame[] frames = [F(0, 100), F(1, 116)];
        var exact = RecordingTimeline.Compare(frames, Key(0, 116, 0));
        Assert.Same(exact.Before, exact.After);
        Assert.Equal((0.0, 0.0, 0.0), (exact.BeforeMs!.Value, exact.AfterMs!.Value, exact.FrameGapMs!.Value));
        var early = RecordingTimeline.Compare(frames, Key(0, 90, 0));
        // A press before the first frame has only a following frame, 10 ms away, and no gap. A
        // press after the last frame has only a preceding one.
        Assert.Equal((null, 10.0, null), (early.BeforeMs, early.AfterMs, early.FrameGapMs));
        var late = RecordingTimeline.Compare(frames, Key(0, 120, 0));
        Assert.Equal((4.0, null), (late.BeforeMs, late.AfterMs));
        var none = RecordingTimeline.Compare([], Key(0, 120, 0));
        Assert.Null(none.Before); Assert.Null(none.After);
    }

    [Fact]
    public void WorkerHealthAndContinuityDecideWhenRecordingEnds()
    {
        var health = new RecordingWorkerHealth();
        health.Observe(0, 10, 0, 5);
        Assert.False(health.Stalled(4000, 5000));
        health.Observe(3000, 10, 0, 5);
        // Repeating the same values at 3000 ms does not count as progress, so by 6000 ms more than
        // 5000 ms have passed since the values last changed at 0.
        Assert.True(health.Stalled(6000, 5000));
        health.Observe(4000, 11, 0, 5);
        Assert.False(health.Stalled(6000, 5000));
        health.Observe(5000, 11, 0, 0);
        Assert.False(health.Stalled(9000, 5000));
        // After the last observations the worker counts as stalled at 10001 ms but not at 9000 ms.
        Assert.True(health.Stalled(10001, 5000));
        var continuity = new RecordingContinuity();
        Assert.True(continuity.ShouldFinish(0, windowExists: false, foreground: true));
        Assert.False(continuity.ShouldFinish(0, true, false));
        Assert.False(continuity.ShouldFinish(2500, true, true));
        Assert.False(continuity.ShouldFinish(3000, true, false));
        Assert.False(continuity.ShouldFinish(4999, true, false));
        // With the window still open, losing the foreground does not end the recording at once. In
        // this sequence it ends at 5000 ms but not at 4999 ms.
        Assert.True(continuity.ShouldFinish(5000, true, false));
    }

    [Fact]
    public void ChartIdentityTrustsOnlyTheHudAndMergesOneChart()
    {
        ScreenWord[] hud = [W("Dream", .05, .77, .05), W("4K", .05, .80, .03), W("SHD", .09, .80, .03), W("15", .125, .80, .02)];
        var c = RecordingChartIdentity.FromHud(Screen(hud), "Replay")!;
        Assert.Equal(("Dream", "SHD", 15, "Replay"), (c.Song, c.Difficulty, c.Level, c.Kind));
        // No identity is read without the key-mode word, with that word moved away from the other
        // HUD words, with level 31, or with a numeric song title.
        Assert.Null(RecordingChartIdentity.FromHud(Screen(hud.Where(w => w.Text != "4K")), "Live"));
        Assert.Null(RecordingChartIdentity.FromHud(Screen(hud.Select(w => w.Text == "4K" ? w with { Bounds = w.Bounds with { X = .5 } } : w)), "Live"));
        Assert.Null(RecordingChartIdentity.FromHud(Screen(hud.Select(w => w.Text == "15" ? w with { Text = "31" } : w)), "Live"));
        Assert.Null(RecordingChartIdentity.FromHud(Screen(hud.Select(w => w.Text == "Dream" ? w with { Text = "12" } : w)), "Live"));
        var a = new RecordingChartIdentity("EZ2ON", "Dream", "HD", 15, "Live");
        // Readings that differ only in case and punctuation, lack a level or have a blank song
        // merge into the first one. A different level keeps two charts.
        Assert.Equal([a], RecordingChartIdentity.Consolidate([a, a with { Song = "dream!" }, a with { Level = null }, a with { Song = " " }]));
        Assert.Equal(2, RecordingChartIdentity.Consolidate([a, a with { Level = 14 }]).Length);
        Assert.Equal("EZ2ON / 곡명 미인식 / 난이도 미인식 / 레벨 미인식 / 종류 확인 필요", RecordingChartIdentity.Format([a with { Song = null, Kind = "Other" }], "EZ2ON", "Unknown"));
        Assert.Equal("EZ2ON / Dream / HD / Lv.15 / 실플레이·리플레이", RecordingChartIdentity.Format([a, a with { Kind = "Replay" }], "EZ2ON", "Unknown"));
        // Once the songs differ, difficulty and level also print as several, even though both
        // readings share HD and 15.
        Assert.Equal("EZ2ON / 여러 곡·채보 (2) / 여러 난이도 / 여러 레벨 / 실플레이", RecordingChartIdentity.Format([a, a with { Song = "Other" }], "EZ2ON", "Unknown"));
    }

    [Fact]
    public void KindNeedsSustainedMatchesOrTwoReplaySightings()
    {
        Assert.Equal("Unknown", RecordingKindDetection.Decide(null, [], [Replay(0)]).Kind);
        Assert.Equal("Replay", RecordingKindDetection.Decide(null, [], [Replay(0), Replay(500)]).Kind);
        // Presses 100 ms early in the block, together with sightings at 20 s and 21 s (long after
        // the block ends at 9.3 s), give Mixed.
        Assert.Equal("Mixed", RecordingKindDetection.Decide(Report(), Presses(-100), [Replay(20_000), Replay(21_000)]).Kind);
        // Replay screens near the block keep it out of the live evidence.
        var replayOnly = RecordingKindDetection.Decide(Report(), Presses(0), [Replay(9000), Replay(9500)]);
        Assert.Equal(("Replay", 0), (replayOnly.Kind, replayOnly.GameplayInputs));
        // With only 29 notes in the block, no press counts as matched even when presses land right
        // on time, so the kind stays unknown.
        var shortBlock = RecordingKindDetection.Decide(Report(Notes[..29]), Presses(0), []);
        Assert.Equal(("Unknown", 0, 31), (shortBlock.Kind, shortBlock.MatchedInputs, shortBlock.GameplayInputs));
        Assert.Equal("Unknown", RecordingKindDetection.Decide(Report(), Presses(100).Select(k => k with { Lane = 0 }), []).Kind);
        Assert.Equal("Unknown", RecordingKindDetection.Decide(Report(), Presses(400), []).Kind);
        // Replay controls count near the top of the screen, and F and 6 read as separate words
        // still qualify. The same words at mid-height do not, and SPACE with F6 alone is not
        // enough.
        Assert.True(RecordingKindDetection.HasReplayControls(Screen([W("SPACE", .1, .02), W("F", .2, .02), W("6", .22, .02), W("2.0MS", .3, .02)])));
        Assert.True(RecordingKindDetection.HasReplayControls(Screen([W("space", .1, .02), W("판정", .2, .02), W("일시정지", .3, .02)])));
        Assert.False(RecordingKindDetection.HasReplayControls(Screen([W("SPACE", .1, .5), W("F6", .2, .5), W("MS", .3, .5)])));
        Assert.False(RecordingKindDetection.HasReplayControls(Screen([W("SPACE", .1, .02), W("F6", .2, .02)])));
    }

    [Fact]
    public void ChosenKeysStartAQuickPlayAtASupportedRate()
    {
        var profiles = new PlayerKeyProfiles(4, new() { [4] = new([0x44, 0x46, 0x4A, 0x4B]) }) { TargetFrameRate = 240 };
        profiles.Validate();
        int[] six = [0x53, 0x44, 0x46, 0x4A, 0x4B, 0x4C];
        var updated = profiles.WithProfile(new PlayerKeyProfile(six));
        // The assertion below expects the stored first key to stay 0x53 after the caller's array
        // is changed.
        six[0] = 0x41;
        updated.Validate();
        Assert.Equal((6, 0x53, 4), (updated.ActiveMode, updated.Profiles[6].VirtualKeys[0], profiles.ActiveMode));
        var request = QuickPlayRequest.Create(updated.Profiles[updated.ActiveMode], updated.RecordingKind, RecordingSafetyPolicy.EffectiveFrameRate(updated.TargetFrameRate));
        Assert.Equal(("Auto", 240, 6, 32), (request.Kind, request.TargetFrameRate, request.Keys.LaneCount, request.Id.Length));
        // Lanes follow the key order, so the third key gives lane 2. A key outside the profile
        // gives none.
        Assert.Equal(2, request.Keys.LaneFor(0x46));
        Assert.Null(request.Keys.LaneFor(0x41));
    }

    [Fact]
    public void KeyProfilesAndRatesOutsideTheRulesAreRefused()
    {
        // Seven keys, a repeated key, and key 0 or 255 are each refused.
        int[][] bad = [[1, 2, 3, 4, 5, 6, 7], [1, 2, 3, 3], [0, 2, 3, 4], [1, 2, 3, 255]];
        foreach (var keys in bad)
            Assert.Throws<ArgumentException>(() => new PlayerKeyProfile(keys).Validate());
        var four = new PlayerKeyProfile([1, 2, 3, 4]);
        var profiles = new PlayerKeyProfiles(4, new() { [4] = four });
        // A 90 fps target, a seven-key mode, an Other recording kind, a profile stored under the
        // wrong mode and a null profile are each refused.
        Assert.Throws<ArgumentException>(() => (profiles with { TargetFrameRate = 90 }).Validate());
        Assert.Throws<ArgumentException>(() => (profiles with { ActiveMode = 7 }).Validate());
        Assert.Throws<ArgumentException>(() => (profiles with { RecordingKind = "Other" }).Validate());
        Assert.Throws<ArgumentException>(() => new PlayerKeyProfiles(4, new() { [5] = four }).Validate());
        Assert.Throws<ArgumentException>(() => new PlayerKeyProfiles(4, new() { [4] = null! }).Validate());
        Assert.Throws<ArgumentException>(() => profiles.WithProfile(new([1, 1, 2, 3])));
        // The rate is checked before the keys.
        Assert.Throws<ArgumentOutOfRangeException>(() => QuickPlayRequest.Create(new([1, 1, 2, 3]), "Auto", 90));
        Assert.Throws<ArgumentException>(() => QuickPlayRequest.Create(new([1, 1, 2, 3])));
        Assert.Equal(300, RecordingSafetyPolicy.EffectiveFrameRate(300));
        Assert.Throws<ArgumentOutOfRangeException>(() => RecordingSafetyPolicy.EffectiveFrameRate(90));
    }

    [Fact]
    public void UpdateInstallWaitsForWorkAndThenKeepsWorkOut()
    {
        var gate = new UpdateInstallGate();
        var first = gate.TryEnterWork()!; var second = gate.TryEnterWork()!;
        Assert.False(gate.TryReserve(() => false));
        first.Dispose(); first.Dispose();
        // Disposing the first handle twice releases only that handle, and the second one still
        // blocks the reservation.
        Assert.False(gate.TryReserve(() => false));
        second.Dispose();
        // A callback that returns true refuses the reservation even when no work is held.
        Assert.False(gate.TryReserve(() => true));
        Assert.True(gate.TryReserve(() => false));
        Assert.True(gate.Reserved);
        // While reserved, new work and a second reservation are both refused until the reservation
        // is released.
        Assert.Null(gate.TryEnterWork());
        Assert.False(gate.TryReserve(() => false));
        gate.ReleaseReservation();
        Assert.NotNull(gate.TryEnterWork());
    }
}
