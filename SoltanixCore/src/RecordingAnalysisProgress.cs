using System.Text.Json;

namespace Soltanix.Core;

/// <summary>One replay table step read from a recording (replay.jsonl); TimeMs is the recording's own time.</summary>
public sealed record RecordedReplay(double TimeMs, int Segment, ReplayJudgmentObservation Observation);

/// <summary>The screen pass's resume point in analysis.json: the next frame and sample time, the result gate and
/// the replay sightings found so far.</summary>
public sealed record RecordingAnalysisState(int NextFrame, bool Completed, string? Error)
{
    public double NextTimeMs { get; init; }
    public RecordedResultConfirmation? Results { get; init; }
    public RecordingKindEvidence[] Evidence { get; init; } = [];
}

/// <summary>What a running pass reports: Pass is "Screen", "Video" or "Identity".</summary>
public sealed record AnalysisProgressUpdate(string Pass, int Done, int Total)
{
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Done / Total, 0, 1);
}

/// <summary>How far each pass over a recording has got, 0 to 1.</summary>
public sealed record RecordingAnalysisSnapshot(double Screen, double Video, double Kind, double Identity, string? Error)
{
    public bool Completed => Screen >= 1 && Video >= 1 && Kind >= 1 && Identity >= 1;
    // Decoding every frame for the notes is most of the work; the screen pass reads a sample of frames.
    public double Fraction => Screen * .25 + Video * .6 + Kind * .05 + Identity * .1;
    public string Label => Screen < 1 ? "결과·리플레이 화면을 읽고 있어요" : Video < 1 ? "노트와 패턴을 분석하고 있어요"
        : Kind < 1 ? "기록 종류를 확인하고 있어요" : Identity < 1 ? "곡 정보를 확인하고 있어요" : "분석 완료";

    public RecordingAnalysisSnapshot WithLive(AnalysisProgressUpdate? update) => update?.Pass switch
    {
        "Screen" => this with { Screen = Math.Max(Screen, update.Fraction) },
        "Video" => this with { Video = Math.Max(Video, update.Fraction) },
        "Identity" => this with { Identity = Math.Max(Identity, update.Fraction) },
        _ => this,
    };

    /// <summary>Each pass is averaged over the parts weighted by their frames, so a pass is whole only when it is
    /// whole in every part; the first error is kept.</summary>
    public static RecordingAnalysisSnapshot Combine((RecordingAnalysisSnapshot Snapshot, int Frames)[] parts)
    {
        double total = parts.Sum(p => (double)p.Frames);
        double Average(Func<RecordingAnalysisSnapshot, double> pass) => total <= 0 ? 0 : parts.Sum(p => pass(p.Snapshot) * p.Frames) / total;
        return new(Average(s => s.Screen), Average(s => s.Video), Average(s => s.Kind), Average(s => s.Identity), parts.Select(p => p.Snapshot.Error).FirstOrDefault(e => e is not null));
    }

    /// <summary>A pass that stopped on an error counts as done; its error is shown instead.</summary>
    public static RecordingAnalysisSnapshot Read(string directory, AutomaticRecordingInfo info)
    {
        T? Json<T>(string name) where T : class { var path = Path.Combine(directory, name); return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        try
        {
            var state = Json<RecordingAnalysisState>("analysis.json"); var video = Json<VideoCoachingReport>("video-coaching.json");
            double Part(int? next, bool done) => done ? 1 : info.Frames <= 0 ? 0 : Math.Clamp((double)(next ?? 0) / info.Frames, 0, .999);
            return new(Part(state?.NextFrame, state is { Completed: true } or { Error: not null }), Part(video?.NextFrame, video is { Completed: true } or { Error: not null }),
                File.Exists(Path.Combine(directory, "recording-kind-auto.json")) ? 1 : 0, File.Exists(Path.Combine(directory, "recording-identity.json")) ? 1 : 0, state?.Error ?? video?.Error);
        }
        // The passes rewrite these files while the page reads them; a torn read shows no progress until the next refresh.
        catch (Exception e) when (e is IOException or JsonException) { return new(0, 0, 0, 0, null); }
    }
}
