/*
 * Gathers small helpers for the main window: a foreground check over listed windows, outline
 * rectangles drawn on the timing overlay canvas, a depth-first search of the visual tree, count
 * parsing and millisecond formatting. It also defines private records for analysis progress,
 * timing undo state, coaching videos and sessions, and live measurement snapshots. Replay input
 * text goes through the same count validation, so bad entries reach callers as ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Soltanix.Core;
using Soltanix.Windows;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Soltanix.App;

public partial class MainWindow
{
    private static readonly string[] ResultKeys = { "Score", "Accuracy", "Kool", "Cool", "Good", "Miss", "Fail", "TotalNotes", "MaxCombo" };

    /// <summary>
    /// True only when some listed window is both the foreground window and recognised as the game;
    /// an empty list gives false.
    /// </summary>
    internal static bool IsGameInForeground() =>
        WindowCatalog.List(false).Any(w => WindowCatalog.IsForeground(w.Handle) && WindowCatalog.IsEz2onGame(w));

    /// <summary>
    /// Region coordinates are fractions of bounds: X=0.25, Width=0.5 on bounds Left=10, Width=400
    /// gives left 110 and width 200. Without a fill, only the outline is drawn.
    /// </summary>
    private void AddTimingOverlayRect(NormalizedRect region, Brush brush, Rect bounds)
    {
        var rect = new Rectangle
        {
            Width = region.Width * bounds.Width,
            Height = region.Height * bounds.Height,
            Stroke = brush,
            StrokeThickness = 2d,
        };
        Canvas.SetLeft(rect, bounds.Left + region.X * bounds.Width);
        Canvas.SetTop(rect, bounds.Top + region.Y * bounds.Height);
        TimingOverlay.Children.Add(rect);
    }

    /// <summary>
    /// Pre-order depth-first search. The parent is tested before its children, and the first match
    /// wins. Returns null when no element in the subtree matches.
    /// </summary>
    internal static TextBlock? FindRecordingChartText(DependencyObject parent)
    {
        if (parent is TextBlock text && text.Name == "RecordingChartText")
        {
            return text;
        }
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var found = FindRecordingChartText(VisualTreeHelper.GetChild(parent, i));
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    internal static int? ParseOptionalCount(string text, string label)
    {
        // Blank input means "not given" and yields null rather than zero.
        if (string.IsNullOrWhiteSpace(text)) return null;
        int value;
        // NumberStyles.None rejects signs and separators, so negatives fail; values above int
        // range fail TryParse, and 1000000 itself is accepted.
        if (!int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value) || value > 1000000)
            throw new ArgumentException(label + "에는 0 이상의 정수를 입력하세요.");
        return value;
    }

    /// <summary>
    /// The dictionary key doubles as the label shown in the error message.
    /// </summary>
    private int? ReplayInputValue(string key) => ParseOptionalCount(replayInputs[key].Text, key);

    /// <summary>
    /// For example, 12.36 becomes "12.4 ms" using the current culture's decimal separator; null
    /// becomes a dash.
    /// </summary>
    internal static string FormatMs(double? value) => value.HasValue ? $"{value.Value:F1} ms" : "—";

    private sealed record LiveAnalysisProgress(string Directory, AnalysisProgressUpdate Update);

    private sealed record TimingUndo(string AppliedId, MeasurementSettings Previous);

    private sealed record CoachVideo(AutomaticRecordingInfo Info, string Directory, VideoCoachingReport Report)
    {
        public CoachVideo[] Parts { get; init; } = Array.Empty<CoachVideo>();
        public RecordingChartIdentity[] Identities { get; init; } = Array.Empty<RecordingChartIdentity>();

        /// <summary>
        /// One particular game value forces the kind to "Example"; otherwise the recording kind is
        /// used, or "Unknown" when it is null.
        /// </summary>
        public string Label => RecordingChartIdentity.Format(
            Identities,
            RecordingIdentityAnalysis.Game(Info),
            RecordingIdentityAnalysis.Game(Info) == "예제" ? "Example" : Info.RecordingKind ?? "Unknown");
    }

    private sealed record VideoReviewLink(string Directory, double TimeMs, string Label);

    private sealed record CoachSession(SessionSummary Session, string Game = "게임 미확인", string? Difficulty = null, int? Level = null)
    {
        /// <summary>
        /// Only Source "Live" is labelled Live; any other source, null included, is labelled
        /// Example.
        /// </summary>
        public string Label => new RecordingChartIdentity(Game, Session.Song, Difficulty, Level, Session.Source == "Live" ? "Live" : "Example").Label;
    }

    private sealed record Progress(
        VideoFrame? Frame,
        MeasurementSettings Settings,
        NoteDetection[] Detections,
        TimingSample[] Samples,
        KeyStroke[] RecentInputs,
        MeasurementDiagnostics Diagnostics,
        int Frames,
        double DurationMs,
        double ObservedRate,
        double FrameAgeMs,
        bool? Foreground,
        bool Ended,
        string Source)
    {
        public int Inputs => Diagnostics.Inputs;
    }
}
