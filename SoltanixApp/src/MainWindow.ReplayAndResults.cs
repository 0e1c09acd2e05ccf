/*
 * Turns replay judgment screens and game result screens into saved records that the user reviews
 * and can link to a recorded play session. Replay tables come from an image file, a single window
 * read, or a tracking run through ReplayWatchRunner. Each reading is stored at once through
 * StoreReplay, and SaveReplayClick later re-saves the user's edited, confirmed copy. Results are
 * read on demand or watched automatically: ArmResultWatch sets a gate and target window,
 * PollResults is called repeatedly and throttles reads, and ResetResultWatch or AutoResultsChanged
 * cancel pending recognition. The busy, readingReplay and related flags are shared across handlers
 * to keep captures from overlapping, and most handlers show failures in a status text instead of
 * letting them escape.
 */
using Microsoft.Win32;
using Soltanix.Core;
using Soltanix.Windows;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a new observation from the editor by turning per-bin counts into running totals and
    /// parsing the chart text. Once a bin count is blank, that running total and every later one
    /// become null: counts 3, blank, 2 give 3, null, null. A chart string that doesn't match the
    /// pattern throws ArgumentException, so callers must catch it.
    /// </summary>
    ReplayJudgmentObservation ReadReplayEditor()
    {
        // Committing the cell and then the row ends any edit in progress, so the values read below
        // include what the user last typed.
        ReplayBinsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        ReplayBinsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var cumulative = new List<int?>();
        int? total = 0;
        // ItemsSource must be a ReplayBinEditor array; any other source throws
        // InvalidCastException here.
        foreach (var bin in (ReplayBinEditor[])ReplayBinsGrid.ItemsSource)
        {
            var count = ParseOptionalCount(bin.Count, $"{bin.UpperMs}ms");
            total = total is null || count is null ? null : total + count;
            cumulative.Add(total);
        }
        // Accepts a difficulty code and a one- or two-digit level, with an optional "Lv" or "Lv."
        // between them, ignoring case: "shd lv.18" gives SHD and 18, and "HD15" gives HD and 15.
        var chart = Regex.Match(replayInputs["Chart"].Text.Trim(), @"^(SHD|HD|NM|EZ)\s*(?:Lv\.?\s*)?(\d{1,2})$", RegexOptions.IgnoreCase);
        if (!chart.Success) throw new ArgumentException("난이도는 HD 15 또는 SHD Lv.18처럼 입력하세요.");
        var selectedThreshold = ReplayInputValue("Threshold");
        var notes = ReplayInputValue("Notes");
        // The threshold is a 1-based bin number. Threshold 5 reads cumulative[4], the running
        // total through the fifth bin, and a missing threshold or one outside 1 to 40 yields null.
        var selectedWithin = selectedThreshold is >= 1 and <= 40 ? cumulative[selectedThreshold.Value - 1] : null;
        // The with expression copies the observation of editingReplay and replaces only the edited
        // fields, so editingReplay must be non-null. For SelectedPercent, 450 within of 500 notes
        // gives 90.0; it stays null when notes are zero or missing or the selected total is null.
        return editingReplay!.Observation with
        {
            Bins = ReplayJudgmentObservation.FromCumulative(cumulative),
            Song = replayInputs["Song"].Text.Trim(), Difficulty = chart.Groups[1].Value.ToUpperInvariant(),
            Level = int.Parse(chart.Groups[2].Value), Keys = ReplayInputValue("Keys"), Notes = notes, LnKool = ReplayInputValue("LnKool"), LnGood = ReplayInputValue("LnGood"),
            SelectedThreshold = selectedThreshold, SelectedWithin = selectedWithin,
            SelectedPercent = notes > 0 && selectedWithin is not null ? 100.0 * selectedWithin.Value / notes.Value : null,
        };
    }

    /// <summary>
    /// The review checkbox must be ticked, then Validate runs, followed by a check for a song name
    /// and a key mode of 4, 5, 6 or 8. Any failure becomes the status text and nothing is saved. On
    /// success the record is saved and reloaded from history, so the display shows what was
    /// actually stored.
    /// </summary>
    void SaveReplayClick(object sender, RoutedEventArgs e)
    {
        if (busy || editingReplay is null) return;
        try
        {
            if (ReplayReviewed.IsChecked != true) throw new ArgumentException("화면과 표의 값을 확인한 뒤 확인란을 선택하세요.");
            var observation = ReadReplayEditor();
            string[] errors = observation.Validate();
            if (errors.Length > 0) throw new ArgumentException(string.Join(" ", errors));
            if (string.IsNullOrWhiteSpace(observation.Song) || observation.Keys is not (4 or 5 or 6 or 8)) throw new ArgumentException("곡명과 키 모드를 확인하세요.");
            // With no session selected, SessionId is null and the table is kept unlinked.
            var updated = editingReplay with { Observation = observation, UserReviewed = true,
                SessionId = (ReplaySessionSelector.SelectedItem as SessionSummary)?.Id, SameScopeConfirmed = ReplaySameScope.IsChecked == true };
            history.SaveReplay(updated);
            RefreshReplayLists();
            DisplayReplay(history.LoadReplay(updated.Id));
            ReplayStatus.Text = updated.SessionId is null ? "확인한 표를 연결 없이 보관했습니다." : "확인한 표를 선택한 플레이에 연결했습니다.";
        }
        catch (Exception ex) { ReplayStatus.Text = ex.Message; }
    }

    void UnlinkReplayClick(object sender, RoutedEventArgs e)
    {
        if (busy || editingReplay is null) return;
        try
        {
            // Starts from the stored record rather than editingReplay, so unsaved grid edits are
            // not written; only the two link fields change.
            var updated = history.LoadReplay(editingReplay.Id) with { SessionId = null, SameScopeConfirmed = false };
            history.SaveReplay(updated, allowWholeSessionChange: true);
            RefreshReplayLists();
            DisplayReplay(updated);
            ReplayStatus.Text = "플레이 연결을 해제했습니다. 표와 처음 읽은 값은 보관됩니다.";
        }
        catch (Exception ex) { ReplayStatus.Text = ex.Message; }
    }

    void ExportReplayClick(object sender, RoutedEventArgs e)
    {
        if (busy || editingReplay is null) return;
        try
        {
            var save = new SaveFileDialog { Filter = "CSV|*.csv", FileName = $"replay-{editingReplay.Id}.csv" };
            if (save.ShowDialog(this) != true) return;
            // Records from a tracking run export the whole run by RunId, passing the run report
            // from replay-runs when that file exists and null otherwise. Single records export by
            // Id. Both paths read stored data, which is why the status asks the user to save edits
            // first.
            if (editingReplay.RunId is { } runId)
            {
                var runPath = Path.Combine(dataDirectory, "replay-runs", runId + ".json");
                var run = File.Exists(runPath) ? JsonSerializer.Deserialize<ReplayRunReport>(File.ReadAllText(runPath)) : null;
                history.ExportReplayRun(runId, save.FileName, run);
            }
            else history.ExportReplay(editingReplay.Id, save.FileName);
            ReplayStatus.Text = "저장된 표 또는 전체 추적 구간을 CSV + JSON으로 내보냈습니다. 수정 중인 값은 먼저 저장하세요.";
        }
        catch (Exception ex) { ReplayStatus.Text = ex.Message; }
    }

    async void ReadReplayImageClick(object sender, RoutedEventArgs e)
    {
        if (busy || readingReplay) return;
        var dialog = new OpenFileDialog { Filter = "리플레이 화면|*.png;*.jpg;*.jpeg;*.bmp" };
        // Cancelling the dialog does nothing; a chosen file is read once, without tracking.
        if (dialog.ShowDialog(this) == true) await ReadReplay(null, dialog.FileName, false);
    }
    async void ReadReplayScreenClick(object sender, RoutedEventArgs e) => await ReadReplay(WindowSelector.SelectedItem as CaptureWindow, null, false);
    /// <summary>
    /// Same window selection as a screen read, but with track set, so ReadReplay starts a tracking
    /// run.
    /// </summary>
    async void TrackReplayClick(object sender, RoutedEventArgs e) => await ReadReplay(WindowSelector.SelectedItem as CaptureWindow, null, true);

    /// <summary>
    /// Creates a record with a new GUID id (32 hex digits without dashes, format "N"), a null
    /// second field, the same observation in both observation slots, the current UTC time and two
    /// false flags. When given, the run id, segment and elapsed seconds tie the record to a
    /// tracking run.
    /// </summary>
    SavedReplayJudgments StoreReplay(ReplayJudgmentObservation observation, string? runId = null, int? segment = null, double? elapsed = null)
    {
        var record = new SavedReplayJudgments(Guid.NewGuid().ToString("N"), null, observation, observation, DateTimeOffset.UtcNow, false, false)
        { RunId = runId, Segment = segment, ElapsedSeconds = elapsed };
        history.SaveReplay(record);
        return record;
    }

    /// <summary>
    /// Chooses among three reads. A null target reads the image file. With track set,
    /// TrackFromWindow runs on a worker thread until it ends or isCancelled reports busy or
    /// closing. Otherwise one window read runs on a worker thread. The readingReplay flag blocks
    /// re-entry until finally clears it.
    /// </summary>
    async Task ReadReplay(CaptureWindow? target, string? imagePath, bool track = false)
    {
        if (readingReplay) return;
        readingReplay = true;
        try
        {
            string method = track ? "리플레이 판정 추적" : target is null ? "리플레이 이미지 읽기" : "리플레이 화면 읽기";
            ReplayStatus.Text = track ? "플레이를 시작하면 판정 구간을 조용히 기록합니다. 완료까지 다른 화면을 우선할 수 있습니다."
                : target is null ? "리플레이 이미지와 숫자를 읽는 중입니다." : "선택한 창에서 리플레이 결과를 기다립니다.";
            var result = target is null ? await ReplayWatchRunner.ReadJudgmentsAsync(imagePath!, DataDiagnostics.SafeTail)
                : track ? await Task.Run(() => ReplayWatchRunner.TrackFromWindow(target, ShowReplayFrame, isCancelled:
                    () => busy || closeRequested), cancellationToken: CancellationToken.None)
                : await Task.Run(() => ReplayWatchRunner.ReadJudgmentsFromWindow(target, ShowReplayFrame));
            // Round-tripping the result through the ResultJson line format gives the published
            // form used below for the fingerprint check and the run summary.
            var published = ResultJson.FromLine(ResultJson.ToLine(result));
            // When the new reading's fingerprint equals the original reading of the record being
            // edited and the review box is ticked, nothing is stored, so re-reading a confirmed
            // table adds no duplicate.
            if (Equals(published.Observation.Fingerprint, editingReplay?.Original.Fingerprint) && ReplayReviewed.IsChecked == true)
            {
                ReplayStatus.Text = "저장한 표를 다시 읽었습니다. 변경이 없어 추가 저장하지 않았습니다.";
                return;
            }
            // Each earlier segment of a tracking run is saved as its own record before the final
            // observation, and only the final record is displayed.
            foreach (var step in result.Earlier) StoreReplay(step.Observation, step.RunId, step.Segment, step.ElapsedSeconds);
            var record = StoreReplay(result.Observation, result.RunId, result.Segment,
                result.ElapsedSeconds);
            RefreshReplayLists();
            DisplayReplay(record);
            if (published.Run is not null)
            {
                lastReplayReportPath = ReplayWatchRunner.ReportPath;
                ReplayStatus.Text = $"{published.Run.LastWarning} · 표 갱신 {published.Run.Saved}회 · {record.State}";
            }
            else ReplayStatus.Text = $"{method}: {record.State} · {string.Join(" ", record.Observation.Validate())}";
        }
        catch (Exception exception)
        {
            ReplayStatus.Text = exception.Message;
        }
        finally
        {
            // Runs after success, failure or the early return: it shows the last analysed frame
            // and releases the reader flag.
            if (ReplayWatchRunner.LatestFrame is { } latest) ShowReplayFrame(latest);
            // A tracking run that kept no table still wrote its check record, which the report export offers.
            if (track && ReplayWatchRunner.ReportPath is { } report) lastReplayReportPath = report;
            readingReplay = false;
        }
    }

    void ShowReplayFrame(VideoFrame frame)
    {
        // frame.Bgra is read as four bytes per pixel with a stride of Width * 4, so a frame 1920
        // pixels wide has 7680 bytes per row.
        var image = System.Windows.Media.Imaging.BitmapSource.Create(frame.Width, frame.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, frame.Bgra, frame.Width * 4);
        // Freezing makes the bitmap immutable and shareable across threads.
        image.Freeze();
        ReplayLatestImage.Source = image;
        ReplayFrameLabel.Text = $"최근 분석 화면 · {DateTime.Now:HH:mm:ss} · 선택한 저장 표의 이미지와 다를 수 있습니다";
    }

    void ExportReplayReportClick(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        try
        {
            // Throws a guidance message when no tracking run has produced a check record or the
            // file has since disappeared; File.Copy below overwrites an existing target.
            if (lastReplayReportPath is null || !File.Exists(lastReplayReportPath))
                throw new ArgumentException("화면 추적을 한 번 진행하면 점검 기록이 생깁니다. 표를 저장하지 못한 경우에도 원인을 확인할 수 있습니다.");
            var save = new SaveFileDialog
            {
                Filter = "점검 JSON|*.json",
                FileName = "replay-capture-check.json"
            };
            if (save.ShowDialog(this) != true) return;
            File.Copy(lastReplayReportPath, save.FileName, true);
            ReplayStatus.Text = "최근 추적의 수집·인식·대기·실패 점검 기록을 내보냈습니다.";
        }
        catch (Exception ex) { ReplayStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Builds one labelled TextBox per result key and registers it in resultInputs. Labels pair
    /// with ResultKeys by index, as do the values in ResultSelected, so ResultKeys must keep that
    /// order and have at most nine entries.
    /// </summary>
    void InitializeResultFields()
    {
        string[] labels = ["점수", "정확도 (%)", "KOOL", "COOL", "GOOD", "MISS", "FAIL", "총 노트 수", "최대 콤보"];
        for (int i = 0; i < ResultKeys.Length; i++)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 12, 5) };
            stack.Children.Add(new TextBlock { Text = labels[i], Foreground = System.Windows.Media.Brushes.LightSlateGray });
            var box = new TextBox { FontSize = 20 };
            stack.Children.Add(box);
            ResultFields.Children.Add(stack);
            resultInputs.Add(ResultKeys[i], box);
        }
        // The editor stays disabled until a saved result is selected.
        ResultEditor.IsEnabled = false;
    }

    void ArmResultWatch(SessionMetadata session, nint target)
    {
        // Resetting first cancels any recognition left from an earlier watch before the new gate
        // is set.
        ResetResultWatch();
        resultGate = new ResultRecognitionGate(session);
        resultTarget = target;
        // long.MaxValue means there is no deadline yet; PollResults starts a two-minute clock once
        // capture is no longer busy.
        resultWaitUntil = long.MaxValue;
        ResultStatus.Text = "플레이 확인 대기 · 플레이 뒤 결과 화면을 몇 초간 유지하면 자동 저장합니다.";
    }

    void ResetResultWatch()
    {
        resultGeneration++;
        resultCancellation?.Cancel(); // 대기 중 세션 변경으로 늦게 돌아온 인식을 즉시 폐기합니다.
        resultGate = null;
        resultTarget = 0;
        // Volatile.Write publishes the cleared flag so that reads on other threads see it without
        // a lock.
        Volatile.Write(ref resultScreenVisible, false);
    }

    /// <summary>
    /// Does nothing while initializing. Otherwise it cancels pending recognition like
    /// ResetResultWatch but keeps the gate and target, so an armed watch resumes when the box is
    /// ticked again.
    /// </summary>
    void AutoResultsChanged(object sender, RoutedEventArgs e)
    {
        if (initializing) return;
        resultGeneration++;
        resultCancellation?.Cancel();
        Volatile.Write(ref resultScreenVisible, false);
        ResultStatus.Text = AutoResults.IsChecked == true ? "결과 자동 저장 켜짐 · 측정 시작 후 플레이를 기다립니다." : "결과 자동 저장 꺼짐 · 화면이나 이미지에서 직접 읽을 수 있습니다.";
    }

    async Task PollResults()
    {
        var gate = resultGate;
        // Each call returns early unless a gate exists and has not saved, no other reader is
        // running, the window isn't closing, and auto-save is on.
        if (gate is null || gate.Saved || readingResults || recognizingSong || readingTiming || readingReplay || closeRequested || AutoResults.IsChecked != true) return;
        // 곡 식별을 건너뛰어도 결과 화면을 기다리는 창은 끝없이 열려 있지 않습니다.
        if (!busy && resultWaitUntil == long.MaxValue) resultWaitUntil = Environment.TickCount64 + 120_000;
        // For example, the first idle poll sets the deadline to now + 120000 ms; past that point
        // the watch is reset and the user is asked to read manually.
        if (Environment.TickCount64 > resultWaitUntil)
        {
            ResetResultWatch();
            ResultStatus.Text = "결과 대기 시간이 끝났습니다. 화면이나 이미지에서 직접 읽을 수 있습니다.";
            return;
        }
        // Reads happen at most every 1500 ms, and only while the target window is in front.
        if (Environment.TickCount64 < nextResultPoll || !WindowCatalog.IsForeground(resultTarget)) return;
        nextResultPoll = Environment.TickCount64 + 1500;

        var liveProgress = Volatile.Read(ref progress);
        // While capture is busy, a read happens only when the shared progress snapshot is a live
        // foreground capture with a frame, and that snapshot is passed along; when idle, null is
        // passed.
        if (busy && liveProgress is not { Source: "Live", Foreground: true, Frame: not null })
            return;
        await ReadResultsAsync(resultTarget, null, gate, busy ? liveProgress : null);
    }

    async void ReadResultScreenClick(object sender, RoutedEventArgs e)
    {
        if (WindowSelector.SelectedItem is not CaptureWindow target) { ResultStatus.Text = "먼저 타이밍 측정 탭에서 게임 창을 선택하세요."; return; }
        // Reads the selected window directly, with no gate, so it works without an armed watch.
        await ReadResultsAsync(target.Handle, null, null, null);
    }

    async void ReadResultImageClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "EZ2ON 결과 화면|*.png;*.jpg;*.jpeg;*.bmp", Title = "결과 화면에서 점수와 판정 수 읽기" };
        // Handle 0 together with the file path makes the read use the image.
        if (dialog.ShowDialog(this) == true) await ReadResultsAsync(0, dialog.FileName, null, null);
    }

    /// <summary>
    /// Remembers the selected session and result by id, reloads both lists from history, then
    /// reselects by id because the reloaded lists hold new objects. An id that no longer exists
    /// leaves the selection empty.
    /// </summary>
    void RefreshResultLists()
    {
        string? selectedId = editingResult?.Id;
        string? sessionId = (ResultSessionSelector.SelectedItem as SessionSummary)?.Id;
        ResultsList.ItemsSource = history.ListResults();
        ResultSessionSelector.ItemsSource = history.List();
        ResultSessionSelector.SelectedItem = ResultSessionSelector.Items.Cast<SessionSummary>().FirstOrDefault(s => s.Id == sessionId);
        if (selectedId is not null) ResultsList.SelectedItem = ResultsList.Items.Cast<SavedGameResult>().FirstOrDefault(r => r.Id == selectedId);
    }

    void ResultSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ResultsList.SelectedItem is not SavedGameResult result) return;
        editingResult = result;
        ResultEditor.IsEnabled = true;
        var observation = result.Observation;
        var values = observation.Values;
        ResultHeading.Text = $"{observation.Song ?? "곡명 미인식"} · {observation.Difficulty ?? "난이도 미인식"} {observation.Level}";
        ResultWarnings.Text = $"{result.State} · {result.SavedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}\n" +
            (result.Warnings.Length == 0 ? "화면에서 읽은 값입니다. 틀린 부분은 수정하고 저장할 수 있습니다." : string.Join("\n", result.Warnings));
        object?[] scoreValues = [values.Score, values.Accuracy, values.Kool, values.Cool, values.Good, values.Miss, values.Fail,
            values.TotalNotes, values.MaxCombo];
        for (int i = 0; i < ResultKeys.Length; i++)
            resultInputs[ResultKeys[i]].Text = Convert.ToString(scoreValues[i], System.Globalization.CultureInfo.InvariantCulture) ?? "";
        ResultRaw.Text = string.Join("\n", observation.RawFields.Select(f => f.Key + ": " + f.Value));
        ResultSessionSelector.SelectedItem = ResultSessionSelector.Items.Cast<SessionSummary>().FirstOrDefault(s => s.Id == result.SessionId);
    }

    void SaveResultClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (busy || readingResults || editingResult is null) return;
            var session = ResultSessionSelector.SelectedItem as SessionSummary ?? throw new ArgumentException("연결할 플레이 기록을 선택하세요.");
            // Accuracy text is normalised to end in exactly one percent sign: "98.5" and "98.5%"
            // both become "98.5%" before parsing.
            var values = ResultValueParser.Parse(resultInputs.ToDictionary(p => p.Key, p => p.Key == "Accuracy"
                ? p.Value.Text.Trim().TrimEnd('%') + "%" : p.Value.Text));
            string[] errors = values.Validate();
            if (errors is { Length: > 0 }) throw new ArgumentException(string.Join(" ", errors));
            // Saving marks the result reviewed, clears its warnings, renews its timestamp and
            // links it to the selected session, which must be chosen or an error is shown.
            var updated = editingResult with { SessionId = session.Id, Observation = editingResult.Observation with { Values = values },
                State = "확인 완료", UserReviewed = true, Warnings = [], SavedAt = DateTimeOffset.UtcNow };
            history.SaveResult(updated, true);
            editingResult = updated;
            RefreshHistory();
            ResultStatus.Text = "확인한 결과를 선택한 플레이 기록에 저장했습니다.";
        }
        catch (Exception exception) { ResultStatus.Text = exception.Message; }
    }
}
