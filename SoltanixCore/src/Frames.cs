/*
 * Immutable records for a captured BGRA frame with its timing, the per-lane note detections found
 * in a frame, and timed vertical track points.
 */
namespace Soltanix.Core;

public sealed record VideoFrame(int Width, int Height, byte[] Bgra, double TimeMs, long QpcTicks = 0, int AccumulatedFrames = 1);
public sealed record NoteDetection(int Lane, double Y, double Height);
public sealed record FrameObservation(long Id, double TimeMs, long QpcTicks, int Width, int Height, int AccumulatedFrames,
    NoteDetection[] Detections);
public sealed record TrackPoint(double TimeMs, double Y);
