/*
 * Plain records for notes seen in video, judgment text spans, and a per-pattern summary row whose
 * properties turn its counts into display text.
 */
namespace Soltanix.Core;

public sealed record VideoNote(long Id, int Lane, double TimeMs, double UncertaintyMs);
public sealed record VideoJudgment(double StartMs, double EndMs, string Grade);

/// <summary>
/// ReviewSignals counts only the GOOD/MISS/FAIL spans among NearbyJudgments, so it never exceeds
/// it.
/// </summary>
public sealed record VideoPatternRow(string Kind, int Occurrences, int Notes, int NearbyJudgments, int ReviewSignals)
{
    public string Evidence => $"{Occurrences}회 · 관측 노트 {Notes}개";
    public string Timing => $"인근 판정 표시 {NearbyJudgments}구간 · GOOD/MISS/FAIL 표시 {ReviewSignals}구간";
    public string Pace => "화면 통과 시점 기준 · 개별 노트 판정 대응은 아님";
    public string Confidence => "영상 관측";
}
