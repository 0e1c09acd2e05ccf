/*
 * Carries a sample count, nullable summary measures and bias maps keyed by integer lane and
 * section.
 */
namespace Soltanix.Core;

public sealed record TimingStatistics(
    int Count, double? Median, double? Mean, double? Mad, double? StandardDeviation,
    double? P90Absolute, double? P95Absolute, double? EarlyPercent, double? LatePercent,
    IReadOnlyDictionary<int, double> LaneBias, IReadOnlyDictionary<int, double> SectionBias);
