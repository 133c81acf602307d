// Stand-in: not TelreRen's code. One loopback web server that holds every stand-in for the outside
// servers TelreRen talks to; each stand-in is its own file and maps its routes under its own prefix.
namespace TelreRen.Stubs;

public static class StubHost
{
    /// <summary>Builds the server on a loopback address; port 0 picks a free port (read it from Urls after start).</summary>
    public static WebApplication Create(string url, string? updateFolder = null)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback) throw new ArgumentException("The stand-ins listen on loopback only.", nameof(url));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        UpdateStub.Map(app, updateFolder);
        LicenseStub.Map(app);
        AiProvidersStub.Map(app);
        return app;
    }
}
