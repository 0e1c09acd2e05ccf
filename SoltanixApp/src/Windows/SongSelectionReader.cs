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
        return FrameBitmap.ToFrame(BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad), 0);
    }
}

/// <summary>Frames to and from WPF bitmaps: decoded images in, frames shown or encoded out.</summary>
public static class FrameBitmap
{
    public static VideoFrame ToFrame(BitmapSource image, double timeMs, long qpcTicks = 0)
    {
        var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        return new VideoFrame(bgra.PixelWidth, bgra.PixelHeight, pixels, timeMs, qpcTicks);
    }

    public static BitmapSource ToBitmap(VideoFrame frame)
    {
        // Bgr32 ignores alpha, which captures and synthetic frames leave at zero in places.
        var image = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null, frame.Bgra, frame.Width * 4);
        image.Freeze();
        return image;
    }
}
