using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace TelreRen;

/// <summary>One release as the update server's manifest describes it; File is the setup's name under the same base address.</summary>
public sealed record UpdateInfo(string Version, string NotesEs, string NotesEn, long Size, string Sha256, string File, bool Mandatory)
{
    public string NotesFor(bool en) => en ? NotesEn : NotesEs;
}

/// <summary>Checks the update server's manifest, downloads and verifies the setup, and starts it.</summary>
public sealed class UpdateService
{
    // The timeout covers the manifest and the download's headers; the download's body runs under the caller's token.
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>This build's version.</summary>
    public static Version Current { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new(0, 0, 0, 0);

    // TELREREN_UPDATE_BASE points at a stand-in server; only a loopback http(s) address is taken.
    public static string BaseUrl => AiCatalog.TestBase("TELREREN_UPDATE_BASE") ?? "https://updates.telreren.example/v1";

    /// <summary>The manifest's release when it is newer than this build, else null.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken token)
    {
        var json = await Client.GetStringAsync(BaseUrl + "/manifest.json", token);
        var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonSerializerOptions.Web) ?? throw new InvalidDataException();
        return Version.Parse(info.Version) > Current ? info : null;
    }

    /// <summary>
    /// Downloads the setup into folder and returns its path only when its size and SHA-256 match
    /// the manifest; otherwise nothing is left behind and InvalidDataException is thrown.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, string folder, CancellationToken token)
    {
        // Only the name is kept, so the manifest can't place the file outside the folder.
        var name = Path.GetFileName(info.File);
        if (name.Length == 0) throw new InvalidDataException(L.T("La actualización no indica su instalador.", "The update doesn't name its setup."));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        var part = path + ".part";
        try
        {
            using (var response = await Client.GetAsync(BaseUrl + "/" + Uri.EscapeDataString(name), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using var target = File.Create(part);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long total = 0;
                // Reading stops once the file passes the manifest's size, so a wrong server can't fill the disk.
                for (int read; total <= info.Size && (read = await source.ReadAsync(buffer, token)) > 0; total += read)
                {
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                }
                if (total != info.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(L.T("La actualización descargada no coincide con la publicada. Vuelve a intentarlo más tarde.", "The downloaded update doesn't match the published one. Try again later."));
            }
            File.Move(part, path, true);
            return path;
        }
        catch
        {
            try { File.Delete(part); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Starts the verified setup silently (Windows only); its log goes to the data folder.</summary>
    public static void LaunchInstaller(string path, string dataDir)
    {
        // Shell execution lets the setup ask for elevation; a refused prompt surfaces as Win32Exception.
        using var process = Process.Start(new ProcessStartInfo(path, "/SILENT /NORESTART /LOG=\"" + Path.Combine(dataDir, "update.log") + "\"") { UseShellExecute = true, WorkingDirectory = dataDir })
            ?? throw new InvalidOperationException(L.T("No se pudo iniciar el instalador.", "The setup couldn't be started."));
    }
}
