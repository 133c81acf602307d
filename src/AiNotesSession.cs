using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;

namespace TelreRen;

/// <summary>
/// Una nota rápida de voz en directo: micro y audio de la reunión se mezclan en tramos, cada
/// tramo se transcribe al acabarse y al final se pasa el resumen por un modelo de texto. El
/// coste acompaña a la grabación nota a nota.
/// </summary>
public sealed partial class AiNotesSession
{
	readonly AiService service;
	readonly AiStore store;
	readonly IAudioSource source;
	readonly Action<object> emit;
	readonly AiSettings settings;
	readonly (string Provider, string Model, string Key) transcriber;
	readonly (string Provider, string Model, string Key) summarizer;
	/// <summary>
	/// SingleReader matches the one consumer, Pump; the source's Chunk handler writes here, and
	/// completing the writer in DiscardAsync is what ends Pump's loop.
	/// </summary>
	readonly Channel<AudioChunk> chunks = Channel.CreateUnbounded<AudioChunk>(new UnboundedChannelOptions { SingleReader = true });
	/// <summary>
	/// Holds finished chunks that arrived out of order, keyed by chunk index, until every lower
	/// index is also done.
	/// </summary>
	readonly Dictionary<int, string> done = [];
	readonly SortedDictionary<int, string> texts = [];
	readonly List<AudioChunk> failed = [];
	readonly object gate = new();
	readonly CancellationTokenSource cancel = new();
	readonly SemaphoreSlim parallel;
	readonly double monthBase;
	Task? pump;
	Task<AiNote>? stopping;
	System.Threading.Timer? heartbeat;
	/// <summary>
	/// Index of the next chunk to be appended to the transcript; it advances only inside Complete
	/// under gate.
	/// </summary>
	int next;
	double usd;
	/// <summary>
	/// Cost reserved for transcriptions whose request has not returned yet; LimitFor counts it so
	/// parallel chunks cannot each pass the limit on their own.
	/// </summary>
	double inFlight;
	int inFlightCount;
	string transcript = "";
	string? fatal;
	bool limitHit;

	public string Id { get; } = AiStore.NewNoteId();
	public string ProjectId { get; }
	public string Audio { get; }
	public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
	public string State { get; private set; } = "starting";
	public double Usd { get { lock (gate) return usd; } }
	public string Transcript { get { lock (gate) return transcript; } }
	public double Seconds => source.Seconds;
	public bool Verify { get; init; }
	public TimeSpan CloseSummaryTimeout { get; set; } = TimeSpan.FromSeconds(25);

	public AiNotesSession(AiService service, AiStore store, IAudioSource source, Action<object> emit, AiSettings settings, string projectId, string audio, (string Provider, string Model, string Key) transcriber, (string Provider, string Model, string Key) summarizer)
	{
		this.service = service;
		this.store = store;
		this.source = source;
		this.emit = emit;
		this.settings = settings;
		ProjectId = projectId;
		Audio = audio;
		this.transcriber = transcriber;
		this.summarizer = summarizer;
		// A zero or negative Parallel value would give a semaphore that never lets a chunk
		// through, so at least one slot is kept.
		parallel = new SemaphoreSlim(Math.Max(1, service.Parallel));
		// Month spending is read once here; this note's own cost is then added from Usd.
		monthBase = store.MonthUsd();
	}

	object Status(string? text = null, string? code = null) => new
	{
		type = "ai-status",
		state = State,
		id = Id,
		seconds = Math.Round(Seconds, 1),
		usd = Math.Round(Usd, 4),
		text,
		code,
		verify = Verify ? true : (bool?)null,
	};

	void Emit(object data)
	{
		// A failing listener must not break recording or the worker that reported the event.
		try { emit(data); } catch (Exception) { }
	}

