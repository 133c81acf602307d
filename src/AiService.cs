/*
 * Calls each provider's HTTP API to list models, transcribe audio chunks and summarise
 * transcripts, then turns the replies into plain values, costs and rendered notes. Every call goes
 * through Send, which builds a fresh request from a factory for its one retry, and SendOnce, which
 * maps HTTP failures, network errors, timeouts and unparsable JSON onto AiException codes. Replies
 * are read with the Obj, Items, Str and Num helpers, which give default, empty, null or 0 instead
 * of throwing on a missing or mistyped field. AppendDedup joins chunk texts, DetectLanguage picks
 * es or en, and Render lays out a note.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace TelreRen;

/// <summary>
/// Speaks each provider's own HTTP API at <see cref="AiCatalog.BaseUrl"/>: OpenAI and Groq
/// (audio transcriptions, chat completions, models), Gemini (generateContent with the audio
/// inline, models) and Anthropic (messages, models; it does not transcribe). Also the cost
/// estimates and the rendering of a note.
/// </summary>
public sealed class AiService
{
    /// <summary>The summary's reply is capped here, and the estimates reserve this much output.</summary>
    const int SummaryMaxTokens = 4096;
    /// <summary>
    /// Shared by every call; SendOnce reports this client's timeout as a retryable "timeout" error.
    /// </summary>
    readonly HttpClient http;

    public AiService(HttpClient? http, TimeSpan? timeout)
    {
        // Only a client made here gets the timeout argument (120 seconds when none is given); a
        // client passed in keeps its own timeout.
        this.http = http ?? new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(120) };
    }

    /// <summary>Transcriptions a recording may have in flight at once.</summary>
    public int Parallel { get; init; } = 3;

    /// <summary>
    /// Thrown by TranscribeChunk for a provider that cannot transcribe, with its own
    /// "no-transcriber" code.
    /// </summary>
    public static AiException NoTranscriber() => new("no-transcriber", L.T(
        "Para transcribir necesitas una clave de OpenAI, Groq o Gemini (Claude no transcribe audio).",
        "To transcribe you need an OpenAI, Groq or Gemini key (Claude does not transcribe audio)."));

    /// <summary>Trims what a copy and paste brings along (spaces, quotes, "Bearer "); refuses what
    /// can't be a key at all. Whether the provider takes it is for the provider to say.</summary>
    public static string NormalizeKey(string provider, string? raw)
    {
        // Trim with a char list strips every leading and trailing quote, and the outer Trim calls
        // remove spaces on both sides of them: '  "Bearer abc"  ' becomes 'Bearer abc' here.
        var key = (raw ?? "").Trim().Trim('"', '\'').Trim();
        // Runs after the quotes are gone, so a quoted "Bearer …" is still unwrapped; 7 is the
        // length of "Bearer " with its space.
        if (key.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) key = key[7..].Trim();
        if (key.Length == 0)
            throw new AiException("invalid-key", L.T("Pega tu clave de API.", "Paste your API key."));
        // Keys shorter than 20 or longer than 300 characters are refused. So is any key holding a
        // space, a control character or anything past '~', which covers every non-ASCII letter.
        // This checks shape only.
        if (key.Length < 20 || key.Length > 300 || key.Any(c => c is <= ' ' or > '~'))
            throw new AiException("invalid-key", L.T(
                "Eso no parece una clave de API de " + AiCatalog.Name(provider) + ": cópiala completa otra vez.",
                "That does not look like an API key from " + AiCatalog.Name(provider) + ": copy it whole again."));
        return key;
    }

    // ── prices ──────────────────────────────────────────────────────────────
    /// <summary>Audio time (never under the provider's billing minimum) plus, for Gemini, the text
    /// it writes; without a count, speech is taken as about 4 tokens a second.</summary>
    public static double TranscribeCost(string provider, string model, double seconds, double? outputTokens = null)
    {
        var price = AiCatalog.PriceOf(provider, model, AiCatalog.Transcribe);
        // Short audio is priced at the minimum: with a 10 s minimum, a 3 s chunk costs as 10 s.
        var billed = Math.Max(seconds, price.MinBilledSeconds);
        // A missing price counts as 0. Example: 0.006 US$ a minute over 30 s gives 0.003. Output
        // tokens, when none are given, are guessed at 30 × 4 = 120.
        return (price.AudioPerMinUsd ?? 0) * billed / 60 + (price.OutputPer1MUsd ?? 0) * (outputTokens ?? seconds * 4) / 1e6;
    }

    /// <summary>The most a summary of <paramref name="chars"/> characters of transcript may cost:
    /// the prompt and text at 3 characters a token, and a full reply.</summary>
    public static double SummaryReserve(string provider, string model, int chars) =>
        SummaryCost(provider, model, (chars + SummaryPrompt("es").Length + 20) / 3.0, SummaryMaxTokens);

    static double SummaryCost(string provider, string model, double input, double output)
    {
        var p = AiCatalog.PriceOf(provider, model, AiCatalog.Summary);
        // A threshold of 0 means the model has no long-context tier. Once input passes the
        // threshold, both input and output use the long rates.
        var longInput = p.LongInputTokens > 0 && input > p.LongInputTokens;
        return input * (longInput ? p.LongInputPer1MUsd : p.InputPer1MUsd ?? 0) / 1e6
            + output * (longInput ? p.LongOutputPer1MUsd : p.OutputPer1MUsd ?? 0) / 1e6;
    }

    // ── calls ───────────────────────────────────────────────────────────────
    public async Task<List<string>> ListModels(string provider, string key, CancellationToken ct = default)
    {
        // Gemini and Anthropic page their model lists, so a large page is asked for; the others
        // get the bare path. Null content makes Request send a GET.
        var root = await Send(provider, () => Request(provider, key, provider switch
        {
            "gemini" => "/models?pageSize=1000",
            "anthropic" => "/models?limit=1000",
            _ => "/models",
        }, null), ct);
        // Gemini names models "models/<id>", so the prefix is dropped to give the bare id that
        // Generate puts back after /models/. The others list ids under data.
        var ids = provider == "gemini"
            ? Items(root, "models").Select(m => Str(m, "name")?.Replace("models/", ""))
            : Items(root, "data").Select(m => Str(m, "id"));
        // Missing and empty ids are dropped and duplicates removed. Ordinal order keeps the list
        // the same whatever the culture.
        return ids.OfType<string>().Where(id => id.Length > 0).Distinct().Order(StringComparer.Ordinal).ToList();
    }

    public async Task<AiTranscript> TranscribeChunk(string provider, string model, string key, AudioChunk chunk,
        string language, string context, CancellationToken ct)
    {
        if (!AiCatalog.CanTranscribe(provider)) throw NoTranscriber();
        // Encoded once; the multipart factory below reuses these bytes if Send retries.
        var wav = chunk.Wav();
        // Only es and en are sent as a language; anything else sends no language field or line.
        var lang = language is "es" or "en" ? language : null;
        string text;
        double? tokens = null;
        if (provider == "gemini")
        {
            // Gemini gets the audio inline with an instruction. The context is the text just
            // before this chunk, marked so the model does not repeat it.
            var prompt = "Transcribe this audio word for word. Reply with the transcript only, no comments or labels; "
                + "if nobody speaks, reply with nothing."
                + (lang != null ? "\nLanguage: " + lang : "")
                + (context.Length > 0 ? "\nThe text just before this audio, for context only (do not repeat it): " + context : "");
            var body = new
            {
                contents = new[] { new { parts = new object[] { new { text = prompt },
                    new { inline_data = new { mime_type = "audio/wav", data = Convert.ToBase64String(wav) } } } } },
                generationConfig = new { temperature = 0 },
            };
            var root = await Send(provider, () => Request(provider, key, Generate(model), Json(body)), ct);
            text = GeminiText(root);
            // Gemini's output token count feeds the cost. Without usageMetadata, tokens stays null
            // and the estimate falls back to text length.
            if (root.TryGetProperty("usageMetadata", out var usage)) tokens = Num(usage, "candidatesTokenCount");
        }
        else
        {
            // The form is built inside the factory because SendOnce disposes each request with its
            // content, so a retry needs new content.
            var root = await Send(provider, () =>
            {
                var form = new MultipartFormDataContent();
                var file = new ByteArrayContent(wav);
                file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                form.Add(file, "file", "chunk.wav");
                form.Add(new StringContent(model), "model");
                form.Add(new StringContent("json"), "response_format");
                if (lang != null) form.Add(new StringContent(lang), "language");
                if (context.Length > 0) form.Add(new StringContent(context), "prompt");
                return Request(provider, key, "/audio/transcriptions", form);
            }, ct);
            // A reply without a text field gives an empty transcript, not an error.
            text = Str(root, "text") ?? "";
        }
        // Cost uses the reported count, else 4 characters a token: 400 characters price as 100
        // output tokens.
        return new AiTranscript(text.Trim(), TranscribeCost(provider, model, chunk.Seconds, tokens ?? text.Length / 4.0));
    }

    /// <summary>The note's summary, agreements, tasks, ideas, next steps and title, asked as JSON.
    /// A reply that isn't the JSON asked for comes back with JsonOk false and its text as the summary.</summary>
    public async Task<AiSummaryResult> Summarize(string provider, string model, string key, string transcript,
        string language, CancellationToken ct)
    {
        var system = SummaryPrompt(language);
        // The fences match what SummaryPrompt tells the model to expect around the transcript.
        var user = "<<<\n" + transcript + "\n>>>";
        JsonElement root;
        string text;
        double input, output;
        switch (provider)
        {
            case "anthropic":
                // Anthropic takes the system prompt as a top-level field, not as a message.
                root = await Send(provider, () => Request(provider, key, "/messages", Json(new
                {
                    model, max_tokens = SummaryMaxTokens, system,
                    messages = new[] { new { role = "user", content = user } },
                })), ct);
                // Only text blocks are joined; other block types in content are skipped.
                text = string.Concat(Items(root, "content").Where(c => Str(c, "type") == "text").Select(c => Str(c, "text")));
                input = Num(Obj(root, "usage"), "input_tokens");
                output = Num(Obj(root, "usage"), "output_tokens");
                break;
            case "gemini":
                // Gemini is asked for JSON output directly; ParseSummary still cuts out the object
                // if more text comes with it.
                root = await Send(provider, () => Request(provider, key, Generate(model), Json(new
                {
                    systemInstruction = new { parts = new[] { new { text = system } } },
                    contents = new[] { new { role = "user", parts = new[] { new { text = user } } } },
                    generationConfig = new { responseMimeType = "application/json", maxOutputTokens = SummaryMaxTokens },
                })), ct);
                text = GeminiText(root);
                input = Num(Obj(root, "usageMetadata"), "promptTokenCount");
                output = Num(Obj(root, "usageMetadata"), "candidatesTokenCount");
                break;
            // Every other provider uses the chat completions shape with a JSON response format.
            default:
                root = await Send(provider, () => Request(provider, key, "/chat/completions", Json(new
                {
                    model,
                    messages = new[] { new { role = "system", content = system }, new { role = "user", content = user } },
                    response_format = new { type = "json_object" },
                    max_completion_tokens = SummaryMaxTokens,
                })), ct);
                // Only the first choice is read. No choices gives an empty text, which
                // ParseSummary turns into a JsonOk false result.
                text = Items(root, "choices").Select(c => Str(Obj(c, "message"), "content")).FirstOrDefault() ?? "";
                input = Num(Obj(root, "usage"), "prompt_tokens");
                output = Num(Obj(root, "usage"), "completion_tokens");
                break;
        }
        // A reply without a usage count is priced from its length.
        var usd = SummaryCost(provider, model, input > 0 ? input : (system.Length + user.Length) / 3.0,
            output > 0 ? output : text.Length / 3.0);
        // The cost is returned even when parsing fails, so the caller can still count the spend.
        return ParseSummary(text, usd);
    }

    /// <summary>
    /// The field names stay Spanish in both languages because ParseSummary reads them by these
    /// names. Any language but "en" asks for a Spanish note. SummaryReserve counts the "es"
    /// prompt's length in its estimate.
    /// </summary>
    static string SummaryPrompt(string language) =>
        "You turn a meeting transcript into notes. The transcript comes between <<< and >>>; it may hold "
        + "recognition mistakes. Reply with one JSON object and nothing else, with these fields: "
        + "\"titulo\" (a short title, at most 8 words), \"resumen\" (a summary of one or two paragraphs), "
        + "\"acuerdos\" (array of strings: what was agreed), \"tareas\" (array of objects {\"tarea\", \"responsable\", "
        + "\"fecha\"}, empty strings when not said), \"ideas\" (array of strings), \"proximos\" (array of strings: "
        + "next steps). Use only what the transcript says; leave an array empty when there is nothing for it.\n"
        + "Language: " + (language == "en" ? "en (write the note in English)" : "es (escribe la nota en español)");

    static AiSummaryResult ParseSummary(string text, double usd)
    {
        // Some models wrap the object in a code fence or a sentence: take it from the first { to the last }.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        try
        {
            // No braces at all, or a last } before the first {, is treated as bad JSON so it lands
            // in the same fallback.
            if (start < 0 || end < start) throw new JsonException(L.T("La respuesta no trae el JSON pedido.", "The reply does not hold the JSON asked for."));
            // Example: a reply of "```json\n{…}\n```" is cut down to its {…} part before parsing.
            using var doc = JsonDocument.Parse(text[start..(end + 1)]);
            var r = doc.RootElement;
            // Non-string items become empty and are dropped with blank strings, so a stray number
            // or object never shows as a bullet.
            List<string> List(string name) =>
                Items(r, name).Select(e => e.ValueKind == JsonValueKind.String ? e.GetString()!.Trim() : "").Where(s => s.Length > 0).ToList();
            // Tasks may come as plain strings or as objects. A string becomes a task with no owner
            // or date, and a task with an empty description is dropped.
            var summary = new AiSummary
            {
                Resumen = (Str(r, "resumen") ?? "").Trim(),
                Acuerdos = List("acuerdos"),
                Ideas = List("ideas"),
                Proximos = List("proximos"),
                Tareas = Items(r, "tareas").Select(t => t.ValueKind == JsonValueKind.String
                        ? new AiTask { Tarea = t.GetString()!.Trim() }
                        : new AiTask { Tarea = (Str(t, "tarea") ?? "").Trim(), Responsable = (Str(t, "responsable") ?? "").Trim(), Fecha = (Str(t, "fecha") ?? "").Trim() })
                    .Where(t => t.Tarea.Length > 0).ToList(),
            };
            var title = (Str(r, "titulo") ?? "").Trim();
            // Titles over 80 characters are cut to 80 and trailing spaces removed. An empty title
            // leaves the caller to make its own.
            return new AiSummaryResult(summary, title.Length > 80 ? title[..80].TrimEnd() : title, usd, true, null!);
        }
        catch (JsonException e)
        {
            // The whole reply becomes the summary text so nothing written is lost; the parse
            // message becomes the error.
            return new AiSummaryResult(new AiSummary { Resumen = text.Trim() }, "", usd, false, e.Message);
        }
    }

    // ── HTTP ────────────────────────────────────────────────────────────────
    static string Generate(string model) => "/models/" + Uri.EscapeDataString(model) + ":generateContent";

    static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    static HttpRequestMessage Request(string provider, string key, string path, HttpContent? content)
    {
        // GET when there is no content, POST otherwise; the path is appended to the provider's
        // base URL.
        var request = new HttpRequestMessage(content == null ? HttpMethod.Get : HttpMethod.Post, AiCatalog.BaseUrl(provider) + path) { Content = content };
        switch (provider)
        {
            case "gemini":
                request.Headers.TryAddWithoutValidation("x-goog-api-key", key);
                break;
            case "anthropic":
                request.Headers.TryAddWithoutValidation("x-api-key", key);
                // Anthropic takes the key in its own header and also needs a version header; this
                // fixed value goes with every call.
                request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
                break;
            default:
                // Every other provider, OpenAI and Groq among them, takes the key as a bearer
                // token.
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
                break;
        }
        return request;
    }

    /// <summary>One retry, 2 s later, for what may pass on its own (network, rate limit, server).</summary>
    async Task<JsonElement> Send(string provider, Func<HttpRequestMessage> make, CancellationToken ct)
    {
        // attempt never passes 1. A retryable failure on the first try waits and loops. Any
        // failure on the second try escapes, because the filter needs attempt 0.
        for (var attempt = 0; ; attempt++)
        {
            // make() builds a new request each time because SendOnce disposes the one it sends.
            try { return await SendOnce(provider, make(), ct); }
            catch (AiException e) when (e.Retryable && attempt == 0)
            {
                // The wait honours ct, so cancelling during it throws OperationCanceledException
                // instead of retrying.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
    }

    async Task<JsonElement> SendOnce(string provider, HttpRequestMessage request, CancellationToken ct)
    {
        var name = AiCatalog.Name(provider);
        try
        {
            using (request)
            using (var response = await http.SendAsync(request, ct))
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                // The AiException from Failure matches none of the catch filters below, so it
                // reaches the caller as built.
                if (!response.IsSuccessStatusCode) throw Failure(name, (int)response.StatusCode, body);
                using var doc = JsonDocument.Parse(body);
                // Clone copies the root out of the document so it outlives doc's disposal at the
                // end of this block.
                return doc.RootElement.Clone();
            }
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            // Connection and stream failures are retryable.
            throw new AiException("network", L.T("No pudimos conectar con " + name + ". Revisa tu conexión a internet.",
                "We could not reach " + name + ". Check your internet connection."), true);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new AiException("timeout", L.T(name + " tardó demasiado en responder.", name + " took too long to answer."), true);
        }
        catch (JsonException)
        {
            // Only a success body can get here, since failures throw before parsing; it is retried
            // once like other passing faults.
            throw new AiException("bad-response", L.T(name + " respondió algo que no entendemos.", name + " answered something we do not understand."), true);
        }
    }

    /// <summary>The providers' refusals, as the codes the callers act on.</summary>
    static AiException Failure(string name, int status, string body)
    {
        string? detail = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The detail is the provider's error.message when the body has that shape, else null
            // and only the generic text is shown.
            detail = Str(Obj(doc.RootElement, "error"), "message");
        }
        catch (JsonException) { }
        // Matching reads the raw body, case-insensitive, so it works whether or not the body
        // parsed as JSON.
        bool Has(string s) => body.Contains(s, StringComparison.OrdinalIgnoreCase);
        // The detail is capped at 200 characters plus an ellipsis.
        var more = string.IsNullOrWhiteSpace(detail) ? "" : " (" + (detail.Length > 200 ? detail[..200] + "…" : detail) + ")";
        // Gemini answers a bad key with 400 API_KEY_INVALID rather than 401.
        if (status == 401 || Has("API_KEY_INVALID"))
            return new("invalid-key", L.T(name + " rechazó la clave de API. Revísala o crea una nueva.",
                name + " rejected the API key. Check it or create a new one."), false, status);
        // Checked before the status switch, so an out-of-credit reply is "quota", not retryable,
        // even when it comes as 429.
        if (Has("insufficient_quota") || Has("credit balance"))
            return new("quota", L.T("Tu cuenta de " + name + " no tiene saldo o llegó a su límite de gasto.",
                "Your " + name + " account has no credit or reached its spending limit.") + more, false, status);
        // Only rate-limit and server errors are retryable, which is what Send's single retry acts
        // on; the others fail at once.
        return status switch
        {
            403 => new("forbidden", L.T(name + " no permite este uso con esa clave (permisos, región o proyecto).",
                name + " does not allow this with that key (permissions, region or project).") + more, false, status),
            429 => new("rate-limit", L.T(name + " pide esperar un momento (límite de peticiones).",
                name + " asks to wait a moment (rate limit).") + more, true, status),
            404 => new("model", L.T(name + " no ofrece ese modelo a tu cuenta. Elige otro en los ajustes.",
                name + " does not offer that model to your account. Pick another in the settings.") + more, false, status),
            408 or 409 or >= 500 => new("server", L.T(name + " tiene problemas ahora mismo.", name + " is having trouble right now.") + more, true, status),
            _ => new("bad-request", L.T(name + " rechazó la petición.", name + " refused the request.") + more, false, status),
        };
    }

    /// <summary>
    /// Only the first candidate is read and its text parts joined; no candidates gives an empty
    /// string.
    /// </summary>
    static string GeminiText(JsonElement root) => string.Concat(Items(root, "candidates").Take(1)
        .SelectMany(c => Items(Obj(c, "content"), "parts")).Select(p => Str(p, "text")));

    /// <summary>
    /// Gives a default element, whose ValueKind is Undefined, when e is not an object or lacks the
    /// field, so the helpers chain without checks.
    /// </summary>
    static JsonElement Obj(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    static IEnumerable<JsonElement> Items(JsonElement e, string name) =>
        Obj(e, name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];

    static string? Str(JsonElement e, string name) => Obj(e, name) is { ValueKind: JsonValueKind.String } s ? s.GetString() : null;

    /// <summary>
    /// A missing or non-number field reads as 0, which Summarize takes as "no usage count".
    /// </summary>
    static double Num(JsonElement e, string name) => Obj(e, name) is { ValueKind: JsonValueKind.Number } n ? n.GetDouble() : 0;

    // ── text ────────────────────────────────────────────────────────────────
    /// <summary>Adds a chunk's text; the chunks overlap by a moment, so words that repeat the end of
    /// the transcript (up to 8, one only if it is longer than 3 letters) are dropped first.</summary>
    public static string AppendDedup(string transcript, string value)
    {
        value = value.Trim();
        if (value.Length == 0) return transcript;
        if (transcript.Trim().Length == 0) return value;
        // Words split on spaces only, so a newline-joined pair counts as one word.
        var before = transcript.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var after = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Words compare by letters and digits only, lower-cased, so "Monday," matches "monday".
        static string Word(string w) => new string(w.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        // Tries the longest overlap first, at most 8 words. Example: a transcript ending "we will
        // meet on Monday" and the chunk "meet on Monday at ten" fail at n = 5 and 4 and match at n
        // = 3, giving "… on Monday at ten".
        for (var n = Math.Min(8, Math.Min(before.Length, after.Length)); n >= 1; n--)
        {
            // One short word such as "the" or "y" repeats too often to prove an overlap. The loop
            // counts down, so stopping here ends the search.
            if (n == 1 && Word(after[0]).Length <= 3) break;
            if (Enumerable.Range(0, n).All(i => Word(before[before.Length - n + i]) == Word(after[i])))
                return after.Length == n ? transcript : transcript.TrimEnd() + " " + string.Join(' ', after[n..]);
        }
        return transcript.TrimEnd() + " " + value;
    }

    static readonly HashSet<string> Spanish = ["el", "la", "los", "las", "de", "del", "que", "y", "en", "un", "una", "es", "por",
        "para", "con", "se", "lo", "al", "como", "pero", "más", "está", "hay", "muy", "también", "vamos", "eso", "esto"];
    static readonly HashSet<string> English = ["the", "and", "of", "to", "is", "that", "it", "in", "we", "you", "for", "with",
        "on", "this", "are", "be", "will", "have", "was", "what", "so", "can", "they", "our", "at"];

    /// <summary>"es" or "en" by the common words each uses; <paramref name="fallback"/> on a tie.</summary>
    public static string DetectLanguage(string text, string fallback)
    {
        int es = 0, en = 0;
        // Splits on whitespace and punctuation, including ¿ and ¡, so "¿que" counts as "que".
        // "más" and "está" match only when written with their accents.
        foreach (var w in text.ToLowerInvariant().Split([' ', '\n', '\r', '\t', ',', '.', ';', ':', '?', '!', '¿', '¡', '"'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (Spanish.Contains(w)) es++;
            if (English.Contains(w)) en++;
        }
        // On a tie, including text with none of these words, fallback decides, and any fallback
        // but "en" gives es.
        return es > en ? "es" : en > es ? "en" : fallback == "en" ? "en" : "es";
    }

    public static string Markdown(AiNote note) => Render(note, true);

    /// <summary>The note as a file: Markdown (as saved) or plain text.</summary>
    public static string ExportText(AiNote note, string ext) =>
        ext == "txt" ? Render(note, false) : note.Markdown.Length > 0 ? note.Markdown : Render(note, true);

    /// <summary>The headings follow the note's own language, the one its summary was written in.</summary>
    static string Render(AiNote note, bool markdown)
    {
        string T(string es, string en) => note.Language == "en" ? en : es;
        // Only "en" renders in English. Anything else, empty included, uses Spanish headings and
        // the es-CL culture, which also formats the cost and upper-cases plain-text headings.
        var culture = CultureInfo.GetCultureInfo(note.Language == "en" ? "en-US" : "es-CL");
        var b = new StringBuilder();
        // Markdown marks a heading with ##; plain text upper-cases it under the note's culture
        // instead.
        void Heading(string text) => b.Append('\n').Append(markdown ? "## " + text : text.ToUpper(culture)).Append("\n\n");
        void Bullets(string title, IEnumerable<string> items)
        {
            var list = items.ToList();
            // An empty section is left out, heading included.
            if (list.Count == 0) return;
            Heading(title);
            foreach (var item in list) b.Append("- ").Append(item).Append('\n');
        }
        b.Append(markdown ? "# " : "").Append(note.Title).Append('\n');
        // Plain text underlines the title with = signs, at least 3 even for a short or empty
        // title.
        if (!markdown) b.Append(new string('=', Math.Max(3, note.Title.Length))).Append('\n');
        // Rounded to whole seconds first: 3725.4 s shows as 1:02:05, and 95 s as 1:35.
        var time = TimeSpan.FromSeconds(Math.Round(note.Seconds));
        var meta = note.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            + " · " + (time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss"))
            + " · ~US$" + note.Usd.ToString("0.####", culture)
            + " · " + note.Providers.Transcribe + " / " + note.Providers.Summary;
        b.Append('\n').Append(markdown ? "_" + meta + "_" : meta).Append('\n');
        // In Markdown the summary error is a blockquote; the note is still rendered around it.
        if (note.SummaryError != null)
            b.Append('\n').Append(markdown ? "> " : "").Append(T("No se pudo hacer el resumen: ", "The summary could not be made: ")).Append(note.SummaryError).Append('\n');
        if (note.Summary.Resumen.Length > 0)
        {
            Heading(T("Resumen", "Summary"));
            b.Append(note.Summary.Resumen).Append('\n');
        }
        Bullets(T("Acuerdos", "Agreements"), note.Summary.Acuerdos);
        // In Markdown each task is a checkbox line, "- [ ] task — owner (date)", with owner and
        // date only when present.
        Bullets(T("Tareas", "Tasks"), note.Summary.Tareas.Select(t => (markdown ? "[ ] " : "") + t.Tarea
            + (t.Responsable.Length > 0 ? " — " + t.Responsable : "") + (t.Fecha.Length > 0 ? " (" + t.Fecha + ")" : "")));
        Bullets(T("Ideas", "Ideas"), note.Summary.Ideas);
        Bullets(T("Próximos pasos", "Next steps"), note.Summary.Proximos);
        // Unlike the other sections, the transcript heading is written every time, with a
        // placeholder when the transcript is empty.
        Heading(T("Transcripción", "Transcript"));
        b.Append(note.Transcript.Length > 0 ? note.Transcript : T("(sin texto)", "(no text)")).Append('\n');
        return b.ToString();
    }
}
