using System.Runtime.InteropServices.WindowsRuntime;
using Soltanix.Core;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
namespace Soltanix.Windows;

/// <summary>Windows' own OCR over a frame or a normalized region of it.</summary>
public static class WindowsOcr
{
    static readonly Lazy<OcrEngine?> Engine = new(() => OcrEngine.TryCreateFromUserProfileLanguages()
        ?? OcrEngine.TryCreateFromLanguage(new Language("ko")) ?? OcrEngine.TryCreateFromLanguage(new Language("en")));

    /// <summary>The language the engine reads with, kept with a song read as evidence; empty without an engine.</summary>
    public static string LanguageTag => Engine.Value?.RecognizerLanguage.LanguageTag ?? "";

    /// <summary>Word bounds are normalized to the whole frame, not the region.</summary>
    public static async Task<ScreenText> ReadAsync(VideoFrame frame, NormalizedRect? region = null, CancellationToken token = default)
    {
        var engine = Engine.Value ?? throw new InvalidOperationException("Windows 문자 인식을 사용할 수 없습니다. Windows 설정에서 한국어 또는 영어 언어 팩을 설치하세요.");
        var r = region ?? new NormalizedRect(0, 0, 1, 1);
        int left = Math.Clamp((int)Math.Floor(r.X * frame.Width), 0, frame.Width), top = Math.Clamp((int)Math.Floor(r.Y * frame.Height), 0, frame.Height);
        int width = Math.Clamp((int)Math.Ceiling((r.X + r.Width) * frame.Width), left, frame.Width) - left;
        int height = Math.Clamp((int)Math.Ceiling((r.Y + r.Height) * frame.Height), top, frame.Height) - top;
        if (width == 0 || height == 0) return new ScreenText("", []);
        // The engine refuses images over MaxImageDimension (2600 px on many systems, less than a 4K frame): every step-th pixel then.
        int step = (int)Math.Ceiling(Math.Max(width, height) / (double)OcrEngine.MaxImageDimension), scaledWidth = width / step, scaledHeight = height / step;
        var pixels = new byte[scaledWidth * scaledHeight * 4];
        for (int y = 0; y < scaledHeight; y++)
            if (step == 1) Buffer.BlockCopy(frame.Bgra, ((top + y) * frame.Width + left) * 4, pixels, y * scaledWidth * 4, scaledWidth * 4);
            else for (int x = 0; x < scaledWidth; x++) Buffer.BlockCopy(frame.Bgra, ((top + y * step) * frame.Width + left + x * step) * 4, pixels, (y * scaledWidth + x) * 4, 4);
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, scaledWidth, scaledHeight, BitmapAlphaMode.Ignore);
        var result = await engine.RecognizeAsync(bitmap).AsTask(token);
        var words = result.Lines.SelectMany(line => line.Words).Select(w => new ScreenWord(w.Text, new NormalizedRect(
            (left + w.BoundingRect.X * step) / frame.Width, (top + w.BoundingRect.Y * step) / frame.Height,
            w.BoundingRect.Width * step / frame.Width, w.BoundingRect.Height * step / frame.Height)));
        return new ScreenText(string.Join('\n', result.Lines.Select(line => line.Text)), [.. words]);
    }
}
