namespace Soltanix.Core;

/// <summary>
/// Velocity may be negative or zero; a zero velocity returns InterceptPx at every time.
/// </summary>
public sealed record NoteMotion(
    long TrackId,
    int Lane,
    double OriginMs,
    double InterceptPx,
    double VelocityPxPerMs,
    double ResidualPx,
    int Observations,
    double FirstMs,
    double LastMs)
{
    /// <summary>Surface coordinate of the note at the given time.</summary>
    public double PositionAt(double timeMs)
    {
        // Linear motion: at OriginMs the position is InterceptPx; e.g. velocity 0.5 px/ms, 100 ms
        // later adds 50 px.
        return InterceptPx + (VelocityPxPerMs * (timeMs - OriginMs));
    }
}
