using System.Windows;
using Soltanix.Core;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Inputs is always the length of RecentInputs, so it counts only the presses carried in this
    /// snapshot, not every press in the session.
    /// </summary>
    private sealed record Progress(VideoFrame? Frame, MeasurementSettings Settings, NoteDetection[] Detections, TimingSample[] Samples, KeyStroke[] RecentInputs, MeasurementDiagnostics Diagnostics, int Frames, double DurationMs, double ObservedRate, double FrameAgeMs, bool? Foreground, bool Ended, string Source) { public int Inputs => RecentInputs.Length; }
    private sealed record DemoObservation(double TimeMs, int Inputs, int Samples, string FrameHash);
}
