namespace Soltanix.Core;

/// <summary>One physical key-down, timestamped on both clocks.</summary>
public sealed record KeyStroke(long Id, int Lane, int VirtualKey, double TimeMs, long QpcTicks);
