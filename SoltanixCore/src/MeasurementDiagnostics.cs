/*
 * Immutable snapshot of measurement counts, with a rejected-track total, a match percentage and a
 * Korean hint chosen from the counts.
 */
namespace Soltanix.Core;

public sealed record MeasurementDiagnostics(int DetectedCandidates, int Crossings, int Inputs, int Matched,
    int PendingNotes, int PendingInputs, int NoInputNotes, int AmbiguousNotes, int UnmatchedInputs,
    int GapTracks, int ShortTracks, int UnstableTracks, int UnreachedTracks,
    int GapResets, int AccumulatedFrames, int ExtrapolatedSamples)
{
    public int[] LaneInputs { get; init; } = [];
    public int RejectedTracks => GapTracks + ShortTracks + UnstableTracks + UnreachedTracks;
    /// <summary>
    /// Null when Crossings is zero; for example, 45 matched of 60 gives 75.0.
    /// </summary>
    public double? NoteMatchPercent => Crossings != 0 ? 100.0 * Matched / Crossings : null;

    /// <summary>
    /// The first true check wins, so any match beats every other hint; Inputs 0 is reported even
    /// when no candidates were detected.
    /// </summary>
    public string Guidance => Matched > 0
        ? "대응된 표본만 통계에 사용합니다. 미대응 수는 게임 MISS나 정확도가 아닙니다."
        : Inputs == 0 ? "입력이 없습니다. 게임 창을 전경에 두고 레인 키 매핑을 확인하세요."
        : DetectedCandidates == 0 ? "노트 후보가 없습니다. 레인 영역·밝기 기준·노트 스킨을 확인하세요."
        : Crossings == 0 ? "판정선 통과를 확인하지 못했습니다. 판정선·노트 기준점·제외 궤적을 확인하세요."
        : AmbiguousNotes > 0 ? "입력 대응이 모호해 제외했습니다. 낮은 밀도의 단타 구간으로 먼저 확인하세요."
        : NoInputNotes > 0 ? "통과 시점 근처에 같은 레인의 입력이 없습니다. 키 매핑·판정선·기준점을 확인하세요."
        : "노트와 입력의 대응을 기다리는 중입니다.";
}
