namespace Soltanix.Core;

public sealed record VideoAnalysisBlock(
    double StartMs,
    double EndMs,
    int Frames,
    int Lanes,
    double? Left,
    double? Right,
    double? ReferenceY,
    VideoNote[] Notes,
    PatternOccurrence[] Patterns,
    VideoJudgment[] Judgments,
    string Status)
{
    /// <summary>
    /// Layout and TrackingDetail are init-only and outside the positional constructor, so they stay
    /// null unless set.
    /// </summary>
    public VideoLaneLayout? Layout { get; init; }
    public string? TrackingDetail { get; init; }
}

public sealed record VideoAnalysisTiming(
    double ActiveSeconds,
    double DecodeSeconds,
    double LayoutSeconds,
    double TrackingSeconds,
    double JudgmentSeconds,
    int DecodedFrames);

public sealed record VideoCoachingReport(string Version, int NextFrame, bool Completed, VideoAnalysisBlock[] Blocks, string? Error)
{
    public VideoAnalysisTiming? Timing { get; init; }
    public RecordingFrameQuality? FrameQuality { get; init; }
}
