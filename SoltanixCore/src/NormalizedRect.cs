/*
 * Immutable record of four doubles with value-based equality.
 */
namespace Soltanix.Core;
public sealed record NormalizedRect(double X, double Y, double Width, double Height);
