using Soltanix.Core;

namespace SoltanixCore.Tests;

// Frames and OCR words are made here, so no test needs an image file.
static class Kit
{
    public static VideoFrame Frame(int width, int height, double timeMs = 0) => new(width, height, new byte[width * height * 4], timeMs);

    // Fills a normalized rectangle with one BGRA colour, clipped to the frame.
    public static VideoFrame Fill(this VideoFrame f, double x, double y, double w, double h, byte b = 255, byte g = 255, byte r = 255)
    {
        int x0 = Math.Max(0, (int)Math.Round(x * f.Width)), x1 = Math.Min(f.Width, (int)Math.Round((x + w) * f.Width));
        int y0 = Math.Max(0, (int)Math.Round(y * f.Height)), y1 = Math.Min(f.Height, (int)Math.Round((y + h) * f.Height));
        for (var py = y0; py < y1; py++) for (var px = x0; px < x1; px++) { var i = (py * f.Width + px) * 4; f.Bgra[i] = b; f.Bgra[i + 1] = g; f.Bgra[i + 2] = r; f.Bgra[i + 3] = 255; }
        return f;
    }

    public static ScreenWord W(string text, double x, double y, double w = .04, double h = .02) => new(text, new NormalizedRect(x, y, w, h));
    // Row labels 1–40 ms in two columns with their counts (countScale × the row), as ReplayTableLocator expects them.
    public static List<ScreenWord> TableWords(double secondColumn = .76, int countScale = 1)
    {
        var words = new List<ScreenWord>();
        for (var column = 0; column < 2; column++)
            for (var i = 0; i < 20; i++)
            {
                double x = column == 0 ? .62 : secondColumn, top = .095 + i * .018;
                words.Add(W($"{column * 20 + i + 1}ms", x, top, .02, .01));
                words.Add(W($"{countScale * (column * 20 + i + 1)}", x + .12, top, .015, .01));
            }
        return words;
    }
    public static ScreenText Screen(IEnumerable<ScreenWord> words) { var a = words.ToArray(); return new(string.Join("\n", a.Select(w => w.Text)), a); }

    public static TimingSample Sample(long id, double delta, double crossingMs = 0, int lane = 0) => new(id, id, lane, crossingMs, crossingMs + delta, delta, false, 0);

    public static TimingAlignmentProfile Alignment(MeasurementSettings s, double bias) => new("a", DateTimeOffset.UnixEpoch, s.JudgmentY, bias, s.Gear, s.Anchor,
        s.BrightnessThreshold, s.LaneCount, s.VirtualKeys, 640, 480, 0, 0, "1", "skin", "gear", "0", "0");

    // One synthetic play at the program's 240 fps takes seconds, so the tests that only read it share it.
    static readonly Lazy<TimingEngine> played = new(() => SyntheticSession.Run());
    public static TimingEngine Played => played.Value;

    public static SessionMetadata Session(string song = "Song", string chart = "HD 12", string source = "Live") =>
        new("s1", "EZ2ON", 1, DateTimeOffset.UnixEpoch, song, chart, "1.0", 5, 0, 0, "skin", "gear", source, new MeasurementSettings(), 0, 10_000_000) { CaptureBackend = "DesktopDuplication" };
}
