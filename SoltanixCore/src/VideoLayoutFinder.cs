using System.Diagnostics;

namespace Soltanix.Core;

/// <summary>Finds the lane area of recorded frames with no calibration: bright bars that fall at one speed
/// are notes, their columns give the lanes and their lowest point the judgment line.</summary>
public sealed class VideoLayoutFinder
{
    sealed record Bar(int X0, int X1, int Top, int Bottom);
    readonly List<(double Center, double Width, double Speed, double Bottom)> moving = [];
    readonly List<(double Time, Bar[] Bars)> recent = [];
    VideoFrame? last, firstMoving;

    public void Observe(VideoFrame f)
    {
        if (last is not null && (f.Width != last.Width || f.Height != last.Height)) { moving.Clear(); recent.Clear(); firstMoving = null; }
        // Frames further apart than 150 ms are not paired, as LaneMotionAnalysis does not bridge them. The pair is
        // taken at least 25 ms apart, so at high frame rates a note has moved several pixels, not one.
        recent.RemoveAll(r => r.Time >= f.TimeMs || f.TimeMs - r.Time > 150);
        var bars = Bars(f); var earlier = recent.LastOrDefault(r => f.TimeMs - r.Time >= 25); var dt = f.TimeMs - earlier.Time;
        if (earlier.Bars is not null)
            foreach (var b in bars)
            {
                bool Same(Bar p) => Math.Abs(p.X0 - b.X0) <= 2 && Math.Abs(p.X1 - b.X1) <= 2;
                // A bar still in its place is decoration; the nearest bar above in the same columns is this note earlier.
                if (earlier.Bars.Any(p => Same(p) && Math.Abs(p.Bottom - b.Bottom) <= 1)) continue;
                var from = earlier.Bars.Where(p => Same(p) && p.Bottom < b.Bottom).MaxBy(p => p.Bottom);
                if (from is null) continue;
                moving.Add(((b.X0 + b.X1) / 2.0, b.X1 - b.X0 + 1, (b.Bottom - from.Bottom) / dt, b.Bottom));
                firstMoving ??= f;
            }
        recent.Add((f.TimeMs, bars)); last = f;
    }

    public VideoLaneLayout? Find()
    {
        if (last is null || firstMoving is null || moving.Count < 8) return null;
        var speed = Median(moving.Select(m => m.Speed));
        // Pairs off the common speed by more than LaneMotionAnalysis allows are chance matches.
        var notes = moving.Where(m => Math.Abs(m.Speed / speed - 1) <= .25).ToArray();
        if (notes.Length < 8) return null;
        // Whole-pixel steps alternate around the true speed, so the inliers are averaged.
        speed = notes.Average(n => n.Speed);
        var width = Median(notes.Select(n => n.Width));
        var clusters = new List<List<double>>();
        foreach (var c in notes.Select(n => n.Center).Order())
            if (clusters.Count > 0 && c - clusters[^1][^1] <= width * .3) clusters[^1].Add(c); else clusters.Add([c]);
        var centers = clusters.Select(c => c.Average()).ToArray();
        if (centers.Length < 2) return null;
        // A lane is as wide as its notes or a little wider (LaneMotionAnalysis needs 80% of it lit), so the
        // closest two lanes seen give the pitch once divided by the lanes between them.
        var gap = centers.Zip(centers.Skip(1), (a, b) => b - a).Min();
        var pitch = gap / Math.Max(1, Math.Round(gap / width));
        if (pitch < width * .95 || pitch > width * 1.3) return null;
        var lanes = centers.Select(c => (int)Math.Round((c - centers[0]) / pitch)).ToArray();
        double meanLane = lanes.Average(), meanCenter = centers.Average();
        var fittedPitch = lanes.Zip(centers).Sum(x => (x.First - meanLane) * (x.Second - meanCenter)) / lanes.Sum(k => (k - meanLane) * (k - meanLane));
        var firstLaneCenter = meanCenter - fittedPitch * meanLane; var count = lanes[^1] + 1;
        if (count is not (4 or 5 or 6 or 8) || lanes.Zip(centers).Any(x => Math.Abs(firstLaneCenter + fittedPitch * x.First - x.Second) > fittedPitch * .15)) return null;
        double frameWidth = last.Width, frameHeight = last.Height, left = (firstLaneCenter - fittedPitch / 2) / frameWidth, right = (firstLaneCenter + (count - .5) * fittedPitch) / frameWidth;
        // Rails are sampled just outside the lanes.
        if (left < .01 || right > .995) return null;
        // Notes vanish at the judgment line. LaneMotionAnalysis reports a row 1.4% of the height above a note's
        // bottom and sees rows only down to 56%, so a lower line is replaced by one it can reach: times then lead
        // the line by a fixed travel time.
        var layout = new VideoLaneLayout(left, right, count, speed / frameHeight, Math.Min(notes.Max(n => n.Bottom) / frameHeight - .014, .5));
        layout = layout with { Rails = layout.ReadRails(last) };
        // The rails must have stood still since notes began to fall, or tracking would reject every frame.
        return layout.MatchesFrame(firstMoving) ? layout : null;
    }

