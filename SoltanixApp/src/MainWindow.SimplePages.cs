/*
 * Fills the simple pages of the main window: the video coaching panel, live measurement
 * diagnostics, tab navigation, the home recording preview and quick-play key setup. Coaching text
 * comes from a CoachVideo's combined report plus the results and replay journals saved in each
 * recording part's directory. The window fields coachingVideo, previewId, keyProfiles, playerKeys,
 * keyDraft, editingQuickKeys and captureLane carry state between handlers. While
 * InitializeQuickPlay sets the mode combo box, changingKeyMode is true so that QuickModeChanged
 * ignores the event it raises.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Soltanix.Core;
using Soltanix.Windows;
namespace Soltanix.App;

public partial class MainWindow {
	/// <summary>
	/// Keeps the video in coachingVideo so ConfirmRecordingKindClick can later act on its parts.
	/// With a null report, every panel shows waiting text and export is disabled.
	/// </summary>
	private void ShowVideoCoaching(CoachVideo video) {
		coachingVideo = video;
		VideoCoachingReport? report = video.Report;
		CoachKindConfirmation.Visibility = video.Label.EndsWith("종류 확인 필요") ? Visibility.Visible : Visibility.Collapsed;
		CoachRecordingDetail.Text = $"{video.Info.StartedAt.ToLocalTime():yyyy.MM.dd HH:mm:ss} · 녹화 {video.Parts.Length}파일";
		CoachContent.Visibility = CoachEmpty.Visibility = Visibility.Collapsed;
		CoachVideoContent.Visibility = Visibility.Visible; CoachExport.IsEnabled = report is not null;
		// A capture backend name containing "Synthetic" or "Fixture", in any letter case, marks
		// the video as example or validation footage rather than real play.
		CoachEvidence.Text = (video.Info.CaptureBackend.Contains("Synthetic", StringComparison.OrdinalIgnoreCase) || video.Info.CaptureBackend.Contains("Fixture", StringComparison.OrdinalIgnoreCase) ? "예제·검증 영상 · 실제 실력 평가가 아닙니다. " : "자동 녹화 분석 · ")
			+ "수동 측정·판정선 보정 없이 화면에서 읽은 내용입니다.";
		VideoCoachSummary.Text = report == null ? "분석을 기다리고 있어요" : $"영상 추적 {report.ObservedNotes:N0}개 · 패턴 {report.Patterns.Sum(p => p.Occurrences)}구간";
		// Status choice: no error and Completed shows done; no error but not completed, or a null
		// report, shows the auto-analysis hint; any Error shows the partial-analysis notice.
		VideoCoachStatus.Text = report?.Error is null ? report?.Completed == true ? "분석 완료" : "게임을 마치고 앱에 머무르면 자동으로 분석합니다." : "일부 분석 보류 · 저장된 구간을 먼저 표시합니다.";
		// Processing time is appended only when every part has Timing. For example, parts with
		// 12.3 and 4.5 active seconds give 16.8 s.
		if (report?.Completed == true && report.Error is null && video.Parts.All(p => p.Report?.Timing != null))
			VideoCoachStatus.Text += $" · 영상 처리 {video.Parts.Sum(p => p.Report!.Timing!.ActiveSeconds):F1}초 (대기 제외)";
		// The last two feedback entries go to the details text below, and the rest become advice
		// items. With two or fewer entries, the advice list is empty.
		VideoCoachAdvice.ItemsSource = report?.Feedback.SkipLast(2).ToArray() ?? ["원본 영상에서 레인과 움직이는 노트를 자동으로 찾습니다. 추가 설정은 필요하지 않습니다."];
		VideoCoachDetails.Text = report is null ? "분석이 끝나면 관측 근거를 표시합니다." : string.Join("\n\n", report.Feedback.TakeLast(2));
		// The empty-pattern notice shows when the report is null or has no patterns.
		VideoCoachPatterns.ItemsSource = report?.Patterns; VideoCoachEmpty.Visibility = report is not { Patterns.Length: not 0 } ? Visibility.Visible : Visibility.Collapsed;
		// Builds one review link per detected pattern across all parts, capped at 30. Each seek
		// starts 1 s early, clamped at zero: StartMs 2500 seeks to 1500 and StartMs 600 seeks to
		// 0. File numbers are 1-based.
		VideoCoachReviews.ItemsSource = video.Parts.SelectMany((part,index)=>(part.Report?.Blocks ?? []).SelectMany(b=>b.Patterns.Select(p=>new VideoReviewLink(part.Directory,Math.Max(0d,p.StartMs-1000d),$"파일 {index+1} · {p.StartMs/1000d:F1}~{p.EndMs/1000d:F1}초 · {p.Kind} →")))).Take(30).ToArray();
		VideoCoachQuality.Text = string.Join("\n", video.Parts.Select((p,i)=>$"파일 {i+1} · {p.Report?.FrameQuality?.Description ?? "재분석 후 실제 저장 간격 표시"}"));
		VideoCoachCoverage.Text = report is null ? "" : $"분석한 {report.Blocks.Length}구간 중 노트 배열 확인 {report.Blocks.Count(b=>b.Notes.Length>0)}구간. 메뉴·정지 화면, 긴 프레임 공백과 불확실한 배열은 제외합니다. 움직이는 롱노트 시작점은 포함하지만 몸통·LN 틱은 별도입니다. 게임의 총 판정 개수와 직접 비교하지 않습니다.";
		var screenEvidence = new List<string>();
		foreach (var part in video.Parts) {
			// Shifts part-relative times onto the first part's clock. A part started 90 s after
			// the video with a result at 5000 ms shows 95.0 s.
			double partOffset=(part.Info.StartedAt-video.Info.StartedAt).TotalMilliseconds;
			foreach (var saved in RecordingArchive.ReadJournal<RecordedResult>(Path.Combine(part.Directory,"results.jsonl"))) {
				var observation = saved.Observation; var values = observation.Values;
				screenEvidence.Add($"시작 후 {(saved.TimeMs+partOffset)/1000.0:F1}초 · {observation.Song} · {observation.Difficulty} {observation.Level}\n점수 {values.Score?.ToString("N0") ?? "미인식"} · 정확도 {values.Accuracy?.ToString("F2") ?? "미인식"}%\nKOOL {values.Kool} / COOL {values.Cool} / GOOD {values.Good} / MISS {values.Miss} / FAIL {values.Fail}");
			}
			// A segment can be journaled several times. GroupBy keeps segments in first-appearance
			// order, and Last takes each segment's latest record in file order.
			var replays = RecordingArchive.ReadJournal<RecordedReplay>(Path.Combine(part.Directory,"replay.jsonl"))
				.GroupBy(p=>p.Segment).Select(g=>g.Last());
			foreach (var saved in replays) { var o=saved.Observation; screenEvidence.Add($"리플레이 표 · 시작 후 {(saved.TimeMs+partOffset)/1000.0:F1}초 · {o.Song}\n표 {o.Notes}노트 중 ≤{o.SelectedThreshold} ms: {o.SelectedPercent}% · LN KOOL {o.LnKool} / GOOD {o.LnGood}"); }
		}
		CoachScreenEvidence.Text = screenEvidence.Count == 0 ? "이 영상에서 읽은 결과 화면·리플레이 표가 아직 없습니다." : string.Join("\n\n", screenEvidence);
		CoachScreenEvidenceNote.Text = "같은 시작 버튼으로 기록한 파일 전체의 집계입니다. 여러 곡·재생 구간이 포함될 수 있습니다. 개별 노트나 패턴별 점수로 나누지 않습니다.";
	}
	private void ConfirmRecordingKindClick(object sender, RoutedEventArgs e) {
		// The button's string Tag is the kind to confirm.
		if (coachingVideo is null || sender is not Button { Tag: string kind }) return;
		// Parts are confirmed one by one. If one throws, the parts before it stay confirmed, no
		// refresh runs and the message is shown.
		try { foreach (var part in coachingVideo.Parts) RecordingIdentityAnalysis.ConfirmKind(part.Directory,kind); RefreshCoaching(); }
		catch (Exception error) { MessageBox.Show(this,error.Message,"기록 종류"); }
	}
	/// <summary>
	/// Seek runs after Show, so the review window is already open when it moves to the link's time.
	/// </summary>
	private void VideoReviewClick(object sender, RoutedEventArgs e) { if (sender is not Button { Tag: VideoReviewLink link }) return; try { var w=new RecordingReviewWindow(link.Directory){Owner=this}; w.Show(); w.Seek(link.TimeMs); } catch(Exception ex){MessageBox.Show(this,ex.Message,"복습 영상");} }
	/// <summary>
	/// With null diagnostics, the text differs between an ended session and a live one that has not
	/// yet received notes or inputs.
	/// </summary>
	private void DisplayDiagnostics(MeasurementDiagnostics? diagnostics, bool? foreground = null, double frameAgeMs = 0, bool ended = false) {
		if (diagnostics is null) { DiagnosticSummary.Text = ended ? "이전 버전 세션에는 상세 진단이 없습니다." : "노트와 입력을 받으면 대응 수를 표시합니다."; DiagnosticDetails.Text = ""; InputActivity.Text = "레인별 입력: —"; SessionGuide.Text = "해상도·스킨·키 모드를 고정하고 낮은 밀도의 단타 구간을 먼저 측정하세요."; return; }
		DiagnosticSummary.Text = $"통과 후보 {diagnostics.Crossings} · 입력 {diagnostics.Inputs} · 유효 대응 {diagnostics.Matched} · 대기 노트 {diagnostics.PendingNotes} / 입력 {diagnostics.PendingInputs}";
		// Lanes are shown 1-based: counts [3,5] display as "L1 3   L2 5".
		InputActivity.Text = "레인별 누적 입력: " + string.Join("   ", diagnostics.LaneInputs.Select((count,lane)=>$"L{lane+1} {count}"));
		DiagnosticDetails.Text = $"대응 제외: 근처 입력 없음 {diagnostics.NoInputNotes} · 모호한 대응 {diagnostics.AmbiguousNotes} · 미대응 입력 {diagnostics.UnmatchedInputs}\n궤적 제외: 프레임 간격 {diagnostics.GapTracks} · 관측 부족 {diagnostics.ShortTracks} · 불안정/정지 {diagnostics.UnstableTracks} · 통과 확인 실패 {diagnostics.UnreachedTracks}\n프레임별 검출 후보 합계 {diagnostics.DetectedCandidates} (동일 노트의 중복 관측 포함) · 미대응 수는 게임 MISS가 아닙니다.";
		// Priority: a game window in the background, then frames older than 1000 ms, then the
		// report's own guidance. The first two apply only while the session is live, and a null
		// foreground value does not count as background.
		SessionGuide.Text = !ended && foreground == false ? "일시 대기 · 선택한 게임 창이 전경이 아닙니다. 게임 창으로 돌아가면 노트와 입력 수집을 계속합니다." : !ended && frameAgeMs > 1000 ? "새 분석 프레임이 없습니다. 게임 화면이 정지했는지, 창이 보이는지와 캡처 상태를 확인하세요." : diagnostics.Guidance;
	}
	private void NavigateClick(object sender, RoutedEventArgs e) {
		// Only tags 5 to 8 navigate. Other or unparsable tags are ignored.
		if (sender is Button { Tag: string tag } && int.TryParse(tag,out int index) && index is >=5 and <=8) {
			MainTabs.SelectedIndex=index;
			if (index is 5 or 6) RefreshAutomaticRecordings();
			if (index==8) RefreshCoaching();
			// The settings tab refreshes both the recording lists and the saved-key summary.
			if (index==7) { RefreshAutomaticRecordings(); UpdateSimpleSettings(); }
		}
	}
	/// <summary>
	/// Switches to the home tab, then starts key editing with the same event arguments.
	/// </summary>
	private void OpenKeySettingsClick(object sender,RoutedEventArgs e){MainTabs.SelectedIndex=5;ChangeQuickKeysClick(sender,e);}
	private void UpdateSimpleSettings() {
		// Returns early while the control is still null.
		if (SettingsKeys is null) return;
		// Modes are listed in ascending order, so saved 6- and 4-key profiles show the 4-key one
		// first.
		SettingsKeys.Text = keyProfiles.Profiles.Count==0? "아직 등록된 키가 없습니다.": string.Join("   ·   ", keyProfiles.Profiles.OrderBy(p=>p.Key).Select(p=>$"{p.Key}키 저장됨"));
	}
	private void UpdateNavigation() {
		if (HomeNav is null || AdvancedHeader is null) return;
		// When an advanced tab (index below 5) is selected, the settings button is highlighted.
		int selected = MainTabs.SelectedIndex is >=5 and <=8 ? MainTabs.SelectedIndex : 7;
		foreach ((Button button,int index) in new[]{(HomeNav,5),(LibraryNav,6),(SettingsNav,7),(CoachNav,8)}) {
			button.Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(index==selected?"#EFEBFB":"#F3F2FA"));
			button.Foreground=new SolidColorBrush((Color)ColorConverter.ConvertFromString(index==selected?"#6955D5":"#655F78"));
			button.FontWeight=index==selected?FontWeights.Bold:FontWeights.Normal;
			System.Windows.Automation.AutomationProperties.SetItemStatus(button,index==selected?"선택됨":"");
		}
		AdvancedHeader.Visibility=MainTabs.SelectedIndex>=5?Visibility.Collapsed:Visibility.Visible;
		AdvancedTitle.Text=(MainTabs.SelectedItem as TabItem)?.Header?.ToString()??"";
	}
	/// <summary>
	/// refreshingRecordingLists suppresses preview and panel updates while the lists are
	/// repopulated.
	/// </summary>
	private void RecordingSelectionChanged(object sender,SelectionChangedEventArgs e){if(!refreshingRecordingLists){UpdateRecordingPreview();UpdateAnalysisPanels();}}
	private void LibrarySelectionChanged(object sender,SelectionChangedEventArgs e){if(ReviewLibraryButton is not null)ReviewLibraryButton.IsEnabled=LibraryList.SelectedItem is AutomaticRecordingInfo { Frames: > 0 };if(!refreshingRecordingLists)UpdateAnalysisPanels();}
	private void UpdateRecordingPreview() {
		if (RecordingPreview is null) return; var info = AutomaticList.SelectedItem as AutomaticRecordingInfo;
		ReviewHomeButton.IsEnabled = info is { Frames: > 0 };
		// Skips reloading when the same recording is selected and its image is already loaded.
		if (info?.Id == previewId && RecordingPreview.Source is not null) return;
		previewId = info?.Id; RecordingPreview.Source=null; RecordingEmpty.Visibility=Visibility.Visible;
		PreviewEmptyTitle.Text = info is null ? "첫 플레이를 기다리고 있어요" : "화면을 준비하고 있어요";
		PreviewEmptyDetail.Text = info is null ? "위의 시작 버튼을 누르고 EZ2ON에서 플레이하세요.\n앱으로 돌아오면 저장한 기록이 나타납니다." : "저장이 끝나면 다시 확인해 주세요.";
		PreviewCaption.Text = info is null ? "기록을 선택하면 영상과 입력을 확인할 수 있어요." : $"{info.StartedAt.ToLocalTime():MM.dd HH:mm} · 저장된 영상";
		if (info is null) return;
		// A recording still in progress, or one with no frames, gets status text only and no file
		// read.
		if (info.Status=="Recording" || info.Frames==0) {
			PreviewEmptyTitle.Text=info.Status=="Recording"?"게임 화면을 기록하고 있어요":"저장된 화면이 없습니다";
			PreviewEmptyDetail.Text=info.Status=="Recording"?"앱으로 돌아오면 기록을 마치고 미리보기를 표시합니다.":"시작 버튼으로 다시 기록해 주세요.";
			return;
		}
		// Only the first line of frames.jsonl is read, and that frame is decoded from video.avi.
		// The listed exception types leave a failure message, and any other exception propagates.
		try {
			string directory=RecordingFolders.Resolve(RecordingRoot,info.Id);
			string? line=File.ReadLines(Path.Combine(directory,"frames.jsonl")).FirstOrDefault();
			var frame=line is null?null:JsonSerializer.Deserialize<RecordedFrame>(line);
			if(frame is null)return;
			RecordingPreview.Source=RecordingArchive.ReadFrame(directory,frame,"video.avi");
			RecordingEmpty.Visibility=Visibility.Collapsed;
		} catch(Exception ex) when(ex is IOException or JsonException or SharpGen.Runtime.SharpGenException or COMException or InvalidOperationException or NotSupportedException){ PreviewEmptyTitle.Text="미리보기를 불러오지 못했어요"; PreviewEmptyDetail.Text="기록 보기를 눌러 저장 상태를 확인해 주세요."; }
	}
	/// <summary>
	/// Both paths are passed to LoadProfiles, but only the profiles path is written in this file.
	/// </summary>
	private string QuickProfilesPath=>Path.Combine(dataDirectory, "player-key-profiles.json");
	private string QuickKeyPath => Path.Combine(dataDirectory, "player-keys.json");
	private void InitializeQuickPlay() {
		quickAppHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
		// If ActiveMode is not in LaneModes, IndexOf gives -1, which QuickModeChanged also
		// ignores. On a load failure, the flag is reset, keys are cleared and editing starts.
		try { keyProfiles=QuickPlaySetup.LoadProfiles(QuickProfilesPath,QuickKeyPath); changingKeyMode=true; QuickMode.SelectedIndex=Array.IndexOf(profile.LaneModes,keyProfiles.ActiveMode); QuickFrameRate.SelectedValue=RecordingSafetyPolicy.EffectiveFrameRate(keyProfiles.TargetFrameRate).ToString(System.Globalization.CultureInfo.InvariantCulture);changingKeyMode=false; LoadKeyMode(); AutomaticStatus.Text=playerKeys is null?"모드를 고르고 왼쪽부터 사용할 키를 눌러 주세요.":"준비됐어요. 버튼을 누르면 EZ2ON으로 이동합니다."; }
		catch(Exception ex) when(ex is System.IO.IOException or System.Text.Json.JsonException or ArgumentException){ changingKeyMode=false; playerKeys=null; editingQuickKeys=true; AutomaticStatus.Text="키 설정을 다시 등록해 주세요. 기존 기록은 그대로 있습니다."; }
		UpdateQuickPlayControls();
	}
	private PlayerKeyProfile SaveQuickKeys(bool finishEditing=false) {
		// Validate runs before anything is saved. If validation or saving throws, keyProfiles and
		// playerKeys keep their previous values. Setting captureLane to -1 ends any lane capture.
		var profile=new PlayerKeyProfile([.. keyDraft]); profile.Validate(); var next=keyProfiles.WithProfile(profile); QuickPlaySetup.SaveProfiles(QuickProfilesPath,next); keyProfiles=next; playerKeys=profile; if(finishEditing)editingQuickKeys=false; captureLane=-1; RebuildKeyButtons();UpdateQuickPlayControls(); return profile;
	}
	/// <summary>
	/// keyDraft is a copy of the active profile's keys, or a zero-filled array with one slot per
	/// lane of the active mode. Editing is forced on when no profile exists for that mode.
	/// </summary>
	private void LoadKeyMode(bool keepEditing=false) { captureLane=-1; playerKeys=keyProfiles.Profiles.GetValueOrDefault(keyProfiles.ActiveMode)?.Snapshot(); keyDraft=playerKeys?.VirtualKeys.ToArray()??new int[keyProfiles.ActiveMode]; editingQuickKeys=keepEditing||playerKeys is null; RebuildKeyButtons(); }
	private void QuickModeChanged(object sender, SelectionChangedEventArgs e) {
		// Ignored during programmatic selection, before the key editor exists, and while a quick
		// play is active. activeQuickPlay is read with Volatile.Read.
		if (changingKeyMode||QuickMode.SelectedIndex<0||QuickKeyEditor is null||Volatile.Read(in activeQuickPlay) is not null) return;
		// The current editing state carries over to the newly selected mode.
		keyProfiles=keyProfiles with { ActiveMode=profile.LaneModes[QuickMode.SelectedIndex]}; LoadKeyMode(editingQuickKeys); UpdateQuickPlayControls();
		// A save failure only shows its message in the status line; the in-memory mode has already
		// changed.
		try { QuickPlaySetup.SaveProfiles(QuickProfilesPath,keyProfiles); } catch(Exception ex){ AutomaticStatus.Text=ex.Message; }
	}
}
