/*
 * Holds one recognized game result with its raw text fields and screen regions, and a saved
 * wrapper that adds an id, a session, a state and warnings. ResultValueParser turns the raw field
 * text into typed values. Fingerprint joins the normalized song identity, difficulty, level and
 * the values' own fingerprint, so two observations of the same result compare equal.
 */
namespace Soltanix.Core;

public sealed record ResultObservation(
    GameResultValues Values, string? Song, string? Difficulty, int? Level,
    DateTimeOffset RecognizedAt, string Source,
    Dictionary<string, string> RawFields, Dictionary<string, NormalizedRect> Regions)
{
    /// <summary>
    /// A null song gives an empty identity, and a null difficulty or level gives an empty segment,
    /// so the separators always stay in place.
    /// </summary>
    public string Fingerprint => $"{ResultValueParser.Identity(Song ?? "")}|{Difficulty}|{Level}|{Values.Fingerprint}";
}

public sealed record SavedGameResult(
    string Id, string SessionId, ResultObservation Observation,
    string State, DateTimeOffset SavedAt, bool UserReviewed, string[] Warnings)
{
    /// <summary>
    /// Shows the save time in local time, with a placeholder text when no song was recognized.
    /// </summary>
    public string Label => $"{SavedAt.ToLocalTime():MM-dd HH:mm:ss} · {Observation.Song ?? "곡명 미인식"} · {State}";
}

public static class ResultValueParser
{
    /// <summary>
    /// Keeps only letters and digits and uppercases them, so "Song-A 2" and "songa2" both become
    /// "SONGA2".
    /// </summary>
    public static string Identity(string text) => string.Concat(text.Where(char.IsLetterOrDigit)).ToUpperInvariant();
    public static int? Integer(string text, int maximum = 1_000_000)
    {
        // Common look-alike misreads become digits before parsing, so "1O,5l0" reads as 10510;
        // anything still non-digit, empty or above the maximum gives null.
        var normalized = System.Text.RegularExpressions.Regex.Replace(text, @"\s+|,", "")
            .Replace('O', '0').Replace('o', '0').Replace('I', '1').Replace('l', '1').Replace('|', '1');
        return normalized.Length > 0 && normalized.All(char.IsAsciiDigit) && int.TryParse(normalized,
            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value)
            && value <= maximum ? value : null;
    }
    public static double? Accuracy(string text)
    {
        var normalized = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", "").Replace(',', '.');
        // Needs one to three integer digits, up to three decimals and a trailing percent sign, so
        // "98,5 %" becomes 98.5. "150%" passes this pattern but fails the range check below.
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalized, @"^\d{1,3}(?:\.\d{1,3})?%$")) return null;
        return double.TryParse(normalized.TrimEnd('%'), System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out var percent) && percent is >= 0 and <= 100 ? percent : null;
    }
    public static GameResultValues Parse(IReadOnlyDictionary<string, string> fields)
    {
        string Get(string key) => fields.TryGetValue(key, out var value) ? value : "";
        // A missing key reads as "" and so gives null. Score allows up to 10,000,000, while the
        // counts keep the default limit of 1,000,000.
        return new(Integer(Get("Score"), 10_000_000), Accuracy(Get("Accuracy")), Integer(Get("Kool")), Integer(Get("Cool")),
            Integer(Get("Good")), Integer(Get("Miss")), Integer(Get("Fail")), Integer(Get("TotalNotes")), Integer(Get("MaxCombo")));
    }
}
