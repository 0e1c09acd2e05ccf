/*
 * Finds the frames around an input's time, so the delays from the previous frame and to the next
 * frame can be read.
 */
namespace Soltanix.Core;
public sealed record RecordingComparison(RecordedInput Input, RecordedFrame? Before, RecordedFrame? After){
 public double? BeforeMs=>Before is null?null:Input.TimeMs-Before.TimeMs;
 public double? AfterMs=>After is null?null:After.TimeMs-Input.TimeMs;
 public double? FrameGapMs=>Before is null||After is null?null:After.TimeMs-Before.TimeMs;
}
public static class RecordingTimeline{
 public static RecordingComparison Compare(IReadOnlyList<RecordedFrame> frames, RecordedInput input){
  // Binary search for the first frame with TimeMs not below the input's; frames must be sorted by
  // time, e.g. times 0, 16, 33 and input 20 give lo=2.
  var lo=0;var hi=frames.Count;while(lo<hi){var mid=lo+(hi-lo)/2;if(frames[mid].TimeMs<input.TimeMs)lo=mid+1;else hi=mid;}
  // A frame exactly at the input time is both Before and After, giving zero gaps; an input past
  // every frame has no After.
  var after=lo<frames.Count?frames[lo]:null;var before=after?.TimeMs==input.TimeMs?after:lo>0?frames[lo-1]:null;return new(input,before,after);
 }
}
