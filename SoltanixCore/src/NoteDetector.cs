/*
 * Finds bright note blocks in a BGRA video frame and turns them into timed judgment-line
 * crossings. NoteDetector scans each lane of a normalized gear rectangle for vertical runs of
 * bright rows and reports each run's lane, Y and height. FindJudgmentLine picks the row in the
 * gear's lower part that is brightest relative to the rows above and below it. NoteTracker takes
 * each frame's detections with a timestamp, links them into per-lane tracks, and fits Y against
 * time by least squares. A crossing is emitted once per track when it reaches the judgment Y, and
 * tracks that vanish without one are counted by reason; Update needs rising times, and Finish
 * closes what is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Soltanix.Core;

public sealed class NoteDetector
{
    private MeasurementSettings settings;

    public NoteDetector(MeasurementSettings settings) => this.settings = settings;

    public IReadOnlyList<NoteDetection> Detect(VideoFrame frame)
    {
        // The buffer must hold exactly 4 bytes per pixel with no padding, or the index math below
        // would read the wrong pixels.
        if (frame.Width <= 0 || frame.Height <= 0 || frame.Bgra.Length != frame.Width * frame.Height * 4)
            throw new ArgumentException("잘못된 BGRA 프레임입니다.");
        var notes = new List<NoteDetection>();
        int top = (int)(settings.Gear.Y * frame.Height);
        // The scan reaches 0.035 of the frame height below the judgment line, clamped to the last
        // row.
        int bottom = Math.Min(frame.Height - 1, (int)((settings.JudgmentY + .035) * frame.Height));
        double laneWidth = settings.Gear.Width * frame.Width / settings.LaneCount;
        // MaxNoteHeight is in 1080-row units, so 40 at a 720-row frame allows about 26.7 rows,
        // never less than 2.
        double maxHeight = Math.Max(2, settings.MaxNoteHeight * frame.Height / 1080.0);
        for (int lane = 0; lane < settings.LaneCount; lane++)
        {
            // Only the middle 64% of each lane is sampled, starting 18% in; with laneWidth 100, x1
            // sits 18 px into the lane and x2 64 px further.
            int x1 = (int)(settings.Gear.X * frame.Width + lane * laneWidth + laneWidth * .18);
            int x2 = Math.Min(frame.Width - 1, (int)(x1 + laneWidth * .64));
            int start = -1;
            // The loop runs one row past bottom so that a run touching bottom is still closed by a
            // forced non-note row.
            for (int y = top; y <= bottom + 1; y++)
            {
                int hits = 0;
                if (y <= bottom)
                    for (int x = x1; x <= x2; x++)
                    {
                        int p = (y * frame.Width + x) * 4;
                        // Alpha is ignored; a pixel counts as bright when its strongest colour
                        // channel reaches the threshold.
                        if (Math.Max(frame.Bgra[p], Math.Max(frame.Bgra[p + 1], frame.Bgra[p + 2])) >= settings.BrightnessThreshold) hits++;
                    }
                // With 65 sampled columns and a coverage of 0.5, at least 33 bright pixels are
                // needed (32.5 rounded up).
                bool noteRow = y <= bottom && hits >= (x2 - x1 + 1) * settings.MinimumRowCoverage;
                if (noteRow && start < 0) start = y;
                if (!noteRow && start >= 0)
                {
                    // y is the first non-note row, so the run spans start to y-1.
                    int height = y - start;
                    if (height >= 2 && height <= maxHeight)
                    {
                        // With start 100 and y 110, NoteBottom gives 109, NoteHead 100 and any
                        // other anchor the midpoint 104.5.
                        double noteY = settings.Anchor switch { JudgmentAnchor.NoteBottom => y - 1, JudgmentAnchor.NoteHead => start, _ => (start + y - 1) / 2.0 };
                        // Runs whose Y lies within 2 pixels of the judgment line's row are not
                        // reported.
                        if (Math.Abs(noteY - settings.JudgmentY * frame.Height) > 2) notes.Add(new NoteDetection(lane, noteY, height));
                    }
                    start = -1;
                }
            }
        }
        return notes;
    }

    // 판정선은 리전 하단부에 있으며 주변보다 훨씬 밝고 수평으로 긴 밴드이다.
    // 하단 35%에서 가장 강한 수평 밝기 상승열을 고른다.
    public static (double Y, double Score)? FindJudgmentLine(VideoFrame frame, NormalizedRect gear)
    {
        int x1 = (int)(gear.X * frame.Width), x2 = Math.Min(frame.Width - 1, (int)((gear.X + gear.Width) * frame.Width));
        // The search covers the bottom 35% of the gear, kept one row inside the frame so the up
        // and down neighbours always exist.
        int top = Math.Max(1, (int)((gear.Y + gear.Height * .65) * frame.Height));
        int bottom = Math.Min(frame.Height - 2, (int)((gear.Y + gear.Height) * frame.Height));
        double best = 0; int bestRow = -1;
        for (int y = top; y <= bottom; y++)
        {
            double transition = 0; int count = 0;
            // Every second column is sampled.
            for (int x = x1; x <= x2; x += 2)
            {
                int p = (y * frame.Width + x) * 4;
                int up = p - frame.Width * 4, down = p + frame.Width * 4;
                byte brightness = Math.Max(frame.Bgra[p], Math.Max(frame.Bgra[p + 1], frame.Bgra[p + 2]));
                double neighbor = (Math.Max(frame.Bgra[up], Math.Max(frame.Bgra[up + 1], frame.Bgra[up + 2])) + Math.Max(frame.Bgra[down], Math.Max(frame.Bgra[down + 1], frame.Bgra[down + 2]))) / 2.0;
                // Pixels darker than their neighbours' average add nothing.
                transition += Math.Max(0, brightness - neighbor); count++;
            }
            transition /= Math.Max(1, count);
            if (transition > best) { best = transition; bestRow = y; }
        }
        // Returns the row normalized to frame height with its mean rise, or null when no row's
        // mean rise reaches 12.
        return bestRow >= 0 && best >= 12 ? ((double)bestRow / frame.Height, best) : null;
    }
}

public sealed class NoteTracker
{
    /// <summary>
    /// Points keeps at most the last 8 observations; Emitted ensures one crossing per track;
    /// MissingFrames counts consecutive updates without a match.
    /// </summary>
    private sealed class Track(long id, int lane)
    {
        public long Id { get; } = id; public int Lane { get; } = lane;
        public List<TrackPoint> Points { get; } = new(); public bool Emitted { get; set; }
        public int MissingFrames { get; set; }
    }

    private MeasurementSettings settings;
    private readonly List<Track> tracks = new();
    /// <summary>
    /// Starting at negative infinity lets the first Update through without triggering a gap reset.
    /// </summary>
    private long nextId; private double lastFrameMs = double.NegativeInfinity;
    public int GapTracks { get; private set; }

    public int ShortTracks { get; private set; }

    public int UnstableTracks { get; private set; }

    public int UnreachedTracks { get; private set; }

    public int RejectedTracks => GapTracks + ShortTracks + UnstableTracks + UnreachedTracks;

    public int GapResets { get; private set; }
    public NoteTracker(MeasurementSettings settings) => this.settings = settings;

    /// <summary>
    /// Only tracks with 4 or more points whose fit moves faster than 0.02 px/ms in +Y, with
    /// residual at most 2, are listed.
    /// </summary>
    public IReadOnlyList<NoteMotion> Motions => tracks.Where(t => t.Points.Count >= 4).Select(t =>
    {
        var fit = Fit(t.Points);
        return fit is { Speed: > .02, Residual: <= 2 } ? new NoteMotion(t.Id, t.Lane, fit.Value.Origin, fit.Value.Intercept, fit.Value.Speed, fit.Value.Residual, t.Points.Count, t.Points[0].TimeMs, t.Points[^1].TimeMs) : null;
    }).OfType<NoteMotion>().ToArray();

    public IReadOnlyList<NoteCrossing> Update(double timeMs, IReadOnlyList<NoteDetection> detections, double judgmentY)
    {
        var emitted = new List<NoteCrossing>();
        // Frames that are not newer than the last one are ignored.
        if (timeMs <= lastFrameMs) return emitted;
        // A gap longer than MaxFrameGapMs drops every track, counting those that never emitted as
        // gap tracks.
        if (timeMs - lastFrameMs > settings.MaxFrameGapMs && double.IsFinite(lastFrameMs))
        {
            GapTracks += tracks.Count(t => !t.Emitted);
            tracks.Clear();
            GapResets++;
        }
        lastFrameMs = timeMs;
        var used = new HashSet<long>(); var candidates = new List<(Track track,int det,double score)>();
        for (int i=0;i<detections.Count;i++)
            foreach (var t in tracks.Where(t=>t.Lane==detections[i].Lane))
            {
                var last = t.Points[^1]; double dt = timeMs-last.TimeMs;
                if (dt>settings.MaxFrameGapMs) continue;
                var fit=Fit(t.Points); double predicted=last.Y + (fit?.Speed??0)*dt; double dist=Math.Abs(detections[i].Y-predicted);
                // A one-point track accepts anything within 45 px; otherwise half the predicted
                // travel, at least 12, so speed 1 px/ms over 16.7 ms gives 12.
                double limit=t.Points.Count<2?45:Math.Max(12,(fit?.Speed??0)*dt*.5);
                // A match may not lie more than 3 px above the track's last point.
                if (detections[i].Y>=last.Y-3&&dist<=limit)candidates.Add((t,i,dist));
            }
        var selected=new Dictionary<int,Track>();
        // Matching is greedy by ascending distance, so each track and each detection is used at
        // most once.
        foreach(var c in candidates.OrderBy(c=>c.score))if(!used.Contains(c.track.Id)&&!selected.ContainsKey(c.det)){used.Add(c.track.Id);selected[c.det]=c.track;}
        for (int i=0;i<detections.Count;i++)
        {
            var d=detections[i];
            // Unmatched detections start new tracks.
            if(!selected.TryGetValue(i,out var t))tracks.Add(t=new Track(++nextId,d.Lane));
            used.Add(t.Id);t.MissingFrames=0;t.Points.Add(new TrackPoint(timeMs,d.Y)); if(t.Points.Count>8)t.Points.RemoveAt(0);
            // If the crossing cannot be computed yet, it is retried on later frames.
            if(!t.Emitted && d.Y>=judgmentY){ var p=Crossing(t,judgmentY); if(p!=null){emitted.Add(p);t.Emitted=true;}}
        }
        foreach(var t in tracks.Where(t=>!used.Contains(t.Id)).ToArray())
        {
            t.MissingFrames++;
            // After two missed frames and at least 12 ms, an extrapolated crossing is accepted
            // only between the last point and now, within MaxExtrapolationMs.
            if(!t.Emitted&&t.MissingFrames>=2&&timeMs-t.Points[^1].TimeMs>=12)
            { var p=Crossing(t,judgmentY,true); if(p!=null&&p.TimeMs<=timeMs&&p.TimeMs>=t.Points[^1].TimeMs&&p.TimeMs-t.Points[^1].TimeMs<=settings.MaxExtrapolationMs){emitted.Add(p);t.Emitted=true;}}
            // ToArray above allows removing tracks during this loop.
            if(timeMs-t.Points[^1].TimeMs>settings.MaxFrameGapMs){Reject(t);tracks.Remove(t);}
        }
        return emitted;
    }

    public void Finish()
    {
        foreach (var t in tracks) Reject(t);
        tracks.Clear();
    }

    private void Reject(Track track)
    {
        if (track.Emitted) return;
        // Emitted tracks are not counted; otherwise fewer than 3 points is short, a weak fit is
        // unstable, and a good fit is unreached.
        if (track.Points.Count < 3) ShortTracks++;
        else
        {
            var fit = Fit(track.Points);
            if (fit is not { Speed: > .02, Residual: <= 3 }) UnstableTracks++;
            else UnreachedTracks++;
        }
    }
    private static NoteCrossing Crossing(Track track, double y, bool extrapolated=false)
    {
        // Needs 3 points, the first still above y, and a fit faster than 0.02 px/ms with residual
        // at most 3.
        if (track.Points.Count<3||track.Points[0].Y>=y)return null; var fit=Fit(track.Points); if(fit is not {Speed:>.02,Residual: <=3})return null;
        // Solves y = intercept + speed·(t − origin); origin 1000, intercept 400, speed 0.5 and y
        // 600 give t = 1400.
        double t=fit.Value.Origin+(y-fit.Value.Intercept)/fit.Value.Speed;
        // An interpolated crossing must fall inside the observed time span plus 1 ms.
        if(!extrapolated&&(t<track.Points[0].TimeMs||t>track.Points[^1].TimeMs+1))return null;
        return new NoteCrossing(track.Id,track.Lane,t,fit.Value.Speed,fit.Value.Residual,track.Points.Count,extrapolated);
    }
    private static (double Origin,double Intercept,double Speed,double Residual)? Fit(List<TrackPoint> points)
    {
        // Least-squares line of Y on time measured from the first point; null for under 2 points
        // or when all times are equal.
        if(points.Count<2)return null; double origin=points[0].TimeMs, meanT=points.Average(p=>p.TimeMs-origin), meanY=points.Average(p=>p.Y);
        double sumSquares=points.Sum(p=>Math.Pow(p.TimeMs-origin-meanT,2)); if(sumSquares<=0)return null; double speed=points.Sum(p=>(p.TimeMs-origin-meanT)*(p.Y-meanY))/sumSquares, intercept=meanY-speed*meanT;
        // The residual is the root-mean-square distance of the points from the line.
        return (origin,intercept,speed,Math.Sqrt(points.Average(p=>Math.Pow(p.Y-intercept-speed*(p.TimeMs-origin),2))));
    }
}
