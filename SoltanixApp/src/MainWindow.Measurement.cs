/*
 * Measures note timing on screen from the main window. The constructor loads settings and history
 * and starts a 100 ms UI timer. Settings move between text fields and MeasurementSettings through
 * ReadSettings and ApplySettings, and a preview frame supports calibration. StartClick runs
 * MeasureLive on a worker thread, which feeds frames and lane keys into a TimingEngine and hands
 * Progress snapshots to the UI through Publish. The timer's UpdateProgress draws them, and the
 * session is checkpointed every 5 seconds and then ended. DemoClick drives synthetic playback on
 * the UI thread through the same Publish and UpdateProgress path, and busy locks the controls
 * during either run.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Soltanix.Core;
using Soltanix.Windows;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// settings.json and soltanix.db both live under dataDirectory.
    /// </summary>
    readonly string dataDirectory, databasePath;
    readonly bool smoke;
    // Image arguments of --smoke-test; WindowLoaded runs the self-tests they allow.
    readonly string? ocrTestImage, resultImage, timingImage, replayImage;
    readonly SessionRepository history;
    /// <summary>
    /// The lane modes 4, 5, 6 and 8 fill LaneSelector, and GameId and ProfileVersion go into the
    /// metadata of every session.
    /// </summary>
    readonly GameProfile profile = new("EZ2ON_REBOOT_R", 1, "EZ2ON REBOOT : R", [4, 5, 6, 8], "ScreenEstimated");
    /// <summary>
    /// StartClick holds a work token from this gate for the whole measurement and refuses to start
    /// when none is granted.
    /// </summary>
    readonly UpdateInstallGate updateGate = new();
    readonly SongRecognitionGate songGate = new();
    readonly DispatcherTimer timer;
    readonly Dictionary<string, TextBox> replayInputs = [], resultInputs = [];
    readonly List<AverageTimingBlock> averageBlocks = [];
    readonly object timingProgressLock = new();
    readonly Dictionary<string, RecordingAnalysisSnapshot> analysisSnapshots = [];
    AutomaticRecordingInfo[] analysisRecordings = [];
    /// <summary>
    /// Keys registered per lane mode; ModeChanged copies the matching entry into KeyMap when the
    /// mode changes.
    /// </summary>
    PlayerKeyProfiles keyProfiles = new(4, []);
    int[] keyDraft = new int[4];
    int captureLane = -1;
    /// <summary>
    /// initializing mutes change handlers during construction; busy is true while a live or demo
    /// run is active; closeRequested blocks new runs.
    /// </summary>
    bool editingQuickKeys, initializing, busy, closeRequested, allowClose, closingAutomaticWorker;
    /// <summary>
    /// applyingSettings mutes ModeChanged and GeometryChanged while ApplySettings writes fields one
    /// by one; refreshingWindows mutes TargetChanged while the window list is replaced.
    /// </summary>
    bool applyingSettings, refreshingWindows;
    /// <summary>
    /// The message ReadSettings last wrote, so a later successful read clears StatusText only if
    /// that same message is still shown.
    /// </summary>
    string? settingsError;
    /// <summary>
    /// The last handle TargetChanged saw; a different handle resets song recognition.
    /// </summary>
    nint chosenTarget;
    VideoFrame? previewFrame;
    nint previewTarget;
    /// <summary>
    /// Settings the overlay is drawn from; null after the fields could not be read for a preview.
    /// </summary>
    MeasurementSettings? displayedSettings;
    IReadOnlyList<TimingSample> displayedSamples = [];
    string? displayedSessionId;
    // Written by the measurement thread, drawn by the timer on the UI thread.
    Progress? progress, lastDisplayed;
    /// <summary>
    /// Exists only while a live or demo run is going; StopClick cancels it, and the run disposes it
    /// in its finally block.
    /// </summary>
    CancellationTokenSource? cancellation;

    public MainWindow(string dataDir, bool smokeTest, string? ocrTestImage, string? resultImage, string? timingImage, string? replayImage)
    {
        // Set first so that handlers fired by filling controls below return early; cleared on the
        // last line.
        initializing = true;
        InitializeComponent();
        dataDirectory = dataDir; smoke = smokeTest;
        this.ocrTestImage = ocrTestImage; this.resultImage = resultImage; this.timingImage = timingImage; this.replayImage = replayImage;
        databasePath = Path.Combine(dataDirectory, "soltanix.db");
        // The repository opens soltanix.db inside the data directory.
        history = new SessionRepository(databasePath);
        LaneSelector.ItemsSource = profile.LaneModes; LaneSelector.ItemStringFormat = "{0}키";
        AnchorSelector.DisplayMemberPath = "Key"; AnchorSelector.SelectedValuePath = "Value";
        AnchorSelector.ItemsSource = new Dictionary<string, JudgmentAnchor> { ["노트 중앙"] = JudgmentAnchor.NoteCenter, ["노트 아래"] = JudgmentAnchor.NoteBottom, ["노트 머리"] = JudgmentAnchor.NoteHead };
        // The records these lists hold carry their display text in Label.
        ResultsList.DisplayMemberPath = ResultSessionSelector.DisplayMemberPath = ReplayList.DisplayMemberPath = ReplaySessionSelector.DisplayMemberPath = TimingBlocksList.DisplayMemberPath = "Label";
        InitializeReplay();
        InitializeResultFields();
        // Saved settings are applied before statistics and diagnostics are first drawn.
        LoadSettings();
        DisplayStatistics(); DisplayDiagnostics(null);
        PreviewPlaceholder.Text = "게임 창을 선택하고 화면 보기를 누르세요.";
        HomeRecordingHelp.Text = "기록을 고르면 첫 화면과 분석 진행을 보여 줍니다. 세부 검토에서 프레임과 키 입력을 함께 볼 수 있어요.";
        // Called directly to fill the window list; while initializing it leaves StatusText alone.
        RefreshWindowsClick(this, new RoutedEventArgs());
        RefreshHistory();
        // The quick-play worker compares the foreground window with this window's handle, so it must exist before Show.
        new WindowInteropHelper(this).EnsureHandle();
        InitializeAutomaticRecording();
        SetBusy(false);
        // Every 100 ms the tick shows new progress, advances timing and automatic recording,
        // handles a pending close, then awaits result and song polling; any exception goes to
        // ShowError so the timer keeps running.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += async (_, _) =>
        {
            try
            {
                UpdateProgress(); UpdateTimingProgress(); UpdateAutomaticRecording(); CloseAfterTimingWork();
                await PollResults(); await PollSongRecognition();
            }
            catch (Exception ex) { ShowError(ex); }
        };
        timer.Start();
        initializing = false;
    }

    void MainTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes of lists inside the tabs bubble up here too.
        if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;
        // Only a change of MainTabs itself reaches this point.
        UpdateNavigation();
        // Shell pages have their own start button; the measurement footer belongs to the advanced tools.
        if (productShellEnabled) FooterActions.Visibility = MainTabs.SelectedIndex >= 5 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// With report false, errors propagate without touching StatusText, because the exception
    /// filter only matches when report is true.
    /// </summary>
    MeasurementSettings ReadSettings(bool report = true)
    {
        try
        {
            // Invariant culture, so "0.5" parses the same on any system locale; text that does not
            // parse throws with the field's label.
            double Number(TextBox box, string label) => double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw new ArgumentException($"{label}에 숫자를 입력하세요.");
            // An empty lane or anchor selection falls back to 4 lanes and NoteCenter; the
            // threshold accepts plain digits only.
            var settings = new MeasurementSettings
            {
                Gear = new NormalizedRect(Number(GearX, "레인 영역 X"), Number(GearY, "레인 영역 Y"), Number(GearWidth, "레인 영역 너비"), Number(GearHeight, "레인 영역 높이")),
                JudgmentY = Number(JudgmentY, "판정선 Y"),
                LaneCount = LaneSelector.SelectedItem as int? ?? 4,
                VirtualKeys = LaneKeyMap.Parse(KeyMap.Text),
                Anchor = AnchorSelector.SelectedValue as JudgmentAnchor? ?? JudgmentAnchor.NoteCenter,
                BrightnessThreshold = int.TryParse(Threshold.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var threshold) ? threshold : throw new ArgumentException("밝기 기준에 1~254의 정수를 입력하세요."),
                CalibrationConfirmed = CalibrationCheck.IsChecked == true,
            };
            // The applied alignment only holds for the screen and fields it was fitted on.
            if (activeTimingAlignment is { } alignment && AlignmentContextMatches(alignment) && alignment.Matches(settings))
                settings = settings with { TimingAlignment = alignment };
            // Validate runs on the final settings, with any attached alignment included.
            settings.Validate();
            // Clears the status only when it still shows this method's own error, so a newer
            // message is kept.
            if (report && settingsError is not null) { if (StatusText.Text == settingsError) StatusText.Text = ""; settingsError = null; }
            return settings;
        }
        catch (Exception ex) when (report)
        {
            StatusText.Text = settingsError = "설정 확인 · " + ex.Message;
            throw;
        }
    }

    /// <summary>
    /// False without a preview frame, so an alignment is dropped until a preview exists; an
    /// alignment fitted at 1920 × 1080 does not apply to a 1280 × 720 preview or to another capture
    /// backend.
    /// </summary>
    bool AlignmentContextMatches(TimingAlignmentProfile? alignment) =>
        alignment is not null && alignment.CaptureBackend == WindowCapture.PreferredBackend &&
        previewFrame is { } frame && frame.Width == alignment.Width && frame.Height == alignment.Height;

    /// <summary>
    /// Writes every field from the settings; the finally block clears applyingSettings even if a
    /// setter throws.
    /// </summary>
    void ApplySettings(MeasurementSettings settings)
    {
        // The "R" format round-trips, so reading the field back yields the same double.
        static string Text(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        applyingSettings = true;
        try
        {
            LaneSelector.SelectedItem = settings.LaneCount;
            AnchorSelector.SelectedValue = settings.Anchor;
            KeyMap.Text = LaneKeyMap.Format(settings.VirtualKeys);
            GearX.Text = Text(settings.Gear.X); GearY.Text = Text(settings.Gear.Y);
            GearWidth.Text = Text(settings.Gear.Width); GearHeight.Text = Text(settings.Gear.Height);
            JudgmentY.Text = Text(settings.JudgmentY);
            // The slider first: its change handler writes Threshold.
            BrightnessSlider.Value = settings.BrightnessThreshold;
            Threshold.Text = settings.BrightnessThreshold.ToString(CultureInfo.InvariantCulture);
            CalibrationCheck.IsChecked = settings.CalibrationConfirmed;
            // Storing the alignment lets ReadSettings attach it again while the context still
            // matches.
            activeTimingAlignment = settings.TimingAlignment;
            ShowTimingLanes(settings.LaneCount);
        }
        finally { applyingSettings = false; }
    }

    /// <summary>
    /// A missing file silently keeps the defaults; an unreadable or invalid file falls back to
    /// defaults and says so in StatusText.
    /// </summary>
    void LoadSettings()
    {
        var path = Path.Combine(dataDirectory, "settings.json");
        var settings = new MeasurementSettings();
        try
        {
            // Deserialize returning null keeps the default object, which is validated as well.
            if (File.Exists(path)) { settings = JsonSerializer.Deserialize<MeasurementSettings>(File.ReadAllText(path)) ?? settings; settings.Validate(); }
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentException)
        {
            settings = new MeasurementSettings();
            StatusText.Text = "저장된 화면 설정을 읽지 못해 기본값을 사용합니다 · " + ex.Message;
        }
        ApplySettings(settings);
        displayedSettings = settings;
        DrawOverlay();
    }

    /// <summary>
    /// The previous lane index is clamped to the new count: index 6 becomes 3 with 4 lanes, and no
    /// selection (-1) becomes 0.
    /// </summary>
    void ShowTimingLanes(int lanes)
    {
        var selected = TimingLane.SelectedIndex;
        TimingLane.ItemsSource = Enumerable.Range(1, lanes).Select(lane => $"레인 {lane}").ToArray();
        TimingLane.SelectedIndex = Math.Clamp(selected, 0, lanes - 1);
    }

    void ModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (initializing || applyingSettings || LaneSelector.SelectedItem is not int lanes) return;
        // Keys registered for this mode on the home page fill the map; otherwise the user types them.
        if (keyProfiles.Profiles.GetValueOrDefault(lanes) is { } keys) KeyMap.Text = LaneKeyMap.Format(keys.VirtualKeys);
        ShowTimingLanes(lanes);
        // Re-reads all fields so the overlay follows the new lane count.
        GeometryChanged(sender, e);
    }

    void GeometryChanged(object sender, RoutedEventArgs e)
    {
        // Ignored during a run, so editing fields cannot change the overlay mid-measurement.
        if (initializing || applyingSettings || busy) return;
        try
        {
            var settings = ReadSettings();
            // Keeps the slider in step with a threshold typed into the text box.
            BrightnessSlider.Value = settings.BrightnessThreshold;
            displayedSettings = settings;
            DrawOverlay();
        }
        catch (Exception) { } // ReadSettings has put the error in StatusText.
    }

    /// <summary>
    /// Keeps the previous window if it is still listed, otherwise selects the first window
    /// recognized as the game, otherwise none.
    /// </summary>
    void RefreshWindowsClick(object sender, RoutedEventArgs e)
    {
        var chosen = (WindowSelector.SelectedItem as CaptureWindow)?.Handle;
        var windows = WindowCatalog.List(false);
        refreshingWindows = true;
        try
        {
            WindowSelector.ItemsSource = windows;
            WindowSelector.SelectedItem = windows.FirstOrDefault(w => w.Handle == chosen) ?? windows.FirstOrDefault(WindowCatalog.IsEz2onGame);
        }
        finally { refreshingWindows = false; }
        // Called once explicitly, since refreshingWindows muted it during the list swap.
        TargetChanged(sender, e);
        if (!initializing) StatusText.Text = windows.Length == 0 ? "캡처할 창이 없습니다. 게임을 실행한 뒤 새로고침하세요." : $"창 {windows.Length}개를 찾았습니다.";
    }

    void TargetChanged(object sender, RoutedEventArgs e)
    {
        if (refreshingWindows) return;
        // No selection counts as handle 0, which disables preview.
        var handle = (WindowSelector.SelectedItem as CaptureWindow)?.Handle ?? 0;
        PreviewButton.IsEnabled = handle != 0 && !busy;
        // The same handle keeps the current song recognition.
        if (handle == chosenTarget) return;
        chosenTarget = handle;
        // A song read from another window must not label this one.
        ResetSongRecognition();
    }

    async void PreviewClick(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (WindowSelector.SelectedItem is not CaptureWindow target) { StatusText.Text = "화면을 볼 게임 창을 선택하세요."; return; }
        PreviewButton.IsEnabled = false;
        StatusText.Text = "게임 화면을 받는 중…";
        try
        {
            var frame = await CaptureInFront(target);
            // Clearing progress stops UpdateProgress from drawing an older run's frame over this
            // preview.
            CancelCalibration();
            progress = lastDisplayed = null;
            previewTarget = target.Handle; previewFrame = frame;
            DemoPanel.Visibility = Visibility.Collapsed;
            SourceLabel.Text = "미리보기 · " + target.Title;
            CaptureInfo.Text = $"{frame.Width} × {frame.Height} · {WindowCapture.PreferredBackend}";
            StatusText.Text = "미리보기를 불러왔습니다. 레인 영역과 판정선이 맞는지 확인하세요.";
            // After a demo or a stored session the overlay must show the fields again; a wrong field keeps its error in StatusText.
            try { displayedSettings = ReadSettings(); } catch (Exception) { displayedSettings = null; }
            ShowFrame(frame);
            CalibrationTools.IsEnabled = CanCalibrate;
        }
        catch (Exception ex) { ShowError(ex); }
        finally { PreviewButton.IsEnabled = !busy; }
    }

    /// <summary>
    /// The finally block reactivates this window even if the capture throws.
    /// </summary>
    async Task<VideoFrame> CaptureInFront(CaptureWindow target)
    {
        // The capture takes only the game's own pixels, so the game comes in front for the moment of the frame.
        WindowCatalog.ActivateEz2on(target);
        // Capture runs on the thread pool with no cancellation, so the UI stays responsive while
        // it waits.
        try { return await Task.Run(() => CaptureSongFrame(target.Handle, CancellationToken.None)); }
        finally { Activate(); }
    }

    void ShowFrame(VideoFrame frame)
    {
        PreviewImage.Source = FrameBitmap.ToBitmap(frame);
        PreviewPlaceholder.Visibility = Visibility.Collapsed;
        DrawOverlay();
    }

    void DetectLineClick(object sender, RoutedEventArgs e)
    {
        if (!CanCalibrate) { StatusText.Text = "먼저 화면 보기로 게임 화면을 불러오세요."; return; }
        try
        {
            // report false sends a bad field to ShowError through the catch block instead of
            // writing StatusText.
            var current = ReadSettings(false);
            var line = NoteDetector.FindJudgmentLine(previewFrame!, current.Gear) ??
                throw new ArgumentException("레인 영역 아래쪽에서 밝은 판정선을 찾지 못했습니다. 판정선 클릭으로 직접 지정하세요.");
            // The line is anchored at the horizontal center of the lane area, at the Y where it
            // was found.
            var updated = CalibrationGeometry.SelectLine(current, new NormalizedPoint(current.Gear.X + current.Gear.Width / 2, line.Y));
            ApplySettings(updated);
            displayedSettings = updated;
            CancelCalibration();
            CalibrationHelp.Text = $"판정선 자동 찾기 · Y {line.Y:F4} · 실제 판정선과 맞는지 확인하세요.";
        }
        catch (Exception ex) { ShowError(ex); }
    }

    void SaveFrameClick(object sender, RoutedEventArgs e)
    {
        if (previewFrame is null) { StatusText.Text = "저장할 화면이 없습니다. 먼저 화면 보기를 누르세요."; return; }
        // The default name carries the local time to the second.
        var dialog = new SaveFileDialog { Filter = "PNG 이미지|*.png", FileName = $"soltanix-frame-{DateTime.Now:yyyyMMdd-HHmmss}.png" };
        if (dialog.ShowDialog(this) != true) return;
        try { SavePng(FrameBitmap.ToBitmap(previewFrame), dialog.FileName); StatusText.Text = "현재 화면을 이미지로 저장했습니다."; }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// The single place that enables controls for the busy state; song, result and replay controls
    /// also check their own flags.
    /// </summary>
    void SetBusy(bool value)
    {
        busy = value;
        StartButton.IsEnabled = !value; StopButton.IsEnabled = value;
        SetupPanel.IsEnabled = !value;
        PreviewButton.IsEnabled = !value && WindowSelector.SelectedItem is CaptureWindow;
        CalibrationTools.IsEnabled = CanCalibrate;
        ReadSongButton.IsEnabled = ReadSongImageButton.IsEnabled = !value && !recognizingSong;
        ResultReadScreen.IsEnabled = ResultReadImage.IsEnabled = ResultSave.IsEnabled = !value && !readingResults;
        ReplayEditor.IsEnabled = !value && editingReplay is not null;
        UpdateQuickPlayControls();
    }

    void FinishBusy()
    {
        SetBusy(false);
        // A close asked for while busy goes through now that the work is saved.
        CloseAfterTimingWork();
    }

    /// <summary>
    /// Only requests cancellation; the running StartClick or DemoClick finishes, saves and calls
    /// FinishBusy.
    /// </summary>
    void StopClick(object sender, RoutedEventArgs e)
    {
        if (!busy) return;
        cancellation?.Cancel();
        StopButton.IsEnabled = false;
        StatusText.Text = "측정을 마무리하는 중…";
    }

    /// <summary>
    /// Intervals over elapsed time: 61 frames spanning 1000 ms give 60 fps; fewer than two frames
    /// give 0.
    /// </summary>
    static double ObservedRate(TimingEngine engine) =>
        engine.Frames.Count > 1 ? (engine.Frames.Count - 1) * 1000 / (engine.Frames[^1].TimeMs - engine.Frames[0].TimeMs) : 0;

    /// <summary>Called on the measuring thread; the snapshot copies what the UI thread reads.</summary>
    void Publish(VideoFrame? frame, MeasurementSettings settings, TimingEngine engine, string source, double nowMs, bool? foreground, bool ended = false)
    {
        // Keys pressed in the last 150 ms light their lane under the judgment line.
        var recent = engine.Inputs.Skip(Math.Max(0, engine.Inputs.Count - 16)).Where(i => i.TimeMs >= nowMs - 150).ToArray();
        // A fresh object on each call lets UpdateProgress detect news by reference, and the array
        // copies stop the UI reading lists the engine keeps changing.
        Volatile.Write(ref progress, new Progress(frame, settings, [.. engine.LastDetections], [.. engine.Samples], recent, engine.Diagnostics,
            engine.FrameCount, nowMs, ObservedRate(engine), nowMs - engine.LastFrameMs, foreground, ended, source));
    }

    void UpdateProgress()
    {
        // Volatile.Read pairs with the write in Publish, so the timer sees a fully built snapshot.
        var shown = Volatile.Read(ref progress);
        if (shown is null || ReferenceEquals(shown, lastDisplayed)) return;
        lastDisplayed = shown;
        displayedSettings = shown.Settings; displayedSamples = shown.Samples;
        // The final publish carries no frame, so the last frame stays on screen and only the
        // overlay is redrawn.
        if (shown.Frame is { } frame) { previewFrame = frame; ShowFrame(frame); } else DrawOverlay();
        DisplayStatistics();
        DisplayDiagnostics(shown.Diagnostics, shown.Foreground, shown.FrameAgeMs, shown.Ended);
        CaptureInfo.Text = $"{(shown.Frame is { } f ? $"{f.Width} × {f.Height} · " : "")}프레임 {shown.Frames:N0} · {shown.ObservedRate:F1} fps · {shown.DurationMs / 1000:F1}초 · 입력 {shown.Inputs:N0}";
        QualityText.Text = shown.Source == "Live"
            ? "화면 노트와 입력의 대응으로 계산한 추정치입니다. 게임의 개별 판정과는 다릅니다."
            : "예제 재생 · 합성 화면과 입력으로 측정 과정을 보여 줍니다. 실제 실력 평가가 아닙니다.";
    }

    async void StartClick(object sender, RoutedEventArgs e)
    {
        // Refuses to start while any other reading, recognition, quick play or close is pending.
        if (busy || readingTiming || readingReplay || recognizingSong || readingResults || closeRequested || Volatile.Read(ref activeQuickPlay) != null) return;
        // Held for the whole session, so an update cannot install mid-measurement.
        using var work = updateGate.TryEnterWork();
        if (work is null) { StatusText.Text = "업데이트를 설치하는 중에는 측정을 시작할 수 없습니다."; return; }
        // Declared outside the try so they stay usable after setup succeeds.
        CaptureWindow target; MeasurementSettings settings; SessionMetadata metadata; TimingEngine engine; QpcClock clock;
        try
        {
            target = WindowSelector.SelectedItem as CaptureWindow ?? throw new ArgumentException("측정할 게임 창을 선택하세요.");
            settings = ReadSettings();
            if (!settings.CalibrationConfirmed) throw new ArgumentException("화면 보정을 확인한 뒤 게임 설정 확인란을 체크하세요.");
            string? Text(TextBox box) => string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
            // Blank means not given; "Infinity" and "NaN" parse under Float but are rejected by
            // the finite check.
            double? Number(TextBox box, string label) => Text(box) is not { } text ? null
                : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) ? value
                : throw new ArgumentException($"{label}에 숫자를 입력하세요.");
            // The clock's origin and frequency are stored in the metadata with the session.
            clock = new QpcClock();
            metadata = new SessionMetadata(Guid.NewGuid().ToString("N"), profile.GameId, profile.ProfileVersion, DateTimeOffset.UtcNow,
                SongText.Text.Trim(), ChartText.Text.Trim(), Text(GameVersionText), Number(SpeedText, "배속"), Number(VisualOffsetText, "화면 오프셋"),
                Number(AudioOffsetText, "오디오 오프셋"), Text(NoteSkinText), Text(GearSkinText), "Live", settings, clock.Origin, clock.Frequency)
            { SongRecognition = ConfirmedSongEvidence(), CaptureBackend = WindowCapture.PreferredBackend };
            engine = new TimingEngine(settings);
            // If Begin throws, the method returns before busy is set or a result watch is armed.
            history.Begin(metadata);
        }
        catch (Exception ex) { ShowError(ex); return; }
        ArmResultWatch(metadata, target.Handle);
        CancelCalibration();
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        SetBusy(true);
        progress = lastDisplayed = null;
        previewTarget = target.Handle; displayedSessionId = metadata.Id;
        DemoPanel.Visibility = Visibility.Collapsed;
        SourceLabel.Text = "LIVE · " + target.Title;
        StatusText.Text = "측정 중 · 게임 창을 전경에 두고 플레이하세요. 중지 버튼으로 끝냅니다.";
        string status;
        // An exception from the worker records the session as "Failed".
        try { status = await Task.Run(() => MeasureLive(target.Handle, settings, engine, metadata.Id, clock, token)); }
        catch (Exception ex) { status = "Failed"; ShowError(ex); }
        try
        {
            // After the worker stops: finish the engine, publish the ended snapshot and draw it at
            // once, then save a last checkpoint and close the session.
            engine.Finish();
            Publish(null, settings, engine, "Live", clock.NowMs, null, true);
            UpdateProgress();
            var last = engine.Frames.LastOrDefault();
            // A run without any frame stores a size of 0 × 0.
            history.Checkpoint(metadata.Id, engine, last?.Width ?? 0, last?.Height ?? 0, ObservedRate(engine));
            history.End(metadata.Id, status);
            RefreshHistory();
            // A failed run keeps the error that ShowError already displayed.
            if (status != "Failed")
                StatusText.Text = (status == "WindowClosed" ? "게임 창이 닫혀 측정을 끝냈습니다. " : "측정을 끝냈습니다. ") + $"대응 표본 {engine.Samples.Count}개를 저장했습니다.";
        }
        catch (Exception ex) { ShowError(ex); }
        finally { cancellation?.Dispose(); cancellation = null; FinishBusy(); }
    }

    /// <summary>Runs off the UI thread: frames and lane keys of the game window into the engine until stopped or the window closes.</summary>
    string MeasureLive(nint target, MeasurementSettings settings, TimingEngine engine, string sessionId, QpcClock clock, CancellationToken token)
    {
        // The keyboard callback runs off this thread; the queue hands its key-down presses to the
        // loop.
        var keys = new ConcurrentQueue<KeyInput>();
        using var capture = WindowCapture.Create(target, clock, true);
        using var keyboard = new KeyboardInput(clock, key => { if (key.IsDown) keys.Enqueue(key); });
        VideoFrame? last = null;
        // The first publish happens on the first pass; the first checkpoint waits until the clock
        // reaches 5000 ms.
        double nextPublish = 0, nextCheckpoint = 5000;
        while (!token.IsCancellationRequested)
        {
            if (!WindowCatalog.IsWindow(target)) return "WindowClosed";
            var frame = capture.Next(20);
            // Keys pressed while another window has focus are not meant for the game.
            bool foreground = WindowCatalog.IsForeground(target);
            // The queue is drained on every pass, so presses made while the game is in the
            // background are discarded, not deferred. The lane is the key's index in VirtualKeys:
            // with four keys, the third key maps to lane 2.
            while (keys.TryDequeue(out var key))
                if (foreground && Array.IndexOf(settings.VirtualKeys, key.VirtualKey) is var lane and >= 0)
                    engine.AddInput(lane, key.VirtualKey, key.TimeMs, key.QpcTicks);
            // A pass without a new frame leaves last on the previous frame.
            if (frame is not null) { engine.AddFrame(frame); last = frame; }
            var now = clock.NowMs;
            // Snapshots go out at most every 50 ms.
            if (now >= nextPublish) { nextPublish = now + 50; Publish(last, settings, engine, "Live", now, foreground); }
            if (now >= nextCheckpoint)
            {
                nextCheckpoint = now + 5000;
                // The store is used from the UI thread only; this thread waits, so the engine holds still.
                Dispatcher.Invoke(() => history.Checkpoint(sessionId, engine, last?.Width ?? 0, last?.Height ?? 0, ObservedRate(engine)));
            }
        }
        // Reached only through cancellation; a closed window returns earlier.
        return "Completed";
    }

    async void DemoClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming || readingReplay || recognizingSong || readingResults || closeRequested) return;
        // The demo uses fixed synthetic settings, not the fields, and is stored with source
        // "Synthetic" and a zero clock origin and frequency.
        var settings = SyntheticSession.Settings;
        var metadata = new SessionMetadata(Guid.NewGuid().ToString("N"), profile.GameId, profile.ProfileVersion, DateTimeOffset.UtcNow,
            "예제 패턴", "예제", null, null, null, null, null, null, "Synthetic", settings, 0, 0) { CaptureBackend = "Synthetic" };
        try { history.Begin(metadata); } catch (Exception ex) { ShowError(ex); return; }
        var playback = new SyntheticPlayback();
        var timeline = new List<DemoObservation>();
        // The result watch is reset, not armed, since no game result follows a demo.
        ResetResultWatch();
        CancelCalibration();
        cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        SetBusy(true);
        progress = lastDisplayed = null;
        previewTarget = 0; displayedSessionId = metadata.Id;
        SourceLabel.Text = "SYNTHETIC · 예제 재생";
        DemoPanel.Visibility = Visibility.Visible;
        // The bar and label count in seconds.
        DemoProgressBar.Maximum = SyntheticPlayback.DurationMs / 1000;
        StatusText.Text = "예제 재생 중 · 합성 화면과 입력을 실제 측정과 같은 과정으로 처리합니다.";
        // Playback follows wall-clock time, capped at the playback duration so the last step lands
        // exactly on the end.
        var clock = Stopwatch.StartNew();
        try
        {
            while (!playback.Completed && !token.IsCancellationRequested)
            {
                playback.AdvanceTo(Math.Min(SyntheticPlayback.DurationMs, clock.Elapsed.TotalMilliseconds));
                var engine = playback.Engine;
                // One line a second of playback, each with a short hash of the frame shown.
                if (timeline.Count == 0 || playback.TimeMs >= timeline[^1].TimeMs + 1000 || playback.Completed)
                {
                    // Only the first 8 hex characters of the SHA-256 of the pixels are kept;
                    // identical frames show identical hashes.
                    timeline.Add(new DemoObservation(playback.TimeMs, engine.Inputs.Count, engine.Samples.Count, Convert.ToHexString(SHA256.HashData(playback.CurrentFrame.Bgra))[..8]));
                    DemoEventText.Text = string.Join("\n", timeline.Select(o => $"{o.TimeMs / 1000:F1}초 · 입력 {o.Inputs} · 대응 {o.Samples} · 화면 {o.FrameHash}"));
                }
                Publish(playback.CurrentFrame, settings, engine, "Synthetic", playback.TimeMs, true, playback.Completed);
                // Drawn directly, because this loop runs on the UI thread between awaits.
                UpdateProgress();
                DemoProgressBar.Value = playback.TimeMs / 1000;
                DemoProgressLabel.Text = $"{playback.TimeMs / 1000:F1} / {SyntheticPlayback.DurationMs / 1000:F0}초";
                // The delay yields the UI thread; once playback completes the loop exits without
                // waiting.
                if (!playback.Completed) await Task.Delay(30);
            }
            playback.Engine.Finish();
            history.Checkpoint(metadata.Id, playback.Engine, playback.CurrentFrame.Width, playback.CurrentFrame.Height, ObservedRate(playback.Engine));
            // A demo cut short is saved as "Stopped", with everything up to the point reached.
            history.End(metadata.Id, playback.Completed ? "Completed" : "Stopped");
            RefreshHistory();
            StatusText.Text = playback.Completed ? "예제 세션을 기록에 저장했습니다 · 실제 실력 평가가 아닙니다." : "예제 재생을 멈췄습니다. 재생한 구간까지 저장했습니다.";
        }
        catch (Exception ex) { ShowError(ex); }
        finally { cancellation?.Dispose(); cancellation = null; FinishBusy(); }
    }

}
