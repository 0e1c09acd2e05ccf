namespace Soltanix.Core;

/// <summary>
/// Applies automatic song changes only after two consecutive readings agree,
/// while still accepting the first reading from an explicit user request.
/// </summary>
public sealed class SongRecognitionGate
{
    string? pending;
    int count;

    public string? AppliedIdentity { get; private set; }

    public bool Consider(RecognizedSong? song, bool explicitRead = false)
    {
        // A null reading clears the pending candidate but keeps the applied song.
        if (song == null) { ResetPending(); return false; }
        // Explicit reads take the visible song immediately. Automatic reads
        // also return true when the visible identity arrives for the second time.
        if (explicitRead) { AppliedIdentity = song.Identity; ResetPending(); return true; }
        // Seeing the song that is already applied clears any pending candidate, so an interruption
        // restarts the count.
        if (song.Identity == AppliedIdentity) { ResetPending(); return false; }
        // A different identity restarts the count at 1, so the two readings must be consecutive.
        count = pending == song.Identity ? count + 1 : 1;
        pending = song.Identity;
        if (count < 2) return false;
        AppliedIdentity = song.Identity;
        ResetPending();
        return true;
    }

    public void ResetPending() { pending = null; count = 0; }
    public void Reset() { ResetPending(); AppliedIdentity = null; }
}
