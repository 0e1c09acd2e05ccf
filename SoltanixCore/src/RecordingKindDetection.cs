/*
 * Classifies a recording as Live, Replay, Mixed or Unknown. Decide takes windows from
 * MatchingWindows, which merges adjacent note blocks that share a lane layout and drops blocks
 * within 2 s of replay evidence. It then scores each window by how many key presses line up with
 * notes in the same lane.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltanix.Core;

public sealed record RecordingKindDecision(
    string Kind,
    string Reason,
    int MatchedInputs,
    int GameplayInputs);

public static class RecordingKindDetection
{
    /// <summary>
    /// Reads only words in the top 16% of the frame, and needs SPACE plus either F6 and MS or the
    /// listed Korean label combinations.
    /// </summary>
    public static bool HasReplayControls(ScreenText screen) =>
        string.Join(" ", screen.Words.Where(w => w.Bounds.Y < 0.16).Select(w => w.Text)).ToUpperInvariant()
            is var top && top.Contains("SPACE") &&
            (top.Replace(" ", "").Contains("F6") && top.Contains("MS") ||
             top.Contains("판정") && (top.Contains("재생") || top.Contains("일시정지")));

    public static RecordingKindDecision Decide(VideoCoachingReport? report, IEnumerable<RecordedInput> inputs, IReadOnlyList<RecordingKindEvidence> evidence)
    {
        // At least two replay evidence items are required, and when there is no report this flag
        // alone decides the result.
        var replay = evidence.Count(e => e.Kind == "Replay") >= 2;
        if (report is null)
            return new(replay ? "Replay" : "Unknown", replay ? "리플레이 화면 표시 확인" : "화면·입력 근거 부족", 0, 0);
        var presses = inputs.Where(k => k.IsDown && k.Lane is not null).OrderBy(k => k.TimeMs).ToArray();
        var matched = 0;
        var gameplayInputs = 0;
        var strongIntervals = 0;
        foreach (var block in MatchingWindows(report.Blocks, evidence))
        {
            var windowPresses = presses.Where(k => k.TimeMs >= block.StartMs && k.TimeMs <= block.EndMs).ToArray();
            gameplayInputs += windowPresses.Length;
            // Windows that are small, span under 6 s of pressing, or use a single lane still count
            // toward GameplayInputs but are not scored.
            if (block.Notes.Length < 30 || windowPresses.Length < 30 || windowPresses[^1].TimeMs - windowPresses[0].TimeMs < 6000 ||
                windowPresses.Select(k => k.Lane).Distinct().Count() < 2) continue;
            var best = 0;
            var byLane = block.Notes.GroupBy(n => n.Lane).ToDictionary(g => g.Key, g => g.OrderBy(n => n.TimeMs).ToArray());
            var groups = windowPresses.GroupBy(k => k.Lane!.Value).ToArray();
            // Sweeps note-time offsets from -350 to 350 ms in 10 ms steps and keeps the best
            // count, so a constant delay between video and input still matches.
            for (var observationOffset = -350; observationOffset <= 350; observationOffset += 10)
            {
                var count = 0;
                foreach (var group in groups)
                {
                    if (!byLane.TryGetValue(group.Key, out var laneNotes)) continue;
                    var i = 0;
                    foreach (var press in group)
                    {
                        while (i < laneNotes.Length && laneNotes[i].TimeMs + observationOffset < press.TimeMs - 35) i++;
                        // Each note pairs with at most one press within ±35 ms. For example, a
                        // note at 1000 with offset 20 and a press at 1050 gives 1020, which lies
                        // in 1015..1085, so it matches.
                        if (i < laneNotes.Length && laneNotes[i].TimeMs + observationOffset <= press.TimeMs + 35) { i++; count++; }
                    }
                }
                best = Math.Max(best, count);
            }
            matched += best;
            // A strong window needs 30 matches, 30% of presses and 70% of notes; for example, 100
            // notes and 80 presses need a best of at least 70.
            if (best >= 30 && best >= windowPresses.Length * .30 && best >= block.Notes.Length * .70) strongIntervals++;
        }
        return new(strongIntervals > 0 && replay ? "Mixed" : strongIntervals > 0 ? "Live" : replay ? "Replay" : "Unknown",
            strongIntervals > 0 && replay ? "실제 입력 구간과 리플레이 화면 구간이 함께 있음" :
            strongIntervals > 0 ? "여러 레인의 노트 움직임과 물리 키 입력이 지속적으로 대응" :
            replay ? "리플레이 화면 표시 확인" : "자동 구분 근거 부족", matched, gameplayInputs);
    }

    /// <summary>
    /// Accumulates blocks in start order until a window reaches 30 notes or 45 s. A gap over 2 s, a
    /// lane-count change, an edge shift over 0.01 or a skipped block flushes the pending window
    /// first.
    /// </summary>
    static IEnumerable<VideoAnalysisBlock> MatchingWindows(VideoAnalysisBlock[] blocks, IReadOnlyList<RecordingKindEvidence> evidence)
    {
        VideoAnalysisBlock? pending = null;
        foreach (var block in blocks.OrderBy(b => b.StartMs))
        {
            var skip = block.Notes.Length == 0 || block.Lanes < 2 ||
                evidence.Any(e => e.Kind == "Replay" && e.TimeMs >= block.StartMs - 2000 && e.TimeMs <= block.EndMs + 2000);
            var split = pending is not null && (block.StartMs - pending.EndMs > 2000 ||
                block.Lanes != pending.Lanes || Math.Abs((block.Left ?? 0) - (pending.Left ?? 0)) > .01 ||
                Math.Abs((block.Right ?? 0) - (pending.Right ?? 0)) > .01);
            if (skip || split)
            {
                if (pending is not null) yield return pending;
                pending = null;
                if (skip) continue;
            }
            pending = pending is null ? block : pending with
            {
                EndMs = block.EndMs,
                Notes = [.. pending.Notes, .. block.Notes],
            };
            if (pending.Notes.Length >= 30 || pending.EndMs - pending.StartMs >= 45000)
            {
                yield return pending;
                pending = null;
            }
        }
        if (pending is not null) yield return pending;
    }
}
