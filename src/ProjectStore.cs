/*
 * Keeps a JSON project in a state directory, writing saves to a uniquely named temp file that then
 * replaces project.json, with the previous version normally kept as project.json.bak. A semaphore
 * lets only one of Load, Save or EraseAll run at a time. Load flags an unreadable main file or
 * backup, and Save uses those flags to copy damaged files into timestamped recovery files or to
 * avoid overwriting the backup. Transient sharing errors are retried briefly, and text is
 * validated for size and shape on both read and write.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TelreRen;

/// <summary>
/// Derives from IOException, so IOException handlers also catch it; Save throws it after erasure or
/// when the file stays busy.
/// </summary>
public sealed class ProjectLockedException : IOException
{
    public ProjectLockedException(string message) : base(message)
    {
    }
}

/// <summary>Owns the state directory: the project file, its backup and recovery copies.</summary>
public sealed class ProjectStore
{
    private string stateDirectory;
    /// <summary>
    /// Held for the whole of Load, Save and EraseAll so their file operations never interleave.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    const int MaxBytes = 20_000_000;
    /// <summary>
    /// Set only by EraseAll and not reset on this instance, so every later Save fails.
    /// </summary>
    private bool erased;
    /// <summary>
    /// Set when Load found the main file unreadable and could not copy it aside; the next Save then
    /// replaces it without turning it into the backup.
    /// </summary>
    private bool unsafeToReplace;
    private bool backupUnsafe;

    string FilePath => Path.Combine(stateDirectory, "project.json");

    public ProjectStore(string directory)
    {
        stateDirectory = directory;
    }

    public static void Validate(string json)
    {
        if (Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidDataException(L.T("El proyecto supera 20 MB.", "The project is larger than 20 MB."));
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
        var root = doc.RootElement;
        // A non-numeric schemaVersion makes GetInt32 throw instead of returning false; scenes must
        // hold 1 to 40 entries, so 41 is rejected.
        if (!root.TryGetProperty("schemaVersion", out var version) || version.GetInt32() != 1 ||
            !root.TryGetProperty("scenes", out var scenes) || scenes.ValueKind != JsonValueKind.Array ||
            scenes.GetArrayLength() is < 1 or > 40 ||
            !root.TryGetProperty("settings", out var settings) || settings.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("mappings", out var mappings) || mappings.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(L.T("Formato de proyecto no válido.", "Invalid project format."));
    }

    /// <summary>
    /// Treats IO exceptions whose low 16 HResult bits match a fixed set of codes as transient
    /// contention worth retrying.
    /// </summary>
    private static bool Busy(Exception ex) => ex is IOException && (ex.HResult & 0xFFFF) is 32 or 33 or 1175 or 1176 or 1177;

    private static async Task<T> Retry<T>(Func<Task<T>> action)
    {
        // Up to six attempts, waiting 60, 120, 180, 240 and 300 ms between them; the sixth
        // failure, or any non-busy failure, propagates.
        for (int attempt = 1; ; attempt++)
        {
            try { return await action(); }
            catch (Exception ex) when (Busy(ex) && attempt < 6) { await Task.Delay(60 * attempt); }
        }
    }

    /// <summary>Deletes all local state files and returns those that could not be removed.</summary>
    public async Task<List<string>> EraseAll()
    {
        await gate.WaitAsync();
        try
        {
            // Set before deleting so that, even if some files remain, no later Save recreates
            // state.
            erased = true;
            var left = new List<string>();
            foreach (string file in System.IO.Directory.Exists(stateDirectory) ? System.IO.Directory.GetFiles(stateDirectory) : Array.Empty<string>())
                try { _ = await Retry(() => { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); return Task.FromResult(true); }); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left.Add(file); }
            return left;
        }
        finally { gate.Release(); }
    }

    public async Task Save(string json)
    {
        await gate.WaitAsync();
        string temp = "";
        try
        {
            if (erased) throw new ProjectLockedException(L.T("El estado local fue borrado. Inicie una nueva configuración o cierre.", "Local state was erased. Start fresh configuration or close."));
            // A backup found unreadable at load is copied aside before File.Replace overwrites it;
            // while that copy fails, saves leave the backup as it is.
            if (backupUnsafe && await Retry(DamagedBackup)) backupUnsafe = false;
            Validate(json);
            // A unique name plus CreateNew keeps temp files from colliding; LoadCore deletes
            // stragglers matching project.*.tmp.
            temp = Path.Combine(stateDirectory, $"project.{Guid.NewGuid():N}.tmp");
            await using (var s = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, Options = FileOptions.Asynchronous | FileOptions.WriteThrough }))
            {
                // No byte-order mark is written, and invalid UTF-16 surrogates throw instead of
                // being replaced.
                var payload = new UTF8Encoding(false, true).GetBytes(json);
                await s.WriteAsync(payload);
                await s.FlushAsync();
            }
            if (unsafeToReplace)
            {
                // The unreadable main file is discarded without becoming the backup, so the last
                // good backup survives.
                await Retry(() => { File.Replace(temp, FilePath, null); return Task.FromResult(true); });
                unsafeToReplace = false;
                return;
            }
            // With a readable backup the old main file becomes project.json.bak; a first save just
            // moves the temp file into place.
            await Retry(() => { if (File.Exists(FilePath)) File.Replace(temp, FilePath, backupUnsafe ? null : FilePath + ".bak"); else File.Move(temp, FilePath); return Task.FromResult(true); });
        }
        catch (IOException ex) when (Busy(ex)) { Preserve(); throw new ProjectLockedException(L.T("El proyecto está ocupado por otra operación. Inténtelo de nuevo.", "Project busy. Retry in a moment.")); }
        catch
        {
            // If a temp file exists, its content is copied into a recovery file before the error
            // propagates, so it is not lost.
            if (temp.Length == 0 || File.Exists(temp)) Preserve(temp);
            throw;
        }
        finally { gate.Release(); }
    }

    public async Task<(string Project, string Backup, bool Recovered)> Load()
    {
        await gate.WaitAsync();
        try { return await LoadCore(); }
        finally { gate.Release(); }
    }

    private async Task<(string Project, string Backup, bool Recovered)> LoadCore()
    {
        System.IO.Directory.CreateDirectory(stateDirectory);
        // Leftover temp files from interrupted saves are removed; one that cannot be deleted is
        // skipped.
        foreach (var temp in System.IO.Directory.GetFiles(stateDirectory, "project.*.tmp")) try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        string? backup = null;
        try { backup = await TryRead(FilePath + ".bak"); }
        catch (Exception ex) when (IsRecoverable(ex)) { backupUnsafe = File.Exists(FilePath + ".bak"); }
        try
        {
            string? json = await TryRead(FilePath);
            // With no main file but a good backup, the backup is returned as the project with
            // Recovered true.
            if (json == null && backup != null) return (backup, backup, true);
            return (json, backup, false);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            // The damaged main file is copied aside; if that copy fails, the next Save avoids
            // making it the backup.
            if (!Preserve()) unsafeToReplace = true;
            return (backup, backup, backup != null);
        }
    }

    public bool Preserve() => Preserve(FilePath);

    private bool Preserve(string file)
    {
        try
        {
            // The recovery name joins the UTC time and a GUID, so repeated calls within one second
            // do not collide; a missing file counts as success.
            if (File.Exists(file)) File.Copy(file, Path.Combine(stateDirectory, $"project.recovery-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json"));
            if (file == FilePath) unsafeToReplace = false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
    private Task<bool> DamagedMain() => Task.FromResult(Preserve());
    private Task<bool> DamagedBackup() => Task.FromResult(Preserve(FilePath + ".bak"));

    internal static async Task<string?> TryRead(string file)
    {
        if (!File.Exists(file)) return null;
        // The on-disk length is checked before reading, so an oversized file is never loaded into
        // memory.
        if (new FileInfo(file).Length > MaxBytes) throw new InvalidDataException(L.T("Proyecto demasiado grande.", "Project too large."));
        var text = await Retry(() => File.ReadAllTextAsync(file));
        Validate(text);
        return text;
    }

    /// <summary>
    /// Exception types LoadCore treats as a damaged file rather than a fatal error, including those
    /// Validate and JsonDocument.Parse raise.
    /// </summary>
    internal static bool IsRecoverable(Exception ex) => ex is IOException or JsonException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException or FormatException;
}
