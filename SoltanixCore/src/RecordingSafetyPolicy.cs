/*
 * Sets the frame rate used for recording: unsupported requests throw, and because direct GPU
 * recording is always on, supported rates pass through unchanged.
 */
using System;

namespace Soltanix.Core;

public static class RecordingSafetyPolicy
{
    public const int CompatibilityFrameRate = 60;
    public static bool DirectGpuRecordingEnabled => true;

    public static int EffectiveFrameRate(int requested)
    {
        if (!RecordingFrameRates.IsSupported(requested)) throw new ArgumentOutOfRangeException(nameof(requested));
        // The 60 fps fallback applies only if that flag is false.
        return DirectGpuRecordingEnabled ? requested : CompatibilityFrameRate;
    }
}

public sealed record RecordedFrame(
    int Index,
    double TimeMs,
    long QpcTicks,
    long Offset,
    int Length)
{
    public string? VideoFile { get; init; }
    public long? PresentationTime100ns { get; init; }
}
