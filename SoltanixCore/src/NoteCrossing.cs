namespace Soltanix.Core;

/// <summary>A note object's arrival at the judgment line.</summary>
public sealed record NoteCrossing(long TrackId, int Lane, double TimeMs, double VelocityPxPerMs,
    double FitResidualPx, int Observations, bool Extrapolated);
