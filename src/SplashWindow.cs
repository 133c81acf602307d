/*
 * Builds a fixed 460×300 window centred on screen with the logo, a "Studio · v…" title line, a
 * status line and an indeterminate progress bar along the bottom, all styled through DesktopTheme.
 * The status line starts with a subscription-check message, and callers can replace it through the
 * write-only Status property while their work runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelreRen;

/// <summary>Branded loading shown before the licence check, so the app doesn't pop open bare.</summary>
public sealed class SplashWindow : Window
{
    /// <summary>
    /// This is a field rather than a local so that Status can change the text after construction;
    /// the constructor sets its first message.
    /// </summary>
    private readonly TextBlock status = new()
    {
        FontSize = 12.5,
        Foreground = DesktopTheme.Brush(DesktopTheme.Muted),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
    };

    /// <summary>
    /// This property is write-only: callers push new text and can never read it back.
    /// </summary>
    public string Status { set => status.Text = value; }

    public SplashWindow()
    {
        Title = "TelreRen";
        Width = 460;
        Height = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        Topmost = false;
        // The progress bar below reads the "Busy" style from this window's Resources, so whatever
        // that key depends on has to be in place before then; this call comes first.
        DesktopTheme.Apply(this, 300);

        var layout = new Grid { Background = DesktopTheme.Hero() };
        Content = layout;

        var stack = new StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        layout.Children.Add(stack);

        stack.Children.Add(new System.Windows.Controls.Image
        {
            Source = DesktopTheme.Logo(),
            Width = 120,
            Margin = new Thickness(0, 0, 0, 22),
        });

        var title = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = DesktopTheme.Brush(DesktopTheme.Text),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6),
        };
        title.Inlines.Add(new System.Windows.Documents.Run("Studio"));
        title.Inlines.Add(new System.Windows.Documents.Run("  ·  ")
        {
            Foreground = DesktopTheme.Brush(DesktopTheme.Muted),
        });
        title.Inlines.Add(new System.Windows.Documents.Run("v" + typeof(SplashWindow).Assembly.GetName().Version?.ToString(3))
        {
            Foreground = DesktopTheme.Brush(DesktopTheme.Muted),
            FontWeight = FontWeights.Normal,
        });
        stack.Children.Add(title);

        status.Text = L.T("Verificando tu suscripción…", "Checking your subscription…");
        stack.Children.Add(status);

        // The bar goes into the grid, not the centred stack, so its bottom alignment pins it to
        // the window's lower edge.
        layout.Children.Add(new System.Windows.Controls.ProgressBar
        {
            Style = (Style)Resources["Busy"],
            IsIndeterminate = true,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
        });
    }
}
