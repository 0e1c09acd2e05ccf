/*
 * Holds normalized screen regions and parsed values of a replay judgment table, with optional
 * title, difficulty, level and key fields.
 */
#nullable enable
namespace Soltanix.Core;
public sealed record ReplayTableLayout(
    NormalizedRect[]? Cumulative, NormalizedRect? LnKool, NormalizedRect? LnGood, int? Threshold, int? Within, int? Notes, double? Percent,
    NormalizedRect? Title = null, string? Difficulty = null, int? Level = null, int? Keys = null)
{
    public NormalizedRect? NotesRegion { get; init; }
    public NormalizedRect? LevelRegion { get; init; }
    public string? TitleText { get; init; }
}
