/*
 * Runs UpdateService against a local StubHost that serves a temporary folder. InitializeAsync puts
 * a five-byte setup file in that folder and points TELREREN_UPDATE_BASE at the host. Each test
 * writes version.txt and any notes into the folder before calling CheckAsync or DownloadAsync.
 * DisposeAsync clears the variable, stops the host and deletes the folder.
 */
using Microsoft.AspNetCore.Builder;
using TelreRen.Stubs;

namespace TelreRen.Tests;

// Every test that sets TELREREN_UPDATE_BASE lives here: environment variables are process-wide.
public sealed class UpdateTests : IAsyncLifetime
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "TelreRen-update-" + Guid.NewGuid().ToString("N")[..8]);
    WebApplication? app;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "TelreRen-Setup.exe"), [1, 2, 3, 4, 5]);
        // Port 0 lets the system pick a free port, and app.Urls reports that port only after
        // StartAsync, so the variable is set last.
        app = StubHost.Create("http://127.0.0.1:0", folder);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("TELREREN_UPDATE_BASE", app.Urls.First() + "/update");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("TELREREN_UPDATE_BASE", null);
        await app!.DisposeAsync();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Writes two lines, such as "1.2.4" and "mandatory"; ToString(3) keeps major.minor.build.
    /// </summary>
    static void Release(string folder, Version version) => File.WriteAllText(Path.Combine(folder, "version.txt"), version.ToString(3) + "\nmandatory");

    [Fact]
    public async Task OffersOnlyANewerVersion()
    {
        var current = UpdateService.Current;
        // Adding one to Build gives the nearest newer version. The expected Size of 5 matches the
        // five bytes written in InitializeAsync.
        Release(folder, new Version(current.Major, current.Minor, current.Build + 1));
        File.WriteAllText(Path.Combine(folder, "notes.en.txt"), "Faster");
        var found = await new UpdateService().CheckAsync(default);
        Assert.NotNull(found);
        Assert.Equal("Faster", found.NotesFor(true));
        Assert.Equal(5, found.Size);
        Assert.True(found.Mandatory);

        // When the current version is released again, CheckAsync returns null, so an equal version
        // is not offered.
        Release(folder, current);
        Assert.Null(await new UpdateService().CheckAsync(default));
    }

    [Fact]
    public async Task DownloadIsVerifiedAgainstTheManifest()
    {
        var current = UpdateService.Current;
        Release(folder, new Version(current.Major, current.Minor, current.Build + 1));
        var updates = new UpdateService();
        var found = (await updates.CheckAsync(default))!;
        var path = await updates.DownloadAsync(found, Path.Combine(folder, "good"), default);
        Assert.Equal([1, 2, 3, 4, 5], File.ReadAllBytes(path));

        // The served setup changes after the manifest was read: same size, other bytes.
        File.WriteAllBytes(Path.Combine(folder, "TelreRen-Setup.exe"), [1, 2, 3, 4, 6]);
        var bad = Path.Combine(folder, "bad");
        // The new file has the same length but different content and is still rejected, so the
        // check does not rest on size alone, and nothing is left behind in the target folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(found, bad, default));
        Assert.Empty(Directory.GetFiles(bad));
    }

    [Fact]
    public void OnlyALoopbackAddressReplacesTheServer()
    {
        Environment.SetEnvironmentVariable("TELREREN_UPDATE_BASE", "http://updates.example.net/update");
        // A non-loopback override is ignored, and BaseUrl keeps its HTTPS default.
        Assert.StartsWith("https://", UpdateService.BaseUrl);
    }
}
