/*
 * Routes the ai-* messages from the UI bridge to the key store, the provider service and one
 * recording session at a time. Every request is answered through the send callback with an
 * anonymous object rather than a return value. Handle is the single entry point: it checks the
 * plan gate, dispatches on the type string, and turns known exception kinds into ai-error
 * messages. The Session property is the shared state: Start sets it, WatchSession polls it, and
 * stop, shutdown, wipe and a failed start clear it. Stored settings are repaired to allowed values
 * before use, and ValidateSettings merges incoming fields onto them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelreRen;

/// <summary>
/// Handles the ai-* bridge messages for the AI notes feature.
/// </summary>
public sealed class AiController
{
    private readonly AiStore store;
    private readonly AiService service;
    /// <summary>
    /// Called again on every Pro check and config build, so a plan change takes effect on the next
    /// message.
    /// </summary>
    private readonly Func<string> plan;
    /// <summary>
    /// When true, Pro is granted whatever the plan returns, the config reports pro, and the flag is
    /// copied onto each new session.
    /// </summary>
    private readonly bool verify;
    /// <summary>
    /// Every reply, error and result leaves through this callback; Handle itself returns no data.
    /// </summary>
    private readonly Action<object> send;
    // true == the recording includes both the microphone and the meeting's sound
    private readonly Func<bool, IAudioSource> audio;
    /// <summary>
    /// Receives a suggested file name and an extension; a null result is treated as a cancelled
    /// export, and nothing is written.
    /// </summary>
    private readonly Func<string, string, string> saveDialog;

    /// <summary>How long shutdown waits for the recording to stop.</summary>
    public TimeSpan ShutdownLimit { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Holds the one active recording, or null; the stop handler and WatchSession compare
    /// references before clearing it.
    /// </summary>
    public AiNotesSession Session { get; private set; }

    public AiStore Store => store;

    public AiController(
        AiStore store,
        AiService service,
        Func<string> plan,
        bool verify,
        Action<object> send,
        Func<bool, IAudioSource> audioFactory,
        Func<string, string, string> saveDialog)
    {
        this.store = store;
        this.service = service;
        this.plan = plan;
        this.verify = verify;
        this.send = send;
        this.audio = audioFactory;
        this.saveDialog = saveDialog;
    }

    /// <summary>
    /// Checked at the top of Handle. The plan name is compared case-insensitively, so "Pro" and
    /// "PRO" both pass.
    /// </summary>
    private bool Pro => verify || string.Equals(plan(), "pro", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "0.##" prints up to two decimals and no thousands grouping, with the culture's decimal
    /// separator: 0.5 gives "0.5" or "0,5", and 2 gives "2".
    /// </summary>
    private static string UsdText(double value) =>
        value.ToString("0.##", CultureInfo.GetCultureInfo(L.Lang == "en" ? "en-US" : "es-CL"));

    /// <summary>
    /// Returns null unless root is an object with a string property of that name, so numbers, nulls
    /// and missing fields fall back to the caller's default instead of throwing.
    /// </summary>
    private static string Str(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Rejects absent or uncatalogued provider ids with a settings error before any store or
    /// service call uses them.
    /// </summary>
    private static string Provider(JsonElement root)
    {
        var p = Str(root, "provider");
        if (p == null || AiCatalog.Find(p) is null)
            throw new AiException("settings", L.T("Proveedor desconocido.", "Unknown provider."));
        return p;
    }

    /// <summary>Dispatches one of the ai-* messages. Never lets an exception escape to the UI.</summary>
    public async Task Handle(string type, JsonElement root)
    {
        try
        {
            // Without Pro, the only message let through is a stop of an existing session, so a
            // recording already running can still be ended and saved.
            if (!Pro && (type != "ai-notes-stop" || Session is null))
                throw new AiException("plan", L.T(
                    "Las notas con IA están incluidas en el plan Pro. Mejora tu plan para usarlas.",
                    "AI notes are included in the Pro plan. Upgrade your plan to use them."));

            switch (type)
            {
                case "ai-config-get":
                    SendConfig();
                    break;
                case "ai-key-set":
                    await KeySet(Provider(root), Str(root, "key"));
                    break;
                case "ai-key-delete":
                    store.DeleteKey(Provider(root));
                    SendConfig();
                    break;
                case "ai-models":
                {
                    var provider = Provider(root);
                    // No network call is made without a stored key; the error names the provider.
                    var key = store.GetKey(provider) ?? throw NoKey(provider);
                    send(new { type = "ai-models", provider,
                        models = await service.ListModels(provider, key) });
                    break;
                }
                case "ai-settings-set":
                    // A missing settings property passes default(JsonElement), whose Undefined
                    // kind makes ValidateSettings throw its settings-missing error.
                    store.SaveSettings(ValidateSettings(
                        root.TryGetProperty("settings", out var s) ? s : default));
                    SendConfig();
                    break;
                case "ai-notes-start":
                    await Start(root);
                    break;
                case "ai-notes-pause":
                    await (Session ?? throw NoSession()).PauseAsync();
                    break;
                case "ai-notes-resume":
                    await (Session ?? throw NoSession()).ResumeAsync();
                    break;
                case "ai-notes-stop":
                {
                    // StopAsync is awaited first. The reference check keeps a session that
                    // replaced this one from being cleared, and the list refresh uses the stopped
                    // session's project.
                    var session = Session ?? throw NoSession();
                    await session.StopAsync();
                    if (ReferenceEquals(Session, session)) Session = null;
                    SendNotes(session.ProjectId);
                    break;
                }
                case "ai-notes-list":
                    // A missing projectId lists notes for the empty id instead of failing.
                    SendNotes(Str(root, "projectId") ?? "");
                    break;
                case "ai-note-get":
                    send(new { type = "ai-note",
                        note = AiJson.Node(store.GetNote(Str(root, "id") ?? "") ?? throw NotFound()) });
                    break;
                case "ai-note-delete":
                    var deleteId = Str(root, "id") ?? "";
                    // A note belonging to the active recording cannot be deleted. With no session,
                    // null never equals deleteId.
                    if (Session?.Id == deleteId)
                        throw new AiException("busy", L.T(
                            "Esa nota se está grabando. Detén la grabación primero.",
                            "That note is being recorded. Stop the recording first."));
                    // DeleteNote's result is passed on as the project whose list is resent; null
                    // means nothing was deleted.
                    SendNotes(store.DeleteNote(deleteId) ?? throw NotFound());
                    break;
                case "ai-note-export":
                    var note = store.GetNote(Str(root, "id") ?? "") ?? throw NotFound();
                    // Any format other than txt, including none, exports Markdown.
                    var ext = Str(root, "format") == "txt" ? "txt" : "md";
                    // Each character invalid in a file name becomes a dash, for example "A/B"
                    // becomes "A-B". A title that trims to empty falls back to the default base
                    // name.
                    var suggested = new string(note.Title
                        .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
                    var path = saveDialog((suggested.Length > 0 ? suggested : "notas") + "." + ext, ext);
                    if (path != null)
                    {
                        // UTF8Encoding(true) writes a byte-order mark before the text.
                        await File.WriteAllTextAsync(path, AiService.ExportText(note, ext), new UTF8Encoding(true));
                        send(new { type = "ai-note-exported", id = note.Id, format = ext,
                            message = L.T("Nota exportada.", "Note exported.") });
                    }
                    break;
                default:
                    // The unrecognized type is appended to the message so the UI shows what was
                    // sent.
                    throw new AiException("unknown", L.T("Acción no reconocida.", "Unknown action.") + " " + type);
            }
        }
        catch (AiException ex)
        {
            // An AiException's code and message reach the UI unchanged.
            send(new { type = "ai-error", code = ex.Code, message = ex.Message });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // All file read and write failures collapse into one io message, and no exception
            // detail is sent.
            send(new { type = "ai-error", code = "io", message =
                L.T("No pudimos leer o guardar el archivo en este PC.",
                    "We could not read or write the file on this PC.") });
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException or InvalidDataException)
        {
            // Parsing and lookup failures are reported as a generic bad-request, without their
            // details.
            send(new { type = "ai-error", code = "bad-request", message =
                L.T("Solicitud no válida.", "Invalid request.") });
        }
    }

    private static AiException NoKey(string provider) => new("no-key", L.T(
        "Primero agrega tu clave de API de " + AiCatalog.Name(provider) + ".",
        "First add your " + AiCatalog.Name(provider) + " API key."));

    private static AiException NoSession() => new("no-session", L.T(
        "No hay una grabación en curso.", "There is no recording in progress."));

    private static AiException NotFound() => new("not-found", L.T(
        "Esa nota ya no existe.", "That note no longer exists."));

    /// <summary>
    /// Built fresh on each call from repaired settings, this month's stored spend and the live
    /// session. Money is rounded to four decimals and seconds to one, so 0.123456 shows as 0.1235.
    /// Only the key's configured flag and hint go out.
    /// </summary>
    public object ConfigPayload()
    {
        var settings = Settings();
        var month = AiStore.Month();
        return new
        {
            type = "ai-config",
            providers = AiCatalog.Json(),
            // never the raw key
            keys = AiCatalog.Ids.Select(id => new { id, configured = store.GetKey(id) is not null, hint = store.HintFor(id) }).ToArray(),
            settings = AiJson.Node(settings),
            usage = new { month, usd = Math.Round(store.MonthUsd(month), 4),
                session = Math.Round(Session?.Usd ?? 0, 4) },
            plan = verify ? "pro" : plan(),
            pro = verify,
            session = Session is null ? null : new
            {
                id = Session.Id, state = Session.State, projectId = Session.ProjectId,
                seconds = Math.Round(Session.Seconds, 1), usd = Math.Round(Session.Usd, 4),
            },
        };
    }

    /// <summary>
    /// Resent after every change to keys or settings so the UI always reflects stored state.
    /// </summary>
    private void SendConfig() => send(ConfigPayload());

    /// <summary>
    /// Sends one summary row per note, without Markdown or transcript; the full note comes through
    /// ai-note-get.
    /// </summary>
    private void SendNotes(string projectId) => send(new
    {
        type = "ai-notes", projectId,
        notes = store.ListNotes(projectId).Select(n => new
        { n.Id, n.Title, n.CreatedAt, n.Seconds, n.Usd, n.Partial }).ToArray(),
    });

    /// <summary>
    /// Loads stored settings and replaces any provider that cannot do its task, a blank model, an
    /// unknown audio or language value, or a non-positive limit. Callers can then rely on every
    /// field.
    /// </summary>
    public AiSettings Settings()
    {
        var loaded = store.LoadSettings();
        var defaults = AiCatalog.DefaultSettings();
        // settings saved by an older build may point at something that is gone
        if (!AiCatalog.CanTranscribe(loaded.Transcribe?.Provider)
            || string.IsNullOrWhiteSpace(loaded.Transcribe.Model))
            loaded.Transcribe = defaults.Transcribe;
        if (!AiCatalog.CanSummarize(loaded.Summary?.Provider)
            || string.IsNullOrWhiteSpace(loaded.Summary.Model))
            loaded.Summary = defaults.Summary;
        if (loaded.Audio is not ("mic" or "mic+system")) loaded.Audio = "mic";
        if (loaded.NoteLanguage is not ("auto" or "es" or "en")) loaded.NoteLanguage = "auto";
        // !(x > 0) also catches NaN, which x <= 0 would let through.
        if (!(loaded.MonthlyLimitUsd > 0)) loaded.MonthlyLimitUsd = defaults.MonthlyLimitUsd;
        if (!(loaded.SessionLimitUsd > 0)) loaded.SessionLimitUsd = defaults.SessionLimitUsd;
        return loaded;
    }

    /// <summary>
    /// A model id starts with a letter or digit, then allows letters, digits and . _ : / -, for 1
    /// to 100 characters in all. "org/model-1.5" passes; "-x" or a name with a space fails.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ModelId =
        new("^[A-Za-z0-9][A-Za-z0-9._:/\\-]{0,99}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Starts from the repaired stored settings and overwrites only the fields present in e, so a
    /// partial update keeps everything else.
    /// </summary>
    public AiSettings ValidateSettings(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw new AiException("settings", L.T("Faltan los ajustes.", "Settings are missing."));
        var s = Settings();

        // an omitted task keeps the stored choice
        AiChoice Choice(string name, AiChoice current, bool transcribe)
        {
            if (!e.TryGetProperty(name, out var c) || c.ValueKind != JsonValueKind.Object)
                return current;
            // An omitted provider keeps the current one, but an omitted model becomes the
            // provider's recommended model, not the current model.
            var provider = Str(c, "provider") ?? current.Provider;
            var model = Str(c, "model") ?? "";
            if (AiCatalog.Find(provider) is null)
                throw new AiException("settings", L.T("Proveedor desconocido.", "Unknown provider."));
            // Transcription requires a provider that can transcribe; the summary accepts any
            // catalogued provider here.
            if (transcribe && !AiCatalog.CanTranscribe(provider))
                throw AiService.NoTranscriber();
            if (model.Length == 0)
                model = AiCatalog.Recommended(provider, transcribe ? "transcribe" : "summary").Id;
            if (!ModelId.IsMatch(model))
                throw new AiException("settings", L.T("Nombre de modelo no válido.", "Invalid model name."));
            return new AiChoice(provider, model);
        }
        double Limit(string name, double current)
        {
            if (!e.TryGetProperty(name, out var v)) return current;
            // A present limit must be a JSON number from 0.05 to 10000, so a string "5" or a null
            // is rejected. The value is rounded to cents: 1.237 becomes 1.24.
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out var d)
                || double.IsNaN(d) || d < 0.05 || d > 10000)
                throw new AiException("settings", L.T(
                    "El límite de gasto debe estar entre US$0,05 y US$10.000.",
                    "The spending limit must be between US$0.05 and US$10,000."));
            return Math.Round(d, 2);
        }

        s.Transcribe = Choice("transcribe", s.Transcribe, true);
        s.Summary = Choice("summary", s.Summary, false);
        if (Str(e, "audio") is { } a)
            s.Audio = a is "mic" or "mic+system" ? a
                : throw new AiException("settings", L.T("Fuente de audio no válida.", "Invalid audio source."));
        if (Str(e, "noteLanguage") is { } nl)
            s.NoteLanguage = nl is "auto" or "es" or "en" ? nl
                : throw new AiException("settings", L.T("Idioma no válido.", "Invalid language."));
        s.MonthlyLimitUsd = Limit("monthlyLimitUsd", s.MonthlyLimitUsd);
        s.SessionLimitUsd = Limit("sessionLimitUsd", s.SessionLimitUsd);
        // The session limit is capped by the monthly one: monthly 5 with session 8 stores a
        // session limit of 5.
        if (s.SessionLimitUsd > s.MonthlyLimitUsd) s.SessionLimitUsd = s.MonthlyLimitUsd;
        return s;
    }

    /// <summary>
    /// Normalizes the key, then proves it by listing models with it. It is saved only after that
    /// call succeeds, and every outcome sends an ai-key-result.
    /// </summary>
    private async Task KeySet(string provider, string raw)
    {
        string key;
        try { key = AiService.NormalizeKey(provider, raw); }
        catch (AiException ex)
        {
            send(new { type = "ai-key-result", provider, ok = false, message = ex.Message,
                models = Array.Empty<string>() });
            return;
        }
        List<string> models;
        try { models = await service.ListModels(provider, key); }
        catch (AiException ex)
        {
            // invalid-key, forbidden and quota mean the key itself is at fault. Other codes get a
            // prefix saying the check could not be completed.
            var fault = ex.Code is "invalid-key" or "forbidden" or "quota";
            var detail = fault ? ex.Message
                : L.T("No pudimos comprobar la clave ahora: ", "We could not check the key right now: ") + ex.Message;
            send(new { type = "ai-key-result", provider, ok = false, message = detail,
                models = Array.Empty<string>() });
            return;
        }

        store.SetKey(provider, key);
        var current = Settings();
        // Read after SetKey, so the new provider is already counted as configured.
        var configured = store.ConfiguredProviders();
        // a brand-new key is immediately usable: select it instead of leaving a dead task selection
        if (AiCatalog.CanTranscribe(provider) && !configured.Contains(current.Transcribe.Provider))
            current.Transcribe = new AiChoice(provider, AiCatalog.Recommended(provider, "transcribe").Id);
        // Unlike transcription, the summary task is switched with no capability check whenever its
        // current provider has no key.
        if (!configured.Contains(current.Summary.Provider))
            current.Summary = new AiChoice(provider, AiCatalog.Recommended(provider, "summary").Id);
        store.SaveSettings(current);
        send(new { type = "ai-key-result", provider, ok = true,
            message = L.T("Clave de " + AiCatalog.Name(provider) + " verificada y guardada en este PC (cifrada).",
                AiCatalog.Name(provider) + " key verified and saved on this PC (encrypted).") , models });
        SendConfig();
    }

    /// <summary>The transcriber and the summarizer, with the customary fallback order.</summary>
    public ((string Provider, string Model, string Key) Transcribe,
        (string Provider, string Model, string Key) Summary) Resolve(AiSettings s)
    {
        (string Provider, string Model, string Key)? transcribe = null;

        // Records the provider as the transcriber only if a key is stored; false lets the fallback
        // loop try the next provider.
        bool Pick(string provider, string model)
        {
            var key = store.GetKey(provider);
            if (key == null) return false;
            transcribe = (provider, model, key);
            return true;
        }

        // The chosen transcriber wins if it can transcribe and has a key. Otherwise openai, groq,
        // then gemini are tried with their recommended models, so with only a groq key stored,
        // groq is used.
        if (AiCatalog.CanTranscribe(s.Transcribe.Provider) && Pick(s.Transcribe.Provider, s.Transcribe.Model)) { }
        else foreach (var provider in new[] { "openai", "groq", "gemini" })
                if (Pick(provider, AiCatalog.Recommended(provider, "transcribe").Id)) break;

        // No usable key for any transcriber stops here.
        if (transcribe == null) throw AiService.NoTranscriber();
        var chosen = transcribe.Value;

        (string, string, string) summary;
        // The chosen summarizer is used if it can summarize and has a key. An anthropic choice
        // without a key is an error rather than a silent switch. Otherwise the transcriber's
        // provider and key are reused with that provider's recommended summary model.
        if (AiCatalog.CanSummarize(s.Summary.Provider) && store.GetKey(s.Summary.Provider) is { } summaryKey)
            summary = (s.Summary.Provider, s.Summary.Model, summaryKey);
        else if (s.Summary.Provider == "anthropic")
            throw NoKey("anthropic");
        else
            summary = (chosen.Provider,
                AiCatalog.Recommended(chosen.Provider, "summary").Id, chosen.Key);

        return (chosen, summary);
    }

    private async Task Start(JsonElement root)
    {
        // A finished session is dropped so a new one can begin; an active one blocks the start.
        if (Session is { State: "saved" or "error" or "discarded" }) Session = null;
        if (Session is { State: "recording" or "paused" or "processing" or "starting" })
            throw new AiException("busy",
                L.T("Ya hay una grabación en curso.", "A recording is already in progress."));

        var projectId = Str(root, "projectId") ?? "";
        if (!AiStore.ValidId(projectId)) throw new AiException("bad-request", L.T(
            "Abre un proyecto para guardar las notas.", "Open a project to save the notes."));

        var settings = Settings();
        // any value the UI did not send keeps the stored one
        var audioSource = Str(root, "audio") ?? settings.Audio;
        if (audioSource is not ("mic" or "mic+system")) throw new AiException("settings",
            L.T("Fuente de audio no válida.", "Invalid audio source."));
        // Recording meeting sound needs consent sent as a JSON true; a missing field or the string
        // "true" fails.
        if (audioSource == "mic+system" && !(root.TryGetProperty("consent", out var c) && c.ValueKind == JsonValueKind.True))
            throw new AiException("consent", L.T(
                "Para grabar el audio de la reunión, avisa a los participantes que se tomarán notas y confirma la casilla.",
                "To record the meeting audio, tell the participants that notes will be taken and check the box."));

        // Checked before providers are resolved: once month spend reaches the limit, for example
        // 10 of 10, no new session starts.
        if (store.MonthUsd() >= settings.MonthlyLimitUsd)
            throw new AiException("limit-month", L.T(
                "Ya alcanzaste tu límite mensual de US$" + UsdText(settings.MonthlyLimitUsd) + " (estimado). Súbelo en los ajustes o espera al próximo mes.",
                "You already reached your monthly limit of US$" + UsdText(settings.MonthlyLimitUsd) + " (estimated). Raise it in the settings or wait for next month."));

        // Resolve can throw no-transcriber or no-key here, before any audio source is created.
        var (transcribe, summary) = Resolve(settings);
        // leave room for the minimum transcription a recording always costs, so the per-session
        // guard actually guards instead of rejecting every start
        var reserve = AiService.TranscribeCost(transcribe.Provider, transcribe.Model, 30, 0)
            + AiService.SummaryReserve(summary.Provider, summary.Model, 2000);
        // A session limit that cannot cover the reserve is refused before any audio source is
        // created.
        if (settings.SessionLimitUsd < reserve)
            throw new AiException("limit-session", L.T(
                "El límite por sesión (US$" + UsdText(settings.SessionLimitUsd) + ") es muy bajo para los modelos elegidos. Súbelo o elige modelos más económicos.",
                "The session limit (US$" + UsdText(settings.SessionLimitUsd) + ") is too low for the chosen models. Raise it or pick cheaper models."));

        var source = audio(audioSource == "mic+system");
        var session = new AiNotesSession(service, store, source, send, settings, projectId,
            audioSource, transcribe, summary) { Verify = verify };
        // Set before StartAsync, so config and stop requests see the session while it starts.
        Session = session;
        try
        {
            await session.StartAsync();
        }
        catch
        {
            // On a failed start the reference is cleared and the source disposed, then the error
            // is rethrown for Handle to report.
            Session = null;
            source.Dispose();
            throw;
        }

        // Finish the session once it leaves the recording states on its own.
        _ = WatchSession(session);
    }

    /// <summary>
    /// Polls every 250 ms while this session is current and recording, paused or starting. When it
    /// leaves those states on its own, the session is stopped, and if still current it is cleared
    /// and its notes list sent. It returns early if another path replaced or cleared Session.
    /// Errors are swallowed because nothing awaits this task.
    /// </summary>
    private async Task WatchSession(AiNotesSession session)
    {
        while (ReferenceEquals(Session, session)
            && session.State is "recording" or "paused" or "starting")
            await Task.Delay(250);
        if (!ReferenceEquals(Session, session)) return;
        try { await session.StopAsync(); } catch { }
        if (ReferenceEquals(Session, session))
        {
            Session = null;
            try { SendNotes(session.ProjectId); } catch { }
        }
    }

    /// <summary>Stops the recording on shutdown, waiting at most <see cref="ShutdownLimit"/>.
    /// Returns the saved note, if any.</summary>
    public async Task<AiNote> ShutdownAsync()
    {
        // Returns null when there is no session.
        var session = Session;
        if (session == null) return null;
        try
        {
            var stop = session.StopAsync("closing", closing: true);
            // If the stop has not finished within ShutdownLimit, the result is null: with the
            // default 60 s, a stop taking 90 s yields null. Session is cleared in every case by
            // the finally block.
            return await Task.WhenAny(stop, Task.Delay(ShutdownLimit)) == stop ? await stop : null;
        }
        finally
        {
            Session = null;
        }
    }

    /// <summary>Discards any recording and erases the stored AI data.</summary>
    public async Task<List<string>> WipeAsync()
    {
        var session = Session;
        if (session != null)
        {
            // Forget the session before awaiting the stop: UI taps that arrive while the final
            // transcription is in flight must not stop, pause or restart it a second time.
            Session = null;
            await session.DiscardAsync();
        }
        // Runs only after any discard has completed.
        return store.EraseAll();
    }
}
