/*
 * Holds one recognized replay timing table of forty 1 ms bins, plus note and LN tick totals and a
 * selected threshold, and checks that these agree. FromCumulative builds the bins from a
 * cumulative column, Validate cross-checks them, and Fingerprint gives a string key over the
 * parsed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltanix.Core;

public sealed record ReplayJudgmentBin(int UpperMs, int? Count, int? Cumulative, string Raw);

public sealed record ReplayJudgmentObservation(ReplayJudgmentBin[] Bins, int? Notes, int? LnKool, int? LnGood, int? SelectedThreshold, int? SelectedWithin, double? SelectedPercent, string? Song, string? Difficulty, int? Level, int? Keys, DateTimeOffset RecognizedAt, string Source, Dictionary<string, string> RawFields, Dictionary<string, NormalizedRect> Regions)
{
    /// <summary>
    /// Covers song identity and every parsed number but not RecognizedAt, Source, RawFields or
    /// Regions, so two readings of the same result give the same string.
    /// </summary>
    public string Fingerprint => $"{ResultValueParser.Identity(Song??"")}|{Difficulty}|{Level}|{Keys}|{Notes}|{LnKool}|{LnGood}|{SelectedThreshold}|{SelectedWithin}|{SelectedPercent}|{string.Join(";", Bins.Select(b=>$"{b.UpperMs}:{b.Count}:{b.Cumulative}"))}";
    /// <summary>
    /// previous takes each bin's cumulative, so after a null cumulative the next bin's order and
    /// sum comparisons are false and only the unread bin is reported. For example, cumulatives 3
    /// then 5 require a count of 2.
    /// </summary>
    public string[] Validate(){ var issues=new List<string>(); if(Bins.Length!=40 || !Bins.Select(b=>b.UpperMs).SequenceEqual(Enumerable.Range(1,40))) issues.Add("1~40ms의 표 행을 모두 확인하세요."); int? previous=0; foreach(var bin in Bins){ if(bin.Count==null||bin.Cumulative==null) issues.Add($"{bin.UpperMs}ms 값을 읽지 못했습니다."); if(bin.Count is < 0 or > 1_000_000 || bin.Cumulative is < 0 or > 1_000_000 || bin.Cumulative < previous) issues.Add($"{bin.UpperMs}ms의 개수/누계를 확인하세요."); if(previous!=null&&bin.Count!=null&&bin.Cumulative!=null&&previous+bin.Count!=bin.Cumulative) issues.Add($"{bin.UpperMs}ms의 개수와 누계가 다릅니다."); previous=bin.Cumulative; }
        if(Notes==null) issues.Add("표에 포함된 노트 수를 읽지 못했습니다."); if(Notes is < 0 or > 1_000_000 || previous>Notes) issues.Add("40ms 누계보다 전체 노트 수가 작습니다.");
        if(LnKool is < 0 or > 1_000_000 || LnGood is < 0 or > 1_000_000) issues.Add("LN TICK 개수를 확인하세요."); if(SelectedWithin is < 0 or > 1_000_000 || SelectedWithin>Notes) issues.Add("선택 기준의 처리 수가 노트 수 범위를 벗어났습니다.");
        // The percent must match SelectedWithin/Notes within 0.15 points; for example, 150 of 400
        // notes gives 37.5.
        if(Notes==0&&SelectedPercent.HasValue&&SelectedPercent!=0) issues.Add("노트가 0개일 때 비율을 확인하세요."); if(SelectedThreshold is int threshold) { var bin=Bins.FirstOrDefault(b=>b.UpperMs==threshold); if(bin==null || (SelectedWithin is {} within && bin.Cumulative is {} cumulative && within!=cumulative)) issues.Add("선택된 기준의 처리 수와 표 누계가 다릅니다."); if(SelectedPercent is < 0 or > 100 || (SelectedPercent is {} pct && (!double.IsFinite(pct) || (Notes>0 && SelectedWithin is not null && Math.Abs(100.0*SelectedWithin.Value/Notes.Value-pct)>.15)))) issues.Add("선택된 기준의 비율을 확인하세요."); }
        return issues.Distinct().ToArray(); }
    /// <summary>
    /// Count is the difference from the previous cumulative, so [3,5,null,9] gives counts 3, 2,
    /// null, null. When raw is given, it must be at least as long as cumulative.
    /// </summary>
    public static ReplayJudgmentBin[] FromCumulative(IReadOnlyList<int?> cumulative, IReadOnlyList<string>? raw=null) => cumulative.Select((value,i)=>new ReplayJudgmentBin(i+1,value!=null&&(i==0||cumulative[i-1]!=null)?value.Value-(i==0?0:cumulative[i-1].Value):null,value,raw==null?"":raw[i])).ToArray();
}
