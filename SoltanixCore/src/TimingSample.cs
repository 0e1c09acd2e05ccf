namespace Soltanix.Core;

/// <summary>One input/note pairing.
/// A positive DeltaMs is a late input; a negative one is early.</summary>
public sealed record TimingSample(long TrackId, long InputId, int Lane, double CrossingMs,
    double InputMs, double DeltaMs, bool Extrapolated, double FitResidualPx)
{
    /// <summary>Diagnostic form: the delta before any calibration offset is applied.</summary>
    public double RawDeltaMs => InputMs - CrossingMs;
}
