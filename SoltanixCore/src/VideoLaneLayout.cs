/*
 * Describes the lane area's horizontal bounds and speed, with an optional rail color signature.
 * ReadRails samples that signature from a frame, and MatchesFrame compares a new frame against the
 * stored one.
 */
namespace Soltanix.Core;

public sealed record VideoLaneLayout(double Left, double Right, int Lanes, double NormalizedSpeed, double ReferenceY)
{
    /// <summary>Sampled rail colors.</summary>
    public byte[]? Rails { get; init; }
    public byte[] ReadRails(VideoFrame f)
    {
        var bytes = new List<byte>();
        // Uses two columns just left of Left and one just right of Right, with 16 rows from 8% to
        // 60.5% of the height. At 3 bytes per sample this gives 144 bytes.
        foreach (var x in new[] { Left - 0.01, Left - 0.004, Right + 0.004 })
            for (var i = 0; i < 16; i++)
            {
                var px = Math.Clamp((int)(x * f.Width), 0, f.Width - 1);
                var py = Math.Clamp((int)((0.08 + i * 0.035) * f.Height), 0, f.Height - 1);
                // Reads tightly packed 4-byte BGRA pixels and skips alpha.
                var o = (py * f.Width + px) * 4;
                bytes.Add(f.Bgra[o]); bytes.Add(f.Bgra[o + 1]); bytes.Add(f.Bgra[o + 2]);
            }
        return [.. bytes];
    }

    public bool MatchesFrame(VideoFrame f)
    {
        // With no stored signature, every frame counts as a match.
        if (Rails is null) return true;
        var now = ReadRails(f);
        return now.Length == Rails.Length &&
            now.Zip(Rails).Count(p => Math.Abs(p.First - p.Second) <= 28) >= now.Length * .9;
    }
}
