/*
 * Finds extra note patterns in video-detected notes and merges them with the generic recognizer's
 * results. Notes are sorted into near-simultaneous clusters, and runs of four to six consecutive
 * clusters are tested against timing and lane rules. A match claims its note ids and replaces base
 * patterns that start on those notes. The merged list is returned sorted by start time.
 */
namespace Soltanix.Core;

public static class ExtendedPatterns
{
    public static PatternOccurrence[] Detect(VideoNote[] notes, int lanes, double[] frames)
    {
        var crossings = notes.Select(n => new NoteCrossing(n.Id, n.Lane, n.TimeMs, 1.0, 0.0, 4, false)).ToArray();
        var result = PatternRecognition.Detect(crossings, lanes, frames, 120).ToList();
        var clusters = new List<VideoNote[]>(); var ordered = notes.OrderBy(n => n.TimeMs).ToArray();
        // A cluster grows while notes stay within 12 ms of the cluster's first note, not of the
        // previous note: times 0, 5, 12, 13 give clusters [0, 5, 12] and [13].
        for (int i = 0; i < ordered.Length; ) { int j = i++; while (i < ordered.Length && ordered[i].TimeMs - ordered[j].TimeMs <= 12) i++; clusters.Add(ordered[j..i]); }
        // A match counts only if the frames span it and no frame gap over 120 ms overlaps it.
        bool FramesCover(double start, double end) => frames.Length > 1 && frames[0] <= start && frames[^1] >= end && !frames.Zip(frames.Skip(1)).Any(p => p.First < end && p.Second > start && p.Second - p.First > 120);
        int[] KeySet(VideoNote[] g) => g.Select(n => n.Lane).Order().ToArray();
        var occupied = new HashSet<long>();
        void Add(string kind, VideoNote[][] selected, double interval)
        {
            var members = selected.SelectMany(g => g).ToArray(); var ids = members.Select(n => n.Id).ToArray();
            // One already claimed note rejects the whole match, so windows at earlier clusters
            // win, and at the same cluster the six-cluster test wins over the four- and
            // five-cluster tests.
            if (ids.Any(occupied.Contains) || !FramesCover(members[0].TimeMs, members[^1].TimeMs)) return;
            foreach (var id in ids) occupied.Add(id); result.RemoveAll(p => ids.Contains(p.TrackIds[0]));
            result.Add(new PatternOccurrence(kind, members[0].TimeMs, members[^1].TimeMs, ids, interval));
        }
        for (int c = 0; c < clusters.Count; c++)
        {
            if (c + 5 < clusters.Count)
            {
                var six = clusters.Skip(c).Take(6).ToArray(); double firstGap = six[1][0].TimeMs - six[0][0].TimeMs, period = six[2][0].TimeMs - six[0][0].TimeMs;
                // This needs three pairs of single notes on different lanes, with every pair gap
                // within 20% of the first gap and each pair starting one period after the last:
                // gap 40 and period 200 give notes at 0/40, 200/240 and 400/440.
                if (six.All(g => g.Length == 1) && firstGap is > 12 and <= 65 && period >= firstGap * 3 && period <= 700 && Enumerable.Range(0, 3).All(k => six[k * 2][0].Lane != six[k * 2 + 1][0].Lane && Math.Abs(six[k * 2 + 1][0].TimeMs - six[k * 2][0].TimeMs - firstGap) <= firstGap * 0.20 && firstGap > six[k * 2][0].UncertaintyMs + six[k * 2 + 1][0].UncertaintyMs + 12) && Math.Abs(six[4][0].TimeMs - six[2][0].TimeMs - period) <= period * 0.20) Add("즈레", six, firstGap);
            }
            if (c + 3 < clusters.Count)
            {
                var four = clusters.Skip(c).Take(4).ToArray(); double gap = four[1][0].TimeMs - four[0][0].TimeMs;
                if (gap is >= 35 and <= 600 && !Enumerable.Range(1, 3).Any(k => Math.Abs(four[k][0].TimeMs - four[k - 1][0].TimeMs - gap) > gap * 0.20))
                {
                    var keys = four.Select(KeySet).ToArray();
                    if (keys.All(k => k.Length >= 2 && k.Distinct().Count() == k.Length))
                    {
                        // Key sets are each cluster's sorted lanes. A, B, A, B is tested first,
                        // then an equal-size set shifting by ±1 each step, like
                        // {1,2},{2,3},{3,4},{4,5}, then exactly one lane shared by all four sets.
                        if (keys[0].SequenceEqual(keys[2]) && keys[1].SequenceEqual(keys[3]) && !keys[0].SequenceEqual(keys[1])) Add("동시 트릴", four, gap);
                        else if (keys.All(k => k.Length == keys[0].Length) && Math.Abs(keys[1][0] - keys[0][0]) == 1 && Enumerable.Range(1, 3).All(k => keys[k].Zip(keys[k - 1]).All(p => p.First - p.Second == keys[1][0] - keys[0][0]))) Add("겹계단", four, gap);
                        else if (keys.Aggregate((a, b) => a.Intersect(b).ToArray()).Length == 1 && keys.Select(k => string.Join(",", k)).Distinct().Count() >= 3) Add("축연타", four, gap);
                    }
                    if (c + 4 < clusters.Count)
                    {
                        var five = clusters.Skip(c).Take(5).ToArray(); int[] steps = five.Zip(five.Skip(1)).Select(p => p.Second[0].Lane - p.First[0].Lane).ToArray();
                        // This needs five single notes stepping one lane out and back, like lanes
                        // 1, 2, 3, 2, 1, with the fifth gap also within 20% of the first.
                        if (five.All(g => g.Length == 1) && Math.Abs(five[4][0].TimeMs - five[3][0].TimeMs - gap) <= gap * 0.20 && steps.All(s => Math.Abs(s) == 1) && steps[0] == steps[1] && steps[2] == steps[3] && steps[1] == -steps[2]) Add("왕복계단", five, gap);
                    }
                }
            }
        }
        return result.OrderBy(p => p.StartMs).ToArray();
    }
}
