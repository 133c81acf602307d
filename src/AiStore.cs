using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelreRen;

/// <summary>
/// Local AI data: notes under &lt;root&gt;\notes, provider settings and API keys under
/// &lt;root&gt;\ai (keys encrypted with DPAPI).
/// </summary>
public sealed class AiStore {
    public string Root { get; }
    public string AiDir => Path.Combine(Root, "ai");
    public string NotesDir => Path.Combine(Root, "notes");
    private string KeysPath => Path.Combine(AiDir, "keys.bin");
    private string SettingsPath => Path.Combine(AiDir, "settings.json");
    private string UsagePath => Path.Combine(AiDir, "usage.json");
    /// <summary>
    /// Fixed optional entropy passed to DPAPI on both protect and unprotect; changing it makes an
    /// existing keys.bin unreadable, so ReadKeys would behave as if no keys were set.
    /// </summary>
    private static readonly byte[] Entropy = "TelreRen.ai.keys.v1"u8.ToArray();
    /// <summary>
    /// One lock guards every read-modify-write on the files under Root, so concurrent
    /// SetKey/AddUsage calls in this process don't lose each other's updates.
    /// </summary>
    private readonly object gate = new();

    public AiStore(string dataDir) => Root = dataDir;

    /// <summary>
    /// Accepts only 1–64 ASCII letters, digits, '-' or '_'. This rejects ".."/separators and
    /// alternate-stream names.
    /// </summary>
    public static bool ValidId(string? id)
        => id is { Length: >= 1 and <= 64 }
           && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Example: "n20240101120000-a1b2c3", one letter, fourteen digits, a dash and six lowercase hex
    /// characters, 22 in all, so it always passes ValidId. The random suffix separates notes
    /// created in the same second.
    /// </summary>
    public static string NewNoteId() =>
        $"n{DateTime.UtcNow:yyyyMMddHHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant()}";

    /// <summary>
    /// Invariant culture keeps the "yyyy-MM" key stable regardless of the user's calendar or
    /// digits; local time, not UTC, decides which month a call is billed to.
    /// </summary>
    public static string Month(DateTime? when = null) =>
        (when ?? DateTime.Now).ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A transient condition worth retrying: a brief sync/antivirus/indexer lock.</summary>
    private static bool Busy(Exception ex) =>
        ex is IOException
        && (ex.HResult & 0xFFFF) is 32 or 33 // sharing / lock violation
                                 or >= 1175 and <= 1177; // replace-file failures

    /// <summary>
    /// Runs a file operation, retrying for a few seconds while the file is briefly busy —
    /// a competing process (cloud sync, antivirus, the search indexer) holds it open.
    /// </summary>
    private static void Retry(Action action) {
        // Seven attempts in total (0–6) with sleeps of 60, 120 … 360 ms, about 1.26 s overall; the
        // seventh failure is rethrown to the caller.
        for (var attempt = 0;; attempt++) {
            try { action(); return; }
            catch (Exception ex) when ((Busy(ex) || ex is UnauthorizedAccessException) && attempt < 6) {
                Thread.Sleep(60 * (attempt + 1));
            }
        }
    }

