/*
 * Holds the rules a live recording session runs on: per-lane key profile settings, a gate that
 * accepts an end-of-game OCR result only after two samples agree, a timer that ends recording when
 * the game window goes away or stays in the background, and chart labels built from OCR'd HUD
 * text. RecordedResultGate keeps all of its state in an immutable RecordedResultConfirmation,
 * which can be restored, and NextDelayMs tells the caller when to sample next. Chart identities
 * flow from FromHud into Consolidate and then Format, which merges repeated sightings of one chart
 * into a single label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Soltanix.Core;

/// <summary>
/// Profiles is keyed by lane count, and Validate requires each key to equal its profile's
/// LaneCount.
/// </summary>
public sealed record PlayerKeyProfiles(int ActiveMode, Dictionary<int, PlayerKeyProfile> Profiles)
{
    public string RecordingKind { get; init; } = "Auto";
    public int TargetFrameRate { get; init; } = RecordingFrameRates.Default;

    /// <summary>
    /// Checks run in this order: frame rate, then mode, dictionary and kind, then each profile in
    /// turn. The first failure throws ArgumentException, and a null dictionary is rejected before
    /// it is iterated.
    /// </summary>
    public void Validate()
    {
        if (!RecordingFrameRates.IsSupported(TargetFrameRate))
            throw new ArgumentException("녹화 프레임은 60·120·240·300 중 선택하세요.");
        if (ActiveMode is not (4 or 5 or 6 or 8) || Profiles is null || RecordingKind is not ("Auto" or "Live" or "Replay"))
            throw new ArgumentException("키 모드 설정을 확인하세요.");
        foreach (var (lanes, profile) in Profiles)
        {
            if (profile is null) throw new ArgumentException("키 설정이 비어 있습니다.");
            profile.Validate();
            if (lanes != profile.LaneCount)
                throw new ArgumentException("키 모드와 레인 수가 다릅니다.");
        }
    }

    /// <summary>
    /// Builds a new dictionary from each entry's Snapshot(), so this record's dictionary is left
    /// unchanged. The given profile replaces any entry with the same lane count and becomes the
    /// active mode.
    /// </summary>
    public PlayerKeyProfiles WithProfile(PlayerKeyProfile profile)
    {
        profile.Validate();
        var all = Profiles.ToDictionary(p => p.Key, p => p.Value.Snapshot());
        all[profile.LaneCount] = profile.Snapshot();
        return this with { ActiveMode = profile.LaneCount, Profiles = all };
    }
}

public sealed record RecordedResult(double TimeMs, ResultObservation Observation);

/// <summary>
/// A RetryUntilMs of zero means no retry window is open.
/// </summary>
public sealed record RecordedResultConfirmation(RecordedResult? Pending, double RetryUntilMs, double LastTimeMs);

/// <summary>두 독립 스크린샷의 값이 같을 때만 실제 게임 종료 OCR을 수락합니다.
/// 없던 결과를 만들거나 이전 화면을 재사용하지 않으며, 한 번 받은 결과는 새 타임스탬프가 올 때까지 갱신하지 않습니다.</summary>
public sealed class RecordedResultGate(RecordedResultConfirmation? restored = null)
{
    /// <summary>
    /// Starting LastTimeMs at -1 lets a first sample at time 0 pass the timestamp check.
    /// </summary>
    public RecordedResultConfirmation State { get; private set; } = restored ?? new(null, 0, -1);

    /// <summary>
    /// Sampling runs every 250 ms while a candidate awaits confirmation or the retry window is
    /// open, and every 2000 ms otherwise.
    /// </summary>
    public double NextDelayMs => State.Pending is not null || State.LastTimeMs < State.RetryUntilMs ? 250 : 2000;
    /// <summary>
    /// Clears the pending candidate and the retry window but records timeMs, so only later samples
    /// are considered.
    /// </summary>
    public void Break(double timeMs) => State = new(null, 0, timeMs);

    public RecordedResult? Observe(double timeMs, ResultObservation? result)
    {
        // Non-finite or non-increasing timestamps are ignored and leave the state untouched.
        if (!double.IsFinite(timeMs) || timeMs <= State.LastTimeMs) return null;
        // Any non-null observation, even an invalid one, pushes the retry window to timeMs+2000,
        // while a null observation keeps the current window.
        var retryUntil = result is null ? State.RetryUntilMs : timeMs + 2000;
        if (result is null || string.IsNullOrWhiteSpace(result.Song) || result.Values.Validate().Length > 0)
        {
            State = new(null, retryUntil, timeMs); return null;
        }
        var candidate = new RecordedResult(timeMs, result);
        // The pending sample must be 100–2500 ms older and have the same fingerprint. For example,
        // pending at 1000 and a match at 1300 confirm and return the newer sample, while a match
        // at 3600 only replaces the pending one.
        var confirmed = State.Pending is { } p && timeMs - p.TimeMs is >= 100 and <= 2500
            && p.Observation.Fingerprint == result.Fingerprint;
        State = confirmed ? new(null, 0, timeMs) : new(candidate, retryUntil, timeMs);
        return confirmed ? candidate : null;
    }
}

/// <summary>게임 창이 사라지면 즉시 녹화를 끝낸다. 게임 창이 전경이 아닌 상태가 2초 이어져도 끝내며,
/// 다시 전경이 되면 그 시간은 초기화된다.</summary>
public sealed class RecordingContinuity
{
    private double? backgroundSince;
    public bool ShouldFinish(double nowMs, bool windowExists, bool foreground)
    {
        if (!windowExists) return true;
        if (foreground) { backgroundSince = null; return false; }
        // Only the first background timestamp is stored. If it is first seen at 5000, calls return
        // false until nowMs reaches 7000.
        var since = backgroundSince ??= nowMs;
        return nowMs - since >= 2000;
    }
}


public static class RecordingFrameRates
{
    public const int Default = 60;
    public const int Maximum = 300;
    public static bool IsSupported(int fps) => fps is 60 or 120 or 240 or 300;
}

public sealed record RecordingChartIdentity(string Game, string? Song, string? Difficulty, int? Level, string? Kind)
{
    public string Label => $"{Game} / {Song ?? "곡명 미인식"} / {Difficulty ?? "난이도 미인식"} / {(Level.HasValue ? "Lv." + Level.Value : "레벨 미인식")} / {KindLabel(Kind)}";
    public static string KindLabel(string? kind) => kind switch
    {
        "Live" => "실플레이",
        "Replay" => "리플레이",
        "Mixed" => "실플레이·리플레이",
        "Example" => "예제·검증",
        _ => "종류 확인 필요",
    };

    /// <summary>
    /// Kind becomes Mixed if any entry says Mixed or more than one of Live, Replay and Example
    /// appears, including entries with no song. Otherwise it is the single kind found or
    /// fallbackKind, and other kind values are ignored.
    /// </summary>
    public static string Format(IEnumerable<RecordingChartIdentity> source, string fallbackGame, string fallbackKind)
    {
        var all = source.ToArray();
        var charts = Consolidate(all);
        var kinds = all.Select(c => c.Kind).Where(k => k is "Live" or "Replay" or "Example").Distinct().ToArray();
        var kind = all.Any(c => c.Kind == "Mixed") || kinds.Length > 1 ? "Mixed" : kinds.SingleOrDefault() ?? fallbackKind;
        if (charts.Length == 0) return new RecordingChartIdentity(fallbackGame, null, null, null, kind).Label;
        if (charts.Length == 1) return (charts[0] with { Kind = kind }).Label;
        return $"{fallbackGame} / 여러 곡·채보 ({charts.Length}) / 여러 난이도 / 여러 레벨 / {KindLabel(kind)}";
    }

    /// <summary>실행·정답·세션·선택화면이 같은 채보를 각각 적은 경우도 하나로 집계한다.
    /// 곡명 없는 설정 화면은 다른 채보의 선택으로 해석하지 않는다.</summary>
    public static RecordingChartIdentity[] Consolidate(IEnumerable<RecordingChartIdentity> source)
    {
        // Entries with a song are grouped by game, normalized song identity, difficulty and level,
        // keeping the first entry of each group.
        var distinct = source.Where(c => !string.IsNullOrWhiteSpace(c.Song))
            .GroupBy(c => $"{c.Game.ToUpperInvariant()}|{ResultValueParser.Identity(c.Song!)}|{c.Difficulty?.ToUpperInvariant()}|{c.Level}")
            .Select(g => g.First()).ToArray();
        // An entry is then dropped when another entry of the same game and song agrees with what
        // it has and fills in a missing difficulty or level. For example, (EZ2ON, X, null, null)
        // is dropped when (EZ2ON, X, HD, 12) exists.
        return distinct.Where(c => !distinct.Any(other =>
            string.Equals(c.Game, other.Game, StringComparison.OrdinalIgnoreCase) &&
            ResultValueParser.Identity(c.Song!) == ResultValueParser.Identity(other.Song!) &&
            (string.IsNullOrWhiteSpace(c.Difficulty) || string.Equals(c.Difficulty, other.Difficulty, StringComparison.OrdinalIgnoreCase)) &&
            (c.Level is null || c.Level == other.Level) &&
            ((string.IsNullOrWhiteSpace(c.Difficulty) && !string.IsNullOrWhiteSpace(other.Difficulty)) || (c.Level is null && other.Level is not null)))).ToArray();
    }

    /// <summary>전체화면 좌하단 설정 선택 문구만 신뢰한다. 배경 숫자 장식이나 곡 목록 가사는 곡명으로 세지 않는다.</summary>
    public static RecordingChartIdentity? FromHud(ScreenText text, string kind)
    {
        // The mode word must lie left of 0.36 and below 0.70 in normalized bounds, for example
        // "4K" or "· 8K".
        var mode = text.Words.FirstOrDefault(w => w.Bounds.X < 0.36 && w.Bounds.Y > 0.70 &&
            Regex.IsMatch(w.Text, @"^[·•\s]*[4568]K$", RegexOptions.IgnoreCase));
        if (mode is null) return null;
        // Words whose vertical centers are within 0.010 of the mode word are joined left to right,
        // then searched for a difficulty code followed by one or two digits.
        var levelMatch = Regex.Match(string.Join(" ", text.Words
            .Where(w => w.Bounds.X < 0.36 && Math.Abs(CenterY(w) - CenterY(mode)) < .010)
            .OrderBy(w => w.Bounds.X).Select(w => w.Text)),
            @"\b(SHD|HD|NM|EZ)\s*[·•]?\s*(\d{1,2})\b", RegexOptions.IgnoreCase);
        if (!levelMatch.Success || !int.TryParse(levelMatch.Groups[2].Value, out var level) || level is < 1 or > 30) return null;
        // The song is taken from words between x 0.02 and 0.36 whose centers sit 0.009–0.035 above
        // the mode row.
        var song = string.Join(" ", text.Words.Where(w => w.Bounds.X > .02 && w.Bounds.X + w.Bounds.Width < .36 &&
            CenterY(w) > CenterY(mode) - .035 && CenterY(w) < CenterY(mode) - .009).OrderBy(w => w.Bounds.X).Select(w => w.Text)).Trim();
        // Rejects results shorter than two characters or with no letter, which filters out
        // decorative digits.
        if (song.Length < 2 || !song.Any(char.IsLetter)) return null;
        return new("EZ2ON", song, levelMatch.Groups[1].Value.ToUpperInvariant(), level, kind);
    }
    internal static double CenterY(ScreenWord w) => w.Bounds.Y + w.Bounds.Height / 2;
}

public sealed record RecordingKindEvidence(double TimeMs, string Kind, string Reason);
