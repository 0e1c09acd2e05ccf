/*
 * Immutable value record; its equality compares LaneModes by array reference, not contents.
 */
namespace Soltanix.Core;
public sealed record GameProfile(
    string GameId,
    int ProfileVersion,
    string DisplayName,
    int[] LaneModes,
    string VerificationStatus);
