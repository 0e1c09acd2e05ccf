namespace Soltanix.Core;

/// <summary>A point in normalized coordinates.</summary>
public readonly record struct NormalizedPoint(double X, double Y);
