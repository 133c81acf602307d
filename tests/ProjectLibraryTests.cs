namespace TelreRen.Tests;

public class ProjectLibraryTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "telreren-tests-" + Guid.NewGuid().ToString("N")[..8]);

    static string Project(string name) => $$$"""{"schemaVersion":1,"name":"{{{name}}}","scenes":[{"id":"s1","name":"Intro"}],"settings":{},"mappings":{}}""";

    public void Dispose() { try { Directory.Delete(data, true); } catch (DirectoryNotFoundException) { } }

    [Fact]
    public async Task CreateOpenRenameDuplicateAndDeactivateAsTheStudioDoes()
    {
        var library = new ProjectLibrary(data);
        await library.Load();
        var blank = Assert.Single(library.Projects);
        Assert.Equal(blank.Id, library.Current);

        var talk = await library.Create("Talk", Project("ignored"));
        await Assert.ThrowsAsync<InvalidDataException>(() => library.Rename(blank.Id, "TALK"));
        var (opened, store) = await library.Open(talk);
        Assert.Equal(talk, opened);
        Assert.Equal(talk, library.Current);
        var (json, _, recovered) = await store!.Load();
        Assert.Contains("\"name\":\"Talk\"", json);
        Assert.False(recovered);

        var copy = await library.Duplicate(talk, "Talk (copy)");
        Assert.Contains("\"name\":\"Talk (copy)\"", (await library.Store(copy)!.Load()).Project);

        // The project in use can't be switched off; another one can, and then it won't open.
        await Assert.ThrowsAsync<InvalidDataException>(() => library.SetActive(talk, false));
        await library.SetActive(copy, false);
        await Assert.ThrowsAsync<InvalidDataException>(() => library.Open(copy));

        var reloaded = new ProjectLibrary(data);
        await reloaded.Load();
        Assert.Equal(talk, reloaded.Current);
        Assert.Equal([blank.Name, "Talk", "Talk (copy)"], reloaded.Projects.Select(p => p.Name).ToArray());
        Assert.False(reloaded.Projects.Single(p => p.Id == copy).Active);
    }

    [Fact]
    public async Task DamagedProjectLoadsFromItsBackupAndSaysSo()
    {
        var library = new ProjectLibrary(data);
        await library.Load();
        var store = library.Store(library.Current!)!;
        await store.Save(Project("First"));
        await store.Save(Project("Second"));
        File.WriteAllText(Path.Combine(library.Folder, library.Current!, "project.json"), "{ broken");

        var again = new ProjectLibrary(data);
        await again.Load();
        var (json, backup, recovered) = await again.Store(again.Current!)!.Load();
        Assert.True(recovered);
        Assert.Contains("First", json);
        Assert.Equal(json, backup);
        // The damaged file is kept aside for the member, not thrown away.
        Assert.Single(Directory.GetFiles(Path.Combine(library.Folder, library.Current!), "project.recovery-*.json"));
    }

    [Fact]
    public async Task LegacyProjectIsMigratedIntoTheLibraryAndOpened()
    {
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "project.json"), Project("Old talk"));
        File.WriteAllText(Path.Combine(data, "project.json.bak"), Project("Older talk"));

        var library = new ProjectLibrary(data);
        await library.Load();
        var entry = Assert.Single(library.Projects);
        Assert.Equal("Old talk", entry.Name);
        Assert.Equal(entry.Id, library.Current);
        Assert.False(File.Exists(Path.Combine(data, "project.json")));
        Assert.Contains("Old talk", (await library.Store(entry.Id)!.Load()).Project);
        Assert.True(File.Exists(Path.Combine(library.Folder, entry.Id, "project.json.bak")));
    }
}
