/*
 * Clusters deduplicated, time-sorted notes into groups, then scans the groups left to right.
 * Multi-note groups with distinct lanes become simultaneous occurrences. Runs of single-note
 * groups are classified from their first three lanes and extended while lane and spacing stay
 * regular. A frame-time gap larger than the limit stops any occurrence that spans it.
 */
namespace Soltanix.Core;

public static class PatternRecognition
{
    /// <summary>
    /// Detects physical note rhythms. A jack queried at 16.7 ms can be a frame
    /// artifact, so missing frames inside an interval are never invented as notes.
    /// </summary>
    public static PatternOccurrence[] Detect(
        IEnumerable<NoteCrossing> source,
        int lanes,
        IReadOnlyList<double> frameTimes,
        double maxFrameGapMs = 50.0)
    {
        if (lanes is not (4 or 5 or 6 or 8)) throw new ArgumentOutOfRangeException(nameof(lanes));
        if (!double.IsFinite(maxFrameGapMs) || maxFrameGapMs <= 0) throw new ArgumentOutOfRangeException(nameof(maxFrameGapMs));
        // Out-of-range lanes and non-finite times are dropped, and only the first crossing seen
        // per TrackId survives, before sorting by time and then lane.
        var notes = source.Where(n => n.Lane >= 0 && n.Lane < lanes && double.IsFinite(n.TimeMs))
            .GroupBy(n => n.TrackId).Select(g => g.First()).OrderBy(n => n.TimeMs).ThenBy(n => n.Lane).ToArray();
        var groups = new List<Group>();
        for (var start = 0; start < notes.Length;) {
            var first = start++;
            while (start < notes.Length && notes[start].TimeMs - notes[first].TimeMs <= 12) start++;
            groups.Add(new Group(notes[first].TimeMs, notes[first..start]));
        }
        var times = frameTimes.Where(double.IsFinite).Distinct().Order().ToArray();
        var gaps = times.Zip(times.Skip(1)).Where(p => p.Second - p.First > maxFrameGapMs).ToArray();
        // A gap blocks any span overlapping it: gap (100, 200) blocks 150–250 but not 200–260.
        bool CrossesFrameGap(double from, double to) => gaps.Any(p => p.First < to && p.Second > from);
        var result = new List<PatternOccurrence>();
        for (var index = 0; index < groups.Count;) {
            var group = groups[index];
            if (group.Notes.Length > 1) {
                // Simultaneous groups need distinct lanes; a group with a repeated lane is
                // skipped.
                if (group.Notes.Select(n => n.Lane).Distinct().Count() == group.Notes.Length &&
                    !CrossesFrameGap(group.Time, group.Notes[^1].TimeMs))
                    result.Add(new PatternOccurrence("동시치기", group.Time, group.Notes[^1].TimeMs,
                        group.Notes.Select(n => n.TrackId).ToArray()));
                index++;
                continue;
            }
            if (index + 2 >= groups.Count || groups[index + 1].Notes.Length != 1 || groups[index + 2].Notes.Length != 1) {
                index++;
                continue;
            }
            var a = group.Notes[0].Lane;
            var b = groups[index + 1].Notes[0].Lane;
            var c = groups[index + 2].Notes[0].Lane;
            var kind = a == b && b == c ? "연타" :
                a != b && a == c ? "트릴" :
                Math.Abs(b - a) == 1 && c - b == b - a ? "계단" : null;
            // The first spacing must lie within 35–600 ms, and it also becomes the reference
            // interval.
            if (kind is null || groups[index + 1].Time - group.Time is < 35 or > 600) {
                index++;
                continue;
            }
            var interval = groups[index + 1].Time - group.Time;
            var end = index + 1;
            for (; end < groups.Count; end++) {
                var current = groups[end];
                var i = end - index;
                var expected = kind == "연타" ? a :
                    kind == "트릴" ? (i % 2 == 0 ? a : b) : a + i * (b - a);
                var step = current.Time - groups[end - 1].Time;
                // Each step may differ from the reference by 20%, so a 100 ms reference allows
                // 80–120 ms.
                if (current.Notes.Length != 1 || current.Notes[0].Lane != expected ||
                    step is < 35 or > 600 || Math.Abs(step - interval) > interval * .2 ||
                    CrossesFrameGap(groups[end - 1].Time, current.Time)) break;
            }
            // Same-lane runs need three groups, and the other kinds need four.
            if (end - index < (kind == "연타" ? 3 : 4)) { index++; continue; }
            var run = groups.Skip(index).Take(end - index).ToArray();
            result.Add(new PatternOccurrence(kind, group.Time, run[^1].Time,
                run.SelectMany(g => g.Notes.Select(n => n.TrackId)).ToArray(), interval));
            // Scanning resumes after the run, so no group joins two occurrences.
            index = end;
        }
        return result.ToArray();
    }

    private sealed record Group(double Time, NoteCrossing[] Notes);
}
