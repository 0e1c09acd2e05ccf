using System.Diagnostics;
namespace Soltanix.Windows;

/// <summary>Stopwatch ticks are QueryPerformanceCounter on Windows, the same scale as DXGI present times.</summary>
public sealed class QpcClock
{
    public long Origin { get; } = Stopwatch.GetTimestamp();
    public long Frequency { get; } = Stopwatch.Frequency;
    public long Now() => Stopwatch.GetTimestamp();
    public double ToMs(long qpcTicks) => (qpcTicks - Origin) * 1000.0 / Frequency;
    public double NowMs => ToMs(Now());
}
