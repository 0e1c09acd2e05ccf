/*
 * Follows bright bars as they move down each lane across a run of video frames and turns steady
 * tracks into timed notes. Observe takes frames in strictly increasing time at one fixed size,
 * finds bar rows per lane with DetectRows, and links each row to the active track that best fits
 * the layout's expected speed. Finish fits a line to a track, rejects short, uneven or
 * out-of-range ones, and records when the line crosses the reference height. Complete finishes the
 * remaining tracks and returns the notes sorted by time with counters.
 */
namespace Soltanix.Core;

public sealed class LaneMotionAnalysis
{
    private readonly List<Track> active = []; private readonly List<VideoNote> notes = [];
    private readonly List<double> frames = [];
    private int width, height, detections, rejected, extrapolated, excludedFrames, shortTracks, inconsistentTracks, outsideTracks;
    private long sequence;
    private VideoLaneLayout layout;
    public LaneMotionAnalysis(VideoLaneLayout layout) { this.layout = layout; }
    public void Observe(VideoFrame frame)
    {
        if (frames.Count > 0 && (frame.TimeMs <= frames[^1] || width != frame.Width || height != frame.Height)) throw new ArgumentException("분석 프레임의 크기·시각이 일치하지 않습니다.");
        width = frame.Width; height = frame.Height;
        // A gap over 150 ms ends every track with no extrapolation, because motion across the gap
        // cannot be trusted.
        if (frames.Count > 0 && frame.TimeMs - frames[^1] > 150) { foreach (var t in active) Finish(t, false); active.Clear(); }
        frames.Add(frame.TimeMs);
        // The frame's time is still kept in frames, so later range and gap checks see it.
        if (!layout.MatchesFrame(frame)) { foreach (var t in active) Finish(t, false); active.Clear(); excludedFrames++; return; }
        var speed = layout.NormalizedSpeed * height;
        // Tracks with no point in the last 150 ms end normally, and extrapolation is allowed for
        // them.
        foreach (var ended in active.Where(t => frame.TimeMs - t.Points[^1].TimeMs > 150).ToArray()) { Finish(ended); active.Remove(ended); }
        for (var lane = 0; lane < layout.Lanes; lane++)
        {
            var rows = DetectRows(frame, layout, lane); detections += rows.Count;
            // A row pairs with a track only if it is at most 0.2% of height above the track's last
            // point and near the predicted spot. With height 1000, speed 0.5 and dt 20, the
            // prediction is 10 px with 13.8 px of tolerance.
            var pairs = (from t in active where t.Lane == lane from y in rows
                let dt = frame.TimeMs - t.Points[^1].TimeMs
                let error = Math.Abs(y - t.Points[^1].Y - speed * dt)
                where dt > 0 && y >= t.Points[^1].Y - height * .002 && error <= height * .012 + speed * dt * .18
                orderby error select (t, y, error)).ToArray();
            var usedTracks = new HashSet<Track>(); var usedRows = new HashSet<double>();
            // Pairs are taken greedily from lowest error. A row is withheld when another free
            // track fits it within 0.4% of height. Such an unclaimed row then starts a new track
            // on the next line.
            foreach (var pair in pairs) if (!usedTracks.Contains(pair.t) && !usedRows.Contains(pair.y) && !pairs.Any(p => p.t != pair.t && !usedTracks.Contains(p.t) && p.y == pair.y && Math.Abs(p.error - pair.error) < height * .004)) { pair.t.Points.Add(new(frame.TimeMs, pair.y)); usedTracks.Add(pair.t); usedRows.Add(pair.y); }
            foreach (var y in rows.Where(y => !usedRows.Contains(y))) active.Add(new(lane, new(frame.TimeMs, y)));
        }
        // Past 500 tracks, the oldest at the front of the list are closed without extrapolation.
        if (active.Count > 500) { foreach (var t in active.Take(active.Count - 500)) Finish(t, false); active.RemoveRange(0, active.Count - 500); }
    }
    private void Finish(Track t, bool allowExtrapolation = true)
    {
        var p = t.Points;
        // Tracks with under two points, or that fell less than 4% of height, count as short.
        if (p.Count < 2 || p[^1].Y - p[0].Y < height * .04) { rejected++; shortTracks++; return; }
        var mt = p.Average(x => x.TimeMs); var my = p.Average(x => x.Y);
        // Least-squares slope of Y over time. A non-finite result is rejected on the next check.
        var speed = p.Sum(x => (x.TimeMs - mt) * (x.Y - my)) / p.Sum(x => (x.TimeMs - mt) * (x.TimeMs - mt));
        var error = Math.Sqrt(p.Average(x => (x.Y - my - speed * (x.TimeMs - mt)) * (x.Y - my - speed * (x.TimeMs - mt))));
        // Speed must be within 25% of expected, and RMS residual at most 0.4% of height.
        if (!double.IsFinite(speed) || Math.Abs(speed / (layout.NormalizedSpeed * height) - 1) > .25 || error > height * .004) { rejected++; inconsistentTracks++; return; }
        var judgeTime = mt + (layout.ReferenceY * height - my) / speed;
        // Extension is how far judgeTime falls outside the track's own time span.
        var extension = Math.Max(0, Math.Max(p[0].TimeMs - judgeTime, judgeTime - p[^1].TimeMs));
        // The crossing must also lie inside the recorded frames and not inside a gap over 150 ms.
        if (extension > (allowExtrapolation ? 80 : 0) || judgeTime < frames[0] || judgeTime > frames[^1] ||
            frames.Zip(frames.Skip(1)).Any(x => x.Second - x.First > 150 && x.First < judgeTime && x.Second > judgeTime)) { rejected++; outsideTracks++; return; }
        // With residual 1, height 1000 and speed 0.5: (1+2)/0.5 = 6 ms, plus 15% of the extension.
        var uncertaintyMs = Math.Max(3, (error + height * .002) / speed) + extension * .15;
        // A second note in the same lane within 18 ms is dropped without being counted as
        // rejected.
        if (notes.Any(n => n.Lane == t.Lane && Math.Abs(n.TimeMs - judgeTime) < 18)) return;
        if (extension > 0) extrapolated++;
        notes.Add(new(++sequence, t.Lane, judgeTime, uncertaintyMs));
    }
    public VideoAnalysisBlock Complete()
    {
        foreach (var t in active) Finish(t);
        active.Clear();
        var result = notes.OrderBy(n => n.TimeMs).ToArray(); var ok = result.Length > 0;
        if (!ok) result = [];
        return new(frames.FirstOrDefault(), frames.LastOrDefault(), frames.Count, ok ? layout.Lanes : 0, ok ? layout.Left : null, ok ? layout.Right : null, ok ? layout.ReferenceY : null, result, ok ? ExtendedPatterns.Detect(result, layout.Lanes, [.. frames]) : [], [], ok ? "레인별 연속 추적 · 저장된 모든 프레임 분석" : "움직임 근거 부족 · 판독 보류")
        { Layout = ok ? layout : null, TrackingDetail = $"행 후보 {detections} · 제외 궤적 {rejected} · 짧은 궤적 외삽 {extrapolated} · 레인 화면 아님 {excludedFrames}프레임 · 짧음 {shortTracks} / 움직임 불일치 {inconsistentTracks} / 범위 밖 {outsideTracks}" };
    }
    public static List<double> DetectRows(VideoFrame f, VideoLaneLayout layout, int lane)
    {
        var laneWidth = (layout.Right - layout.Left) * f.Width / layout.Lanes; var left = (layout.Left * f.Width) + lane * laneWidth;
        // Twelve sample columns spread over the middle 80% of the lane.
        var xs = Enumerable.Range(0, 12).Select(i => Math.Clamp((int)(left + laneWidth * (.1 + i * .8 / 11)), 0, f.Width - 1)).ToArray();
        var result = new List<double>(); var first = -1;
        // Scans 1.5% to 56% of height. The extra pass past end closes open runs, but a run still
        // open at end is never added.
        for (int end = (int)(f.Height * .56), y = (int)(f.Height * .015); y <= end + 1; y++)
        {
            // Pixels are 4 bytes each; a hit is any of B, G or R at 170 or more. At least 11 of 12
            // hits marks the row.
            var hits = 0; if (y <= end) foreach (var x in xs) { var o = (y * f.Width + x) * 4; if (Math.Max(f.Bgra[o], Math.Max(f.Bgra[o + 1], f.Bgra[o + 2])) >= 170) hits++; }
            var note = y <= end && hits >= 11;
            if (note && first < 0) first = y;
            // Runs shorter than max(3, 0.6% of height) are ignored. A run's last row, shifted up
            // by 1.4% of height, is reported.
            if (!note && first >= 0) { if (y - first >= Math.Max(3, f.Height * .006) && y <= end) result.Add(y - 1 - f.Height * .014); first = -1; }
        }
        return result;
    }
    private sealed class Track(int lane, TrackPoint point) { public readonly List<TrackPoint> Points = [point]; public int Lane = lane; }
}
