/*
 * Tests the calibration steps: mapping viewport clicks to a gear rectangle and judgment line,
 * reading the game's timing and count text, validating the two on-screen display regions, and
 * fitting the judgment line and input bias from four blocks of keystrokes. Blocks builds
 * keystrokes from a known line and bias, so each fit can be checked against the values that made
 * it.
 */
using System.Globalization;
using Soltanix.Core;
using static SoltanixCore.Tests.Kit;

namespace SoltanixCore.Tests;

public class CalibrationTests
{
    // Ten keys 800 ms apart whose note sat at trueY + velocity * (mean + bias): the four blocks go slow, fast, slow, fast.
    static AverageTimingBlock[] Blocks(double trueY, double bias, double[]? means = null, double slow = .0004, double fast = .0007, int count = 10, double shift = 0)
    {
        means ??= [12, -9, 23, -16];
        return means.Select((mean, index) =>
        {
            var velocity = index % 2 == 0 ? slow : fast;
            // Keys land on lane 0 at 0, 800, 1600 ms and so on, with ids from 1; shift moves only
            // the fourth block, so that block alone can disagree with the fit made from the
            // others.
            var keys = Enumerable.Range(0, count).Select(i => new CalibrationKeystroke(i + 1, 0, i * 800, trueY + velocity * (mean + bias + (index == 3 ? shift : 0)), velocity, .1)).ToArray();
            // The format always writes a sign, e.g. 12 gives "+12ms" and -9 gives "-9ms"; the
            // parser tests below show it rejects unsigned non-zero values.
            var raw = mean.ToString("+0;-0", CultureInfo.InvariantCulture) + "ms";
            return new AverageTimingBlock($"b{index}", 640, 480, 0, keys, GameTimingParser.Offset(raw)!.Value, raw, true, true, GameTimingParser.Count(count.ToString())!.Value);
        }).ToArray();
    }

    [Fact]
    public void DraggedGearClickedLineAndFourBlocksGiveAnAlignedSetting()
    {
        var viewport = ImageViewport.Fit(800, 700, 640, 480);
        // 640x480 into 800x700 scales by min(1.25, 1.458) = 1.25 to 800x600, leaving (700 - 600) /
        // 2 = 50 px above and below.
        Assert.Equal(new ImageViewport(0, 50, 800, 600), viewport);
        var gear = CalibrationGeometry.SelectGear(new MeasurementSettings(), viewport.Normalize(720, 590)!.Value, viewport.Normalize(80, 80)!.Value);
        // Point (720, 590) normalizes to ((720 - 0) / 800, (590 - 50) / 600) = (.9, .9) and (80,
        // 80) to (.1, .05), so the gear spans .8 by .85.
        Assert.Equal((.1, .05, .8, .85, .85), (gear.Gear.X, gear.Gear.Y, Math.Round(gear.Gear.Width, 9), Math.Round(gear.Gear.Height, 9), gear.JudgmentY));
        // The synthetic game draws its judgment line at .84 of the height.
        var line = NoteDetector.FindJudgmentLine(SyntheticSession.Frame(0, []), gear.Gear)!.Value;
        // The line's Y is the found pixel row over the frame height, here row 403 of 480.
        Assert.Equal(403 / 480.0, line.Y);
        var settings = CalibrationGeometry.SelectLine(gear, new NormalizedPoint(.5, line.Y));
        // Notes are placed .01 above the chosen line with a 5 ms bias; the next checks recover
        // both to eight decimals.
        var fit = AverageTimingCalibrationSolver.Fit(settings, Blocks(settings.JudgmentY - .01, 5));
        Assert.True(fit.Accepted, fit.Message);
        Assert.Equal(settings.JudgmentY - .01, fit.JudgmentY!.Value, 8);
        Assert.Equal(5, fit.InputBiasMs!.Value, 8);
        var aligned = settings with { JudgmentY = fit.JudgmentY.Value };
        (aligned with { TimingAlignment = Alignment(aligned, fit.InputBiasMs.Value) }).Validate();
    }

