/*
 * Builds a borderless, topmost, non-activating floating dial: every annotation tool plus six
 * action keys are laid out as round buttons on a circle around a centre button, with a resize
 * handle beside them. Button clicks are not acted on here; they raise Command with the key, and
 * drags, resizes and wheel steps go through AfterMove, which clamps the window to its monitor's
 * work area and then raises GeometryChanged. Scaling applies one ScaleTransform to the canvas and
 * resizes the window to match, keeping the dial's centre fixed. Once the native handle exists, the
 * window gets tool-window and no-activate styles plus capture exclusion, and a one-second timer
 * re-asserts topmost while it is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace TelreRen;

/// <summary>A floating control to draw over the screen: ring of tools + centre button.</summary>
public sealed class ToolDialWindow : Window
{
    private const double Radius = 92;   // subtle ring
    private const double ButtonSize = 40;
    private const double Centre = 58;    // subtle centre button
    /// <summary>
    /// This canvas holds every child; its LayoutTransform is `zoom`, so scaling it enlarges the
    /// whole dial at once.
    /// </summary>
    private readonly Canvas surface = new();
    /// <summary>
    /// Maps each key to its button for ShowState; if a key appeared twice, the later button would
    /// win here.
    /// </summary>
    private readonly Dictionary<string, Border> buttons = new();
    private readonly List<UIElement> ring = new();   // buttons hidden when collapsed
    private readonly Border centre;
    /// <summary>
    /// Holds a transparency percentage restricted by the setter to 0, 50, 80 or 90. It starts at 0,
    /// which leaves the dial fully opaque when idle.
    /// </summary>
    private int transparency;
    /// <summary>
    /// These are the bounds SetScale clamps to.
    /// </summary>
    public const double MinScale = 0.6, MaxScale = 1.8;
    /// <summary>
    /// Raised only through AfterMove. PlaceAt, PlaceDefault and SetScale on their own do not raise
    /// it.
    /// </summary>
    public event Action? GeometryChanged;
    /// <summary>True when screen sharing/capture and screenshots exclude this control.</summary>
    public bool HiddenFromCapture { get; private set; }
    public event Action<string>? Command; // tool id | "color" | "undo" | "clear" | "bubble" | "opacity" | "hide"

    /// <summary>
    /// This is a read-only view of the current scale factor; it changes only through SetScale.
    /// </summary>
    public new double Scale => scale;
    private bool expanded = true;
    private double scale = 1.0;   // "zoom" of the control
    private readonly ScaleTransform zoom = new(1, 1);
    /// <summary>
    /// This is the unscaled edge length: 92·2 + 40 + 12 = 236.
    /// </summary>
    private readonly double side;
    private readonly Border resizer;
    /// <summary>
    /// These hold the pointer's screen position and the scale at the moment a resize drag began.
    /// </summary>
    private Point dragStart;
    private double dragScale;

    public ToolDialWindow()
    {
        Title = L.T("TelreRen · Herramientas", "TelreRen · Tools");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        // With these constants this gives 236 units, so buttons on a radius-92 circle plus half a
        // button each side fit with 6 units to spare.
        side = Radius * 2 + ButtonSize + 12;   // ring + centre always fit
        Width = Height = side;
        surface.Width = surface.Height = side;
        surface.LayoutTransform = zoom;
        Content = surface;

        string[] tools = [.. AnnotationTools.All, "color", "undo", "clear", "bubble", "opacity", "hide"];
        for (int i = 0; i < tools.Length; i++)
        {
            // The angle steps by 2π/n from −π/2. Screen y grows downward, so i=0 sits at the top
            // and the buttons run clockwise; with 12 buttons, i=3 lands at angle 0, on the right.
            double angle = -Math.PI / 2 + i * 2 * Math.PI / tools.Length;   // start at the top
            var b = MakeButton(tools[i], ButtonSize, Tip(tools[i]));
            // Subtracting half a button puts each button's centre on the circle. The top button,
            // for example, gets left 118−20=98 and top 118−92−20=6.
            Canvas.SetLeft(b, side / 2 + Radius * Math.Cos(angle) - ButtonSize / 2);
            Canvas.SetTop(b, side / 2 + Radius * Math.Sin(angle) - ButtonSize / 2);
            surface.Children.Add(b);
            ring.Add(b);
            buttons[tools[i]] = b;
        }

        // Central "G" button — click toggles open/closed; drag to move the whole app.
        centre = new Border
        {
            Width = Centre, Height = Centre,
            CornerRadius = new CornerRadius(Centre / 2),
            Background = new SolidColorBrush(Color.FromRgb(0xF2, 0x56, 0x0A)),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
            Effect = new DropShadowEffect { ShadowDepth = 2, BlurRadius = 10, Opacity = 0.45 },
            Cursor = Cursors.SizeAll,
            ToolTip = L.T("Clic: abrir o cerrar · Arrastra para mover", "Click: open or close · Drag to move"),
            Child = new TextBlock
            {
                Text = "G", FontSize = 26, FontWeight = FontWeights.Black, Foreground = Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        // This centres the 58-unit button in the 236 square, with its top-left at 89.
        Canvas.SetLeft(centre, side / 2 - Centre / 2);
        Canvas.SetTop(centre, side / 2 - Centre / 2);
        surface.Children.Add(centre);
        // DragMove returns only after the button is released. A position change under 4 units on
        // both axes counts as a click; anything larger counts as a drag. The
        // InvalidOperationException that DragMove throws when the left button is no longer down is
        // swallowed, so the click check still runs.
        centre.MouseLeftButtonDown += (_, e) =>
        {
            var before = new Point(Left, Top);
            try { DragMove(); } catch (InvalidOperationException) { }
            if (Math.Abs(Left - before.X) < 4 && Math.Abs(Top - before.Y) < 4)
                SetExpanded(!expanded);            // plain click → collapse / expand
            else
                AfterMove();                       // it was a drag
            e.Handled = true;
        };
        MouseWheel += (_, e) => { Wheel(e.Delta); e.Handled = true; };

        // Small resize handle — drag it to make the whole control bigger or smaller, like a gauge.
        resizer = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromRgb(0xF2, 0x56, 0x0A)),
            BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5),
            Effect = new DropShadowEffect { ShadowDepth = 1.5, BlurRadius = 6, Opacity = 0.45 },
            Cursor = Cursors.SizeNWSE,
            ToolTip = L.T("Arrastra para agrandar o achicar el control (se recuerda)", "Drag to make the control bigger or smaller (it is remembered)"),
            Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M7,17 L17,7 M7,17 L7,12 M7,17 L12,17 M17,7 L12,7 M17,7 L17,12"),
                Stroke = Brushes.White, StrokeThickness = 2, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, Width = 16, Height = 16, Stretch = Stretch.Uniform,
            },
        };
        // rs = 118 + 99 − 14 = 203, so the 28-unit handle spans 203–231 inside 236. Its centre is
        // about 140 units from the dial's centre, beyond the ring's outer edge at 112.
        double rs = side / 2 + 99 - 14;   // lower-right, clear of the ring
        Canvas.SetLeft(resizer, rs); Canvas.SetTop(resizer, rs);
        surface.Children.Add(resizer);
        ring.Add(resizer);
        // Capturing the mouse keeps MouseMove arriving even when the pointer leaves the small
        // handle.
        resizer.MouseLeftButtonDown += (_, e) =>
        {
            dragStart = ScreenPoint(e); dragScale = scale; resizer.CaptureMouse(); e.Handled = true;
        };
        resizer.MouseMove += (_, e) =>
        {
            if (!resizer.IsMouseCaptured) return;
            var p = ScreenPoint(e);
            // The drag uses the average of the x and y offsets in screen units, because the window
            // resizes under the pointer and window-relative positions would drift. Dragging 59
            // right and 59 down gives 59/118 = +0.5 scale; dragging up-left shrinks the dial.
            double good = ((p.X - dragStart.X) + (p.Y - dragStart.Y)) / 2;
            SetScale(dragScale + good / (side / 2));
        };
        resizer.MouseLeftButtonUp += (_, e) =>
        {
            if (!resizer.IsMouseCaptured) return;
            // Clamping and the GeometryChanged notice happen once, on release, not on every move.
            resizer.ReleaseMouseCapture(); AfterMove(); e.Handled = true;
        };

        // Clearly visible while you work; fades to the chosen transparency when idle.
        MouseEnter += (_, _) => Hover(true);
        MouseLeave += (_, _) => Hover(false);

        // SourceInitialized is the first point where the HWND exists. The ScreenWindows helpers
        // return early on a zero handle, so calling them earlier would do nothing.
        // HiddenFromCapture stays false if the exclusion did not take.
        SourceInitialized += (_, _) =>
        {
            ScreenWindows.AddStyle(this, ScreenWindows.WS_EX_TOOLWINDOW | ScreenWindows.WS_EX_NOACTIVATE);
            HiddenFromCapture = ScreenWindows.ExcludeFromCapture(this);
        };
        // This timer re-pins the window to the topmost band every second. It starts on Loaded and
        // stops on Closed so it does not tick against a closed window.
        var keepOnTop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        keepOnTop.Tick += (_, _) => ScreenWindows.KeepOnTop(this);
        Loaded += (_, _) => keepOnTop.Start();
        Closed += (_, _) => keepOnTop.Stop();
    }

    /// <summary>
    /// Tool ids that are not one of the six action keys fall back to AnnotationTools.Label.
    /// </summary>
    private static string Tip(string key) => key switch
    {
        "color" => L.T("Color de la herramienta (clic para cambiar)", "Tool colour (click to change)"),
        "undo" => L.T("Deshacer el último dibujo", "Undo the last drawing"),
        "clear" => L.T("Borrar todos los dibujos", "Clear every drawing"),
        "bubble" => L.T("Mostrar u ocultar la burbuja de cámara", "Show or hide the camera bubble"),
        "opacity" => L.T("Transparencia del control: 0 %, 50 %, 80 %, 90 %", "Control transparency: 0%, 50%, 80%, 90%"),
        "hide" => L.T("Ocultar este control (se abre de nuevo desde TelreRen)", "Hide this control (open it again from TelreRen)"),
        _ => AnnotationTools.Label(key),
    };

    /// <summary>
    /// Builds one round button. Command fires on button-up, and the button-down is marked handled
    /// so the press is consumed by the button itself.
    /// </summary>
    private Border MakeButton(string key, double size, string tip)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = AnnotationTools.Icon(key), Stroke = Brushes.White, StrokeThickness = 1.8,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Width = 22, Height = 22, Stretch = Stretch.Uniform,
        };
        var b = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(Color.FromArgb(0xEB, 0x14, 0x1B, 0x25)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x78, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1.5),
            Child = path, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip,
            Effect = new DropShadowEffect { ShadowDepth = 1.5, BlurRadius = 8, Opacity = 0.4 },
        };
        b.MouseLeftButtonUp += (_, e) => { Command?.Invoke(key); e.Handled = true; };
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        return b;
    }

    /// <summary>Keep the control on its screen, then report the change.</summary>
    private void AfterMove() { KeepInside(); GeometryChanged?.Invoke(); }

    /// <summary>Mouse wheel over the control resizes it.</summary>
    public void Wheel(int delta) { SetScale(scale + (delta > 0 ? 0.1 : -0.1)); AfterMove(); }

    private bool hovered;
    /// <summary>
    /// The dial is fully opaque while the pointer is over it; otherwise its opacity is 1 −
    /// transparency/100, so a transparency of 80 gives 0.2.
    /// </summary>
    public void Hover(bool over) { hovered = over; Opacity = over ? 1 : 1 - transparency / 100.0; }

    /// <summary>True while the ring of tools is showing.</summary>
    public bool Expanded => expanded;

    /// <summary>Toggle the ring of tools; the G button stays so the control can be reopened.</summary>
    public void ToggleRing() { SetExpanded(!expanded); }

    /// <summary>Move the control to a relative position (0-1, 0-1) for the screen simulator.</summary>
    public void SimulateMove(double x, double y)
    {
        // This puts the dial's centre at the given fraction of the work area. Unlike PlaceAt, it
        // goes through AfterMove and so raises GeometryChanged.
        var work = CameraBubbleWindow.MonitorRects(this).Work;
        Left = work.Left + x * work.Width - Width / 2;
        Top = work.Top + y * work.Height - Height / 2;
        AfterMove();
    }

    /// <summary>
    /// The delta is added to the current scale and then clamped by SetScale.
    /// </summary>
    public void SimulateResize(double delta) { SetScale(scale + delta); AfterMove(); }

    /// <summary>Press a control button, exactly like clicking it.</summary>
    public void Press(string key) => Command?.Invoke(key);

    /// <summary>Tools ring open/closed (the G button stays so it can always be reopened).</summary>
    public void SetExpanded(bool open)
    {
        // The centre button is not in `ring`, so it stays visible and can reopen the dial. The
        // resize handle is in `ring` and hides with the buttons.
        expanded = open;
        foreach (var el in ring) el.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Pointer position on the screen, in device-independent units.</summary>
    private Point ScreenPoint(System.Windows.Input.MouseEventArgs e) =>
        PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
            .Transform(PointToScreen(e.GetPosition(this))) ?? PointToScreen(e.GetPosition(this));

    /// <summary>Scale the whole dial (1 = default). Grows/shrinks without moving its centre.</summary>
    public void SetScale(double value)
    {
        // NaN or infinite input falls back to 1 before clamping; 2.5 becomes 1.8 and 0.3 becomes
        // 0.6.
        double s = Math.Clamp(double.IsFinite(value) ? value : 1.0, MinScale, MaxScale);
        // The centre is read before Width changes. Left and Top can be NaN before the window is
        // positioned, which is why the check below guards the move.
        double cx = Left + Width / 2, cy = Top + Height / 2;   // keep the centre in place
        scale = s;
        zoom.ScaleX = zoom.ScaleY = s;
        // The window edge follows the zoom, so a scale of 1.5 gives 354.
        Width = Height = side * s;
        if (double.IsFinite(cx) && double.IsFinite(cy)) { Left = cx - Width / 2; Top = cy - Height / 2; }
    }

    /// <summary>Centre of the dial as a 0–1 fraction of its screen, for agents and the simulator.</summary>
    public (double X, double Y) Position()
    {
        // Returns the dial's centre as a fraction of the work area, clamped to 0–1. With a work
        // area 1920 wide starting at 0 and a centre at x=960, X is 0.5.
        var work = CameraBubbleWindow.MonitorRects(this).Work;
        return (Math.Clamp((Left + Width / 2 - work.Left) / work.Width, 0, 1),
                Math.Clamp((Top + Height / 2 - work.Top) / work.Height, 0, 1));
    }

    /// <summary>Place the dial at a 0–1 fraction of its screen; `KeepInside` keeps it on that screen.</summary>
    public void PlaceAt(double x, double y)
    {
        // This does the same placement as SimulateMove, but it only clamps and raises no
        // GeometryChanged.
        var work = CameraBubbleWindow.MonitorRects(this).Work;
        Left = work.Left + x * work.Width - Width / 2;
        Top = work.Top + y * work.Height - Height / 2;
        KeepInside();
    }

    /// <summary>
    /// A button is highlighted when its key is the chosen one; the bubble button is also
    /// highlighted whenever bubbleOn is true. Inactive buttons get back the colours MakeButton gave
    /// them.
    /// </summary>
    public void ShowState(string chosen, Color color, bool bubbleOn)
    {
        var on = new SolidColorBrush(Color.FromRgb(0xF2, 0x56, 0x0A));
        foreach (var (key, b) in buttons)
        {
            bool active = key == chosen || (key == "bubble" && bubbleOn);
            b.Background = active ? on : new SolidColorBrush(Color.FromArgb(0xEB, 0x14, 0x1B, 0x25));
            b.BorderBrush = active ? Brushes.White : new SolidColorBrush(Color.FromArgb(0x78, 0xFF, 0xFF, 0xFF));
        }
        // "color" is always one of the built keys, so this lookup finds a button. Its icon is
        // filled with the current colour.
        if (buttons["color"].Child is System.Windows.Shapes.Path sw) { sw.Fill = new SolidColorBrush(color); sw.Stroke = Brushes.White; }
    }

    // Transparency levels set by the opacity button: 0, 50, 80 or 90 percent.
    public int Transparency
    {
        get => transparency;
        set
        {
            // Any value other than 50, 80 or 90 becomes 0, so 70 is stored as 0.
            transparency = value is 50 or 80 or 90 ? value : 0;
            // Both the live IsMouseOver and the hovered flag are checked, so a change made while
            // the pointer is over the dial does not dim it.
            Opacity = IsMouseOver || hovered ? 1 : 1 - transparency / 100.0;
        }
    }

    /// <summary>
    /// This places the dial 12 units from the work area's right edge, centred vertically. It
    /// neither clamps nor raises GeometryChanged.
    /// </summary>
    public void PlaceDefault()
    {
        var work = CameraBubbleWindow.MonitorRects(this).Work;
        Left = work.Right - Width - 12;
        Top = work.Top + (work.Height - Height) / 2;
    }

    public void KeepInside()
    {
        // Math.Max keeps the upper bound at or above the lower one when the dial is larger than
        // the work area, so Math.Clamp does not throw and the dial pins to the left or top edge.
        var work = CameraBubbleWindow.MonitorRects(this).Work;   // this control's screen
        Left = Math.Clamp(Left, work.Left, Math.Max(work.Left, work.Right - Width));
        Top = Math.Clamp(Top, work.Top, Math.Max(work.Top, work.Bottom - Height));
    }

    public bool Inside()
    {
        var work = CameraBubbleWindow.MonitorRects(this).Work;
        // One unit of slack on each edge tolerates rounding after scaling or DPI conversion.
        return Left >= work.Left - 1 && Top >= work.Top - 1 && Left + Width <= work.Right + 1 && Top + Height <= work.Bottom + 1;
    }
}
