/*
 * Reads the game's result screen and song-selection screen and stores what it recognizes, and runs
 * an end-to-end smoke check of replay import, editing, linking, timeline tracking and unlinking.
 * Each read method sets its own in-progress flag, disables its buttons and publishes its
 * cancellation source in a field so other handlers can cancel it. The recognizer then runs on a
 * worker thread, and a generation counter is checked after the await so stale results are dropped.
 * Every finally block clears the flag and, if a window close was deferred while reads were
 * running, finishes that close once no other read is active.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Soltanix.Core;
using Soltanix.Windows;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    private enum CalibrationTool { None, Gear, Line }
    /// <summary>
    /// A non-null gate marks an automatic read that the gate accepts or holds back; a null gate
    /// marks a manual read from the screen or an image file. A manual read is also refused while
    /// busy is set, and any read is refused while another read is running.
    /// </summary>
    private async Task ReadResultsAsync(nint target, string? imagePath, ResultRecognitionGate? gate, Progress? snapshot)
    {
        bool track = gate is not null;
        if (gate?.Saved == true || closeRequested || readingResults || recognizingSong || readingTiming || readingReplay || (gate is null && busy)) return;
        readingResults = true;
        ResultReadScreen.IsEnabled = ResultReadImage.IsEnabled = ResultSave.IsEnabled = false;
        // This is a snapshot of the counter; if resultGeneration changes during the awaits, the
        // check after recognition discards the result.
        long generation = resultGeneration;
        var readCancellation = new CancellationTokenSource();
        // The source is kept in a field so other code can cancel this read. The finally block
        // clears and disposes it.
        resultCancellation = readCancellation;
        var token = readCancellation.Token;
        if (gate is null) ResultStatus.Text = "결과 화면을 읽는 중…";
        try
        {
            // A manual screen read waits 3 seconds so the user can switch to the game. Cancelling
            // during the wait throws OperationCanceledException, which the filtered catch below
            // swallows.
            if (gate is null && imagePath is null)
            {
                ResultStatus.Text = "3초 뒤 읽습니다. 게임 결과 화면으로 전환하세요.";
                await Task.Delay(3000, token);
                // The game window must be in the foreground after the delay, or the read stops
                // with a message.
                if (!WindowCatalog.IsForeground(target))
                    throw new InvalidOperationException("게임 창이 전경에 없습니다. 다시 읽기를 누르고 게임으로 전환하세요.");
            }
            // A live measurement holds this output's duplication (a second one is refused), so its own frame is read.
            (ResultObservation? Observation, bool PlayObserved) result = await Task.Run(() => GameResultRecognizer.ReadAttempt(target, imagePath, token, snapshot?.Frame), token);
            // ReferenceEquals means a newer gate object supersedes this one even if an older read
            // finishes later.
            if (closeRequested || generation != resultGeneration || (gate is not null && !ReferenceEquals(gate, resultGate))) return;
            if (result.Observation is null)
            {
                // This is written with Volatile.Write so that a read on another thread sees the
                // latest value.
                Volatile.Write(ref resultScreenVisible, false);
                if (gate is not null)
                {
                    // The recognizer's play flag and the snapshot's input and sample counts are
                    // passed on, with zeros when there is no snapshot.
                    gate.ObservePlay(result.PlayObserved, snapshot?.Inputs ?? 0, snapshot?.Samples.Length ?? 0);
                    ResultStatus.Text = gate.PlaySeen ? "플레이 확인됨 · 결과 화면을 기다립니다." : "플레이 확인 대기 · 게임 창에 포커스를 두고 플레이하세요.";
                }
                else ResultStatus.Text = "플레이 결과 화면의 점수·정확도·판정 항목을 찾지 못했습니다. 전체 결과 화면으로 다시 읽으세요.";
                return;
            }
            // Only gated reads mark the result screen as visible. Manual reads leave the flag
            // unchanged.
            if (track) Volatile.Write(ref resultScreenVisible, true);
            // A gated read saves only what the gate returns. A null return means the gate is still
            // waiting, and the status text differs depending on whether play was seen.
            SavedGameResult? saved = gate?.Consider(result.Observation);
            if (saved is null && gate is not null)
            {
                ResultStatus.Text = gate.PlaySeen ? "결과 숫자가 안정되는지 한 번 더 확인하는 중…" : "이미 열려 있던 결과는 자동 연결하지 않습니다. 새 플레이를 시작하거나 직접 읽기를 사용하세요.";
                return;
            }
            // A manual read always produces a new, unlinked record with a 32-hex-digit "N"-format
            // id and a null session id. Its notes are the observation's validation messages plus a
            // prompt to pick the play record by hand.
            saved ??= new SavedGameResult(Guid.NewGuid().ToString("N"), null, result.Observation, "확인 필요", DateTimeOffset.UtcNow, false, [.. result.Observation.Values.Validate(), "연결할 플레이 기록을 직접 선택하세요."]);
            // The gate is marked saved only after SaveResult returns. If saving throws, the gate
            // stays unsaved and the catch shows the error.
            history.SaveResult(saved, false); gate?.MarkSaved();
            RefreshHistory();
            // First throws if the refreshed list lacks the saved id. That error is then reported
            // through the general catch.
            ResultsList.SelectedItem = ResultsList.Items.Cast<SavedGameResult>().First(r => r.Id == saved.Id);
            ResultStatus.Text = saved.SessionId is null ? "결과를 별도로 보관했습니다. 값과 연결할 플레이를 확인하세요." : "결과 자동 저장 완료 · 점수·정확도·5종 판정 수를 플레이 기록에 저장했습니다.";
            StatusText.Text = ResultStatus.Text;
            // After an automatic save, the source held in the cancellation field is cancelled.
            if (gate is not null) cancellation?.Cancel();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { ResultStatus.Text = "결과 인식 · " + ex.Message; }
        finally
        {
            // The buttons come back only if no measurement is busy.
            resultCancellation = null; readCancellation.Dispose(); readingResults = false; ResultReadScreen.IsEnabled = ResultReadImage.IsEnabled = ResultSave.IsEnabled = !busy;
            // allowClose is set before Close so that the closing path can tell the deferred close
            // is now permitted, and it fires only once.
            if (closeRequested && !busy && !recognizingSong && !readingTiming && !readingReplay && !allowClose) { allowClose = true; Close(); }
        }
    }

    /// <summary>
    /// automatic suppresses the starting status text and is passed negated to the song gate.
    /// editVersion records the manual edit count at the start.
    /// </summary>
    private async Task RecognizeSong(nint target, string? imagePath, bool automatic)
    {
        if (busy || recognizingSong || readingResults || readingTiming || readingReplay || closeRequested) return;
        recognizingSong = true; ReadSongButton.IsEnabled = ReadSongImageButton.IsEnabled = false;
        long generation = recognitionGeneration, editVersion = songEditVersion;
        var songCancellation = new CancellationTokenSource(); recognitionCancellation = songCancellation; var token = songCancellation.Token;
        if (!automatic) SongRecognitionStatus.Text = "선택된 곡 제목과 난이도를 읽는 중…";
        try
        {
            (VideoFrame? Frame, SongReadAttempt Attempt) read = await Task.Run(() => GameSongRecognizer.ReadAttempt(target, imagePath, token), token);
            // target 0 is an image read. Otherwise the selected capture window must still have the
            // same handle, or the result is dropped.
            if (closeRequested || busy || generation != recognitionGeneration || (target != 0 && (WindowSelector.SelectedItem is not CaptureWindow currentWindow || currentWindow.Handle != target))) return;
            // Manual edits made during the read take precedence over the recognized values.
            if (editVersion != songEditVersion) { SongRecognitionStatus.Text = "직접 수정한 내용을 유지했습니다. 필요하면 다시 읽기를 누르세요."; return; }
            // An image read replaces the preview and clears the measurement display state. It
            // relies on the attempt returning a frame for image input.
            if (imagePath is not null)
            {
                CancelCalibration(); progress = lastDisplayed = null; previewTarget = 0; previewFrame = read.Frame;
                displayedSettings = null; displayedSamples = []; displayedSessionId = null;
                DisplayStatistics(); DisplayDiagnostics(null, null, 0, false);
                ShowFrame(read.Frame!);
                Overlay.Children.Clear(); CalibrationTools.IsEnabled = false; CalibrationCheck.IsChecked = false; DemoPanel.Visibility = Visibility.Collapsed;
                SourceLabel.Text = "이미지 · 곡 선택 화면";
                CalibrationHelp.Text = "곡 정보 인식용 이미지입니다. 화면 보정은 실제 게임 미리보기에서 하세요.";
                QualityText.Text = "게임 판정 측정이 아닌 곡 선택 화면의 문자 인식 결과입니다.";
                CaptureInfo.Text = $"{read.Frame!.Width} × {read.Frame.Height} · 곡 정보 인식용 이미지";
                StatusText.Text = "곡 선택 이미지에서 읽은 정보입니다. 측정 전 게임 미리보기와 화면 보정을 확인하세요.";
            }
            RecognizedSong? song = read.Attempt.Song;
            // A failed read still feeds null to the gate and leaves the user's entered song fields
            // as they are.
            if (song is null) { songGate.Consider(null); if (songEvidence is not null) SongRecognitionCheck.IsChecked = false; SongRecognitionStatus.Text = read.Attempt.Message + " 입력된 정보는 유지합니다."; return; }
            // A false return means the song is not applied yet. The "checking again" message
            // appears only when the song differs from the one already applied, so re-reading the
            // applied song stays quiet.
            if (!songGate.Consider(song, !automatic))
            {
                if (songGate.AppliedIdentity != song.Identity) SongRecognitionStatus.Text = "선택한 곡 정보를 한 번 더 확인하는 중…";
                return;
            }
            ApplyRecognizedSong(song, imagePath is null ? "LiveSelection" : "Image");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex) { if (!closeRequested && generation == recognitionGeneration) SongRecognitionStatus.Text = "곡 정보 인식: " + ex.Message; }
        finally
        {
            recognitionCancellation = null; songCancellation.Dispose(); recognizingSong = false; ReadSongButton.IsEnabled = ReadSongImageButton.IsEnabled = !busy;
            if (closeRequested && !busy && !readingResults && !readingTiming && !readingReplay && !allowClose) { allowClose = true; Close(); }
        }
    }

    /// <summary>
    /// This is a scripted check on the replay tab (index 4). Any step that does not match the
    /// expected outcome throws, and on success it returns an anonymous summary of what passed.
    /// </summary>
    private async Task<object?> RunReplaySmoke(string path)
    {
        MainTabs.SelectedIndex = 4;
        await ReadReplay(null, path);
        // ReadReplay leaves the imported record in editingReplay. A null value here means the
        // import failed.
        SavedReplayJudgments imported = editingReplay ?? throw new InvalidOperationException("리플레이 이미지 가져오기 실패");
        // The import must be unlinked, unreviewed and valid, and its counts must equal the fixed
        // values expected from the test image.
        if (imported.SessionId is not null || imported.UserReviewed || imported.Observation.Validate().Length != 0 ||
            imported.Observation.Notes != 108 || imported.Observation.LnKool != 134 || imported.Observation.SelectedWithin != 79)
            throw new InvalidOperationException("리플레이 OCR/연결 없이 보관 실패");
        UpdateLayout();
        SaveSmokeImage("replay-import.png");
        ReplayJudgmentObservation observed = imported.Observation;
        // This builds a synthetic completed session with the same song and profile version to link
        // the replay to.
        SessionMetadata parent = new(Guid.NewGuid().ToString("N"), profile.GameId,
            profile.ProfileVersion, DateTimeOffset.UtcNow, observed.Song, "HD Lv.15", "fixture",
            null, null, null, "unknown", "unknown", "ReplayFixture", SyntheticSession.Settings, 0, 0);
        history.Begin(parent);
        history.Checkpoint(parent.Id, SyntheticSession.Run(240), 640, 480, 240);
        history.End(parent.Id, "Completed");
        RefreshReplayLists();
        DisplayReplay(imported);
        // LnKool is edited from 134 to 135 to prove the edit is stored apart from Original.
        replayInputs["LnKool"].Text = "135";
        ReplayReviewed.IsChecked = true;
        ReplaySessionSelector.SelectedItem = history.List().Single(s => s.Id == parent.Id);
        ReplaySameScope.IsChecked = true;
        SaveReplayClick(this, new RoutedEventArgs());
        SavedReplayJudgments loaded = history.LoadReplay(imported.Id);
        // Comparison must exist and report Comparable false. The `?.Comparable != false` test also
        // fails when CompareReplay returns null.
        if (loaded.SessionId != parent.Id || loaded.Original.LnKool != 134 || loaded.Observation.LnKool != 135 ||
            history.CompareReplay(loaded)?.Comparable != false)
            throw new InvalidOperationException("리플레이 수정/연결/비교 제한 실패");
        // A separate repository on the same database file checks that the first-read value was
        // persisted.
        using (var repository = new SessionRepository(databasePath))
            if (repository.LoadReplay(imported.Id)?.Original.LnKool != 134)
                throw new InvalidOperationException("처음 읽은 값 재실행 보존 실패");
        ReplayDetailsScroll.ScrollToEnd(); UpdateLayout();
        SaveSmokeImage("replay-linked.png");
        // A compact 1100×800 screenshot is taken, and the window size is then restored.
        double originalWidth = Width, originalHeight = Height;
        Width = 1100; Height = 800; UpdateLayout();
        ReplayDetailsScroll.ScrollToEnd(); UpdateLayout();
        SaveSmokeImage("replay-compact.png");
        Width = originalWidth; Height = originalHeight; UpdateLayout();
        history.ExportReplay(loaded.Id, Path.Combine(dataDirectory, "replay.csv"));
        ReplayTimeline timeline = new();
        string runId = Guid.NewGuid().ToString("N");
        // The first observation opens a segment and is stored at time 0. Repeating the identical
        // frame must not save again.
        ReplayTimelineStep stopped = timeline.Observe(observed);
        StoreReplay(observed, runId, stopped.Segment, 0);
        if (timeline.Observe(observed).Save) throw new InvalidOperationException("정지된 리플레이 중복 저장");
        // Each known cumulative bin gains 1 and Notes goes from 108 to 109. SelectedPercent
        // becomes 80/109×100 ≈ 73.39.
        int?[] advancedCumulative = [.. observed.Bins.Select(b => b.Cumulative is { } cumulative ? cumulative + 1 : (int?)null)];
        ReplayJudgmentObservation advanced = observed with { Bins = ReplayJudgmentObservation.FromCumulative(advancedCumulative), Notes = 109, SelectedWithin = 80, SelectedPercent = 80.0 / 109.0 * 100.0 };
        ReplayTimelineStep added = timeline.Observe(advanced);
        if (!added.Save || added.AddedNotes != 1) throw new InvalidOperationException("시간별 분포 증가 검증 실패");
        StoreReplay(advanced, runId, added.Segment, 2.5);
        // Going back to the earlier counts is a rewind. The first sighting is held, and the second
        // saves into segment 2 at time 5.
        if (timeline.Observe(observed).Save) throw new InvalidOperationException("되감기를 재확인 없이 저장했습니다.");
        ReplayTimelineStep rewind = timeline.Observe(observed);
        if (!rewind.Save || rewind.Segment != 2) throw new InvalidOperationException("되감기 구간 분리 실패");
        StoreReplay(observed, runId, rewind.Segment, 5d);
        history.ExportReplayRun(runId, Path.Combine(dataDirectory, "replay-timeline.csv"));
        // The exported run file must have exactly 121 lines.
        if (File.ReadAllLines(Path.Combine(dataDirectory, "replay-timeline.csv")).Length != 121)
            throw new InvalidOperationException("추적 구간 내보내기 실패");
        // Unlinking clears the session link, but LoadReplay must still find the record.
        UnlinkReplayClick(this, new RoutedEventArgs());
        if (history.LoadReplay(loaded.Id).SessionId is not null) throw new InvalidOperationException("연결 해제 실패");
        RefreshReplayLists(); MainTabs.SelectedIndex = 0;
        return new
        {
            ReplayImported = true, SerializedBeforeLink = true, ConfirmedSave = true, SameVersionLinked = true,
            Timeline = new { StoppedReplaySavedOnce = true, AddedNotes = added.AddedNotes, RewindSegment = rewind.Segment },
            UnlinkedWithoutDeletion = true, EditingPreserved = true, RunCsvWritten = true,
            Limitation = "Actual still screenshot OCR; timeline changes are synthetic fixtures. Continuous real-game replay capture and physical input calibration are not validated."
        };
    }
}
