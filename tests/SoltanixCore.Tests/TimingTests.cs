/*
 * Drives the timing pipeline end to end. A synthetic game is played into TimingEngine frame by
 * frame with timed presses, and its diagnostics, samples and crossings then feed Statistics,
 * RobustTiming, CoachingAnalysis and the pattern detectors. The shared helpers Played, Sample,
 * Session and Alignment, plus the local N and Detect shorthands, build the inputs, so each test
 * checks exact counts, traced numbers and the opening words of generated guidance. Engines take
 * inputs and frames in time order and are finished before their results are read; after Finish,
 * both feeds throw.
 */
using Soltanix.Core;
using static SoltanixCore.Tests.Kit;

namespace SoltanixCore.Tests;

public class TimingTests
{
    // Plays drawn synthetic notes through a fresh engine at 240 fps, feeding each key-down before the frame at its time.
    static TimingEngine Play(MeasurementSettings settings, SyntheticNote[] notes, params (int Lane, double Ms)[] keys)
    {
        // The keys are sorted once by time, so the loop only needs to check the head of the queue.
        // An unsorted head would hold back earlier presses behind it.
        var engine = new TimingEngine(settings); var queue = keys.OrderBy(k => k.Ms).ToList();
        // The step is about 4.17 ms, so frames run from 0 to roughly 1000 ms.
        for (var t = 0.0; t <= 1000; t += 1000 / 240.0)
        {
            // Each press keeps its own time rather than the frame time, so deltas are not rounded
            // to the frame step. Every lane is sent the same key code, 0x44.
            while (queue.Count > 0 && queue[0].Ms <= t) { engine.AddInput(queue[0].Lane, 0x44, queue[0].Ms); queue.RemoveAt(0); }
            engine.AddFrame(SyntheticSession.Frame(t, notes));
        }
        // Finish closes the engine to further frames and inputs, as the refusal test shows, so it
        // comes after the last frame.
        engine.Finish(); return engine;
    }

    /// <summary>
    /// One note in lane 0 that crosses at 800 ms. The later cases are traced against these values.
    /// </summary>
    static readonly SyntheticNote[] OneNote = [new(0, 800, 0)];

    [Fact]
    public void SyntheticGameMatchesEveryNoteWithItsError()
    {
        var engine = Played;
        var d = engine.Diagnostics;
        // 48 presses, 48 crossings and 48 matches, with nothing missing, ambiguous or left over.
        Assert.Equal((48, 48, 48, 0, 0, 0), (d.Inputs, d.Crossings, d.Matched, d.NoInputNotes, d.AmbiguousNotes, d.UnmatchedInputs));
        Assert.Equal([12, 12, 12, 12], d.LaneInputs);
        Assert.Equal(100, d.NoteMatchPercent);
        Assert.StartsWith("대응된 표본만", d.Guidance);
        foreach (var s in engine.Samples)
        {
            // Each sample is tied back to its note by lane and by a crossing within 2 ms. Single
            // fails if none or two qualify.
            var note = SyntheticSession.Notes.Single(n => n.Lane == s.Lane && Math.Abs(n.CrossingMs - s.CrossingMs) < 2);
            Assert.Equal(note.ErrorMs, s.DeltaMs, 1.0);
        }
    }

    [Fact]
    public void EngineCountsMissingAndAmbiguousInputsAndAppliesTheBias()
    {
        var settings = SyntheticSession.Settings;
        // With no presses, the note is still counted as a crossing, but as one with no input.
        var none = Play(settings, OneNote).Diagnostics;
        Assert.Equal((1, 0, 1), (none.Crossings, none.Matched, none.NoInputNotes));
        Assert.StartsWith("입력이 없습니다", none.Guidance);
        // Two presses 3 ms apart around one note: neither is guessed.
        var twin = Play(settings, OneNote, (0, 798), (0, 801)).Diagnostics;
        Assert.Equal((0, 1), (twin.Matched, twin.AmbiguousNotes));
        Assert.StartsWith("입력 대응이 모호해", twin.Guidance);
        // A press in another lane is no match; a press past the last lane is dropped before it gets an id.
        var wrongLane = Play(settings, OneNote, (1, 800), (9, 800));
        // The lane-9 press never becomes an input, so only one input is counted. The lane-1 press
        // stays unmatched, and the note stays without input.
        Assert.Equal((1, 1, 1), (wrongLane.Inputs.Count, wrongLane.Diagnostics.NoInputNotes, wrongLane.Diagnostics.UnmatchedInputs));
        // The press lands 12 ms after the 800 ms crossing. With a 4 ms alignment, the reported
        // delta is 12 − 4 = 8, while RawDeltaMs keeps 12.
        var biased = Play(settings with { TimingAlignment = Alignment(settings, 4) }, OneNote, (0, 812)).Samples.Single();
        Assert.Equal(8, biased.DeltaMs, 1.0);
        Assert.Equal(12, biased.RawDeltaMs, 1.0);
    }

