/*
 * Validates four blocks of timed single-lane inputs and fits a judgment-line shift and a time bias
 * to the game's reported mean errors. Each block screens its own inputs through InvalidReason, and
 * the solver calls it on every block before using the averages. The solver then checks the slow,
 * fast, slow, fast speed pattern, fits a line through the first two blocks and tests it against
 * the last two. The report record keeps the original settings, the blocks and the resulting fit
 * together.
 */
namespace Soltanix.Core;

// A block contains only inputs from one lane at one note speed, confirmed against
// a reset of the game's statistics. The mean keeps every signed error.
public sealed record AverageTimingBlock(
    string Id, int Width, int Height, int Lane,
    CalibrationKeystroke[] Inputs, double MeanMs, string RawMean,
    bool ResetConfirmed, bool GameCountMatched, int GameCount = -1)
{
    public const double MinimumIntervalMs = 650;

    /// <summary>
    /// The null-forgiving accesses in these averages rely on InvalidReason having rejected null
    /// positions and velocities. Each input's ratio is averaged, which is not the same as a ratio
    /// of averages.
    /// </summary>
    public double MeanInverseVelocity => Inputs.Average(i => 1 / i.Velocity!.Value);

    public double MeanPositionOverVelocity => Inputs.Average(i => i.Position!.Value / i.Velocity!.Value);

    public double MeanVelocity => Inputs.Average(i => i.Velocity!.Value);

    public string Label => $"{Inputs.Length}개 입력 · 게임 평균 {MeanMs:+0.00;-0.00;0.00} ms";

    public string? InvalidReason()
    {
        if (!ResetConfirmed || !GameCountMatched)
        {
            return "게임 통계 초기화와 입력 횟수 일치를 확인하세요.";
        }
        if (GameCount != Inputs.Length)
        {
            return "게임 입력 횟수와 수집한 입력 수가 다릅니다. 구간 전체를 다시 수집하세요.";
        }
        // A block needs 8 to 100 inputs inclusive, and its game mean must lie within ±100 ms.
        if (Width <= 0 || Height <= 0 || Inputs.Length is < 8 or > 100
            || !double.IsFinite(MeanMs) || Math.Abs(MeanMs) > 100)
        {
            return "구간의 입력 수·화면 크기·평균값이 유효하지 않습니다.";
        }
        if (Inputs.Select(i => i.Id).Distinct().Count() != Inputs.Length
            || Inputs.Any(i => i.Lane != Lane || i.Position is null || i.Velocity is null
                || !double.IsFinite(i.Position.Value + i.Velocity.Value + i.TimeMs + i.ResidualPx)
                || i.Velocity <= 0.00002 || i.ResidualPx > 2))
        {
            return "검출 실패·다른 레인·중복 입력이 있는 구간은 평균 비교에 사용할 수 없습니다.";
        }
        var ordered = Inputs.OrderBy(i => i.TimeMs).ToArray();
        // After sorting by time, each adjacent gap must be at least 650 ms; equal timestamps give
        // a gap of 0 and fail. For example, times 0, 700 and 1300 fail on the 600 ms gap.
        if (ordered.Zip(ordered.Skip(1)).Any(p => p.Second.TimeMs - p.First.TimeMs < MinimumIntervalMs))
        {
            return "연속 입력 또는 동시 입력이 있습니다. 한 레인에서 0.7초 이상 간격으로 입력하세요.";
        }
        // The speed spread must stay within 15%: a minimum of 1.0 allows a maximum of up to 1.15.
        if (Inputs.Max(i => i.Velocity!.Value) > Inputs.Min(i => i.Velocity!.Value) * 1.15)
        {
            return "한 구간 안에서 노트 속도가 달라졌습니다. 구간 사이에서만 속도를 변경하세요.";
        }
        return null;
    }
}

