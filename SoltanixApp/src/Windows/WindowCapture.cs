/*
 * Crops desktop-duplication updates of the monitor showing one window down to that window's client
 * area and hands them out as BGRA VideoFrame copies with a QPC timestamp. Create opens a device
 * and duplication for the output under the window. Each Next first reopens when the window has
 * changed monitors or a lost duplication was closed. It then acquires one update, skips
 * cursor-only, background and too-early ones, and copies the clipped area through a reused staging
 * texture. Close frees staging, duplication and device together, so an instance can be reopened
 * many times.
 */
using System.Runtime.InteropServices;
using Soltanix.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
namespace Soltanix.Windows;

/// <summary>The window's client area through DXGI desktop duplication of the output that shows it.
/// Whatever covers the window is captured too, hence the optional foreground requirement.</summary>
public sealed class WindowCapture : IDisposable
{
    public const string PreferredBackend = "DesktopDuplication";
    readonly nint target;
    readonly QpcClock clock;
    readonly bool requireForeground;
    ID3D11Device? device;
    IDXGIOutputDuplication? duplication;
    ID3D11Texture2D? staging;
    nint monitor;
    int outputLeft, outputTop, outputRight, outputBottom;
    bool delivered;

    WindowCapture(nint target, QpcClock clock, bool requireForeground) { this.target = target; this.clock = clock; this.requireForeground = requireForeground; }

    public static WindowCapture Create(nint target, QpcClock clock, bool requireForeground)
    {
        var capture = new WindowCapture(target, clock, requireForeground);
        // When Open throws after creating a device, Dispose frees it before the exception goes on,
        // so a failed Create holds no COM objects.
        try { capture.Open(); return capture; }
        catch { capture.Dispose(); throw; }
    }

    void Open()
    {
        // Reopening first drops the old objects; delivered is reset so the first update after
        // reopening is never taken as cursor-only.
        Close();
        monitor = MonitorFromWindow(target, MONITOR_DEFAULTTONEAREST);
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Every adapter and each of its outputs is tried until one shows the window's monitor; the
        // device is made on that adapter so it can duplicate that output.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            using (adapter)
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    using (output)
                    {
                        var description = output.Description;
                        if (description.Monitor != monitor) continue;
                        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null, out device).CheckError();
                        using var output1 = output.QueryInterface<IDXGIOutput1>();
                        duplication = output1.DuplicateOutput(device);
                        (outputLeft, outputTop) = (description.DesktopCoordinates.Left, description.DesktopCoordinates.Top);
                        (outputRight, outputBottom) = (description.DesktopCoordinates.Right, description.DesktopCoordinates.Bottom);
                        return;
                    }
        throw new InvalidOperationException("게임 창이 있는 화면을 찾지 못했습니다.");
    }

    /// <summary>The next desktop update cropped to the window's client area; null on timeout, when nothing usable changed
    /// or when it was presented before notBeforeMs (skipped without the copy).</summary>
    public VideoFrame? Next(int timeoutMs, double notBeforeMs = double.NegativeInfinity)
    {
        // The window moved to another screen, or the last duplication was lost: duplicate the output that shows it now.
        if (duplication is null || MonitorFromWindow(target, MONITOR_DEFAULTTONEAREST) != monitor) Open();
        var result = duplication!.AcquireNextFrame((uint)timeoutMs, out var info, out var resource);
        if (result == Vortice.DXGI.ResultCode.WaitTimeout) return null;
        // Returning null here leaves duplication unset, so the next call opens it again.
        if (result == Vortice.DXGI.ResultCode.AccessLost) { Close(); return null; } // mode change or secure desktop
        result.CheckError();
        try
        {
            // A cursor-only update carries no new image once one frame has been given.
            if (delivered && info.LastPresentTime == 0) return null;
            // Every return after a successful acquire, null ones included, passes through the
            // finally that releases the frame.
            if (requireForeground && !WindowCatalog.IsForeground(target)) return null;
            if (WindowCatalog.TryClientBounds(target) is not { } bounds) return null;
            // Clips to the output: a window at Left -100, Width 800 on an output spanning 0..1920
            // gives left 0 and width min(700, 1920) - 0 = 700.
            int left = Math.Max(bounds.Left, outputLeft), top = Math.Max(bounds.Top, outputTop);
            int width = Math.Min(bounds.Left + bounds.Width, outputRight) - left, height = Math.Min(bounds.Top + bounds.Height, outputBottom) - top;
            if (width <= 0 || height <= 0) return null;
            // Without a present time, such as a cursor-only first update, the clock's current
            // reading stands in.
            long qpc = info.LastPresentTime > 0 ? info.LastPresentTime : clock.Now();
            if (clock.ToMs(qpc) < notBeforeMs) { delivered = true; return null; } // as if given, for the cursor-only check
            using var texture = resource.QueryInterface<ID3D11Texture2D>();
            using var context = device!.ImmediateContext; // each get adds a COM reference
            var copy = Staging(width, height);
            context.CopySubresourceRegion(copy, 0, 0, 0, 0, texture, 0,
                new Vortice.Mathematics.Box(left - outputLeft, top - outputTop, 0, left - outputLeft + width, top - outputTop + height, 1));
            // Mapped rows can be padded past width * 4 bytes (RowPitch), so rows are copied one at
            // a time into a tightly packed buffer.
            var pixels = new byte[width * height * 4];
            var mapped = context.Map(copy, 0, MapMode.Read);
            try
            {
                for (int y = 0; y < height; y++)
                    Marshal.Copy(mapped.DataPointer + (nint)(y * mapped.RowPitch), pixels, y * width * 4, width * 4);
            }
            finally { context.Unmap(copy, 0); }
            delivered = true;
            // AccumulatedFrames may be 0, so at least 1 is reported.
            return new VideoFrame(width, height, pixels, clock.ToMs(qpc), qpc, Math.Max(1, (int)info.AccumulatedFrames));
        }
        finally
        {
            resource.Dispose();
            duplication.ReleaseFrame();
        }
    }

    ID3D11Texture2D Staging(int width, int height)
    {
        // The staging texture is kept while the cropped size stays the same and remade only when
        // the window's client size changes.
        if (staging is not null && staging.Description.Width == width && staging.Description.Height == height) return staging;
        staging?.Dispose();
        return staging = device!.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read
        });
    }

    void Close()
    {
        staging?.Dispose(); staging = null;
        duplication?.Dispose(); duplication = null;
        device?.Dispose(); device = null;
        delivered = false;
    }

    public void Dispose() => Close();

    const uint MONITOR_DEFAULTTONEAREST = 2;
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint handle, uint flags);
}
