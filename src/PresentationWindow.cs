using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TelreRen;

/// <summary>Maximized presentation surface. Keeps the aspect ratio and shows a notice
/// when captured frames stop arriving.</summary>
public sealed class PresentationWindow : Window
{
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock reconnect = new()
    {
        // Shown when the projected image pauses, so the room is not left staring at a frozen frame.
        Text = L.T("Reconectando imagen…", "Reconnecting image…"),
        Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromArgb(190, 20, 25, 35)),
        Padding = new Thickness(12, 6, 12, 6),
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
        Visibility = Visibility.Collapsed
    };
    private readonly DispatcherTimer watchdog = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private long lastFrame;
    private WriteableBitmap? rawImage;
    public long RawFrames { get; private set; }
    public long FramesShown { get; private set; }
    public int FrameWidth => (image.Source as BitmapSource)?.PixelWidth ?? 0;
    public int FrameHeight => (image.Source as BitmapSource)?.PixelHeight ?? 0;

    public PresentationWindow()
    {
        Title = L.T("TelreRen · Presentación", "TelreRen · Presentation");
        Width = 1000; Height = 610; MinWidth = 480; MinHeight = 300;
        WindowState = WindowState.Maximized;
        Background = Brushes.Black;
        Grid root = new();
        root.Children.Add(image);
        root.Children.Add(reconnect);
        Content = root;
        KeyDown += (_, e) =>
        {
            // WindowStyle None means full screen, so Escape only leaves full screen and never
            // enters it, while F11 toggles both ways.
            bool fullScreen = WindowStyle == WindowStyle.None;
            if (e.Key == Key.F11 || (e.Key == Key.Escape && fullScreen))
            {
                // The state goes to Normal and back to Maximized so that the new style is applied
                // to a maximized window that may otherwise keep its old bounds.
                WindowState = WindowState.Normal;
                WindowStyle = fullScreen ? WindowStyle.SingleBorderWindow : WindowStyle.None;
                ResizeMode = fullScreen ? ResizeMode.CanResize : ResizeMode.NoResize;
                WindowState = WindowState.Maximized;
            }
        };
        // The notice appears only after at least one frame has been shown and more than 3 seconds
        // pass without another one; a 250 ms tick means it may show up to about 3.25 s after the
        // last frame.
        watchdog.Tick += (_, _) => reconnect.Visibility = FramesShown > 0 && Stopwatch.GetElapsedTime(lastFrame).TotalSeconds > 3 ? Visibility.Visible : Visibility.Collapsed;
        watchdog.Start();
        Closed += (_, _) => watchdog.Stop();
    }

    public void Present(BitmapSource source)
    {
        // Each frame hides the reconnect notice straight away instead of waiting for the next
        // watchdog tick.
        image.Source = source; lastFrame = Stopwatch.GetTimestamp(); FramesShown++; reconnect.Visibility = Visibility.Collapsed;
    }

    /// <summary>Raw path: blends the watermark when requested and writes the pixels into a
    /// reused bitmap.</summary>
    public void PresentRaw(byte[] pixels, int width, int height, bool watermark)
    {
        // The bitmap is reused while the size stays the same and recreated only when the width or
        // height changes.
        if (rawImage is null || rawImage.PixelWidth != width || rawImage.PixelHeight != height)
            rawImage = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        // This runs on the UI thread, so a mark not yet drawn for this size is drawn here first.
        if (watermark && !BrandWatermark.Ready(width, height)) BrandWatermark.Prepare(width, height);
        // The watermark is blended into the caller's array in place, so the caller's pixels
        // change.
        if (watermark) BrandWatermark.BlendRaw(pixels, width, height);
        // The stride width * 4 assumes tightly packed Bgra32 rows, so pixels must hold at least
        // width * height * 4 bytes.
        rawImage.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        Present(rawImage); RawFrames++;
    }
}
