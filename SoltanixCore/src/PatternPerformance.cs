/*
 * Holds one pattern kind's counts and optional timing statistics and renders them as display text,
 * falling back to fixed labels when the statistics are null.
 */
namespace Soltanix.Core;

/// <summary>Only patterns with direct counterpart identity receive timing values.</summary>
public sealed record PatternPerformance(
    string Kind,
    int Occurrences,
    int Notes,
    int Matched,
    double Coverage,
    double? MedianMs,
    double? P95AbsoluteMs,
    double? CenteredP90Ms,
    int LargeDeviations,
    bool Sufficient,
    double? FastestIntervalMs,
    double? SlowestIntervalMs)
{
    public string Evidence => $"{Occurrences}회 · {Matched}/{Notes}노트 대응 ({Coverage:P0})";

    public string Timing => MedianMs is null
        ? "대응 표본 없음"
        : $"중앙 {MedianMs:+0.0;-0.0;0.0} ms · 절대 P95 {P95AbsoluteMs:F1} ms";

    public string Confidence => Sufficient ? "연습 참고 가능" : "표본·연속 관측 부족";

    /// <summary>
    /// A null fastest interval selects the simultaneous-input label instead of an interval range.
    /// </summary>
    public string Pace => FastestIntervalMs is null
        ? "동시 입력"
        : $"노트 간격 {FastestIntervalMs:F0}~{SlowestIntervalMs:F0} ms";
}
