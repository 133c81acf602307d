/*
 * Hosts the studio's web editor page in a WebView2 control and connects it to native features:
 * replies go to the page as serialized JSON through Send, and page messages arrive through the
 * Receive handler. After Loaded, Initialize checks the bundled model hashes, finishes any
 * interrupted data wipe, limits the browser to the app's virtual host, registers global hotkeys,
 * and starts the frame pump and the 16 ms render tick. Rendered frames pass through a one-slot
 * channel into ProcessFrames, which watermarks them when the license asks and sends them to the
 * presentation window and the virtual camera. Closing happens in two passes: the Closing handler
 * saves the project first, then sets closing and closes again.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using QRCoder;
using Wpf = Microsoft.Web.WebView2.Wpf;
namespace TelreRen;
public sealed partial class StudioWindow : Window
{
    /// <summary>
    /// Created on first use through the Ai property, so the AI close handlers are attached only
    /// once a controller exists.
    /// </summary>
    AiController? ai;
    /// <summary>
    /// Set only in verification runs; the Closed handler that CreateAi attaches deletes this
    /// temporary AI folder.
    /// </summary>
    string? aiVerifyRoot;
    /// <summary>
    /// True while AiClosing awaits the notes shutdown, so further close attempts are cancelled
    /// without starting a second shutdown.
    /// </summary>
    bool aiSaving;
    const string Origin = "https://studio.telreren.local";
    /// <summary>
    /// Verification runs use temporary folders, skip the license timer and the save on close, and
    /// unlock test-only page messages.
    /// </summary>
    readonly bool verify;
    readonly bool gestureLab;
    /// <summary>
    /// Volatile because ProcessFrames reads it on a pool thread while the dispatcher replaces or
    /// disposes it; the loop copies it once per frame into a local.
    /// </summary>
    volatile VirtualCamera? output;
    bool virtualCamera;
    /// <summary>
    /// Counts frames written to the virtual camera, incremented with Interlocked from the frame
    /// thread.
    /// </summary>
    long cameraFrames;
    PresentationWindow? presentation;
    /// <summary>
    /// Read by ProcessFrames off the dispatcher, so it is volatile like output.
    /// </summary>
    volatile bool presentationActive;
    CoreWebView2SharedBuffer? sharedFrames;
    byte[]? rawPixels;
    CameraBubbleWindow? bubble;
    CoreWebView2SharedBuffer? bubbleFrames;
    byte[]? bubblePixels;
    /// <summary>
    /// The store that saves go to; OpenProject swaps it, while rootStore keeps the one created at
    /// startup.
    /// </summary>
    ProjectStore store;
    readonly ProjectStore rootStore;
    readonly ProjectLibrary library;
    readonly LicenseSession? license;
    /// <summary>
    /// Keeps license ticks from overlapping, since a tick can await a refresh or a modal activation
    /// dialog that outlasts the 30-second interval.
    /// </summary>
    bool licenseChecking;
    bool hotkey;
    /// <summary>
    /// Once true, Send stops posting to the page and the Closing handler lets the close go through.
    /// </summary>
    bool closing;
    /// <summary>
    /// Counts failed saves on close; from the second failure the member may close anyway.
    /// </summary>
    int saveFailures;
    bool updateBusy;
    bool updateLoopStarted;
    /// <summary>
    /// Set when a render-tick is posted; renderTickSentAt, in Environment.TickCount64 milliseconds,
    /// lets OnRenderTick post again after 250 ms even if the flag is still set.
    /// </summary>
    bool renderTickBusy;
    long renderTickSentAt;
    /// <summary>
    /// The ??= means CreateAi runs once, on first access.
    /// </summary>
    AiController Ai => ai ??= CreateAi();
    AiController CreateAi()
    {
        // A verification run writes AI data to a fresh temp folder named with the first 8 hex
        // digits of a new GUID, such as TelreRen-verify-ai-1a2b3c4d, and remembers it for
        // deletion; otherwise the data goes to the shared data folder.
        string base_ = verify ? (aiVerifyRoot = Path.Combine(Path.GetTempPath(), "TelreRen-verify-ai-" + Guid.NewGuid().ToString("N")[..8])) : dataDir;
        // The plan is passed as a delegate, so the controller reads license?.Plan each time it
        // calls it rather than a value captured now.
        var controller = new AiController(new AiStore(base_), new AiService(null, null), () => license?.Plan, verify, SendAi,
            includeSystem => new AudioCapture(includeSystem, 30, 0.5, true),
            (name, format) => SaveNoteDialog(name, format));
        // AiClosing runs on every close attempt from now on and holds the window open while a
        // notes session is busy.
        Closing += AiClosing;
        // The session discard is started without being awaited; failures deleting the verification
        // folder are ignored so teardown continues.
        Closed += (_, _) => { ai?.Session?.DiscardAsync(); if (aiVerifyRoot is not null) { try { Directory.Delete(aiVerifyRoot, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } } };
        return controller;
    }
    Task HandleAi(string type, JsonElement root) => Ai.Handle(type, root);
    /// <summary>
    /// Can be called from any thread: off the dispatcher it queues the send with BeginInvoke and
    /// does not wait. Exceptions from a browser that is not ready or already disposed are swallowed
    /// in both paths, so AI callbacks never receive them.
    /// </summary>
    void SendAi(object data) { if (Dispatcher.CheckAccess()) { try { Send(data); } catch (Exception e) when (e is InvalidOperationException or COMException or NullReferenceException) { } } else Dispatcher.BeginInvoke(() => { try { Send(data); } catch (Exception e) when (e is InvalidOperationException or COMException or NullReferenceException) { } }); }
    string? SaveNoteDialog(string fileName, string format)
    {
        // Invoke blocks the calling thread until the member closes the dialog, then returns the
        // chosen path, or null when cancelled.
        if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(() => SaveNoteDialog(fileName, format));
        // Only the format "txt" gets the text filter; any other value gets the Markdown filter,
        // while the default extension still uses the format as given.
        var d = new SaveFileDialog { FileName = fileName, AddExtension = true, DefaultExt = "." + format, Filter = format == "txt" ? L.T("Texto|*.txt", "Text|*.txt") : L.T("Markdown|*.md", "Markdown|*.md") };
        return d.ShowDialog(this) == true ? d.FileName : null;
    }
    /// <summary>
    /// Async void event handler. It cancels this close, awaits the shutdown, then calls Close
    /// again, which runs every Closing handler again; on that second pass it returns early unless
    /// the session still reports one of the busy states.
    /// </summary>
    async void AiClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var session = ai?.Session;
        // Without a session, or in any state other than these four, the close is not held here.
        if (session is null || session.State is not ("recording" or "paused" or "processing" or "starting")) return;
        // Let the notes session finish saving before the window closes.
        e.Cancel = true;
        // While an earlier shutdown is still running, this close stays cancelled and no second
        // shutdown starts.
        if (aiSaving) return;
        aiSaving = true;
        var savedTitle = Title;
        Title = "TelreRen Studio — " + L.T("guardando tus notas con IA…", "saving your AI notes…");
        // Shutdown failures other than out-of-memory are swallowed so the window can still close;
        // the finally restores the title either way.
        try { await ai!.ShutdownAsync(); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
        finally { aiSaving = false; Title = savedTitle; }
        // This close also goes through the main Closing handler registered in the constructor,
        // which saves the project.
        Close();
    }
    /// <summary>
    /// Both privacy actions go through Ai, so they create the controller if it does not exist yet.
    /// </summary>
    object AiPrivacyExport() => Ai.Store.ExportAll();
    Task<List<string>> AiPrivacyWipe() => Ai.WipeAsync();
    readonly Wpf.WebView2 browser = new();
    /// <summary>
    /// The same path as DataFolder, computed once per window.
    /// </summary>
    readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelreRen");
    readonly Queue<JsonElement> labSamples = new();
    /// <summary>
    /// Capacity one with DropOldest means the writer never waits: if frames A, B and C arrive while
    /// ProcessFrames is still decoding, only C stays queued, so video latency cannot build up.
    /// </summary>
    readonly Channel<string> frames = Channel.CreateBounded<string>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropOldest
    });
    readonly System.Windows.Threading.DispatcherTimer licenseTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The first license refresh is due five minutes after the window is built.
    /// </summary>
    DateTime nextLicenseCheck = DateTime.UtcNow.AddMinutes(5);
    readonly UpdateService updates = new();
    /// <summary>
    /// Cancelled in Closed, which ends UpdateLoop's delays and any update check in flight.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// About sixty ticks per second; OnRenderTick throttles what actually reaches the page.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer renderTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    UpdateInfo? pendingUpdate;
    string? updateSetup;
    /// <summary>
    /// When set, Closed starts this installer after teardown; a failed save on close clears it and
    /// announces update-ready again.
    /// </summary>
    string? updateOnExit;
    string? updateVersion;
    /// <summary>
    /// Allows only one save-and-close attempt at a time; it is reset when the save fails.
    /// </summary>
    bool closeRequested;
    /// <summary>
    /// A file in the data folder whose first line is kept as is and whose later lines name files
    /// still to delete.
    /// </summary>
    const string WipeMarker = "wipe-pending";
    /// <summary>
    /// Static so FinishPendingWipe can find the folder without a window instance.
    /// </summary>
    internal static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelreRen");

    /// <summary>
    /// Finishes a wipe recorded in the marker file. Missing marker: nothing happens. The listed
    /// files are deleted, the browser profile is moved aside, and the fixed data subfolders are
    /// removed; anything that fails is written back to the marker so the next start retries it.
    /// </summary>
    internal static void FinishPendingWipe()
    {
        var data = DataFolder;
        var marker = Path.Combine(data, WipeMarker);
        if (!File.Exists(marker)) return;
        try
        {
            var recorded = File.ReadAllLines(marker);
            var left = new List<string>();
            // The first line is skipped, NUL characters are stripped, and each entry is cut to its
            // last segment with Path.GetFileName, so "projects/a.json" becomes "a.json" and only
            // files directly in the data folder are touched; empty results are dropped.
            foreach (var name in recorded.Skip(1).Select(l => l.Replace("\0", "")).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)))
                try { var p = Path.Combine(data, name!); if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); } }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { left.Add(name!); }
            var stalePages = Path.Combine(data, "Browser");
            // The profile is renamed to a unique Browser.deleted- folder instead of being deleted
            // here; if the move throws, the outer catch skips the rest and leaves the marker
            // unchanged, so the whole wipe runs again next time.
            if (Directory.Exists(stalePages)) Directory.Move(stalePages, Path.Combine(data, "Browser.deleted-" + Guid.NewGuid().ToString("N")));
            foreach (var dir in new[] { "projects", "ai", "notes", "gesture-lab", "updates" })
            {
                var d = Path.Combine(data, dir);
                if (!Directory.Exists(d)) continue;
                try { Directory.Delete(d, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left.Add(dir); }
            }
            // With nothing left, the marker goes; otherwise it is rewritten as the original first
            // line plus the names that failed, so a locked "ai" folder gives the lines [first
            // line, "ai"].
            if (left.Count == 0) File.Delete(marker);
            else File.WriteAllLines(marker, [recorded.FirstOrDefault() ?? "", .. left]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        // Runs in the background after any marker was found, deleting every renamed profile and
        // ignoring folders that are still locked.
        Task.Run(() => { foreach (var leftover in Directory.GetDirectories(data, "Browser.deleted-*")) { try { Directory.Delete(leftover, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } } });
    }
    /// <summary>
    /// Started elsewhere: the first check comes 20 seconds after start, then every six hours until
    /// lifetime is cancelled, which ends the loop quietly.
    /// </summary>
    async Task UpdateLoop()
    {
        // The first check waits a little after startup, so launching stays quick.
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), lifetime.Token);
            while (!lifetime.IsCancellationRequested)
            {
                await CheckForUpdate(false);
                await Task.Delay(TimeSpan.FromHours(6), lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Manual checks also report "you're up to date" and failures; automatic checks stay silent
    /// unless an update is found.
    /// </summary>
    async Task CheckForUpdate(bool manual)
    {
        try
        {
            var found = await updates.CheckAsync(lifetime.Token);
            // Never replace a downloaded/validated update under the prompt.
            if (found is not null && (updateBusy || updateSetup is not null)) return;
            // The found update is kept in pendingUpdate and announced with its notes in the
            // current language, its size and whether it is mandatory.
            if (found is not null) { pendingUpdate = found; Send(new { type = "update-available", version = found.Version, current = UpdateService.Current.ToString(3), notes = found.NotesFor(L.En), size = found.Size, mandatory = found.Mandatory }); }
            else if (manual) Send(new { type = "notice", text = L.T("Tienes la versión más reciente (" + UpdateService.Current.ToString(3) + ").", "You have the latest version (" + UpdateService.Current.ToString(3) + ").") });
        }
        catch (Exception e) when (e is not OperationCanceledException || !lifetime.IsCancellationRequested)
        {
            if (manual) Send(new { type = "notice", text = L.T("No pudimos buscar actualizaciones ahora. Revisa tu conexión.", "We couldn't check for updates right now. Check your connection.") });
        }
    }
    /// <summary>
    /// Maps the camera component status to the strings the page expects; Ready is split into ready
    /// and outdated, and any other state is unsupported.
    /// </summary>
    static string MfCameraState() => MediaFoundationCamera.Status() switch
    {
        MediaFoundationCamera.State.NeedsInstall => "install",
        MediaFoundationCamera.State.Ready => MediaFoundationCamera.Outdated() ? "outdated" : "ready",
        _ => "unsupported",
    };
    /// <summary>
    /// Remote commands waiting for the page's answer, keyed by a fresh GUID; StopRemote and the
    /// 4-second timeout in ExecuteRemote resolve them to false.
    /// </summary>
    readonly Dictionary<string, TaskCompletionSource<bool>> remotePending = new();
    RemoteControlServer? remote;
    RemoteTunnel? remoteTunnel;
    /// <summary>
    /// Base URL of the running remote; the invite is appended after "#" in SendRemoteInfo.
    /// </summary>
    string remoteUrl = "";
    bool remoteStarting;
    /// <summary>
    /// OnRenderTick checks the remote session only after this time, which puts the checks at least
    /// one second apart.
    /// </summary>
    DateTime remoteCheck;
    AnnotationWindow? annotations;
    ToolDialWindow? dial;
    string? annotateTool;
    /// <summary>
    /// One colour per tool, starting from the defaults; changed by the page and by the dial's
    /// colour button.
    /// </summary>
    readonly Dictionary<string, Color> toolColors = AnnotationTools.All.ToDictionary(t => t, AnnotationTools.DefaultColor);
    /// <summary>
    /// Cycled by the dial through 0, 50, 80 and 90.
    /// </summary>
    int dialTransparency;
    double dialScale = 1;
    (double X, double Y)? dialPlace;
    bool escapeRegistered;
    /// <summary>
    /// Id of the Escape hotkey, separate from the panic id 1 and the tool ids 10 to 18.
    /// </summary>
    const int EscapeHotkey = 30;
    /// <summary>
    /// Key combos whose RegisterHotKey call failed, such as ones already held by another program.
    /// </summary>
    readonly List<string> toolHotkeysMissing = new();
    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    static readonly string[] OpenableHosts = { "openai.com", "google.dev", "aistudio.google.com", "console.cloud.google.com", "cloud.google.com", "anthropic.com", "claude.com", "groq.com", "vendor-portal.example" };
    /// <summary>
    /// Ids 10 to 15 select the tools in AnnotationTools.All order, 16 is undo, 17 clear and 18 the
    /// tool dial; the key values are the Windows virtual-key codes of the characters shown.
    /// </summary>
    static readonly (int Id, uint Key, string Keys)[] ToolKeys =
    {
        // Ctrl+Shift shortcuts for the drawing tools, undo, clear and the tool dial.
        (10, 0x31, "Ctrl+Shift+1"), (11, 0x32, "Ctrl+Shift+2"), (12, 0x33, "Ctrl+Shift+3"), (13, 0x34, "Ctrl+Shift+4"),
        (14, 0x35, "Ctrl+Shift+5"), (15, 0x36, "Ctrl+Shift+6"), (16, 0x37, "Ctrl+Shift+7"), (17, 0x30, "Ctrl+Shift+0"),
        (18, 0x47, "Ctrl+Shift+G"),
    };
    /// <summary>
    /// Sets up the license timer, the stores, the window size and the close handlers; Initialize
    /// waits for Loaded because it needs the window handle for hotkeys and the message hook.
    /// </summary>
    public StudioWindow(bool verify, bool gestureLab = false, LicenseSession? license = null)
    {
        this.verify = verify; this.license = license;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Branding/app.ico"));
        // Every 30 seconds: refreshes the license when due, and locks the studio when access is
        // not allowed.
        licenseTimer.Tick += async (_, _) =>
        {
            // Skipped in verification, while an earlier tick is still awaiting, and once closing.
            if (verify || licenseChecking || closing) return;
            licenseChecking = true;
            try
            {
            if (license is not null && DateTime.UtcNow >= nextLicenseCheck)
            { await license.Refresh(); nextLicenseCheck = DateTime.UtcNow.AddMinutes(5); }
            // While access is lapsed on a registered device, refresh on every tick
            // instead of waiting out the five-minute cycle.
            if (license is not null && !license.Allowed && license.HasDevice)
            { await license.Refresh(); nextLicenseCheck = DateTime.UtcNow.AddMinutes(5); }
            // A null license also lands here, and with no license to activate the window closes.
            if (license?.Allowed != true)
            {
                // Stop everything before UI asks the member to sign in.
                output?.Dispose(); output = null; presentation?.Close(); bubble?.Close(); dial?.Close(); annotations?.Close(); await StopRemote(); Send(new { type = "panic" });
                Send(new { type = "output", running = false });
                SendRemoteInfo();
                // The page is disabled while the modal activation dialog is up; licenseChecking
                // stays true, so later ticks return at once.
                browser.IsEnabled = false;
                if (license is null || new ActivationWindow(license) { Owner = this }.ShowDialog() != true) { Close(); return; }
                browser.IsEnabled = true;
                // After activation the page is enabled again and sent the current language.
                Send(new { type = "lang", lang = L.Lang });
            }
            }
            finally { licenseChecking = false; }
        };
        // Verification runs never check the license.
        if (!verify) licenseTimer.Start();
        this.gestureLab = gestureLab;
        // Both start as the same store at the data folder; OpenProject later replaces only store.
        rootStore = store = new(dataDir);
        // A verification run keeps its project library in a fresh temp folder, and Closed deletes
        // the parent folder of library.Folder.
        library = new(verify ? Path.Combine(Path.GetTempPath(), "TelreRen-verify-" + Guid.NewGuid().ToString("N")[..8]) : dataDir);
        Title = "TelreRen Studio";
        // The default size is capped to the work area on small screens.
        Width = Math.Min(1480, SystemParameters.WorkArea.Width);
        Height = Math.Min(940, SystemParameters.WorkArea.Height);
        MinWidth = 520; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(13, 17, 24));
        Content = browser;
        Loaded += async (_, _) => await Initialize();
        // Every close except the final one is cancelled, the project is saved, and the handler
        // then closes the window itself with closing set, so its own next pass returns at once.
        Closing += async (_, e) =>
        {
            if (closing) return;
            // Verification closes right away without saving.
            if (verify) { closing = true; return; }
            e.Cancel = true;
            if (closeRequested) return;
            closeRequested = true;
            try
            {
                if (!verify && browser.CoreWebView2 is not null)
                {
                    // The script returns the project JSON, or an object carrying __saveError when
                    // getProject throws; ExecuteScriptAsync gives back JSON text.
                    var json = await browser.ExecuteScriptAsync("(()=>{try{return window.gliver?.getProject()}catch(e){return {__saveError:String(e&&e.message||e)}}})()");
                    // The error object is spotted by its prefix and rethrown, so it takes the same
                    // failure path as a failed save.
                    if (json.StartsWith("{\"__saveError\"", StringComparison.Ordinal))
                    {
                        using var error = JsonDocument.Parse(json);
                        throw new InvalidDataException(error.RootElement.GetProperty("__saveError").GetString());
                    }
                    // The project id arrives as a JSON string or null; when library.Store gives no
                    // store for it, the current store is used.
                    var id = JsonSerializer.Deserialize<string>(await browser.ExecuteScriptAsync("window.gliver?.projectId?.()??null"));
                    if (json != "null" && json != "undefined") await (library.Store(id) ?? store).Save(json);
                }
                await StopRemote();
                // Makes sure Close is never called synchronously from inside the Closing event,
                // which WPF does not allow, even when nothing above awaited asynchronously.
                await Task.Yield();
                closing = true; Close();
            }
            catch
            {
                // Failure path: closing is allowed again, and an update waiting for exit is
                // cancelled and offered to the page again.
                closeRequested = false;
                if (updateOnExit is not null) { updateOnExit = null; Send(new { type = "update-ready", version = updateVersion }); }
                // The first failure only shows the export message; from the second, the member is
                // asked whether to close anyway.
                if (++saveFailures >= 2
                    && MessageBox.Show(L.T("Todavía no pudimos guardar el proyecto.\n\n¿Cerrar de todos modos? Se conserva el último proyecto guardado y una copia de seguridad.", "We still couldn't save the project.\n\nClose anyway? Your last saved project and a backup copy are kept."), "TelreRen", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Called on the current store before the forced close.
                    store.Preserve();
                    await StopRemote();
                    closing = true; Close();
                }
                else MessageBox.Show(L.T("No pudimos guardar el proyecto. Exporta una copia (botón Exportar) y vuelve a intentar cerrar.", "We couldn't save the project. Export a copy (Export button) and try closing again."), "TelreRen");
            }
        };
        // Teardown after the window has closed.
        Closed += (_, _) =>
        {
            bubble?.Close(); dial?.Close(); annotations?.Close();
            // A verification run leaves no temporary project library behind.
            if (verify) try { Directory.Delete(Path.GetDirectoryName(library.Folder)!, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // lifetime is cancelled first so the update loop stops; the camera stop runs on the
            // thread pool; the remote session is revoked before its server is disposed; completing
            // the frames writer ends ProcessFrames' read loop.
            lifetime.Cancel(); Task.Run(MediaFoundationCamera.Stop); remoteTunnel?.Dispose(); remote?.Session.Revoke(); if (remote is not null) _ = remote.DisposeAsync(); renderTimer.Stop(); licenseTimer.Stop(); presentation?.Close(); output?.Dispose(); frames.Writer.TryComplete();
            // Releases the panic hotkey id 1, the browser and the shared frame buffer.
            UnregisterHotKey(new WindowInteropHelper(this).Handle, 1); browser.Dispose(); sharedFrames?.Dispose();
            // The installer starts only after everything else is torn down; if it cannot start,
            // the member is told to download it from the portal.
            if (updateOnExit is not null) try { UpdateService.LaunchInstaller(updateOnExit, dataDir); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { MessageBox.Show(L.T("No pudimos iniciar la actualización. Descárgala desde tu cuenta en el portal.", "We couldn't start the update. Download it from your account on the portal."), "TelreRen"); }
        };
    }
    /// <summary>
    /// Any failure, including a model hash mismatch or a missing model file, drops into the catch
    /// below and shows its message, and the page is never opened.
    /// </summary>
    async Task Initialize()
    {
        try
        {
            Directory.CreateDirectory(dataDir);
            // The bundled models must match this build before the page is opened.
            var modelPath = Path.Combine(AppContext.BaseDirectory, "wwwroot", "vendor", "hand_landmarker.task");
            // The file's SHA-256 is compared as uppercase hex with an exact ordinal match.
            await using (var modelFile = File.OpenRead(modelPath))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(modelFile)).Equals("FBC2A30080C3C557093B5DDFC334698132EB341044CCEE322CCF8BCF3607CDE1", StringComparison.Ordinal))
                    throw new InvalidDataException(L.T("El modelo local no coincide con esta versión. Vuelve a extraer el paquete original.", "The local model doesn't match this version. Extract the original package again."));
            // Each segmenter file is checked against its own expected hash in the dictionary
            // below.
            string[] segmenterFiles = ["selfie_segmenter.tflite", "selfie_segmenter_landscape.tflite"];
            var segmenterModels = new Dictionary<string, string>
            {
                ["selfie_segmenter.tflite"] = "191AC9529AE506EE0BEEFA6B2C945A172DAB9D07D1E802A290A4E4038226658B",
                ["selfie_segmenter_landscape.tflite"] = "490E9EA734313E0DE10FA0CD9E3C6133E36EA4DB2B7A49BDE9EF019F72796B8E"
            };
            foreach (var file in segmenterFiles)
            {
                await using var modelFile = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "wwwroot", "vendor", file));
                if (!Convert.ToHexString(await SHA256.HashDataAsync(modelFile)).Equals(segmenterModels[file], StringComparison.Ordinal))
                    throw new InvalidDataException(L.T("Un modelo local no coincide con esta versión. Vuelve a instalar TelreRen.", "A local model doesn't match this version. Reinstall TelreRen."));
            }
            // Finish a data wipe that was interrupted last time; never in verification.
            if (!verify) FinishPendingWipe();
            // Remove browser profiles left behind by an earlier wipe.
            if (!verify) _ = Task.Run(ClearDeletedProfiles);
            // The profile lives in data\Browser, or VerificationProfile in verification; the flags
            // keep timers and rendering running while the window is hidden or covered.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, verify ? "VerificationProfile" : "Browser"), new CoreWebView2EnvironmentOptions("--disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows"));
            await browser.EnsureCoreWebView2Async(environment);
            var core = browser.CoreWebView2;
            // Maps the app host to the wwwroot folder, with cross-origin access denied.
            core.SetVirtualHostNameToFolderMapping("studio.telreren.local", Path.Combine(AppContext.BaseDirectory, "wwwroot"), CoreWebView2HostResourceAccessKind.DenyCors);
            // Developer tools only in verification runs.
            core.Settings.AreDevToolsEnabled = verify;
            core.Settings.AreDefaultContextMenusEnabled = false; core.Settings.IsStatusBarEnabled = false; core.Settings.IsPasswordAutosaveEnabled = false;
            // The editor page may fetch only from the app host; every other web
            // request is refused.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            // Any http or https request to a host other than the app host gets an empty 403 reply;
            // other schemes are not filtered here.
            core.WebResourceRequested += (_, e) =>
            {
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && uri.Host != "studio.telreren.local")
                    e.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "External network disabled", "Content-Type: text/plain");
            };
            // Navigation is allowed only below the app's own origin; new windows are swallowed
            // below.
            core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith("https://studio.telreren.local/", StringComparison.Ordinal)) e.Cancel = true; };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.ProcessFailed += OnBrowserFailed;
            core.PermissionRequested += OnPermissionRequested;
            core.WebMessageReceived += Receive;
            // Listens for WM_HOTKEY (0x0312): id 1 posts panic straight to the page, and other ids
            // go to ToolHotkey, which marks them handled when it knows them.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook((IntPtr h, int msg, IntPtr wp, IntPtr lp, ref bool handled) =>
            {
                if (msg == 0x0312 && wp.ToInt32() == 1) { core.PostWebMessageAsJson("{\"type\":\"panic\"}"); handled = true; }
                else if (msg == 0x0312 && ToolHotkey(wp.ToInt32())) handled = true;
                return 0;
            });
            // The panic hotkey is Ctrl+Shift+H; 0x4006 combines the Win32 flags MOD_NOREPEAT,
            // MOD_SHIFT and MOD_CONTROL, so holding the keys fires once.
            hotkey = RegisterHotKey(new WindowInteropHelper(this).Handle, 1, 0x4006, 0x48);
            // Each tool combo that fails to register is recorded instead of stopping startup.
            foreach (var (id, key, keys) in ToolKeys)
                if (!RegisterHotKey(new WindowInteropHelper(this).Handle, id, 0x4006, key)) toolHotkeysMissing.Add(keys);
            // The frame pump runs on the thread pool until Closed completes the channel.
            _ = Task.Run(ProcessFrames);
            renderTimer.Tick += OnRenderTick;
            renderTimer.Start();
            // Navigation comes last, so every handler is attached before the page loads;
            // verification adds verify=1 to the URL.
            core.Navigate("https://studio.telreren.local/index.html" + (verify ? "?verify=1" : ""));
        }
        catch (Exception e) { MessageBox.Show(L.T("No pudimos abrir el estudio. Comprueba Microsoft Edge WebView2.\n", "We couldn't open the studio. Check Microsoft Edge WebView2.\n") + e.Message, "TelreRen"); }
    }
    /// <summary>
    /// After closing, messages are dropped. Before Initialize has created CoreWebView2 the call
    /// throws NullReferenceException, which is one of the types SendAi and OnRenderTick catch.
    /// </summary>
    void Send(object data) { if (!closing) browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(data)); }
    /// <summary>
    /// Snapshot of the library for the page, which is also told the limit of 50 projects.
    /// </summary>
    object ProjectList() => new
    {
        current = library.Current,
        limit = 50,
        projects = library.Projects.Select(p => new { id = p.Id, name = p.Name, active = p.Active, updated = p.Updated })
    };
    /// <summary>
    /// A null id becomes an empty string for library.Open. store is switched before loading, so
    /// later saves go to the opened project; verification loads nothing.
    /// </summary>
    async Task OpenProject(string? id)
    {
        var (opened, opening) = await library.Open(id ?? "");
        store = opening;
        (string?, string?, bool) loaded = verify ? (null, null, false) : await opening.Load();
        // Item2 is the backup's JSON, not a message: the notice only says that the backup was used.
        var notice = loaded.Item3 ? L.T("Tu proyecto estaba dañado y lo recuperamos de la copia de seguridad.", "Your project was damaged and we recovered it from the backup copy.") : null;
        Send(new { type = "project-opened", id = opened, project = loaded.Item1, notice, recovered = loaded.Item3, list = ProjectList() });
    }
    /// <summary>
    /// The session counts as active only once startup is over; the invite sits in the URL fragment,
    /// which browsers keep on the phone and do not send to the server.
    /// </summary>
    void SendRemoteInfo()
    {
        var active = (remote?.Session.Active ?? false) && !remoteStarting;
        var url = active ? remoteUrl + "/#" + remote!.Session.Invite : null;
        Send(new
        {
            type = "remote-info", active, starting = remoteStarting, addresses = RemoteControlServer.Addresses(),
            url,
            // The invite as a QR code, so a phone can open it with its camera.
            qr = url is null ? null : "data:image/png;base64," + Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 6)),
            code = active ? remote!.Session.Code : null,
            expiresAt = remote?.Session.ExpiresAt,
            clients = remote?.Session.Clients ?? 0
        });
    }
    /// <summary>
    /// End-to-end remote check used by verification: it pairs with the invite and code to get a
    /// bearer token, sends seven commands, and then expects the state endpoint to answer 410 Gone
    /// once "stop" has revoked the session.
    /// </summary>
    async Task VerifyRemote(string snapshot)
    {
        await StopRemote();
        remote = CreateRemote();
        await remote.StartAsync(IPAddress.Loopback, 1);
        remote.SetState(snapshot);
        using var client = new HttpClient { BaseAddress = new Uri(remote.BaseUrl) };
        var pairing = await (await client.PostAsync("/api/pair", new StringContent(JsonSerializer.Serialize(new { invite = remote.Session.Invite, code = remote.Session.Code }), Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync();
        using var auth = JsonDocument.Parse(pairing);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.RootElement.GetProperty("token").GetString());
        SendRemoteInfo();
        var results = new List<object>();
        long sequence = 0;
        foreach (var action in new[] { "scene-next", "scene-previous", "media-next", "media-previous", "trash", "hide", "stop" })
        {
            // Sequence numbers rise from 1, one per command; a command passes when its reply has a
            // success status.
            var response = await client.PostAsync("/api/command", new StringContent(JsonSerializer.Serialize(new { action, sequence = ++sequence }), Encoding.UTF8, "application/json"));
            results.Add(new { name = action, passed = response.IsSuccessStatusCode });
        }
        var state = await client.GetAsync("/api/state");
        results.Add(new { name = "revoked-after-stop", passed = state.StatusCode == HttpStatusCode.Gone });
        await StopRemote();
        SendRemoteInfo();
        Send(new { type = "remote-verified", results });
    }
    /// <summary>
    /// remote is cleared before anything else, so ExecuteRemote's remote != owner check refuses
    /// late commands; waiting commands are resolved to false, and the server is disposed last.
    /// </summary>
    async Task StopRemote()
    {
        var stopped = remote;
        remote = null;
        stopped?.Session.Revoke();
        remoteTunnel?.Dispose();
        remoteTunnel = null;
        foreach (var pending in remotePending.Values) pending.TrySetResult(false);
        remotePending.Clear();
        remoteUrl = "";
        if (stopped is not null) await stopped.DisposeAsync();
    }
    /// <summary>
    /// The lambda captures server before it is assigned, so each command passes the very instance
    /// it came from; by the time a command arrives, server is set.
    /// </summary>
    RemoteControlServer CreateRemote()
    {
        RemoteControlServer? server = null;
        server = new RemoteControlServer(Path.Combine(AppContext.BaseDirectory, "wwwroot"), command => ExecuteRemote(command, server!), null);
        return server;
    }
    /// <summary>
    /// Forwards a remote command to the page and waits for its answer. It returns false at once
    /// when the window is closing, the server has been replaced or the session is inactive, and
    /// false after 4 seconds without an answer.
    /// </summary>
    async Task<bool> ExecuteRemote(RemoteCommand command, RemoteControlServer owner)
    {
        var id = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing this from the dispatcher does not run
        // the server's waiting code inline on the UI thread.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await Dispatcher.InvokeAsync(() =>
        {
            if (closing || remote != owner || !owner.Session.Active) { completion.TrySetResult(false); return; }
            remotePending[id] = completion;
            Send(new { type = "remote-command", id, action = command.Action, sceneId = command.SceneId, deadline = DateTimeOffset.UtcNow.AddSeconds(4).ToUnixTimeMilliseconds(), expiresAt = owner.Session.ExpiresAt });
        });
        try
        {
            // The same 4-second window is sent to the page as deadline, so both sides give up at
            // about the same time.
            try { return await completion.Task.WaitAsync(TimeSpan.FromSeconds(4)); }
            catch (TimeoutException) { return false; }
        }
        finally { await Dispatcher.InvokeAsync(() => remotePending.Remove(id)); }
    }
    /// <summary>
    /// Reads base64-encoded frames, decodes them to BGRA32, and drops any frame that is not
    /// 1920x1080 or 1280x720, or that arrives while the license is not allowed outside
    /// verification.
    /// </summary>
    async Task ProcessFrames()
    {
        await foreach (var frame in frames.Reader.ReadAllAsync())
        {
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(frame));
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                BitmapSource source = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
                // For example a 1366x768 frame is skipped and never reaches either output.
                if (!(source.PixelWidth == 1920 && source.PixelHeight == 1080) && !(source.PixelWidth == 1280 && source.PixelHeight == 720)) continue;
                if (!verify && license?.Allowed != true) continue;
                if (!verify && license!.Watermark)
                {
                    int w = source.PixelWidth, h = source.PixelHeight;
                    // The watermark for a size is prepared on the dispatcher the first time that
                    // size is seen.
                    if (!BrandWatermark.Ready(w, h)) await Dispatcher.InvokeAsync(() => BrandWatermark.Prepare(w, h));
                    // Four bytes per pixel: 1920x1080 needs 8,294,400 bytes.
                    var marked = new byte[w * h * 4];
                    source.CopyPixels(marked, w * 4, 0);
                    BrandWatermark.BlendRaw(marked, w, h);
                    source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, marked, w * 4);
                    source.Freeze();
                }
                if (presentationActive)
                {
                    // Frozen so the dispatcher thread can use a bitmap made on this pool thread.
                    source.Freeze();
                    await Dispatcher.InvokeAsync(() => presentation?.Present(source));
                }
                var camera = output;
                if (camera is not null)
                {
                    try
                    {
                        // The camera always gets 1280x720; a 1920x1080 frame is scaled by
                        // 1280/1920 and 720/1080, both two thirds, and a 1280x720 frame is passed
                        // as it is.
                        BitmapSource scaled = source.PixelWidth != 1280 ? new TransformedBitmap(source, new ScaleTransform(1280.0 / source.PixelWidth, 720.0 / source.PixelHeight)) : source;
                        var pixels = new byte[1280 * 720 * 4];
                        scaled.CopyPixels(pixels, 1280 * 4, 0);
                        camera.Write(pixels);
                        Interlocked.Increment(ref cameraFrames);
                    }
                    catch
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (output != camera) return;
                            camera.Dispose();
                            output = null;
                            Send(new { type = "output", running = presentationActive, target = presentationActive ? "window" : "camera", message = L.T("No pudimos enviar video. La salida se detuvo; vuelve a activarla.", "We couldn't send video. The output stopped; turn it on again.") });
                        });
                    }
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// Returns whether the hotkey id belongs to this window. While closing, or when unlicensed
    /// outside verification, ids 10 to 18 and Escape are reported handled without doing anything.
    /// </summary>
    bool ToolHotkey(int id)
    {
        if (closing || !verify && license?.Allowed != true) return id is >= 10 and <= 18 or EscapeHotkey;
        switch (id)
        {
            case >= 10 and <= 15:
                // Ids 10 to 15 index AnnotationTools.All from 0, so id 12 picks the third tool;
                // pressing the key of the active tool turns the tool off.
                var tool = AnnotationTools.All[id - 10];
                SetAnnotateTool(annotateTool == tool ? null : tool);
                return true;
            case 16: UndoDrawing(); return true;
            case 17: ClearDrawings(); return true;
            case 18:
                if (dial is null) Send(new { type = "dial-toggle" }); else dial.Close();
                return true;
            case EscapeHotkey: SetAnnotateTool(null); return true;
            default: return false;
        }
    }
    /// <summary>
    /// Handles the page's messages for the drawing overlay, the tool dial and the camera bubble,
    /// plus verification-only probes.
    /// </summary>
    async Task HandleScreen(string type, JsonElement root)
    {
        // A lapsed member cannot draw or open the tool dial.
        if (!verify && license?.Allowed != true)
        {
            // Only these two requests get a notice; every other screen message is ignored while
            // access is lapsed.
            if (type == "dial-show" || (type == "annotate-tool"
                && root.TryGetProperty("tool", out var locked) && locked.ValueKind == JsonValueKind.String)) Send(new { type = "notice", text = L.T("Activa tu suscripción.", "Activate your subscription.") });
            return;
        }
        // Both helpers fall back when the property is missing or has another JSON type.
        static double Number(JsonElement p, string name, double fallback = 0) => p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;
        static string Text(JsonElement p, string name) => p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        switch (type)
        {
            case "annotate-check":
                if (verify)
                {
                    // The verification fixture draws one shape per tool, 220 by 50 pixels,
                    // starting at y 120 and 70 pixels apart, so the second tool spans y 190 to
                    // 240.
                    if (root.TryGetProperty("draw", out var fixture) && fixture.ValueKind == JsonValueKind.True)
                    {
                        annotations ??= CreateAnnotations(); annotations.Cover(CameraBubbleWindow.MonitorRects(annotations).All); if (!annotations.IsVisible) annotations.Show();
                        int fy = 0;
                        foreach (var t in AnnotationTools.All) { var y = 120 + fy++ * 70; annotations.AddShape(t, toolColors[t], new(200, y), new(420, y + 50)); }
                    }
                    // The snapshot name must be 1 to 40 lowercase letters, digits or hyphens
                    // because it becomes part of a file name; the saved PNG is cropped to the
                    // drawn area.
                    if (root.TryGetProperty("snapshot", out var snapshot) && snapshot.ValueKind == JsonValueKind.String && System.Text.RegularExpressions.Regex.IsMatch(snapshot.GetString()!, "^[a-z0-9-]{1,40}$") && annotations is not null)
                        SaveWindow(annotations, Path.Combine(AppContext.BaseDirectory, "verification", "annotate-" + snapshot.GetString()! + ".png"), new Rect(150, 80, 340, 460));
                    if (root.TryGetProperty("dialSnapshot", out var dialSnapshot) && dialSnapshot.ValueKind == JsonValueKind.True && dial is not null)
                        SaveWindow(dial, Path.Combine(AppContext.BaseDirectory, "verification", "dial.png"), null);
                    Send(new { type = "annotate-check", tool = annotateTool, count = annotations?.Count ?? 0, visible = annotations?.IsVisible ?? false,
                        dialVisible = dial?.IsVisible ?? false, dialHidden = dial?.HiddenFromCapture ?? false, dialInside = dial?.Inside() ?? false,
                        dialLeft = dial?.Left, dialTop = dial?.Top, dialWidth = dial?.ActualWidth, dialOpacity = dial?.Transparency, dialScale = dial?.Scale });
                }
                break;
            case "annotate-tool":
                // A missing, non-string or unknown tool name turns drawing off.
                SetAnnotateTool(root.TryGetProperty("tool", out var wanted) && wanted.ValueKind == JsonValueKind.String && AnnotationTools.All.Contains(wanted.GetString()!) ? wanted.GetString() : null);
                break;
            case "annotate-undo": UndoDrawing(); break;
            case "annotate-clear": ClearDrawings(); break;
            case "annotate-colors":
                // Only colours in the #rrggbb form are taken, for known tools only; "#ff8000"
                // gives 0xFF8000, and the byte casts keep the low 8 bits of each shift: R 255, G
                // 128, B 0.
                if (root.TryGetProperty("colors", out var colors) && colors.ValueKind == JsonValueKind.Object)
                    foreach (var t in AnnotationTools.All)
                        if (colors.TryGetProperty(t, out var value) && value.ValueKind == JsonValueKind.String && System.Text.RegularExpressions.Regex.IsMatch(value.GetString()!, "^#[0-9a-fA-F]{6}$"))
                        { var rgb = Convert.ToInt32(value.GetString()![1..], 16); toolColors[t] = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb); }
                // The active tool picks up its new colour at once.
                if (annotateTool is not null) annotations?.SetTool(annotateTool, toolColors[annotateTool]);
                RefreshDial();
                break;
            case "dial-show":
                // A missing or non-numeric transparency resets it to 0.
                dialTransparency = root.TryGetProperty("transparency", out var tr) && tr.ValueKind == JsonValueKind.Number ? tr.GetInt32() : 0;
                // Scale is clamped to 0.6..1.8; missing or non-finite values give 1.
                dialScale = root.TryGetProperty("scale", out var sc) && sc.ValueKind == JsonValueKind.Number && double.IsFinite(sc.GetDouble()) ? Math.Clamp(sc.GetDouble(), 0.6, 1.8) : 1;
                // A position is used only when both x and y are numbers, each clamped to 0..1;
                // otherwise the dial takes its default place.
                dialPlace = root.TryGetProperty("x", out var px) && px.ValueKind == JsonValueKind.Number && root.TryGetProperty("y", out var py) && py.ValueKind == JsonValueKind.Number
                    ? (Math.Clamp(px.GetDouble(), 0.0, 1.0), Math.Clamp(py.GetDouble(), 0.0, 1.0)) : null;
                ShowDial();
                break;
            case "dial-scale":
                dialScale = root.TryGetProperty("value", out var sv) && sv.ValueKind == JsonValueKind.Number && double.IsFinite(sv.GetDouble()) ? Math.Clamp(sv.GetDouble(), 0.6, 1.8) : 1;
                if (dial is not null) { dial.SetScale(dialScale); dial.KeepInside(); }
                break;
            case "dial-reset":
                dialScale = 1; dialPlace = null;
                if (dial is not null) { dial.SetScale(1); dial.PlaceDefault(); }
                // The page is told the geometry is back to default, with null coordinates.
                Send(new { type = "dial-geometry", scale = 1.0, x = (double?)null, y = (double?)null });
                break;
            case "dial-hide":
                // Without a dial the page still gets open=false; otherwise the dial's Closed
                // handler sends it.
                if (dial is not null) dial.Close(); else Send(new { type = "dial", open = false });
                break;
            case "dial-opacity":
                dialTransparency = root.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
                if (dial is not null) dial.Transparency = dialTransparency;
                break;
            case "bubble-extras":
                bubble?.ApplyExtras(BubbleExtras.From(root, bubble.Extras));
                break;
            case "screen-sim":
                // Verification only: drive the real windows directly.
                if (!verify) break;
                object? sample = null;
                switch (Text(root, "action"))
                {
                    case "bubble-drop": bubble?.SimulateDrop(Number(root, "x"), Number(root, "y")); break;
                    case "bubble-wheel": bubble?.Wheel((int)Number(root, "delta")); break;
                    case "bubble-menu-hide": bubble?.SimulateHideMenu(); break;
                    case "dial-centre": dial?.ToggleRing(); break;
                    case "dial-move": dial?.SimulateMove(Number(root, "x"), Number(root, "y")); break;
                    case "dial-resize": dial?.SimulateResize(Number(root, "delta")); break;
                    case "dial-wheel": dial?.Wheel((int)Number(root, "delta")); break;
                    case "dial-hover": dial?.Hover(Number(root, "on") > 0); break;
                    case "dial-press": dial?.Press(Text(root, "key")); break;
                    case "draw":
                        if (root.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array)
                            annotations?.Stroke(pts.EnumerateArray().Select(p => new Point(p[0].GetDouble(), p[1].GetDouble())).ToList());
                        break;
                    case "right-click": annotations?.RightClick(); break;
                    // Runs the same path as a real WM_HOTKEY, licence check included.
                    case "hotkey": ToolHotkey((int)Number(root, "key")); break;
                    case "capture":
                        if (root.TryGetProperty("probes", out var probes) && probes.ValueKind == JsonValueKind.Array)
                        {
                            sample = probes.EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString()!, p =>
                            {
                                // The probe colour is read as #rrggbb the same way as in
                                // annotate-colors.
                                var c = Convert.ToInt32(p.GetProperty("color").GetString()![1..], 16);
                                return ScreenCapture.Share(this, new(p.GetProperty("x").GetDouble(), p.GetProperty("y").GetDouble(), p.GetProperty("w").GetDouble(), p.GetProperty("h").GetDouble()), Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c), 40);
                            });
                        }
                        break;
                }
                // Lets queued dispatcher work run before ScreenState is read, so the reply
                // reflects the simulated action.
                await Task.Delay(120);
                Send(new { type = "screen-sim", id = Text(root, "id"), sample, state = ScreenState() });
                break;
        }
    }
    /// <summary>
    /// ToolEnded turns the tool off; Closed clears the field only if it still points at this layer,
    /// so a newer layer is not lost.
    /// </summary>
    AnnotationWindow CreateAnnotations()
    {
        var layer = new AnnotationWindow();
        layer.ToolEnded += () => SetAnnotateTool(null);
        layer.Closed += (_, _) => { if (annotations == layer) annotations = null; };
        return layer;
    }
    /// <summary>
    /// All tool changes, from hotkeys, the page and the dial, go through here; null ends drawing.
    /// </summary>
    void SetAnnotateTool(string? tool)
    {
        annotateTool = tool;
        if (tool is not null)
        {
            annotations ??= CreateAnnotations();
            // The monitor is taken from the dial, else the bubble, else the overlay itself.
            var monitor = CameraBubbleWindow.MonitorRects((Window?)dial ?? bubble ?? (Window)annotations);
            annotations.Cover(monitor.All);
            if (!annotations.IsVisible) annotations.Show();
            // The dial is raised again so the newly shown overlay does not cover it.
            if (dial is not null) ScreenWindows.KeepOnTop(dial);
        }
        annotations?.SetTool(tool, tool is null ? Colors.Transparent : toolColors[tool]);
        // Ending the tool closes the overlay only when it has no strokes; otherwise the drawings
        // stay on screen.
        if (tool is null && annotations is { Count: 0 }) annotations.Close();
        var handle = new WindowInteropHelper(this).Handle;
        // While a tool is active, Escape is a global hotkey that ends it.
        if (tool is not null && !escapeRegistered) escapeRegistered = RegisterHotKey(handle, EscapeHotkey, 0x4000, 0x1B);
        else if (tool is null && escapeRegistered) { UnregisterHotKey(handle, EscapeHotkey); escapeRegistered = false; }
        RefreshDial(); Send(new { type = "annotate-state", tool });
    }
    void UndoDrawing()
    {
        // The overlay closes only when no tool is active and the undo removed its last stroke.
        annotations?.Undo();
        if (annotateTool is null && annotations is { Count: 0 }) annotations.Close();
    }
    void ClearDrawings()
    {
        // With no tool active, clearing also closes the overlay.
        annotations?.Clear();
        if (annotateTool is null) annotations?.Close();
    }
    /// <summary>
    /// Creates the dial once and reuses it; every call refreshes its state, raises it, and tells
    /// the page whether it is hidden from capture.
    /// </summary>
    void ShowDial()
    {
        if (dial is null)
        {
            var opened = new ToolDialWindow();
            opened.Command += OnDialCommand;
            opened.GeometryChanged += () =>
            {
                dialScale = opened.Scale;
                dialPlace = opened.Position();
                // Scale is rounded to 2 decimals and position to 4 before being sent to the page
                // for saving.
                Send(new { type = "dial-geometry", scale = Math.Round(dialScale, 2), x = Math.Round(dialPlace!.Value.X, 4), y = Math.Round(dialPlace.Value.Y, 4) });
            };
            // Only this dial's own close clears the field; the page hears about it either way.
            opened.Closed += (_, _) => { if (dial == opened) dial = null; Send(new { type = "dial", open = false }); };
            dial = opened;
            opened.Transparency = dialTransparency;
            opened.SetScale(dialScale);
            RestorePosition(opened);
            opened.Show(); RestorePosition(opened); // one re-apply once the window is placed and measured
        }
        RefreshDial();
        ScreenWindows.KeepOnTop(dial);
        Send(new { type = "dial", open = true, excluded = dial.HiddenFromCapture });
    }
    void RestorePosition(ToolDialWindow window)
    {
        if (dialPlace is { } p) window.PlaceAt(p.X, p.Y); else window.PlaceDefault();
    }
    /// <summary>
    /// With no tool active, the dial shows the arrow colour, so "arrow" must be a key in
    /// toolColors.
    /// </summary>
    void RefreshDial() => dial?.ShowState(annotateTool, toolColors[annotateTool ?? "arrow"], bubble is not null);
    void OnDialCommand(string key)
    {
        switch (key)
        {
            case "color":
                var tool = annotateTool ?? "arrow";
                // Moves to the next palette colour. A colour not in the palette gives index -1, so
                // (-1+1+n)%n picks entry 0; with 8 colours, index 7 wraps to (7+1+8)%8 = 0.
                var index = Array.IndexOf(AnnotationTools.Palette, toolColors[tool]);
                toolColors[tool] = AnnotationTools.Palette[(index + 1 + AnnotationTools.Palette.Length) % AnnotationTools.Palette.Length];
                if (annotateTool is not null) annotations?.SetTool(annotateTool, toolColors[annotateTool]);
                RefreshDial();
                // All tool colours go back to the page as lowercase #rrggbb.
                Send(new { type = "annotate-colors", colors = toolColors.ToDictionary(p => p.Key, p => $"#{p.Value.R:x2}{p.Value.G:x2}{p.Value.B:x2}") });
                break;
            case "undo": UndoDrawing(); break;
            case "clear": ClearDrawings(); break;
            case "bubble": Send(new { type = "bubble-toggle" }); break;
            case "opacity":
                // Cycles 0, 50, 80, 90, then back to 0; any other value restarts at 0.
                dialTransparency = dialTransparency switch { 0 => 50, 50 => 80, 80 => 90, _ => 0 };
                if (dial is not null) dial.Transparency = dialTransparency;
                Send(new { type = "dial-opacity", transparency = dialTransparency });
                break;
            case "hide": dial?.Close(); break;
            default:
                // Any other key that names a tool selects it, or turns it off if it is already
                // active.
                if (AnnotationTools.All.Contains(key)) SetAnnotateTool(annotateTool == key ? null : key);
                break;
        }
    }
    /// <summary>
    /// Renders the window's content at 96 DPI into a PNG, cropped to part when it is given. The
    /// crop is cut at the right and bottom edges: a raw width of 1920 with X 150 and width 340
    /// keeps 340 pixels.
    /// </summary>
    static void SaveWindow(Window window, string path, Rect? part)
    {
        // Capture the element already rendered on screen.
        window.UpdateLayout();
        var raw = new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth), (int)Math.Ceiling(window.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        raw.Render(window.Content as System.Windows.Media.Visual);
        BitmapSource bitmap = part is { } p ? new CroppedBitmap(raw, new((int)p.X, (int)p.Y, (int)Math.Min(p.Width, raw.PixelWidth - p.X), (int)Math.Min(p.Height, raw.PixelHeight - p.Y))) : raw;
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var fsOut = File.Create(path); encoder.Save(fsOut);
    }
    /// <summary>
    /// Snapshot of overlay, bubble, dial, monitor and hotkey state, returned to the page for
    /// screen-sim checks.
    /// </summary>
    object ScreenState()
    {
        Rect? layer = annotations is { IsVisible: true } shown ? new Rect(shown.Left, shown.Top, shown.Width, shown.Height) : null;
        // The monitor is picked the same way as in SetAnnotateTool, but falls back to this window.
        var monitor = CameraBubbleWindow.MonitorRects((Window?)dial ?? bubble ?? (Window)this);
        object? report = bubble?.Report();
        var frame = bubble?.FrameRect;
        return new
        {
            bubble = report,
            bubbleFrame = frame is { } f ? new { x = f.Left, y = f.Top, w = f.Width, h = f.Height } : null,
            annotate = annotateTool,
            annotateStrokes = annotations?.Count ?? 0,
            annotateVisible = annotations?.IsVisible ?? false,
            annotateClickThrough = annotations?.ClickThrough,
            annotateRect = layer is { } r ? new { x = r.Left, y = r.Top, w = r.Width, h = r.Height } : null,
            screen = new { x = monitor.All.Left, y = monitor.All.Top, w = monitor.All.Width, h = monitor.All.Height },
            workArea = new { x = monitor.Work.Left, y = monitor.Work.Top, w = monitor.Work.Width, h = monitor.Work.Height },
            escapeRegistered,
            colors = toolColors.ToDictionary(p => p.Key, p => $"#{p.Value.R:x2}{p.Value.G:x2}{p.Value.B:x2}"),
            dial = dial is null ? null : new
            {
                visible = dial.IsVisible, inside = dial.Inside(), scale = dial.Scale, expanded = dial.Expanded, opacity = dial.Opacity,
                transparency = dial.Transparency, hiddenFromCapture = dial.HiddenFromCapture,
                x = dial.Left, y = dial.Top, w = dial.Width, h = dial.Height
            }
        };
    }
    /// <summary>
    /// Deletes the renamed profile folders, skipping any that are still locked.
    /// </summary>
    void ClearDeletedProfiles()
    {
        foreach (var dir in Directory.GetDirectories(dataDir, "Browser.deleted-*"))
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Any engine failure stops the camera output and closes the window. A verification run first
    /// writes a single failed result naming the failure kind and reason.
    /// </summary>
    void OnBrowserFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // A stopped browser engine would leave the output frozen, so close it and the window.
        output?.Dispose(); output = null;
        if (verify)
        {
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "verification"));
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "verification", "results.json"),
                JsonSerializer.Serialize(new { verification = new { suite = "verification", results = new[] { new { name = "Browser engine stopped: " + e.ProcessFailedKind + " / " + e.Reason, passed = false } } }, failed = 1 }));
            closing = true; Close(); return;
        }
        MessageBox.Show(L.T("El motor visual se detuvo y cerramos la salida de video. Vuelve a abrir TelreRen; tu último proyecto guardado se conserva.", "The visual engine stopped and we closed the video output. Open TelreRen again; your last saved project is kept."), "TelreRen");
        closing = true; Close();
    }
    /// <summary>
    /// Each request is decided again, because the answer is not saved in the profile.
    /// </summary>
    void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Only the app's own page may use the camera, and only on a user gesture
        // (or in the gesture lab).
        e.SavesInProfile = false;
        e.State = e.Uri.StartsWith("https://studio.telreren.local/", StringComparison.Ordinal)
            && e.PermissionKind == CoreWebView2PermissionKind.Camera
            && (e.IsUserInitiated || gestureLab) ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
    }
    /// <summary>
    /// Every 16 ms: at most once a second it checks the remote session and tunnel, then posts a
    /// render-tick unless one is still waiting for the page.
    /// </summary>
    async void OnRenderTick(object? sender, EventArgs args)
    {
        if (remote is not null && !verify && !remoteStarting && DateTime.UtcNow > remoteCheck)
        {
            remoteCheck = DateTime.UtcNow.AddSeconds(1);
            // An expired session or a stopped tunnel shuts the remote down and asks the member for
            // a new QR code.
            if (!remote.Session.Active || (remoteTunnel is not null && !remoteTunnel.Running))
            { await StopRemote(); Send(new { type = "remote-info", active = false, message = L.T("El control caducó o se desconectó. Genera un nuevo QR.", "The remote expired or disconnected. Generate a new QR code.") }); }
            else Send(new { type = "remote-status", clients = remote.Session.Clients, expiresAt = remote.Session.ExpiresAt });
        }
        // Skip a tick while the page has not acknowledged the last one, for at most 250 ms.
        if (renderTickBusy && Environment.TickCount64 - renderTickSentAt < 250 || closing) return;
        renderTickBusy = true; renderTickSentAt = Environment.TickCount64;
        // If Send throws, for example before the browser exists, the flag is cleared so the next
        // tick tries again.
        try { Send(new { type = "render-tick" }); await Task.CompletedTask; } catch { renderTickBusy = false; }
    }
    /// <summary>
    /// The camera output keeps running; the page is told the output now targets the camera only.
    /// </summary>
    void OnPresentationClosed(object? sender, EventArgs args)
    {
        presentation = null; presentationActive = false; Send(new { type = "output", running = output is not null, target = "camera" });
    }
    void OnBubbleMoved(string corner) => Send(new { type = "bubble-moved", corner });
    void OnBubbleResized(double size) => Send(new { type = "bubble-resized", size });
    /// <summary>
    /// Gives a path relative to the data folder.
    /// </summary>
    string RelativeToData(string file) => Path.GetRelativePath(dataDir, file);
}
