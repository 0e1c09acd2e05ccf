using Soltanix.App;
using Soltanix.Core;
namespace Soltanix.Windows;

public static class ResultScreenReader
{
    /// <summary>
    /// The whole frame's words place the value regions (ResultScreenLayout); each region is then
    /// read on its own, falling back to the whole-frame words inside it when its own read is empty.
    /// screen, when given, is the whole frame already read.
    /// </summary>
    public static async Task<ResultObservation?> ReadAsync(VideoFrame frame, CancellationToken token = default, ScreenText? screen = null)
    {
        screen ??= await WindowsOcr.ReadAsync(frame, null, token);
        if (ResultScreenLayout.Find(screen) is not { } regions) return null;
        var badge = ResultScreenLayout.Difficulty(frame, screen);
        var texts = new Dictionary<NormalizedRect, string>();
        foreach (var region in regions.Values.Append(badge?.Bounds).OfType<NormalizedRect>())
            texts[region] = (await WindowsOcr.ReadAsync(frame, region, token)).RawText.ReplaceLineEndings(" ");
        return ScreenReading.ResultObservation(regions, badge,
            r => texts.GetValueOrDefault(r) is { } text && !string.IsNullOrWhiteSpace(text) ? text : ScreenReading.TextIn(screen, r), "Screen");
    }
}

public static class GameResultRecognizer
{
    /// <summary>
    /// One frame of the window (or the image) read as a result screen. Without a result, the second
    /// value says whether the song selection screen was seen: the gate's ObservePlay counts play
    /// activity only off that screen. A given frame (a live measurement's own) is read instead of a new capture.
    /// </summary>
    public static (ResultObservation? Observation, bool SelectionSeen) ReadAttempt(nint target, string? imagePath, CancellationToken token, VideoFrame? frame = null)
    {
        frame ??= imagePath is null ? MainWindow.CaptureSongFrame(target, token) : SongSelectionReader.LoadImage(imagePath);
        var observation = ResultScreenReader.ReadAsync(frame, token).GetAwaiter().GetResult();
        return observation is null ? (null, Ez2onSelectionLayout.Find(frame) is not null)
            : (observation with { Source = imagePath is null ? "LiveResult" : "Image" }, false);
    }
}
