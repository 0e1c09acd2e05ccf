using Soltanix.App;
using Soltanix.Core;
namespace Soltanix.Windows;

/// <summary>What one read of the song selection screen gave; Message says why nothing was read.</summary>
public sealed record SongReadAttempt(RecognizedSong? Song, string Message);

public static class GameSongRecognizer
{
    /// <summary>One frame of the window (or the image), the selected song's box found by its colours, then its title and level read.</summary>
    public static (VideoFrame? Frame, SongReadAttempt Attempt) ReadAttempt(nint target, string? imagePath, CancellationToken token)
    {
        var frame = imagePath is null ? MainWindow.CaptureSongFrame(target, token) : SongSelectionReader.LoadImage(imagePath);
        if (Ez2onSelectionLayout.Find(frame) is not { } regions)
            return (frame, new(null, "곡 선택 화면에서 선택된 곡과 난이도를 찾지 못했습니다."));
        // Runs inside Task.Run, so blocking on the OCR holds no UI thread.
        var title = WindowsOcr.ReadAsync(frame, regions.Title, token).GetAwaiter().GetResult().RawText;
        var level = WindowsOcr.ReadAsync(frame, regions.Level, token).GetAwaiter().GetResult().RawText;
        var song = Ez2onSelectionLayout.Parse(regions, title, level, WindowsOcr.LanguageTag);
        return (frame, new(song, song is null ? "선택된 곡의 제목이나 레벨을 읽지 못했습니다." : $"{song.Title} · {song.Chart}"));
    }
}
