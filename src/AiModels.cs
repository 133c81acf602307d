/*
 * Defines the serializable shapes of the AI notes feature: a provider and model choice, user
 * settings with defaults, the note with its summary and task items, and per-month usage totals. It
 * also holds the shared JSON options used to turn objects into JsonNode. Property initializers
 * keep strings and lists non-null when a field is absent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TelreRen;

public sealed class AiChoice
{
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";

    /// <summary>
    /// Public parameterless constructor for serializers, alongside the two-argument form used in
    /// code.
    /// </summary>
    public AiChoice()
    {
    }

    public AiChoice(string provider, string model)
    {
        Provider = provider;
        Model = model;
    }
}

public sealed class AiSettings
{
    public AiChoice Transcribe { get; set; } = new("openai", "gpt-transcribe");
    public AiChoice Summary { get; set; } = new("openai", "gpt-6-luna");
    public string Audio { get; set; } = "mic";
    /// <summary>
    /// Both limits are in US dollars; ValidateSettings keeps the session limit at or below the
    /// monthly one.
    /// </summary>
    public double MonthlyLimitUsd { get; set; } = 10;
    public double SessionLimitUsd { get; set; } = 2;
    public string NoteLanguage { get; set; } = "auto";
}

public sealed class AiTask
{
    public string Tarea { get; set; } = "";
    public string Responsable { get; set; } = "";
    public string Fecha { get; set; } = "";
}

public sealed class AiSummary
{
    public string Resumen { get; set; } = "";
    public List<string> Acuerdos { get; set; } = new();
    public List<AiTask> Tareas { get; set; } = new();
    public List<string> Ideas { get; set; } = new();
    public List<string> Proximos { get; set; } = new();
}

public sealed class AiNoteProviders
{
    public string Transcribe { get; set; } = "";
    public string Summary { get; set; } = "";
}

public sealed class AiNote
{
    public string Id { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Title { get; set; } = "";
    public AiNoteProviders Providers { get; set; } = new();
    public string Language { get; set; } = "es";
    public string Audio { get; set; } = "mic";
    public AiSummary Summary { get; set; } = new();
    public string Markdown { get; set; } = "";
    public string Transcript { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public double Seconds { get; set; }
    public double Usd { get; set; }
    public bool Partial { get; set; }
    /// <summary>
    /// Null by default, so WhenWritingNull omits it from output until set.
    /// </summary>
    public string SummaryError { get; set; }
}

public sealed class AiUsageFile
{
    /// <summary>
    /// Running US dollar totals, one entry per month key.
    /// </summary>
    public Dictionary<string, double> Months { get; set; } = new();
}

/// <summary>Small shared helper for turning anonymous payloads into JsonNode.</summary>
internal static class AiJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. Nulls are dropped, and relaxed
    /// escaping writes most non-ASCII text as is, so accented words stay readable.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Serializes by runtime type, so anonymous objects keep all their properties; a null input
    /// returns null.
    /// </summary>
    public static JsonNode Node(object value) =>
        value == null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), Options);
}
