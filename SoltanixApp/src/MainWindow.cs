/*
 * Runs the main window's quick-play panel and its replay-judgment editor. Key capture is driven by
 * captureLane, where -1 means idle: BeginKeyRegistration picks a lane, WindowPreviewKeyDown sends
 * each key to AcceptQuickKey, and AcceptQuickKey either advances to the next lane or ends capture,
 * then rebuilds the lane tiles from keyDraft. UpdateQuickPlayControls recomputes the panel's
 * visibility and enabled states from shared flags (editingQuickKeys, busy, stoppingRecording,
 * activeQuickPlay), so it is called after each of them changes. activeQuickPlay and
 * automaticProgress are read and written only through Volatile or Interlocked. On the replay side,
 * loadingReplay is raised while fields are filled, so change handlers don't treat that filling as
 * a user edit.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Soltanix.Core;
using Soltanix.Windows;
namespace Soltanix.App;
public partial class MainWindow : Window {
    /// <summary>
    /// Does nothing while direct GPU recording is off, during a key-mode change, with no selection,
    /// before the editor exists, or while a run is active. The profile record is copied with the
    /// new rate and saved first. The in-memory copy is replaced only after the save succeeds, so a
    /// failed save keeps the old rate and shows the error. During initialization the save is
    /// skipped but the value is still adopted.
    /// </summary>
    private void QuickFrameRateChanged(object sender, SelectionChangedEventArgs e) {
        if (!RecordingSafetyPolicy.DirectGpuRecordingEnabled || changingKeyMode || QuickFrameRate.SelectedIndex < 0 || QuickKeyEditor == null || Volatile.Read(ref activeQuickPlay) != null) return;
        // A selection that does not parse as an int, or a rate RecordingFrameRates rejects, is
        // ignored silently.
        if (!int.TryParse(QuickFrameRate.SelectedValue?.ToString(), out var frameRate) || !RecordingFrameRates.IsSupported(frameRate)) return;
        var updated = keyProfiles with { TargetFrameRate = frameRate };
        try {
            if (!initializing) QuickPlaySetup.SaveProfiles(QuickProfilesPath, updated);
            keyProfiles = updated;
            UpdateQuickPlayControls();
        }
        catch (Exception exception) { AutomaticStatus.Text = exception.Message; }
    }
    /// <summary>
    /// Builds one tile per entry of keyDraft, each 88 px wide, so 7 lanes give a 616 px row. A lane
    /// value of 0 means unassigned and shows a dash, and the lane being captured shows a waiting
    /// label instead of its key.
    /// </summary>
    private void RebuildKeyButtons() {
        if (QuickLaneButtons == null) return;
        QuickLaneButtons.Children.Clear();
        QuickLaneButtons.Columns = keyDraft.Length;
        QuickLaneButtons.Width = keyDraft.Length * 88;
        QuickKeyEditorTitle.Text = $"{keyDraft.Length}키 레인 설정";
        for (var lane = 0; lane < keyDraft.Length; lane++) {
            // The for-loop variable is shared across iterations, so each click handler needs its
            // own copy of the lane index.
            var current = lane;
            var listening = captureLane == lane;
            var content = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = $"레인 {lane + 1}", FontSize = 11, Foreground = (System.Windows.Media.Brush)FindResource("Muted"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new(0,0,0,5) });
            var keyText = new System.Windows.Controls.TextBlock { Text = listening ? "입력 대기" : keyDraft[lane] == 0 ? "—" : LaneKeyMap.FormatKey(keyDraft[lane]), FontSize = listening ? 14 : 23, FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            // DownOnly lets long key names shrink to fit the 29 px height without short ones being
            // enlarged.
            content.Children.Add(new System.Windows.Controls.Viewbox { Child = keyText, Stretch = System.Windows.Media.Stretch.Uniform, StretchDirection = System.Windows.Controls.StretchDirection.DownOnly, MaxHeight = 29 });
            var tile = new System.Windows.Controls.Button { Content = content, Height = 72, Margin = new(3, 0, 3, 0), Padding = new(6), Tag = lane, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            if (listening) {
                tile.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#EEE9FC");
                tile.BorderBrush = (System.Windows.Media.Brush)FindResource("Accent");
                tile.Foreground = tile.BorderBrush;
                tile.BorderThickness = new(2);
            }
            // The automation name carries the lane number and its current key, so screen readers
            // announce the assignment.
            AutomationProperties.SetName(tile, $"레인 {lane + 1} · {keyText.Text} · 눌러서 변경");
            tile.Click += (_, _) => BeginKeyRegistration(current, false);
            QuickLaneButtons.Children.Add(tile);
        }
        QuickKeyHint.Text = captureLane >= 0 ? $"{captureLane + 1}번 레인 키를 누르세요 · Esc로 취소" : "바꿀 레인을 눌러 키를 입력하세요. 입력은 자동 저장되며, 변경 완료를 누르면 닫힙니다.";
    }
    /// <summary>
    /// With sequence true, the draft is replaced by a zeroed array sized by ActiveMode, and capture
    /// starts at the given lane. With sequence false, only one lane is re-captured and the others
    /// keep their keys. Focus is taken so the window's PreviewKeyDown sees the next key press.
    /// </summary>
    private void BeginKeyRegistration(int lane, bool sequence) {
        if (busy || Volatile.Read(ref activeQuickPlay) != null) return;
        if (sequence) keyDraft = new int[keyProfiles.ActiveMode];
        editingQuickKeys = true;
        captureLane = lane;
        captureSequence = sequence;
        RebuildKeyButtons();
        UpdateQuickPlayControls();
        Focus();
    }
    private void RegisterQuickKeysClick(object sender, RoutedEventArgs e) => BeginKeyRegistration(0, true);
    /// <summary>
    /// Only acts while a lane is being captured. The draft is reloaded through LoadKeyMode(true)
    /// and the controls refreshed.
    /// </summary>
    private void CancelKeyRegistration() {
        if (captureLane < 0) return;
        LoadKeyMode(true);
        UpdateQuickPlayControls();
    }
    /// <summary>
    /// Losing window focus ends any capture in progress, so a key pressed elsewhere is never taken
    /// as a lane key.
    /// </summary>
    private void QuickWindowDeactivated(object sender, EventArgs e) => CancelKeyRegistration();
    private void WindowPreviewKeyDown(object sender, KeyEventArgs e) {
        // Outside capture, key presses go to the calibration handler instead.
        if (captureLane < 0) { CalibrationKeyDown(sender, e); return; }
        e.Handled = true;
        // Auto-repeat is ignored; otherwise a held key would be offered again to the next lane in
        // sequence mode and trip the duplicate check.
        if (e.IsRepeat) return;
        // Alt combinations arrive as Key.System and IME-handled keys as ImeProcessed. Unwrapping
        // them recovers the physical key before it is turned into a virtual-key code.
        var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        if (key == Key.Escape) { CancelKeyRegistration(); return; }
        AcceptQuickKey(KeyInterop.VirtualKeyFromKey(key));
    }
    private void AcceptQuickKey(int key) {
        // Virtual-key codes outside 1..254 are rejected, so 0 stays reserved for an unassigned
        // lane.
        if (captureLane < 0 || key is <= 0 or > 254) return;
        // The lane being captured is excluded, so pressing its own current key again is allowed.
        // For example, with draft {65, 83, 0, 0} and lane 2 capturing, pressing 65 is refused and
        // lane 2 keeps waiting.
        if (keyDraft.Where((_, i) => i != captureLane).Contains(key)) {
            QuickKeyHint.Text = "다른 레인에 등록된 키입니다. 다른 키를 누르세요.";
            return;
        }
        keyDraft[captureLane] = key;
        // In sequence mode, capture moves to the next lane until the last one. After a single-lane
        // edit, or after the last lane, capture ends.
        if (captureSequence && captureLane + 1 < keyDraft.Length) {
            captureLane++;
        } else {
            captureLane = -1;
            // Saving happens only once every lane has a key; a partly filled draft stays unsaved.
            if (keyDraft.All(k => k > 0)) {
                try { SaveQuickKeys(false); AutomaticStatus.Text = $"{keyDraft.Length}키 설정을 저장했어요."; }
                catch (Exception exception) { AutomaticStatus.Text = exception.Message; }
            }
        }
        RebuildKeyButtons();
        UpdateQuickPlayControls();
    }
    private void FinishQuickKeysClick(object sender, RoutedEventArgs e) {
        // Finishing needs no capture in progress, every lane assigned and no active run.
        if (captureLane >= 0 || keyDraft.Any(k => k <= 0) || Volatile.Read(ref activeQuickPlay) != null) return;
        try { SaveQuickKeys(true); AutomaticStatus.Text = $"{keyDraft.Length}키 설정이 준비됐어요. 시작 버튼으로 플레이하세요."; QuickStartButton.Focus(); }
        catch (Exception exception) { AutomaticStatus.Text = exception.Message; }
    }
    private void QuickStartClick(object sender, RoutedEventArgs e) {
        // The gate returns null when work cannot begin, and the using statement releases it when
        // the method returns.
        using var guard = updateGate.TryEnterWork();
        if (guard == null || smoke || busy || stoppingRecording || closeRequested || editingQuickKeys || Volatile.Read(ref activeQuickPlay) != null) return;
        try {
            var profiles = SaveQuickKeys(true);
            // Requires at least 1024 × 1024 × 1024 = 1,073,741,824 free bytes on the drive that
            // holds RecordingRoot.
            if (new DriveInfo(Path.GetPathRoot(RecordingRoot)!).AvailableFreeSpace < 1024L * 1024 * 1024) throw new IOException("저장 공간이 부족합니다. 기록 폴더에서 필요한 영상을 옮긴 뒤 시작해 주세요.");
            // An existing game window is restored. If no window is found, the game is launched. A
            // restore failure aborts before any request is published.
            var game = WindowCatalog.List(true).FirstOrDefault(WindowCatalog.IsEz2onGame);
            if (game == null) QuickPlaySetup.LaunchGame();
            else if (!WindowCatalog.RestoreEz2on(game)) throw new IOException("EZ2ON 창을 준비하지 못했습니다. 다시 시작해 주세요.");
            // Publishing the request is what makes the panel count as processing, so this follows
            // all preparation that can fail.
            Volatile.Write(ref activeQuickPlay, QuickPlayRequest.Create(profiles, "Auto", keyProfiles.TargetFrameRate));
            var progress = new AutomaticRecordingProgress(game == null ? "EZ2ON을 실행하고 있어요. 게임 창이 준비되면 기록을 시작합니다." : "화면과 입력 기록을 준비하고 있어요. 준비되면 EZ2ON으로 이동합니다.", null, null);
            Volatile.Write(ref automaticProgress, progress);
            AutomaticStatus.Text = progress.Message;
            AutomaticCounters.Text = "플레이 또는 리플레이를 재생하고, 끝나면 이 앱으로 돌아오세요.";
            UpdateQuickPlayControls();
            StartAutomaticWorker();
        } catch (Exception exception) { AutomaticStatus.Text = exception.Message; UpdateQuickPlayControls(); }
    }
    private void ChangeQuickKeysClick(object sender, RoutedEventArgs e) {
        if (Volatile.Read(ref activeQuickPlay) != null) return;
        editingQuickKeys = true; RebuildKeyButtons(); UpdateQuickPlayControls();
        AutomaticStatus.Text = "키를 바꾼 뒤 변경 완료를 눌러 주세요.";
    }
    /// <summary>
    /// stoppingRecording blocks a second cancel while the first is still awaiting. The request is
    /// cleared at once, but the panel stays in its processing state until the flag drops in the
    /// finally block.
    /// </summary>
    private async void CancelQuickPlayClick(object sender, RoutedEventArgs e) {
        if (stoppingRecording) return;
        stoppingRecording = true;
        Interlocked.Exchange(ref activeQuickPlay, null);
        UpdateQuickPlayControls();
        AutomaticStatus.Text = "기록을 마무리하고 있습니다…";
        try {
            await PauseAutomaticWorkerAsync();
            var progress = Volatile.Read(ref automaticProgress);
            // A progress status of "Failed" shows the worker's own message; any other status shows
            // a generic completion message.
            AutomaticStatus.Text = progress?.Info?.Status == "Failed" ? progress.Message : "기록을 마쳤습니다. 저장한 화면은 자동으로 확인합니다.";
            Volatile.Write(ref automaticProgress, null);
        } catch (Exception exception) { AutomaticStatus.Text = "녹화 종료 확인 필요 · " + exception.Message; }
        finally {
            stoppingRecording = false;
            // Unless the window is closing, the recordings list is refreshed and the automatic
            // worker restarted after each cancel, even one that threw.
            if (!closeRequested) { UpdateQuickPlayControls(); RefreshAutomaticRecordings(); StartAutomaticWorker(); }
        }
    }
    private void UpdateQuickPlayControls() {
        // Returns early until the named controls exist, since handlers can fire while the window
        // is still loading.
        if (QuickStartButton == null || QuickKeyEditor == null) return;
        var processing = stoppingRecording || Volatile.Read(ref activeQuickPlay) != null;
        QuickKeyEditor.Visibility = editingQuickKeys ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        HomeRecordingArea.Visibility = HomeRecordingHelp.Visibility = editingQuickKeys ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        QuickKeySummary.Text = playerKeys == null ? "키 설정 없음" : $"{playerKeys.LaneCount} KEY · {string.Join("  ·  ", playerKeys.VirtualKeys.Select(LaneKeyMap.FormatKey))}";
        QuickKeySummary.Visibility = editingQuickKeys ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        QuickChangeKeys.Visibility = editingQuickKeys ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        QuickMode.IsEnabled = QuickKeyEditor.IsEnabled = QuickChangeKeys.IsEnabled = !processing && !busy;
        QuickFrameRate.IsEnabled = RecordingSafetyPolicy.DirectGpuRecordingEnabled && !processing && !busy;
        // Finishing and starting both require no capture in progress and all lanes assigned.
        // Starting also requires the editor to be closed.
        QuickFinishKeys.IsEnabled = !processing && !busy && captureLane < 0 && keyDraft.All(k => k > 0);
        QuickStartButton.IsEnabled = !editingQuickKeys && QuickFinishKeys.IsEnabled;
        // Processing takes precedence in the label. Next comes an open editor when keys already
        // exist, then missing keys, then the ready text.
        QuickStartButton.Content = processing ? "기록 준비 · 진행 중" : editingQuickKeys && playerKeys != null ? "키 변경을 완료해 주세요" : playerKeys == null ? "키를 먼저 등록해 주세요" : "플레이·리플레이 시작 →";
        // Rates at or below the default show the default hint. Rates from 240 up add a low-end-PC
        // warning to the higher-rate hint.
        QuickFrameRateHint.Text = keyProfiles.TargetFrameRate <= RecordingFrameRates.Default ? "GPU 60fps · 기본 설정. 실제 저장 FPS는 녹화 품질에서 확인할 수 있어요." : $"GPU {keyProfiles.TargetFrameRate}fps{(keyProfiles.TargetFrameRate >= 240 ? " · 저사양 비권장" : "")} · 저장 용량과 PC 부하가 커집니다. 실제 FPS는 게임·모니터·PC 성능에 따라 달라집니다.";
        QuickCancelButton.Visibility = processing ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        QuickCancelButton.IsEnabled = !stoppingRecording;
        // Overrides the processing label while a cancel is still finishing.
        if (stoppingRecording) QuickStartButton.Content = "기록 마무리 중…";
    }
    private void InitializeReplay() {
        var folder = Path.Combine(dataDirectory, "replay-runs");
        if (Directory.Exists(folder)) {
            // Keeps the most recently written JSON report under replay-runs, or null when the
            // folder has no reports.
            lastReplayReportPath = Directory.GetFiles(folder, "*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }
        // names and labels pair by index. Each name keys a TextBox in replayInputs, which
        // DisplayReplay fills by the same names.
        string[] names = { "Song", "Chart", "Keys", "Notes", "LnKool", "LnGood", "Threshold" };
        string[] labels = { "곡명", "난이도 · 예: HD 15", "키 모드", "표 노트 수", "LN TICK KOOL", "LN TICK GOOD", "선택 기준 ms" };
        for (var i = 0; i < names.Length; i++) {
            var outer = new StackPanel { Margin = new Thickness(0, 0, 10, 5) };
            outer.Children.Add(new TextBlock { Text = labels[i] });
            var box = new TextBox();
            box.TextChanged += (_, _) => InvalidateReplayComparison(valueEdited: true);
            outer.Children.Add(box);
            ReplayFields.Children.Add(outer);
            replayInputs.Add(names[i], box);
        }
    }
    /// <summary>
    /// Selections are remembered by Id and looked up again in the reloaded lists, because the
    /// reloaded items are new objects. loadingReplay stops the selection handlers from reacting to
    /// this reassignment.
    /// </summary>
    private void RefreshReplayLists() {
        var selectedId = editingReplay?.Id;
        var linkedId = (ReplaySessionSelector.SelectedItem as SessionSummary)?.Id;
        loadingReplay = true; try {
            ReplayList.ItemsSource = history.ListReplays();
            ReplaySessionSelector.ItemsSource = history.List();
            ReplaySessionSelector.SelectedItem = history.List().FirstOrDefault(s => s.Id == linkedId);
            ReplayList.SelectedItem = (ReplayList.ItemsSource as IReadOnlyList<SavedReplayJudgments>)?.FirstOrDefault(s => s.Id == selectedId);
        } finally { loadingReplay = false; }
    }
    private void ReplayRefreshClick(object sender, RoutedEventArgs e) { if (!busy) RefreshReplayLists(); }
    private void ReplaySelected(object sender, SelectionChangedEventArgs e) {
        if (!loadingReplay && !busy && ReplayList.SelectedItem is SavedReplayJudgments snapshot) DisplayReplay(snapshot);
    }
    private void DisplayReplay(SavedReplayJudgments snapshot) {
        loadingReplay = true; try {
            editingReplay = snapshot;
            var observation = snapshot.Observation;
            ReplayHeading.Text = observation.Song ?? "곡명을 확인하세요";
            var warnings = observation.Validate();
            ReplayWarnings.Text = (warnings.Length == 0 ? $"표 노트 {observation.Notes}개 · LN KOOL {observation.LnKool} / GOOD {observation.LnGood}" : string.Join(" ", warnings)) +
                (snapshot.RunId == null ? "" : $"\n추적 구간 {snapshot.Segment} · 수집 시작 후 {snapshot.ElapsedSeconds:F1}초 (곡 재생 시간이 아닙니다)");
            replayInputs["Song"].Text = observation.Song ?? "";
            // Difficulty and level are joined and trimmed, so a missing part leaves no stray
            // space.
            replayInputs["Chart"].Text = $"{observation.Difficulty} {observation.Level}".Trim();
            foreach (var (key, value) in new (string Key, int? Value)[] { ("Keys", observation.Keys), ("Notes", observation.Notes), ("LnKool", observation.LnKool), ("LnGood", observation.LnGood), ("Threshold", observation.SelectedThreshold) }) {
                // Missing counts show as empty text, formatted invariantly so the digits do not
                // depend on the user's locale.
                replayInputs[key].Text = value?.ToString(CultureInfo.InvariantCulture) ?? "";
            }
            // Bins are compared with the snapshot stored just before this one in the same run; snapshots
            // without a run have nothing to compare with.
            var previous = snapshot.RunId == null ? null : history.LoadReplayRun(snapshot.RunId).TakeWhile(s => s.Id != snapshot.Id).LastOrDefault();
            // Each bin editor also gets the cumulative value of the original bin with the same
            // UpperMs, or null when the original has no such bin.
            ReplayBinsGrid.ItemsSource = observation.Bins.Select(b => new ReplayBinEditor(b, observation.Notes, previous?.Observation.Bins) { OriginalCumulative = snapshot.Original.Bins.FirstOrDefault(o => o.UpperMs == b.UpperMs)?.Cumulative }).ToArray();
            ReplayReviewed.IsChecked = snapshot.UserReviewed;
            ReplaySameScope.IsChecked = snapshot.SameScopeConfirmed;
            ReplaySessionSelector.SelectedItem = (ReplaySessionSelector.ItemsSource as IReadOnlyList<SessionSummary>)?.FirstOrDefault(s => s.Id == snapshot.SessionId);
            ReplayRaw.Text = JsonSerializer.Serialize(snapshot.Original, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            ReplayEditor.IsEnabled = !busy;
            ShowReplayComparison(snapshot);
        } finally { loadingReplay = false; }
    }
    private void InvalidateReplayComparison(bool valueEdited = false) {
        if (loadingReplay || editingReplay == null) return;
        // Edited values clear the reviewed mark so they must be confirmed again. Link and scope
        // changes keep it.
        if (valueEdited) ReplayReviewed.IsChecked = false;
        // The old comparison is cleared, because it no longer matches the edited values until they
        // are saved.
        ReplayComparisonGrid.ItemsSource = null;
        ReplayComparisonStatus.Text = "수정한 값을 확인한 뒤 저장하면 비교를 갱신합니다.";
    }
    private void ReplayCellEdited(object sender, DataGridCellEditEndingEventArgs e) => InvalidateReplayComparison(valueEdited: true);
    private void ReplayLinkEdited(object sender, SelectionChangedEventArgs e) {
        if (loadingReplay) return;
        // Changing the linked session voids the same-scope confirmation made for the previous
        // link.
        ReplaySameScope.IsChecked = false;
        InvalidateReplayComparison();
    }
    private void ReplayScopeEdited(object sender, RoutedEventArgs e) => InvalidateReplayComparison();
    private void ShowReplayComparison(SavedReplayJudgments snapshot) {
        var comparison = history.CompareReplay(snapshot);
        ReplayComparisonGrid.ItemsSource = comparison?.Rows;
        // A null comparison means nothing to compare against. A comparison that is not comparable
        // lists its reasons instead of showing differences.
        ReplayComparisonStatus.Text = comparison == null ? "플레이 기록을 선택해 저장하면 분포를 나란히 볼 수 있습니다." :
            comparison.Comparable ? "확인한 범위의 분포 차이 · 개별 입력 대응은 검증하지 않았습니다." : string.Join(" ", comparison.Reasons) + " 차이는 표시하지 않습니다.";
        var firstRow = comparison?.Rows.FirstOrDefault();
        // When there are rows, the first row's game total and measured total are put in front of
        // the status text.
        if (firstRow != null) ReplayComparisonStatus.Text = $"게임 {firstRow.GameTotal}개 · 유효 측정 {firstRow.MeasuredTotal}개\n" + ReplayComparisonStatus.Text;
    }
}
