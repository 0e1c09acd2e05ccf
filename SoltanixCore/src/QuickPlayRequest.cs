/*
 * Maps lanes, left to right, to distinct virtual key codes between 1 and 254 for 4, 5, 6 or 8
 * lanes, and builds a quick-play request holding a validated copy of that mapping, a new id, a UTC
 * timestamp, a kind and a supported frame rate.
 */
using System;
using System.Linq;
namespace Soltanix.Core;

public sealed record PlayerKeyProfile(int[] VirtualKeys)
{
    public int LaneCount => VirtualKeys.Length;
    public void Validate()
    {
        if (VirtualKeys is not { Length: 4 or 5 or 6 or 8 })
            throw new ArgumentException("왼쪽 레인부터 4·5·6·8개의 키를 입력하세요.");
        if (VirtualKeys.Any(k => k is <= 0 or > 254) || VirtualKeys.Distinct().Count() != VirtualKeys.Length)
            throw new ArgumentException("레인마다 서로 다른 물리 키를 입력하세요.");
    }

    public PlayerKeyProfile Snapshot()
    {
        Validate();
        // Copying the array keeps later edits to the caller's array out of the request.
        return new([.. VirtualKeys]);
    }

    public int? LaneFor(int key)
    {
        int index = Array.IndexOf(VirtualKeys, key);
        // The array index is the lane number; unmapped keys give null.
        return index < 0 ? null : index;
    }
}
public sealed record QuickPlayRequest(string Id, PlayerKeyProfile Keys, DateTimeOffset RequestedAt)
{
    /// <summary>
    /// Kind defaults to "Auto" here but to "Unknown" when the record is built directly.
    /// </summary>
    public static QuickPlayRequest Create(PlayerKeyProfile keys, string kind = "Auto", int targetFrameRate = RecordingFrameRates.Default) =>
        RecordingFrameRates.IsSupported(targetFrameRate)
            ? new QuickPlayRequest(Guid.NewGuid().ToString("N"), keys.Snapshot(), DateTimeOffset.UtcNow) { Kind = kind, TargetFrameRate = targetFrameRate }
            : throw new ArgumentOutOfRangeException(nameof(targetFrameRate));
    public string Kind { get; init; } = "Unknown";
    public int TargetFrameRate { get; init; } = RecordingFrameRates.Default;
}
