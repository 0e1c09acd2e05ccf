/*
 * Checks whether a replay's judgment table can be compared with a live measurement session, and
 * builds per-threshold rows of game versus measured percentages. Calculate gathers reasons from
 * validation, scope confirmation, session source, identity and sample count; only with no reasons
 * does a row carry a difference.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Soltanix.Core;
public sealed record ReplayComparison(bool Comparable, string[] Reasons, ReplayComparisonRow[] Rows);
public static class ReplayJudgmentComparison
{
    public static string[] IdentityIssues(ReplayJudgmentObservation replay, SessionMetadata session)
    {
        var issues=new List<string>();
        if (string.IsNullOrWhiteSpace(replay.Song) || ResultValueParser.Identity(replay.Song) != ResultValueParser.Identity(session.Song)) issues.Add("곡명이 일치하지 않습니다.");
        // Chart text must read like "HD Lv.12" or "SHD 9"; the difficulty is compared
        // case-insensitively and the level as an integer.
        var match=Regex.Match(session.Chart,@"^\s*(SHD|HD|NM|EZ)\s*(?:Lv\.?\s*)?(\d{1,2})\s*$",RegexOptions.IgnoreCase);
        if (!match.Success || !string.Equals(match.Groups[1].Value,replay.Difficulty,StringComparison.OrdinalIgnoreCase) || !int.TryParse(match.Groups[2].Value,out var level) || level!=replay.Level) issues.Add("난이도·레벨이 일치하지 않습니다.");
        if (replay.Keys != session.Settings.LaneCount) issues.Add("키 모드가 일치하지 않습니다.");
        return issues.ToArray();
    }
    public static ReplayComparison Calculate(ReplayJudgmentObservation replay, SessionMetadata session, IReadOnlyList<TimingSample> samples, bool sameScopeConfirmed)
    {
        var reasons=replay.Validate().ToList();
        if (!sameScopeConfirmed) reasons.Add("같은 플레이·구간·단타 대상임을 먼저 확인하세요.");
        if (session.Source!="Live") reasons.Add("실제 플레이의 측정 기록을 선택하세요.");
        reasons.AddRange(IdentityIssues(replay,session));
        var finiteSamples=samples.Where(s=>double.IsFinite(s.DeltaMs)).ToArray();
        // This also fails when there are no samples or any sample has a non-finite delta.
        if (finiteSamples.Length==0 || finiteSamples.Length!=samples.Count || finiteSamples.Length!=replay.Notes) reasons.Add("게임 표의 노트 수와 유효 측정 표본 수가 다릅니다.");
        var comparable=reasons.Count==0;
        int[] thresholds=[5,10,15,20,22,30,40];
        // Standard thresholds plus the selected one (default 22) are deduplicated, sorted and kept
        // to 1–40; a selection of 25 gives eight rows, while 50 is dropped.
        var rows=thresholds.Append(replay.SelectedThreshold ?? 22).Distinct().Order().Where(t=>t is >=1 and <=40).Select(threshold=>{
            // Only a bin whose upper bound equals the threshold exactly supplies a count.
            var cumulative=replay.Bins.FirstOrDefault(b=>b.UpperMs==threshold)?.Cumulative;
            var gamePercent=cumulative is null || !(replay.Notes>0) ? (double?)null : 100.0*cumulative.Value/replay.Notes!.Value;
            // Inclusive by absolute delta: 2 of 3 samples within gives 66.67 percent.
            var measuredWithin=finiteSamples.Count(s=>Math.Abs(s.DeltaMs)<=threshold);
            var measuredPercent=finiteSamples.Length==0 ? (double?)null : 100.0*measuredWithin/finiteSamples.Length;
            // The difference is measured minus game.
            return new ReplayComparisonRow(threshold,cumulative,replay.Notes,gamePercent,measuredWithin,finiteSamples.Length,measuredPercent,comparable && gamePercent is not null && measuredPercent is not null ? measuredPercent-gamePercent : null);
        }).ToArray();
        return new(comparable,reasons.Distinct().ToArray(),rows);
    }
}
