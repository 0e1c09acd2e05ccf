/*
 * Runs a background loop with two jobs. When a quick-play request is set, it hands the request to
 * a recording worker process once a game window is available. When no request is set and the game
 * is not focused, it picks a saved recording that still needs work and runs screen, video, kind
 * and identity analysis on it. The loop and the UI share fields that are read and written through
 * Volatile and Interlocked: the active request, a pause flag, live analysis progress and the
 * latest progress message. Each pass waits 100 ms before the next while a request is active,
 * otherwise 1000 ms.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Soltanix.Core;
using Soltanix.Windows;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pairs one judgment bin's upper bound with its count as editable text, plus the change in
    /// count from an earlier set of bins.
    /// </summary>
    private sealed class ReplayBinEditor
    {
        public double UpperMs { get; init; }
        public string Count { get; set; } = "";
        public int? OriginalCumulative { get; init; }
        public int? AddedCount { get; init; }
        public ReplayBinEditor(ReplayJudgmentBin bin, int? notes, ReplayJudgmentBin[]? previousBins)
        {
            UpperMs = bin.UpperMs; Count = bin.Count?.ToString(CultureInfo.InvariantCulture) ?? "";
            // The added count is the difference from the bin in previousBins with the same
            // UpperMs. For example, a count of 12 against an old count of 9 gives 3. It stays null
            // when this bin has no count, previousBins is null, or no matching bin has a count.
            AddedCount = bin.Count is { } count && previousBins?.FirstOrDefault(b => b.UpperMs == bin.UpperMs)?.Count is { } old ? count - old : null;
        }
    }
    private async Task AutomaticObservationLoopAsync(CancellationToken cancellationToken)
    {
        // Holds the id of the request already handed to a worker, so later passes can tell a first
        // handoff from a repeat.
        string? handedOffId = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            var request = Volatile.Read(ref activeQuickPlay);
            try
            {
                // If updateGate gives no work slot, the loop ends entirely instead of waiting.
                using var updateWork = updateGate.TryEnterWork();
                if (updateWork is null)
                    return;
                var windows = WindowCatalog.List(false);
                bool focused = windows.Any(w => WindowCatalog.IsForeground(w.Handle) && WindowCatalog.IsEz2onGame(w));
                // After a handoff, this app returning to the foreground is taken as the play being
                // over, and the request is cleared.
                if (request is not null && handedOffId == request.Id &&
                    WindowCatalog.IsApplicationForeground(quickAppHandle))
                {
                    // CompareExchange clears the field only while it still holds this request, so
                    // a newer request stored in the meantime survives.
                    Interlocked.CompareExchange(ref activeQuickPlay, null, request);
                    PublishAutomaticProgress(new("기록을 저장했습니다. 패턴·판정과 성장 피드백을 자동으로 분석합니다.", null, null));
                    request = null;
                }
                // A request that was never handed off expires two minutes after RequestedAt.
                if (request is not null && handedOffId != request.Id &&
                    DateTimeOffset.UtcNow - request.RequestedAt > TimeSpan.FromMinutes(2))
                {
                    Interlocked.CompareExchange(ref activeQuickPlay, null, request);
                    PublishAutomaticProgress(new("EZ2ON을 찾지 못했습니다. 게임이 준비되면 시작 버튼을 다시 눌러 주세요.", null, null));
                    request = null;
                }
                // Analysis counts as paused while a request is outstanding or a game window is in
                // the foreground.
                Volatile.Write(ref analysisPaused, request is not null || focused);
                // Before the handoff, any game window qualifies. After it, only a foreground game
                // window does.
                var target = request is null ? null :
                    windows.FirstOrDefault(w => WindowCatalog.IsEz2onGame(w) &&
                        (WindowCatalog.IsForeground(w.Handle) || handedOffId != request.Id));
                if (request is not null && target is not null)
                {
                    // At least 1 GiB must be free on the drive holding RecordingRoot. Otherwise
                    // the request is dropped, and existing recordings are left as they are.
                    if (new DriveInfo(Path.GetPathRoot(RecordingRoot)!).AvailableFreeSpace < 1024L * 1024 * 1024)
                    {
                        Interlocked.CompareExchange(ref activeQuickPlay, null, request);
                        PublishAutomaticProgress(new("저장 공간이 부족합니다. 기록 폴더에서 필요한 영상을 옮긴 뒤 다시 시작해 주세요. 기존 기록은 지우지 않습니다.", null, null));
                    }
                    else
                    {
                        bool firstHandoff = handedOffId != request.Id;
                        handedOffId = request.Id;
                        // The activation callback is passed only on the first handoff. On the UI
                        // thread it brings the game forward, unless the request was replaced or
                        // cancellation was asked for, and shows a hint if activation fails.
                        var info = await RecordingWorkerProcess.RunAsync(target, RecordingRoot, 1024L * 1024 * 1024,
                            PublishAutomaticProgress, cancellationToken, request.Keys, request.Id, request.Kind, request.TargetFrameRate,
                            firstHandoff ? () =>
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    if (Volatile.Read(ref activeQuickPlay) != request || cancellationToken.IsCancellationRequested)
                                        return;
                                    if (!WindowCatalog.ActivateEz2on(target))
                                        AutomaticStatus.Text = "기록 준비가 됐습니다. 작업 표시줄에서 EZ2ON을 선택해 주세요.";
                                });
                            } : null, true).ConfigureAwait(false);
                        // A recording becomes the next selection only if it captured at least one
                        // frame.
                        if (info.Frames > 0)
                            Volatile.Write(ref nextRecordingSelectionId, info.Id);
                        // Only a failed run or a closed window ends the request here. Any other
                        // status keeps it active for a later pass.
                        if (info.Status is "Failed" or "WindowClosed")
                            Interlocked.CompareExchange(ref activeQuickPlay, null, request);
                    }
                }
                else if (request is null && !focused)
                {
                    // Folder names are sorted in descending order, so the greatest name that
                    // qualifies wins. A folder qualifies when its recording.json reads as not
                    // Recording and has frames, and some stage is still open: video analysis is
                    // needed, the identity or kind file is missing, or analysis.json is missing or
                    // unfinished without an error. A folder whose files fail to read or parse is
                    // skipped.
                    var pending = !Directory.Exists(RecordingRoot) ? null : Directory.GetDirectories(RecordingRoot)
                        .OrderByDescending(Path.GetFileName).FirstOrDefault(dir =>
                        {
                            try
                            {
                                if (!File.Exists(Path.Combine(dir, "recording.json"))) return false;
                                var saved = JsonSerializer.Deserialize<AutomaticRecordingInfo>(File.ReadAllText(Path.Combine(dir, "recording.json")));
                                if (saved is null || saved.Status == "Recording" || saved.Frames == 0) return false;
                                if (RecordingVideoAnalysis.NeedsAnalysis(dir) || !File.Exists(Path.Combine(dir, "recording-identity.json"))) return true;
                                if (RecordingVideoAnalysis.Load(dir)?.Completed == true && !File.Exists(Path.Combine(dir, "recording-kind-auto.json"))) return true;
                                string analysis = Path.Combine(dir, "analysis.json");
                                if (!File.Exists(analysis)) return true;
                                try
                                {
                                    var state = JsonSerializer.Deserialize<RecordingAnalysisState>(File.ReadAllText(analysis));
                                    return state is not null && !state.Completed && state.Error is null;
                                }
                                catch { return false; }
                            }
                            catch (IOException) { return false; }
                            catch (JsonException) { return false; }
                        });
                    if (pending is not null)
                    {
                        // The pause result is cached for 250 ms to limit foreground checks, but an
                        // active request always returns paused at once.
                        var pauseCacheUntil = DateTime.MinValue;
                        bool lastPaused = false;
                        bool Paused()
                        {
                            if (Volatile.Read(ref activeQuickPlay) is not null) return true;
                            if (DateTime.UtcNow < pauseCacheUntil) return lastPaused;
                            pauseCacheUntil = DateTime.UtcNow.AddMilliseconds(250);
                            bool value = Volatile.Read(ref activeQuickPlay) is not null || IsGameInForeground();
                            Volatile.Write(ref analysisPaused, value);
                            lastPaused = value;
                            return value;
                        }
                        await RecordingScreenAnalysis.AnalyzeAsync(pending, databasePath, Paused, status => PublishAutomaticProgress(
                            new(status, pending, null)), cancellationToken, update =>
                                Volatile.Write(ref liveAnalysisProgress, new LiveAnalysisProgress(pending, update))).ConfigureAwait(false);
                        await RecordingVideoAnalysis.AnalyzeAsync(pending, Paused, status => PublishAutomaticProgress(
                            new(status, pending, null)), cancellationToken, null, update =>
                                Volatile.Write(ref liveAnalysisProgress, new LiveAnalysisProgress(pending, update))).ConfigureAwait(false);
                        // Kind analysis runs synchronously and is skipped while paused.
                        if (!Paused()) RecordingKindAnalysis.Analyze(pending);
                        await RecordingIdentityAnalysis.AnalyzeAsync(pending, Paused, cancellationToken, update =>
                            Volatile.Write(ref liveAnalysisProgress, new LiveAnalysisProgress(pending, update))).ConfigureAwait(false);
                        // The UI follow-up runs on the dispatcher and is skipped once closing. A
                        // recording is named only when no review window is open.
                        Dispatcher.BeginInvoke(() =>
                        {
                            if (closeRequested) return;
                            if (!Application.Current.Windows.OfType<RecordingReviewWindow>().Any())
                                TryNameCompletedRecording(pending);
                            RefreshAutomaticRecordings();
                            RefreshCoaching();
                        });
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this loop's token stops the loop. Other cancellations fall
                // to the general handler below.
                return;
            }
            catch (Exception ex)
            {
                // Any other failure clears this pass's request if it is still current and reports
                // the message, and the loop keeps running.
                if (request is not null)
                    Interlocked.CompareExchange(ref activeQuickPlay, null, request);
                PublishAutomaticProgress(new($"기록 확인 필요 · {ex.Message}", null, null));
            }
            finally
            {
                // Live progress is reset after every pass, so progress from a finished analysis is
                // not shown.
                Volatile.Write(ref liveAnalysisProgress, null);
            }
            try
            {
                await Task.Delay(Volatile.Read(ref activeQuickPlay) is null ? 1000 : 100, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Each message replaces the previous one, so readers see only the latest.
    /// </summary>
    private void PublishAutomaticProgress(AutomaticRecordingProgress value) => Volatile.Write(ref automaticProgress, value);
}
