/*
 * Keeps a library of up to 50 projects, each in its own directory under a "projects" folder of the
 * data directory, and tracks them in a JSON index that also records the current project. Load
 * cleans up directories marked as deleted, reads the index or rebuilds it from the directories,
 * filters it, moves a top-level project file into a new project, and makes sure one active project
 * is current. Each mutating method waits on a single-slot semaphore, builds a new Index record
 * with `with`, and writes it to disk before swapping it into memory. The in-memory index starts
 * empty, so Find rejects every id until Load has run. ProjectStore instances are cached per id and
 * shared by all callers.
 */
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelreRen;

public sealed class ProjectLibrary
{
    /// <summary>
    /// Enforced by the Take in Load and the count check in Create; migration in Load only runs
    /// while the list is below it.
    /// </summary>
    public const int MaxProjects = 50;
    /// <summary>
    /// A project directory holding a file of this name counts as deleted: it is filtered out of the
    /// index and removed by the next Load.
    /// </summary>
    private const string DeletedMarker = ".deleted";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, which the index file
    /// relies on in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private string dataDir;
    private readonly string root;
    private readonly SemaphoreSlim gate;
    private readonly Dictionary<string, ProjectStore> stores;
    /// <summary>
    /// Replaced only by assigning a new record, so a reader outside the gate sees either the old or
    /// the new index whole.
    /// </summary>
    private Index index;
    /// <summary>
    /// Set by EraseAll; from then on Write returns without touching disk, so nothing recreates the
    /// deleted folder.
    /// </summary>
    private bool erased;

    public ProjectLibrary(string dataDir)
    {
        this.dataDir = dataDir;
        root = Path.Combine(this.dataDir, "projects");
        gate = new SemaphoreSlim(1, 1);
        stores = new Dictionary<string, ProjectStore>();
        index = new Index(null, new List<Entry>());
    }

    private string IndexPath => Path.Combine(root, "library.json");

    public string? Current => index.Current;

    public IReadOnlyList<Entry> Projects => index.Projects;

    public string Folder => root;

