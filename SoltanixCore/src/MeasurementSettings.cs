/*
 * Tunable capture-region, lane, detection and timing settings held as an immutable record with
 * defaults; Validate checks them together before use and throws ArgumentException at the first
 * group that fails.
 */
using System;
using System.Linq;

namespace Soltanix.Core;

public sealed record MeasurementSettings
{
    public NormalizedRect Gear { get; init; } = new(0.32, 0.1, 0.36, 0.8);
    public double JudgmentY { get; init; } = 0.85;
    public int LaneCount { get; init; } = 4;
    public int[] VirtualKeys { get; init; } = { 0x44, 0x46, 0x4A, 0x4B };
    public JudgmentAnchor Anchor { get; init; }
    public int BrightnessThreshold { get; init; } = 170;
    public double MinimumRowCoverage { get; init; } = 0.48;
    public int MaxNoteHeight { get; init; } = 28;
    public double MatchWindowMs { get; init; } = 100;
    public double MaxFrameGapMs { get; init; } = 50;
    public double MaxExtrapolationMs { get; init; } = 35;
    public bool CalibrationConfirmed { get; init; }
    public TimingAlignmentProfile? TimingAlignment { get; init; }

    public void Validate()
    {
        // Summing the five values lets one IsFinite check catch a NaN or infinity in any of them;
        // the gear rectangle must fit the unit square, be wider and taller than 0.02, and hold the
        // judgment line strictly inside its vertical span, as with the defaults 0.1 < 0.85 < 0.9.
        if (!double.IsFinite(Gear.X + Gear.Y + Gear.Width + Gear.Height + JudgmentY) ||
            Gear.X < 0 || Gear.Y < 0 || Gear.Width <= .02 || Gear.Height <= .02 ||
            Gear.X + Gear.Width > 1 || Gear.Y + Gear.Height > 1 || JudgmentY <= Gear.Y || JudgmentY >= Gear.Y + Gear.Height)
            throw new ArgumentException("Gear 범위와 판정선은 화면 안에 있어야 합니다.");
        // There must be exactly one distinct key per lane, each from 1 to 254.
        if (LaneCount is not (4 or 5 or 6 or 8) || VirtualKeys.Length != LaneCount ||
            VirtualKeys.Distinct().Count() != LaneCount || VirtualKeys.Any(k => k is <= 0 or > 254))
            throw new ArgumentException("레인 수와 서로 다른 키 매핑을 확인하세요.");
        if (BrightnessThreshold is < 1 or > 254 || MinimumRowCoverage <= 0 || MinimumRowCoverage > 1 ||
            MaxNoteHeight < 2 || !double.IsFinite(MatchWindowMs + MaxFrameGapMs + MaxExtrapolationMs) ||
            MatchWindowMs <= 0 || MatchWindowMs > 500 || MaxFrameGapMs <= 0 || MaxFrameGapMs > 250 ||
            MaxExtrapolationMs < 0 || MaxExtrapolationMs > 100)
            throw new ArgumentException("검출 및 시간 설정이 허용 범위를 벗어났습니다.");
        // This runs last, so Matches only sees settings that passed the range checks; a profile is
        // rejected when Matches returns false.
        if (TimingAlignment is not null && !TimingAlignment.Matches(this))
            throw new ArgumentException("현재 설정과 다른 타이밍 보정값입니다. 다시 보정하세요.");
    }
}
