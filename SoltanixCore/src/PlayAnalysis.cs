/*
 * Validates successive readings of a replay result table and records reviewed judgment snapshots.
 * Each valid reading is compared with the last saved one. Growing cumulative counts are saved with
 * the number of newly added notes. A song change, a rewind or a break in continuity starts a new
 * segment, but only after a second reading agrees with the first.
 */
namespace Soltanix.Core;

/// <summary>
/// 사용자가 검토한 화면을 명시 순서로 비교하기 위한 저장 레코드.
/// </summary>
public sealed record SavedReplayJudgments(
    string Id,
    string SessionId,
    ReplayJudgmentObservation Original,
    ReplayJudgmentObservation Observation,
    DateTimeOffset SavedAt,
    bool UserReviewed,
    bool SameScopeConfirmed)
{
    public string? RunId { get; init; }
    public int? Segment { get; init; }
    public double? ElapsedSeconds { get; init; }

    /// <summary>
    /// A valid observation that the user has reviewed gets one of two stored states, chosen by
    /// whether SessionId is null; any other record is marked as needing confirmation.
    /// </summary>
    public string State => UserReviewed && Observation.Validate().Length == 0
        ? SessionId == null
            ? "보관됨"
            : "연결됨"
        : "확인 필요";

    /// <summary>
    /// The segment and elapsed part appears only when RunId is set; for example, Segment 2 and
    /// ElapsedSeconds 3.456 render as "구간2 +3.5s · ".
    /// </summary>
    public string Label =>
        $"{SavedAt.ToLocalTime():MM-dd HH:mm:ss} · " +
        $"{(RunId == null ? "" : $"구간{Segment} +{ElapsedSeconds:F1}s · ")}" +
        $"{Observation.Song ?? "곡명 미인식"} · {State}";
}

/// <summary>음악 시간과 별개로 결과 화면 표의 누적 소비만 검증한다.</summary>
public sealed record ReplayTimelineStep(
    bool Save,
    int Segment,
    int? AddedNotes,
    string Message);

public sealed class ReplayTimeline
{
    /// <summary>
    /// Starts at 1 and grows only when Observe confirms a reset.
    /// </summary>
    public int Segment { get; private set; } = 1;
    private ReplayJudgmentObservation? previous;
    /// <summary>
    /// Holds a candidate reading that needs one more consistent reading before a new segment
    /// starts.
    /// </summary>
    private ReplayJudgmentObservation? pendingReset;
    private bool continuityBroken;

    /// <summary>표 캡처 실패·노트 미표시 화면 등 연속 관측을 끊는다.</summary>
    public void BreakContinuity()
    {
        pendingReset = null;
        // With nothing saved yet, the next valid reading is simply saved as the first, so no flag
        // is needed.
        if (previous != null) continuityBroken = true;
    }

    private static bool SameIdentity(
        ReplayJudgmentObservation a, ReplayJudgmentObservation b) =>
        ResultValueParser.Identity(a.Song ?? "") ==
        ResultValueParser.Identity(b.Song ?? "")
        && a.Difficulty == b.Difficulty && a.Level == b.Level && a.Keys == b.Keys;

    /// <summary>
    /// Zip pairs the bins only up to the shorter list; null LN counts compare false.
    /// </summary>
    private static bool Nondecreasing(
        ReplayJudgmentObservation a, ReplayJudgmentObservation b) =>
        a.Notes >= b.Notes
        && a.Bins.Zip(b.Bins).All(p => p.First.Count >= p.Second.Count)
        && a.LnKool >= b.LnKool && a.LnGood >= b.LnGood;

    public ReplayTimelineStep Observe(ReplayJudgmentObservation current)
    {
        if (current.Validate().Length > 0
            || string.IsNullOrWhiteSpace(current.Song)
            || current.Difficulty is not ("EZ" or "NM" or "HD" or "SHD")
            || current.Level is not (>= 1 and <= 30)
            || current.Keys is not (4 or 5 or 6 or 8)
            || current.LnKool is null || current.LnGood is null
            || current.SelectedThreshold is null
            || current.SelectedWithin is null
            || current.SelectedPercent is null)
        {
            // Clearing the candidate means a reset is confirmed only by two valid readings in a
            // row.
            pendingReset = null;
            return new ReplayTimelineStep(
                false, Segment, null,
                "표·곡 정보·LN TICK 미인식 · 다음 화면을 기다립니다.");
        }
        var added = current.Notes;
        if (previous is { } p)
        {
            // Previous 500 notes and current 120 stores 120 as the candidate; a following
            // same-song reading of 130 then moves to the next segment and saves with no added
            // count.
            if (!SameIdentity(p, current) || current.Notes < p.Notes || continuityBroken)
            {
                if (pendingReset is not null && SameIdentity(current, pendingReset)
                    && Nondecreasing(current, pendingReset))
                {
                    Segment++;
                    added = null;
                    pendingReset = null; continuityBroken = false;
                }
                else
                {
                    pendingReset = current;
                    return new ReplayTimelineStep(
                        false, Segment, null,
                        "되감기·곡 변경·수집 재개 확인 중 · 한 번 더 읽습니다.");
                }
            }
            else
            {
                pendingReset = null;
                if (!Nondecreasing(current, p))
                    return new ReplayTimelineStep(
                        false, Segment, null, "누적 개수가 줄어든 표 · 저장을 보류합니다.");
                // Previous 300 and current 320 give 20 added.
                added = current.Notes - p.Notes;
                // Only LN tick changes still count as progress and are saved.
                if (added == 0 && current.LnKool == p.LnKool && current.LnGood == p.LnGood)
                    return new ReplayTimelineStep(false, Segment, 0,
                        "변화 없음 · 재생을 기다립니다.");
            }
        }
        // Only saved readings become the comparison base.
        previous = current;
        return new ReplayTimelineStep(
            true, Segment, added,
            added is { } n ? $"새 노트 {n}개 · 누적 {current.Notes}개"
            : "곡 변경 또는 되감기 가능성 · 새 구간으로 보관");
    }
}

public sealed record ReplayComparisonRow(
    int ThresholdMs,
    int? GameWithin,
    int? GameTotal,
    double? GamePercent,
    int MeasuredWithin,
    int MeasuredTotal,
    double? MeasuredPercent,
    double? DifferencePoints);
