/*
 * Holds one detected pattern's kind, time span, track ids and optional interval.
 */
namespace Soltanix.Core;

public sealed record PatternOccurrence(string Kind,double StartMs,double EndMs,long[] TrackIds,double? IntervalMs = null);
