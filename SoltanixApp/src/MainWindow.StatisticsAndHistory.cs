/*
 * Draws the preview overlay, the timing statistics panel and its histogram, and handles the
 * session history list, export and window closing. DrawOverlay maps gear, lane and judgment-line
 * settings, which are fractions of the viewport, onto the Overlay canvas, and places note
 * detections and lane key indicators on top. DisplayStatistics fills the text fields from
 * displayedSamples and then calls DrawHistogram, so both must follow any change to that field.
 * HistorySelected swaps in a saved session's samples and clears the live preview state, and
 * WindowClosing defers closing while work or the automatic worker is still running.
 */
using Microsoft.Win32;
using System.IO;
using Soltanix.Core;
using Soltanix.Windows;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

#pragma warning disable WPF0041
namespace Soltanix.App;

public partial class MainWindow : Window
{
    private void DrawOverlay()
    {
        Overlay.Children.Clear();
        // The overlay is always cleared first, so a missing frame, missing settings or a
        // zero-width host leaves an empty canvas.
        if (previewFrame == null || displayedSettings == null || PreviewHost.ActualWidth <= 0) return;
        var f=previewFrame;var s=displayedSettings;var v=Viewport;
        // sx is the horizontal scale from frame pixels to viewport pixels; detection Y values are
        // multiplied by it further down, so that placement depends on the frame being scaled
        // uniformly.
        double sx=v.Width/f.Width, left=v.Left, top=v.Top;
        var gear=new System.Windows.Shapes.Rectangle{Width=v.Width*s.Gear.Width,Height=v.Height*s.Gear.Height,Stroke=System.Windows.Media.Brushes.MediumAquamarine,StrokeThickness=1};
        System.Windows.Controls.Canvas.SetLeft(gear,left+s.Gear.X*v.Width);System.Windows.Controls.Canvas.SetTop(gear,top+s.Gear.Y*v.Height);Overlay.Children.Add(gear);
        // Dividers are drawn only for i from 1 to LaneCount-1, at fraction i/LaneCount of the gear
        // width; with Gear.X 0.2, Gear.Width 0.4, four lanes and a 1000-wide viewport, the first
        // divider falls at 1000*(0.2+0.1)=300.
        for(int i=1;i<s.LaneCount;i++)Overlay.Children.Add(new System.Windows.Shapes.Line{X1=left+v.Width*(s.Gear.X+s.Gear.Width*i/s.LaneCount),X2=left+v.Width*(s.Gear.X+s.Gear.Width*i/s.LaneCount),Y1=top+v.Height*s.Gear.Y,Y2=top+v.Height*(s.Gear.Y+s.Gear.Height),Stroke=System.Windows.Media.Brushes.MediumAquamarine,Opacity=.5});
        Overlay.Children.Add(new System.Windows.Shapes.Line{X1=left+s.Gear.X*v.Width,X2=left+(s.Gear.X+s.Gear.Width)*v.Width,Y1=top+s.JudgmentY*v.Height,Y2=top+s.JudgmentY*v.Height,Stroke=System.Windows.Media.Brushes.Orange,StrokeThickness=2});
        // Detections stored with the last displayed result are reused only when both the frame and
        // the settings are the same instances; otherwise the frame is detected again with a new
        // NoteDetector.
        var shown=lastDisplayed; var detections=shown!=null&&ReferenceEquals(shown.Frame,f)&&ReferenceEquals(shown.Settings,s)?shown.Detections:new NoteDetector(s).Detect(f);
        // Each dot is centred on its lane's middle, at fraction (Lane+0.5)/LaneCount of the gear,
        // and shifted by 3.5 to centre the 7-pixel ellipse; lane 1 in the example above sits at
        // 350-3.5. Only the first 100 detections are drawn.
        foreach(var d in detections.Take(100)){var e=new System.Windows.Shapes.Ellipse{Width=7,Height=7,Fill=System.Windows.Media.Brushes.Turquoise};System.Windows.Controls.Canvas.SetLeft(e,left+v.Width*(s.Gear.X+s.Gear.Width*(d.Lane+.5)/s.LaneCount)-3.5);System.Windows.Controls.Canvas.SetTop(e,top+d.Y*sx-3.5);Overlay.Children.Add(e);}
        DrawCalibrationDrag(v);
        // Key indicators need only the frame to match, not the settings, and are lit when any
        // recent input belongs to that lane.
        if(shown!=null&&ReferenceEquals(shown.Frame,f))
        {
            for(int lane=0;lane<s.LaneCount;lane++){
                bool pressed=shown.RecentInputs.Any(i=>i.Lane==lane);
                // Each key box starts 3 pixels inside its lane and is 6 pixels narrower, but never
                // under 1 pixel wide, and sits 10 pixels below the judgment line.
                var laneW=v.Width*s.Gear.Width/s.LaneCount;var x=left+v.Width*s.Gear.X+lane*laneW+3;var y=top+v.Height*s.JudgmentY+10;
                var button=new System.Windows.Shapes.Rectangle{Width=Math.Max(1,laneW-6),Height=18,RadiusX=3,RadiusY=3,
                    Fill=pressed?System.Windows.Media.Brushes.Turquoise:new SolidColorBrush(System.Windows.Media.Color.FromRgb(36,59,80)),
                    Tag="InputKey"};
                System.Windows.Controls.Canvas.SetLeft(button,x);System.Windows.Controls.Canvas.SetTop(button,y);
                Overlay.Children.Add(button);
                var label=new TextBlock{Text=LaneKeyMap.FormatKey(s.VirtualKeys[lane]),FontSize=11,Width=Math.Max(1,laneW-6),TextAlignment=TextAlignment.Center,
                    Foreground=pressed?System.Windows.Media.Brushes.Black:System.Windows.Media.Brushes.White};
                System.Windows.Controls.Canvas.SetLeft(label,x);System.Windows.Controls.Canvas.SetTop(label,y);
                Overlay.Children.Add(label);
            }
        }
    }
    private void PreviewSizeChanged(object sender, SizeChangedEventArgs e) { if (!initializing) DrawOverlay(); }

