using Soltanix.Core;

namespace SoltanixCore.Tests;

public sealed class RecordingWorkerTests
{
    // Baseline JPEG shape: SOI, APP0, SOS whose entropy data holds a stuffed FF 00 and a restart marker, EOI.
    static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x4A, 0x46, 0xFF, 0xDA, 0x00, 0x04, 0x01, 0x00,
        0x12, 0xFF, 0x00, 0x34, 0xFF, 0xD3, 0x56, 0xFF, 0xD9];

    [Fact]
    public void CrashedFrameJournalIsRebuiltFromTheStampedVideo()
    {
        byte[] first = MjpegVideo.Stamp(Jpeg, 1000), third = MjpegVideo.Stamp(Jpeg, 3000);
        var video = new MemoryStream();
        video.Write(first); video.Write(Jpeg); video.Write(third); video.Write(third.AsSpan(0, 12));
        var journal = new[] { new RecordedFrame(0, 1000, 1000, 0, first.Length) { VideoFile = "video.mjpg" },
            new RecordedFrame(1, 9000, 9000, video.Length - 4, 50) { VideoFile = "video.mjpg" } };

        var (frames, unavailable) = MjpegVideo.Recover(journal, video, "video.mjpg", 0, 1000);

        // Kept: the journaled first frame and the stamped third; lost: the line past the end, the unstamped frame, the torn tail.
        Assert.Equal([1000d, 3000d], frames.Select(f => f.TimeMs));
        Assert.Equal([0, 1], frames.Select(f => f.Index));
        Assert.Equal(third, video.ToArray().AsSpan((int)frames[1].Offset, frames[1].Length).ToArray());
        Assert.Equal(3, unavailable);
    }
}
