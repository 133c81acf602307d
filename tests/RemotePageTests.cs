using System.Net;

namespace TelreRen.Tests;

public class RemotePageTests
{
    [Fact]
    public async Task ServerServesThePageItsScriptAndStyles()
    {
        await using var server = new RemoteControlServer(Path.Combine(AppContext.BaseDirectory, "wwwroot"), _ => Task.FromResult(true), null);
        await server.StartAsync(IPAddress.Loopback, 1);
        using var client = new HttpClient { BaseAddress = new Uri(server.BaseUrl) };
        foreach (var (path, type, part) in new[] {
            ("/", "text/html", "src=\"/remote.mjs\""),
            ("/remote.mjs", "text/javascript", "/api/pair"),
            ("/remote.css", "text/css", "body") })
        {
            using var response = await client.GetAsync(path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(type, response.Content.Headers.ContentType?.MediaType);
            Assert.Contains(part, await response.Content.ReadAsStringAsync());
        }
    }
}
