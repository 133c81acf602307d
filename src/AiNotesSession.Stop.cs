using System.IO;

namespace TelreRen;

public sealed partial class AiNotesSession
{
	/// <summary>
	/// The end of a recording: the last audio is transcribed, the chunks that failed get one more
	/// try, the summary is made and the note saved. A summary that fails still saves the transcript.
	/// </summary>
	async Task<AiNote> StopCore(string reason, bool closing)
	{
		// StopAsync creates this task while holding gate; the work runs after it lets go.
		await Task.Yield();
		State = "processing";
		heartbeat?.Dispose();
		Emit(Status(L.T("Terminando la transcripción…", "Finishing the transcription…")));
		try { await source.StopAsync(); }
		catch (Exception e) when (e is not OperationCanceledException) { }
		chunks.Writer.TryComplete();
		if (pump != null) { try { await pump; } catch (Exception) { } }
		source.Dispose();

		List<AudioChunk> retry;
		lock (gate) { retry = [.. failed.OrderBy(c => c.Index)]; failed.Clear(); }
		var missing = 0;
		foreach (var chunk in retry)
		{
			if (fatal != null || cancel.IsCancellationRequested
				|| LimitFor(AiService.TranscribeCost(transcriber.Provider, transcriber.Model, chunk.Seconds)) != null) { missing++; continue; }
			try
			{
				var value = await Transcribe(chunk);
				// The retried text goes back in its place, so the transcript is rebuilt in chunk order.
				if (!string.IsNullOrWhiteSpace(value))
					lock (gate) { texts[chunk.Index] = value; transcript = texts.Values.Aggregate("", AiService.AppendDedup); }
			}
			catch (Exception e) when (e is AiException or OperationCanceledException) { missing++; }
		}

		var text = Transcript;
		var language = ResolveLanguage(text);
		var summary = new AiSummary();
		string? title = null, error = null;
		if (string.IsNullOrWhiteSpace(text))
			error = L.T("No hay texto que resumir: no se oyó voz o no se pudo transcribir.", "There is no text to summarise: no speech was heard or it could not be transcribed.");
		else
		{
			Emit(Status(L.T("Resumiendo la reunión…", "Summarising the meeting…")));
			using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
			// A closing window waits only so long; the transcript is saved either way.
			if (closing) limit.CancelAfter(CloseSummaryTimeout);
			try
			{
				var result = await service.Summarize(summarizer.Provider, summarizer.Model, summarizer.Key, text, language, limit.Token);
				lock (gate) usd += result.Usd;
				try { store.AddUsage(result.Usd); }
				catch (IOException) { }
				summary = result.Summary;
				if (result.Title.Length > 0) title = result.Title;
				if (!result.JsonOk) error = result.Error;
			}
			catch (AiException e) { error = e.Message; }
			catch (OperationCanceledException)
			{
				error = L.T("El resumen tardó demasiado; se guardó la transcripción.", "The summary took too long; the transcript was saved.");
			}
		}

		title ??= $"{L.T("Notas", "Notes")} · {CreatedAt.ToLocalTime().ToString("dd-MM HH:mm", System.Globalization.CultureInfo.InvariantCulture)}";
		var note = BuildNote(text, summary, title, language, error != null || fatal != null || missing > 0, error);
		note.Markdown = AiService.Markdown(note);
		// A recording discarded meanwhile (the privacy wipe) must not be written back.
		if (cancel.IsCancellationRequested) return note;
		try
		{
			store.SaveNote(note);
			State = "saved";
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			State = "error";
			Emit(new { type = "ai-error", code = "io", id = Id, message = L.T(
				"No pudimos guardar la nota en este PC.", "We could not save the note on this PC.") });
		}
		Emit(Status(reason switch
		{
			"user" => L.T("Notas guardadas.", "Notes saved."),
			"closing" => L.T("Notas guardadas al cerrar.", "Notes saved on closing."),
			"limit-session" => L.T("Se alcanzó el límite de gasto de la sesión: la grabación se detuvo y las notas se guardaron.",
				"The session spending limit was reached: the recording stopped and the notes were saved."),
			"limit-month" => L.T("Se alcanzó el límite de gasto del mes: la grabación se detuvo y las notas se guardaron.",
				"The monthly spending limit was reached: the recording stopped and the notes were saved."),
			"device" => L.T("El micrófono dejó de responder: la grabación se detuvo y las notas se guardaron.",
				"The microphone stopped responding: the recording stopped and the notes were saved."),
			_ => L.T("La grabación se detuvo por un error; se guardó lo transcrito.", "The recording stopped because of an error; what was transcribed was saved."),
		}, reason));
		return note;
	}
}
