namespace Soltanix.Core;

/// <summary>One observed key-down paired with the visible motion of its lane.</summary>
public sealed record CalibrationKeystroke(
    long Id,
    int Lane,
    double TimeMs,
    double? Position,
    double? Velocity,
    double ResidualPx);

/// <summary>
/// Line fit from key time to note position. Input-arrival bias
/// is the lag between observing persistence and receiving a physical event.
/// </summary>
public sealed record TimingCalibrationFit(
    bool Accepted,
    double? JudgmentY,
    double? InputBiasMs,
    int TrainingCount,
    int ValidationCount,
    double? ValidationMedianAbsoluteMs,
    double? ValidationMaximumMs,
    double? LineUncertainty,
    string Message);
