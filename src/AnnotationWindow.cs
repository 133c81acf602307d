using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace TelreRen;

/// <summary>
/// The transparent drawing layer over the screen. While no tool is on, clicks pass through it to
/// the windows below and only the drawings stay visible.
/// </summary>
public sealed class AnnotationWindow : Window
{
    private readonly Canvas canvas = new();
    private readonly List<Path> shapes = new();
    private string? tool;
    private Color color;
    private Path? current;          // the shape being drawn, not yet counted
    private readonly List<Point> points = new();

    /// <summary>Right-click asks to end the tool; the owner turns it off.</summary>
    public event Action? ToolEnded;
    public int Count => shapes.Count;
    public bool ClickThrough { get; private set; } = true;

    public AnnotationWindow()
    {
        Title = L.T("TelreRen · Dibujo", "TelreRen · Drawing");
        ScreenWindows.Float(this);
        Content = canvas;
        // No-activate keeps the presented app focused while drawing over it; the layer starts
        // click-through because no tool is on yet.
        SourceInitialized += (_, _) => ScreenWindows.AddStyle(this, ScreenWindows.WS_EX_TOOLWINDOW | ScreenWindows.WS_EX_NOACTIVATE | (ClickThrough ? ScreenWindows.WS_EX_TRANSPARENT : 0));
        MouseLeftButtonDown += (_, e) => { if (tool is null) return; Begin(e.GetPosition(canvas)); CaptureMouse(); e.Handled = true; };
        MouseMove += (_, e) => { if (current is not null && IsMouseCaptured) Extend(e.GetPosition(canvas)); };
        MouseLeftButtonUp += (_, e) => { if (current is null) return; ReleaseMouseCapture(); Finish(); e.Handled = true; };
        MouseRightButtonUp += (_, e) => { RightClick(); e.Handled = true; };
    }

    /// <summary>Lay the layer over the given screen rectangle (device-independent units).</summary>
    public void Cover(Rect area)
    {
        WindowState = WindowState.Normal;
        Left = area.Left; Top = area.Top; Width = area.Width; Height = area.Height;
    }

    /// <summary>Turn a tool on with its colour, or off with null.</summary>
    public void SetTool(string? chosen, Color colour)
    {
        if (chosen != tool) Cancel();
        tool = chosen; color = colour;
        ClickThrough = chosen is null;
        // A layered window takes clicks only where it is not fully transparent, so a tool needs an
        // almost invisible background to catch the mouse everywhere.
        Background = ClickThrough ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        Cursor = ClickThrough ? Cursors.Arrow : Cursors.Cross;
        if (ClickThrough) ScreenWindows.AddStyle(this, ScreenWindows.WS_EX_TRANSPARENT);
        else ScreenWindows.RemoveStyle(this, ScreenWindows.WS_EX_TRANSPARENT);
    }

    public void Undo()
    {
        if (shapes.Count == 0) return;
        canvas.Children.Remove(shapes[^1]);
        shapes.RemoveAt(shapes.Count - 1);
    }

    public void Clear()
    {
        Cancel();
        foreach (var shape in shapes) canvas.Children.Remove(shape);
        shapes.Clear();
    }

    /// <summary>Draw one stroke with the current tool through the points, as a mouse drag would.</summary>
    public void Stroke(List<Point> through)
    {
        if (tool is null || through.Count == 0) return;
        Begin(through[0]);
        foreach (var p in through.Skip(1)) Extend(p);
        Finish();
    }

    /// <summary>Add a finished shape of any tool from one point to another.</summary>
    public void AddShape(string shapeTool, Color colour, Point from, Point to)
    {
        var path = NewPath(shapeTool, colour);
        path.Data = Build(shapeTool, [from, to]);
        canvas.Children.Add(path);
        shapes.Add(path);
    }

    /// <summary>Right-click ends the tool, dropping any stroke half drawn.</summary>
    public void RightClick() { Cancel(); ToolEnded?.Invoke(); }

    private void Begin(Point start)
    {
        Cancel();
        points.Add(start);
        current = NewPath(tool!, color);
        current.Data = Build(tool!, points);
        canvas.Children.Add(current);
    }

    private void Extend(Point p)
    {
        // Freehand tools keep every point; the others only span the start and the latest point.
        if (tool is not ("pen" or "highlighter") && points.Count > 1) points[^1] = p; else points.Add(p);
        current!.Data = Build(tool!, points);
    }

    private void Finish()
    {
        if (current is null) return;
        shapes.Add(current);
        current = null; points.Clear();
    }

    private void Cancel()
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (current is not null) canvas.Children.Remove(current);
        current = null; points.Clear();
    }

    private static Path NewPath(string shapeTool, Color colour) => new()
    {
        // The highlighter is wide and see-through so the text under it stays readable.
        Stroke = new SolidColorBrush(shapeTool == "highlighter" ? Color.FromArgb(0x70, colour.R, colour.G, colour.B) : colour),
        StrokeThickness = shapeTool == "highlighter" ? 18 : 4,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        IsHitTestVisible = false,
    };

    private static Geometry Build(string shapeTool, IReadOnlyList<Point> p)
    {
        Point a = p[0], b = p[^1];
        switch (shapeTool)
        {
            case "rectangle": return new RectangleGeometry(new Rect(a, b));
            case "ellipse": return new EllipseGeometry(new Rect(a, b));
            case "pen" or "highlighter":
                return new PathGeometry([new PathFigure(a, [new PolyLineSegment(p.Skip(1), true)], false)]);
        }
        var line = new PathGeometry([new PathFigure(a, [new LineSegment(b, true)], false)]);
        Vector d = b - a;
        if (shapeTool != "arrow" || d.Length < 1) return line;
        // The head: two 18-unit barbs back from the tip, 9 units to each side.
        d.Normalize();
        Point back = b - d * 18;
        Vector side = new Vector(-d.Y, d.X) * 9;
        line.Figures.Add(new PathFigure(back + side, [new LineSegment(b, true), new LineSegment(back - side, true)], false));
        return line;
    }
}
