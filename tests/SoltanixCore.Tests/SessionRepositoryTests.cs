/*
 * Exercises SessionRepository on a history.db file in a temporary folder. Each test writes through
 * one repository, disposes it, and opens a new one on the same file, so the asserts check what was
 * stored and not what was held in memory. Between them the tests cover measured sessions, sessions
 * left open, game results, replay tables and replay runs with their CSV and JSON exports.
 */
using Soltanix.Core;

namespace SoltanixCore.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so each test gets its own folder and database, and
/// Dispose removes them.
/// </summary>
public sealed class SessionRepositoryTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("soltanix-store-").FullName;
    string Db => Path.Combine(folder, "history.db");
    /// <summary>
    /// The delete is recursive; every repository in a test is disposed first through using, so no
    /// open handle remains on the file.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Each call makes a new random Id, so several sessions can share one database without
    /// colliding.
    /// </summary>
    static SessionMetadata Session(string source = "Live", DateTimeOffset? started = null) => new(Guid.NewGuid().ToString("N"), "EZ2ON_REBOOT_R", 1,
        started ?? DateTimeOffset.UtcNow, "Dream Walker", "SHD Lv.18", null, null, null, null, null, null, source, SyntheticSession.Settings, 0, 0);

    [Fact]
    public void MeasuredSessionIsListedReloadedCoachedAndExported()
    {
        var session = Session();
        var playback = new SyntheticPlayback(60);
        using (var store = new SessionRepository(Db))
        {
            store.Begin(session);
            // The second checkpoint of the same engine replaces the first.
            playback.AdvanceTo(2000); store.Checkpoint(session.Id, playback.Engine, 640, 480, 240);
            playback.AdvanceTo(5000); store.Checkpoint(session.Id, playback.Engine, 640, 480, 240);
            store.End(session.Id, "Completed");
        }
        // After the last AdvanceTo, the engine holds everything up to 5000 ms, which is the state
        // the second checkpoint wrote.
        var engine = playback.Engine;
        var statistics = Statistics.Calculate(engine.Samples);
        using var reopened = new SessionRepository(Db);
        var summary = Assert.Single(reopened.List());
        // Recovered is false because End was called, and one engine gives one segment; the
        // statistics match only if the second checkpoint replaced the first.
        Assert.Equal((session.Id, "Completed", false, 1, statistics.Count, statistics.Median, statistics.Mad),
            (summary.Id, summary.Status, summary.Recovered, summary.SegmentCount, summary.SampleCount, summary.MedianMs, summary.MadMs));
        Assert.Equal(session.Settings.VirtualKeys, reopened.LoadMetadata(session.Id)!.Settings.VirtualKeys);
        Assert.Equal(engine.Samples, reopened.LoadSamples(session.Id));
        Assert.Equal(engine.Diagnostics.LaneInputs, reopened.LoadDiagnostics(session.Id)!.LaneInputs);
        // The expected coaching is computed directly from the engine and compared with the
        // reloaded coaching by its counts and its number of feedback items.
        var expected = CoachingAnalysis.Analyze(engine.Crossings, engine.Samples, 4, [.. engine.Frames.Select(f => f.TimeMs)]);
        var coaching = reopened.LoadCoaching(session.Id)!;
        Assert.Equal((expected.ObservedNotes, expected.MatchedNotes, expected.ContinuousEvidence, expected.Feedback.Length),
            (coaching.ObservedNotes, coaching.MatchedNotes, coaching.ContinuousEvidence, coaching.Feedback.Length));
        var csv = Path.Combine(folder, "session.csv");
        reopened.Export(session.Id, csv);
        // The CSV has one header line plus one line per sample.
        Assert.Equal(engine.Samples.Count + 1, File.ReadAllLines(csv).Length);
        // A JSON file with the same base name is written next to the CSV and carries the song
        // title.
        Assert.Contains("Dream Walker", File.ReadAllText(Path.ChangeExtension(csv, ".json")));
    }

    [Fact]
    public void SessionLeftOpenComesBackRecoveredAndASecondEngineIsAnUncoachedSegment()
    {
        // This session starts an hour earlier and never reaches End, so it lists after the resumed
        // one.
        var crashed = Session(started: DateTimeOffset.UtcNow.AddHours(-1));
        var resumed = Session();
        using (var store = new SessionRepository(Db))
        {
            store.Begin(crashed); store.Checkpoint(crashed.Id, Kit.Played, 640, 480, 240);
            store.Begin(resumed);
            // A second, different engine checkpointed into the same session becomes a second
            // segment; together the two segments hold twice the samples of one play.
            store.Checkpoint(resumed.Id, Kit.Played, 640, 480, 240); store.Checkpoint(resumed.Id, SyntheticSession.Run(60), 640, 480, 60);
            store.End(resumed.Id, "Completed");
            // While the store that began the session is still open, the session is not yet marked
            // recovered; the reopened store below reports it as Recovered.
            Assert.False(store.List().Single(s => s.Id == crashed.Id).Recovered);
        }
        using var reopened = new SessionRepository(Db);
        var list = reopened.List();
        Assert.Equal([resumed.Id, crashed.Id], list.Select(s => s.Id));
        Assert.Equal(("Recovered", true, 1), (list[1].Status, list[1].Recovered, list[1].SegmentCount));
        // A recovered single-segment session still has coaching; the two-segment session on the
        // last line has none.
        Assert.NotNull(reopened.LoadCoaching(crashed.Id));
        Assert.Equal(2, list[0].SegmentCount);
        Assert.Equal(list[1].SampleCount * 2, list[0].SampleCount);
        Assert.Null(reopened.LoadCoaching(resumed.Id));
    }

    [Fact]
    public void ResultIsSavedLinkedAndListed()
    {
        var session = Session();
        var values = new GameResultValues(1_100_370, 99.81, 2496, 7, 1, 0, 1, 2505, 2083);
        var observation = new ResultObservation(values, "Dream Walker", "SHD", 18, DateTimeOffset.UtcNow, "Test",
            new() { ["Score"] = "1100370" }, new() { ["Score"] = new NormalizedRect(.1, .1, .2, .05) });
        var gate = new ResultRecognitionGate(session);
        gate.ObservePlay(false, 20, 1); gate.ObservePlay(false, 20, 1);
        // The first Consider after two ObservePlay calls yields null, and only the second
        // identical reading returns a linked record.
        Assert.Null(gate.Consider(observation));
        var linked = gate.Consider(observation)!;
        using (var store = new SessionRepository(Db))
        {
            store.Begin(session); store.End(session.Id, "Completed");
            // The "loose" record has no session and is dated a minute earlier, so it lists after
            // the linked one.
            store.SaveResult(new SavedGameResult("loose", null!, observation, "확인 필요", DateTimeOffset.UtcNow.AddMinutes(-1), false, []), false);
            store.SaveResult(linked, false);
            // The user's correction replaces the record and stands for the session.
            store.SaveResult(linked with { Observation = observation with { Values = values with { Score = 1_100_371 } }, State = "확인 완료" }, true);
        }
        using var reopened = new SessionRepository(Db);
        Assert.Equal([linked.Id, "loose"], reopened.ListResults().Select(r => r.Id));
        var saved = reopened.LoadResult(session.Id)!;
        // The corrected score is stored while RawFields still keeps the OCR text "1100370".
        Assert.Equal((true, 1_100_371, "1100370"), (saved.UserReviewed, saved.Observation.Values.Score, saved.Observation.RawFields["Score"]));
        var summary = reopened.List().Single();
        // The session summary takes its score and state from the reviewed result.
        Assert.Equal((1_100_371, 99.81, "확인 완료"), (summary.Score, summary.Accuracy, summary.ResultState));
    }

    // A game table that agrees with the synthetic play: every bin counts the samples within it.
    static ReplayJudgmentObservation Table(IReadOnlyList<TimingSample> samples)
    {
        // Entry t−1 counts samples with |DeltaMs| ≤ t ms for t = 1 to 40, so cumulative[21] is the
        // count within 22 ms.
        int?[] cumulative = [.. Enumerable.Range(1, 40).Select(t => (int?)samples.Count(s => Math.Abs(s.DeltaMs) <= t))];
        // The footer selects 22 ms, so its count is cumulative[21] and its rate is that count over
        // all samples; for example, 90 of 100 gives 90.0.
        return new(ReplayJudgmentObservation.FromCumulative(cumulative), samples.Count, 134, 3, 22, cumulative[21], 100.0 * cumulative[21]!.Value / samples.Count,
            "Dream Walker", "SHD", 18, 4, DateTimeOffset.UtcNow, "Test", [], []);
    }

    [Fact]
    public void ReplayKeepsItsFirstReadingAndIsLinkedComparedAndUnlinked()
    {
        var session = Session();
        var engine = Kit.Played;
        var table = Table(engine.Samples);
        var record = new SavedReplayJudgments("replay", null!, table, table, DateTimeOffset.UtcNow, false, false);
        using (var store = new SessionRepository(Db))
        {
            store.Begin(session); store.Checkpoint(session.Id, engine, 640, 480, 240); store.End(session.Id, "Completed");
            store.SaveReplay(record);
            // An unlinked replay has no session to compare against, so CompareReplay returns null.
            Assert.Null(store.CompareReplay(record));
            // Original is passed with LnKool 1, but the reload below still shows 134: the first
            // reading is kept, and only Observation takes the new 135.
            store.SaveReplay(record with { SessionId = session.Id, Original = table with { LnKool = 1 }, Observation = table with { LnKool = 135 }, UserReviewed = true, SameScopeConfirmed = true });
            var linked = store.LoadReplay("replay");
            Assert.Equal((134, 135, "연결됨"), (linked.Original.LnKool, linked.Observation.LnKool, linked.State));
            var comparison = store.CompareReplay(linked)!;
            Assert.True(comparison.Comparable);
            // The table was built from the same samples the session stored, so every row differs
            // by zero points.
            Assert.All(comparison.Rows, row => Assert.Equal(0, row.DifferencePoints));
            // Moving a linked table needs the explicit unlink.
            Assert.Throws<InvalidOperationException>(() => store.SaveReplay(linked with { SessionId = "other" }));
            // allowWholeSessionChange lets this save clear the session link, which the previous
            // save without it was refused.
            store.SaveReplay(linked with { SessionId = null!, SameScopeConfirmed = false }, allowWholeSessionChange: true);
        }
        using var reopened = new SessionRepository(Db);
        var unlinked = reopened.LoadReplay("replay");
        // Unlinking keeps both readings, with Original still at 134.
        Assert.Equal((null, 134, 135), (unlinked.SessionId, unlinked.Original.LnKool, unlinked.Observation.LnKool));
        Assert.Null(reopened.CompareReplay(unlinked));
    }

    [Fact]
    public void ReplayRunExportsOneRowABinAStoredStep()
    {
        var table = Table(Kit.Played.Samples);
        // Three steps share run "run": two in segment 1 at 0 and 2.5 seconds, and one in segment 2
        // at 5 seconds.
        var steps = new[] { (1, 0d), (1, 2.5), (2, 5d) }.Select(s => new SavedReplayJudgments(Guid.NewGuid().ToString("N"), null!, table, table,
            DateTimeOffset.UtcNow, false, false) { RunId = "run", Segment = s.Item1, ElapsedSeconds = s.Item2 }).ToArray();
        using (var store = new SessionRepository(Db))
            foreach (var step in steps) store.SaveReplay(step);
        using var reopened = new SessionRepository(Db);
        Assert.Equal(steps.Select(s => s.Id), reopened.LoadReplayRun("run").Select(s => s.Id));
        var csv = Path.Combine(folder, "run.csv");
        reopened.ExportReplayRun("run", csv, new ReplayRunReport { Id = "run" });
        var lines = File.ReadAllLines(csv);
        // Three steps × 40 bins plus a header gives 121 lines.
        Assert.Equal(121, lines.Length);
        // The last line is the 40 ms bin of the last step, with its id, run, segment, elapsed
        // time, song fields, notes, bin, count and cumulative count.
        Assert.Equal(steps[2].Id + ",run,2,5,Dream Walker,SHD,18,4," + table.Notes + ",40," + table.Bins[39].Count + "," + table.Bins[39].Cumulative, lines[^1]);
        Assert.Contains("\"Id\": \"run\"", File.ReadAllText(Path.ChangeExtension(csv, ".json")));
        reopened.ExportReplay(steps[0].Id, csv);
        // A single replay exports its 40 bins plus a header, 41 lines.
        Assert.Equal(41, File.ReadAllLines(csv).Length);
    }
}
