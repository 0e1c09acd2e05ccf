/*
 * One key press or release, timed in milliseconds and raw QPC ticks, with an optional lane.
 */
namespace Soltanix.Core;

public sealed record RecordedInput(int Index, int VirtualKey, bool IsDown, double TimeMs, long QpcTicks) { public int? Lane { get; init; } }
