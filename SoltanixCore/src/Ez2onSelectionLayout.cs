/*
 * Finds the selected song row and the selected difficulty on a 16:9 selection screen by counting
 * cyan pixels in fixed areas of the frame. Find turns them into normalized rectangles for the
 * song, title and level. Parse then checks the title and level strings and combines them with
 * those regions.
 */
using System.Text.RegularExpressions;

namespace Soltanix.Core;

public static class Ez2onSelectionLayout
{
    /// <summary>
    /// Pixels are 4 bytes in B, G, R, A order. A pixel counts as cyan when blue and green are both
    /// high and each is more than 55 above red.
    /// </summary>
    private static bool Cyan(VideoFrame frame, int x, int y)
    {
        var i = (y * frame.Width + x) * 4;
        var b = frame.Bgra[i]; var g = frame.Bgra[i + 1]; var r = frame.Bgra[i + 2];
        return b >= 140 && g >= 150 && g > r + 55 && b > r + 55;
    }

    public static SelectionRegions? Find(VideoFrame frame)
    {
        // The cast to long keeps the buffer length check from overflowing int.
        if (frame.Width < 640 || frame.Height < 360 || frame.Bgra.Length != (long)frame.Width * frame.Height * 4 ||
            Math.Abs((double)frame.Width / frame.Height - 16.0 / 9.0) > .035) return null;

        var bands = new List<(int Start, int End)>();
        int start = -1;
        // A row is active when at least half of the samples taken at every other pixel between 39%
        // and 94% of the width are cyan. Runs of active rows become bands, and a band still open
        // when the scan ends is not added.
        for (int y = (int)(frame.Height * .185); y < (int)(frame.Height * .92); y++)
        {
            int hits = 0, total = 0;
            for (int x = (int)(frame.Width * .39); x < (int)(frame.Width * .94); x += 2)
            {
                total++;
                if (Cyan(frame, x, y)) hits++;
            }
            bool active = hits >= total * .50;
            if (active && start < 0) start = y;
            if (!active && start >= 0)
            {
                bands.Add((start, y - 1));
                start = -1;
            }
        }

        var songs = new List<(double Y0, double Y1)>();
        // A song is the span from one band's top to the next band's bottom. At a height of 1080, a
        // span from row 500 to row 580 is about .074 and is accepted.
        for (int i = 0; i + 1 < bands.Count; i++)
        {
            var songTop = (double)bands[i].Start / frame.Height;
            var songBottom = (double)bands[i + 1].End / frame.Height;
            var h = songBottom - songTop;
            if (h >= .045 && h <= .095) songs.Add((songTop, songBottom));
        }
        if (songs.Count != 1) return null;

        // Each anchor is a slot's left edge. A slot is selected when more than 35% of its sampled
        // box is cyan.
        var difficultyAnchors = new[] { .112, .162, .211, .261 };
        var selectedDifficulties = new List<int>();
        for (int i = 0; i < difficultyAnchors.Length; i++)
        {
            int hits = 0, total = 0;
            for (int y = (int)(frame.Height * .487); y < (int)(frame.Height * .548); y += 2)
            for (int x = (int)(frame.Width * (difficultyAnchors[i] + .004)); x < (int)(frame.Width * (difficultyAnchors[i] + .039)); x += 2)
            {
                total++;
                if (Cyan(frame, x, y)) hits++;
            }
            if (hits > total * .35) selectedDifficulties.Add(i);
        }
        if (selectedDifficulties.Count != 1) return null;

        var difficultyIndex = selectedDifficulties[0];
        var song = songs[0];
        return new SelectionRegions(
            new[] { "EZ", "NM", "HD", "SHD" }[difficultyIndex],
            new NormalizedRect(.374, song.Y0, .585, song.Y1 - song.Y0),
            new NormalizedRect(.421, song.Y0 + .009, .283, (song.Y1 - song.Y0) * .51),
            new NormalizedRect(difficultyAnchors[difficultyIndex] + .005, .491, .034, .054));
    }

    public static RecognizedSong? Parse(SelectionRegions regions, string title, string level, string language)
    {
        var cleanTitle = Regex.Replace(title, @"\s+", " ").Trim();
        // The LEVEL prefix is removed and then all whitespace, so " Level 1 2" becomes "12".
        // NumberStyles.None rejects signs.
        var cleanLevel = Regex.Replace(Regex.Replace(level, @"^\s*LEVEL\s*", "", RegexOptions.IgnoreCase), @"\s+", "");
        if (cleanTitle.Length is < 1 or > 120 || !cleanTitle.Any(char.IsLetterOrDigit) ||
            !int.TryParse(cleanLevel, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsedLevel) ||
            parsedLevel is < 1 or > 30) return null;
        return new RecognizedSong(cleanTitle, regions.Difficulty, parsedLevel, regions, language, title, level);
    }
}
