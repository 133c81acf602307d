using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace TelreRen;

/// <summary>The dark look of the windows outside the studio page (splash, activation).</summary>
public static class DesktopTheme
{
    public static readonly Color Accent = Color.FromRgb(255, 107, 31);
    public static readonly Color Text = Color.FromRgb(232, 236, 245);
    public static readonly Color Muted = Color.FromRgb(150, 160, 184);
    public static readonly Color Surface = Color.FromRgb(14, 20, 33);
    public static readonly Color Line = Color.FromRgb(42, 53, 77);
    public static readonly Color Danger = Color.FromRgb(248, 113, 113);
    public static readonly Color Ok = Color.FromRgb(52, 211, 153);

    public static SolidColorBrush Brush(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    public static Brush Hero()
    {
        var brush = new LinearGradientBrush(Color.FromRgb(27, 33, 52), Color.FromRgb(9, 12, 22), 90);
        brush.Freeze();
        return brush;
    }

    /// <summary>A blank placeholder of the logo's proportions until the artwork ships.</summary>
    public static ImageSource Logo()
    {
        var image = new DrawingImage(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 240, 80))));
        image.Freeze();
        return image;
    }

    public static TextBlock Glyph(string text, double size, Color color) => new()
    {
        Text = text, FontSize = size, Foreground = Brush(color),
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Borderless window whose top <paramref name="captionHeight"/> pixels drag it, with the styles the windows look up by key.</summary>
    public static void Apply(Window window, double captionHeight)
    {
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        window.Background = Brush(Surface);
        window.Foreground = Brush(Text);
        WindowChrome.SetWindowChrome(window, new WindowChrome { CaptionHeight = captionHeight, ResizeBorderThickness = new Thickness(0), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        var r = window.Resources;
        r["Field"] = Styled(typeof(TextBox), (Control.HeightProperty, 46.0), (Control.FontSizeProperty, 15.0), (Control.FontFamilyProperty, new FontFamily("Cascadia Mono, Consolas")),
            (Control.BackgroundProperty, Brush(Color.FromRgb(23, 32, 51))), (Control.ForegroundProperty, Brush(Text)), (Control.BorderBrushProperty, Brush(Line)),
            (System.Windows.Controls.Primitives.TextBoxBase.CaretBrushProperty, Brush(Accent)), (Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        r["Primary"] = ButtonStyle(Brush(Accent), Brushes.White, null, (Control.HeightProperty, 44.0), (Control.FontSizeProperty, 14.0), (Control.FontWeightProperty, FontWeights.SemiBold));
        r["Secondary"] = ButtonStyle(Brushes.Transparent, Brush(Text), Line, (Control.HeightProperty, 36.0), (Control.PaddingProperty, new Thickness(14, 0, 14, 0)));
        r["Link"] = ButtonStyle(Brushes.Transparent, Brush(Accent), null, (Control.PaddingProperty, new Thickness(0)));
        r["Chrome"] = ButtonStyle(Brushes.Transparent, Brush(Muted), null, (Control.WidthProperty, 46.0), (Control.HeightProperty, 34.0),
            (Control.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")), (Control.FontSizeProperty, 10.0));
        r["Busy"] = Styled(typeof(ProgressBar), (Control.HeightProperty, 3.0), (Control.ForegroundProperty, Brush(Accent)),
            (Control.BackgroundProperty, Brushes.Transparent), (Control.BorderThicknessProperty, new Thickness(0)));
    }

    /// <summary>Kotlin-style "also": runs <paramref name="action"/> on the value and returns it, for tweaks inside initialisers.</summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }

    static Style Styled(Type type, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(type);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }

    /// <summary>A flat button: a rounded border around the content, dimmed while disabled, with the hand cursor.</summary>
    static Style ButtonStyle(Brush background, Brush foreground, Color? line, params (DependencyProperty Property, object Value)[] setters)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.5) } });
        // Explicit border values, or the system theme's grey 1-pixel border would show through.
        return Styled(typeof(Button), [(Control.TemplateProperty, template), (FrameworkElement.CursorProperty, Cursors.Hand), (Control.BackgroundProperty, background), (Control.ForegroundProperty, foreground),
            (Control.BorderBrushProperty, line is { } color ? Brush(color) : Brushes.Transparent), (Control.BorderThicknessProperty, new Thickness(line is null ? 0 : 1)), .. setters]);
    }
}
