using System.Windows.Media;

namespace TelreRen;

/// <summary>The drawing tools over the screen, their colours, names and the dial's icons.</summary>
public static class AnnotationTools
{
    /// <summary>The hotkeys Ctrl+Shift+1…6 (ids 10–15) pick these in order; "arrow" is the default.</summary>
    public static readonly string[] All = ["arrow", "pen", "highlighter", "line", "rectangle", "ellipse"];

    /// <summary>The colour button steps through these in order.</summary>
    public static readonly Color[] Palette =
    [
        Color.FromRgb(0xE5, 0x39, 0x35), Color.FromRgb(0xF2, 0x56, 0x0A), Color.FromRgb(0xFF, 0xD6, 0x00),
        Color.FromRgb(0x43, 0xA0, 0x47), Color.FromRgb(0x1E, 0x88, 0xE5), Color.FromRgb(0x8E, 0x24, 0xAA),
        Color.FromRgb(0xFF, 0xFF, 0xFF), Color.FromRgb(0x00, 0x00, 0x00),
    ];

    public static Color DefaultColor(string tool) => tool switch
    {
        "pen" => Palette[4],
        "highlighter" => Palette[2],
        "line" => Palette[3],
        "rectangle" => Palette[1],
        "ellipse" => Palette[5],
        _ => Palette[0],
    };

    public static string Label(string tool) => tool switch
    {
        "arrow" => L.T("Flecha", "Arrow"),
        "pen" => L.T("Lápiz", "Pen"),
        "highlighter" => L.T("Resaltador", "Highlighter"),
        "line" => L.T("Línea", "Line"),
        "rectangle" => L.T("Rectángulo", "Rectangle"),
        "ellipse" => L.T("Elipse", "Ellipse"),
        _ => tool,
    };

    /// <summary>Icons on a 24-unit grid; the colour icon is a closed circle so the dial can fill it as a swatch.</summary>
    public static Geometry Icon(string key) => Geometry.Parse(key switch
    {
        "arrow" => "M5,19 L19,5 M10,5 L19,5 L19,14",
        "pen" => "M4,20 L5,16 L16,5 L19,8 L8,19 Z",
        "highlighter" => "M6,15 L14,7 L18,11 L10,19 Z M4,21 L11,21",
        "line" => "M5,19 L19,5",
        "rectangle" => "M4,6 L20,6 L20,18 L4,18 Z",
        "ellipse" => "M3,12 A9,7 0 1 1 21,12 A9,7 0 1 1 3,12 Z",
        "color" => "M4,12 A8,8 0 1 1 20,12 A8,8 0 1 1 4,12 Z",
        "undo" => "M9,6 L4,11 L9,16 M4,11 L15,11 A5,5 0 0 1 15,21 L11,21",
        "clear" => "M5,7 L19,7 M10,7 L10,4 L14,4 L14,7 M7,7 L8,20 L16,20 L17,7",
        "bubble" => "M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 Z M9,10 A3,3 0 1 1 15,10 A3,3 0 1 1 9,10 Z M7,18 Q12,13 17,18",
        "opacity" => "M4,12 A8,8 0 1 1 20,12 A8,8 0 1 1 4,12 Z M12,4 L12,20",
        "hide" => "M2,12 Q12,3 22,12 Q12,21 2,12 Z M4,20 L20,4",
        _ => "M4,4 L20,20",
    });
}