    static double Median(IEnumerable<double> values) => Statistics.Quantile(values.Order().ToArray(), .5);

    static Bar[] Bars(VideoFrame f)
    {
        int minRun = Math.Max(6, f.Width / 125), maxRun = f.Width / 5, minHeight = (int)Math.Max(3, f.Height * .006), maxHeight = (int)(f.Height * .06);
        var done = new List<Bar>(); var open = new List<Bar>(); var lit = new bool[f.Width]; var bgra = f.Bgra;
        for (int y = (int)(f.Height * .015), end = (int)(f.Height * .98); y < end; y++)
        {
            for (int x = 0, o = y * f.Width * 4; x < lit.Length; x++, o += 4) lit[x] = bgra[o] >= 170 || bgra[o + 1] >= 170 || bgra[o + 2] >= 170;
            var next = new List<Bar>();
            for (var x = 0; x < f.Width; x++)
            {
                if (!lit[x]) continue;
                var x0 = x; while (x + 1 < f.Width && lit[x + 1]) x++;
                if (x - x0 + 1 < minRun || x - x0 + 1 > maxRun) continue;
                var k = open.Count - 1; while (k >= 0 && (Math.Abs(open[k].X0 - x0) > 2 || Math.Abs(open[k].X1 - x) > 2)) k--;
                var bar = k < 0 ? null : open[k]; if (k >= 0) open.RemoveAt(k);
                next.Add(bar is null ? new(x0, x, y, y) : bar with { Bottom = y });
            }
            // Bars not continued in this row are closed; those too thin or too tall for a note are dropped.
            done.AddRange(open.Where(b => b.Bottom - b.Top + 1 >= minHeight && b.Bottom - b.Top + 1 <= maxHeight));
            open = next;
        }
        return [.. done];
    }
}

/// <summary>Splits recorded frames into blocks. A lane block runs while the lane area stays (at most 30 s, so a
/// pause loses little work); stretches with no lane screen form blocks of their own.</summary>
public sealed class VideoBlockScanner(IReadOnlyList<double> times, Func<int, VideoFrame?> load)
{
    public VideoLaneLayout? Layout { get; set; }
    public double DecodeSeconds { get; private set; }
    public double LayoutSeconds { get; private set; }
    public double TrackingSeconds { get; private set; }
    public int DecodedFrames { get; private set; }

    VideoFrame? Load(int i)
    {
        var start = Stopwatch.GetTimestamp(); var f = load(i);
        DecodeSeconds += Stopwatch.GetElapsedTime(start).TotalSeconds; if (f is not null) DecodedFrames++;
        return f;
    }

    VideoAnalysisBlock Idle(int start, int end) => new(times[start], times[end - 1], end - start, 0, null, null, null, [], [], [], "레인 화면 없음 · 메뉴·결과·정지 화면");

    /// <summary>The block from frame start and the frame after it, or null once proceed(frame) says stop.</summary>
    public (VideoAnalysisBlock Block, int Next)? Next(int start, Func<int, bool> proceed)
    {
        var known = Layout is not null && Load(start) is { } head && Layout.MatchesFrame(head);
        for (var window = start; !known;)
        {
            var finder = new VideoLayoutFinder(); var end = window;
            for (; end < times.Count && times[end] - times[window] <= 2000; end++)
            {
                if (!proceed(end)) return null;
                if (Load(end) is not { } f) continue;
                var clock = Stopwatch.GetTimestamp(); finder.Observe(f); LayoutSeconds += Stopwatch.GetElapsedTime(clock).TotalSeconds;
            }
            Layout = finder.Find();
            if (Layout is null)
            {
                window = end;
                if (end >= times.Count || times[end] - times[start] > 30000) return (Idle(start, end), end);
                continue;
            }
            // The lanes may have appeared inside the window: frames before the first that shows them are idle.
            while (window < end && !(Load(window) is { } f && Layout.MatchesFrame(f))) window++;
            if (window > start) return (Idle(start, window), window);
            known = true;
        }
        var motion = new LaneMotionAnalysis(Layout!); int i = start, lastSeen = -1; VideoFrame? seen = null;
        for (; i < times.Count && times[i] - times[start] <= 30000; i++)
        {
            if (!proceed(i)) return null;
            if (Load(i) is not { } f) continue;
            // A second without the lanes (or a changed frame size) ends the block.
            if (seen is not null && (f.Width != seen.Width || f.Height != seen.Height) || !Layout!.MatchesFrame(f)) { if (times[i] - times[Math.Max(start, lastSeen)] > 1000) break; continue; }
            if (seen is not null && f.TimeMs <= seen.TimeMs) continue;
            var clock = Stopwatch.GetTimestamp(); motion.Observe(f); TrackingSeconds += Stopwatch.GetElapsedTime(clock).TotalSeconds;
            seen = f; lastSeen = i;
        }
        if (lastSeen < 0) return (Idle(start, i), i);
        var finish = Stopwatch.GetTimestamp(); var block = motion.Complete(); TrackingSeconds += Stopwatch.GetElapsedTime(finish).TotalSeconds;
        return (block, lastSeen + 1);
    }
}
