/*
 * Pairs note crossings seen on video frames with key inputs to produce per-note timing samples.
 * AddFrame runs the detector, passes the detections to the tracker to collect judgment-line
 * crossings, then calls Match with a watermark that trails the frame time. AddInput queues inputs
 * separately. Match moves crossings at or below the watermark into a pending set and pairs each
 * with the nearest same-lane input inside the match window unless the pairing is ambiguous, then
 * retires whatever the watermark has passed. Finish flushes with an infinite watermark and refuses
 * later frames and inputs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Soltanix.Core;

public sealed record TimingAlignmentProfile(
    string Id,
    DateTimeOffset CreatedAt,
    double JudgmentY,
    double InputBiasMs,
    NormalizedRect Gear,
    JudgmentAnchor Anchor,
    int BrightnessThreshold,
    int LaneCount,
    int[] VirtualKeys,
    int Width,
    int Height,
    int WindowLeft,
    int WindowTop,
    string GameVersion,
    string NoteSkin,
    string GearSkin,
    string VisualOffset,
    string AudioOffset)
{
    public string CaptureBackend { get; init; } = "DesktopDuplication";

    /// <summary>
    /// Apart from the setting comparisons, the profile's bias must be finite and at most 50 ms in
    /// magnitude, and its width and height must be positive.
    /// </summary>
    public bool Matches(MeasurementSettings s) => Gear == s.Gear && Anchor == s.Anchor && BrightnessThreshold == s.BrightnessThreshold && LaneCount == s.LaneCount && new ReadOnlySpan<int>(VirtualKeys).SequenceEqual(s.VirtualKeys) && Math.Abs(JudgmentY - s.JudgmentY) < .000000001 && double.IsFinite(InputBiasMs) && Math.Abs(InputBiasMs) <= 50 && Width > 0 && Height > 0;
}

/// <summary>Deterministic sample-matching engine.</summary>
public sealed class TimingEngine
{
    private MeasurementSettings _settings;
    private readonly NoteDetector detector;
    private readonly HashSet<long> matchedNotes = [];
    private readonly HashSet<long> matchedInputs = [];
    private readonly List<NoteCrossing> pendingCrossings = [];
    private readonly List<KeyStroke> pendingInputs = [];
    private int enrolledCrossings;
    /// <summary>
    /// Starting at negative infinity lets the first frame at any finite time through; LastFrameMs
    /// reports 0 until then.
    /// </summary>
    private double lastFrameMs = double.NegativeInfinity;
    private long nextInputId;
    private bool finished; private int detectedCandidates, noInputNotes, ambiguousNotes, unmatchedInputs;

    public TimingEngine(MeasurementSettings settings) { _settings = settings; detector = new NoteDetector(_settings); Tracker = new NoteTracker(_settings); LastDetections = []; }

    public NoteTracker Tracker { get; }
    public List<NoteCrossing> Crossings { get; } = [];
    public List<KeyStroke> Inputs { get; } = [];
    public List<TimingSample> Samples { get; } = [];
    public List<FrameObservation> Frames { get; } = [];
    /// <summary>
    /// Removes the profile's input bias, so with a 12 ms bias an input at 1012 ms aligns to 1000
    /// ms; without a profile there is no shift.
    /// </summary>
    double AlignedInputMs(KeyStroke input) => input.TimeMs - (_settings.TimingAlignment?.InputBiasMs ?? 0);
    public int FrameCount { get; private set; }
    public double LastFrameMs => double.IsFinite(lastFrameMs) ? lastFrameMs : 0;
    public int AccumulatedFrameCount { get; private set; }
    public List<NoteDetection> LastDetections { get; private set; }
    /// <summary>
    /// Pending crossings are those not yet enrolled plus those enrolled but not yet passed by a
    /// watermark.
    /// </summary>
    public MeasurementDiagnostics Diagnostics => new(detectedCandidates, Crossings.Count, Inputs.Count, Samples.Count, Crossings.Count - enrolledCrossings + pendingCrossings.Count, pendingInputs.Count, noInputNotes, ambiguousNotes, unmatchedInputs, Tracker.GapTracks, Tracker.ShortTracks, Tracker.UnstableTracks, Tracker.UnreachedTracks, Tracker.GapResets, AccumulatedFrameCount, Samples.Count(s => s.Extrapolated))
    { LaneInputs = Enumerable.Range(0, _settings.LaneCount).Select(l => Inputs.Count(i => i.Lane == l)).ToArray() };

    public void AddInput(int lane, int key, double timeMs, long qpcTicks = 0)
    {
        if (finished) throw new InvalidOperationException("종료된 측정에는 입력을 추가할 수 없습니다.");
        // Bad lanes and non-finite times are dropped without using an id, so ids run 1, 2, 3 over
        // accepted inputs only.
        if (lane < 0 || lane >= _settings.LaneCount || !double.IsFinite(timeMs)) return;
        var input = new KeyStroke(++nextInputId, lane, key, timeMs, qpcTicks);
        Inputs.Add(input); pendingInputs.Add(input);
    }

    public void AddFrame(VideoFrame frame)
    {
        if (finished) throw new InvalidOperationException("종료된 측정에는 프레임을 추가할 수 없습니다.");
        // Frames that are not strictly later are ignored, so the tracker and frame numbers only
        // ever see increasing times.
        if (frame.TimeMs <= lastFrameMs) return;
        lastFrameMs = frame.TimeMs;
        FrameCount++;
        // Counts only the extra frames merged into this one, so an accumulated count of 0 or 1
        // adds nothing.
        AccumulatedFrameCount += Math.Max(0, frame.AccumulatedFrames - 1);
        LastDetections = detector.Detect(frame).ToList();
        detectedCandidates += LastDetections.Count;
        Frames.Add(new(FrameCount, frame.TimeMs, frame.QpcTicks, frame.Width, frame.Height, frame.AccumulatedFrames, LastDetections.ToArray()));
        Crossings.AddRange(Tracker.Update(frame.TimeMs, LastDetections, _settings.JudgmentY * frame.Height));
        // A crossing waits until every input that could align within the window has had time to
        // arrive: a frame at 1000 with a 50 ms window, a 20 ms gap and a 10 ms bias gives a
        // watermark of 920.
        Match(frame.TimeMs - _settings.MatchWindowMs - _settings.MaxFrameGapMs - Math.Abs(_settings.TimingAlignment?.InputBiasMs ?? 0));
    }

    public void Finish()
    {
        if (finished) return;
        Match(double.PositiveInfinity); Tracker.Finish(); finished = true;
    }

    void Match(double watermark)
    {
        while (enrolledCrossings < Crossings.Count) pendingCrossings.Add(Crossings[enrolledCrossings++]);
        foreach (var crossing in pendingCrossings.Where(c => c.TimeMs <= watermark).OrderBy(c => c.TimeMs))
        {
            var candidates = pendingInputs.Where(i => i.Lane == crossing.Lane && !matchedInputs.Contains(i.Id) && Math.Abs(AlignedInputMs(i) - crossing.TimeMs) <= _settings.MatchWindowMs)
                .OrderBy(i => Math.Abs(AlignedInputMs(i) - crossing.TimeMs)).ToArray();
            // Skipped crossings are still removed below, so a note counted here is never retried.
            if (candidates.Length == 0) { noInputNotes++; continue; }
            var input = candidates[0];
            // A crossing at 1000 with inputs aligned at 998 and 1004 has distances 2 and 4, which
            // differ by less than 5, so it is marked ambiguous.
            if (candidates.Length > 1 && Math.Abs(AlignedInputMs(candidates[1]) - crossing.TimeMs) - Math.Abs(AlignedInputMs(input) - crossing.TimeMs) < 5) { ambiguousNotes++; continue; }
            // Simultaneous notes are legal. Only block an input if another unmatched note in the same lane is as close in either
            // direction, within a five millisecond margin; never use ordinal position.
            if (pendingCrossings.Any(c => c.TrackId != crossing.TrackId && !matchedNotes.Contains(c.TrackId) && c.Lane == input.Lane && Math.Abs(c.TimeMs - AlignedInputMs(input)) <= Math.Abs(crossing.TimeMs - AlignedInputMs(input)) + 5)) { ambiguousNotes++; continue; }
            matchedNotes.Add(crossing.TrackId); matchedInputs.Add(input.Id);
            // The offset is positive for late input and uses the same bias as AlignedInputMs.
            Samples.Add(new(crossing.TrackId, input.Id, crossing.Lane, crossing.TimeMs, input.TimeMs, input.TimeMs - crossing.TimeMs - (_settings.TimingAlignment?.InputBiasMs ?? 0), crossing.Extrapolated, crossing.FitResidualPx));
        }
        pendingCrossings.RemoveAll(c => c.TimeMs <= watermark);
        // An input counts as unmatched once its aligned time is a full window before the
        // watermark; an infinite watermark counts every one left.
        unmatchedInputs += pendingInputs.Count(i => !matchedInputs.Contains(i.Id) && AlignedInputMs(i) < watermark - _settings.MatchWindowMs);
        // Uses the same cutoff as the count above, so each input is counted at most once.
        pendingInputs.RemoveAll(i => matchedInputs.Contains(i.Id) || AlignedInputMs(i) < watermark - _settings.MatchWindowMs);
    }
}
