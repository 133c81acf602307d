using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TelreRen.Tests;

public class RemoteControlTests
{
    const string State = """{"scenes":[{"id":"s1","name":"Intro"},{"id":"s2","name":"Demo"}],"selectedScene":"s1","playlistCount":2}""";

    static async Task<(RemoteControlServer Server, HttpClient Client)> Start(Func<RemoteCommand, Task<bool>> execute)
    {
        // As VerifyRemote does: loopback, one hour, the page's snapshot.
        var server = new RemoteControlServer(AppContext.BaseDirectory, execute, null);
        await server.StartAsync(IPAddress.Loopback, 1);
        server.SetState(State);
        return (server, new HttpClient { BaseAddress = new Uri(server.BaseUrl) });
    }

    static Task<HttpResponseMessage> Pair(HttpClient client, string invite, string code) =>
        client.PostAsJsonAsync("/api/pair", new { invite, code });

    static Task<HttpResponseMessage> Command(HttpClient client, string action, long sequence, string? sceneId = null) =>
        client.PostAsJsonAsync("/api/command", new { action, sequence, sceneId });

    [Fact]
    public async Task PairedPhoneReadsStateRunsEveryCommandAndStopEndsTheSession()
    {
        var executed = new List<RemoteCommand>();
        var (server, client) = await Start(command => { lock (executed) executed.Add(command); return Task.FromResult(true); });
        await using var _ = server;
        using var __ = client;

        var paired = await Pair(client, server.Session.Invite, server.Session.Code);
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        using var auth = JsonDocument.Parse(await paired.Content.ReadAsStringAsync());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.RootElement.GetProperty("token").GetString());

        using (var state = JsonDocument.Parse(await client.GetStringAsync("/api/state")))
            Assert.Equal("s1", state.RootElement.GetProperty("state").GetProperty("selectedScene").GetString());

        long sequence = 0;
        foreach (var action in new[] { "scene-next", "scene-previous", "media-next", "media-previous", "trash", "hide" })
            Assert.Equal(HttpStatusCode.OK, (await Command(client, action, ++sequence)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Command(client, "scene", ++sequence, "s2")).StatusCode);
        // A replayed sequence and a scene the studio doesn't hold are refused without running.
        Assert.Equal(HttpStatusCode.Conflict, (await Command(client, "hide", sequence)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Command(client, "scene", ++sequence, "gone")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Command(client, "reboot", ++sequence)).StatusCode);

        await Task.Delay(1100); // past the eight-commands-a-second window
        Assert.Equal(HttpStatusCode.OK, (await Command(client, "stop", ++sequence)).StatusCode);
        Assert.Equal(HttpStatusCode.Gone, (await client.GetAsync("/api/state")).StatusCode);
        Assert.False(server.Session.Active);
        Assert.Equal(["scene-next", "scene-previous", "media-next", "media-previous", "trash", "hide", "scene", "stop"], executed.Select(c => c.Action));
        Assert.Equal("s2", executed[6].SceneId);
    }

    [Fact]
    public async Task PairingLocksAfterFiveWrongCodesAndAStudioRefusalIs503()
    {
        var (server, client) = await Start(_ => Task.FromResult(false));
        await using var _ = server;
        using var __ = client;
        var wrong = server.Session.Code == "000000" ? "000001" : "000000";
        using var paired = JsonDocument.Parse(await (await Pair(client, server.Session.Invite, server.Session.Code)).Content.ReadAsStringAsync());
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", paired.RootElement.GetProperty("token").GetString());

        Assert.Equal(HttpStatusCode.Unauthorized, (await Pair(client, "not-the-invite", server.Session.Code)).StatusCode);
        for (var i = 0; i < 5; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Pair(client, server.Session.Invite, wrong)).StatusCode);
        // Locked for 30 seconds, even with the right code.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await Pair(client, server.Session.Invite, server.Session.Code)).StatusCode);
        // A phone already paired still reaches the studio, which here refuses: the session lives on.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Command(client, "stop", 1)).StatusCode);
        Assert.True(server.Session.Active);
    }
}
