/*
 * Finds a replay result table in OCR words whose boxes use normalized screen coordinates, and
 * decides when a recognized result may be saved. Find collects labels for thresholds 1 to 40 ms,
 * fits a straight row model to each of two columns and builds 40 count cells. It then reads the
 * footer, key mode, difficulty, level and title near the cells, and returns null if any geometry
 * check fails. ReplayRunReport holds run counters. ResultRecognitionGate needs play activity
 * first, then the same result fingerprint on consecutive reads, before it builds a
 * SavedGameResult.
 */
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Globalization;

namespace Soltanix.Core;

public static class ReplayTableLocator
{
    private static double Center(NormalizedRect r) => r.Y + r.Height / 2d;
    private static double Right(NormalizedRect r) => r.X + r.Width;
    private static double Median(IEnumerable<double> values)
    {
        return Statistics.Quantile(values.Order().ToArray(), 0.5);
    }
    private static int? Ms(string token)
    {
        // Takes one or two digits followed by "ms" or "rns", ignoring case, so "12ms" and "12RNS"
        // both give the digits "12", which then go to ResultValueParser.Integer with a limit of
        // 40.
        var m = Regex.Match(token, @"^([0-9]{1,2})(?:ms|rns)$", RegexOptions.IgnoreCase);
        return m.Success ? ResultValueParser.Integer(m.Groups[1].Value, 40) : null;
    }
    public static ReplayTableLayout? Find(ScreenText screen)
    {
        var words = screen.Words;
        // When "12" and "ms" are read as separate words, each lone "ms" is joined to the rightmost
        // number ending at most 0.01 to its left whose center is within 0.007 vertically. The
        // result is a synthetic "12ms" word whose box covers both.
        var mergedMsWords = words.Where(w => w.Text.Equals("ms", StringComparison.OrdinalIgnoreCase)).Select(w =>
        {
            var number = words.Where(n => ResultValueParser.Integer(n.Text, 40) is not null && Right(n.Bounds) <= w.Bounds.X && w.Bounds.X - Right(n.Bounds) < 0.01 && Math.Abs(Center(n.Bounds) - Center(w.Bounds)) < 0.007).OrderByDescending(n => n.Bounds.X).FirstOrDefault();
            if (number is null) return null;
            var top = Math.Min(number.Bounds.Y, w.Bounds.Y);
            return new ScreenWord(number.Text + "ms", new NormalizedRect(number.Bounds.X, top, Right(w.Bounds) - number.Bounds.X, Math.Max(number.Bounds.Y + number.Bounds.Height, w.Bounds.Y + w.Bounds.Height) - top));
        }).OfType<ScreenWord>();
        // Keeps threshold labels 1 to 40 that lie right of x 0.6 with a top between 0.05 and 0.55.
        var tokens = words.Concat(mergedMsWords).Select(w => (Word: w, Index: Ms(w.Text))).Where(p => p.Index is >=1 and <=40 && p.Word.Bounds.X > .6 && p.Word.Bounds.Y is > .05 and < .55).ToArray();
        // Slots 0 to 19 hold thresholds 1 to 20 (left column); slots 20 to 39 hold 21 to 40.
        var cells = new NormalizedRect[40];
        var rights = new List<double>();
        var bottoms = new List<double>();
        var origins = new List<double>();

        for (var column = 0; column < 2; column++)
        {
            var columnLabels = tokens.Where(p => (p.Index <= 20) == (column == 0)).ToArray();
            // A column needs at least eight labels, and one repeated threshold rejects the whole
            // layout.
            if (columnLabels.Length < 8 || columnLabels.Select(p => p.Index).Distinct().Count() != columnLabels.Length) return null;
            var x = Median(columnLabels.Select(p => p.Word.Bounds.X)); origins.Add(x);
            if (columnLabels.Any(p => Math.Abs(p.Word.Bounds.X - x) > .012)) return null;
            // Least-squares fit of label center Y against the row offset (index minus 1 within the
            // column). With labels 1 and 3 centered at 0.10 and 0.14, the offsets 0 and 2 give
            // step 0.04/2 = 0.02 and origin 0.10.
            double meanIndex = columnLabels.Average(p => p.Index!.Value - column * 20 - 1), meanY = columnLabels.Average(p => Center(p.Word.Bounds));
            double denom = columnLabels.Sum(p => Math.Pow(p.Index!.Value - column * 20 - 1 - meanIndex, 2)), numerator = columnLabels.Sum(p => (p.Index!.Value - column * 20 - 1 - meanIndex) * (Center(p.Word.Bounds) - meanY));
            if (denom <= 0) return null;
            double step = numerator / denom, origin = meanY - step * meanIndex;
            // The row pitch must fall between 0.012 and 0.026, and every label must sit within
            // 0.0035 of its fitted row.
            if (step is < .012 or > .026 || columnLabels.Any(p => Math.Abs(Center(p.Word.Bounds) - (origin + (p.Index!.Value - column * 20 - 1) * step)) > .0035)) return null;
            // Count numbers sit 0.105 to 0.150 right of the label column and between half a row
            // above row 0 and half a row below row 19. Boxes 0.005 tall or less are dropped.
            var countWords = words.Where(w => ResultValueParser.Integer(w.Text, 1_000_000) is not null && w.Bounds.X > x + .105 && w.Bounds.X < x + .150 && Center(w.Bounds) > origin - step/2 && Center(w.Bounds) < origin + step * 19.5 && w.Bounds.Height > .005).ToArray();
            if (countWords.Length < 6) return null;
            // The median right edge of the counts anchors the cells, and the bottom is the fitted
            // center of row 19.
            var right = Median(countWords.Select(w => Right(w.Bounds))); rights.Add(right); bottoms.Add(origin + step * 19);
            // The widest count plus 0.007, clamped: a 0.030 count gives 0.037, and a 0.040 count
            // gives 0.047, which is clamped to 0.040.
            double cellWidth = Math.Clamp(countWords.Max(w => w.Bounds.Width) + .007, .018, .040);
            // Each cell is right-aligned to the count edge and centered on its row, spanning 0.68
            // of the row pitch.
            for (var i = 0; i < 20; i++) cells[column * 20 + i] = new NormalizedRect(right-cellWidth, origin + i * step - step*.34, cellWidth + .002, step*.68);
        }
        // The two columns must be 0.100 to 0.200 apart, and their bottom rows must agree within
        // 0.003.
        var sep = rights[1] - rights[0]; if (sep is < .100 or > .200 || Math.Abs(bottoms[1]-bottoms[0]) > .003) return null;
        double bottom = bottoms.Average();
        // The selected threshold is the topmost threshold label right of x 0.6 below y 0.78.
        var selected = words.Where(w => Ms(w.Text) is >=1 and <=40 && w.Bounds.X > .6 && w.Bounds.Y > .78).OrderBy(w => w.Bounds.Y).FirstOrDefault();
        var selectedThreshold = selected is null ? null : Ms(selected.Text);
        // Footer numbers lie on the selected label's line, at least 0.06 to its right, ordered
        // left to right.
        var footer = selected is null ? [] : words.Where(w => ResultValueParser.Integer(w.Text, 1_000_000) is not null && w.Bounds.X > Right(selected.Bounds) + .06 && Math.Abs(Center(w.Bounds)-Center(selected.Bounds))<.015).OrderBy(w => w.Bounds.X).ToArray();
        // The first footer number is taken as the count within the selected threshold and the
        // second as the note count. Both are only set when at least two are found.
        var selectedWithin = footer.Length >= 2 ? ResultValueParser.Integer(footer[0].Text, 1_000_000) : null;
        var notes = footer.Length >= 2 ? ResultValueParser.Integer(footer[1].Text, 1_000_000) : null;
        var percent = selected is null ? null : words.FirstOrDefault(w => w.Text.EndsWith('%') && w.Bounds.X > .9 && Math.Abs(Center(w.Bounds)-Center(selected.Bounds))<.015);
        var selectedPercent = percent is null ? null : ResultValueParser.Accuracy(percent.Text);
        // Matches a key mode such as "6K", optionally preceded by dots or spaces, in the lower
        // left area.
        var mode = words.FirstOrDefault(w => Regex.IsMatch(w.Text, @"^[•·\s]*[4568]K$", RegexOptions.IgnoreCase) && w.Bounds.X < .5 && w.Bounds.Y > .7);
        ScreenWord? difficultyWord = null; NormalizedRect? levelRegion = null; int? levelNumber = null; int? keyCount = null; NormalizedRect? title = null; string? titleText = null;
        if (mode is not null)
        {
            keyCount = int.Parse(Regex.Match(mode.Text, @"([4568])K", RegexOptions.IgnoreCase).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // The difficulty word must share the mode word's row within 0.010.
            difficultyWord = words.FirstOrDefault(w => new[]{"EZ","NM","HD","SHD"}.Contains(w.Text) && w.Bounds.X < .5 && Math.Abs(Center(w.Bounds)-Center(mode.Bounds))<.010);
            if (difficultyWord is not null) levelRegion = new NormalizedRect(Right(difficultyWord.Bounds)+.001, Center(difficultyWord.Bounds)-.010, .026, .020);
            // Takes the first integer up to 30 found within 0.040 right of the difficulty word.
            if (difficultyWord is not null) levelNumber = words.Where(w => w.Bounds.X > Right(difficultyWord.Bounds) && w.Bounds.X < Right(difficultyWord.Bounds)+.040 && Math.Abs(Center(w.Bounds)-Center(mode.Bounds))<.010).Select(w => ResultValueParser.Integer(w.Text, 30)).FirstOrDefault(v => v is not null);
            // The title box has a fixed size and position just above the mode row.
            title = new NormalizedRect(.060, Center(mode.Bounds)-.032, .255, .027);
            // Joins, left to right, the words lying fully inside the title box horizontally with
            // their centers inside it vertically.
            titleText = string.Join(" ", words.Where(w => w.Bounds.X >= title.X && Right(w.Bounds) <= title.X + title.Width && Center(w.Bounds) >= title.Y && Center(w.Bounds) <= title.Y + title.Height && w.Bounds.Height >= .005).OrderBy(w => w.Bounds.X).Select(w => w.Text));
            // Drops spaces after "(" or "*", so "( Remix" becomes "(Remix".
            titleText = Regex.Replace(titleText, @"([(*])\s+", "$1");
        }
        NormalizedRect? JudgementRegion(string text, int column)
        {
            // A judgement label must lie 0.010 to 0.060 below the bottom row, right of 0.65 for
            // the left column or 0.82 for the right. Its region is placed beside that column's
            // count edge.
            var label = words.Where(w => w.Text.Equals(text, StringComparison.OrdinalIgnoreCase) && w.Bounds.Y > bottom + .010 && w.Bounds.Y < bottom + .060 && w.Bounds.X > (column == 0 ? .65 : .82)).OrderBy(w => w.Bounds.Y).FirstOrDefault();
            return label is null ? null : new NormalizedRect(rights[column]-.018, Center(label.Bounds)-.007,.023,.014);
        }
        return new(cells, JudgementRegion("KOOL", 0), JudgementRegion("GOOD", 1),
            selectedThreshold, selectedWithin, notes, selectedPercent, title, difficultyWord?.Text, levelNumber, keyCount) { NotesRegion = new(origins[0]+.012,bottom+.043,.031,.029), LevelRegion = levelRegion, TitleText=titleText };
    }
}

/// <summary>
/// Mutable run statistics: Status starts as "Running", and StartedAt is taken when the object is
/// created.
/// </summary>
public sealed class ReplayRunReport
{
    public int FormatVersion { get; init; } = 1;
    public string Id { get; init; } = "";
    public string Source { get; init; } = "";
    public string CaptureBackend { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
    public string Status { get; set; } = "Running";
    public int Frames { get; set; }
    public int FreshFrames { get; set; }
    public int Saved { get; set; }
    public int Unreadable { get; set; }
    public int? NoTable { get; set; }
    public int Unchanged { get; set; }
    public int PendingReset { get; set; }
    public int ForegroundPauses { get; set; }
    public int CaptureRetries { get; set; }
    public int OcrErrors { get; set; }
    public int Segments { get; set; } = 1;
    public int Width { get; set; }
    public int Height { get; set; }
    public double DurationSeconds { get; set; }
    public string Scope { get; } = "Screen OCR observation only; elapsed capture time is not song position. Physical input timing and individual game judgments are not verified.";
    public string? LastWarning { get; set; }
}

public sealed class ResultRecognitionGate(SessionMetadata session)
{
    private string? pending;
    private int repeats, activityReads;
    public bool PlaySeen { get; private set; }
    public bool Saved { get; private set; }
    public string SessionId => session.Id;
    public void ObservePlay(bool isSelection, int inputs, int matched)
    {
        // Any play read clears the pending fingerprint. Activity counts up unless the screen is a
        // selection or shows no matches with fewer than 8 inputs, in which case it resets. Two
        // active reads in a row set PlaySeen, which is never cleared.
        pending = null; repeats = 0; activityReads = isSelection || (matched <= 0 && inputs < 8) ? 0 : activityReads + 1;
        if (activityReads >= 2) PlaySeen = true;
    }
    public SavedGameResult? Consider(ResultObservation? observation)
    {
        // A frame without a result breaks the repeat chain.
        if (observation is null) { pending = null; repeats = 0; return null; }
        if (Saved || !PlaySeen) return null;
        // A new fingerprint restarts the count at 1, so a result is produced only on the second
        // consecutive identical read.
        if (pending != observation.Fingerprint) { pending = observation.Fingerprint; repeats = 1; return null; }
        // Repeats keep rising after two, so later identical reads produce further results until
        // MarkSaved sets Saved.
        if (++repeats < 2) return null;
        var validation = observation.Values.Validate().ToList();
        if (string.IsNullOrWhiteSpace(observation.Song) || ResultValueParser.Identity(observation.Song) != ResultValueParser.Identity(session.Song)) validation.Add("결과 화면의 곡명과 측정한 곡명이 일치하지 않습니다.");
        // Expects charts such as "HD Lv.12" or "SHD 15" and compares difficulty and level with the
        // observation.
        var chart = Regex.Match(session.Chart, @"^\s*(SHD|HD|NM|EZ)\s*(?:Lv\.?\s*)?(\d{1,2})\s*$", RegexOptions.IgnoreCase);
        if (!chart.Success || !string.Equals(chart.Groups[1].Value, observation.Difficulty, StringComparison.OrdinalIgnoreCase) || !(int.TryParse(chart.Groups[2].Value, out var level) && level == observation.Level)) validation.Add("결과 화면의 난이도와 측정한 채보를 확인하세요.");
        var review = validation.Count != 0;
        // Any validation message sends the result to review: it gets no session id, a review
        // status and the messages attached.
        return new(Guid.NewGuid().ToString("N"), review ? null : session.Id, observation, review ? "확인 필요" : "자동 저장", DateTimeOffset.UtcNow, false, [.. validation]);
    }
    public void MarkSaved() => Saved = true;
}