    /// <summary>
    /// Allows 6 to 40 ASCII letters, digits or hyphens, so an id can only name a direct child of
    /// root; the "deleted-" prefix is reserved for directories Load removes.
    /// </summary>
    private static bool ValidId(string? id)
    {
        if (id is { Length: >= 6 and <= 40 } && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            return !id.StartsWith("deleted-", StringComparison.Ordinal);
        return false;
    }

    /// <summary>
    /// Strips control characters and trims, throws on an empty result, and caps the name at 60 text
    /// elements so emoji or combining marks are never split; the cut is trimmed again in case it
    /// ends on a space.
    /// </summary>
    public static string CleanName(string? name)
    {
        var cleaned = string.Concat((name ?? "").Where(c => !char.IsControl(c))).Trim();
        if (cleaned.Length == 0)
            throw new InvalidDataException(L.T("Escribe un nombre para el proyecto.", "Type a name for the project."));
        var info = new StringInfo(cleaned);
        if (info.LengthInTextElements <= 60)
            return cleaned;
        return info.SubstringByTextElements(0, 60).Trim();
    }

    /// <summary>
    /// Doubles as an existence check: callers that ignore the result rely on the throw.
    /// </summary>
    private Entry Find(string id)
    {
        return index.Projects.FirstOrDefault(p => p.Id == id)
            ?? throw new InvalidDataException(L.T("Ese proyecto ya no existe.", "That project no longer exists."));
    }

    /// <summary>
    /// Returns null for malformed or unlisted ids. The dictionary is locked because Duplicate and
    /// ExportAll call this without holding the gate.
    /// </summary>
    public ProjectStore? Store(string id)
    {
        if (!ValidId(id) || index.Projects.All(p => p.Id != id))
            return null;
        lock (stores)
        {
            if (!stores.TryGetValue(id, out var store))
                stores[id] = store = new ProjectStore(Path.Combine(root, id));
            return store;
        }
    }

    public async Task Load()
    {
        await gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(root);
            // Removal failures are ignored; such directories stay excluded by the ValidId or
            // marker checks below and are retried on the next Load.
            foreach (var dir in Directory.GetDirectories(root))
            {
                if (Path.GetFileName(dir).StartsWith("deleted-", StringComparison.Ordinal) || File.Exists(Path.Combine(dir, DeletedMarker)))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }

            Index? loaded = null;
            if (File.Exists(IndexPath))
            {
                try
                {
                    loaded = JsonSerializer.Deserialize<Index>(await File.ReadAllTextAsync(IndexPath), Options);
                }
                catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    loaded = null;
                }
            }

            // A missing, unreadable or list-less index is rebuilt from the directories; otherwise
            // null entries are dropped and blank names replaced.
            var next = loaded is null || loaded.Projects is null
                ? Rebuild()
                : loaded with
                {
                    Projects = loaded.Projects
                        .Where(p => p is not null)
                        .Select(p => p with { Name = string.IsNullOrWhiteSpace(p.Name) ? L.T("Proyecto", "Project") : p.Name })
                        .ToList()
                };

            // Keeps only entries whose directory exists and is unmarked; on duplicate ids the
            // first wins, and anything past the limit is dropped from the index, not from disk.
            next = next with
            {
                Projects = next.Projects
                    .Where(p => ValidId(p.Id) && Directory.Exists(Path.Combine(root, p.Id)) && !File.Exists(Path.Combine(root, p.Id, DeletedMarker)))
                    .DistinctBy(p => p.Id)
                    .Take(MaxProjects)
                    .ToList()
            };

            if (next.Projects.Count < MaxProjects)
            {
                // A migrated project goes to the front and becomes current.
                var legacy = MigrateLegacy(next.Projects);
                if (legacy is not null)
                    next = next with { Current = legacy.Id, Projects = [legacy, .. next.Projects] };
            }

            // The library is never left empty: a fresh directory and entry are made.
            if (next.Projects.Count == 0)
            {
                var id = NewId();
                Directory.CreateDirectory(Path.Combine(root, id));
                next = new Index(id, [new Entry(id, L.T("Mi presentación", "My presentation"), true, DateTime.UtcNow, DateTime.UtcNow)]);
            }

            // If the current id is missing or inactive, the first active entry is chosen, else the
            // first entry; e.g. current "a" inactive with "b" active picks "b".
            if (next.Projects.All(p => p.Id != next.Current || !p.Active))
                next = next with { Current = (next.Projects.FirstOrDefault(p => p.Active) ?? next.Projects[0]).Id };

            // Forces the chosen project active, which matters when the first-entry fallback picked
            // an inactive one.
            next = next with { Projects = next.Projects.Select(p => p.Id == next.Current ? p with { Active = true } : p).ToList() };
            // Memory is updated before the write, so a failed write (ignored below) still leaves a
            // usable library.
            index = next;

            try
            {
                await Write(next);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Every valid, unmarked directory becomes an active entry named from its project.json, then
    /// its .bak, with times taken from the directory; no limit is applied here.
    /// </summary>
    private Index Rebuild()
    {
        var found = new List<Entry>();
        foreach (var dir in Directory.GetDirectories(root))
        {
            var id = Path.GetFileName(dir);
            if (ValidId(id) && !File.Exists(Path.Combine(dir, DeletedMarker)))
            {
                found.Add(new Entry(
                    id,
                    NameIn(Path.Combine(dir, "project.json")) ?? NameIn(Path.Combine(dir, "project.json.bak")) ?? L.T("Mi presentación", "My presentation"),
                    true,
                    Directory.GetCreationTimeUtc(dir),
                    Directory.GetLastWriteTimeUtc(dir)));
            }
        }
        return new Index(found.FirstOrDefault()?.Id, found);
    }

    /// <summary>
    /// Moves a project.json (or its .bak when the main file is missing) from the data directory
    /// into a new project directory. If that move fails, the new directory is removed, null is
    /// returned and the files stay where they were.
    /// </summary>
    private Entry? MigrateLegacy(List<Entry> existing)
    {
        var main = Path.Combine(dataDir, "project.json");
        var backup = main + ".bak";
        var first = File.Exists(main) ? main : File.Exists(backup) ? backup : null;
        if (first == null)
            return null;

        // Read before the move, because afterwards main no longer exists at this path.
        var name = NameIn(main) ?? NameIn(backup) ?? L.T("Mi presentación", "My presentation");
        var id = NewId();
        var dir = Path.Combine(root, id);
        Directory.CreateDirectory(dir);
        try
        {
            File.Move(first, Path.Combine(dir, Path.GetFileName(first)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException)
            {
            }
            return null;
        }

        // Excludes the file already moved as first, so a lone .bak is not moved twice; failures
        // here only leave extras behind.
        foreach (var extra in new[] { backup }.Concat(Directory.GetFiles(dataDir, "project.recovery-*.json")).Where(f => f != first && File.Exists(f)))
        {
            try
            {
                File.Move(extra, Path.Combine(dir, Path.GetFileName(extra)));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        var written = File.GetLastWriteTimeUtc(Path.Combine(dir, Path.GetFileName(first)));
        var unique = name;
        var n = 2;
        // Suffixes clash-free names case-insensitively: with "Deck" and "Deck (2)" taken, the
        // result is "Deck (3)".
        while (existing.Any(p => Same(p.Name, unique)))
        {
            unique = $"{name} ({n})";
            n++;
        }
        return new Entry(id, unique, true, written, written);
    }

    private static bool Same(string a, string b)
    {
        return string.Compare(a, b, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0;
    }

    /// <summary>
    /// Returns null for a missing file, one over 25,000,000 bytes, unparsable JSON, or no non-blank
    /// string "name". A name made only of control characters passes the trim check, but CleanName
    /// throws and the catch yields null.
    /// </summary>
    private static string? NameIn(string file)
    {
        try
        {
            if (!File.Exists(file) || new FileInfo(file).Length > 25000000L)
                return null;
            using var stream = File.OpenRead(file);
            using var doc = JsonDocument.Parse(stream);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("name", out var value)
                && value.ValueKind == JsonValueKind.String
                && value.GetString()!.Trim().Length > 0)
                return CleanName(value.GetString());
            return null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    private static string NewId()
    {
        // 16 hex characters, which passes ValidId.
        return Guid.NewGuid().ToString("N").Substring(0, 16);
    }

    /// <summary>
    /// Writes a temp file with a random suffix, then moves it over the index. IO or access errors
    /// are retried on attempts 1 to 7 with delays of 60, 120 … 420 ms; the eighth failure or any
    /// other error deletes the temp file and rethrows.
    /// </summary>
    private async Task Write(Index next)
    {
        if (erased)
            return;
        var temp = IndexPath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(next, Options));
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(temp, IndexPath, true);
                break;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 8)
            {
                await Task.Delay(60 * attempt);
            }
            catch
            {
                try
                {
                    File.Delete(temp);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Memory changes only after the write succeeds, so a throw leaves memory matching disk; after
    /// EraseAll the write is skipped but memory still updates.
    /// </summary>
    private async Task Commit(Index next)
    {
        await Write(next);
        index = next;
    }

    /// <summary>
    /// Case-insensitive; except lets a project be renamed to a different casing of its own name.
    /// </summary>
    private void Unique(string name, string? except = null)
    {
        if (index.Projects.Any(p => p.Id != except && Same(p.Name, name)))
            throw new InvalidDataException(L.T("Ya tienes un proyecto llamado «" + name + "».", "You already have a project named “" + name + "”."));
    }

    /// <summary>
    /// Overwrites or adds "name"; relaxed escaping keeps non-ASCII characters readable. A
    /// non-object root is rejected, and invalid JSON throws from Parse.
    /// </summary>
    private static string Named(string json, string name)
    {
        if (JsonNode.Parse(json) is not JsonObject obj)
            throw new InvalidDataException(L.T("Formato de proyecto no válido.", "Invalid project format."));
        obj["name"] = name;
        return obj.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// Only active projects can be opened; opening makes the project current and persists that
    /// before returning its store.
    /// </summary>
    public async Task<(string, ProjectStore?)> Open(string id)
    {
        await gate.WaitAsync();
        try
        {
            if (!Find(id).Active)
                throw new InvalidDataException(L.T("Activa este proyecto antes de abrirlo.", "Activate this project before opening it."));
            await Commit(index with { Current = id });
            return (id, Store(id));
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<string> Create(string name, string? json)
    {
        // Name cleaning and content validation happen before waiting on the gate, so bad input
        // fails without blocking others.
        name = CleanName(name);
        if (json != null)
        {
            json = Named(json, name);
            ProjectStore.Validate(json);
        }
        await gate.WaitAsync();
        try
        {
            if (index.Projects.Count >= MaxProjects)
                throw new InvalidDataException(L.T($"Puedes tener hasta {MaxProjects} proyectos. Elimina alguno que ya no uses.", $"You can have up to {MaxProjects} projects. Delete one you no longer use."));
            Unique(name);
            var id = NewId();
            var dir = Path.Combine(root, id);
            // The directory exists before the entry is committed; if saving or committing fails it
            // is removed and the error rethrown, so no half-made project stays listed.
            Directory.CreateDirectory(dir);
            try
            {
                if (json != null)
                    await new ProjectStore(dir).Save(json);
                await Commit(index with { Projects = [.. index.Projects, new Entry(id, name, true, DateTime.UtcNow, DateTime.UtcNow)] });
            }
            catch
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
                throw;
            }
            return id;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<string> Duplicate(string id, string name)
    {
        // Runs outside the gate; saved content wins over the backup, and Create then applies the
        // limit and the name check.
        var (saved, backup, _) = await Store(Find(id).Id)!.Load();
        var json = saved ?? backup ?? throw new InvalidDataException(L.T("Ese proyecto todavía no tiene nada guardado para copiar.", "That project has nothing saved to copy yet."));
        return await Create(name, json);
    }

    /// <summary>
    /// The project's own current name does not count as a clash.
    /// </summary>
    public async Task Rename(string id, string name)
    {
        name = CleanName(name);
        await gate.WaitAsync();
        try
        {
            Find(id);
            Unique(name, id);
            await Commit(index with { Projects = index.Projects.Select(p => p.Id == id ? p with { Name = name } : p).ToList() });
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SetActive(string id, bool active)
    {
        await gate.WaitAsync();
        try
        {
            Find(id);
            // The current project must stay active, keeping the invariant Load establishes;
            // another project has to be opened first.
            if (!active && id == index.Current)
                throw new InvalidDataException(L.T("Este es el proyecto en uso. Abre otro antes de desactivarlo.", "This is the project in use. Open another one before deactivating it."));
            await Commit(index with { Projects = index.Projects.Select(p => p.Id == id ? p with { Active = active } : p).ToList() });
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The throttle check reads the index without the gate: an entry updated 30 seconds ago returns
    /// at once. Write failures are swallowed.
    /// </summary>
    public async Task Touch(string id)
    {
        var entry = index.Projects.FirstOrDefault(p => p.Id == id);
        if (entry is null || DateTime.UtcNow - entry.Updated < TimeSpan.FromMinutes(1L))
            return;
        await gate.WaitAsync();
        try
        {
            await Commit(index with { Projects = index.Projects.Select(p => p.Id == id ? p with { Updated = DateTime.UtcNow } : p).ToList() });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<List<object>> ExportAll()
    {
        var list = new List<object>();
        // Iterates a copy of the list, since no gate is held while loading each store.
        foreach (var entry in index.Projects.ToList())
        {
            var store = Store(entry.Id);
            if (store == null)
                continue;
            var (saved, backup, _) = await store.Load();
            object? data = null;
            var json = saved ?? backup;
            try
            {
                if (json != null)
                    data = JsonDocument.Parse(json).RootElement.Clone();
            }
            catch (JsonException)
            {
            }
            list.Add(new { entry.Name, entry.Active, entry.Created, entry.Updated, Data = data });
        }
        return list;
    }

    /// <summary>
    /// Sets erased first so no later Write recreates the index, then collects whatever each store's
    /// EraseAll returns and finally deletes root, adding root to the list if that fails.
    /// </summary>
    public async Task<List<string>> EraseAll()
    {
        await gate.WaitAsync();
        try
        {
            erased = true;
            var left = new List<string>();
            foreach (var entry in index.Projects)
            {
                var store = Store(entry.Id);
                if (store != null)
                    left.AddRange(await store.EraseAll());
            }
            try
            {
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                left.Add(root);
            }
            return left;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Created and Updated are UTC; Touch bumps Updated at most once a minute.
    /// </summary>
    public sealed record Entry(string Id, string Name, bool Active, DateTime Created, DateTime Updated);

    /// <summary>
    /// Current can be null only in a rebuilt index with no directories, and Load replaces that
    /// before storing it.
    /// </summary>
    private sealed record Index(string? Current, List<Entry> Projects);
}