// The first two speeds determine the judgment-line shift and the time bias;
// the last two blocks must match that fit.
public static class AverageTimingCalibrationSolver
{
    public static TimingCalibrationFit Fit(MeasurementSettings settings, IReadOnlyList<AverageTimingBlock> blocks)
    {
        if (blocks.Count != 4)
        {
            return Invalid($"구간 {blocks.Count}/4 · 느림 → 빠름 → 느림 → 빠름 순서로 수집하세요.");
        }
        if (blocks.Select(b => b.Id).Distinct().Count() != blocks.Count
            || blocks.Select(b => (b.Width, b.Height, b.Lane)).Distinct().Count() != 1)
        {
            return Invalid("화면 크기와 레인이 같은 서로 다른 네 구간이 필요합니다.");
        }
        foreach (var block in blocks)
        {
            if (block.InvalidReason() is { } reason) return Invalid(reason);
        }
        var meanV = blocks.Select(b => b.MeanVelocity).ToArray();
        // Example means 1.0, 1.5, 1.05 and 1.5 pass: 1.5 ≥ 1.4 and 1.5 ≥ 1.47, and the returns
        // differ by 5% and 0%.
        if (meanV[1] < meanV[0] * 1.4 || meanV[3] < meanV[2] * 1.4
            || Math.Abs(meanV[2] / meanV[0] - 1) > 0.1 || Math.Abs(meanV[3] / meanV[1] - 1) > 0.1)
        {
            return Invalid("느림/빠름의 속도 차이는 1.4배 이상이어야 하며, 검증 구간은 앞의 두 속도로 돌아와야 합니다.");
        }

        // UnexplainedMs is the part of the block's mean that the fit does not explain; the fit assumes it
        // equals bias plus delta times the block's mean inverse velocity.
        double UnexplainedMs(AverageTimingBlock b) => b.MeanPositionOverVelocity - settings.JudgmentY * InverseVelocity(b) - b.MeanMs;
        // Two-point line with x as mean inverse velocity and y as UnexplainedMs: delta is the
        // slope and bias is the intercept. For points (2, 5) and (1, 4), delta = (4−5)/(1−2) = 1
        // and bias = 5 − 1·2 = 3.
        var delta = (UnexplainedMs(blocks[1]) - UnexplainedMs(blocks[0])) / (InverseVelocity(blocks[1]) - InverseVelocity(blocks[0]));
        var bias = UnexplainedMs(blocks[0]) - delta * InverseVelocity(blocks[0]);
        var judgmentY = settings.JudgmentY + delta;
        // Residual of each verification block against the fitted line, sorted ascending.
        var verificationErrors = blocks.Skip(2).Select(b => Math.Abs(UnexplainedMs(b) - delta * InverseVelocity(b) - bias)).Order().ToArray();
        // A slope fitted independently from blocks 2 and 3 must agree with delta.
        var verificationSlope = (UnexplainedMs(blocks[3]) - UnexplainedMs(blocks[2])) / (InverseVelocity(blocks[3]) - InverseVelocity(blocks[2]));
        var mismatch = Math.Abs(verificationSlope - delta);
        // Summing the values makes any NaN or infinity fail. The corrected line must lie strictly
        // inside the gear's vertical span.
        var valid = double.IsFinite(judgmentY + bias + mismatch)
            && judgmentY > settings.Gear.Y && judgmentY < settings.Gear.Y + settings.Gear.Height
            && Math.Abs(delta) <= 0.08 && Math.Abs(bias) <= 50
            && verificationErrors.Max() <= 3 && mismatch <= 0.004;
        return new TimingCalibrationFit(
            valid, judgmentY, bias, 2, 2, verificationErrors.Average(), verificationErrors.Max(), mismatch,
            valid ? "독립된 두 검증 구간의 평균 오차도 3ms 이내입니다. 판정선과 비교 시간 기준을 적용합니다."
                : "검증 구간이 맞지 않거나 보정 범위가 큽니다. 통계 범위·오인식·설정 변경을 확인하세요. 기존 설정은 유지합니다.");
    }

    /// <summary>
    /// Every early rejection returns this fit, with null values and zero counts.
    /// </summary>
    internal static TimingCalibrationFit Invalid(string message) => new(
        false, null, null, 0, 0, null, null, null, message);

    internal static double InverseVelocity(AverageTimingBlock b) => b.MeanInverseVelocity;
}

public sealed record AverageCalibrationReport(
    string Id, DateTimeOffset CreatedAt, MeasurementSettings Original, TimingDisplayRegions Regions,
    AverageTimingBlock[] Blocks, TimingCalibrationFit Fit, bool Applied, string Method)
{
    /// <summary>
    /// Holds "DesktopDuplication" unless an initializer sets another value.
    /// </summary>
    public string CaptureBackend { get; init; } = "DesktopDuplication";
}
