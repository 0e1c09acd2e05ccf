using System.Text.RegularExpressions;

namespace Soltanix.Core;

/// <summary>The pure half of the screen readers: OCR words and region texts in, observations out.</summary>
public static class ScreenReading
{
    static double Right(NormalizedRect r) => r.X + r.Width;
    static double Cx(NormalizedRect r) => r.X + r.Width / 2;
    static double Cy(NormalizedRect r) => r.Y + r.Height / 2;
    static bool Inside(NormalizedRect word, NormalizedRect r) => Cx(word) >= r.X && Cx(word) <= Right(r) && Cy(word) >= r.Y && Cy(word) <= r.Y + r.Height;
    static string Squeeze(string text) => Regex.Replace(text, @"\s+", "");

    /// <summary>Words whose centre lies in the region, left to right (the regions read here hold one line).</summary>
    public static string TextIn(ScreenText screen, NormalizedRect region) =>
        string.Join(" ", screen.Words.Where(w => Inside(w.Bounds, region)).OrderBy(w => w.Bounds.X).Select(w => w.Text));

    /// <summary>
    /// LIVE CTRL's number boxes: the mean is the tallest run of one to three words on a line that
    /// GameTimingParser.Offset reads ("+15ms", "LATE 15 ms"), the count the input count nearest to it.
    /// </summary>
    public static TimingDisplayRegions? FindTimingRegions(ScreenText screen, int width, int height)
    {
        var words = screen.Words;
        NormalizedRect? Run(ScreenWord first)
        {
            var run = new List<ScreenWord> { first };
            while (GameTimingParser.Offset(string.Concat(run.Select(w => w.Text))) is null)
            {
                var last = run[^1].Bounds;
                var next = words.Where(w => w.Bounds.X >= Right(last) - .002 && w.Bounds.X - Right(last) < .02 && Math.Abs(Cy(w.Bounds) - Cy(last)) < last.Height / 2).MinBy(w => w.Bounds.X);
                if (next is null || run.Count == 3) return null;
                run.Add(next);
            }
            return ResultScreenLayout.Union(run.Select(w => w.Bounds));
        }
        var mean = words.Select(Run).OfType<NormalizedRect>().MaxBy(r => r.Height);
        if (mean is null) return null;
        // Distance in pixels, so a wide frame does not favour vertical neighbours.
        var count = words.Where(w => GameTimingParser.Count(w.Text) is not null && !Inside(w.Bounds, mean))
            .MinBy(w => Math.Pow((Cx(w.Bounds) - Cx(mean)) * width, 2) + Math.Pow((Cy(w.Bounds) - Cy(mean)) * height, 2));
        if (count is null) return null;
        // Half a box of room each side keeps longer values ("-12.5ms", "1000") inside; when the
        // padded boxes collide, the tight ones are used.
        static NormalizedRect Pad(NormalizedRect r)
        {
            double x = Math.Max(0, r.X - r.Width / 2), y = Math.Max(0, r.Y - r.Height / 4);
            return new(x, y, Math.Min(1, Right(r) + r.Width / 2) - x, Math.Min(1, r.Y + r.Height * 1.25) - y);
        }
        foreach (var regions in new[] { new TimingDisplayRegions(Pad(mean), Pad(count.Bounds), width, height), new TimingDisplayRegions(mean, count.Bounds, width, height) })
        {
            try { regions.Validate(); return regions; }
            catch (ArgumentException) { }
        }
        return null;
    }

    /// <summary>The mean in a box's words: the longest run of them that parses, so a label read with it does not spoil it.</summary>
    public static double? MeanIn(IReadOnlyList<string> words) =>
        Enumerable.Range(0, words.Count).SelectMany(i => Enumerable.Range(1, words.Count - i).Reverse().Select(n => string.Concat(words.Skip(i).Take(n))))
            .Select(GameTimingParser.Offset).FirstOrDefault(v => v is not null);

