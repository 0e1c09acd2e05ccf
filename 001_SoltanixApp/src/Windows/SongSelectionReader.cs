using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Soltanix.Core;
namespace Soltanix.Windows;

public static class SongSelectionReader
{
    /// <summary>A screenshot file as a BGRA frame at time 0, decoded by WPF.</summary>
    public static VideoFrame LoadImage(string path)
    {
        using var stream = File.OpenRead(path);
        var decoded = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var bgra = new FormatConvertedBitmap(decoded, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        return new VideoFrame(bgra.PixelWidth, bgra.PixelHeight, pixels, 0);
    }
}
