using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace TelreRen;

/// <summary>
/// The Win32 window styles TelreRen's control relies on. The dial runs them at
/// creation.
/// </summary>
public static class ScreenWindows
{
    /// <summary>
    /// Index -20 selects the extended style.
    /// </summary>
    private const int GWL_EXSTYLE = -20;

    // ExStyle values
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_LAYERED = 0x80000;
    public const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

    // Screen sharing / capture exclusion (Windows 10 2004+): the window keeps
    // rendering in the user's session but is left out of screen captures and
    // recordings.
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    [DllImport("user32.dll", EntryPoint = "GetWindowDisplayAffinity")]
    private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint affinity);

    private static IntPtr Handle(Window w) => new WindowInteropHelper(w).Handle;

    public static void AddStyle(Window w, int style)
    {
        var h = Handle(w);
        // With no handle yet there is no window to change, so the call does nothing.
        if (h == IntPtr.Zero) return;
        // OR-ing with the current value adds the new bits and keeps every existing style.
        SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | style);
    }

    public static void RemoveStyle(Window w, int style)
    {
        var h = Handle(w);
        if (h == IntPtr.Zero) return;
        // Only the given bits are cleared; all others stay.
        SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) & ~style);
    }

    /// <summary>Borderless, transparent and always on top, floating over the presented app without taking focus.</summary>
    public static void Float(Window w)
    {
        w.WindowStyle = WindowStyle.None; w.AllowsTransparency = true; w.Background = System.Windows.Media.Brushes.Transparent;
        w.ResizeMode = ResizeMode.NoResize; w.Topmost = true; w.ShowInTaskbar = false; w.ShowActivated = false;
    }

    public static void KeepOnTop(Window w)
    {
        var h = Handle(w);
        if (h == IntPtr.Zero) return;
        // -1 is HWND_TOPMOST, placing the window above all non-topmost windows without moving,
        // sizing or activating it.
        SetWindowPos(h, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); // NOSIZE|NOMOVE|NOACTIVATE
    }

    /// <summary>
    /// Mark the window excluded from screen sharing / capture. Returns whether it
    /// took. On Windows older than 10 2004 the API no-ops and the window stays
    /// visible in shares.
    /// </summary>
    public static bool ExcludeFromCapture(Window w)
    {
        var h = Handle(w);
        // The affinity is read back so the result reports what Windows actually applied, not
        // merely that the call returned true.
        return h != IntPtr.Zero
            && SetWindowDisplayAffinity(h, WDA_EXCLUDEFROMCAPTURE)
            && GetWindowDisplayAffinity(h, out var value)
            && value == WDA_EXCLUDEFROMCAPTURE;
    }
}
