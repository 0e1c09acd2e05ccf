using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Soltanix.Core;

namespace Soltanix.Windows;

/// <summary>Notes, patterns and judgment words of a finished recording, into video-coaching.json. Progress is saved
/// after every block, so a paused or closed run resumes from NextFrame.</summary>
public static class RecordingVideoAnalysis
{
    const string FileName = "video-coaching.json", Version = "video-coach-v6";
    // Judgment words stay a few hundred ms, so reading the lane area every 100 ms sees each.
    const double JudgmentStepMs = 100;

    public static VideoCoachingReport? Load(string directory)
    {
        var path = Path.Combine(directory, FileName);
        return File.Exists(path) ? JsonSerializer.Deserialize<VideoCoachingReport>(File.ReadAllText(path)) : null;
    }

    /// <summary>A report of an older version is redone; one that stopped on an error is not retried.</summary>
    public static bool NeedsAnalysis(string directory) => NeedsAnalysis(Load(directory));
    static bool NeedsAnalysis(VideoCoachingReport? report) => report is not { } || report.Version != Version || !report.Completed && report.Error is null;

    /// <summary>layout, when given, is tried before the lanes are searched in the frames.</summary>
    public static async Task AnalyzeAsync(string directory, Func<bool> paused, Action<string> status, CancellationToken token,
        VideoLaneLayout? layout, Action<AnalysisProgressUpdate> update)
    {
        var loaded = Load(directory);
        if (!NeedsAnalysis(loaded) || paused()) return;
        var info = RecordingArchive.LoadInfo(directory);
        var frames = RecordingArchive.ReadJournal<RecordedFrame>(Path.Combine(directory, "frames.jsonl"));
        var saved = loaded is { Version: Version } ? loaded : null;
        var blocks = saved?.Blocks.ToList() ?? []; var next = saved?.NextFrame ?? 0; var before = saved?.Timing;
        var scanner = new VideoBlockScanner(frames.Select(f => f.TimeMs).ToArray(), i => RecordingArchive.LoadFrame(directory, frames[i], RecordingArchive.VideoFile))
            { Layout = layout ?? blocks.LastOrDefault(b => b.Layout is not null)?.Layout };
        var clock = Stopwatch.StartNew(); double judging = 0; var quality = RecordingFrameQuality.Calculate(frames, info);
        void Save(string? error) => RecordingArchive.WriteJson(Path.Combine(directory, FileName), new VideoCoachingReport(Version, next, next >= frames.Length, [.. blocks], error)
        {
            Timing = new((before?.ActiveSeconds ?? 0) + clock.Elapsed.TotalSeconds, (before?.DecodeSeconds ?? 0) + scanner.DecodeSeconds,
                (before?.LayoutSeconds ?? 0) + scanner.LayoutSeconds, (before?.TrackingSeconds ?? 0) + scanner.TrackingSeconds,
                (before?.JudgmentSeconds ?? 0) + judging, (before?.DecodedFrames ?? 0) + scanner.DecodedFrames),
            FrameQuality = quality,
        });
        status("저장한 영상에서 노트와 패턴을 분석하고 있어요");
        try
        {
            await Task.Run(async () =>
            {
                while (next < frames.Length)
                {
                    var step = scanner.Next(next, i => { token.ThrowIfCancellationRequested(); update(new("Video", i, frames.Length)); return !paused(); });
                    if (step is not (var block, var after)) break;
                    if (block.Layout is { } lanes)
                    {
                        var started = Stopwatch.GetTimestamp();
                        var judgments = await ReadJudgmentsAsync(directory, frames, block, lanes, paused, token);
                        judging += Stopwatch.GetElapsedTime(started).TotalSeconds;
                        if (judgments is null) break;
                        block = block with { Judgments = judgments };
                    }
                    blocks.Add(block); next = after; Save(null);
                    status($"영상 분석 {100L * next / frames.Length}% · 노트 {blocks.Sum(b => b.Notes.Length):N0}개");
                }
            }, token);
            Save(null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The error is kept in the report, so this recording is not retried on every pass.
            Save(e.Message);
            status($"영상 분석 일부 보류 · {e.Message}");
        }
    }

    /// <summary>The judgment words in the lane area of the block's frames; null when a pause cut the reading short.</summary>
    static async Task<VideoJudgment[]?> ReadJudgmentsAsync(string directory, RecordedFrame[] frames, VideoAnalysisBlock block, VideoLaneLayout lanes, Func<bool> paused, CancellationToken token)
    {
        var spans = new List<VideoJudgment>(); var region = new NormalizedRect(lanes.Left, .15, lanes.Right - lanes.Left, .6); var due = block.StartMs;
        foreach (var recorded in frames)
        {
            if (recorded.TimeMs < due) continue;
            if (recorded.TimeMs > block.EndMs) break;
            if (paused()) return null;
            var frame = RecordingArchive.LoadFrame(directory, recorded, RecordingArchive.VideoFile);
            VideoJudgmentReading.Add(spans, frame.TimeMs, VideoJudgmentReading.Grade(await WindowsOcr.ReadAsync(frame, region, token)), JudgmentStepMs);
            due = recorded.TimeMs + JudgmentStepMs;
        }
        return [.. spans];
    }
}
