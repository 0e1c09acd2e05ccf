/*
 * Finds top-level windows and answers questions about them through user32 calls. List gives the
 * candidate CaptureWindow records; the game's record is then matched by process name or title,
 * restored or brought in front. Foreground tests decide whether what is on screen is the game or
 * this app. TryClientBounds gives the client area in screen pixels, which WindowCapture crops to
 * and which callers treat as null when the window is gone or minimized.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
namespace Soltanix.Windows;

public sealed record CaptureWindow(nint Handle, string Title, string ProcessName)
{
    public override string ToString() => Title;
}

public readonly record struct ScreenRect(int Left, int Top, int Width, int Height);

public static class WindowCatalog
{
    /// <summary>Visible, titled top-level windows of other processes; minimized ones only when asked.</summary>
    public static CaptureWindow[] List(bool includeMinimized)
    {
        var windows = new List<CaptureWindow>();
        int own = Environment.ProcessId;
        EnumWindows((handle, _) =>
        {
            // Invisible windows, owned windows such as dialogs, and minimized ones unless asked
            // are skipped; returning true keeps the enumeration going.
            if (!IsWindowVisible(handle) || GetWindow(handle, GW_OWNER) != 0 || (!includeMinimized && IsIconic(handle))) return true;
            int length = GetWindowTextLength(handle);
            if (length == 0) return true;
            // One extra character leaves room for the terminating null that GetWindowText writes.
            var title = new StringBuilder(length + 1);
            GetWindowText(handle, title, title.Capacity);
            GetWindowThreadProcessId(handle, out int pid);
            // This app's own windows are left out so they are never offered as capture targets.
            if (pid == own) return true;
            string process;
            try { using var p = Process.GetProcessById(pid); process = p.ProcessName; }
            catch (ArgumentException) { return true; } // exited while listing
            windows.Add(new(handle, title.ToString(), process));
            return true;
        }, 0);
        return [.. windows];
    }

    /// <summary>
    /// Either a process name containing EZ2ON or a title starting with it matches, both
    /// case-insensitively.
    /// </summary>
    public static bool IsEz2onGame(CaptureWindow window) =>
        window.ProcessName.Contains("EZ2ON", StringComparison.OrdinalIgnoreCase) ||
        window.Title.StartsWith("EZ2ON", StringComparison.OrdinalIgnoreCase);

    /// <summary>Un-minimizes the game; true when its window is there and showing.</summary>
    public static bool RestoreEz2on(CaptureWindow game)
    {
        if (!IsWindow(game.Handle)) return false;
        if (IsIconic(game.Handle)) ShowWindow(game.Handle, SW_RESTORE);
        // Checked again because restoring can fail, in which case the window is still minimized.
        return !IsIconic(game.Handle);
    }

    /// <summary>Brings the game in front; Windows may refuse when this app is not the foreground one.</summary>
    public static bool ActivateEz2on(CaptureWindow game) =>
        RestoreEz2on(game) && (SetForegroundWindow(game.Handle) || IsForeground(game.Handle));

    public static bool IsForeground(nint handle)
    {
        var front = GetForegroundWindow();
        // A foreground window whose root owner is the target, such as the game's own dialog, also
        // counts as the target being in front.
        return front != 0 && (front == handle || GetAncestor(front, GA_ROOTOWNER) == handle);
    }

    /// <summary>Any window of this process counts (dialogs, review windows), not only the given one.</summary>
    public static bool IsApplicationForeground(nint appHandle)
    {
        var front = GetForegroundWindow();
        if (front == 0) return false;
        GetWindowThreadProcessId(front, out int pid);
        // The process id check lets any of this app's windows count, while the handle check covers
        // appHandle itself.
        return front == appHandle || pid == Environment.ProcessId;
    }

    public static ScreenRect ClientBounds(nint handle) =>
        TryClientBounds(handle) ?? throw new InvalidOperationException("게임 창을 찾을 수 없습니다. 창이 닫히거나 최소화되지 않았는지 확인하세요.");

    /// <summary>Client area in screen pixels; null when the window is gone, minimized or empty.</summary>
    internal static ScreenRect? TryClientBounds(nint handle)
    {
        // GetClientRect's rectangle starts at 0,0, so Right and Bottom are the client width and
        // height.
        if (!IsWindow(handle) || IsIconic(handle) || !GetClientRect(handle, out var rect)) return null;
        var origin = new Point();
        // ClientToScreen on the 0,0 point gives the client origin: a 1280x720 client at screen
        // 100,50 becomes ScreenRect(100, 50, 1280, 720).
        if (!ClientToScreen(handle, ref origin) || rect.Right <= 0 || rect.Bottom <= 0) return null;
        return new ScreenRect(origin.X, origin.Y, rect.Right, rect.Bottom);
    }

    const int SW_RESTORE = 9, GW_OWNER = 4, GA_ROOTOWNER = 3;
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct Point { public int X, Y; }
    delegate bool EnumProc(nint handle, nint data);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc proc, nint data);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint handle);
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint handle);
    [DllImport("user32.dll")] static extern bool IsIconic(nint handle);
    [DllImport("user32.dll")] static extern nint GetWindow(nint handle, int command);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint handle, int flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(nint handle);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(nint handle, StringBuilder text, int max);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint handle, out int processId);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint handle, int command);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint handle);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool GetClientRect(nint handle, out Rect rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(nint handle, ref Point point);
}
