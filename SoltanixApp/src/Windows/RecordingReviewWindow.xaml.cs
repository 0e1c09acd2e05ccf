/*
 * Loads a recording's frame and input journals once, each sorted by time, and shows one frame at a
 * time with the lane key events near it. Seek and the slider both end in ShowFrame: Seek moves the
 * slider, whose ValueChanged handler shows the frame, and calls ShowFrame itself only when the
 * slider would not move.
 */
using System.IO;
using System.Windows;
using Soltanix.Core;

namespace Soltanix.Windows;

/// <summary>Steps through a recording's saved frames; beside each, the lane keys pressed around it.</summary>
public partial class RecordingReviewWindow : Window
{
    /// <summary>
    /// Half-width of the input window beside a frame: keys up to 500 ms before or after it are
    /// listed, so up to a second of input shows.
    /// </summary>
    const double NearMs = 500;
    readonly string directory;
    readonly RecordedFrame[] frames;
    readonly RecordedInput[] inputs;

    public RecordingReviewWindow(string directory)
    {
        InitializeComponent();
        this.directory = directory;
        frames = RecordingArchive.ReadJournal<RecordedFrame>(Path.Combine(directory, "frames.jsonl")).OrderBy(f => f.TimeMs).ToArray();
        inputs = RecordingArchive.ReadJournal<RecordedInput>(Path.Combine(directory, "inputs.jsonl")).OrderBy(i => i.TimeMs).ToArray();
        Title = "복습 영상 · " + Path.GetFileName(directory);
        if (frames.Length == 0) { FrameText.Text = "저장된 화면이 없습니다."; FrameSlider.IsEnabled = false; return; }
        FrameSlider.Maximum = frames.Length - 1;
        ShowFrame(0);
    }

    /// <summary>Shows the frame nearest to the time, in ms from the recording's start.</summary>
    public void Seek(double ms)
    {
        if (frames.Length == 0) return;
        int i = Array.BinarySearch(frames.Select(f => f.TimeMs).ToArray(), ms);
        // A miss returns the complement of the first later frame; the nearer neighbour wins and a
        // tie keeps the later one. E.g. times 0, 100, 200 and ms 160: ~i is 2, 160−100=60 is not
        // under 200−160=40, so frame 2 stays; ms 130 gives 30 under 70, so frame 1. Past the last
        // time it falls back to the last frame.
        if (i < 0) { i = ~i; if (i == frames.Length || (i > 0 && ms - frames[i - 1].TimeMs < frames[i].TimeMs - ms)) i--; }
        if (FrameSlider.Value == i) ShowFrame(i); // no ValueChanged when the slider already stands there
        else FrameSlider.Value = i;
    }

    void FrameChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (frames.Length > 0) ShowFrame((int)Math.Round(e.NewValue));
    }

    void ShowFrame(int index)
    {
        var frame = frames[Math.Clamp(index, 0, frames.Length - 1)];
        FrameText.Text = $"{frame.TimeMs / 1000:F3}초 · 프레임 {frame.Index + 1:N0} / {frames.Length:N0}";
        try { FrameImage.Source = RecordingArchive.ReadFrame(directory, frame, RecordingArchive.VideoFile); }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        { FrameImage.Source = null; FrameText.Text += " · 이 화면을 읽지 못했습니다"; }
        InputList.ItemsSource = inputs.Where(i => Math.Abs(i.TimeMs - frame.TimeMs) <= NearMs).Select(i =>
            $"{i.TimeMs - frame.TimeMs:+0;-0;0} ms · {(i.Lane is int lane ? $"레인 {lane + 1}" : "레인 밖")} · {LaneKeyMap.FormatKey(i.VirtualKey)} {(i.IsDown ? "누름" : "뗌")}").ToArray();
    }
}
