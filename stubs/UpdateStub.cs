// Stand-in: not TelreRen's code. The update server: under /update it serves manifest.json for the
// setup (the first *.exe) in the folder it is given, and the setup itself. version.txt there holds the
// version on its first line and, optionally, "mandatory" on the second; notes.es.txt and notes.en.txt
// hold the notes. Size and SHA-256 are computed from the file on every request.
using System.Security.Cryptography;

namespace TelreRen.Stubs;

public static class UpdateStub
{
    public static void Map(WebApplication app, string? folder)
    {
        app.MapGet("/update/manifest.json", () =>
        {
            if (Setup(folder) is not { } setup) return Results.NotFound();
            var lines = File.ReadAllLines(Path.Combine(folder!, "version.txt"));
            using var stream = File.OpenRead(setup);
            return Results.Json(new
            {
                version = lines[0].Trim(),
                notesEs = Text(folder!, "notes.es.txt"),
                notesEn = Text(folder!, "notes.en.txt"),
                size = stream.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(stream)),
                file = Path.GetFileName(setup),
                mandatory = lines.Skip(1).Any(l => l.Trim() == "mandatory"),
            });
        });
        app.MapGet("/update/{name}", (string name) =>
            Setup(folder) is { } setup && Path.GetFileName(setup) == name ? Results.File(setup, "application/octet-stream") : Results.NotFound());
    }

    static string? Setup(string? folder) =>
        folder is null || !Directory.Exists(folder) ? null : Directory.GetFiles(Path.GetFullPath(folder), "*.exe").Order().FirstOrDefault();

    static string Text(string folder, string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)).Trim() : "";
}
