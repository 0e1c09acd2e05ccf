/*
 * Records that pair the detected screen regions with the parsed song, keeping the raw strings.
 */
namespace Soltanix.Core;

public sealed record SelectionRegions(string Difficulty, NormalizedRect Song, NormalizedRect Title, NormalizedRect Level);

public sealed record RecognizedSong(
    string Title, string Difficulty, int Level, SelectionRegions Regions,
    string Language, string RawTitle, string RawLevel)
{
    public string Chart => $"{Difficulty} Lv.{Level}";
    /// <summary>
    /// For example, a title followed by a newline and "HD Lv.12".
    /// </summary>
    public string Identity => Title + "\n" + Chart;
}
