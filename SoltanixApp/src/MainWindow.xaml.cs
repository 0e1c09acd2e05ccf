/*
 * Runs the window's automatic recording flow: it repairs recordings left marked as in progress,
 * starts and stops a background observation worker, and refreshes the progress and analysis panels
 * from a UI tick. The worker hands status to the UI only through automaticProgress, using Volatile
 * writes and reads. Analysis snapshots are cached per recording Id and cleared whenever the
 * recording list is replaced. InitializeAutomaticRecording repairs metadata before it lists
 * recordings and starts the worker, so the first listing already shows the corrected counts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Soltanix.Core;
using Soltanix.Windows;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read with Volatile.Read in ShowAnalysisProgress. Its Update is applied only to the recording
    /// whose resolved folder equals its Directory.
    /// </summary>
    LiveAnalysisProgress? liveAnalysisProgress;
    bool analysisPaused;
    bool productShellEnabled;
    CancellationTokenSource? automaticCancellation;
    Task? automaticTask;
    AutomaticRecordingProgress? automaticProgress;
    /// <summary>
    /// Holds the last progress object that was displayed, so the text is rewritten only when the
    /// worker publishes a new instance.
    /// </summary>
    AutomaticRecordingProgress? shownAutomaticProgress;
    /// <summary>
    /// Deadline that limits list and coaching refreshes to one every 3 seconds.
    /// </summary>
    DateTime nextRecordingRefresh;
    TimingAlignmentProfile? activeTimingAlignment;
    TimingDisplayRegions? timingRegions;
    VideoFrame? timingFrame;
    MeasurementSettings? averageOriginal;
    ScreenRect? averageBounds;
    string? averageContext;
    string? selectingTimingRegion;
    NormalizedPoint? timingDragStart, timingDragEnd;
    bool collectingAverage, readingTiming;
    (VideoFrame? Frame, int Count, string Message, string Raw)? timingProgress;
    CalibrationTool calibrationTool = CalibrationTool.None;
    NormalizedPoint? dragStart, dragEnd;
    bool refreshingCoaching;
    CoachingReport? coachingReport;
    SessionMetadata? coachingMetadata;
    CoachVideo? coachingVideo;
    bool refreshingRecordingLists;
    string? previewId;
    PlayerKeyProfile? playerKeys;
    bool captureSequence, changingKeyMode;
    QuickPlayRequest? activeQuickPlay;
    string? nextRecordingSelectionId;
    IntPtr quickAppHandle;
    bool stoppingRecording, readingReplay, loadingReplay;
    SavedReplayJudgments? editingReplay;
    string? lastReplayReportPath;
    ResultRecognitionGate? resultGate;
    IntPtr resultTarget;
    long nextResultPoll, resultWaitUntil, resultGeneration;
    bool readingResults, resultScreenVisible;
    CancellationTokenSource? resultCancellation;
    SavedGameResult? editingResult;
    CancellationTokenSource? recognitionCancellation;
    bool recognizingSong, applyingSongInfo;
    long nextSongPoll, songEditVersion, recognitionGeneration;
    SongRecognitionEvidence? songEvidence;
    WindowsUpdater? updater;
    bool updatePreferencesReady;
    /// <summary>
    /// Clearing the cache makes ShowAnalysisProgress read each recording's snapshot from disk again
    /// on its next pass.
    /// </summary>
    void RefreshAnalysisSnapshots(AutomaticRecordingInfo[] recordings)
    {
        analysisRecordings = recordings;
        analysisSnapshots.Clear();
        UpdateAnalysisPanels();
    }

    void UpdateAnalysisPanels()
    {
        // Returns early while these panels are still null.
        if (HomeAnalysisPanel is null || LibraryAnalysisPanel is null)
            return;
        ShowAnalysisProgress(AutomaticList.SelectedItem as AutomaticRecordingInfo,
            HomeAnalysisPanel, HomeAnalysisLabel, HomeAnalysisPercent, HomeAnalysisBar, HomeAnalysisFeedback);
        ShowAnalysisProgress(LibraryList.SelectedItem as AutomaticRecordingInfo,
            LibraryAnalysisPanel, LibraryAnalysisLabel, LibraryAnalysisPercent, LibraryAnalysisBar, LibraryAnalysisFeedback);
    }

    void ShowAnalysisProgress(AutomaticRecordingInfo? selected, Border panel, TextBlock label,
        TextBlock percent, ProgressBar bar, Button button)
    {
        // The panel appears only for a selected recording that has at least one frame and is not
        // still being recorded.
        panel.Visibility = selected is { Frames: > 0 } && selected.Status != "Recording"
            ? Visibility.Visible : Visibility.Collapsed;
        button.Visibility = Visibility.Collapsed;
        button.Tag = null;
        if (panel.Visibility != Visibility.Visible || selected is null)
            return;
        // Combines the selected recording with every recording that has frames and shares its
        // non-null QuickPlayId. Snapshots are read from disk once per Id and then reused from the
        // cache.
        var live = Volatile.Read(in liveAnalysisProgress);
        var aggregate = RecordingAnalysisSnapshot.Combine(analysisRecordings
            .Where(i => i.Frames > 0 && (i.Id == selected.Id ||
                (selected.QuickPlayId is not null && i.QuickPlayId == selected.QuickPlayId)))
            .ToArray()
            .Select(i => ((analysisSnapshots.TryGetValue(i.Id, out var snapshot)
                ? snapshot
                : analysisSnapshots[i.Id] = RecordingAnalysisSnapshot.Read(RecordingFolders.Resolve(
                    RecordingRoot, i.Id), i)).WithLive(live?.Directory ==
                        RecordingFolders.Resolve(RecordingRoot, i.Id) ? live.Update : null), i.Frames))
            .ToArray());
        var quickPlay = Volatile.Read(in activeQuickPlay);
        // While the selected recording's quick play is active, the panel never shows as complete,
        // even if every snapshot reports completion.
        bool recording = quickPlay is not null && selected.QuickPlayId == quickPlay.Id;
        bool complete = aggregate.Completed && !recording;
        // Progress stays capped at 99 until the analysis is complete. For example, a fraction of
        // 0.997 floors to 99.7, which gives 99, and 1.0 without Completed also gives 99.
        double value = complete ? 100 : Math.Min(99, Math.Floor(aggregate.Fraction * 100));
        bar.Value = value;
        percent.Text = $"{value:0}%";
        // The label is chosen in priority order: recording, complete, error, paused, and then the
        // aggregate's own label.
        label.Text = recording
            ? "기록을 마치면 분석을 이어갑니다"
            : complete ? "분석 완료 · 피드백이 준비됐어요"
            : aggregate.Error is not null ? "분석 일부 보류 · 저장된 기록은 유지됩니다"
            : Volatile.Read(in analysisPaused) ? "잠시 쉬는 중 · 게임을 마치면 이어서 분석해요"
            : aggregate.Label;
        if (!complete)
            return;
        // The button gets its Id tag only when the analysis is complete, and
        // OpenAnalysisFeedbackClick depends on that tag.
        button.Tag = selected.Id;
        button.Visibility = Visibility.Visible;
    }

    void OpenAnalysisFeedbackClick(object sender, RoutedEventArgs e)
    {
        // Ignores senders that have no string tag, such as a button whose tag was cleared.
        if (sender is not Button { Tag: string id })
            return;
        // Refreshes coaching first so that newly finished recordings can be found. If no video has
        // a part with this Id, it only refreshes the recording list and stays on the current tab.
        RefreshCoaching();
        var coaching = CoachSessionList.Items.OfType<CoachVideo>()
            .FirstOrDefault(v => v.Parts.Any(p => p.Info.Id == id));
        if (coaching is null)
        {
            RefreshAutomaticRecordings();
            return;
        }
        CoachSessionList.SelectedItem = coaching;
        // Index 8 is the same tab on which UpdateAutomaticRecording refreshes coaching.
        MainTabs.SelectedIndex = 8;
        CoachScroll.ScrollToHome();
        ShowCoaching();
    }
    string RecordingRoot => Path.Combine(dataDirectory, "recordings");
    void InitializeAutomaticRecording()
    {
        InitializeQuickPlay();
        // Smoke mode skips the product shell and the naming pass, and StartAutomaticWorker also
        // returns early in smoke mode.
        if (!smoke) ActivateProductShell();
        UpdateSimpleSettings();
        RecoverAutomaticRecordings();
        if (!smoke && Directory.Exists(RecordingRoot))
        {
            foreach (var folder in Directory.GetDirectories(RecordingRoot))
                TryNameCompletedRecording(folder);
        }
        MainTabs.SelectedIndex = 5;
        RefreshAutomaticRecordings();
        StartAutomaticWorker();
    }

    void RecoverAutomaticRecordings()
    {
        if (!Directory.Exists(RecordingRoot)) return;
        // The list is copied first because the loop creates .tmp files and moves them inside the
        // same directories it searches.
        foreach (var metadataPath in Directory.EnumerateFiles(RecordingRoot, "recording.json", SearchOption.AllDirectories).ToArray())
        {
            try
            {
                var info = System.Text.Json.JsonSerializer.Deserialize<AutomaticRecordingInfo>(File.ReadAllText(metadataPath));
                // Only metadata still marked as Recording is rewritten, and its status becomes
                // Interrupted.
                if (info?.Status != "Recording") continue;
                var folder = Path.GetDirectoryName(metadataPath)!;
                info = RecordingRecovery.RecoverGpuFrames(folder, info);
                var frames = RecordingArchive.ReadJournal<RecordedFrame>(Path.Combine(folder, "frames.jsonl"));
                var inputs = RecordingArchive.ReadJournal<RecordedInput>(Path.Combine(folder, "inputs.jsonl"));
                // The counts are rebuilt from the journals. The duration is the later of the last
                // frame and last input times, or 0 when both are empty.
                info = info with
                {
                    Status = "Interrupted",
                    Frames = frames.Length,
                    Inputs = inputs.Length,
                    DurationMs = Math.Max(frames.LastOrDefault()?.TimeMs ?? 0, inputs.LastOrDefault()?.TimeMs ?? 0),
                    VideoBytes = Directory.EnumerateFiles(folder, "*.avi").Concat(Directory.EnumerateFiles(folder, "*.mp4")).Concat(Directory.EnumerateFiles(folder, "*.mjpg")).Sum(f => new FileInfo(f).Length)
                };
                // Writing to a .tmp file and then moving it with overwrite replaces recording.json
                // in a single step, so the file is never left half-written.
                File.WriteAllText(metadataPath + ".tmp", System.Text.Json.JsonSerializer.Serialize(info));
                File.Move(metadataPath + ".tmp", metadataPath, true);
                RecordingArchive.WriteComparisons(folder);
            }
            catch (IOException) { }
            catch (System.Text.Json.JsonException) { }
        }
    }

    void StartAutomaticWorker()
    {
        // Refuses to start while any guard is set or a previous worker task is still running, so
        // at most one worker runs at a time.
        if (smoke || busy || stoppingRecording || closeRequested || updateGate.Reserved || (automaticTask is not null && !automaticTask.IsCompleted)) return;
        // Disposes the previous source before replacing it.
        automaticCancellation?.Dispose();
        automaticCancellation = new CancellationTokenSource();
        var token = automaticCancellation.Token;
        automaticTask = Task.Run(async () =>
        {
            try
            {
                await AutomaticObservationLoopAsync(token);
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // Non-cancellation failures are published as a progress message, which
                // UpdateAutomaticRecording displays on its next tick.
                Volatile.Write(ref automaticProgress, new AutomaticRecordingProgress("중단된 녹화 복구를 건너뜀: " + error.Message, null, null));
            }
        });
    }

    /// <summary>
    /// Blocks the caller until the worker task has finished before clearing both fields.
    /// </summary>
    void PauseAutomaticWorker()
    {
        automaticCancellation?.Cancel();
        try { automaticTask?.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        automaticTask = null;
        automaticCancellation?.Dispose();
        automaticCancellation = null;
    }

    /// <summary>
    /// The task and source are captured before awaiting. The finally block clears the fields only
    /// if automaticTask is still that same task, so a worker started in the meantime is kept.
    /// </summary>
    async Task PauseAutomaticWorkerAsync()
    {
        var task = automaticTask;
        var stop = automaticCancellation;
        stop?.Cancel();
        try { if (task is not null) await task; }
        catch (OperationCanceledException) { }
        finally { if (ReferenceEquals(automaticTask, task)) { automaticTask = null; automaticCancellation = null; stop?.Dispose(); } }
    }

    void UpdateAutomaticRecording()
    {
        if (smoke) return;
        var progress = Volatile.Read(ref automaticProgress);
        // Compares references, so only a new progress object updates the text.
        if (progress is not null && shownAutomaticProgress != progress)
        {
            shownAutomaticProgress = progress;
            AutomaticStatus.Text = progress.Message;
            // Average fps is frames times 1000 divided by DurationMs, or 0 when the duration is 0.
            // For example, 600 frames over 10000 ms gives 60.0 fps.
            if (progress.Info is { } info)
                AutomaticCounters.Text = $"{info.DurationMs / 1000:F0}초 · 평균 {(info.DurationMs > 0 ? info.Frames * 1000d / info.DurationMs : 0):F1} fps · 저장 프레임 {info.Frames:N0}개 · 키 이벤트 {info.Inputs:N0}개 · 저장 대기 초과 {info.DroppedFrames:N0}프레임";
        }
        // Tabs 5 and 6 refresh recordings and tab 8 refreshes coaching. On other tabs nothing is
        // refreshed and the deadline is not moved forward.
        if (DateTime.UtcNow >= nextRecordingRefresh && MainTabs.SelectedIndex is >= 5 and <= 6)
        {
            nextRecordingRefresh = DateTime.UtcNow.AddSeconds(3);
            RefreshAutomaticRecordings();
        }
        else if (DateTime.UtcNow >= nextRecordingRefresh && MainTabs.SelectedIndex == 8)
        {
            nextRecordingRefresh = DateTime.UtcNow.AddSeconds(3);
            RefreshCoaching();
        }
        UpdateQuickPlayControls();
        UpdateAnalysisPanels();
        // Called on each tick, this restarts the worker after it has ended. StartAutomaticWorker
        // ignores the call while a worker is still running.
        if (!busy)
            StartAutomaticWorker();
    }
}
