using System.IO;
using System.Text.Json;
using Soltanix.Core;

namespace Soltanix.Windows;

/// <summary>Live play, replay or both, from the notes seen, the keys pressed and the replay screens read.</summary>
public static class RecordingKindAnalysis
{
    /// <summary>Waits for the screen and video passes; the decision goes to recording-kind-auto.json, and to the
    /// recording's RecordingKind unless the user already named the kind.</summary>
    public static void Analyze(string directory)
    {
        var state = File.Exists(Path.Combine(directory, "analysis.json")) ? JsonSerializer.Deserialize<RecordingAnalysisState>(File.ReadAllText(Path.Combine(directory, "analysis.json"))) : null;
        var report = RecordingVideoAnalysis.Load(directory);
        if (state is not ({ Completed: true } or { Error: not null }) || report is not ({ Completed: true } or { Error: not null })) return;
        var decision = RecordingKindDetection.Decide(report, RecordingArchive.ReadJournal<RecordedInput>(Path.Combine(directory, "inputs.jsonl")), state.Evidence);
        RecordingArchive.WriteJson(Path.Combine(directory, "recording-kind-auto.json"), decision);
        var info = RecordingArchive.LoadInfo(directory);
        if (info.RecordingKind is null or "Auto" or "Unknown") RecordingArchive.SaveInfo(directory, info with { RecordingKind = decision.Kind });
    }
}
