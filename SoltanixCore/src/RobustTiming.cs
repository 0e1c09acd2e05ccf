/*
 * Splits timing samples into typical timing and large deviations with a fence built from the
 * median absolute deviation. Non-finite samples are counted and dropped, the rest sorted by
 * crossing time. Deviating samples form time-contiguous runs reported as breakdowns. Typical
 * statistics come only when enough samples remain and spread is small.
 */
using System;
using System.Linq;

namespace Soltanix.Core;

public sealed record TimingBreakdown(double StartMs, double EndMs, int Samples, double MedianMs);
public sealed record RobustTimingReport(TimingStatistics Overall, TimingStatistics? Typical, long[] SeparatedTrackIds, TimingBreakdown[] Breakdowns, double? FenceMs, int InvalidSamples, string Status);

public static class RobustTiming
{
    public const string Version="mad-v1";
    public static RobustTimingReport Analyze(System.Collections.Generic.IEnumerable<TimingSample> source)
    {
        var all=source.ToArray();var valid=all.Where(s=>double.IsFinite(s.DeltaMs)&&double.IsFinite(s.CrossingMs)).OrderBy(s=>s.CrossingMs).ToArray();
        var overall=Statistics.Calculate(valid);var invalid=all.Length-valid.Length;
        // Under 20 valid samples, only overall statistics are returned, with no fence or
        // breakdowns.
        if(valid.Length<20)return new(overall,null,Array.Empty<long>(),Array.Empty<TimingBreakdown>(),null,invalid,"표본 부족 · 20개부터 평소 타이밍을 구분합니다.");
        // The fence is 4.4478×MAD with a 20 ms floor: MAD 10 gives 44.478 ms, MAD 3 gives 20.
        var fence=Math.Max(20,4.4478*overall.Mad!.Value);var center=overall.Median!.Value;
        var deviated=valid.Where(s=>Math.Abs(s.DeltaMs-center)>fence).ToArray();
        var retained=valid.Where(s=>Math.Abs(s.DeltaMs-center)<=fence).ToArray();
        var breakdowns=new System.Collections.Generic.List<TimingBreakdown>();
        var run=new System.Collections.Generic.List<TimingSample>();
        void Flush(){if(run.Count>=3)breakdowns.Add(new(run[0].CrossingMs,run[^1].CrossingMs,run.Count,Statistics.Calculate(run).Median!.Value));run.Clear();}
        foreach(var sample in valid){
            // A sample inside the fence ends the current deviated run.
            if(Math.Abs(sample.DeltaMs-center)<=fence){Flush();continue;}
            // A gap over 1000 ms between deviated samples starts a new run; Flush discards runs
            // under three samples.
            if(run.Count>0&&sample.CrossingMs-run[^1].CrossingMs>1000)Flush();
            run.Add(sample);
        }
        Flush();
        // Requires at least 20 retained samples, at most 25% deviated and overall MAD no more than
        // 20.
        var typical=retained.Length>=20&&deviated.Length<=valid.Length*.25&&overall.Mad<=20?Statistics.Calculate(retained):null;
        return new(overall,typical,deviated.Select(s=>s.TrackId).ToArray(),breakdowns.ToArray(),fence,invalid,typical is null?"흔들림이 넓거나 남은 표본이 부족해 평소 평균을 보류합니다.":"큰 이탈을 분리한 평소 타이밍 · 전체 성적은 원본 기준");
    }
}
