/*
 * Runs the main window's startup and three of its pages. On load it creates the updater unless a
 * self-test is running. In self-test mode it runs the requested checks, writes smoke-test.json and
 * exits. The timing page captures one game frame, lets the user find or drag two normalized boxes
 * (average ms and input count) and reads them off the frame. The busy and readingTiming flags keep
 * these jobs from overlapping, and each job ends by calling CloseAfterTimingWork. The recordings
 * code scans the recording folders to fill the home list (newest ten) and the library list, and
 * renames finished recording folders.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Soltanix.Core;
using Soltanix.Windows;

namespace Soltanix.App;

public partial class MainWindow
{
    /// <summary>
    /// Startup handler: it draws the timing page first, then sets up updates, and in self-test mode
    /// runs the tests and shuts the app down.
    /// </summary>
    async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // Coaching loads when its page is opened.
        UpdateAveragePhase(); DrawTimingRegions();
        var args = Environment.GetCommandLineArgs();
        bool updateSmoke = args.Contains("--update-smoke");
        UpdateVersion.Text = "v" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        // Self-tests leave the user's update settings alone; --update-smoke starts the updater in its test mode.
        if (!smoke || updateSmoke)
            try
            {
                // Four callbacks, in order: hand updateGate.TryReserve a check of every job flag
                // and the quick-play slot, release that reservation, close the window on the UI
                // thread, and post status text to the UI thread.
                updater = new WindowsUpdater(
                    () => updateGate.TryReserve(() => busy || readingTiming || readingReplay || recognizingSong || readingResults || stoppingRecording || Volatile.Read(ref activeQuickPlay) is not null),
                    updateGate.ReleaseReservation,
                    () => Dispatcher.BeginInvoke(() => Close()),
                    message => Dispatcher.BeginInvoke(() => { UpdateStatus.Text = message; }),
                    updateSmoke);
                AutomaticUpdates.IsChecked = updater.Automatic;
                // Set only after IsChecked is assigned, so the Checked/Unchecked event raised by
                // that assignment does not write back into the updater.
                updatePreferencesReady = true;
                UpdateStatus.Text = "지금 확인을 누르면 새 버전을 찾습니다.";
            }
            catch (Exception ex)
            {
                // WinSparkle.dll ships beside the exe; without it the app goes on with updates off.
                CheckUpdatesButton.IsEnabled = AutomaticUpdates.IsEnabled = false;
                UpdateStatus.Text = ex is DllNotFoundException ? "업데이트 구성 요소(WinSparkle.dll)가 없어 업데이트를 사용할 수 없습니다. 앱은 그대로 사용할 수 있습니다." : "업데이트를 사용할 수 없습니다 · " + ex.Message;
            }
        else { CheckUpdatesButton.IsEnabled = AutomaticUpdates.IsEnabled = false; UpdateStatus.Text = "자체 검사 중에는 업데이트를 확인하지 않습니다."; }
        // Outside self-test mode the handler ends here; the code below only serves the self-tests.
        if (!smoke) return;
        var results = new Dictionary<string, object?>();
        int exitCode = 0; Exception? failure = null;
        try
        {
            // If the updater failed to load, the update test throws the status message, so the run
            // is recorded as failed.
            if (updateSmoke) results["update"] = updater is null ? throw new InvalidOperationException(UpdateStatus.Text) : new { testMode = true, automatic = updater.Automatic, version = UpdateVersion.Text };
            if (args.Contains("--smoke-test"))
            {
                // The preview must be laid out for the calibration test; startup left the home page shown.
                MainTabs.SelectedIndex = 0; UpdateLayout();
                results["calibration"] = RunCalibrationSmoke();
                // Each recognition test runs only when its image path was given, one after
                // another, and the first exception skips the rest.
                if (ocrTestImage is not null) results["song"] = await RunSongRecognitionSmoke(ocrTestImage);
                if (resultImage is not null) results["result"] = await RunResultRecognitionSmoke(resultImage);
                if (timingImage is not null) results["timing"] = await RunAverageTimingSmoke(timingImage);
                if (replayImage is not null) results["replay"] = await RunReplaySmoke(replayImage);
            }
        }
        catch (Exception ex) { failure = ex; exitCode = 1; }
        // The first failure ends the run; its error is written beside the results that passed.
        File.WriteAllText(Path.Combine(dataDirectory, "smoke-test.json"), JsonSerializer.Serialize(new { passed = failure is null, error = failure?.ToString(), results },
            new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals }));
        // Exit code 1 when any test threw, otherwise 0.
        Application.Current.Shutdown(exitCode);
    }

    // The toggle opens the advanced tools (tabs 0–4) from the shell and steps through them.
    void AdvancedToolsClick(object sender, RoutedEventArgs e) => MainTabs.SelectedIndex = MainTabs.SelectedIndex is >= 0 and < 4 ? MainTabs.SelectedIndex + 1 : 0;

    // InitializeAutomaticRecording then opens tab 5, and MainTabChanged hides the footer on the shell pages.
    void ActivateProductShell() => productShellEnabled = true;

    // ---- Timing (LIVE CTRL) page ----
    ImageViewport TimingViewport => ImageViewport.Fit(TimingPreviewHost.ActualWidth, TimingPreviewHost.ActualHeight, timingFrame!.Width, timingFrame.Height);
    /// <summary>
    /// Creates the folder on every access if it is missing, so callers can write into it at once.
    /// </summary>
    string TimingDirectory => Directory.CreateDirectory(Path.Combine(dataDirectory, "timing-calibrations")).FullName;
    // Blocks are only comparable while the window, the read regions and the play settings stay the same;
    // the note speed is left out because the four blocks are played at two speeds.
    string AverageContext => JsonSerializer.Serialize(new
    {
        Window = (long)((WindowSelector.SelectedItem as CaptureWindow)?.Handle ?? 0), timingRegions,
        Version = GameVersionText.Text.Trim(), NoteSkin = NoteSkinText.Text.Trim(),
        GearSkin = GearSkinText.Text.Trim(), Visual = VisualOffsetText.Text.Trim(), Audio = AudioOffsetText.Text.Trim()
    });

    void WriteTimingJson<T>(string path, T value) => RecordingArchive.WriteJson(path, value, indented: true);

    /// <summary>
    /// Captures the selected window with the game brought to the front, then keeps that frame for
    /// finding, dragging and reading regions. Existing regions are normalized, so they are kept and
    /// redrawn over the new frame.
    /// </summary>
    async void TimingPreviewClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming) return;
        if (WindowSelector.SelectedItem is not CaptureWindow target) { TimingCollectStatus.Text = "캘리브레이션 탭에서 EZ2ON 창을 선택하세요."; return; }
        // readingTiming also blocks the song, result and replay readers, which check it before
        // starting.
        readingTiming = true; TimingPreviewButton.IsEnabled = false;
        try
        {
            var frame = await CaptureInFront(target);
            timingFrame = frame;
            ShowTimingFrame(frame);
            DrawTimingRegions();
            TimingCollectStatus.Text = $"{frame.Width} × {frame.Height} 화면을 불러왔습니다. 기준 화면 찾기를 누르거나 평균·입력 횟수 영역을 직접 지정하세요.";
        }
        catch (Exception ex) { TimingCollectStatus.Text = ex.Message; }
        finally { readingTiming = false; TimingPreviewButton.IsEnabled = true; CloseAfterTimingWork(); }
    }

    void ShowTimingFrame(VideoFrame frame) => TimingPreviewImage.Source = FrameBitmap.ToBitmap(frame);

    /// <summary>
    /// Rebuilds the overlay from scratch on every call: the help label first, then the saved boxes
    /// and any drag in progress.
    /// </summary>
    void DrawTimingRegions()
    {
        TimingOverlay.Children.Clear();
        TimingRegionsLabel.Text = timingFrame is null ? "타이밍 확인 화면을 열면 LIVE CTRL의 평균 ms와 입력 횟수 영역을 지정할 수 있습니다."
            : (timingRegions is null ? "영역 없음 · 기준 화면 찾기를 누르거나 직접 드래그하세요." : "주황: 평균 ms · 청록: 입력 횟수")
              + (selectingTimingRegion is null ? "" : $" · 드래그하면 {(selectingTimingRegion == "Mean" ? "평균 ms" : "입력 횟수")} 영역을 지정합니다.");
        // Before layout the host has zero size, so only the label is updated.
        if (timingFrame is null || TimingPreviewHost.ActualWidth <= 0 || TimingPreviewHost.ActualHeight <= 0) return;
        // The boxes are placed inside the fitted image rectangle, not the whole host, so they line
        // up with the picture and not the letterbox.
        var v = TimingViewport; var bounds = new Rect(v.Left, v.Top, v.Width, v.Height);
        if (timingRegions is { } regions) { AddTimingOverlayRect(regions.Mean, Brushes.Orange, bounds); AddTimingOverlayRect(regions.Count, Brushes.Turquoise, bounds); }
        if (timingDragStart is { } a && timingDragEnd is { } b) AddTimingOverlayRect(DragRect(a, b), Brushes.Yellow, bounds);
    }

    /// <summary>
    /// Works in any drag direction: a=(0.6,0.2) and b=(0.4,0.5) give left 0.4, top 0.2, width 0.2,
    /// height 0.3.
    /// </summary>
    static NormalizedRect DragRect(NormalizedPoint a, NormalizedPoint b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    void TimingPreviewSizeChanged(object sender, SizeChangedEventArgs e) { if (!initializing) DrawTimingRegions(); }

    async void FindTimingRegionsClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming) return;
        if (timingFrame is not { } frame) { TimingCollectStatus.Text = "먼저 타이밍 확인 화면을 여세요."; return; }
        readingTiming = true;
        try
        {
            // Runs on the thread pool. A null result leaves the previous regions in place.
            var found = await Task.Run(() => AverageTimingReader.FindRegionsAsync(frame));
            if (found is not null) timingRegions = found;
            TimingCollectStatus.Text = found is null ? "LIVE CTRL의 평균과 입력 횟수를 찾지 못했습니다. 두 영역을 직접 드래그하세요." : "평균·입력 횟수 영역을 찾았습니다. 선택 영역 자동 읽기로 확인하세요.";
            DrawTimingRegions();
        }
        catch (Exception ex) { TimingCollectStatus.Text = ex.Message; }
        finally { readingTiming = false; CloseAfterTimingWork(); }
    }

    void SelectTimingRegionClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the target box. "Mean" sets the average box, and any other tag
        // sets the count box.
        if (busy || readingTiming || sender is not Button { Tag: string region }) return;
        if (timingFrame is null) { TimingCollectStatus.Text = "먼저 타이밍 확인 화면을 여세요."; return; }
        // Selection mode stays on until a drag produces regions that pass Validate.
        selectingTimingRegion = region;
        TimingPreviewHost.Cursor = Cursors.Cross;
        DrawTimingRegions();
    }

    void TimingRegionDown(object sender, MouseButtonEventArgs e)
    {
        // Presses do nothing unless a region is being selected.
        if (selectingTimingRegion is null || timingFrame is null || busy) return;
        var raw = e.GetPosition(TimingPreviewHost);
        // A press in the letterbox is refused; moves and releases clamp so a drag may leave the image.
        if (TimingViewport.Normalize(raw.X, raw.Y) is not { } point) return;
        timingDragStart = timingDragEnd = point;
        // Capturing the mouse lets moves and the release arrive even when the pointer leaves the
        // host.
        TimingPreviewHost.CaptureMouse();
        DrawTimingRegions();
        e.Handled = true;
    }

    void TimingRegionMove(object sender, MouseEventArgs e)
    {
        if (timingDragStart is null || !TimingPreviewHost.IsMouseCaptured || timingFrame is null) return;
        var raw = e.GetPosition(TimingPreviewHost);
        // The third argument clamps the point to the image, so the yellow box stops at the image
        // edge.
        timingDragEnd = TimingViewport.Normalize(raw.X, raw.Y, true);
        DrawTimingRegions();
    }

    void TimingRegionUp(object sender, MouseButtonEventArgs e)
    {
        // A release without a started drag is ignored.
        if (timingDragStart is not { } start || timingFrame is not { } frame) return;
        var raw = e.GetPosition(TimingPreviewHost);
        var end = TimingViewport.Normalize(raw.X, raw.Y, true);
        // Cleared before the capture is released, so the capture-lost handler finds no drag.
        timingDragStart = timingDragEnd = null;
        TimingPreviewHost.ReleaseMouseCapture();
        e.Handled = true;
        // If the release point cannot be mapped, the drag is dropped and the regions are left
        // unchanged.
        if (end is not { } finish) { DrawTimingRegions(); return; }
        // The other box is kept; until it exists it is empty, which Validate reports.
        NormalizedRect box = DragRect(start, finish), empty = new(0, 0, 0, 0);
        // The frame size is stored with the boxes.
        timingRegions = selectingTimingRegion == "Mean" ? new(box, timingRegions?.Count ?? empty, frame.Width, frame.Height) : new(timingRegions?.Mean ?? empty, box, frame.Width, frame.Height);
        try
        {
            // Validate throws ArgumentException, for example while one box is still empty. The
            // message is shown and selection mode stays on, so the user can drag again. The
            // regions assigned above are kept either way.
            timingRegions.Validate();
            selectingTimingRegion = null; TimingPreviewHost.Cursor = Cursors.Arrow;
            TimingCollectStatus.Text = "평균·입력 횟수 영역을 지정했습니다. 선택 영역 자동 읽기로 확인하세요.";
        }
        catch (ArgumentException ex) { TimingCollectStatus.Text = ex.Message; }
        DrawTimingRegions();
    }

    /// <summary>
    /// If capture is lost before the button is released, the drag is cancelled and the saved
    /// regions are kept.
    /// </summary>
    void TimingRegionLost(object sender, MouseEventArgs e)
    {
        if (timingDragStart is null) return;
        timingDragStart = timingDragEnd = null;
        DrawTimingRegions();
    }

    async void ReadTimingPreviewClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingTiming) return;
        try
        {
            // A missing frame or missing regions raise ArgumentException; the catch below shows it
            // in the OCR text.
            var frame = timingFrame ?? throw new ArgumentException("먼저 타이밍 확인 화면을 여세요.");
            var regions = timingRegions ?? throw new ArgumentException("평균 ms와 입력 횟수 영역을 먼저 지정하세요.");
            regions.Validate();
            readingTiming = true; TimingReadButton.IsEnabled = false;
            var read = await Task.Run(() => AverageTimingReader.ReadAsync(frame, regions));
            // A value that was not recognized is shown as unrecognized text, and the raw OCR text
            // is added so the reading can be checked.
            TimingOcrText.Text = $"읽은 평균 {read.Value?.ToString() ?? "미인식"} ms · 입력 {read.Count?.ToString() ?? "미인식"}회\n인식 원문 · {read.Raw}";
        }
        catch (Exception ex) { TimingOcrText.Text = ex.Message; }
        finally { readingTiming = false; TimingReadButton.IsEnabled = true; CloseAfterTimingWork(); }
    }

    // ---- Recordings (home and library) ----
    void RefreshAutomaticRecordings()
    {
        // Collects every subfolder of RecordingRoot that has a loadable recording.json, together
        // with the chart label for each.
        var found = new List<AutomaticRecordingInfo>();
        var labels = new Dictionary<string, string>();
        if (Directory.Exists(RecordingRoot))
            foreach (var directory in Directory.GetDirectories(RecordingRoot))
                try
                {
                    // A folder that fails with an IO or JSON error is skipped, so one damaged
                    // recording does not empty the lists.
                    if (!File.Exists(Path.Combine(directory, "recording.json")) || RecordingArchive.LoadInfo(directory) is not { } info) continue;
                    // The coaching list's label, so both pages name a recording alike.
                    labels[info.Id] = new CoachVideo(info, directory, null!) { Identities = RecordingIdentityAnalysis.Evidence(directory, info) }.Label;
                    found.Add(info);
                }
                catch (IOException) { }
                catch (JsonException) { }
        // Newest recording first; the home list takes the first ten of this order.
        var recordings = found.OrderByDescending(i => i.StartedAt).ToArray();
        ((RecordingLabelConverter)FindResource("RecordingLabels")).SetChartLabels(labels);
        // The recording the worker just finished is selected on both pages.
        var next = Interlocked.Exchange(ref nextRecordingSelectionId, null);
        // The Exchange reads and clears the pending id in one step, so a finished recording is
        // selected only once. Without it, each list keeps its current selection.
        string? homeId = next ?? (AutomaticList.SelectedItem as AutomaticRecordingInfo)?.Id, libraryId = next ?? (LibraryList.SelectedItem as AutomaticRecordingInfo)?.Id;
        // Raised while the lists are replaced and reselected; the finally clears it even if that
        // throws.
        refreshingRecordingLists = true;
        try
        {
            // Comparing the serialized arrays checks every field, not references.
            if (LibraryList.ItemsSource is AutomaticRecordingInfo[] shown && JsonSerializer.Serialize(shown) == JsonSerializer.Serialize(recordings))
            {
                // Unchanged lists keep their items (and scroll); only the chart lines are read again.
                foreach (var list in new[] { AutomaticList, LibraryList })
                    foreach (var item in list.Items)
                        if (list.ItemContainerGenerator.ContainerFromItem(item) is DependencyObject container)
                            FindRecordingChartText(container)?.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
            }
            else { AutomaticList.ItemsSource = recordings.Take(10).ToArray(); LibraryList.ItemsSource = recordings; }
            // If the id is not in a list (for example, older than the home list's ten), that list
            // selects its first item, or nothing when it is empty.
            foreach (var (list, id) in new[] { (AutomaticList, homeId), (LibraryList, libraryId) })
            {
                var items = list.Items.OfType<AutomaticRecordingInfo>();
                list.SelectedItem = items.FirstOrDefault(i => i.Id == id) ?? items.FirstOrDefault();
            }
        }
        finally { refreshingRecordingLists = false; }
        RecentEmpty.Text = recordings.Length == 0 ? "아직 저장된 기록이 없습니다." : "";
        LibraryEmpty.Text = recordings.Length == 0 ? "저장된 기록이 없습니다. 홈에서 시작 버튼을 눌러 플레이를 기록하세요." : "";
        LibraryEmpty.Visibility = recordings.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Bytes are divided by 2^20 for MB and 2^30 for GB, so 3221225472 free bytes shows as 3.0
        // GB.
        AutomaticStorage.Text = SettingsStorage.Text = $"기록 폴더 {RecordingRoot} · 기록 {recordings.Length}개 · 영상 {recordings.Sum(i => i.VideoBytes) / 1048576d:N0} MB · 남은 공간 {new DriveInfo(Path.GetPathRoot(RecordingRoot)!).AvailableFreeSpace / 1073741824d:F1} GB";
        UpdateRecordingPreview();
        RefreshAnalysisSnapshots(recordings);
    }

    void RecordingRefreshClick(object sender, RoutedEventArgs e) => RefreshAutomaticRecordings();

    void ReviewRecordingClick(object sender, RoutedEventArgs e)
    {
        // Both review buttons share this handler; the sender picks the list.
        var list = ReferenceEquals(sender, ReviewLibraryButton) ? LibraryList : AutomaticList;
        // Recordings with no frames have nothing to review, so nothing opens.
        if (list.SelectedItem is not AutomaticRecordingInfo { Frames: > 0 } info) return;
        try { new RecordingReviewWindow(RecordingFolders.Resolve(RecordingRoot, info.Id)) { Owner = this }.Show(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "세부 검토"); }
    }

    void OpenRecordingFolderClick(object sender, RoutedEventArgs e)
    {
        // The folder is created first so the shell always has a folder to open.
        try { Process.Start(new ProcessStartInfo(Directory.CreateDirectory(RecordingRoot).FullName) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "기록 폴더"); }
    }

    /// <summary>
    /// Renames a finished recording's folder to its local start time, adding song, difficulty and
    /// level when exactly one chart was found.
    /// </summary>
    void TryNameCompletedRecording(string folder)
    {
        try
        {
            // Only recordings that are no longer recording and have at least one frame are
            // renamed.
            if (!File.Exists(Path.Combine(folder, "recording.json")) || RecordingArchive.LoadInfo(folder) is not { Status: not "Recording", Frames: > 0 } info) return;
            var charts = RecordingChartIdentity.Consolidate(RecordingIdentityAnalysis.Evidence(folder, info));
            // Hours, minutes and seconds are joined with dots because colons cannot appear in file
            // names.
            var name = $"{info.StartedAt.ToLocalTime():yyyy-MM-dd HH.mm.ss}" + (charts.Length == 1 ? $" {charts[0].Song} {charts[0].Difficulty} {charts[0].Level}" : "");
            // Keeps at most 80 characters, turns characters not allowed in file names into
            // underscores, and trims surrounding spaces and trailing dots.
            name = string.Concat(name.Take(80).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.');
            var target = Path.Combine(Path.GetDirectoryName(folder)!, name);
            // recording.json still carries the id, which RecordingFolders.Resolve finds it by.
            if (Path.GetFileName(folder) == name || Directory.Exists(target)) return;
            // IO, access and JSON errors leave the folder under its old name.
            Directory.Move(folder, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    // ---- Settings page ----
    void CheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        // The updater is null when it failed to load or a self-test is running.
        if (updater is null) return;
        UpdateStatus.Text = "새 버전을 확인하는 중…";
        // The outcome arrives later through the status callback given to the updater at startup.
        updater.Check();
    }

    void AutomaticUpdatesChanged(object sender, RoutedEventArgs e)
    {
        // Ignores the toggle events raised during startup and any event when updates are
        // unavailable.
        if (!updatePreferencesReady || updater is null) return;
        updater.Automatic = AutomaticUpdates.IsChecked == true;
        UpdateStatus.Text = updater.Automatic ? "앱을 켜 두면 새 버전을 자동으로 확인합니다." : "자동 확인을 껐습니다. 지금 확인으로 직접 확인할 수 있습니다.";
    }

    void OfficialLinkClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the link, and the shell opens it with the default handler.
        if (sender is not Button { Tag: string url }) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "링크 열기"); }
    }
}
