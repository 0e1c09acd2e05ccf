/*
 * Builds a deterministic test session of 48 notes over four lanes, drawn as bars on blank BGRA
 * frames, and replays it through a TimingEngine. Playback steps frame times at a fixed interval up
 * to 5000 ms. Each press (crossing plus the note's error) reaches the engine before the first
 * frame at or after it, and the engine is finished once the target reaches the duration.
 */
namespace Soltanix.Core;
public sealed class SyntheticPlayback {
 public const double DurationMs=5000.0; public TimingEngine Engine{get;}=new(SyntheticSession.Settings); public VideoFrame CurrentFrame{get;private set;}=SyntheticSession.Frame(0); public bool Completed{get;private set;}
 /// <summary>
 /// Sorted by press time so AdvanceTo can consume them with a single forward cursor.
 /// </summary>
 private readonly SyntheticNote[] inputs=SyntheticSession.Notes.OrderBy(n=>n.CrossingMs+n.ErrorMs).ToArray();
 private readonly double frameInterval; private int nextFrame,nextInput;
 public double TimeMs=>CurrentFrame.TimeMs;
 /// <summary>
 /// The 20 to 1000 fps range bounds the frame interval to 1 to 50 ms.
 /// </summary>
 public SyntheticPlayback(double fps=240){if(!double.IsFinite(fps)||fps<20||fps>1000)throw new ArgumentOutOfRangeException(nameof(fps));frameInterval=1000/fps;}
 /// <summary>
 /// Targets must not go backwards. Inputs carry their exact press time, not the frame time. At 240
 /// fps, the press at 492 ms (500-8) is sent before frame 119 at about 495.83 ms. A target beyond
 /// 5000 still stops frames at 5000, and a later call does nothing.
 /// </summary>
 public void AdvanceTo(double targetMs){if(!double.IsFinite(targetMs)||targetMs<TimeMs)throw new ArgumentOutOfRangeException(nameof(targetMs));if(Completed)return;double limit=Math.Min(targetMs,DurationMs);while(nextFrame*frameInterval<=limit){double t=nextFrame++*frameInterval;while(nextInput<inputs.Length&&inputs[nextInput].CrossingMs+inputs[nextInput].ErrorMs<=t){var n=inputs[nextInput++];Engine.AddInput(n.Lane,SyntheticSession.Settings.VirtualKeys[n.Lane],n.CrossingMs+n.ErrorMs);}CurrentFrame=SyntheticSession.Frame(t);Engine.AddFrame(CurrentFrame);}if(targetMs>=DurationMs){Engine.Finish();Completed=true;}}
}
public sealed record SyntheticNote(int Lane,double CrossingMs,double ErrorMs);
public static class SyntheticSession {
 /// <summary>
 /// A fresh settings object is created on each access.
 /// </summary>
 public static MeasurementSettings Settings=>new(){Gear=new NormalizedRect(.1,.05,.8,.9),JudgmentY=.84,CalibrationConfirmed=true,MaxNoteHeight=36};
 /// <summary>
 /// Crossings are 80 ms apart from 500 ms, so the last is at 4260 ms; the errors repeat every eight
 /// notes.
 /// </summary>
 public static IReadOnlyList<SyntheticNote> Notes=>Enumerable.Range(0,48).Select(i=>new SyntheticNote(i%4,500+i*80,new double[]{-8,-3,0,2,4,7,-2,1}[i%8])).ToArray();
 /// <summary>
 /// A bar sits on the judgment line at its crossing and moves 0.6 px per ms. At 480 px high the
 /// line is at 403.2, so 100 ms earlier the bar is at 343.2. Bars outside the gear top+10 to
 /// line+10 band are skipped.
 /// </summary>
 public static VideoFrame Frame(double timeMs,IReadOnlyList<SyntheticNote>? notes=null,int width=640,int height=480){byte[] bytes=new byte[width*height*4]; var s=Settings; double y=s.JudgmentY*height;Fill(bytes,width,(int)(width*s.Gear.X),(int)y,(int)(width*s.Gear.Width),1,200,200,200); foreach(var n in notes??Notes){double ny=y+(timeMs-n.CrossingMs)*.6; if(ny<s.Gear.Y*height+10||ny>y+10)continue; double lw=s.Gear.Width*width/s.LaneCount; int x=(int)(s.Gear.X*width+n.Lane*lw+lw*.08); Fill(bytes,width,x,(int)Math.Round(ny)-3,(int)(lw*.84),7,220,235,255);} return new VideoFrame(width,height,bytes,timeMs);}
 public static TimingEngine Run(double fps=240){var p=new SyntheticPlayback(fps);p.AdvanceTo(SyntheticPlayback.DurationMs);return p.Engine;}
 private static void Fill(byte[] pixels,int width,int left,int top,int rectWidth,int rectHeight,byte b,byte g,byte r){int height=pixels.Length/(width*4);for(int y=Math.Max(0,top);y<Math.Min(height,top+rectHeight);y++)for(int x=Math.Max(0,left);x<Math.Min(width,left+rectWidth);x++){int i=(y*width+x)*4;pixels[i]=b;pixels[i+1]=g;pixels[i+2]=r;pixels[i+3]=255;}}
}
