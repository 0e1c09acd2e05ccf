/*
 * Holds the metadata of one recording: its identity, start time, source window and size, QPC
 * timing base and capture backend, with optional encoder settings, counters and status. Label
 * builds a display line from local start time, input count, whole seconds and a phrase chosen by
 * Status.
 */
using System.Text.Json.Serialization;

namespace Soltanix.Core;

/// <summary>
/// QpcFrequency is ticks per second, used with QpcOrigin to turn raw QPC ticks into time.
/// </summary>
public sealed record AutomaticRecordingInfo(string Id, DateTimeOffset StartedAt, string WindowTitle,
    int SourceWidth, int SourceHeight, long QpcOrigin, long QpcFrequency, string CaptureBackend)
{
    public string? VideoEncoding { get; init; }
    public string? EncoderName { get; init; }

    /// <summary>
    /// Absent means version 1.
    /// </summary>
    public int FormatVersion { get; init; } = 1;

    public int? TargetFrameRate { get; init; }
    public int? RequestedFrameRate { get; init; }
    public int? MaximumFrameHeight { get; init; }
    public int? JpegQuality { get; init; }
    public PlayerKeyProfile? PlayerKeys { get; init; }

    public string? RecordingKind { get; init; }

    public string? QuickPlayId { get; init; }
    /// <summary>
    /// New records start as "Recording", so Label shows the in-progress phrase until Status is
    /// replaced.
    /// </summary>
    public string Status { get; init; } = "Recording";
    public string? Error { get; init; }
    public int Frames { get; init; }
    public int Inputs { get; init; }
    public int DroppedFrames { get; init; }
    public int UnavailableFrames { get; init; }
    public double DurationMs { get; init; }
    public long VideoBytes { get; init; }
    public string AnalysisStatus { get; init; } = "Uncalibrated";

    /// <summary>
    /// Duration is rounded to whole seconds, e.g. 12400 ms shows as 12; a Status other than the
    /// three named values gets the default phrase.
    /// </summary>
    public string Label => $"{StartedAt.ToLocalTime():MM-dd HH:mm:ss} · 키 이벤트 {Inputs}개 · {DurationMs/1000:F0}초 · {Status switch{"Recording"=>"기록 중","Failed"=>"중단 · 확인 필요","Interrupted"=>"중단된 기록",_=>"저장됨"}}";
}
