/*
 * Checks that OCR words at normalized screen positions become game observations: result-screen
 * values, replay timing tables, timing boxes and keystroke positions. Each test builds a
 * ScreenText from Kit.W words and locates regions in it. It then reads each region through
 * ScreenReading.TextIn, so every reader sees only the words that fall inside its rectangle.
 */
using Soltanix.Core;
using static SoltanixCore.Tests.Kit;

namespace SoltanixCore.Tests;

public class ScreenReadingTests
{
    [Fact]
    public void ResultScreenReadsValuesTitleAndLevel()
    {
        // The title arrives as two words on one row, "Dream" and "Walker", and is expected back
        // joined with a space; "18" at the top right is expected as the level.
        var words = new List<ScreenWord> { W("SCORE", .40, .22), W("1100370", .40, .24, .12, .03), W("Dream", .50, .12, .05, .03), W("Walker", .56, .12, .06, .03), W("18", .80, .06) };
        string[] labels = ["KOOL", "COOL", "GOOD", "MISS", "FAIL"], values = ["2496", "7", "1", "0", "1"];
        // Five judgment rows step down by .04 from y .30 to .46, with the label at x .40 and the
        // count at x .55 on the same row.
        for (var i = 0; i < 5; i++) { words.Add(W(labels[i], .40, .30 + i * .04)); words.Add(W(values[i], .55, .30 + i * .04, .05)); }
        words.AddRange([W("TOTAL", .40, .52, .05), W("NOTES", .455, .52, .05), W("2505", .55, .52, .05), W("MAX", .40, .56, .05), W("COMBO", .455, .56, .05),
            W("2083", .55, .56, .05), W("JUDGE", .40, .60, .05), W("RATE", .455, .60), W("99.81%", .55, .60, .05)]);
        var screen = Screen(words);
        var regions = ResultScreenLayout.Find(screen)!;
        // The difficulty is passed in as a pair with its own rectangle, and the observation
        // reports that "SHD".
        var observation = ScreenReading.ResultObservation(regions, ("SHD", new NormalizedRect(.79, .05, .05, .04)), r => ScreenReading.TextIn(screen, r), "Test");
        // The expected order is score, rate, the five judgment counts from KOOL to FAIL, total
        // notes and max combo; "99.81%" loses its percent sign and becomes 99.81.
        Assert.Equal(new GameResultValues(1_100_370, 99.81, 2496, 7, 1, 0, 1, 2505, 2083), observation.Values);
        // RawFields keeps the score as the unparsed text next to the parsed number.
        Assert.Equal(("Dream Walker", "SHD", 18, "1100370"), (observation.Song, observation.Difficulty, observation.Level, observation.RawFields["Score"]));
    }

    [Fact]
    public void ReplayTableReadsCellsFooterAndBoxes()
    {
        // With countScale 2 every row counts twice its millisecond label, so the 40 ms row holds
        // 80.
        var words = TableWords(countScale: 2);
        // The footer row at y .80 reads 20ms, 40, 108 and 37.04%; LN KOOL 134 and GOOD 12 sit
        // beside their labels, and the song block at the lower left gives 4K, HD, 15 and Dream.
        words.AddRange([W("20ms", .62, .80, .02, .01), W("40", .72, .80, .02, .01), W("108", .80, .80, .02, .01), W("37.04%", .91, .80, .03, .01),
            W("108", .635, .49, .02, .01), W("KOOL", .66, .46, .03, .01), W("134", .740, .461, .015, .008), W("GOOD", .83, .46, .03, .01), W("12", .880, .461, .012, .008),
            W("4K", .10, .75, .02, .01), W("HD", .14, .75, .03, .01), W("15", .175, .75, .015, .01), W("Dream", .07, .73, .05, .012)]);
        var screen = Screen(words);
        var observation = ScreenReading.ReplayObservation(ReplayTableLocator.Find(screen)!, r => ScreenReading.TextIn(screen, r), "Test");
        Assert.Empty(observation.Validate());
        // Bins is zero-based, so Bins[39] is the 40 ms row, whose cumulative count is 2 × 40 = 80.
        Assert.Equal((108, 134, 12, 40, 80), (observation.Notes, observation.LnKool, observation.LnGood, observation.SelectedWithin, observation.Bins[39].Cumulative));
        Assert.Equal(("Dream", "HD", 15, 4), (observation.Song, observation.Difficulty, observation.Level, observation.Keys));
    }

    [Fact]
    public void TimingBoxesAreFoundAndRead()
    {
        // The word "12345" lies far from both labels and is kept out of either box.
        var screen = Screen([W("AVERAGE", .30, .40, .08), W("+15ms", .30, .43, .06, .04), W("INPUT", .40, .40, .05), W("503", .40, .44, .04), W("12345", .90, .90)]);
        var regions = ScreenReading.FindTimingRegions(screen, 1920, 1080)!;
        Assert.Equal(15, ScreenReading.MeanIn(ScreenReading.TextIn(screen, regions.Mean).Split(' ')));
        Assert.Equal(503, ScreenReading.CountIn(ScreenReading.TextIn(screen, regions.Count).Split(' ')));
        // A split mean is joined; a label inside the box does not spoil it; no signed mean, no boxes.
        var split = Screen([W("LATE", .30, .43), W("15", .345, .43), W("ms", .39, .43), W("503", .45, .43)]);
        var joined = ScreenReading.FindTimingRegions(split, 1920, 1080)!;
        Assert.Equal((15, 503), (ScreenReading.MeanIn(ScreenReading.TextIn(split, joined.Mean).Split(' ')), ScreenReading.CountIn(ScreenReading.TextIn(split, joined.Count).Split(' '))));
        // MeanIn skips the non-numeric tokens and keeps both the sign and the decimal part.
        Assert.Equal(-12.5, ScreenReading.MeanIn(["AVG", "-12.5", "ms"]));
        Assert.Null(ScreenReading.FindTimingRegions(Screen([W("15", .30, .43), W("503", .40, .43)]), 1920, 1080));
    }

    [Fact]
    public void KeystrokeTakesTheLaneTrackThatReachedItsTime()
    {
        NoteMotion[] motions = [new(1, 0, 0, 100, .5, 1, 6, 0, 990), new(2, 1, 0, 0, .9, 1, 6, 0, 1000), new(3, 0, 0, 0, .5, 1, 6, 1500, 1800)];
        var key = ScreenReading.Keystroke(7, 0, 1000, motions, 1000, 35);
        // The id passed to Keystroke comes back unchanged as 7; the position and velocity come
        // from the motion track.
        Assert.Equal((7L, .6, .0005), (key.Id, key.Position!.Value, key.Velocity!.Value));
        // A key with no track ending near it keeps no position, so the block check rejects it.
        Assert.Null(ScreenReading.Keystroke(8, 0, 1300, motions, 1000, 35).Position);
    }
}
