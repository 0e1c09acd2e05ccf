using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace Soltanix.Core;

/// <summary>SQLite store of sessions, results and replay tables: records as JSON, the columns it sorts and links by beside them.</summary>
public sealed class SessionRepository(string databasePath) : IDisposable
{
    // Timing values may be non-finite; Korean text stays readable in exported JSON.
    static readonly JsonSerializerOptions Options = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };
    // Pooling off, so Dispose really closes the file.
    readonly SqliteConnection db = Open(databasePath);
    // Sessions begun by this store; any other session never ended was left open by a crash.
    readonly HashSet<string> begun = [];
    // Each session's current engine: another engine under the same id is a new segment.
    readonly Dictionary<string, (TimingEngine Engine, int Segment)> engines = [];

    static SqliteConnection Open(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        connection.Open();
        using var create = connection.CreateCommand();
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS sessions(id TEXT PRIMARY KEY, started INTEGER NOT NULL, metadata TEXT NOT NULL, status TEXT NOT NULL, samples INTEGER NOT NULL DEFAULT 0, median REAL, mad REAL);
            CREATE TABLE IF NOT EXISTS segments(session TEXT NOT NULL, segment INTEGER NOT NULL, width INTEGER NOT NULL, height INTEGER NOT NULL, rate REAL NOT NULL, crossings TEXT NOT NULL, samples TEXT NOT NULL, frames TEXT NOT NULL, diagnostics TEXT NOT NULL, PRIMARY KEY(session, segment));
            CREATE TABLE IF NOT EXISTS results(id TEXT PRIMARY KEY, session TEXT, saved INTEGER NOT NULL, reviewed INTEGER NOT NULL, json TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS replays(id TEXT PRIMARY KEY, session TEXT, run TEXT, saved INTEGER NOT NULL, json TEXT NOT NULL);
            """;
        create.ExecuteNonQuery();
        return connection;
    }

    // One connection serves the UI and the measurement loop, so every statement holds the lock.
    SqliteCommand Command(string sql, object?[] values)
    {
        var command = db.CreateCommand(); command.CommandText = sql;
        for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + i, values[i] ?? DBNull.Value);
        return command;
    }
    void Execute(string sql, params object?[] values) { lock (db) { using var command = Command(sql, values); command.ExecuteNonQuery(); } }
    List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] values)
    {
        lock (db)
        {
            using var command = Command(sql, values); using var reader = command.ExecuteReader();
            var rows = new List<T>(); while (reader.Read()) rows.Add(read(reader)); return rows;
        }
    }
    static string Json<T>(T value) => JsonSerializer.Serialize(value, Options);
    static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;

    public void Begin(SessionMetadata metadata)
    {
        lock (db)
        {
            Execute("INSERT INTO sessions(id, started, metadata, status) VALUES($0, $1, $2, 'Running')", metadata.Id, metadata.StartedAt.UtcTicks, Json(metadata));
            begun.Add(metadata.Id);
        }
    }

    /// <summary>Stores the engine's state so far; a later checkpoint of the same engine replaces it.</summary>
    public void Checkpoint(string id, TimingEngine engine, int width, int height, double observedRate)
    {
        lock (db)
        {
            int segment = !engines.TryGetValue(id, out var current) ? 1 : ReferenceEquals(current.Engine, engine) ? current.Segment : current.Segment + 1;
            engines[id] = (engine, segment);
            Execute("INSERT OR REPLACE INTO segments VALUES($0, $1, $2, $3, $4, $5, $6, $7, $8)", id, segment, width, height, observedRate,
                Json(engine.Crossings), Json(engine.Samples), Json(engine.Frames.Select(f => f.TimeMs)), Json(engine.Diagnostics));
            // The summary's statistics cover every segment of the session; only the earlier ones are read back.
            var earlier = Query("SELECT samples FROM segments WHERE session = $0 AND segment <> $1", r => Read<TimingSample[]>(r.GetString(0)), id, segment);
            var statistics = Statistics.Calculate(earlier.SelectMany(s => s).Concat(engine.Samples));
            Execute("UPDATE sessions SET samples = $1, median = $2, mad = $3 WHERE id = $0", id, statistics.Count, statistics.Median, statistics.Mad);
        }
    }

    public void End(string id, string status) => Execute("UPDATE sessions SET status = $1 WHERE id = $0", id, status);

    public SessionSummary[] List()
    {
        lock (db)
        {
            // A reviewed result stands for its session before newer automatic ones.
            var results = Results("WHERE session IS NOT NULL ORDER BY reviewed DESC, saved DESC, rowid DESC").DistinctBy(r => r.SessionId).ToDictionary(r => r.SessionId);
            return Query("SELECT metadata, status, samples, median, mad, (SELECT COUNT(*) FROM segments WHERE session = s.id) FROM sessions s ORDER BY started DESC, rowid DESC", r =>
            {
                var metadata = Read<SessionMetadata>(r.GetString(0));
                bool recovered = r.GetString(1) == "Running" && !begun.Contains(metadata.Id);
                results.TryGetValue(metadata.Id, out var result);
                return new SessionSummary(metadata.Id, metadata.StartedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    metadata.Song, metadata.Chart, metadata.Source, recovered ? "Recovered" : r.GetString(1), r.GetInt32(2),
                    r.IsDBNull(3) ? null : r.GetDouble(3), r.IsDBNull(4) ? null : r.GetDouble(4))
                { Score = result?.Observation.Values.Score, Accuracy = result?.Observation.Values.Accuracy, ResultState = result?.State, SegmentCount = r.GetInt32(5) };
            }).ToArray();
        }
    }

    public SessionMetadata? LoadMetadata(string id) => Query("SELECT metadata FROM sessions WHERE id = $0", r => Read<SessionMetadata>(r.GetString(0)), id).FirstOrDefault();

    public TimingSample[] LoadSamples(string id) =>
        [.. Query("SELECT samples FROM segments WHERE session = $0 ORDER BY segment", r => Read<TimingSample[]>(r.GetString(0)), id).SelectMany(s => s)];

    public MeasurementDiagnostics? LoadDiagnostics(string id) =>
        Query("SELECT diagnostics FROM segments WHERE session = $0 ORDER BY segment DESC LIMIT 1", r => Read<MeasurementDiagnostics>(r.GetString(0)), id).FirstOrDefault();

    public CoachingReport? LoadCoaching(string id)
    {
        var metadata = LoadMetadata(id);
        var segments = Query("SELECT crossings, samples, frames FROM segments WHERE session = $0", r =>
            (Read<NoteCrossing[]>(r.GetString(0)), Read<TimingSample[]>(r.GetString(1)), Read<double[]>(r.GetString(2))), id);
        // Each segment has its own clock and track ids, so only one continuous segment can be coached.
        if (metadata is null || segments.Count != 1) return null;
        var (crossings, samples, frames) = segments[0];
        return CoachingAnalysis.Analyze(crossings, samples, metadata.Settings.LaneCount, frames, metadata.Settings.MaxFrameGapMs);
    }

    /// <summary>Samples as CSV; the session, its result and capture sizes as JSON beside it.</summary>
    public void Export(string id, string csvPath)
    {
        var metadata = LoadMetadata(id) ?? throw new ArgumentException("세션을 찾을 수 없습니다.");
        File.WriteAllLines(csvPath, ["TrackId,InputId,Lane,CrossingMs,InputMs,DeltaMs,Extrapolated,FitResidualPx",
            .. LoadSamples(id).Select(s => Invariant($"{s.TrackId},{s.InputId},{s.Lane},{s.CrossingMs},{s.InputMs},{s.DeltaMs},{s.Extrapolated},{s.FitResidualPx}"))]);
        var captures = Query("SELECT segment, width, height, rate FROM segments WHERE session = $0 ORDER BY segment",
            r => new { Segment = r.GetInt32(0), Width = r.GetInt32(1), Height = r.GetInt32(2), ObservedRate = r.GetDouble(3) }, id);
        File.WriteAllText(Path.ChangeExtension(csvPath, ".json"), JsonSerializer.Serialize(new { Session = metadata, Result = LoadResult(id), Captures = captures }, Indented));
    }

    /// <summary>Saves or replaces the result by id; reviewed says whether the user checked it.</summary>
    public void SaveResult(SavedGameResult result, bool reviewed) =>
        Execute("INSERT OR REPLACE INTO results VALUES($0, $1, $2, $3, $4)", result.Id, result.SessionId, result.SavedAt.UtcTicks, reviewed, Json(result with { UserReviewed = reviewed }));

    List<SavedGameResult> Results(string clause, params object?[] values) => Query("SELECT json FROM results " + clause, r => Read<SavedGameResult>(r.GetString(0)), values);
    public IReadOnlyList<SavedGameResult> ListResults() => Results("ORDER BY saved DESC, rowid DESC");
    public SavedGameResult? LoadResult(string sessionId) => Results("WHERE session = $0 ORDER BY reviewed DESC, saved DESC, rowid DESC LIMIT 1", sessionId).FirstOrDefault();

    /// <summary>Saves or updates a replay table; the first reading stays in Original.</summary>
    public void SaveReplay(SavedReplayJudgments record, bool allowWholeSessionChange = false)
    {
        lock (db)
        {
            var stored = Replays("WHERE id = $0", record.Id).FirstOrDefault();
            // A linked table moves to another play (or none) only through the explicit unlink.
            if (stored?.SessionId is { } linked && linked != record.SessionId && !allowWholeSessionChange)
                throw new InvalidOperationException("이미 다른 플레이에 연결된 표입니다. 연결을 해제한 뒤 다시 연결하세요.");
            var saved = stored is null ? record : record with { Original = stored.Original };
            // Upsert keeps the row id, which is the step order of a run.
            Execute("INSERT INTO replays VALUES($0, $1, $2, $3, $4) ON CONFLICT(id) DO UPDATE SET session = excluded.session, run = excluded.run, saved = excluded.saved, json = excluded.json",
                saved.Id, saved.SessionId, saved.RunId, saved.SavedAt.UtcTicks, Json(saved));
        }
    }

    List<SavedReplayJudgments> Replays(string clause, params object?[] values) => Query("SELECT json FROM replays " + clause, r => Read<SavedReplayJudgments>(r.GetString(0)), values);
    public IReadOnlyList<SavedReplayJudgments> ListReplays() => Replays("ORDER BY saved DESC, rowid DESC");
    public SavedReplayJudgments LoadReplay(string id) => Replays("WHERE id = $0", id).FirstOrDefault() ?? throw new KeyNotFoundException("저장된 리플레이 표를 찾을 수 없습니다.");
    public SavedReplayJudgments[] LoadReplayRun(string runId) => [.. Replays("WHERE run = $0 ORDER BY rowid", runId)];

    public ReplayComparison? CompareReplay(SavedReplayJudgments record) =>
        record.SessionId is { } id && LoadMetadata(id) is { } session
            ? ReplayJudgmentComparison.Calculate(record.Observation, session, LoadSamples(id), record.SameScopeConfirmed) : null;

    /// <summary>The table as CSV, one row a bin, and the whole record with its first reading as JSON beside it.</summary>
    public void ExportReplay(string id, string path)
    {
        var record = LoadReplay(id);
        WriteBins(path, [record]);
        File.WriteAllText(Path.ChangeExtension(path, ".json"), JsonSerializer.Serialize(record, Indented));
    }

    /// <summary>Every stored step of a run, one row a bin a step, with the run report as JSON beside it when given.</summary>
    public void ExportReplayRun(string runId, string path, ReplayRunReport? run = null)
    {
        var steps = LoadReplayRun(runId);
        if (steps.Length == 0) throw new ArgumentException("저장된 추적 구간이 없습니다.");
        WriteBins(path, steps);
        if (run is not null) File.WriteAllText(Path.ChangeExtension(path, ".json"), JsonSerializer.Serialize(run, Indented));
    }

    static void WriteBins(string path, IEnumerable<SavedReplayJudgments> records) =>
        File.WriteAllLines(path, ["ReplayId,RunId,Segment,ElapsedSeconds,Song,Difficulty,Level,Keys,Notes,UpperMs,Count,Cumulative",
            .. records.SelectMany(r => r.Observation.Bins.Select(b => Invariant(
                $"{r.Id},{r.RunId},{r.Segment},{r.ElapsedSeconds},{Csv(r.Observation.Song)},{r.Observation.Difficulty},{r.Observation.Level},{r.Observation.Keys},{r.Observation.Notes},{b.UpperMs},{b.Count},{b.Cumulative}")))]);

    static string Csv(string? text) => text is null || text.IndexOfAny([',', '"', '\n', '\r']) < 0 ? text ?? "" : "\"" + text.Replace("\"", "\"\"") + "\"";
    static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);

    public void Dispose() => db.Dispose();
}
