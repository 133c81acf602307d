using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelreRen;

/// <summary>
/// The camera bubble's extras: mirrored picture, round or rounded-square shape, the ring's colour
/// ("" for none) and a name label under the face.
/// </summary>
public sealed record BubbleExtras(bool Mirror, string Shape, string Border, string Label)
{
    public const int MaxLabel = 40;
    public static readonly BubbleExtras Default = new(true, "circle", "#f2560a", "");

    /// <summary>
    /// The page's bubble-extras message: each field that is present and valid replaces the
    /// current one; a missing or invalid field keeps it.
    /// </summary>
    public static BubbleExtras From(JsonElement root, BubbleExtras current)
    {
        string? Text(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var mirror = root.TryGetProperty("mirror", out var m) && m.ValueKind is JsonValueKind.True or JsonValueKind.False ? m.GetBoolean() : current.Mirror;
        var shape = Text("shape") is "circle" or "square" ? Text("shape")! : current.Shape;
        var border = Text("border") is { } b && (b == "" || Regex.IsMatch(b, "^#[0-9a-fA-F]{6}$")) ? b.ToLowerInvariant() : current.Border;
        // A long name is cut rather than refused so the bubble still shows its start.
        var label = Text("label")?.Trim() is { } l ? l[..Math.Min(l.Length, MaxLabel)].TrimEnd() : current.Label;
        return new(mirror, shape, border, label);
    }
}
