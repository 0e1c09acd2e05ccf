using System.IO;
using System.Text.Json;
using Soltanix.Core;

namespace Soltanix.Windows;

/// <summary>Result screens, replay tables and replay controls seen in a finished recording. Each result and replay
/// step is kept in the recording (results.jsonl, replay.jsonl) and in the store, unlinked and unreviewed; the resume
/// point is analysis.json.</summary>
public static class RecordingScreenAnalysis
{
    public static async Task AnalyzeAsync(string directory, string databasePath, Func<bool> paused, Action<string> status, CancellationToken token, Action<AnalysisProgressUpdate> update)
    {
        string path = Path.Combine(directory, "analysis.json"), resultsPath = Path.Combine(directory, "results.jsonl"), replayPath = Path.Combine(directory, "replay.jsonl");
        var state = File.Exists(path) ? JsonSerializer.Deserialize<RecordingAnalysisState>(File.ReadAllText(path))! : new(0, false, null);
        if (state.Completed || state.Error is not null || paused()) return;
        var info = RecordingArchive.LoadInfo(directory);
        var frames = RecordingArchive.ReadJournal<RecordedFrame>(Path.Combine(directory, "frames.jsonl"));
        var gate = new RecordedResultGate(state.Results); var evidence = state.Evidence.ToList();
        // The gate confirms a result screen again while it stays up, so one on screen is kept once.
        var showing = RecordingArchive.ReadJournal<RecordedResult>(resultsPath).LastOrDefault()?.Observation.Fingerprint;
        // The timeline keeps nothing on disk: it is primed with the last table kept, and its segments count on from there.
        var timeline = new ReplayTimeline(); var segments = 0;
        if (RecordingArchive.ReadJournal<RecordedReplay>(replayPath).LastOrDefault() is { } last) { timeline.Observe(last.Observation); segments = last.Segment - 1; }
        int i = state.NextFrame; double due = state.NextTimeMs;
        void Save(string? error) => RecordingArchive.WriteJson(path, new RecordingAnalysisState(i, i >= frames.Length, error) { NextTimeMs = due, Results = gate.State, Evidence = [.. evidence] });
        status("저장한 영상에서 결과·리플레이 화면을 찾고 있어요");
        try
        {
            using var store = new SessionRepository(databasePath);
            for (; i < frames.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                if (frames[i].TimeMs < due) continue;
                if (paused()) break;
                update(new("Screen", i, frames.Length));
                var frame = RecordingArchive.LoadFrame(directory, frames[i], RecordingArchive.VideoFile);
                var screen = await WindowsOcr.ReadAsync(frame, null, token);
                if (RecordingKindDetection.HasReplayControls(screen)) evidence.Add(new(frame.TimeMs, "Replay", "리플레이 조작 안내 표시"));
                var onScreen = await ResultScreenReader.ReadAsync(frame, token, screen);
                if (onScreen is null) showing = null;
                var result = gate.Observe(frame.TimeMs, onScreen);
                var table = await ReplayWatchRunner.ReadAsync(frame, "Recording", screen);
                // Result screens are looked for every 2 s and every 250 ms once one shows; a replay table is followed every 500 ms.
                due = frame.TimeMs + Math.Min(gate.NextDelayMs, table is null ? 2000 : 500);
                if (result is not null && result.Observation.Fingerprint != showing)
                {
                    showing = result.Observation.Fingerprint;
                    var observation = result.Observation with { Source = "Recording" };
                    File.AppendAllText(resultsPath, JsonSerializer.Serialize(result with { Observation = observation }) + "\n");
                    store.SaveResult(new SavedGameResult(Guid.NewGuid().ToString("N"), null!, observation, "확인 필요", DateTimeOffset.UtcNow, false, []), false);
                    Save(null);
                }
                if (table is null) timeline.BreakContinuity();
                else if (timeline.Observe(table) is { Save: true } step)
                {
                    var replay = new RecordedReplay(frame.TimeMs, segments + step.Segment, table);
                    File.AppendAllText(replayPath, JsonSerializer.Serialize(replay) + "\n");
                    store.SaveReplay(new SavedReplayJudgments(Guid.NewGuid().ToString("N"), null!, table, table, DateTimeOffset.UtcNow, false, false)
                        { RunId = info.Id, Segment = replay.Segment, ElapsedSeconds = frame.TimeMs / 1000 });
                    Save(null);
                }
            }
            Save(null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The error is kept in analysis.json, so this recording is not retried on every pass.
            Save(e.Message);
            status($"화면 분석 일부 보류 · {e.Message}");
        }
    }
}