    [Fact]
    public void EngineAndSettingsRefuseBadInput()
    {
        var engine = new TimingEngine(SyntheticSession.Settings);
        // A repeated timestamp (10) and a backward one (5) are dropped quietly, so only the first
        // frame is kept.
        engine.AddFrame(SyntheticSession.Frame(10)); engine.AddFrame(SyntheticSession.Frame(10)); engine.AddFrame(SyntheticSession.Frame(5));
        Assert.Equal(1, engine.FrameCount);
        // A frame built from a 10-byte buffer throws instead of being dropped.
        Assert.Throws<ArgumentException>(() => engine.AddFrame(new VideoFrame(10, 10, new byte[10], 20)));
        engine.Finish();
        Assert.Throws<InvalidOperationException>(() => engine.AddInput(0, 0x44, 30));
        Assert.Throws<InvalidOperationException>(() => engine.AddFrame(SyntheticSession.Frame(30)));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SyntheticPlayback(10));
        var playback = new SyntheticPlayback(); playback.AdvanceTo(100);
        // Playback only moves forward: going back from 100 to 50 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => playback.AdvanceTo(50));
        var s = new MeasurementSettings();
        s.Validate();
        Assert.Throws<ArgumentException>(() => (s with { JudgmentY = .95 }).Validate());
        Assert.Throws<ArgumentException>(() => (s with { VirtualKeys = [0x44, 0x44, 0x4A, 0x4B] }).Validate());
        Assert.Throws<ArgumentException>(() => (s with { LaneCount = 7 }).Validate());
        Assert.Throws<ArgumentException>(() => (s with { MatchWindowMs = 600 }).Validate());
        (s with { TimingAlignment = Alignment(s, 4) }).Validate();
        // An alignment computed for a different JudgmentY is refused, so an alignment is only
        // valid with the settings it was made for.
        Assert.Throws<ArgumentException>(() => (s with { TimingAlignment = Alignment(s with { JudgmentY = .8 }, 4) }).Validate());
        // The same alignment with a 60 ms value fails where 4 ms passed.
        Assert.Throws<ArgumentException>(() => (s with { TimingAlignment = Alignment(s, 60) }).Validate());
    }

    [Fact]
    public void StatisticsSummariseDeltas()
    {
        // 2.5 lies halfway between 2 and 3, so the middle quantile is interpolated.
        Assert.Equal(2.5, Statistics.Quantile([1, 2, 3, 4], .5));
        Assert.Throws<ArgumentException>(() => Statistics.Quantile([], .5));
        Assert.Throws<ArgumentOutOfRangeException>(() => Statistics.Quantile([1], 1.5));
        // Sample takes an id, a delta, a time and a lane here. The NaN sample is left out, so the
        // count is 4.
        var samples = new[] { Sample(1, -4, 0, 0), Sample(2, 0, 1000, 0), Sample(3, 2, 31000, 1), Sample(4, 6, 32000, 1), Sample(5, double.NaN) };
        var s = Statistics.Calculate(samples);
        // The deltas −4, 0, 2 and 6 give a median of 1 and a mean of 1. Only −4 counts as early
        // (25%), while 2 and 6 count as late (50%). Zero is neither.
        Assert.Equal((4, 1.0, 1.0, 25.0, 50.0), (s.Count, s.Median!.Value, s.Mean!.Value, s.EarlyPercent!.Value, s.LatePercent!.Value));
        // The distances from the median are 5, 1, 1 and 5, and their median is 3.
        Assert.Equal(3, s.Mad);
        // Lane 0 holds −4 and 0, giving −2. Lane 1 holds 2 and 6, giving 4.
        Assert.Equal(-2, s.LaneBias[0]); Assert.Equal(4, s.LaneBias[1]);
        // The samples at 0 and 1000 ms and those at 31000 and 32000 ms fall in different sections,
        // and give the same biases as the lanes.
        Assert.Equal(-2, s.SectionBias[0]); Assert.Equal(4, s.SectionBias[1]);
        Assert.Null(Statistics.Calculate([]).Median);
        // Values past the range land in the edge bins.
        var bins = Statistics.Histogram([Sample(1, -150), Sample(2, 0), Sample(3, 4.9), Sample(4, 150), Sample(5, double.NaN)]);
        Assert.Equal(40, bins.Count);
        Assert.Equal((-100.0, 1), (bins[0].StartMs, bins[0].Count));
        // 40 bins starting at −100 ms put bin 20 at 0 ms with a 5 ms width. Both 0 and 4.9 fall in
        // it.
        Assert.Equal((0.0, 2), (bins[20].StartMs, bins[20].Count));
        Assert.Equal(1, bins[^1].Count);
        // A zero third argument throws, even for empty input.
        Assert.Throws<ArgumentOutOfRangeException>(() => Statistics.Histogram([], 100, 0));
    }

    [Fact]
    public void RobustTimingSeparatesBreakdownsFromTypicalTiming()
    {
        // 19 samples are too few for an analysis.
        Assert.StartsWith("표본 부족", RobustTiming.Analyze(Enumerable.Range(0, 19).Select(i => Sample(i, 0, i * 100))).Status);
        // 26 steady hits around +1 ms, then four late hits in a row, then a non-finite sample.
        var steady = Enumerable.Range(0, 26).Select(i => Sample(i, 1 + (i % 7) - 3, i * 100));
        var late = Enumerable.Range(26, 4).Select(i => Sample(i, 60, i * 100));
        var r = RobustTiming.Analyze([.. steady, .. late, Sample(99, double.NaN, 5000)]);
        Assert.Equal(1, r.InvalidSamples);
        Assert.Equal(20, r.FenceMs);
        Assert.Equal([26L, 27, 28, 29], r.SeparatedTrackIds);
        Assert.Equal((2600.0, 2900.0, 4, 60.0), (r.Breakdowns.Single().StartMs, r.Breakdowns.Single().EndMs, r.Breakdowns.Single().Samples, r.Breakdowns.Single().MedianMs));
        Assert.Equal(26, r.Typical!.Count);
        // Overall counts all 30 finite samples, while Typical leaves out the four separated late
        // hits.
        Assert.Equal(30, r.Overall.Count);
        // A spread this wide gives no typical timing.
        var wide = RobustTiming.Analyze(Enumerable.Range(0, 40).Select(i => Sample(i, i % 2 == 0 ? -50 + i : 50 - i, i * 100)));
        Assert.Null(wide.Typical);
        Assert.StartsWith("흔들림이 넓거나", wide.Status);
    }

    [Fact]
    public void CoachingOnTheSyntheticGameFindsStairsWithoutAWeakness()
    {
        var engine = Played;
        // The frame times let the coaching check that frames cover each detected run.
        var report = CoachingAnalysis.Analyze(engine.Crossings, engine.Samples, 4, engine.Frames.Select(f => f.TimeMs).ToArray());
        Assert.Equal((48, 48, true), (report.ObservedNotes, report.MatchedNotes, report.ContinuousEvidence));
        Assert.Equal(12, report.Occurrences.Length);
        // Twelve four-note occurrences account for all 48 notes, which is why coverage is 1.0.
        Assert.All(report.Occurrences, o => Assert.Equal(("계단", 4), (o.Kind, o.TrackIds.Length)));
        var stairs = report.Patterns.Single();
        Assert.Equal(("계단", 48, 1.0, true), (stairs.Kind, stairs.Matched, stairs.Coverage, stairs.Sufficient));
        Assert.True(stairs.CenteredP90Ms < 15);
        Assert.StartsWith("평소 평균", report.Feedback[0]);
        Assert.Contains(report.Feedback, f => f.StartsWith("충분히 관측된 패턴에서"));
        Assert.StartsWith("다음 목표", report.Feedback[^1]);
        Assert.StartsWith("직전 같은 기록 조건 대비", CoachingComparison.Describe(report, report));
        // Changing only Version makes an otherwise identical report count as a different record
        // condition.
        Assert.StartsWith("같은 기록 조건의 이전 측정이 있지만", CoachingComparison.Describe(report, report with { Version = "coach-v0" }));
    }

    [Fact]
    public void CoachingKeepsOnlyOneToOnePairsAndSameConditions()
    {
        // Each sample's input lands 3 ms after the crossing it is given.
        TimingSample S(long track, long input, int lane, double crossing) => new(track, input, lane, crossing, crossing + 3, 3, false, 0);
        // Note 5 sits in lane 9, outside the four lanes, and note 6 has a NaN time. Neither counts
        // as observed, which leaves 4.
        var notes = new[] { N(1, 0, 100), N(2, 1, 300), N(3, 2, 500), N(4, 3, 700), N(5, 9, 900), N(6, 0, double.NaN) };
        // Note 2's sample names the wrong time; notes 3 and 4 share one key-down.
        var samples = new[] { S(1, 1, 0, 100), S(2, 2, 1, 301), S(3, 3, 2, 500), S(4, 3, 3, 700) };
        var report = CoachingAnalysis.Analyze(notes, samples, 4, []);
        // Only note 1 survives. Note 2's sample gives 301 instead of 300, and notes 3 and 4 reuse
        // input 3, so both are rejected. With no frames there is no continuous evidence.
        Assert.Equal((4, 1, false), (report.ObservedNotes, report.MatchedNotes, report.ContinuousEvidence));
        Assert.Contains(report.Feedback, f => f.StartsWith("검출 노트의 입력 대응률이"));
        Assert.Contains(report.Feedback, f => f.StartsWith("평소 기준이 아직 불확실해"));
        var a = Session();
        // Only the Id differs, and it does not affect the comparison.
        Assert.True(CoachingComparison.SameConditions(a, a with { Id = "s2" }));
        // Even identical sessions are not comparable when the source is Replay, the song is blank,
        // or the capture backend is null.
        Assert.False(CoachingComparison.SameConditions(a with { Source = "Replay" }, a with { Source = "Replay" }));
        Assert.False(CoachingComparison.SameConditions(a with { Song = " " }, a with { Song = " " }));
        Assert.False(CoachingComparison.SameConditions(a, a with { NoteSpeed = 6 }));
        Assert.False(CoachingComparison.SameConditions(a, a with { Settings = a.Settings with { JudgmentY = .8 } }));
        Assert.False(CoachingComparison.SameConditions(a with { CaptureBackend = null }, a with { CaptureBackend = null }));
    }

    static NoteCrossing N(long id, int lane, double t) => new(id, lane, t, .5, 0, 5, false);
    /// <summary>
    /// An empty frame array hides nothing, so these cases depend on note timing alone.
    /// </summary>
    static PatternOccurrence[] Detect(params NoteCrossing[] notes) => PatternRecognition.Detect(notes, 4, []);

    [Fact]
    public void PatternRecognitionNamesChordsJacksTrillsAndStairs()
    {
        // Two lanes 5 ms apart form a chord with no interval. The same lane 5 ms apart forms
        // nothing.
        var chord = Detect(N(1, 0, 100), N(2, 2, 105)).Single();
        Assert.Equal(("동시치기", null, 100.0, 105.0), (chord.Kind, chord.IntervalMs, chord.StartMs, chord.EndMs));
        Assert.Empty(Detect(N(1, 0, 100), N(2, 0, 105)));
        var jack = Detect(N(1, 1, 0), N(2, 1, 100), N(3, 1, 200)).Single();
        Assert.Equal(("연타", 100.0), (jack.Kind, jack.IntervalMs));
        Assert.Equal([1, 2, 3], jack.TrackIds);
        // Three alternating notes are not enough for a trill; a fourth makes one.
        Assert.Empty(Detect(N(1, 0, 0), N(2, 1, 100), N(3, 0, 200)));
        Assert.Equal("트릴", Detect(N(1, 0, 0), N(2, 1, 100), N(3, 0, 200), N(4, 1, 300)).Single().Kind);
        Assert.Equal("계단", Detect(N(1, 0, 0), N(2, 1, 100), N(3, 2, 200), N(4, 3, 300)).Single().Kind);
        // A step drifting past 20% of the first interval, or a step under 35 ms, ends the run.
        Assert.Empty(Detect(N(1, 0, 0), N(2, 1, 100), N(3, 2, 200), N(4, 3, 330)));
        Assert.Empty(Detect(N(1, 1, 0), N(2, 1, 30), N(3, 1, 60)));
        // Frames missing for longer than the gap inside the run hide it.
        NoteCrossing[] jackNotes = [N(1, 1, 0), N(2, 1, 100), N(3, 1, 200)];
        Assert.Empty(PatternRecognition.Detect(jackNotes, 4, [0, 40, 150, 200], 50));
        // Frames every 10 ms up to 200 ms keep every gap within 50 ms, so the jack is found.
        Assert.Single(PatternRecognition.Detect(jackNotes, 4, Enumerable.Range(0, 21).Select(i => i * 10.0).ToArray(), 50));
        Assert.Throws<ArgumentOutOfRangeException>(() => PatternRecognition.Detect(jackNotes, 7, []));
        // Seven lanes and a zero gap limit are both refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => PatternRecognition.Detect(jackNotes, 4, [], 0));
    }

    [Fact]
    public void ExtendedPatternsReplaceTheBasicOnesOnTheirNotes()
    {
        var frames = Enumerable.Range(0, 51).Select(i => i * 10.0).ToArray();
        VideoNote V(long id, int lane, double t) => new(id, lane, t, 3);
        // Lane pairs {0,1} and {2,3} alternate every 100 ms. That gives four chords, which
        // together form one eight-note run.
        var chords = new[] { V(1, 0, 0), V(2, 1, 0), V(3, 2, 100), V(4, 3, 100), V(5, 0, 200), V(6, 1, 200), V(7, 2, 300), V(8, 3, 300) };
        var trill = ExtendedPatterns.Detect(chords, 4, frames).Single();
        Assert.Equal(("동시 트릴", 8, 100.0), (trill.Kind, trill.TrackIds.Length, trill.IntervalMs));
        // Without frames over the whole run only the four chords remain.
        Assert.Equal(4, ExtendedPatterns.Detect(chords, 4, frames[..21]).Count(p => p.Kind == "동시치기"));
        // Lanes 2, 3, 4, 3, 2 rise and fall back, using six lanes.
        Assert.Equal("왕복계단", ExtendedPatterns.Detect([V(1, 2, 0), V(2, 3, 100), V(3, 4, 200), V(4, 3, 300), V(5, 2, 400)], 6, frames).Single().Kind);
        var offsets = ExtendedPatterns.Detect([V(1, 0, 0), V(2, 1, 30), V(3, 0, 200), V(4, 1, 230), V(5, 0, 400), V(6, 1, 430)], 4, frames).Single();
        // The reported interval is the 30 ms offset within each pair, not the 200 ms period
        // between pairs.
        Assert.Equal(("즈레", 30.0), (offsets.Kind, offsets.IntervalMs));
        // Overlapping pairs {0,1}, {1,2}, {2,3} and {3,4} climb one lane per 100 ms over five
        // lanes.
        Assert.Equal("겹계단", ExtendedPatterns.Detect([V(1, 0, 0), V(2, 1, 0), V(3, 1, 100), V(4, 2, 100), V(5, 2, 200), V(6, 3, 200), V(7, 3, 300), V(8, 4, 300)], 5, frames).Single().Kind);
    }
}