    private void DisplayStatistics()
    {
        TimingStatistics s=Statistics.Calculate(displayedSamples); var robust=RobustTiming.Analyze(displayedSamples);
        // MedianValue shows the mean of the robust typical group, and FormatMs receives null when
        // there is no typical group.
        MedianValue.Text=FormatMs(robust.Typical?.Mean); MadValue.Text=FormatMs(robust.Typical?.Mad);
        P95Value.Text=FormatMs(s.P95Absolute); CountValue.Text=s.Count.ToString();
        RobustTimingSummary.Text=$"전체 평균 {FormatMs(s.Mean)} · 평소 평균에서 큰 이탈 {robust.SeparatedTrackIds.Length}개 분리. {robust.Status}";
        TimingSplit.Text=s.Count==0?"표본 없음":$"EARLY {s.EarlyPercent:F1}% · LATE {s.LatePercent:F1}%";
        // The format "+0.0;-0.0;0.0" gives a sign to non-zero biases, so 2.34 shows as "+2.3" and
        // 0 as "0.0"; lane keys are shown starting at L1.
        LaneBias.Text=s.Count==0?"레인별 편향은 측정 후 표시됩니다.":string.Join("    ",s.LaneBias.OrderBy(k=>k.Key).Select(k=>$"L{k.Key+1}  {k.Value:+0.0;-0.0;0.0} ms"));
        // A section key is multiplied by 30 to label its start in seconds, so key 2 shows as
        // "60s~".
        SectionBias.Text=string.Join("   ",s.SectionBias.OrderBy(k=>k.Key).Select(k=>$"{k.Key * 30}s~  {k.Value:+0.0;-0.0;0.0} ms"));
        DrawHistogram();
    }
    private void DrawHistogram()
    {
        if (HistogramCanvas == null) return;
        // The canvas keeps 30 pixels under the plot for tick labels, but the plot height never
        // drops below 17.
        HistogramCanvas.Children.Clear(); double w=HistogramCanvas.ActualWidth;if(w<=0)return;double h=Math.Max(17,HistogramCanvas.ActualHeight-30);
        // max is at least 1, which avoids dividing by zero when every bin is empty. The 36 pixels
        // removed from the width leave an 18-pixel margin on each side.
        var bins=Statistics.Histogram(displayedSamples,100,5);int max=Math.Max(1,bins.Max(b=>b.Count));double barW=(w-36)/bins.Count;
        for(int i=0;i<bins.Count;i++){double bh=(h-16)*bins[i].Count/max;
            // Bars whose bin starts below zero get one colour and the rest another, so early and
            // late bins can be told apart.
            var bar=new System.Windows.Shapes.Rectangle{Width=Math.Max(1,barW-2),Height=bh,Fill=bins[i].StartMs<0?new SolidColorBrush(Color.FromRgb(101,221,208)):new SolidColorBrush(Color.FromRgb(241,171,101)),RadiusX=2,RadiusY=2,ToolTip=$"{bins[i].StartMs:F0} ~ {bins[i].EndMs:F0} ms: {bins[i].Count}"};
            Canvas.SetLeft(bar,18+i*barW);Canvas.SetTop(bar,h-bh);HistogramCanvas.Children.Add(bar);}
        HistogramCanvas.Children.Add(new Line{X1=18,X2=w-18,Y1=h,Y2=h,Stroke=System.Windows.Media.Brushes.SlateGray});HistogramCanvas.Children.Add(new Line{X1=w/2,X2=w/2,Y1=5,Y2=h,Stroke=System.Windows.Media.Brushes.SlateGray,StrokeDashArray=new DoubleCollection{3,3}});
        // Ticks from -100 to 100 ms are spread across the plot width and moved 15 pixels left to
        // centre the label; with w=436, the 0 tick lands at 18+0.5*400-15=203, under the dashed
        // centre line at 218.
        foreach(var tick in new[]{-100,-50,0,50,100}){var t=new TextBlock{Text=tick==0?"0 ms":$"{tick:+0;-0}",FontSize=11,Foreground=System.Windows.Media.Brushes.LightSlateGray};Canvas.SetLeft(t,18+(tick+100)/200.0*(w-36)-15);Canvas.SetTop(t,h+7);HistogramCanvas.Children.Add(t);}
    }
    private void HistogramSizeChanged(object sender, SizeChangedEventArgs e) { if (!initializing) DrawHistogram(); }
    private void RefreshHistory(){HistoryGrid.ItemsSource=history.List();RefreshResultLists();RefreshReplayLists();}
    private void HistoryRefreshClick(object sender,RoutedEventArgs e){try{RefreshHistory();}catch(Exception x){ShowError(x);}}
    private void HistorySelected(object sender,SelectionChangedEventArgs e)
    {
        // Selection is ignored while busy, and also when the selected row is not a SessionSummary.
        if(busy || HistoryGrid.SelectedItem is not SessionSummary s) return;
        try
        {
            // Live progress and the last displayed result are cleared so that no overlay or input
            // state from the live preview mixes with the stored session.
            progress=lastDisplayed=null;
            displayedSessionId=s.Id;displayedSamples=history.LoadSamples(s.Id);
            DisplayStatistics();QualityText.Text=$"저장된 {s.Source} 세션 · {s.Status} · {s.Song} · 통계는 대응된 표본 기준입니다.";
            DisplayDiagnostics(history.LoadDiagnostics(s.Id),null,0,true);
            // The preview is reset and calibration switched off and disabled, because a stored
            // session has no frame to calibrate against.
            SourceLabel.Text="저장된 세션 통계";previewFrame=null;PreviewImage.Source=null;Overlay.Children.Clear();previewTarget=0;CalibrationCheck.IsChecked=false;CancelCalibration();CalibrationTools.IsEnabled=false;
            DemoPanel.Visibility=Visibility.Collapsed;
            PreviewPlaceholder.Text="세션 기록의 타이밍 통계";
            PreviewPlaceholder.Visibility=Visibility.Visible;
            StatusText.Text="타이밍 측정 탭에서 저장된 세션의 통계를 확인하세요.";
        }catch(Exception x){ShowError(x);}
    }
    /// <summary>
    /// The selected row comes first, then the displayed session; with neither, the thrown
    /// ArgumentException is caught below and its message is shown in StatusText.
    /// </summary>
    private void ExportClick(object sender,RoutedEventArgs e){try{string id=(HistoryGrid.SelectedItem as SessionSummary)?.Id??displayedSessionId??throw new ArgumentException("세션을 선택하세요.");
        // The file name uses the first eight characters of the id; an id shorter than that throws
        // and ends in the same catch.
        var d=new SaveFileDialog{Filter="CSV 파일|*.csv",FileName="soltanix-"+id[..8]+".csv"};if(d.ShowDialog(this)!=true)return;history.Export(id,d.FileName);StatusText.Text="CSV 표본과 JSON 세션 정보를 내보냈습니다.";}catch(Exception x){ShowError(x);}}
    /// <summary>
    /// File.Create replaces any existing file at the path, and the encoder writes the bitmap as a
    /// single PNG frame.
    /// </summary>
    private static void SavePng(BitmapSource bitmap,string path){var e=new PngBitmapEncoder();e.Frames.Add(BitmapFrame.Create(bitmap));using var f=File.Create(path);e.Save(f);}
    private void ShowError(Exception ex)
    {
        StatusText.Text = "확인 필요 · " + ex.Message;
    }
    private async void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // e.Cancel has to be set before any await, because WPF reads it once the handler returns
        // at its first await.
        if (!allowClose && (busy || recognizingSong || readingResults || readingTiming || readingReplay)) {
            e.Cancel = true; closeRequested = true;
            cancellation?.Cancel(); recognitionCancellation?.Cancel(); resultCancellation?.Cancel();
            StatusText.Text = "현재 작업을 저장한 뒤 창을 닫는 중…";
            return;
        }
        if (automaticTask is { IsCompleted: false })
        {
            e.Cancel = true;
            // closingAutomaticWorker stops further close attempts from starting a second pause
            // while the first is still awaited.
            if (closingAutomaticWorker) return;
            closingAutomaticWorker = true; closeRequested = true;
            AutomaticStatus.Text = "기록을 마무리한 뒤 창을 닫습니다…";
            try { await PauseAutomaticWorkerAsync(); }
            catch (Exception ex) { AutomaticStatus.Text = ex.Message; }
            finally { closingAutomaticWorker=false; allowClose = true; Close(); }
            return;
        }
        // Final shutdown: the automatic worker is paused, the timer stopped, and the updater and
        // history disposed.
        PauseAutomaticWorker(); timer.Stop();
        updater?.Dispose();updater=null;
        history.Dispose();
    }
}