    [Fact]
    public void GearAndLineSelectionResetCalibrationAndStayInside()
    {
        var plain = new MeasurementSettings { CalibrationConfirmed = true };
        var confirmed = plain with { TimingAlignment = Alignment(plain, 4) };
        var moved = CalibrationGeometry.SelectGear(confirmed, new(.2, .1), new(.6, .5));
        // The new line sits 93% of the way down the new gear, .1 + .4 * .93 = .472, and the
        // earlier confirmation and alignment are cleared.
        Assert.Equal((.1 + .4 * .93, false), (moved.JudgmentY, moved.CalibrationConfirmed));
        Assert.Null(moved.TimingAlignment);
        // A gear only .01 wide is refused.
        Assert.Throws<ArgumentException>(() => CalibrationGeometry.SelectGear(confirmed, new(.2, .1), new(.21, .5)));
        Assert.Throws<ArgumentException>(() => CalibrationGeometry.SelectLine(confirmed, new(.1, .8)));
        Assert.Throws<ArgumentException>(() => CalibrationGeometry.SelectLine(confirmed, new(double.NaN, .8)));
        Assert.Throws<ArgumentException>(() => CalibrationGeometry.SelectLine(confirmed, new(.5, .05)));
        Assert.False(CalibrationGeometry.SelectLine(confirmed, new(.5, .8)).CalibrationConfirmed);
        var gear = new NormalizedRect(.1, .05, .8, .9);
        // A blank frame, a dark strip at the line's height and a strip at .3 all yield no line.
        Assert.Null(NoteDetector.FindJudgmentLine(Frame(640, 480), gear));
        Assert.Null(NoteDetector.FindJudgmentLine(Frame(640, 480).Fill(.1, .84, .8, .003, 10, 10, 10), gear));
        Assert.Null(NoteDetector.FindJudgmentLine(Frame(640, 480).Fill(.1, .3, .8, .003), gear));
        Assert.Throws<ArgumentException>(() => ImageViewport.Fit(0, 100, 10, 10));
        Assert.Throws<ArgumentException>(() => ImageViewport.Fit(100, 100, 0, 10));
        // 200x100 into 400x400 scales by 2 to 400x200, offset 100 px from the top.
        var view = ImageViewport.Fit(400, 400, 200, 100);
        Assert.Equal(new ImageViewport(0, 100, 400, 200), view);
        // Y 50 is above the image, which starts at 100; clamping pulls it to the top edge.
        Assert.Null(view.Normalize(200, 50));
        Assert.Equal(new NormalizedPoint(.5, 0), view.Normalize(200, 50, clamp: true));
        // A default viewport has zero size and normalizes nothing.
        Assert.Null(default(ImageViewport).Normalize(1, 1));
    }

    [Fact]
    public void GameTimingTextAndRegionsAreReadStrictly()
    {
        // EARLY makes the value negative and slow or + keeps it positive; a Unicode minus and a
        // letter O read as zero are accepted too.
        Assert.Equal(-12, GameTimingParser.Offset("EARLY 12MS"));
        Assert.Equal(3.5, GameTimingParser.Offset("slow +3.5 ms"));
        Assert.Equal(-4, GameTimingParser.Offset("−4ms"));
        Assert.Equal(0, GameTimingParser.Offset("OMS"));
        Assert.Equal(0, GameTimingParser.Offset("0ms"));
        // Refused: no sign or word, LATE with a minus sign, magnitude 151, and no unit.
        Assert.Null(GameTimingParser.Offset("12ms"));
        Assert.Null(GameTimingParser.Offset("LATE -5ms"));
        Assert.Null(GameTimingParser.Offset("+151ms"));
        Assert.Null(GameTimingParser.Offset("+12"));
        // Counts accept a thousands separator but not eight digits or a minus sign.
        Assert.Equal(1234, GameTimingParser.Count("1,234"));
        Assert.Null(GameTimingParser.Count("12345678"));
        Assert.Null(GameTimingParser.Count("-3"));
        NormalizedRect mean = new(.1, .1, .1, .05);
        new TimingDisplayRegions(mean, new(.2, .1, .1, .05), 640, 480).Validate();
        // This region overlaps the first; the next three are refused too, the last for a zero
        // frame width.
        Assert.Throws<ArgumentException>(() => new TimingDisplayRegions(mean, new(.15, .12, .1, .05), 640, 480).Validate());
        Assert.Throws<ArgumentException>(() => new TimingDisplayRegions(mean, new(.5, .1, .4, .05), 640, 480).Validate());
        Assert.Throws<ArgumentException>(() => new TimingDisplayRegions(mean, new(.95, .1, .1, .05), 640, 480).Validate());
        Assert.Throws<ArgumentException>(() => new TimingDisplayRegions(mean, new(.5, .1, .1, .05), 0, 480).Validate());
    }

