/*
 * Builds the coaching panel from two sources: finished recordings found on disk and history
 * sessions that are not recovered and have exactly one segment. RefreshCoaching rebuilds the
 * combined list and restores the previous selection, then ShowCoaching renders whatever is
 * selected. Videos are handed to ShowVideoCoaching. For sessions, metadata and a coaching report
 * are loaded from history, the timing, pattern, advice and breakdown fields are filled, and an
 * earlier comparable live session is looked for. The refreshingCoaching flag keeps the selection
 * handler from rendering while the list is replaced, and export writes whatever report is held in
 * the fields ShowCoaching resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Soltanix.Core;
using Soltanix.Windows;

namespace Soltanix.App;

public partial class MainWindow : Window
{
    void RefreshCoaching()
    {
        // Does nothing during initialization or before the list control exists.
        if (initializing || CoachSessionList is null) return;
        // Both ids are captured before ItemsSource is replaced, because replacing it drops the
        // selection. At most one of the two is non-null.
        var selectedSessionId = (CoachSessionList.SelectedItem as CoachSession)?.Session.Id;
        var selectedVideoId = (CoachSessionList.SelectedItem as CoachVideo)?.Info.Id;
        var sessions = history.List().Where(s => !s.Recovered && s.SegmentCount == 1).Select(s => new CoachSession(s)).ToArray();
        var videos = new List<CoachVideo>();
        // Each subdirectory of RecordingRoot that holds a recording.json is a candidate. The
        // catches skip folders whose metadata cannot be read or parsed, so one bad folder does not
        // abort the refresh.
        if (Directory.Exists(RecordingRoot))
            foreach (var directory in Directory.GetDirectories(RecordingRoot))
                try
                {
                    var metadataPath = Path.Combine(directory, "recording.json");
                    if (!File.Exists(metadataPath)) continue;
                    var info = JsonSerializer.Deserialize<AutomaticRecordingInfo>(File.ReadAllText(metadataPath));
                    // A recording needs at least one frame and a status other than "Recording", so
                    // captures still in progress are left out. The check is false when
                    // deserialization yields null.
                    if (info?.Frames > 0 && info.Status != "Recording") videos.Add(new CoachVideo(info, directory,
                        RecordingVideoAnalysis.Load(directory)) { Identities = RecordingIdentityAnalysis.Evidence(directory, info) });
                }
                catch (IOException) { }
                catch (JsonException) { }
        // Recordings that share a QuickPlayId merge into one entry. Without one, the "legacy-"
        // prefix plus the recording's own Id puts it in a group of its own. For example, three
        // folders with QuickPlayId "q1" and one with none give two entries.
        videos = videos.GroupBy(v => v.Info.QuickPlayId ?? "legacy-" + v.Info.Id).Select(group =>
        {
            // The earliest part supplies the Info and Directory that represent the group. All
            // parts' reports are combined in start order.
            var parts = group.OrderBy(v => v.Info.StartedAt).ToArray();
            return new CoachVideo(parts[0].Info, parts[0].Directory,
                VideoReportGrouping.Combine(parts.Select(p => (p.Info, p.Report!)).ToArray()))
            {
                Parts = parts,
                Identities = parts.SelectMany(p => p.Identities).ToArray()
            };
        }).OrderByDescending(v => v.Info.StartedAt).ToList();
        refreshingCoaching = true;
        CoachSessionList.ItemsSource = videos.Cast<object>().Concat(sessions).ToArray();
        // Selection falls back in order: the previously selected video, the previously selected
        // session, the newest video, the first live session, then any session. It is null when the
        // list is empty.
        CoachSessionList.SelectedItem = videos.FirstOrDefault(v => v.Info.Id == selectedVideoId) ??
            sessions.FirstOrDefault(s => s.Session.Id == selectedSessionId) ?? (object?)videos.FirstOrDefault() ??
            sessions.FirstOrDefault(s => s.Session.Source == "Live") ?? sessions.FirstOrDefault();
        refreshingCoaching = false;
        // Called directly because the selection handler was suppressed while the flag was set.
        ShowCoaching();
    }

    void ShowGlobalScreenEvidence()
    {
        // Takes the first entry of each history list; these readings are independent of the
        // selected item. Values that were not recognized show placeholder text instead of numbers.
        var latestResult = history.ListResults().FirstOrDefault();
        var latestReplay = history.ListReplays().FirstOrDefault();
        var lines = new List<string>();
        if (latestResult is not null)
        {
            var observation = latestResult.Observation; var values = observation.Values;
            lines.Add($"최근 결과 · {observation.Song ?? "곡명 미인식"} · {observation.Difficulty} {observation.Level}\n" +
                $"점수 {values.Score?.ToString("N0") ?? "미인식"} · 정확도 {values.Accuracy?.ToString("F2") ?? "미인식"}% · MISS {values.Miss?.ToString() ?? "미인식"} / FAIL {values.Fail?.ToString() ?? "미인식"}\n" +
                (latestResult.UserReviewed ? "사용자 확인값" : "자동 인식값 · 확인 필요"));
        }
        if (latestReplay is not null)
        {
            var observation = latestReplay.Observation;
            lines.Add($"최근 리플레이 표 · {observation.Song ?? "곡명 미인식"}\n{observation.Notes?.ToString() ?? "미인식"}노트 중 ≤{observation.SelectedThreshold?.ToString() ?? "?"} ms: {observation.SelectedPercent?.ToString("F1") ?? "미인식"}% · {(latestReplay.UserReviewed ? "사용자 확인값" : "확인 필요")}");
        }
        CoachScreenEvidence.Text = lines.Count == 0 ? "결과 화면이나 리플레이 미세 판정 표를 읽으면 이곳에 표시합니다." : string.Join("\n\n", lines);
    }

    /// <summary>
    /// Ignored while RefreshCoaching replaces the list or during initialization.
    /// </summary>
    void CoachingSessionChanged(object sender, SelectionChangedEventArgs e) { if (!refreshingCoaching && !initializing) ShowCoaching(); }
    void ShowCoaching()
    {
        // State is cleared first so export never writes a previous selection's data. The video
        // path returns right after delegating.
        coachingReport = null;
        coachingMetadata = null;
        coachingVideo = null;
        CoachKindConfirmation.Visibility = Visibility.Collapsed;
        CoachVideoContent.Visibility = Visibility.Collapsed;
        if (CoachSessionList.SelectedItem is CoachVideo video) { ShowVideoCoaching(video); return; }
        CoachRecordingDetail.Text = (CoachSessionList.SelectedItem as CoachSession)?.Session.StartedAt ?? "";
        ShowGlobalScreenEvidence();
        CoachScreenEvidenceNote.Text = "각각 가장 최근에 읽은 별도 기록입니다. 위 측정과 같은 곡·범위라고 자동 연결하지 않습니다.";
        CoachExport.IsEnabled = false;
        // With nothing selected, the empty panel is shown and export stays disabled.
        if (CoachSessionList.SelectedItem is not CoachSession selected) { CoachContent.Visibility = Visibility.Collapsed; CoachEmpty.Visibility = Visibility.Visible; return; }
        coachingMetadata = history.LoadMetadata(selected.Session.Id);
        coachingReport = history.LoadCoaching(selected.Session.Id);
        // If the metadata or the coaching file is missing, the empty panel replaces the previous
        // report and export stays disabled.
        if (coachingReport is null || coachingMetadata is null) { CoachContent.Visibility = Visibility.Collapsed; CoachEmpty.Visibility = Visibility.Visible; return; }
        CoachEmpty.Visibility = Visibility.Collapsed; CoachContent.Visibility = Visibility.Visible; CoachExport.IsEnabled = true;
        var report = coachingReport; var timing = report.Timing;
        CoachEvidence.Text = coachingMetadata.Source != "Live"
            ? "예제·검증 기록 · 실제 실력 평가가 아닙니다."
            : "화면 노트와 입력의 대응으로 계산한 추정치입니다. 게임의 개별 KOOL/COOL 판정과는 다릅니다.";
        // The signed format gives -1.84 as "-1.8" and zero as "0.0". A missing typical mean shows
        // as pending rather than a dash.
        CoachTypical.Text = timing.Typical?.Mean is null ? "보류" : $"{timing.Typical.Mean:+0.0;-0.0;0.0} ms";
        CoachOverall.Text = timing.Overall.Mean is null ? "—" : $"{timing.Overall.Mean:+0.0;-0.0;0.0} ms";
        CoachSpread.Text = timing.Typical?.Mad is null ? "—" : $"{timing.Typical.Mad:F1} ms";
        // Shows the number of separated tracks over the total overall sample count.
        CoachSeparated.Text = $"{timing.SeparatedTrackIds.Length} / {timing.Overall.Count}";
        CoachFilterDetail.Text = timing.Status + (timing.FenceMs is { } f ? $"\n중앙값에서 ±{f:F1} ms 밖을 분리했습니다. 전체 통계·패턴 성적·원본에는 모두 남습니다." : "");
        CoachPatterns.ItemsSource = report.Patterns;
        CoachPatternEmpty.Visibility = report.Patterns.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        CoachAdvice.ItemsSource = report.Feedback;
        CoachBreakdowns.Text = timing.Breakdowns.Length == 0
            ? "연속된 큰 이탈 구간을 찾지 못했습니다. 미대응 입력이나 미스가 없다는 뜻은 아닙니다."
            : string.Join("\n", timing.Breakdowns.Take(10).Select(b =>
                $"측정 {b.StartMs / 1000d:F1}~{b.EndMs / 1000d:F1}초 · 큰 이탈 {b.Samples}개 · 중앙 {b.MedianMs:+0.0;-0.0;0.0} ms"));
        CoachProgress.Text = "같은 곡·채보·기록된 설정의 이전 측정이 쌓이면 비교합니다.";
        // Non-live sessions skip the growth comparison entirely.
        if (coachingMetadata.Source != "Live") { CoachProgress.Text = "예제·검증 기록은 실제 플레이 성장 비교에서 제외합니다."; return; }
        // Scans other sessions with the same source. A candidate must start earlier, match
        // conditions, and have a coaching report. The first match in history.List order is
        // compared and the loop stops there.
        foreach (var previous in history.List().Where(s => s.Id != selected.Session.Id && s.Source == coachingMetadata.Source))
        {
            var oldMetadata = history.LoadMetadata(previous.Id);
            if (oldMetadata is null || oldMetadata.StartedAt >= coachingMetadata.StartedAt || !CoachingComparison.SameConditions(coachingMetadata, oldMetadata)) continue;
            var old = history.LoadCoaching(previous.Id);
            if (old is not null) { CoachProgress.Text = CoachingComparison.Describe(report, old); break; }
        }
    }

    void CoachingExportClick(object sender, RoutedEventArgs e)
    {
        // A shown video with a report takes precedence. Its file holds every part's Info plus the
        // combined report.
        if (coachingVideo is { Report: { } videoReport })
        {
            var saveVideo = new Microsoft.Win32.SaveFileDialog { Filter = "피드백 JSON|*.json", FileName = "soltanix-video-" + coachingVideo.Info.Id + ".json" };
            if (!saveVideo.ShowDialog(this).GetValueOrDefault()) return;
            try
            {
                File.WriteAllText(saveVideo.FileName, JsonSerializer.Serialize(new
                {
                    parts = coachingVideo.Parts.Select(p => p.Info).ToArray(),
                    coaching = videoReport
                }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (IOException error) { MessageBox.Show(this, error.Message, "피드백 저장"); }
            return;
        }
        if (coachingReport is null || coachingMetadata is null) return;
        // The default file name uses at most the first eight characters of the session Id, so a
        // shorter Id does not throw.
        var save = new Microsoft.Win32.SaveFileDialog { Filter = "피드백 JSON|*.json", FileName = "soltanix-coaching-" + coachingMetadata.Id[..Math.Min(8, coachingMetadata.Id.Length)] + ".json" };
        if (!save.ShowDialog(this).GetValueOrDefault()) return;
        // Only IOException is caught, and its message is shown in a dialog.
        try { File.WriteAllText(save.FileName, JsonSerializer.Serialize(new { session = coachingMetadata, coaching = coachingReport, warning = "Screen-estimated timing, not individual game judgments. Original samples are preserved." }, new JsonSerializerOptions { WriteIndented = true })); }
        catch (IOException error) { MessageBox.Show(this, error.Message, "피드백 저장"); }
    }
}
