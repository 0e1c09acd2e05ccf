/*
 * Runs the calibration side of the main window. It collects up to four timing blocks from a chosen
 * game window, fits a judgment line and an input bias from them, and applies or undoes the result.
 * It also handles the mouse-driven selection of the lane area and judgment line on the preview.
 * Block collection pins the settings, window bounds and context of the first accepted block in
 * averageOriginal, averageBounds and averageContext, and later blocks must match them until the
 * reset or retry handlers clear them. Progress from the capture worker reaches the UI through
 * timingProgress under timingProgressLock. Applying a calibration writes a backup of the settings
 * in effect first, and undo restores that backup only while the same alignment id is still active.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Soltanix.Core;
using Soltanix.Windows;
using Path = System.IO.Path;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each failed precondition throws an ArgumentException whose message the catch shows in
    /// TimingCollectStatus, so nothing is pinned or captured unless every check passes. Because the
    /// method is async void, exceptions have to be handled here.
    /// </summary>
    private async void CollectAverageClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming || readingReplay || recognizingSong || readingResults)
            return;
        try
        {
            if (TimingRulesCheck.IsChecked != true)
                throw new ArgumentException("게임의 설정을 고정하고 실시간 자동 보정 꺼짐을 확인하세요.");
            var target = WindowSelector.SelectedItem as CaptureWindow ??
                throw new ArgumentException("EZ2ON 창을 선택하세요.");
            if (!target.Title.Contains("EZ2ON", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("EZ2ON의 LIVE CTRL 창을 선택하세요.");
            // The capture works with a copy that has no timing alignment, so a previously applied
            // alignment does not affect the new measurement.
            var settings = ReadSettings(false) with { TimingAlignment = null };
            var regions = timingRegions ??
                throw new ArgumentException("LIVE CTRL 화면을 불러와 평균과 입력 횟수 영역을 확인하세요.");
            regions.Validate();
            var bounds = WindowCatalog.ClientBounds(target.Handle);
            // The lane area and judgment line were set on the preview frame. The preview must
            // therefore come from this same window handle at its current client size.
            if (previewTarget != target.Handle || previewFrame?.Width != bounds.Width ||
                previewFrame.Height != bounds.Height)
                throw new ArgumentException("타이밍 측정 탭에서 같은 게임 창의 레인 영역과 대략적인 판정선을 보정하세요.");
            if (regions.Width != bounds.Width || regions.Height != bounds.Height)
                throw new ArgumentException("게임 해상도가 다릅니다. 인식 영역을 다시 지정하세요.");
            var lane = TimingLane.SelectedIndex;
            if (lane < 0 || lane >= settings.LaneCount)
                throw new ArgumentException("현재 키 모드에 있는 레인을 선택하세요.");
            if (averageBlocks.Count >= 4)
                throw new ArgumentException("네 구간을 이미 수집했습니다. 다시 수집을 눌러 새로 시작하세요.");
            // The pinned settings are compared with the confirmation flag and the alignment
            // ignored. If record equality reports a difference, the serialized JSON forms decide,
            // and only a JSON difference throws.
            if (averageOriginal is not null && averageOriginal with
                { CalibrationConfirmed = false, TimingAlignment = null } !=
                settings with { CalibrationConfirmed = false, TimingAlignment = null })
            {
                var started = JsonSerializer.Serialize(averageOriginal with
                    { CalibrationConfirmed = false, TimingAlignment = null });
                if (started != JsonSerializer.Serialize(settings with
                    { CalibrationConfirmed = false, TimingAlignment = null }))
                    throw new ArgumentException("구간 사이에 Soltanix 설정이 바뀌었습니다. 네 구간 다시 수집을 누르세요.");
            }
            if (averageBounds is not null && averageBounds != bounds)
                throw new ArgumentException("구간 사이에 게임 창이 이동했습니다. 네 구간을 다시 수집하세요.");
            if (averageBlocks.Any(block => block.Lane != lane))
                throw new ArgumentException("네 구간은 같은 레인에서 수집하세요.");
            if (averageContext is not null && averageContext != AverageContext)
                throw new ArgumentException("구간 사이에 게임 창·인식 영역·플레이 정보가 바뀌었습니다. 네 구간을 다시 수집하세요.");
            // The ??= assignments pin values only when the first block is accepted. Later blocks
            // are checked against these values above.
            averageOriginal ??= settings;
            averageBounds ??= bounds;
            averageContext ??= AverageContext;
            // Other watch and calibration modes are stopped before busy is set. The new token
            // source belongs to this call and is disposed in finally.
            ResetResultWatch();
            CancelCalibration();
            collectingAverage = true;
            cancellation = new CancellationTokenSource();
            SetBusy(true);
            StatusText.Text = "판정선 보정 구간 수집 중 · LIVE CTRL에서 천천히 입력하고 손을 떼세요. 중지 버튼으로 취소할 수 있습니다.";
            var token = cancellation.Token;
            // The capture runs on the thread pool, so the progress callback only stores the latest
            // snapshot under the lock. Intermediate snapshots are overwritten before the UI reads
            // them.
            var captured = await Task.Run(() => AverageTimingCapture.RunAsync(target.Handle, bounds, settings,
                regions, lane, (frame, count, message, raw) =>
                {
                    lock (timingProgressLock)
                        timingProgress = (frame, count, message, raw);
                }, token));
            // Drains the last snapshot left when the capture ended.
            UpdateTimingProgress();
            TimingCollectStatus.Text = captured.Message;
            StatusText.Text = captured.Message;
            // When no block comes back, only the capture message is shown.
            if (captured.Block is { } block)
            {
                // A block with an invalid reason is rejected before it can join averageBlocks.
                var rejected = block.InvalidReason();
                if (rejected is not null) throw new ArgumentException(rejected);
                averageBlocks.Add(block);
                UpdateAveragePhase();
                // The fit is recomputed over all blocks so far. A report JSON with a new id is
                // written after every block, even when the fit is not accepted, but only an
                // accepted fit is applied.
                var fit = AverageTimingCalibrationSolver.Fit(settings, averageBlocks);
                TimingFitText.Text = fit.Message;
                var report = new AverageCalibrationReport(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow,
                    settings, regions, averageBlocks.ToArray(), fit, false,
                    "LIVE CTRL input mean and exact input count; two training blocks and two independent validation blocks")
                { CaptureBackend = WindowCapture.PreferredBackend };
                WriteTimingJson(Path.Combine(TimingDirectory, report.Id + ".json"), report);
                if (fit.Accepted) ApplyAverageCalibration(report, bounds);
            }
        }
        catch (Exception ex) { TimingCollectStatus.Text = ex.Message; }
        finally { collectingAverage = false; cancellation?.Dispose(); cancellation = null; FinishBusy(); }
    }

    /// <summary>
    /// Takes and clears the pending snapshot in one lock, so each snapshot is shown at most once
    /// and a null means nothing new arrived.
    /// </summary>
    private void UpdateTimingProgress()
    {
        (VideoFrame? Frame, int Count, string Message, string Raw)? item;
        lock (timingProgressLock)
        {
            item = timingProgress;
            timingProgress = null;
        }
        if (item is null) return;
        // A snapshot without a frame updates only the texts.
        if (item.Value.Frame is { } frame)
        {
            timingFrame = frame;
            ShowTimingFrame(frame);
            DrawTimingRegions();
        }
        TimingCollectStatus.Text = $"수집한 입력 {item.Value.Count}개 · {item.Value.Message}";
        TimingOcrText.Text = "읽은 평균·횟수: " + item.Value.Raw;
    }

    private void UpdateAveragePhase()
    {
        // The label is indexed by the number of blocks: with two blocks it shows "3 / 4" and
        // phases[2]. CollectAverageClick refuses a fifth block, so the index stays within 0–3.
        var phases = new[] { "느린 속도 · 계산용", "약 1.5배 빠른 속도 · 계산용", "처음의 느린 속도 · 검증용", "앞의 빠른 속도 · 검증용" };
        TimingPhase.Text = averageBlocks.Count < 4
            ? $"{averageBlocks.Count + 1} / 4 · {phases[averageBlocks.Count]}"
            : "4 / 4 · 구간 수집 완료";
        // A fresh array is assigned so the list control rebinds to the current blocks.
        TimingBlocksList.ItemsSource = averageBlocks.ToArray();
    }

    private void ApplyAverageCalibration(AverageCalibrationReport report, ScreenRect bounds)
    {
        // The report must come from the current capture backend, be accepted with exactly four
        // blocks, and have blocks whose size matches the current window.
        if (report.CaptureBackend != WindowCapture.PreferredBackend)
            throw new ArgumentException("다른 캡처 방식에서 만든 보정입니다. 현재 방식으로 다시 수집하세요.");
        if (!report.Fit.Accepted || report.Blocks.Length != 4)
            throw new ArgumentException("검증을 통과한 보정만 적용할 수 있습니다.");
        if (report.Blocks.Any(b => b.Width != bounds.Width || b.Height != bounds.Height))
            throw new ArgumentException("검증한 화면과 현재 화면의 크기가 다릅니다.");
        var settings = report.Original;
        // The fitted JudgmentY and InputBiasMs are stored together with the original geometry, key
        // settings, the window's size and position, and the trimmed version, skin and offset
        // texts. The ! assumes an accepted fit carries both values.
        var alignment = new TimingAlignmentProfile(report.Id, DateTimeOffset.UtcNow,
            report.Fit.JudgmentY!.Value, report.Fit.InputBiasMs!.Value, settings.Gear, settings.Anchor,
            settings.BrightnessThreshold, settings.LaneCount, settings.VirtualKeys, bounds.Width,
            bounds.Height, bounds.Left, bounds.Top, GameVersionText.Text.Trim(), NoteSkinText.Text.Trim(),
            GearSkinText.Text.Trim(), VisualOffsetText.Text.Trim(), AudioOffsetText.Text.Trim())
        { CaptureBackend = WindowCapture.PreferredBackend };
        // CalibrationConfirmed is reset, so the new line still has to be confirmed.
        var updated = settings with { JudgmentY = alignment.JudgmentY, TimingAlignment = alignment, CalibrationConfirmed = false };
        updated.Validate();
        // The backup holds the settings read now, not report.Original, so undo returns to whatever
        // was in effect before this apply.
        var backupPath = Path.Combine(dataDirectory, "timing-backup.json");
        var previous = ReadSettings(false);
        WriteTimingJson(backupPath, new TimingUndo(report.Id, previous));
        // If saving, applying or rewriting the report fails, the previous settings are saved and
        // applied again and the report is marked not applied. The exception is then rethrown to
        // the caller.
        try
        {
            SaveCalibration(updated);
            WriteTimingJson(Path.Combine(TimingDirectory, report.Id + ".json"), report with { Applied = true });
            ApplySettings(updated);
            displayedSettings = updated;
            DrawOverlay();
        }
        catch
        {
            SaveCalibration(previous);
            ApplySettings(previous);
            WriteTimingJson(Path.Combine(TimingDirectory, report.Id + ".json"), report with { Applied = false });
            throw;
        }
        // settings.JudgmentY is the pre-calibration value, so the text shows the old line next to
        // the new one.
        TimingFitText.Text = $"적용 완료 · 판정선 Y {settings.JudgmentY:F5} → {updated.JudgmentY:F5} · 비교 시간 기준 {alignment.InputBiasMs:+0.00;-0.00;0.00} ms\n검증 두 구간의 최대 평균 오차 {report.Fit.ValidationMaximumMs:F2} ms · 설정 변경이나 창 이동 후에는 다시 보정하세요.";
        TimingCollectStatus.Text = "게임 타이밍에 맞춘 보정값을 저장했습니다. 게임 설정은 변경하지 않았습니다.";
        StatusText.Text = TimingCollectStatus.Text;
        TimingFitText.BringIntoView();
    }

    private void UndoTimingClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming || readingReplay) return;
        try
        {
            // A missing backup file makes ReadAllText throw. A null result throws explicitly, and
            // both end up in the catch message.
            var undo = JsonSerializer.Deserialize<TimingUndo>(File.ReadAllText(Path.Combine(dataDirectory, "timing-backup.json"))) ??
                throw new ArgumentException("복원할 보정이 없습니다.");
            // Undo works only when the backup's applied id equals the active alignment's id, so an
            // older backup cannot overwrite a later calibration.
            if (activeTimingAlignment?.Id != undo.AppliedId)
                throw new ArgumentException("현재 적용된 자동 보정의 백업이 아닙니다. 현재 설정은 유지합니다.");
            SaveCalibration(undo.Previous);
            ApplySettings(undo.Previous);
            displayedSettings = undo.Previous;
            DrawOverlay();
            TimingFitText.Text = "자동 보정 전 설정을 복원했습니다.";
        }
        catch (Exception ex) { TimingCollectStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Clears the collected blocks and all pinned values. Applied settings and report files written
    /// earlier stay as they are.
    /// </summary>
    private void ResetAverageBlocksClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming || readingReplay) return;
        averageBlocks.Clear();
        averageOriginal = null;
        averageBounds = null;
        averageContext = null;
        UpdateAveragePhase();
        TimingFitText.Text = "새 네 구간을 수집합니다. 기존 적용값과 저장된 보정 근거 파일은 유지합니다.";
    }

    /// <summary>
    /// Drops only the last block. The pins are cleared only when no blocks remain, so the retaken
    /// block must still match the earlier ones.
    /// </summary>
    private void RetryAverageBlockClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming || readingReplay || averageBlocks.Count == 0) return;
        averageBlocks.RemoveAt(averageBlocks.Count - 1);
        if (averageBlocks.Count == 0)
        {
            averageOriginal = null;
            averageBounds = null;
            averageContext = null;
        }
        UpdateAveragePhase();
        TimingFitText.Text = "마지막 구간을 다시 수집합니다. 앞 구간과 적용된 설정·저장 근거 파일은 유지합니다.";
    }

    /// <summary>
    /// Completes a deferred close once no work flag is set. allowClose is set before Close so the
    /// closing path does not defer again.
    /// </summary>
    private void CloseAfterTimingWork()
    {
        if (closeRequested && !busy && !readingTiming && !readingReplay && !recognizingSong && !readingResults && !allowClose)
        {
            allowClose = true;
            Close();
        }
    }

    /// <summary>
    /// Calibration needs a preview frame from a window and no running operation.
    /// </summary>
    private bool CanCalibrate => !busy && previewFrame is not null && previewTarget != 0;
    /// <summary>
    /// Maps the preview host onto the frame's letterboxed image area. Callers check for a preview
    /// frame first, which the ! relies on.
    /// </summary>
    private ImageViewport Viewport => ImageViewport.Fit(PreviewHost.ActualWidth, PreviewHost.ActualHeight,
        previewFrame!.Width, previewFrame.Height);

    private void SelectGearClick(object sender, RoutedEventArgs e) => BeginCalibration(CalibrationTool.Gear);
    private void SelectLineClick(object sender, RoutedEventArgs e) => BeginCalibration(CalibrationTool.Line);

    private void BeginCalibration(CalibrationTool tool)
    {
        if (!CanCalibrate) return;
        CancelCalibration();
        calibrationTool = tool;
        PreviewHost.Cursor = Cursors.Cross;
        CalibrationHelp.Text = tool == CalibrationTool.Gear
            ? "모든 레인의 왼쪽 위부터 오른쪽 아래까지 드래그하세요. 판정선 아래 여백도 포함하세요. Esc로 취소합니다."
            : "레인 영역 안에서 실제 판정선을 클릭하세요. 노트 기준점은 별도로 확인하세요. Esc로 취소합니다.";
    }

    /// <summary>
    /// Passing false makes Normalize return null on the black margins, and the click is then
    /// refused with a hint.
    /// </summary>
    private void CalibrationMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanCalibrate || calibrationTool == CalibrationTool.None) return;
        var raw = e.GetPosition(PreviewHost);
        var point = Viewport.Normalize(raw.X, raw.Y, false);
        if (point is null) { CalibrationHelp.Text = "검은 여백이 아닌 게임 화면 안에서 지정하세요."; return; }
        e.Handled = true;
        // The line tool commits on a single click. The gear tool starts a drag and captures the
        // mouse so the move and up events keep arriving.
        if (calibrationTool == CalibrationTool.Line) { CommitLine(point.Value); return; }
        dragStart = dragEnd = point;
        PreviewHost.CaptureMouse();
        DrawOverlay();
    }

    private void CalibrationMouseMove(object sender, MouseEventArgs e)
    {
        if (dragStart is null || !PreviewHost.IsMouseCaptured || previewFrame is null) return;
        var raw = e.GetPosition(PreviewHost);
        // The drag end may be null; DrawCalibrationDrag then draws nothing.
        dragEnd = Viewport.Normalize(raw.X, raw.Y, true);
        DrawOverlay();
        e.Handled = true;
    }

    private void CalibrationMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Drag state is cleared and the capture released before committing, so a failing commit
        // cannot leave a drag in progress.
        if (dragStart is not { } start || previewFrame is null) return;
        var raw = e.GetPosition(PreviewHost);
        var end = Viewport.Normalize(raw.X, raw.Y, true);
        dragStart = dragEnd = null;
        PreviewHost.ReleaseMouseCapture();
        // A null end discards the drag without changing the settings.
        if (end is { } finish) CommitGear(start, finish);
        e.Handled = true;
    }

    /// <summary>
    /// SelectGear may also move JudgmentY into the new area. The help text compares the line before
    /// and after to tell the user.
    /// </summary>
    private void CommitGear(NormalizedPoint start, NormalizedPoint end)
    {
        try
        {
            var current = ReadSettings(false);
            var updated = CalibrationGeometry.SelectGear(current, start, end);
            ApplySettings(updated);
            displayedSettings = updated;
            CancelCalibration();
            CalibrationHelp.Text = updated.JudgmentY == current.JudgmentY
                ? "레인 영역 지정 완료 · ② 판정선 클릭으로 위치를 맞추세요."
                : "레인 영역 지정 완료 · 판정선을 새 영역 안으로 옮겼습니다. ② 판정선 클릭으로 실제 위치를 맞추세요.";
        }
        catch (Exception ex) { CalibrationHelp.Text = ex.Message + " 영역을 다시 드래그하세요."; DrawOverlay(); }
    }

    /// <summary>
    /// The click point is turned into a new judgment line by CalibrationGeometry.SelectLine. Any
    /// error message is shown and calibration mode stays active.
    /// </summary>
    private void CommitLine(NormalizedPoint point)
    {
        try
        {
            var updated = CalibrationGeometry.SelectLine(ReadSettings(false), point);
            ApplySettings(updated);
            displayedSettings = updated;
            CancelCalibration();
            CalibrationHelp.Text = "판정선 지정 완료 · 밝기와 노트 기준점을 확인하고 보정을 저장하세요.";
        }
        catch (Exception ex) { CalibrationHelp.Text = ex.Message; }
    }

    /// <summary>
    /// Resets the tool and drag, releases capture and redraws the overlay, so any drag rectangle
    /// disappears. Settings committed earlier are kept.
    /// </summary>
    private void CancelCalibration()
    {
        calibrationTool = CalibrationTool.None;
        dragStart = dragEnd = null;
        PreviewHost.ReleaseMouseCapture();
        PreviewHost.Cursor = Cursors.Arrow;
        DrawOverlay();
    }

    private void CancelCalibrationClick(object sender, RoutedEventArgs e)
    {
        CancelCalibration();
        CalibrationHelp.Text = "지정을 취소했습니다. 확정된 좌표는 유지됩니다.";
    }

    /// <summary>
    /// When capture is lost in the middle of a drag, the drag is discarded and nothing is
    /// committed.
    /// </summary>
    private void CalibrationCaptureLost(object sender, MouseEventArgs e)
    {
        if (dragStart is null) return;
        dragStart = dragEnd = null;
        DrawOverlay();
    }

    /// <summary>
    /// Escape only acts while a tool is active, so it does not interfere otherwise.
    /// </summary>
    private void CalibrationKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || calibrationTool == CalibrationTool.None) return;
        CancelCalibrationClick(sender, e);
        e.Handled = true;
    }

    private void SaveCalibrationClick(object sender, RoutedEventArgs e)
    {
        if (!CanCalibrate) return;
        try
        {
            SaveCalibration(ReadSettings(false));
            StatusText.Text = "현재 레인·판정선·키·밝기 설정을 저장했습니다. 다시 실행해도 유지되며, 측정 전 화면 확인은 필요합니다.";
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// The settings are written to a temp file and then moved over settings.json, so a failed write
    /// leaves the old file whole. The saved copy always has CalibrationConfirmed set to false.
    /// </summary>
    private void SaveCalibration(MeasurementSettings settings)
    {
        var path = Path.Combine(dataDirectory, "settings.json");
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings with { CalibrationConfirmed = false },
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }

    private void BrightnessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skipped during initialization and before the Threshold box exists; the slider value is
        // rounded into the text box.
        if (initializing || Threshold is null) return;
        Threshold.Text = Math.Round(e.NewValue).ToString(CultureInfo.InvariantCulture);
    }

    private void PreviewZoomChanged(object sender, RoutedEventArgs e)
    {
        // Toggles the preview height between a large and a small size.
        if (PreviewHost is not null)
            PreviewHost.Height = PreviewZoom.IsChecked == true ? 380 : 210;
    }

    /// <summary>
    /// Converts the normalized corners to canvas pixels. With viewport Left 10 and Width 400, and X
    /// values 0.2 and 0.5, the rectangle's left is 10+0.2×400=90 and its width is 0.3×400=120.
    /// </summary>
    private void DrawCalibrationDrag(ImageViewport viewport)
    {
        if (dragStart is not { } a || dragEnd is not { } b) return;
        var rectangle = new Rectangle
        {
            Width = Math.Abs(a.X - b.X) * viewport.Width,
            Height = Math.Abs(a.Y - b.Y) * viewport.Height,
            Stroke = Brushes.Yellow,
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(35, 255, 220, 70))
        };
        Canvas.SetLeft(rectangle, viewport.Left + Math.Min(a.X, b.X) * viewport.Width);
        Canvas.SetTop(rectangle, viewport.Top + Math.Min(a.Y, b.Y) * viewport.Height);
        Overlay.Children.Add(rectangle);
    }

    private void CoachingRefreshClick(object sender, RoutedEventArgs e) => RefreshCoaching();
}
