/*
 * Smoke routines that drive the main window through calibration, timing alignment, result reading
 * and song recognition, each failing with InvalidOperationException at the first check that does
 * not hold. Each routine sets window fields such as previewFrame, timingRegions or resultGate,
 * calls the same handlers the UI uses, reads the outcome back through ReadSettings, the history
 * store or files under dataDirectory, and saves screenshots through SaveSmokeImage. The
 * song-recognition handlers below share applyingSongInfo, songEditVersion, songEvidence and
 * songGate with those routines, so a recognition result cannot replace an edit made after it
 * started. Each routine returns an anonymous summary object for the caller.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Soltanix.Core;
using Soltanix.Windows;

namespace Soltanix.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs the calibration flow on a synthetic frame with zoom on, then checks that the committed
    /// values, the reload path and settings.json agree. It ends by writing back the settings read
    /// from disk, so the key-map test leaves no trace.
    /// </summary>
    object RunCalibrationSmoke()
    {
        previewFrame = SyntheticSession.Frame(1000d);
        previewTarget = new WindowInteropHelper(this).Handle;
        displayedSettings = SyntheticSession.Settings;
        ApplySettings(displayedSettings);
        ShowFrame(previewFrame);
        SourceLabel.Text = "SYNTHETIC · 보정 기능 검증용 화면";
        PreviewZoom.IsChecked = true;
        SetBusy(false);
        UpdateLayout();
        // PointAt maps fractions of the image viewport to normalized coordinates with clamping
        // off, and throws instead of passing on a null point.
        var viewport = Viewport; static NormalizedPoint PointAt(ImageViewport viewport, double x, double y)
        {
            var point = viewport.Normalize(
                viewport.Left + viewport.Width * x,
                viewport.Top + viewport.Height * y,
                clamp: false);
            return point ?? throw new InvalidOperationException("Coordinate conversion failed.");
        }
        // Window point (0,0) must give null, so a click in the area around the image is rejected
        // rather than clamped into it.
        if (viewport.Normalize(0, 0) is not null) throw new InvalidOperationException("Preview margins must be excluded.");
        BeginCalibration(CalibrationTool.Gear);
        // The drag runs from bottom-right (.85,.92) to top-left (.10,.08); the checks below expect
        // Gear.X = .10 and Width = .85 - .10 = .75, so a reversed drag must still give a positive
        // width.
        dragStart = PointAt(viewport, .85, .92); dragEnd = PointAt(viewport, .10, .08); DrawOverlay(); SaveSmokeImage("calibration-drag.png");
        CommitGear(dragStart.Value, dragEnd.Value); BeginCalibration(CalibrationTool.Line); CommitLine(PointAt(viewport, .5, .84));
        var calibrated = ReadSettings();
        // After the commits, CalibrationCheck must be left unchecked, so the user still has to
        // confirm the new values.
        if (Math.Abs(calibrated.Gear.X - .1) > 1e-8 || Math.Abs(calibrated.Gear.Width - .75) > 1e-8 || Math.Abs(calibrated.JudgmentY - .84) > 1e-8 || CalibrationCheck.IsChecked == true) throw new InvalidOperationException("Calibration commit failed.");
        SaveCalibration(calibrated);
        // Loading defaults first means the reload check can only pass if LoadSettings really
        // restores the saved gear and judgment line.
        ApplySettings(new MeasurementSettings());
        LoadSettings();
        if (ReadSettings().Gear != calibrated.Gear || ReadSettings().JudgmentY != calibrated.JudgmentY) throw new InvalidOperationException("Calibration reload mismatch.");
        var persisted = JsonSerializer.Deserialize<MeasurementSettings>(File.ReadAllText(Path.Combine(dataDirectory, "settings.json")));
        // The file must hold the committed gear and line with CalibrationConfirmed false.
        if (persisted!.CalibrationConfirmed || persisted.Gear != calibrated.Gear || persisted.JudgmentY != calibrated.JudgmentY) throw new InvalidOperationException("Calibration save mismatch.");
        CalibrationHelp.Text = "좌표 지정·보정 저장 확인 · 합성 화면을 이용한 앱 검증입니다."; SaveSmokeImage("calibration.png");
        // With a null frame, the false flag must give foreground-wait guidance; the call below
        // with true must give missing-frame guidance.
        var guidanceEngine = new TimingEngine(calibrated); Publish(null, calibrated, guidanceEngine, "Live", 1200, false); UpdateProgress(); if (!SessionGuide.Text.Contains("전경")) throw new InvalidOperationException("Foreground wait guidance missing.");
        Publish(null, calibrated, guidanceEngine, "Live", 1500, true); UpdateProgress(); if (!SessionGuide.Text.Contains("프레임")) throw new InvalidOperationException("Missing-frame guidance missing.");
        SourceLabel.Text = "SYNTHETIC · 전경/프레임 대기 안내 검증"; SaveSmokeImage("diagnostics-no-frame.png");
        // One input at 1400 and one frame with an empty note list at 1500 make the guide report
        // that no note candidates were found.
        guidanceEngine.AddInput(0, 68, 1400); guidanceEngine.AddFrame(SyntheticSession.Frame(1500, []));
        Publish(SyntheticSession.Frame(1500, []), calibrated, guidanceEngine, "Live", 1500, true); UpdateProgress(); if (!SessionGuide.Text.Contains("노트 후보")) throw new InvalidOperationException("Missing-note guidance missing.");
        SourceLabel.Text = "SYNTHETIC · 무검출 안내 검증"; SaveSmokeImage("diagnostics-no-notes.png");
        KeyMap.Text = "NotAKey,F,J,K"; KeyMap.Text = "D,F,J,K"; KeyMap.Text = "D,F,{,}";
        var symbolSettings = ReadSettings();
        if (!symbolSettings.VirtualKeys.SequenceEqual([0x44, 0x46, 0xDB, 0xDD])) throw new InvalidOperationException("Bracket mapping failed in the settings UI.");
        SaveCalibration(symbolSettings);
        ApplySettings(new MeasurementSettings());
        LoadSettings();
        // After a reload the map is shown with the unshifted bracket characters, not the braces
        // that were typed.
        if (KeyMap.Text != "D,F,[,]" || !ReadSettings().VirtualKeys.SequenceEqual(symbolSettings.VirtualKeys)) throw new InvalidOperationException("Bracket mapping did not survive settings reload.");
        if (StatusText.Text.Contains("NotAKey", StringComparison.Ordinal)) throw new InvalidOperationException("Corrected key input still shows an outdated error.");
        SourceLabel.Text = "SYNTHETIC · 특수문자 키 설정 검증"; SaveSmokeImage("symbol-keys.png");
        SaveCalibration(persisted);
        ApplySettings(persisted);
        return new { calibrated = persisted, viewport, marginsExcluded = true, rendered = true, credit = true, persisted = true, reloadRestored = true, symbolKeys = LaneKeyMap.Format(symbolSettings.VirtualKeys), diagnostics = true, evidence = "In-process calibration logic; no physical mouse or game validation" };
    }
    /// <summary>
    /// Lays out pending changes, then renders the whole window at 96 DPI into a bitmap whose size
    /// is ActualWidth and ActualHeight cut to integers, and writes it as a PNG under dataDirectory.
    /// </summary>
    void SaveSmokeImage(string filename) { UpdateLayout(); var target = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32); target.Render(this); SavePng(target, Path.Combine(dataDirectory, filename)); }
    /// <summary>
    /// Checks average-timing text reading on a real screenshot, then fits synthetic blocks. It also
    /// checks that the fitted alignment is saved, tied to its capture context, dropped when that
    /// context or the judgment line changes, can be undone, and that the last block can be retried.
    /// </summary>
    async Task<object> RunAverageTimingSmoke(string imagePath)
    {
        var fixture = await Task.Run(() => SongSelectionReader.LoadImage(imagePath));
        timingRegions = await Task.Run(() => AverageTimingReader.FindRegionsAsync(fixture)) ?? throw new InvalidOperationException("LIVE CTRL 평균 카드 인식 실패");
        var read = await Task.Run(() => AverageTimingReader.ReadAsync(fixture, timingRegions));
        // The fixture screen must read as average 15 and count 503; any other pair fails the
        // check.
        if (read.Value != 15d || read.Count != 503) throw new InvalidOperationException("실제 LIVE CTRL 화면의 평균/횟수 대조 실패");
        timingFrame = fixture;
        ShowTimingFrame(fixture);
        MainTabs.SelectedIndex = 3;
        UpdateLayout();
        DrawTimingRegions();
        TimingOcrText.Text = $"실제 화면 대조 · 평균 {read.Value}ms · 입력 {read.Count}회";
        SaveSmokeImage("timing-region-ocr.png");
        // Clearing TimingAlignment makes the fit start from the raw judgment line and gives undo a
        // known value to restore.
        var measurement = ReadSettings() with { TimingAlignment = null };
        var bounds = WindowCatalog.ClientBounds(new WindowInteropHelper(this).Handle);
        previewTarget = new WindowInteropHelper(this).Handle;
        // The preview frame matches the window's client size, so the alignment context built from
        // bounds matches the current frame.
        previewFrame = SyntheticSession.Frame(1000, [], bounds.Width, bounds.Height);
        double trueY = measurement.JudgmentY - .01;
        double[] means = [12, -9, 23, -16];
        // Every keystroke lies at trueY + v·(mean + 5). For example, block 0 gives trueY +
        // .0004·17 = trueY + .0068, and block 1 gives trueY + .0007·(-4) = trueY - .0028. With a
        // single v, trueY and v·5 would add into one offset. The alternating .0004/.0007 lets the
        // fit return JudgmentY = trueY and InputBiasMs = 5.
        var blocks = Enumerable.Range(0, 4).Select(index =>
        {
            double velocity = index % 2 == 0 ? .0004 : .0007;
            // Ten keystrokes per block, 800 ms apart, with ids starting at 1.
            var keys = Enumerable.Range(0, 10).Select(i => new CalibrationKeystroke(
                i + 1L,
                0,
                i * 800d,
                trueY + velocity * (means[index] + 5d),
                velocity,
                .1)).ToArray();
            return new AverageTimingBlock(
                $"smoke-{index}",
                bounds.Width,
                bounds.Height,
                0,
                keys,
                means[index],
                means[index].ToString(CultureInfo.InvariantCulture) + "ms",
                true,
                true,
                10);
        }).ToArray();
        var fit = AverageTimingCalibrationSolver.Fit(measurement, blocks);
        if (!fit.Accepted || Math.Abs(fit.JudgmentY!.Value - trueY) > 1e-8 || Math.Abs(fit.InputBiasMs!.Value - 5) > 1e-8) throw new InvalidOperationException("보정 계산과 독립 구간 검증 실패");
        var report = new AverageCalibrationReport(
            Guid.NewGuid().ToString("N"),
            DateTimeOffset.UtcNow,
            measurement,
            timingRegions,
            blocks,
            fit,
            false,
            "Synthetic trajectory/input blocks for app persistence test; OCR fixture is an actual user game screenshot")
        {
            CaptureBackend = WindowCapture.PreferredBackend
        };
        // The applied report is built from these blocks, and UpdateAveragePhase refreshes the
        // phase text from the list.
        averageBlocks.Clear(); averageBlocks.AddRange(blocks); UpdateAveragePhase();
        ApplyAverageCalibration(report, bounds);
        LoadSettings();
        if (ReadSettings().TimingAlignment?.Id != report.Id || Math.Abs(ReadSettings().JudgmentY - trueY) > 1e-8) throw new InvalidOperationException("보정값 저장/불러오기 또는 컨텍스트 연결 실패");
        // An alignment recorded with another capture backend must not count as matching.
        if (AlignmentContextMatches(ReadSettings().TimingAlignment with { CaptureBackend = "OtherCapture" })) throw new InvalidOperationException("다른 캡처 방식의 보정값을 허용했습니다.");
        SaveSmokeImage("timing-calibration-applied.png");
        // A frame 10 pixels wider must make ReadSettings drop the alignment; the next line
        // restores the matching size.
        previewFrame = SyntheticSession.Frame(1000, [], bounds.Width + 10, bounds.Height);
        if (ReadSettings().TimingAlignment is not null) throw new InvalidOperationException("다른 해상도에 보정값을 사용했습니다.");
        previewFrame = SyntheticSession.Frame(1000, [], bounds.Width, bounds.Height);
        JudgmentY.Text = (trueY - .005).ToString("R", CultureInfo.InvariantCulture);
        if (ReadSettings().TimingAlignment is not null) throw new InvalidOperationException("직접 바꾼 판정선에 오래된 보정값을 사용했습니다.");
        // Reloads the aligned settings so that the undo below has an alignment to remove; undo
        // must then restore the pre-fit judgment line.
        LoadSettings();
        UndoTimingClick(this, new RoutedEventArgs());
        if (activeTimingAlignment is not null || Math.Abs(ReadSettings().JudgmentY - measurement.JudgmentY) > 1e-8) throw new InvalidOperationException("보정 전 설정 복원 실패");
        // The report is stored as TimingDirectory/<Id>.json and must be marked applied with all
        // four blocks.
        var savedReport = JsonSerializer.Deserialize<AverageCalibrationReport>(File.ReadAllText(Path.Combine(TimingDirectory, report.Id + ".json")));
        if (!savedReport!.Applied || savedReport.Blocks.Length != 4) throw new InvalidOperationException("보정 근거 저장 실패");
        SaveSmokeImage("timing-calibration-restored.png");
        // Retry removes the last block, leaving 3, and the phase text must again show block 4 of
        // 4.
        RetryAverageBlockClick(this, new RoutedEventArgs());
        if (averageBlocks.Count != 3 || !TimingPhase.Text.StartsWith("4 / 4")) throw new InvalidOperationException("마지막 보정 구간 재시도 실패");
        // Clears the block state and returns to the first tab so later routines start clean.
        averageBlocks.Clear(); averageOriginal = null; averageBounds = null; UpdateAveragePhase(); MainTabs.SelectedIndex = 0;
        return new { sample = read.Value, count = read.Count, fit, region = true, calibSolver = true, persisted = true, restored = true, retried = true, note = "Native OCR on actual screenshot; synthetic block fitting and persistence. No actual four-block calibration completed." };
    }
    /// <summary>
    /// Reads a result screenshot, checks every value against known numbers, then runs the result
    /// gate through a simulated play. It checks that a result already on screen is not linked, that
    /// saving waits for a stable read and is not repeated, and that a manual edit keeps the raw
    /// text read from the image.
    /// </summary>
    async Task<object> RunResultRecognitionSmoke(string imagePath)
    {
        var observation = await Task.Run(() => ResultScreenReader.ReadAsync(SongSelectionReader.LoadImage(imagePath)))
            ?? throw new InvalidOperationException("결과 화면을 찾지 못했습니다.");
        var expected = new GameResultValues(1_100_370, 99.81, 2496, 7, 1, 0, 1, 2505, 2083);
        if (observation.Values != expected)
        {
            throw new InvalidOperationException("실제 결과 화면 참조 이미지의 점수/정확도/판정 수가 일치하지 않습니다.");
        }
        var resultMetadata = new SessionMetadata(
            Guid.NewGuid().ToString("N"),
            profile.GameId,
            profile.ProfileVersion,
            DateTimeOffset.UtcNow,
            "Dream Walker",
            "SHD Lv.18",
            "ResultImageFixture",
            null, null, null,
            "Fixture", "Fixture", "ResultImageFixture",
            ReadSettings(), 0, 0);
        history.Begin(resultMetadata);
        history.End(resultMetadata.Id, "Completed");
        ArmResultWatch(resultMetadata, 0);
        var gate = resultGate!;
        // Before any play has been observed, the gate must refuse a result that was already on
        // screen.
        if (gate.Consider(observation) is not null) throw new InvalidOperationException("기존 결과를 새 플레이에 연결했습니다.");
        gate.ObservePlay(false, 20, 1);
        gate.ObservePlay(false, 20, 1);   // lifecycle, not OCR stability, happens first
        await ReadResultsAsync(0, imagePath, gate, null);
        // One read is not enough to save; the second identical read below must save, and a third
        // must not add another entry.
        if (gate.Saved) throw new InvalidOperationException("숫자 안정화 전에 저장했습니다.");
        await ReadResultsAsync(0, imagePath, gate, null);
        var saved = history.LoadResult(resultMetadata.Id) ?? throw new InvalidOperationException("자동 결과 저장 실패");
        if (!gate.Saved || saved.Observation.Values != expected || history.ListResults().Count != 1) throw new InvalidOperationException("결과 저장 또는 중복 방지 실패");
        await ReadResultsAsync(0, imagePath, gate, null);
        if (history.ListResults().Count != 1) throw new InvalidOperationException("같은 결과 화면을 중복 저장했습니다.");
        MainTabs.SelectedIndex = 2; UpdateLayout();
        if (resultInputs["Miss"].Text != "0" || resultInputs["Score"].Text != "1100370") throw new InvalidOperationException("결과 편집 화면 표시 실패");
        SaveSmokeImage("recognized-result.png");
        // A manual score change marks the result as reviewed, but RawFields must still hold the
        // text read from the image.
        resultInputs["Score"].Text = "1100371"; SaveResultClick(this, new());
        var corrected = history.LoadResult(resultMetadata.Id)!;
        if (!corrected.UserReviewed || corrected.Observation.Values.Score != 1_100_371 || corrected.Observation.RawFields["Score"] != "1100370") throw new InvalidOperationException("수동 수정 또는 원시 인식 근거 보존 실패");
        history.Export(resultMetadata.Id, Path.Combine(dataDirectory, "recognized-result.csv"));
        SaveSmokeImage("corrected-result.png");
        MainTabs.SelectedIndex = 1; SaveSmokeImage("result-history.png");
        MainTabs.SelectedIndex = 0;
        ResetResultWatch();
        return new { recognized = true, staleBlocked = true, autoSaved = true, duplicateBlocked = true, reviewed = true, raw = true, exported = true, values = observation.Values, evidence = "Public result screenshot and simulated play transition; no real user play validated" };
    }

    /// <summary>
    /// Timer-driven automatic song reading. It does nothing while any other read is running, while
    /// automatic results wait for an unsaved gate, or when the option is off. It also needs the
    /// selected window's title to contain the game name and that window to be in the foreground.
    /// </summary>
    async Task PollSongRecognition()
    {
        if (busy || recognizingSong || readingResults || readingTiming || readingReplay
            || (AutoResults.IsChecked == true && resultGate is { Saved: false })
            || closeRequested
            || AutoSongRecognition.IsChecked != true
            || Environment.TickCount64 < nextSongPoll
            || WindowSelector.SelectedItem is not CaptureWindow target
            || !target.Title.Contains("EZ2ON", StringComparison.OrdinalIgnoreCase)
            || !WindowCatalog.IsForeground(target.Handle))
        {
            return;
        }
        // Setting the next poll time before the await means ticks during recognition, and right
        // after it, are rejected by the 1500 ms check.
        nextSongPoll = Environment.TickCount64 + 1500;
        await RecognizeSong(target.Handle, null, automatic: true);
    }

    async void ReadSongClick(object sender, RoutedEventArgs e)
    {
        if (WindowSelector.SelectedItem is not CaptureWindow target)
        {
            SongRecognitionStatus.Text = "EZ2ON의 곡 선택 화면을 켜고 게임 창을 선택하세요.";
            return;
        }
        await RecognizeSong(target.Handle, null, automatic: false);
    }

    async void ReadSongImageClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "곡 선택 화면|*.png;*.jpg;*.jpeg;*.bmp",
            Title = "EZ2ON 곡 선택 화면에서 읽기"
        };
        if (dialog.ShowDialog(this) == true)
        {
            await RecognizeSong(0, dialog.FileName, automatic: false);
        }
    }

    /// <summary>
    /// Takes up to 20 Next(20) attempts and checks for cancellation before each; the capture is
    /// disposed on return or throw.
    /// </summary>
    internal static VideoFrame CaptureSongFrame(nint target, CancellationToken token)
    {
        using var capture = WindowCapture.Create(target, new QpcClock(), true);
        for (int attempt = 0; attempt < 20; attempt++)
        {
            token.ThrowIfCancellationRequested();
            if (capture.Next(20) is { } frame) return frame;
        }
        throw new InvalidOperationException("게임 화면을 받지 못했습니다. 창이 가려지지 않았는지 확인하세요.");
    }

    void ApplyRecognizedSong(RecognizedSong song, string source)
    {
        // The flag stops SongInfoEdited from treating these programmatic writes as a user edit;
        // finally clears it even if a write throws.
        applyingSongInfo = true;
        try
        {
            SongText.Text = song.Title;
            ChartText.Text = song.Chart;
        }
        finally
        {
            applyingSongInfo = false;
        }
        // Bumping the version once after both writes marks a single change for any recognition
        // that started earlier.
        songEditVersion++;
        songEvidence = new SongRecognitionEvidence(song, source, DateTimeOffset.UtcNow);
        SongRecognitionCheck.Visibility = Visibility.Visible;
        // A new recognition always needs a fresh user check before ConfirmedSongEvidence will
        // accept it.
        SongRecognitionCheck.IsChecked = false;
        SongRecognitionStatus.Text = $"{song.Title} · {song.Chart}\n인식 결과를 확인하고 체크하세요. 틀린 부분은 직접 수정할 수 있습니다.";
    }

    void SongInfoEdited(object sender, TextChangedEventArgs e)
    {
        if (initializing || applyingSongInfo) return;
        songEditVersion++;
        songGate.ResetPending();
        if (songEvidence is not null)
        {
            SongRecognitionCheck.IsChecked = false;
        }
    }

    /// <summary>
    /// Turning automatic reading on or off cancels any recognition in flight and bumps the
    /// generation so its result is ignored.
    /// </summary>
    void SongRecognitionToggle(object sender, RoutedEventArgs e)
    {
        if (initializing) return;
        recognitionGeneration++;
        recognitionCancellation?.Cancel();
        songGate.ResetPending();
        SongRecognitionStatus.Text = AutoSongRecognition.IsChecked == true
            ? "게임 창의 곡 선택 화면을 보고 있으면 안정된 정보를 자동으로 채웁니다."
            : "자동 인식 꺼짐 · 화면에서 읽기나 직접 입력을 사용할 수 있습니다.";
    }
    void ResetSongRecognition()
    {
        recognitionGeneration++;
        recognitionCancellation?.Cancel();
        songGate.Reset();
        // The fields are cleared only when they came from recognition, so text the user typed is
        // kept.
        if (songEvidence is not null)
        {
            applyingSongInfo = true;
            try
            {
                SongText.Clear();
                ChartText.Clear();
            }
            finally
            {
                applyingSongInfo = false;
            }
            songEditVersion++;
        }
        songEvidence = null;
        SongRecognitionCheck.Visibility = Visibility.Collapsed;
        SongRecognitionCheck.IsChecked = false;
        SongRecognitionStatus.Text = "곡 선택 화면에서 자동 인식합니다. 직접 입력한 값은 인식 실패 시 유지합니다.";
    }

    /// <summary>
    /// Returns null when nothing was recognized, so manual entries pass. A recognized song must be
    /// checked, or this throws ArgumentException; otherwise it returns a copy marked UserConfirmed.
    /// </summary>
    SongRecognitionEvidence? ConfirmedSongEvidence()
    {
        if (songEvidence is null) return null;
        if (SongRecognitionCheck.IsChecked != true)
        {
            throw new ArgumentException("인식한 곡명·난이도를 확인하고 체크하세요. 틀린 값은 직접 수정할 수 있습니다.");
        }
        return songEvidence with { UserConfirmed = true };
    }

    async Task<object> RunSongRecognitionSmoke(string imagePath)
    {
        await RecognizeSong(0, imagePath, automatic: false);
        if (songEvidence is null || SongText.Text != "felys -final remix-" || ChartText.Text != "HD Lv.14")
            throw new InvalidOperationException("첨부된 곡 선택 화면의 인식 결과가 일치하지 않습니다.");
        bool refusedWithoutConfirmation = false;
        try { ConfirmedSongEvidence(); }
        catch (ArgumentException) { refusedWithoutConfirmation = true; }
        if (!refusedWithoutConfirmation)
            throw new InvalidOperationException("인식 결과 확인 없이 측정을 허용했습니다.");
        SongText.Text = "직접 수정한 곡명";
        // Replaying the same stable screen automatically must not overwrite the manual edit.
        await RecognizeSong(0, imagePath, automatic: true);   // same stable screen replay
        if (SongText.Text != "직접 수정한 곡명")
            throw new InvalidOperationException("같은 곡의 자동 인식이 수동 수정을 덮어썼습니다.");
        // After a gate reset, the first automatic read must not apply, because it is not yet
        // stable; the second must apply.
        songGate.Reset();
        await RecognizeSong(0, imagePath, automatic: true);
        if (SongText.Text != "직접 수정한 곡명")
            throw new InvalidOperationException("자동 인식이 안정화 확인 전에 적용됐습니다.");
        await RecognizeSong(0, imagePath, automatic: true);
        if (SongText.Text != "felys -final remix-")
            throw new InvalidOperationException("안정된 자동 인식이 적용되지 않았습니다.");
        // Recognition starts without awaiting and the field is edited before it ends, so the stale
        // result must be discarded.
        var stale = RecognizeSong(0, imagePath, automatic: false);
        SongText.Text = "인식 도중 직접 수정";
        await stale;
        if (SongText.Text != "인식 도중 직접 수정")
            throw new InvalidOperationException("인식 중 수동 수정이 덮어써졌습니다.");
        await RecognizeSong(0, imagePath, automatic: false);
        SongRecognitionCheck.IsChecked = true;
        var confirmed = ConfirmedSongEvidence()!;
        var metadata = new SessionMetadata(
            Guid.NewGuid().ToString("N"), profile.GameId, profile.ProfileVersion, DateTimeOffset.UtcNow,
            SongText.Text, ChartText.Text, "Image fixture", null, null, null,
            "unknown", "unknown", "ImageRecognitionTest", ReadSettings(), 0, 0)
        { SongRecognition = confirmed };
        history.Begin(metadata);
        // Save a finalized checkpoint, then end the session.
        var smokeEngine = new TimingEngine(metadata.Settings);
        smokeEngine.Finish();
        history.Checkpoint(metadata.Id, smokeEngine, 2560, 1440, 0);
        history.End(metadata.Id, "Completed");
        var saved = history.List().Single(summary => summary.Id == metadata.Id);
        if (saved.Song != metadata.Song || saved.Chart != metadata.Chart)
            throw new InvalidOperationException("인식된 곡 정보 저장 실패");
        history.Export(metadata.Id, Path.Combine(dataDirectory, "recognized-song.csv"));
        SaveSmokeImage("recognized-song.png");
        var result = new
        {
            candidate = confirmed.Candidate,
            confirmed = confirmed.UserConfirmed,
            refusedUnconfirmed = true,
            saved = true,
            exported = true,
            replacedConfirmedEdit = true,
            protectedDuringRecognition = true
        };
        // The summary is also written as indented JSON next to the CSV export.
        File.WriteAllText(Path.Combine(dataDirectory, "recognized-song.json"), JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        return result;
    }
}