    [Fact]
    public void BlocksAndFitsThatCannotBeTrustedAreRefused()
    {
        var good = Blocks(.8, 5)[0];
        Assert.Null(good.InvalidReason());
        // Each case changes one field of a valid block and is recognised by the start of its
        // reason text.
        Assert.StartsWith("게임 통계 초기화", (good with { ResetConfirmed = false }).InvalidReason());
        Assert.StartsWith("게임 입력 횟수와", (good with { GameCount = 9 }).InvalidReason());
        Assert.StartsWith("구간의 입력 수", Blocks(.8, 5, count: 7)[0].InvalidReason());
        Assert.StartsWith("검출 실패·다른 레인", (good with { Inputs = [.. good.Inputs[..9], good.Inputs[9] with { Lane = 1 }] }).InvalidReason());
        Assert.StartsWith("검출 실패·다른 레인", (good with { Inputs = [.. good.Inputs[..9], good.Inputs[9] with { Velocity = null }] }).InvalidReason());
        // 6800 ms halves the last gap to 400 ms.
        Assert.StartsWith("연속 입력", (good with { Inputs = [.. good.Inputs[..9], good.Inputs[9] with { TimeMs = 6800 }] }).InvalidReason());
        // .0005 differs from the block's slow speed of .0004.
        Assert.StartsWith("한 구간 안에서 노트 속도", (good with { Inputs = [.. good.Inputs[..9], good.Inputs[9] with { Velocity = .0005 }] }).InvalidReason());
        var settings = new MeasurementSettings();
        // Three blocks are refused with a message counting them against four.
        Assert.StartsWith("구간 3/4", AverageTimingCalibrationSolver.Fit(settings, Blocks(.8, 5)[..3]).Message);
        Assert.False(AverageTimingCalibrationSolver.Fit(settings, [.. Blocks(.8, 5)[..3], Blocks(.8, 5)[3] with { Width = 800 }]).Accepted);
        // A fast speed of .0005 is too close to the slow .0004 to separate the two.
        Assert.StartsWith("느림/빠름", AverageTimingCalibrationSolver.Fit(settings, Blocks(.8, 5, fast: .0005)).Message);
        Assert.StartsWith("게임 통계 초기화", AverageTimingCalibrationSolver.Fit(settings, [.. Blocks(.8, 5)[..3], Blocks(.8, 5)[3] with { GameCountMatched = false }]).Message);
        // A verification block 4 ms off the fit, or a bias past 50 ms, is not applied.
        var off = AverageTimingCalibrationSolver.Fit(settings, Blocks(.8, 5, shift: 4));
        Assert.False(off.Accepted);
        // The reported worst validation error equals the 4 ms shift.
        Assert.Equal(4, off.ValidationMaximumMs!.Value, 6);
        Assert.StartsWith("검증 구간이 맞지 않거나", off.Message);
        Assert.False(AverageTimingCalibrationSolver.Fit(settings, Blocks(.8, 60)).Accepted);
    }
}
