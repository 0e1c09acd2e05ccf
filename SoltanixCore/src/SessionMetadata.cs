/*
 * Records a session's identity, song, chart, player settings and timing base, with optional
 * evidence of how its song was recognized and whether a user confirmed it.
 */
using System;

namespace Soltanix.Core;

public sealed record SessionMetadata(
    string Id,
    string GameId,
    int ProfileVersion,
    DateTimeOffset StartedAt,
    string Song,
    string Chart,
    string? GameVersion,
    double? NoteSpeed,
    double? VisualOffset,
    double? AudioOffset,
    string? NoteSkin,
    string? GearSkin,
    string Source,
    MeasurementSettings Settings,
    long QpcOrigin,
    long QpcFrequency)
{
    public SongRecognitionEvidence? SongRecognition { get; init; }

    public string? CaptureBackend { get; init; }
}

/// <summary>
/// UserConfirmed defaults to false, so evidence counts as unconfirmed unless the creator sets it.
/// </summary>
public sealed record SongRecognitionEvidence(
    RecognizedSong Candidate,
    string Source,
    DateTimeOffset RecognizedAt,
    bool UserConfirmed = false);