    /// <summary>Atomic write (temp file + replace) so a crash never leaves a truncated file,
    /// and the temp is cleaned up on failure so a locked destination can't leak a .tmp file.</summary>
    private static void WriteAtomic(string path, byte[] bytes) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix lets concurrent writers of the same path use distinct temp files, and
        // CreateNew never opens an existing file.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try {
            // WriteThrough flushes the data to disk before the move, so the replace never exposes
            // a file whose contents are still only in cache.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                stream.Write(bytes);
            // Only the rename is retried; the destination is what sync or antivirus tools tend to
            // hold open.
            Retry(() => File.Move(temp, path, overwrite: true));
        } finally {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Missing file, null JSON or a read/parse failure all yield new T(), so callers never see
    /// null.
    /// </summary>
    private T ReadJson<T>(string path) where T : new() {
        try {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), AiJson.Options) ?? new T()
                : new T();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) {
            // A corrupted/locked settings file resets to defaults instead of breaking every
            // AI screen and export; the user's notes are separate files and are untouched.
            return new T();
        }
    }

    private static void WriteJson<T>(string path, T value)
        => WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value, AiJson.Options));

    private Dictionary<string, string> ReadKeys() {
        if (!File.Exists(KeysPath)) return new Dictionary<string, string>();
        byte[]? plain = null;
        try {
            // CurrentUser scope ties the keys to this Windows account; another account or machine
            // gets a CryptographicException here, handled below as "no keys".
            plain = ProtectedData.Unprotect(File.ReadAllBytes(KeysPath), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(plain) ?? new();
        } catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException) {
            // Unreadable (another user account, corrupted) → behave as if no keys are set.
            return new Dictionary<string, string>();
        } finally {
            if (plain != null) CryptographicOperations.ZeroMemory(plain); // keys don't linger on the heap
        }
    }

    private void WriteKeys(Dictionary<string, string> keys) {
        // With no keys left the file is removed rather than storing an encrypted empty dictionary.
        if (keys.Count == 0) {
            try { if (File.Exists(KeysPath)) File.Delete(KeysPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // Couldn't remove the file (in use): fail safe with an empty encrypted store.
                WriteAtomic(KeysPath, ProtectedData.Protect("{}"u8.ToArray(), Entropy, DataProtectionScope.CurrentUser));
            }
            return;
        }
        // Serialized without AiJson.Options, matching the plain Deserialize in ReadKeys; both
        // sides must change together.
        var json = JsonSerializer.SerializeToUtf8Bytes(keys);
        try {
            WriteAtomic(KeysPath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        } finally {
            // Runs even when Protect or the write throws, so the plaintext JSON is cleared on
            // every path.
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public string? GetKey(string provider) {
        lock (gate) return ReadKeys().GetValueOrDefault(provider);
    }

    public void SetKey(string provider, string key) {
        lock (gate) {
            var keys = ReadKeys();
            keys[provider] = key;
            WriteKeys(keys);
        }
    }

    public bool DeleteKey(string provider) {
        lock (gate) {
            var keys = ReadKeys();
            // An unknown provider returns false without rewriting the file.
            if (!keys.Remove(provider)) return false;
            WriteKeys(keys);
            return true;
        }
    }

    /// <summary>Providers that currently have a key configured (no values returned).</summary>
    public IReadOnlyCollection<string> ConfiguredProviders() {
        lock (gate) return ReadKeys().Keys.ToArray();
    }

    /// <summary>The key's last four characters only, for showing in the settings list.</summary>
    public static string Hint(string key) => "••••" + (key.Length >= 8 ? key[^4..] : "");

    /// <summary>
    /// Keys shorter than 8 characters show only the dots, so a short key never reveals most of
    /// itself.
    /// </summary>
    public string? HintFor(string provider) => GetKey(provider) is { } key ? Hint(key) : null;

    // ── settings (JSON; missing file = defaults) ────────────────────────────
    public AiSettings LoadSettings() { lock (gate) return ReadJson<AiSettings>(SettingsPath); }

    public void SaveSettings(AiSettings settings) { lock (gate) WriteJson(SettingsPath, settings); }

    // ── usage estimate (per month of local calendar, rough USD) ─────────────
    public double MonthUsd(string? month = null) {
        lock (gate) return ReadJson<AiUsageFile>(UsagePath).Months.GetValueOrDefault(month ?? Month());
    }

    public double AddUsage(double usd, DateTime? when = null) {
        // Rejects zero, negatives, NaN (the negated comparison is true for NaN) and infinity,
        // which would otherwise poison the monthly total permanently.
        if (!(usd > 0) || double.IsInfinity(usd)) return MonthUsd(Month(when));
        lock (gate) {
            var usage = ReadJson<AiUsageFile>(UsagePath);
            var key = Month(when);
            // Rounded to 6 decimals to stop floating-point drift accumulating across many small
            // additions, e.g. 0.1 + 0.2 stored as 0.3.
            usage.Months[key] = Math.Round(usage.Months.GetValueOrDefault(key) + usd, 6);
            WriteJson(UsagePath, usage);
            return usage.Months[key];
        }
    }

    // ── notes (one file per note under notes/<project>/<note>.json) ─────────
    private string NotePath(string projectId, string id) =>
        Path.Combine(NotesDir, projectId, id + ".json");

    public void SaveNote(AiNote note) {
        // Both ids become path segments, so validation must happen before NotePath builds the
        // path.
        if (!ValidId(note.Id) || !ValidId(note.ProjectId))
            throw new InvalidDataException(L.T("Identificador de nota no válido.", "Invalid note identifier."));
        lock (gate) WriteJson(NotePath(note.ProjectId, note.Id), note);
    }

    private static AiNote? ReadNote(string file) {
        try { return JsonSerializer.Deserialize<AiNote>(File.ReadAllText(file), AiJson.Options); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException) {
            return null; // one corrupt file doesn't hide the rest of the notes
        }
    }

    public List<AiNote> ListNotes(string projectId) {
        // The invalid-id check also guards Path.Combine below against traversal.
        if (!ValidId(projectId)) return new();
        var dir = Path.Combine(NotesDir, projectId);
        if (!Directory.Exists(dir)) return new();
        lock (gate) {
            return Directory.GetFiles(dir, "*.json")
                .Select(ReadNote).OfType<AiNote>()
                .OrderByDescending(n => n.CreatedAt)
                .ToList();
        }
    }

    /// <summary>
    /// Returns the first project folder containing the id; GetDirectories gives no guaranteed order
    /// if the same id exists in several projects.
    /// </summary>
    private string? FindNoteFile(string id) {
        if (!ValidId(id) || !Directory.Exists(NotesDir)) return null;
        return Directory.GetDirectories(NotesDir)
            .Select(d => Path.Combine(d, id + ".json"))
            .FirstOrDefault(File.Exists);
    }

    public AiNote? GetNote(string id) {
        lock (gate) { var file = FindNoteFile(id); return file != null ? ReadNote(file) : null; }
    }

    /// <summary>Deletes a note; returns its project id, or null.</summary>
    public string? DeleteNote(string id) {
        lock (gate) {
            var file = FindNoteFile(id);
            if (file == null) return null;
            // The parent folder name is the project id, as laid out by NotePath.
            var projectId = Path.GetFileName(Path.GetDirectoryName(file))!;
            Retry(() => File.Delete(file)); // throws if it still can't be removed: don't pretend it worked
            return projectId;
        }
    }

    /// <summary>Snapshot of everything the user can see here, for the JSON export option.</summary>
    public object ExportAll() {
        lock (gate) {
            var notas = new Dictionary<string, List<JsonNode>>();
            if (Directory.Exists(NotesDir))
                foreach (var dir in Directory.GetDirectories(NotesDir))
                    notas[Path.GetFileName(dir)] = Directory.GetFiles(dir, "*.json")
                        .Select(ReadNote).OfType<AiNote>()
                        .OrderBy(n => n.CreatedAt)
                        .Select(n => AiJson.Node(n)!).ToList();
            // Keys are listed only by provider name; ReadKeys values never reach the export.
            return new Dictionary<string, object?> {
                ["notas"] = notas,
                ["ajustes"] = AiJson.Node(ReadJson<AiSettings>(SettingsPath)),
                ["uso_estimado_usd_por_mes"] = ReadJson<AiUsageFile>(UsagePath).Months,
                ["proveedores_con_clave"] = ReadKeys().Keys.Order().ToArray(),
                ["nota"] = L.T("Las claves de API se guardan cifradas solo en este PC y no se incluyen en esta exportación. El audio nunca se guarda.",
                               "API keys are stored encrypted only on this PC and are not included in this export. Audio is never stored."),
            };
        }
    }

    /// <summary>
    /// "Erase everything" from the AI screen. Removes every file now; whatever is still
    /// locked afterwards is returned so the UI can report it honestly instead of claiming
    /// success.
    /// </summary>
    public List<string> EraseAll() {
        var stuck = new List<string>();
        lock (gate) {
            foreach (var dir in new[] { AiDir, NotesDir }) {
                if (!Directory.Exists(dir)) continue;
                // Files are deleted one by one, clearing read-only attributes first, so a single
                // locked file is reported in stuck instead of aborting the whole recursive delete.
                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                    try {
                        Retry(() => { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); });
                    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                        stuck.Add(file);
                    }
                }
                // Failure here is ignored because any file left behind is already in stuck.
                try { Directory.Delete(dir, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return stuck;
    }
}
