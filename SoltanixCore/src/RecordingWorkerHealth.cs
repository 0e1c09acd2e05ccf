/*
 * Tracks worker messages and flags a stall when messages stop or when pending frames stop being
 * written.
 */
namespace Soltanix.Core;

public sealed class RecordingWorkerHealth
{
    double lastMessage, lastWriteProgress;
    int frames, pending;

    public void Observe(double nowMs, int savedFrames = 0, int savedInputs = 0, int pendingFrames = 0)
    {
        lastMessage = nowMs;
        // Write progress resets when nothing was pending before this call or the saved frame count
        // changed.
        if (pending == 0 || savedFrames != frames) lastWriteProgress = nowMs;
        frames = savedFrames;
        pending = pendingFrames;
    }

    public bool Stalled(double nowMs, double timeoutMs) =>
        nowMs - lastMessage > timeoutMs || (pending > 0 && nowMs - lastWriteProgress > timeoutMs);
}
