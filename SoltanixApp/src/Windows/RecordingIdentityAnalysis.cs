using System.IO;
using System.Text.Json;
using Soltanix.Core;

namespace Soltanix.Windows;

/// <summary>Which charts a recording holds, read from the in-game HUD (recording-identity.json), and its kind.</summary>
public static class RecordingIdentityAnalysis
{
    // The HUD stays up through a song, so a look every 5 s finds each chart played.
    const double StepMs = 5000;

    public static async Task AnalyzeAsync(string directory, Func<bool> paused, CancellationToken token, Action<AnalysisProgressUpdate> update)
    {
        var path = Path.Combine(directory, "recording-identity.json");
        if (File.Exists(path) || paused()) return;
        var info = RecordingArchive.LoadInfo(directory);
        var frames = RecordingArchive.ReadJournal<RecordedFrame>(Path.Combine(directory, "frames.jsonl"));
        var found = new List<RecordingChartIdentity>(); var due = double.NegativeInfinity;
        for (var i = 0; i < frames.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            if (frames[i].TimeMs < due) continue;
            // A short pass: when paused it starts over next time rather than keeping a resume point.
            if (paused()) return;
            update(new("Identity", i, frames.Length));
            var frame = RecordingArchive.LoadFrame(directory, frames[i], RecordingArchive.VideoFile);
            // FromHud reads only the lower left: the mode word below 70% of the height and the title just above it.
            if (RecordingChartIdentity.FromHud(await WindowsOcr.ReadAsync(frame, new NormalizedRect(0, .6, .4, .4), token), info.RecordingKind ?? "Unknown") is { } chart) found.Add(chart);
            due = frames[i].TimeMs + StepMs;
        }
        RecordingArchive.WriteJson(path, RecordingChartIdentity.Consolidate(found));
    }

    /// <summary>The charts read, under the recording's kind as it stands now (the user's word over the automatic one).</summary>
    public static RecordingChartIdentity[] Evidence(string directory, AutomaticRecordingInfo info)
    {
        var path = Path.Combine(directory, "recording-identity.json");
        var kind = Game(info) == "예제" ? "Example" : info.RecordingKind;
        return File.Exists(path) ? [.. JsonSerializer.Deserialize<RecordingChartIdentity[]>(File.ReadAllText(path))!.Select(c => c with { Kind = kind })] : [];
    }

    public static string Game(AutomaticRecordingInfo info) =>
        info.CaptureBackend.Contains("Synthetic", StringComparison.OrdinalIgnoreCase) || info.CaptureBackend.Contains("Fixture", StringComparison.OrdinalIgnoreCase) ? "예제" : "EZ2ON";

    /// <summary>The user's kind replaces the automatic one in recording.json; automatic analysis never overwrites it.</summary>
    public static void ConfirmKind(string directory, string kind)
    {
        if (kind is not ("Live" or "Replay")) throw new ArgumentException("기록 종류는 실플레이 또는 리플레이로 골라 주세요.");
        RecordingArchive.SaveInfo(directory, RecordingArchive.LoadInfo(directory) with { RecordingKind = kind });
    }
}