    public static int? CountIn(IReadOnlyList<string> words) =>
        GameTimingParser.Count(string.Concat(words)) ?? words.Select(GameTimingParser.Count).FirstOrDefault(c => c is not null);

    /// <summary>
    /// Pairs a key-down with the note it hit: the lane's track that began before the key and was
    /// last seen at most maxGapMs before it (a hit note vanishes at the line), the nearest end
    /// winning. Position and velocity are fractions of the frame height, as the solver reads them;
    /// without a track both stay null, which the block check rejects.
    /// </summary>
    public static CalibrationKeystroke Keystroke(long id, int lane, double timeMs, IEnumerable<NoteMotion> motions, int frameHeight, double maxGapMs)
    {
        var motion = motions.Where(m => m.Lane == lane && m.FirstMs <= timeMs && m.LastMs >= timeMs - maxGapMs).MinBy(m => Math.Abs(m.LastMs - timeMs));
        return new(id, lane, timeMs, motion?.PositionAt(timeMs) / frameHeight, motion?.VelocityPxPerMs / frameHeight, motion?.ResidualPx ?? 0);
    }

    /// <summary>
    /// A replay table from its layout and the text read in each region. The notes box wins over
    /// the footer's number; the title and level the layout already read win over their boxes.
    /// </summary>
    public static ReplayJudgmentObservation ReplayObservation(ReplayTableLayout layout, Func<NormalizedRect, string> read, string source)
    {
        var raw = new Dictionary<string, string>();
        var regions = new Dictionary<string, NormalizedRect>();
        string Read(string name, NormalizedRect? r) { if (r is null) return ""; regions[name] = r; return raw[name] = name == "Title" ? read(r).Trim() : Squeeze(read(r)); }
        // Cell texts go into the bins' Raw, not RawFields.
        var cells = (layout.Cumulative ?? []).Select(c => Squeeze(read(c))).ToArray();
        var notes = ResultValueParser.Integer(Read("Notes", layout.NotesRegion)) ?? layout.Notes;
        int? lnKool = ResultValueParser.Integer(Read("LnKool", layout.LnKool)), lnGood = ResultValueParser.Integer(Read("LnGood", layout.LnGood));
        var song = string.IsNullOrWhiteSpace(layout.TitleText) ? Read("Title", layout.Title) : layout.TitleText;
        var level = layout.Level ?? ResultValueParser.Integer(Read("Level", layout.LevelRegion), 30);
        return new(ReplayJudgmentObservation.FromCumulative(cells.Select(t => ResultValueParser.Integer(t)).ToArray(), cells),
            notes, lnKool, lnGood, layout.Threshold, layout.Within, layout.Percent, song is "" ? null : song,
            layout.Difficulty, level, layout.Keys, DateTimeOffset.UtcNow, source, raw, regions);
    }

    /// <summary>
    /// A result screen from ResultScreenLayout's regions, the badge found by its Difficulty (whose
    /// box holds the level) and the text read in each region. Numbers keep their raw text without
    /// spaces; the title keeps its spaces.
    /// </summary>
    public static ResultObservation ResultObservation(Dictionary<string, NormalizedRect> regions, (string Difficulty, NormalizedRect Bounds)? badge, Func<NormalizedRect, string> read, string source)
    {
        var all = new Dictionary<string, NormalizedRect>(regions);
        if (badge is { } b) all["Level"] = b.Bounds;
        var raw = all.ToDictionary(r => r.Key, r => r.Key == "Title" ? read(r.Value).Trim() : Squeeze(read(r.Value)));
        int? level = raw.TryGetValue("Level", out var l) ? ResultValueParser.Integer(Regex.Replace(l, @"^(?:LEVEL|LV)\.?", "", RegexOptions.IgnoreCase), 30) : null;
        return new(ResultValueParser.Parse(raw), raw.GetValueOrDefault("Title") is { Length: > 0 } title ? title : null,
            badge?.Difficulty, level, DateTimeOffset.UtcNow, source, raw, all);
    }
}
