using System.Text;

namespace Soltanix.Core;

/// <summary>A recording's video is JPEG frames back to back. Each frame carries its QPC time in a
/// comment segment, so a frame journal cut short by a crash can be rebuilt from the video alone.</summary>
public static class MjpegVideo
{
    const string StampPrefix = "qpc=";

    /// <summary>Inserts the comment right after SOI: FF FE, a big-endian length that counts itself, the text.</summary>
    public static byte[] Stamp(byte[] jpeg, long qpcTicks)
    {
        var text = Encoding.ASCII.GetBytes(StampPrefix + qpcTicks);
        var result = new byte[jpeg.Length + 4 + text.Length];
        result[0] = 0xFF; result[1] = 0xD8; result[2] = 0xFF; result[3] = 0xFE;
        result[4] = (byte)((text.Length + 2) >> 8); result[5] = (byte)(text.Length + 2);
        text.CopyTo(result, 6);
        jpeg.AsSpan(2).CopyTo(result.AsSpan(6 + text.Length));
        return result;
    }

    /// <summary>Keeps the journal's frames that lie wholly inside the video and appends the stamped frames
    /// found after them. Journal lines past the end, frames with no stamp and a torn tail are unavailable.</summary>
    public static (RecordedFrame[] Frames, int Unavailable) Recover(IReadOnlyList<RecordedFrame> journal, Stream video,
        string videoFile, long qpcOrigin, long qpcFrequency)
    {
        var frames = journal.Where(f => f.Offset + f.Length <= video.Length).ToList();
        int unavailable = journal.Count - frames.Count;
        long position = frames.Count == 0 ? 0 : frames.Max(f => f.Offset + f.Length);
        video.Position = position;
        var reader = new BufferedStream(video, 1 << 16); // not disposed: the caller owns the video stream
        while (position < video.Length)
        {
            var (length, qpc) = ReadFrame(reader);
            if (length < 0) { unavailable++; break; }
            if (qpc is long q) frames.Add(new RecordedFrame(frames.Count, (q - qpcOrigin) * 1000.0 / qpcFrequency, q, position, length) { VideoFile = videoFile });
            else unavailable++;
            position += length;
        }
        return ([.. frames], unavailable);
    }

    // One JPEG from SOI to EOI: segments are skipped by their lengths, entropy-coded data byte by byte
    // (FF 00 is a stuffed byte, FF D0–D7 restart markers). Length -1 when the data ends or breaks first.
    static (int Length, long? Qpc) ReadFrame(Stream s)
    {
        int length = 0; long? qpc = null;
        int Next() { int b = s.ReadByte(); if (b < 0) throw new EndOfStreamException(); length++; return b; }
        int NextMarker() { if (Next() != 0xFF) throw new InvalidDataException(); int m; do m = Next(); while (m == 0xFF); return m; }
        try
        {
            if (Next() != 0xFF || Next() != 0xD8) return (-1, null);
            int marker = NextMarker();
            while (marker != 0xD9)
            {
                if (marker is (>= 0xD0 and <= 0xD7) or 0x01) { marker = NextMarker(); continue; }
                var body = new byte[Math.Max(0, (Next() << 8 | Next()) - 2)];
                s.ReadExactly(body); length += body.Length;
                if (marker == 0xFE && Encoding.ASCII.GetString(body) is var text && text.StartsWith(StampPrefix) && long.TryParse(text.AsSpan(StampPrefix.Length), out var q)) qpc = q;
                if (marker != 0xDA) { marker = NextMarker(); continue; }
                while (true)
                {
                    if (Next() != 0xFF) continue;
                    int m; do m = Next(); while (m == 0xFF);
                    if (m == 0 || m is >= 0xD0 and <= 0xD7) continue;
                    marker = m; break;
                }
            }
            return (length, qpc);
        }
        catch (Exception e) when (e is EndOfStreamException or InvalidDataException) { return (-1, null); }
    }
}
