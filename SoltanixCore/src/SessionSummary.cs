namespace Soltanix.Core;

public sealed record SessionSummary(
    string Id,
    string StartedAt,
    string Song,
    string Chart,
    string Source,
    string Status,
    int SampleCount,
    double? MedianMs,
    double? MadMs)
{
    public int? Score { get; init; }

    public double? Accuracy { get; init; }

    public string? ResultState { get; init; }

    /// <summary>
    /// True for a session that was begun and never ended, found again when the store opened.
    /// </summary>
    public bool Recovered => Status == "Recovered";

    public int SegmentCount { get; init; } = 1;

    /// <summary>
    /// Display text, for example "2024-… · Song · Chart"; StartedAt is used as stored, with no
    /// reformatting.
    /// </summary>
    public string Label => $"{StartedAt} · {Song} · {Chart}";
}
