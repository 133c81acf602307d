/*
 * Takes the WebView2 page's messages and carries them out in the window. Receive parses each
 * message and needs an object with a string "type". Dispatch then routes it to handlers for
 * outputs, the camera bubble, projects, the remote server, updates, language, privacy, the gesture
 * lab and verification. These handlers share the window's fields (presentation, output, bubble,
 * the shared buffers, the remote and update flags, closing) and report back to the page through
 * Send. An exception from the filtered list, raised anywhere in that chain, turns into a "notice"
 * message.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Windows;

namespace TelreRen;

/// <summary>The page's messages, as DESIGN.md's table lists them, each handed to its handler.</summary>
public sealed partial class StudioWindow
{
    // The largest frames the page writes into each shared buffer: the output and the camera bubble.
    const int FrameBufferBytes = 1920 * 1080 * 4, BubbleBufferBytes = 720 * 720 * 4;

    /// <summary>
    /// Because this is an event handler it is async void. The awaited dispatch runs inside the try,
    /// so a listed exception thrown by any handler, even after an await, still reaches the catch.
    /// </summary>
    async void Receive(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Elements taken from this document stay valid only until it is disposed at the end of
            // the try. That is why lab-sample clones its sample before queuing it.
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            // A message that is not an object with a string type is dropped without reply. For
            // example, a page posting the bare string "ready" arrives as JSON text, and it stops
            // here.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var kind) || kind.ValueKind != JsonValueKind.String) return;
            await Dispatch(kind.GetString()!, root);
        }
        // A failed message tells the member why and leaves the studio running.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException
            or JsonException or KeyNotFoundException or FormatException or HttpRequestException or ArgumentException or COMException)
        {
            // Once closing is set, no notice is sent to a page that is being torn down.
            if (!closing) Send(new { type = "notice", text = ex.Message });
        }
    }

    /// <summary>
    /// Missing or non-string values come back as "". For example, {"id":5} gives an empty id.
    /// </summary>
    static string Text(JsonElement root, string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    /// <summary>
    /// Only a literal JSON true counts. The string "true" or the number 1 give false.
    /// </summary>
    static bool On(JsonElement root, string name = "on") => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    // The page may post a project or a snapshot as an object or as JSON text.
    static string? Json(JsonElement root, string name) => !root.TryGetProperty(name, out var v) || v.ValueKind == JsonValueKind.Null ? null
        : v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();

    async Task Dispatch(string type, JsonElement root)
    {
        switch (type)
        {
            case "ready": await Ready(); break;
            case "render-done": renderTickBusy = false; break;
            // The result of TryWrite is ignored, so a frame the channel refuses is dropped. A
            // message without data writes "".
            case "frame": frames.Writer.TryWrite(Text(root, "data")); break;
            // A missing or non-numeric width or height makes GetProperty or GetInt32 throw. Both
            // exception types are in Receive's filter, so the page gets a notice.
            case "frame-raw": PresentRawFrame(root.GetProperty("width").GetInt32(), root.GetProperty("height").GetInt32()); break;
            case "bubble-frame": PresentBubbleFrame(root.GetProperty("width").GetInt32(), root.GetProperty("height").GetInt32()); break;
            case "output": SetOutput(Text(root, "target"), On(root)); break;
            case "camera-install":
            case "camera-uninstall":
                // Each call returns a message on failure or null on success. The camera state is
                // sent in both cases, so the page shows whatever state resulted.
                var failure = type == "camera-install" ? await MediaFoundationCamera.InstallAsync() : await MediaFoundationCamera.UninstallAsync();
                if (failure is not null) Send(new { type = "notice", text = failure });
                Send(new { type = "camera", state = MfCameraState() });
                break;
            case "project-open": await OpenProject(Text(root, "id")); break;
            case "project-create":
                // A blank project has no JSON yet; the page fills it on its first save.
                await OpenProject(await library.Create(Text(root, "name"), Json(root, "project")));
                break;
            case "project-rename": await library.Rename(Text(root, "id"), Text(root, "name")); SendProjectList(); break;
            case "project-duplicate": await library.Duplicate(Text(root, "id"), Text(root, "name")); SendProjectList(); break;
            case "project-active": await library.SetActive(Text(root, "id"), On(root, "active")); SendProjectList(); break;
            case "project-save":
                // When library.Store has no store for this id, the save goes to store instead. A
                // message without a project saves empty text, and Touch runs only after the save
                // succeeds.
                var id = Text(root, "id");
                await (library.Store(id) ?? store).Save(Json(root, "project") ?? "");
                await library.Touch(id);
                break;
            // Hours defaults to 1 when it is absent or not a number. A fractional value such as
            // 1.5 makes GetInt32 throw FormatException, which becomes a notice.
            case "remote-start": await StartRemote(Text(root, "address"), root.TryGetProperty("hours", out var h) && h.ValueKind == JsonValueKind.Number ? h.GetInt32() : 1, On(root, "internet")); break;
            case "remote-stop": await StopRemote(); SendRemoteInfo(); break;
            case "remote-state": remote?.SetState(Json(root, "snapshot") ?? ""); break;
            case "remote-result":
                // An unknown id is ignored. Because TrySetResult is used, a second answer for the
                // same id has no effect.
                if (remotePending.TryGetValue(Text(root, "id"), out var pending)) pending.TrySetResult(On(root, "ok"));
                break;
            case "remote-verify": if (verify) await VerifyRemote(Json(root, "snapshot") ?? ""); break;
            // Without a numeric size the bubble asks for 220. SetBubble clamps the value and
            // checks the corner.
            case "bubble": SetBubble(On(root), Text(root, "corner"), root.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number ? size.GetDouble() : 220); break;
            case "update-check": await CheckForUpdate(true); break;
            case "update-download": await DownloadUpdate(); break;
            case "update-install":
                // With no downloaded setup the request does nothing. With "when":"exit" the studio
                // keeps running; any other value closes it at once.
                if (updateSetup is null) break;
                // The installer starts from the Closed handler, once every resource is released.
                updateOnExit = updateSetup;
                if (Text(root, "when") == "exit") Send(new { type = "notice", text = L.T("La actualización se instalará al cerrar TelreRen.", "The update will be installed when you close TelreRen.") });
                else Close();
                break;
            case "lang":
                // Any value but "es" or "en" makes SaveLang throw ArgumentException, which becomes
                // a notice. The lang reply is sent only after the choice is saved.
                AppSettings.SaveLang(Text(root, "lang"));
                Send(new { type = "lang", lang = L.Lang });
                break;
            case "open-url":
                if (Uri.TryCreate(Text(root, "url"), UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps
                    && OpenableHosts.Any(host => url.Host == host || url.Host.EndsWith("." + host, StringComparison.Ordinal)))
                    Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true })?.Dispose();
                break;
            case "privacy-export": await PrivacyExport(); break;
            case "privacy-wipe": await PrivacyWipe(); break;
            case "lab-sample": if (gestureLab && root.TryGetProperty("sample", out var sample)) labSamples.Enqueue(sample.Clone()); break;
            case "lab-save": if (gestureLab) SaveLabSamples(); break;
            case "verify-done": if (verify) FinishVerification(root.GetProperty("results")); break;
            default:
                // Types that match no case and no prefix are ignored.
                if (type.StartsWith("ai-", StringComparison.Ordinal)) await HandleAi(type, root);
                else if (type.StartsWith("annotate-", StringComparison.Ordinal) || type.StartsWith("dial-", StringComparison.Ordinal) || type is "bubble-extras" or "screen-sim") await HandleScreen(type, root);
                break;
        }
    }

    async Task Ready()
    {
        // The library has to load before its current project can be opened. The state messages
        // after it give the page its starting view.
        await library.Load();
        await OpenProject(library.Current);
        Send(new { type = "lang", lang = L.Lang });
        Send(new { type = "plan", plan = license?.Plan, watermark = !verify && license?.Watermark != false });
        Send(new { type = "camera", state = MfCameraState() });
        SendRemoteInfo();
        if (gestureLab) Send(new { type = "gesture-lab" });
        // When hotkey is false, Ctrl+Shift+H is put in front of the missing tool shortcuts.
        // Otherwise only the tool shortcuts are reported.
        var missing = hotkey ? toolHotkeysMissing : ["Ctrl+Shift+H", .. toolHotkeysMissing];
        if (missing.Count > 0)
            Send(new { type = "notice", text = L.T("Otro programa ya usa estos atajos: ", "Another program already uses these shortcuts: ") + string.Join(", ", missing) });
        // The flag starts the update loop once per window, even if the page sends ready again
        // after a reload. The task is discarded, not awaited.
        if (!verify && !updateLoopStarted) { updateLoopStarted = true; _ = UpdateLoop(); }
    }

    void SendProjectList() => Send(new { type = "project-list", list = ProjectList() });

    void SetOutput(string target, bool on)
    {
        // Any target other than "window" is treated as the virtual camera.
        if (target == "window")
        {
            if (on && presentation is null)
            {
                presentation = new PresentationWindow();
                presentation.Closed += OnPresentationClosed;
                presentation.Show();
                presentationActive = true;
                // The page writes raw BGRA frames for the presentation window into this buffer.
                sharedFrames ??= browser.CoreWebView2.Environment.CreateSharedBuffer(FrameBufferBytes);
                browser.CoreWebView2.PostSharedBufferToScript(sharedFrames, CoreWebView2SharedBufferAccess.ReadWrite, "{\"target\":\"window\"}");
            }
            else if (!on) { presentation?.Close(); return; } // OnPresentationClosed answers
            // A request to open an already open window just repeats the running state.
            Send(new { type = "output", running = true, target = "window" });
            return;
        }
        if (on && output is null)
        {
            // The per-user filter serves DirectShow hosts; the installed Media Foundation camera
            // serves the rest. Either one is enough to start.
            var registered = VirtualCameraRegistration.Ensure();
            if (!MediaFoundationCamera.Start() && !registered)
            {
                Send(new { type = "output", running = false, target = "camera", message = L.T("No encontramos la cámara virtual. Instálala desde Salida.", "We couldn't find the virtual camera. Install it from Output.") });
                return;
            }
            output = new VirtualCamera();
            virtualCamera = true;
            // The frame count starts again at zero for each camera session.
            Interlocked.Exchange(ref cameraFrames, 0);
        }
        else if (!on)
        {
            output?.Dispose(); output = null; virtualCamera = false;
            // Stop runs on the thread pool without being awaited, so this handler returns before
            // the camera has stopped.
            Task.Run(MediaFoundationCamera.Stop);
        }
        // The current state is reported even when the request changed nothing.
        Send(new { type = "output", running = virtualCamera, target = "camera", camera = virtualCamera, frames = Interlocked.Read(ref cameraFrames) });
    }

    void PresentRawFrame(int width, int height)
    {
        // The size is computed in long so oversized values can't overflow int: 50000 × 50000 × 4
        // would wrap in int. A 1920 × 1080 frame is exactly FrameBufferBytes and passes.
        if (presentation is null || sharedFrames is null || width <= 0 || height <= 0 || (long)width * height * 4 > FrameBufferBytes) return;
        // As in ProcessFrames, frames stop reaching the output as soon as access lapses.
        if (!verify && license?.Allowed != true) return;
        // The pixel array is reused while the frame size stays the same.
        if (rawPixels?.Length != width * height * 4) rawPixels = new byte[width * height * 4];
        Marshal.Copy(sharedFrames.Buffer, rawPixels, 0, rawPixels.Length);
        // When verify is false, the licence check above has already returned if license was null,
        // so license is not null here.
        presentation.PresentRaw(rawPixels, width, height, !verify && license!.Watermark);
    }

    void SetBubble(bool on, string corner, double size)
    {
        if (!on) { bubble?.Close(); return; }
        if (bubble is null)
        {
            var opened = new CameraBubbleWindow(CameraBubbleWindow.Corners.Contains(corner) ? corner : "bottom-right", Math.Clamp(size, CameraBubbleWindow.MinSize, CameraBubbleWindow.MaxSize));
            opened.Moved += OnBubbleMoved;
            opened.Resized += OnBubbleResized;
            opened.Closed += (_, _) =>
            {
                // A Closed event from an earlier bubble that arrives after a new one has opened
                // leaves the new bubble's state alone.
                if (bubble != opened) return;
                bubble = null; bubbleFrames?.Dispose(); bubbleFrames = null; bubblePixels = null;
                RefreshDial(); Send(new { type = "bubble", open = false });
            };
            bubble = opened;
            opened.Show();
            // The page writes the presenter's camera as square BGRA frames into this buffer for the round bubble.
            bubbleFrames = browser.CoreWebView2.Environment.CreateSharedBuffer(BubbleBufferBytes);
            browser.CoreWebView2.PostSharedBufferToScript(bubbleFrames, CoreWebView2SharedBufferAccess.ReadWrite, "{\"target\":\"bubble\",\"width\":720,\"height\":720}");
            RefreshDial();
        }
        Send(new { type = "bubble", open = true });
    }

    void PresentBubbleFrame(int width, int height)
    {
        // Unlike the raw frames, bubble frames are not checked against the licence.
        if (bubble is null || bubbleFrames is null || width <= 0 || height <= 0 || (long)width * height * 4 > BubbleBufferBytes) return;
        if (bubblePixels?.Length != width * height * 4) bubblePixels = new byte[width * height * 4];
        Marshal.Copy(bubbleFrames.Buffer, bubblePixels, 0, bubblePixels.Length);
        bubble.Present(bubblePixels, width, height);
    }

    async Task StartRemote(string address, int hours, bool internet)
    {
        // The flag makes a second start request ignored while one is in progress. SendRemoteInfo
        // runs before and after, so the page can show the progress.
        if (remoteStarting) return;
        remoteStarting = true;
        SendRemoteInfo();
        string? problem = null;
        try
        {
            await StopRemote();
            var server = remote = CreateRemote();
            if (internet)
            {
                // The tunnel reaches the server on loopback and brings the phone's requests from
                // its public address.
                await server.StartAsync(IPAddress.Loopback, Math.Clamp(hours, 1, 4));
                remoteTunnel = new RemoteTunnel();
                remoteUrl = server.PublicOrigin = await remoteTunnel.StartAsync(server.BaseUrl);
            }
            else
            {
                if (!IPAddress.TryParse(address, out var ip)) throw new InvalidOperationException(L.T("Selecciona una dirección de tu red local.", "Select an address on your local network."));
                await server.StartAsync(ip, Math.Clamp(hours, 1, 4));
                remoteUrl = server.BaseUrl;
            }
            remoteCheck = DateTime.UtcNow.AddSeconds(1);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.Net.Sockets.SocketException or System.ComponentModel.Win32Exception)
        {
            problem = e.Message;
            // Stopping again releases any server or tunnel that started before the failure.
            await StopRemote();
        }
        finally { remoteStarting = false; }
        SendRemoteInfo();
        if (problem is not null) Send(new { type = "notice", text = problem });
    }

    async Task DownloadUpdate()
    {
        if (pendingUpdate is not { } update || updateBusy) return;
        updateBusy = true;
        try
        {
            updateSetup = await updates.DownloadAsync(update, Path.Combine(dataDir, "updates"), lifetime.Token);
            updateVersion = update.Version;
            Send(new { type = "update-ready", version = updateVersion });
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or TaskCanceledException && !lifetime.IsCancellationRequested)
        {
            Send(new { type = "notice", text = e is InvalidDataException ? e.Message : L.T("No pudimos descargar la actualización. Revisa tu conexión.", "We couldn't download the update. Check your connection.") });
        }
        finally { updateBusy = false; }
    }

    async Task PrivacyExport()
    {
        var dialog = new SaveFileDialog { FileName = "TelreRen-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json", DefaultExt = ".json", Filter = "JSON|*.json" };
        // Cancelling the dialog writes nothing and sends no notice.
        if (dialog.ShowDialog(this) != true) return;
        var data = new { exported = DateTimeOffset.UtcNow, projects = await library.ExportAll(), ai = AiPrivacyExport() };
        await File.WriteAllTextAsync(dialog.FileName, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        Send(new { type = "notice", text = L.T("Exportamos tus datos.", "Your data was exported.") });
    }

    async Task PrivacyWipe()
    {
        // Closing must not save the erased project again, so everything stops before the wipe.
        closing = true;
        await StopRemote();
        output?.Dispose(); output = null; presentation?.Close(); bubble?.Close(); dial?.Close(); annotations?.Close();
        // Each step returns the paths it could not remove, and these are gathered into left.
        var left = await AiPrivacyWipe();
        left.AddRange(await library.EraseAll());
        left.AddRange(await rootStore.EraseAll());
        license?.Forget();
        // What couldn't be removed now is named in the marker, for FinishPendingWipe at the next
        // start; the first line is kept as the time of the request.
        File.WriteAllLines(Path.Combine(dataDir, WipeMarker), [DateTimeOffset.UtcNow.ToString("O"), .. left.Select(Path.GetFileName).OfType<string>()]);
        Close();
    }

    void SaveLabSamples()
    {
        // With no samples, no file is written and no notice is sent.
        if (labSamples.Count == 0) return;
        var folder = Path.Combine(dataDir, "gesture-lab");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "samples-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(labSamples.ToArray()));
        // The count is read before Clear, so the notice gives the number that was saved.
        var count = labSamples.Count;
        labSamples.Clear();
        Send(new { type = "notice", text = L.T($"Guardamos {count} muestras en ", $"Saved {count} samples in ") + RelativeToData(file) });
    }

    void FinishVerification(JsonElement results)
    {
        // The same file OnBrowserFailed writes, with the page's own results.
        var failed = results.ValueKind == JsonValueKind.Array ? results.EnumerateArray().Count(r => r.TryGetProperty("passed", out var passed) && passed.ValueKind != JsonValueKind.True) : 0;
        // The results are written in a verification folder beside the executable, not in the data
        // folder.
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "verification"));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "verification", "results.json"),
            JsonSerializer.Serialize(new { verification = new { suite = "verification", results }, failed }));
        // Setting closing before Close stops later messages from sending notices.
        closing = true; Close();
    }
}