	public async Task StartAsync()
	{
		// The handler only queues the chunk, so the capture callback never waits on network work.
		source.Chunk += chunk => chunks.Writer.TryWrite(chunk);
		source.Problem += OnProblem;
		Emit(Status(L.T("Abriendo el micrófono…", "Opening the microphone…")));
		await source.StartAsync();
		State = "recording";
		pump = Task.Run(Pump);
		heartbeat = new System.Threading.Timer(_ =>
		{
			if (State is "recording" or "paused") Emit(Status());
		},
			null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
		Emit(Status());
	}

	void OnProblem(string code, Exception? error)
	{
		switch (code)
		{
			case "mic-lost":
				Emit(Status(L.T("Se desconectó el micrófono. Intentando reconectar…", "The microphone was disconnected. Trying to reconnect…"), code));
				break;
			case "mic-restored":
				Emit(Status(L.T("Micrófono reconectado.", "Microphone reconnected."), code));
				break;
			case "system-lost":
				Emit(Status(L.T("No pudimos capturar el audio de la reunión; seguimos solo con tu micrófono.", "We could not capture the meeting audio; continuing with your microphone only."), code));
				break;
			case "system-restored":
				Emit(Status(L.T("Audio de la reunión reconectado.", "Meeting audio reconnected."), code));
				break;
			case "failed":
				_ = Task.Run(() => StopAsync("device"));
				break;
		}
	}

	public async Task PauseAsync()
	{
		if (State != "recording") return;
		await source.PauseAsync();
		State = "paused";
		Emit(Status());
	}

	public async Task ResumeAsync()
	{
		if (State != "paused") return;
		// The monthly limit is checked again before resuming, so a paused note cannot go back to
		// recording once the limit has been reached.
		if (MonthlyReached(0))
		{
			_ = StopAsync("limit-month");
			return;
		}
		await source.ResumeAsync();
		State = "recording";
		Emit(Status());
	}

	/// <summary>
	/// El del mes define ya mismo paro duro; el de la nota lo define el coste estimado con
	/// el resumen final incluido.
	/// </summary>
	bool MonthlyReached(double extra) => settings.MonthlyLimitUsd > 0 && monthBase + Usd + extra >= settings.MonthlyLimitUsd;

	/// <summary>
	/// Coste total estimado si este fragmento se aceptara y todos los demás también:
	/// lo gastado, los fragmentos con la petición en curso y este, más el resumen final
	/// calculado con todo el texto a la vista.
	/// </summary>
	string? LimitFor(double nextCost)
	{
		double spent, pending;
		int chars;
		lock (gate)
		{
			spent = usd;
			pending = inFlight;
			// Each pending chunk and the new one are counted as 600 characters of future text.
			// With a 1,000-character transcript and 2 chunks in flight, the summary is priced for
			// 2,800 characters.
			chars = transcript.Length + 600 * (inFlightCount + 1);
	}
		var summary = AiService.SummaryReserve(summarizer.Provider, summarizer.Model, chars);
		var total = spent + pending + nextCost + summary;
		if (settings.SessionLimitUsd > 0 && total > settings.SessionLimitUsd) return "limit-session";
		return settings.MonthlyLimitUsd > 0 && monthBase + total > settings.MonthlyLimitUsd ? "limit-month" : null;
	}

	/// <summary>
	/// Trocea la captura en tramos y transcribe hasta el límite de peticiones en vuelo; las
	/// respuestas salen en orden porque la máquina suelta los tramos por su número.
	/// </summary>
	async Task Pump()
	{
		var workers = new List<Task>();
		await foreach (var chunk in chunks.Reader.ReadAllAsync())
		{
			// Skipped chunks still go through Complete so `next` can move past their index;
			// otherwise every later chunk would stay stuck in `done`.
			if (chunk.Silent || fatal != null || limitHit)
			{
				Complete(chunk.Index, null);
				continue;
			}
			var cost = AiService.TranscribeCost(transcriber.Provider, transcriber.Model, chunk.Seconds);
			// The limit is checked after a slot is taken, so inFlight already includes every
			// request that is still running.
			await parallel.WaitAsync();
			string? limit;
			limit = LimitFor(cost);
			if (limit != null)
			{
				// This chunk will not run, so its slot is returned here; the finally block is only
				// reached by chunks that started.
				parallel.Release();
				limitHit = true;
				Complete(chunk.Index, null);
				// StopAsync is started outside Pump because it may wait for Pump to finish.
				_ = Task.Run(() => StopAsync(limit));
				continue;
			}
			lock (gate) { inFlight += cost; inFlightCount++; }
			workers.Add(Task.Run(async () =>
			{
				try
				{
					var text = await Transcribe(chunk, cost);
					Complete(chunk.Index, text);
				}
				catch (AiException e)
				{
					Complete(chunk.Index, null);
					// A retryable failure leaves a gap in the transcript but keeps the chunk in
					// `failed`. Any other error stops the whole note once.
					if (e.Retryable)
					{
						lock (gate) failed.Add(chunk);
						Emit(new { type = "ai-error", code = e.Code, message = e.Message, id = Id });
					}
					else if (fatal == null)
					{
						fatal = e.Message;
						Emit(new { type = "ai-error", code = e.Code, message = e.Message, id = Id });
						_ = Task.Run(() => StopAsync(e.Code));
					}
				}
				catch (OperationCanceledException)
				{
					Complete(chunk.Index, null);
				}
				finally
				{
					parallel.Release();
				}
			}));
			// Finished workers are dropped so the list stays small during a long recording.
			workers.RemoveAll(t => t.IsCompleted);
		}
		// Pump only returns after every transcription has finished, so the transcript is complete
		// before anyone awaits pump.
		await Task.WhenAll(workers);
	}

	async Task<string> Transcribe(AudioChunk chunk, double reserved = 0)
	{
		string context;
		// Only the last 200 characters of the transcript are sent as context for the next chunk.
		lock (gate) context = transcript.Length <= 200 ? transcript : transcript[^200..];
		AiTranscript result;
		try
		{
			result = await service.TranscribeChunk(transcriber.Provider, transcriber.Model, transcriber.Key, chunk, settings.NoteLanguage, context, cancel.Token);
		}
		finally
		{
			// The reservation is released even when the request fails or is cancelled; otherwise
			// inFlight would block later chunks for good.
			lock (gate) { inFlight -= reserved; inFlightCount--; }
		}
		lock (gate) usd += result.Usd;
		// Failing to record usage must not lose text that was already transcribed.
		try { store.AddUsage(result.Usd); }
		catch (IOException) { }
		return result.Text;
	}

	void Complete(int index, string? text)
	{
		var added = new List<string>();
		string snapshot;
		lock (gate)
		{
			// A null result is stored as empty, so a failed chunk still closes its position in the
			// order.
			done[index] = text ?? "";
			while (done.Remove(next, out var value))
			{
				if (!string.IsNullOrWhiteSpace(value))
				{
					texts[next] = value;
					transcript = AiService.AppendDedup(transcript, value);
					added.Add(value);
				}
				next++;
			}
			snapshot = transcript;
		}
		// Nothing is saved or emitted when the chunk filled no visible gap, so empty chunks cause
		// no disk writes.
		if (added.Count == 0) return;
		SaveDraft(snapshot);
		foreach (var value in added) Emit(new { type = "ai-transcript", id = Id, value, at = DateTimeOffset.UtcNow.ToString("o") });
		Emit(Status());
	}

	AiNote BuildNote(string text, AiSummary summary, string title, string language, bool partial, string? error) => new()
	{
		Id = Id,
		ProjectId = ProjectId,
		CreatedAt = CreatedAt,
		Seconds = Math.Round(Seconds, 1),
		Usd = Math.Round(Usd, 4),
		Audio = Audio,
		Language = language,
		Providers = new AiNoteProviders
		{
			Transcribe = $"{AiCatalog.Name(transcriber.Provider)} · {transcriber.Model}",
			Summary = $"{AiCatalog.Name(summarizer.Provider)} · {summarizer.Model}",
		},
		Title = title,
		Summary = summary,
		Transcript = text,
		Partial = partial,
		SummaryError = error,
	};

	/// <summary>
	/// Lo transcrito va siempre a disco, nunca se pierde al tumbar la app a medias.
	/// </summary>
	void SaveDraft(string text)
	{
		try
		{
			var language = ResolveLanguage(text);
			var note = BuildNote(text, new AiSummary(), $"{L.T("Notas en curso", "Notes in progress")} · {CreatedAt.ToLocalTime().ToString("dd-MM HH:mm", System.Globalization.CultureInfo.InvariantCulture)}", language, true, null);
			note.Markdown = AiService.Markdown(note);
			store.SaveNote(note);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { }
	}

	string ResolveLanguage(string text) => settings.NoteLanguage is "es" or "en" ? settings.NoteLanguage : AiService.DetectLanguage(text, L.Lang);

	/// <summary>
	/// Idempotente: detenga quien detenga, varios disparos acaban en la misma nota.
	/// reason "device" cierra porque ya no hay captura que grabar (micro puesto en silencio
	/// del todo, dispositivo desaparecido); el resto viene del usuario o de un límite.
	/// </summary>
	public Task<AiNote> StopAsync(string reason = "user", bool closing = false)
	{
		// The first call creates the task under gate; later callers, whatever reason they pass,
		// get that same task back.
		lock (gate) return stopping ??= StopCore(reason, closing);
	}

	public async Task DiscardAsync()
	{
		// Cancelling first makes requests still in flight end with OperationCanceledException
		// before Pump is awaited.
		cancel.Cancel();
		heartbeat?.Dispose();
		chunks.Writer.TryComplete();
		try { await source.StopAsync(); }
		catch (Exception e) when (e is not OperationCanceledException) { }
		source.Dispose();
		if (pump != null) { try { await pump; } catch (Exception) { } }
		State = "discarded";
	}
}
