/*
 * Runs a modal activation dialog with a brand panel on the left and, on the right, a code field, a
 * status box, an activate button and portal links. The constructor stores the LicenseSession and
 * calls Build, which creates the whole visual tree and reassigns the control fields. SetLang calls
 * Build again, and codeText, statusText and statusError carry the typed code and the last message
 * across that rebuild. Activate awaits license.Activate and then either shows a success overlay
 * and closes with a true result, or reports the failure in the status box. The working flag blocks
 * language changes during a call, and completing also blocks Esc, the close button and any close
 * without a true result.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Net.Http;
using C = TelreRen.DesktopTheme;

namespace TelreRen;

/// <summary>
/// First-run activation screen. The user pastes the GM-… code from their
/// customer dashboard to activate the subscription.
/// </summary>
public sealed class ActivationWindow : Window
{
    /// <summary>
    /// Base address for the browser links; OpenPath appends "/account" or "/register" to it.
    /// </summary>
    private const string Portal = "https://portal.example";

    /// <summary>
    /// Session that supplies Message, Allowed, Plan and HasDevice, and performs Activate and
    /// Refresh.
    /// </summary>
    private readonly LicenseSession license;
    /// <summary>
    /// Set once activation or retry succeeds. After that, Esc and the close button do nothing, and
    /// the Closing handler cancels any close whose DialogResult is not true.
    /// </summary>
    private bool completing;
    /// <summary>
    /// True while an Activate or Refresh call is being awaited; SetLang returns early while it is
    /// set.
    /// </summary>
    private bool working;
    /// <summary>
    /// Kept as a function, not a string, so Build can replay it through SetStatus after a language
    /// switch and get the text in the new language.
    /// </summary>
    private Func<string>? statusText;
    private bool statusError;
    /// <summary>
    /// Replaced by every Build call; null! because the constructor runs Build before any use.
    /// </summary>
    private TextBox code = null!;
    /// <summary>
    /// Copy of the field's text held outside the controls, so a rebuilt TextBox and its placeholder
    /// start from what the user had typed.
    /// </summary>
    private string codeText = "";

    public ActivationWindow(LicenseSession license)
    {
        this.license = license;
        // The first status is the session's own message; SetStatus collapses the box if that
        // message is blank.
        statusText = () => license.Message;
        Width = 820;
        Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        C.Apply(this, 48);
        // Build must run here so every control field is assigned before Loaded or any event
        // handler touches it.
        Build();
        Loaded += (_, _) =>
        {
            code.Focus();
            // Clipboard access can throw COMException, for example when another process holds the
            // clipboard; the empty catch then just skips the prefill.
            try
            {
                // A GM- code already on the clipboard is filled in for the user.
                if (System.Windows.Clipboard.ContainsText())
                {
                    var clip = System.Windows.Clipboard.GetText().Trim();
                    // The text is trimmed first, so " GM-X " is accepted as "GM-X". The ordinal
                    // check is case-sensitive, so "gm-x" is ignored, and so is anything over 100
                    // characters, which matches the field's MaxLength.
                    if (clip.StartsWith("GM-", StringComparison.Ordinal) && clip.Length <= 100)
                    {
                        code.Text = clip;
                        // Selecting the prefilled code lets the user type over it at once.
                        code.SelectAll();
                    }
                }
            }
            catch (COMException) { }
        };
        // Esc closes.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && !completing) DialogResult = false; };
        // While completing, only a positive dialog result may close the window.
        Closing += (_, e) => { if (completing && DialogResult != true) e.Cancel = true; };
    }

    /// <summary>
    /// Stores the chosen language and redraws the window in it. If saving fails with an IO or
    /// access error, L.Lang is set directly, so the rebuild still uses the new language for this
    /// session.
    /// </summary>
    void SetLang(string lang)
    {
        // Skipped while a call is pending or the window is finishing, because Build would replace
        // the controls the running handler still updates. Also skipped when the language is
        // already active.
        if (working || completing || lang == L.Lang) return;
        try { AppSettings.SaveLang(lang); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Display-only preference; keep going with it in memory.
            L.Lang = lang;
        }
        // Build replaces the whole Content, so focus and caret must be restored on the new
        // TextBox. The caret goes to the end of the text carried over through codeText.
        Build();
        code.Focus();
        code.CaretIndex = code.Text.Length;
    }

    /// <summary>
    /// Builds the entire window content from scratch on every call and assigns code, paste, status,
    /// statusIcon, statusBlock, activate, busy, done and donePlan. Handlers created here capture
    /// this build's locals, such as langs, input, placeholder and retry.
    /// </summary>
    void Build()
    {
        Title = L.T("TelreRen · Activar suscripción", "TelreRen · Activate subscription");
        var shell = new Grid();
        // Fixed 330-pixel brand column; the second column takes the remaining width.
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        shell.ColumnDefinitions.Add(new ColumnDefinition());
        Content = shell;

        // Brand panel (left)
        var hero = new Grid { Background = C.Hero() };
        shell.Children.Add(hero);
        var heroStack = new StackPanel { Margin = new Thickness(36, 40, 32, 32) };
        hero.Children.Add(heroStack);
        heroStack.Children.Add(new Image
        {
            Source = C.Logo(), Width = 118, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 30),
        });
        var heroHeading = new TextBlock
        {
            FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap, LineHeight = 34,
            Margin = new Thickness(0, 0, 0, 22),
        };
        heroHeading.Inlines.Add(new Run(L.T("Tu presentación.\n", "Your presentation.\n")));
        heroHeading.Inlines.Add(new Run(L.T("En tus manos.", "In your hands.")) { Foreground = C.Brush(C.Accent) });
        heroStack.Children.Add(heroHeading);

        // One row per selling point, each with a round badge icon in front of the text.
        foreach (var item in new[]
        {
            L.T("Cambia escenas con gestos", "Switch scenes with gestures"),
            L.T("Usa tu teléfono como control remoto", "Use your phone as a remote"),
            L.T("Licencia protegida en tu equipo", "License protected on your computer"),
        })
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            row.Children.Add(new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 107, 31)),
                Margin = new Thickness(0, 0, 10, 0),
                Child = DesktopTheme.Glyph("\uE73E", 11, C.Accent).Also(g => { g.HorizontalAlignment = HorizontalAlignment.Center; }),
            });
            row.Children.Add(new TextBlock { Text = item, FontSize = 13.5, Foreground = C.Brush(C.Text), VerticalAlignment = VerticalAlignment.Center });
            heroStack.Children.Add(row);
        }

        // Added to the hero grid rather than heroStack, so it sits at the bottom of the panel
        // independent of the stack.
        hero.Children.Add(new TextBlock
        {
            Text = "Example Labs", FontSize = 11.5, Foreground = C.Brush(C.Muted),
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(36, 0, 0, 24),
        });

        // Main panel
        var main = new Grid { Background = C.Brush(C.Surface) };
        // The main panel goes into the second column.
        Grid.SetColumn(main, 1);
        shell.Children.Add(main);

        // Title-bar close button + language switch. Both carry
        // IsHitTestVisibleInChrome so they stay clickable inside the caption strip.
        var closeBtn = new Button { Content = "\uE8BB", Style = (Style)Resources["Chrome"],
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            ToolTip = L.T("Cerrar", "Close") };
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(closeBtn, true);
        // Setting DialogResult to false closes the modal dialog; ignored once completing is set.
        closeBtn.Click += (_, _) => { if (!completing) DialogResult = false; };
        // ZIndex 2 keeps the close button above the success overlay (ZIndex 1), so it stays on top
        // after activation.
        Panel.SetZIndex(closeBtn, 2);
        main.Children.Add(closeBtn);
        var langs = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 54, 0), ToolTip = "Idioma / Language" };
        foreach (var lang in new[] { "es", "en" })
        {
            // The active language is drawn bold with accent text and border; the other uses muted
            // colours.
            var current = lang == L.Lang;
            var btn = new Button
            {
                Content = lang.ToUpperInvariant(), Style = (Style)Resources["Secondary"],
                Height = 26, MinWidth = 36, Padding = new Thickness(8, 0, 8, 0), FontSize = 11.5,
                FontWeight = current ? FontWeights.Bold : FontWeights.Normal,
                Margin = new Thickness(4, 0, 0, 0),
                Foreground = C.Brush(current ? C.Accent : C.Muted),
                BorderBrush = C.Brush(current ? C.Accent : C.Line),
            };
            // Screen readers get the full language name, since the button only shows "ES" or "EN".
            AutomationProperties.SetName(btn, lang == "es" ? "Español" : "English");
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(btn, true);
            // Each button captures its own lang value from the loop.
            btn.Click += (_, _) => SetLang(lang);
            langs.Children.Add(btn);
        }
        Panel.SetZIndex(langs, 2);
        main.Children.Add(langs);
        var stack = new StackPanel { Margin = new Thickness(44, 46, 44, 28) };
        main.Children.Add(stack);
        stack.Children.Add(new TextBlock { Text = L.T("ACTIVACIÓN", "ACTIVATION"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = C.Brush(C.Accent), Margin = new Thickness(0, 0, 0, 8) });
        stack.Children.Add(new TextBlock { Text = L.T("Activa tu suscripción", "Activate your subscription"), FontSize = 26, FontWeight = FontWeights.Bold, Foreground = C.Brush(C.Text), Margin = new Thickness(0, 0, 0, 16) });

        // Three equal columns, one per numbered step.
        var steps = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 22) };
        foreach (var (num, text) in new[] { ("1", L.T("Abre tu panel", "Open your dashboard")), ("2", L.T("Genera el código", "Generate the code")), ("3", L.T("Pégalo aquí", "Paste it here")) })
        {
            var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            cell.Children.Add(new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Color.FromArgb(40, 255, 107, 31)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(110, 255, 107, 31)), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = num, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = C.Brush(C.Accent),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
            cell.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = C.Brush(C.Text), VerticalAlignment = VerticalAlignment.Center });
            steps.Children.Add(cell);
        }
        stack.Children.Add(steps);

        stack.Children.Add(new TextBlock { Text = L.T("Código de activación", "Activation code"), FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = C.Brush(C.Text), Margin = new Thickness(0, 0, 0, 7) });
        // The right padding of 96 keeps typed text clear of the Paste button, which is overlaid in
        // the same grid cell.
        code = new TextBox { Style = (Style)Resources["Field"], MaxLength = 100,
            Padding = new Thickness(12, 0, 96, 0), Text = codeText };
        // Hint text overlaid on the field. It ignores hit tests so clicks reach the TextBox, and
        // its initial visibility comes from codeText because TextChanged is attached only after
        // Text is set.
        var placeholder = new TextBlock
        {
            Text = "GM-…",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 15,
            Foreground = C.Brush(System.Windows.Media.Color.FromRgb(111, 122, 147)),
            Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false, Visibility = codeText.Length == 0 ? Visibility.Visible : Visibility.Collapsed,
        };
        // Assigned to the field so the activate handler can disable and re-enable it.
        paste = new Button { Style = (Style)Resources["Secondary"], Height = 34, Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(0, 0, 7, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            ToolTip = L.T("Pegar desde el portapapeles", "Paste from the clipboard"),
            Content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children = { DesktopTheme.Glyph("\uE77F", 12, C.Muted), new TextBlock { Text = L.T("Pegar", "Paste"), Margin = new Thickness(6, 0, 0, 0), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center } } },
        };
        // All three children share one cell: the TextBox underneath, the placeholder over it, and
        // the right-aligned Paste button on top.
        var codeRow = new Grid
        {
            Children = { code, placeholder, paste },
        };
        stack.Children.Add(codeRow);
        // Pins the paste handler to this build's TextBox even after a later Build reassigns code.
        var input = code;
        code.TextChanged += (_, _) =>
        {
            // Mirror the in-progress text so a rebuild of the window keeps it.
            codeText = code.Text;
            placeholder.Visibility = code.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        };

        status = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(1) };
        statusIcon = DesktopTheme.Glyph("\uE946", 14, C.Muted).Also(g => { g.Margin = new Thickness(0, 1, 10, 0); g.VerticalAlignment = VerticalAlignment.Top; });
        statusBlock = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
        var statusRow = new DockPanel();
        DockPanel.SetDock(statusIcon, Dock.Left);
        statusRow.Children.Add(statusIcon);
        statusRow.Children.Add(statusBlock);
        status.Child = statusRow;
        stack.Children.Add(status);
        // Replays the stored status after a rebuild; because statusText is a function, it is
        // evaluated again in the current language.
        SetStatus(statusText, statusError);

        paste.Click += (_, _) =>
        {
            try
            {
                if (System.Windows.Clipboard.ContainsText())
                {
                    // Replaces the whole field with the trimmed clipboard text. Unlike the Loaded
                    // prefill, there is no GM- check here.
                    input.Text = System.Windows.Clipboard.GetText().Trim();
                    input.Focus();
                    input.CaretIndex = input.Text.Length;
                }
                else SetStatus(() => L.T("El portapapeles no tiene texto. Copia el código desde tu panel de cliente.", "The clipboard has no text. Copy the code from your customer dashboard."), true);
            }
            catch (COMException) { SetStatus(() => L.T("No pudimos leer el portapapeles. Pega el código con Ctrl+V.", "We couldn't read the clipboard. Paste the code with Ctrl+V."), true); }
        };

        // IsDefault makes Enter trigger this button from the code field.
        activate = new Button { Content = ActivateButtonText(), Style = (Style)Resources["Primary"], Margin = new Thickness(0, 14, 0, 0) };
        activate.IsDefault = true;
        stack.Children.Add(activate);
        // Hidden rather than Collapsed, so the bar keeps its space and showing it does not shift
        // the layout.
        busy = new System.Windows.Controls.ProgressBar { Style = (Style)Resources["Busy"], IsIndeterminate = true, Visibility = Visibility.Hidden, Margin = new Thickness(4, 6, 4, 0) };
        stack.Children.Add(busy);

        // Success overlay that covers the main panel above the form but below the ZIndex 2 close
        // and language controls.
        done = new Grid { Background = C.Brush(C.Surface), Visibility = Visibility.Collapsed };
        Panel.SetZIndex(done, 1);
        var doneStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        done.Children.Add(doneStack);
        doneStack.Children.Add(new Border
        {
            Width = 72, Height = 72, CornerRadius = new CornerRadius(36),
            Background = new SolidColorBrush(Color.FromArgb(36, 52, 211, 153)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(120, 52, 211, 153)), BorderThickness = new Thickness(1.5),
            Margin = new Thickness(0, 0, 0, 20),
            Child = DesktopTheme.Glyph("\uE73E", 30, C.Ok).Also(g => g.HorizontalAlignment = HorizontalAlignment.Center),
        });
        doneStack.Children.Add(new TextBlock { Text = L.T("Suscripción activada", "Subscription activated"), FontSize = 24, FontWeight = FontWeights.Bold, Foreground = C.Brush(C.Text), HorizontalAlignment = HorizontalAlignment.Center });
        donePlan = new TextBlock { FontSize = 14, Foreground = C.Brush(C.Muted), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        doneStack.Children.Add(donePlan);
        doneStack.Children.Add(new TextBlock { Text = L.T("Abriendo tu estudio…", "Opening your studio…"), FontSize = 12.5, Foreground = C.Brush(Color.FromRgb(111, 122, 147)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 0) });
        main.Children.Add(done);

        activate.Click += async (_, _) =>
        {
            // Only empty or whitespace input is rejected here; checking the code's format is left
            // to license.Activate, which receives the untrimmed text.
            if (code.Text.Trim().Length == 0) { SetStatus(() => L.T("Pega el código que generaste en tu panel de cliente.", "Paste the code you generated in your customer dashboard."), true); code.Focus(); return; }
            working = true;
            // Locks every input, including the language switch, so nothing can start a second call
            // or a rebuild mid-request.
            activate.IsEnabled = code.IsEnabled = paste.IsEnabled = langs.IsEnabled = false;
            busy.Visibility = Visibility.Visible;
            activate.Content = L.T("Validando tu suscripción…", "Validating your subscription…");
            try
            {
                await license.Activate(code.Text);
                // Any plan value other than "pro" gets the Essential text on the overlay.
                if (license.Allowed)
                {
                    // Watermark policy per plan: Esencial carries the logo, Pro does not.
                    donePlan.Text = license.Plan == "pro"
                        ? L.T("Plan Pro · presentaciones sin marca de agua", "Pro plan · presentations without watermark")
                        : L.T("Plan Esencial · incluye el logo de TelreRen", "Essential plan · includes the TelreRen logo");
                    // The language switch is hidden because it sits above the overlay. completing
                    // is set before the delay, so Esc and the close button stay blocked during the
                    // pause.
                    done.Visibility = Visibility.Visible;
                    langs.Visibility = Visibility.Collapsed;
                    completing = true;
                    // The 1.4-second pause leaves the success overlay on screen before the dialog
                    // closes.
                    await Task.Delay(1400);
                    // The result is set only while the window is still shown.
                    if (IsVisible) DialogResult = true;
                }
                else { SetStatus(() => license.Message, true); }
            }
            catch (Exception ex)
            {
                // Never echo raw HTTP internals (URL/status) as the primary message.
                var text = ex is HttpRequestException or TaskCanceledException ? null : ex.Message;
                // Connection failures and cancellations (HttpClient reports timeouts as
                // TaskCanceledException) get a generic bilingual message. Other errors show
                // ex.Message, captured once, so it does not follow a later language switch.
                SetStatus(() => text ?? L.T("No pudimos conectarnos. Revisa tu conexión a Internet e inténtalo de nuevo.", "We couldn't connect. Check your Internet connection and try again."), true);
            }
            finally
            {
                // The finally block also runs on success. The IsLoaded and DialogResult check
                // leaves the controls disabled once the dialog is closing with a true result, and
                // skips them if the window is gone.
                working = false;
                if (IsLoaded && DialogResult != true)
                {
                    activate.IsEnabled = code.IsEnabled = paste.IsEnabled = langs.IsEnabled = true;
                    busy.Visibility = Visibility.Hidden;
                    activate.Content = ActivateButtonText();
                    code.Focus();
                    // Selecting the code after a failure lets the user paste a replacement
                    // directly.
                    code.SelectAll();
                }
            }
        };

        // Portal links under the main action.
        var links = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        var accountBtn = new Button { Style = (Style)Resources["Secondary"], Margin = new Thickness(0, 0, 10, 0) };
        // Opens the customer dashboard in the browser, where the code is generated.
        accountBtn.Click += (_, _) => OpenPath("/account");
        accountBtn.Content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = {
            new TextBlock { Text = L.T("Abrir mi panel de cliente", "Open my customer dashboard"), VerticalAlignment = VerticalAlignment.Center },
            DesktopTheme.Glyph("\uE8A7", 12, C.Muted).Also(g => g.Margin = new Thickness(8, 1, 0, 0)) } };
        links.Children.Add(accountBtn);
        var registerBtn = new Button { Content = L.T("¿Aún no tienes cuenta? Créala", "Don't have an account yet? Create one"), Style = (Style)Resources["Link"], VerticalAlignment = VerticalAlignment.Center };
        registerBtn.Click += (_, _) => OpenPath("/register");
        links.Children.Add(registerBtn);
        // Retry appears only when the session reports a device, and it re-checks through Refresh
        // instead of sending a new code.
        if (license.HasDevice)
        {
            var retry = new Button { Content = L.T("Reintentar validación", "Retry validation"), Style = (Style)Resources["Link"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            retry.Click += async (_, _) =>
            {
                // Only the retry link and the language switch are disabled here; the activate
                // controls stay usable.
                working = true; retry.IsEnabled = langs.IsEnabled = false;
                try
                {
                    await license.Refresh();
                    // On success the dialog closes at once, with no overlay. DialogResult true
                    // passes the Closing check even though completing is now set.
                    if (license.Allowed) { completing = true; DialogResult = true; return; }
                    SetStatus(() => license.Message, true);
                }
                finally
                {
                    working = false;
                    // Re-enables the link only if the dialog is still open and has not succeeded.
                    if (IsLoaded && DialogResult != true) { retry.IsEnabled = langs.IsEnabled = true; }
                }
            };
            links.Children.Add(retry);
        }
        stack.Children.Add(links);

        // Pricing footer pinned to the bottom of the main panel, outside the stack.
        main.Children.Add(new TextBlock
        {
            Text = L.T("Esencial con logo · Pro sin marca · Chile en CLP, resto de Latinoamérica en USD · portal.example",
                "Essential with logo · Pro without watermark · Chile in CLP, rest of Latin America in USD · portal.example"),
            FontSize = 11.5, Foreground = C.Brush(Color.FromRgb(111, 122, 147)), VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(44, 0, 44, 22), TextWrapping = TextWrapping.Wrap,
        });
    }

    /// <summary>
    /// The control fields below are assigned by Build; null! because the constructor calls Build
    /// before anything reads them.
    /// </summary>
    Border status = null!;
    TextBlock statusIcon = null!, statusBlock = null!;
    System.Windows.Controls.Button activate = null!, paste = null!;
    System.Windows.Controls.ProgressBar busy = null!;
    TextBlock donePlan = null!;
    Grid done = null!;

    /// <summary>
    /// Shared by Build and by the activate handler's finally block, which restores the label after
    /// a failed attempt.
    /// </summary>
    static string ActivateButtonText() => L.T("Activar suscripción", "Activate subscription");

    /// <summary>
    /// Stores the text source and error flag so Build can replay them, then evaluates the text once
    /// for display. Error states use the danger colour, a different icon and a tinted box; normal
    /// states use muted colours.
    /// </summary>
    void SetStatus(Func<string> text, bool error)
    {
        statusText = text; statusError = error;
        var msg = text();
        var color = error ? C.Danger : C.Muted;
        statusBlock.Text = msg;
        statusBlock.Foreground = C.Brush(error ? C.Danger : Color.FromRgb(201, 209, 227));
        statusIcon.Text = error ? "\uEA39" : "\uE946";
        statusIcon.Foreground = C.Brush(color);
        status.Background = new SolidColorBrush(error ? Color.FromArgb(28, 248, 113, 113) : Color.FromArgb(255, 23, 32, 51));
        status.BorderBrush = new SolidColorBrush(error ? Color.FromArgb(70, 248, 113, 113) : Color.FromArgb(255, 33, 43, 63));
        // A blank or whitespace message collapses the box instead of showing an empty frame.
        status.Visibility = string.IsNullOrWhiteSpace(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// UseShellExecute is required for a URL to open in the default browser, because on .NET Core
    /// Process.Start does not go through the shell by default.
    /// </summary>
    static void OpenPath(string path)
        => Process.Start(new ProcessStartInfo(Portal + path) { UseShellExecute = true });
}
