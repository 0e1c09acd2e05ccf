/*
 * Holds nine screen readings of a game result, each null when unreadable; Complete checks that all
 * nine are present, Fingerprint joins them with invariant formatting, and Validate gathers a
 * message for each failed check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltanix.Core;

// null = 판별불능(자동 분류 금지, 사용자 입력).
public sealed record GameResultValues(
    int? Score,
    double? Accuracy,
    int? Kool,
    int? Cool,
    int? Good,
    int? Miss,
    int? Fail,
    int? TotalNotes,
    int? MaxCombo)
{
    // 모든 값을 읽었는지.
    public bool Complete =>
        Score is not null && Accuracy is not null && Kool is not null && Cool is not null &&
        Good is not null && Miss is not null && Fail is not null &&
        TotalNotes is not null && MaxCombo is not null;

    // 같은 상황(점수·판정 수 조합)이면 같은 값.
    public string Fingerprint =>
        FormattableString.Invariant($"{Score}|{Accuracy}|{Kool}|{Cool}|{Good}|{Miss}|{Fail}|{TotalNotes}|{MaxCombo}");

    // 범위·합계 무결성. 빈 배열이면 통과.
    public string[] Validate()
    {
        var issues = new List<string>();

        if (!Complete) issues.Add("읽지 못한 값이 있습니다.");

        // Null values skip these checks. NaN fails neither comparison, so the IsFinite test is
        // what rejects it.
        if ((Score is int s && (s is < 0 or > 10_000_000)) ||
            (Accuracy is double a && (a is < 0 or > 100)) ||
            (Accuracy is double accuracy && !double.IsFinite(accuracy)))
            issues.Add("점수 또는 정확도 범위를 확인하세요.");

        // A null count does not match the relational pattern, so only read counts are
        // range-checked.
        if (new int?[] { Kool, Cool, Good, Miss, Fail, TotalNotes, MaxCombo }.Any(n => n is < 0 or > 1_000_000))
            issues.Add("판정 수 범위를 확인하세요.");

        if (Kool is { } k && Cool is { } c && Good is { } g && Miss is { } m && Fail is { } f && TotalNotes is { } tn)
        {
            // Summing in long keeps large counts from overflowing int; for example 900+50+30+15+5
            // equals TOTAL NOTES 1000 and passes.
            if ((long)k + c + g + m + f != tn) issues.Add("판정 수 합계와 TOTAL NOTES가 다릅니다.");
        }
        if (MaxCombo is { } mc && TotalNotes is { } totalNotes && mc > totalNotes)
            issues.Add("MAX COMBO가 TOTAL NOTES보다 큽니다.");

        // An empty array means every check passed.
        return issues.ToArray();
    }
}
