/*
 * One timeline entry per second of demo playback, with frame hash.
 */
using System.Windows;
using Soltanix.Core;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    private sealed record DemoObservation(double TimeMs, int Inputs, int Samples, string FrameHash);
}
