/*
 * Finds, on an OCR-read result screen, the normalized regions holding the judgement counts, total
 * notes, max combo, accuracy, score and title, and picks a difficulty badge by checking pixel
 * colour under its text. Find rejects best-result and course screens. It then requires exactly one
 * column of the five judgement labels. The column's left edge filters the other labels, and the
 * numbers beside the judgement labels give a shared right edge, vertical offset and height for
 * every value region. Score and title regions are instead unions of whole OCR words. Any ambiguous
 * step yields null.
 */
namespace Soltanix.Core;

public static class ResultScreenLayout
{
    static double Right(NormalizedRect r) => r.X + r.Width;
    static double Center(NormalizedRect r) => r.Y + r.Height / 2;
    /// <summary>
    /// Returns the bounding box of all rectangles. An empty sequence makes Min throw, so every
    /// caller must pass at least one rectangle.
    /// </summary>
    public static NormalizedRect Union(IEnumerable<NormalizedRect> rectangles)
    {
        // Materialised once, so the four Min/Max passes do not enumerate the source four times.
        var a = rectangles.ToArray();
        var x = a.Min(b => b.X);
        var y = a.Min(b => b.Y);
        return new(x, y, a.Max(Right) - x, a.Max(b => b.Y + b.Height) - y);
    }
    /// <summary>
    /// Replaces digit zeros after Identity so that text compares equal to label names spelled with
    /// the letter O, such as KOOL.
    /// </summary>
    internal static string Label(string word) => ResultValueParser.Identity(word).Replace('0', 'O');
    /// <summary>
    /// Grows each side by x and y, then clamps the edges to 0..1, with width and height taken from
    /// the clamped edges. For example, X .001 and Width .1 give left 0, right .104 and width .104.
    /// </summary>
    static NormalizedRect Pad(NormalizedRect r, double x = .003, double y = .003)
        => new(Math.Max(0, r.X - x), Math.Max(0, r.Y - y), Math.Min(1, r.X + r.Width + x) - Math.Max(0, r.X - x),
            Math.Min(1, r.Y + r.Height + y) - Math.Max(0, r.Y - y));
    public static Dictionary<string, NormalizedRect>? Find(ScreenText screen)
    {
        // Takes the upper middle for even counts, so [1,2,3,4] gives 3. It throws on empty input,
        // which is why fewer than two value samples returns null before any call.
        double Median(IEnumerable<double> values)
        {
            var xs = values.Order().ToArray();
            return xs[xs.Length / 2];
        }
        var words = screen.Words;
        // Captured by Single and left at 0 until the judgement column is found, so Single is only
        // meaningful after valueLeft is set from the KOOL label.
        double valueLeft = 0;
        // A label is either read as one word or as consecutive words on one line.
        List<NormalizedRect> Labels(params string[] names)
        {
            var found = new List<NormalizedRect>();
            foreach (var name in names)
            {
                var parts = name.Split(' ');
                var joined = string.Concat(parts);
                // A seed word matches either the first part or the whole name without spaces, so
                // MAX COMBO is also found as a single MAXCOMBO word.
                foreach (var first in words.Where(w => Label(w.Text) == parts[0] || Label(w.Text) == joined))
                {
                    if (Label(first.Text) == joined) { found.Add(first.Bounds); continue; }
                    var chain = new List<NormalizedRect> { first.Bounds };
                    foreach (var part in parts.Skip(1))
                    {
                        var previous = chain[^1];
                        // Each following part must start no more than .003 left of the previous
                        // word's right edge, with a gap under .035 and centres within .014. The
                        // nearest such word to the right wins.
                        var next = words
                            .Where(w => Label(w.Text) == part
                                && w.Bounds.X >= Right(previous) - .003
                                && w.Bounds.X - Right(previous) < .035
                                && Math.Abs(Center(w.Bounds) - Center(previous)) < .014)
                            .OrderBy(w => w.Bounds.X)
                            .FirstOrDefault();
                        if (next == null) break;
                        chain.Add(next.Bounds);
                    }
                    // Chains that broke off before every part was matched are dropped.
                    if (chain.Count == parts.Length) found.Add(Union(chain));
                }
            }
            return found.Distinct().ToList();
        }
        NormalizedRect? Single(params string[] names)
        {
            // Keeps labels no more than .12 left of the judgement column, left of .95 and between
            // .20 and .92 vertically. Two or more survivors count as ambiguous and give null.
            var matches = Labels(names)
                .Where(b => b.X >= valueLeft - .12 && b.X < .95 && b.Y is > .20 and < .92)
                .ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }
        if (Labels("MY BEST RESULT").Count > 0 || Labels("COURSE RESULT").Count > 0)
            return null; // best-result and course screens are deliberately unsupported
        // Exactly one row is an accepted judgement geometry; zero or multiple rows are ambiguous.
        var rowCandidates = new List<Dictionary<string, NormalizedRect>>();
        // Each KOOL seed right of .35 and between .20 and .70 vertically starts a candidate
        // column.
        foreach (var kool in Labels("KOOL").Where(b => b.X > .35 && b.Y is > .20 and < .70))
        {
            var row = new Dictionary<string, NormalizedRect> { ["Kool"] = kool };
            var last = kool;
            foreach (var name in (string[])["Cool", "Good", "Miss", "Fail"])
            {
                // The next label must lie within .035 horizontally of KOOL, with its centre .012
                // to .085 below the previous label's centre. The highest match is taken, and a
                // miss ends the column short of five entries.
                var expected = Labels(name.ToUpperInvariant())
                    .Where(b => Math.Abs(b.X - kool.X) < .035
                               && Center(b) > Center(last) + .012
                               && Center(b) < Center(last) + .085)
                    .OrderBy(b => b.Y)
                    .FirstOrDefault();
                if (expected == null) break;
                row[name] = expected; last = expected;
            }
            if (row.Count == 5) rowCandidates.Add(row);
        }
        if (rowCandidates.Count != 1) return null;
        var labelBounds = rowCandidates[0];
        valueLeft = labelBounds["Kool"].X;
        var total = Single("TOTAL NOTES");
        var combo = Single("MAX COMBO");
        var score = Single("SCORE");
        var accuracy = Single("JUDGE RATE", "JUD RATE", "ACCURACY");
        // The score label is required but kept out of labelBounds, because it only anchors the
        // word search for the Score region.
        if (total == null || combo == null || accuracy == null || score == null) return null;
        labelBounds["TotalNotes"] = total;
        labelBounds["MaxCombo"] = combo;
        labelBounds["Accuracy"] = accuracy;
        var valueSamples = new List<(NormalizedRect Value, NormalizedRect Label)>();
        foreach (var label in labelBounds.Where(k => k.Key is "Kool" or "Cool" or "Good" or "Miss" or "Fail")
                     .Select(k => k.Value))
        {
            // A value must be numeric-like and start .004 to .22 right of its label. It must also
            // be at least 80% of the label's height, with centres within the larger of .012 and
            // 70% of its height.
            var value = words
                .Where(w => IsStatisticValue(w.Text)
                    && w.Bounds.X > Right(label) + .004
                    && w.Bounds.X < Right(label) + .22
                    && w.Bounds.Height >= label.Height * .8
                    && Math.Abs(Center(w.Bounds) - Center(label))
                        < Math.Max(.012, w.Bounds.Height * .7))
                .OrderBy(w => w.Bounds.X).FirstOrDefault();
            if (value != null) valueSamples.Add((value.Bounds, label));
        }
        if (valueSamples.Count < 2) return null;
        var valueRight = Median(valueSamples.Select(s => Right(s.Value)));
        var verticalOffset = Median(valueSamples.Select(s => Center(s.Value) - Center(s.Label)));
        // Median height .02 gives .03, while .015 gives .0225, which is raised to the .026 floor.
        var height = Math.Max(.026, Median(valueSamples.Select(s => s.Value.Height)) * 1.5);
        var regions = new Dictionary<string, NormalizedRect>();
        foreach (var (name, label) in labelBounds)
        {
            // Caps each region at about .095 wide. With a label right edge of .60 and valueRight
            // .75, left is .655 and width .0965. Labels reaching past valueRight get no region.
            var left = Math.Max(Right(label) + .012, valueRight - .095);
            if (left < valueRight)
                regions[name] = new(left, Math.Max(0, Center(label) + verticalOffset - height / 2),
                    valueRight + .0015 - left, height);
        }
        // Score is a purely numeric row; start with its largest word and
        // reconstruct from whole OCR words rather than cropping words apart.
        var largeScore = words.Where(w => IsStatisticValue(w.Text)
                && w.Bounds.X >= score.X - .03 && w.Bounds.X < .95
                && w.Bounds.Y >= score.Y - .015 && w.Bounds.Y <= score.Y + .15)
            .OrderByDescending(w => w.Bounds.Height).FirstOrDefault(); // the largest numeric word below the label
        // Without a numeric word under the score label, the result has no Score entry.
        if (largeScore != null)
        {
            // Collects words on the same line as the tallest one: centres within 45% of its height
            // and at least 80% of that height.
            var scoreWords = words.Where(w => IsStatisticValue(w.Text)
                && Math.Abs(Center(w.Bounds) - Center(largeScore.Bounds))
                    < largeScore.Bounds.Height * .45
                && w.Bounds.Height >= largeScore.Bounds.Height * .8
                && w.Bounds.X >= score.X - .03 && w.Bounds.X < .95);
            regions["Score"] = Pad(Union(scoreWords.Select(w => w.Bounds)));
        }
        // Title candidates contain a letter, are taller than .012 and sit between .43 and .78
        // across and .085 and .23 down.
        var topText = words.Where(w => w.Bounds.X > .43 && Right(w.Bounds) < .78
            && w.Bounds.Y is > .085 and < .23 && w.Text.Any(char.IsLetter)
            && w.Bounds.Height > .012).ToArray();
        var largest = topText.MaxBy(w => w.Bounds.Height);
        if (largest != null)
        {
            var titleWords = topText.Where(w =>
                Math.Abs(Center(w.Bounds) - Center(largest.Bounds)) < .012
                && w.Bounds.Height >= largest.Bounds.Height * .6);
            regions["Title"] = Pad(Union(titleWords.Select(r => r.Bounds)), .003);
        }
        return regions;
    }
    /// <summary>
    /// Checks each EZ, NM, HD or SHD word near the top right for a coloured badge strip .024 tall
    /// and about .042 wide just below it. A badge is returned only when exactly one word qualifies.
    /// </summary>
    public static (string Difficulty, NormalizedRect Bounds)? Difficulty(VideoFrame frame, ScreenText screen)
    {
        var badges = new List<(string, NormalizedRect)>();
        foreach (var word in screen.Words.Where(w => ((string[])["EZ", "NM", "HD", "SHD"]).Contains(Label(w.Text))
                && w.Bounds.X > .72 && w.Bounds.Y is > .10 and < .25))
        {
            var label = word.Bounds;
            var centre = label.X + label.Width / 2;
            var widestColoredRow = 0;
            for (var y = (int)((label.Y + label.Height) * frame.Height);
                 y < Math.Min(frame.Height, (int)((label.Y + label.Height + .024) * frame.Height)); ++y)
            {
                var colored = 0;
                for (var x = Math.Max(0, (int)((centre - .021) * frame.Width));
                     x < Math.Min(frame.Width, (int)((centre + .021) * frame.Width)); ++x)
                {
                    // Assumes four bytes per pixel in rows exactly Width pixels long.
                    var i = (y * frame.Width + x) * 4;
                    var high = Math.Max(frame.Bgra[i], Math.Max(frame.Bgra[i + 1], frame.Bgra[i + 2]));
                    var low = Math.Min(frame.Bgra[i], Math.Min(frame.Bgra[i + 1], frame.Bgra[i + 2]));
                    // A pixel counts when its brightest channel is at least 170 and exceeds the
                    // dimmest by 90 or more. For example, (200,100,90) counts, while (200,200,190)
                    // does not.
                    if (high >= 170 && high - low >= 90) colored++;
                }
                widestColoredRow = Math.Max(widestColoredRow, colored);
            }
            // On a 1920-pixel frame, a row needs 29 or more coloured pixels. The returned box is
            // .046 by .045, centred on the word and starting .047 above its top.
            if (widestColoredRow > frame.Width * .015) badges.Add((Label(word.Text),
                new NormalizedRect(centre - .023, Math.Max(0, label.Y - .047), .046, .045)));
        }
        return badges.Count == 1 ? badges[0] : null;
    }
    /// <summary>
    /// Accepts non-empty tokens made of digits, commas and the characters O, o, I, l and |.
    /// </summary>
    internal static bool IsStatisticValue(string token)
        => token.Length > 0 && token.All(c => char.IsAsciiDigit(c) || "OoIl|,".Contains(c));
}
