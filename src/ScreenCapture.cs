using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelreRen;

/// <summary>Reads back what the screen shows, for the screen simulator's probes.</summary>
public static class ScreenCapture
{
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint op);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr item);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// The share (0–1) of the screen area, in device-independent units, whose pixels are within
    /// the tolerance of the colour on each channel.
    /// </summary>
    public static double Share(Window window, Rect area, Color color, int tolerance)
    {
        var device = Rect.Transform(area, PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice ?? Matrix.Identity);
        int x = (int)Math.Round(device.X), y = (int)Math.Round(device.Y), w = (int)Math.Round(device.Width), h = (int)Math.Round(device.Height);
        if (w <= 0 || h <= 0) return 0;
        IntPtr screen = GetDC(IntPtr.Zero), memory = CreateCompatibleDC(screen), bitmap = CreateCompatibleBitmap(screen, w, h);
        try
        {
            var previous = SelectObject(memory, bitmap);
            // SRCCOPY | CAPTUREBLT: without CAPTUREBLT the layered windows (the drawing layer, the
            // bubble) are left out of the copy.
            BitBlt(memory, 0, 0, w, h, screen, x, y, 0x00CC0020 | 0x40000000);
            SelectObject(memory, previous);
            var shot = new FormatConvertedBitmap(Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()), PixelFormats.Bgra32, null, 0);
            var pixels = new byte[w * h * 4];
            shot.CopyPixels(pixels, w * 4, 0);
            int matching = 0;
            for (int i = 0; i < pixels.Length; i += 4)
                if (Math.Abs(pixels[i] - color.B) <= tolerance && Math.Abs(pixels[i + 1] - color.G) <= tolerance && Math.Abs(pixels[i + 2] - color.R) <= tolerance) matching++;
            return (double)matching / (w * h);
        }
        finally { DeleteObject(bitmap); DeleteDC(memory); ReleaseDC(IntPtr.Zero, screen); }
    }
}
