/*
 * Runs a small local web server that lets paired browsers read a JSON state snapshot and send
 * playback commands. RemoteControlServer hosts Kestrel on a chosen private or loopback address
 * with an OS-chosen port, serves three static files and routes API calls through RemoteSession.
 * RemoteSession holds the invite secret, six-digit code, client tokens, expiry and rate limits
 * under one lock. A client must first trade the invite and code at /api/pair for a bearer token,
 * which /api/state and /api/command then require. RemoteTunnel can start a tunnel process pointed
 * at BaseUrl and returns the public URL it prints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace TelreRen;

/// <summary>
/// Hosts at most one web app at a time; app is non-null only between a successful StartAsync and
/// DisposeAsync.
/// </summary>
public sealed class RemoteControlServer : IAsyncDisposable
{
    private WebApplication? app;
    private readonly RemoteSession session;
    private readonly Func<RemoteCommand, Task<bool>> execute;
    private readonly string webRoot;
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Extra Origin value accepted next to BaseUrl; while it is null, only requests whose Origin is
    /// BaseUrl, or that send no Origin, pass.
    /// </summary>
    public string? PublicOrigin { get; set; }
    public RemoteSession Session => session;
    /// <summary>
    /// Lets only one command run at a time, so sequence checks, scene lookups and execute calls
    /// from concurrent requests never overlap.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1, 1);
    /// <summary>
    /// Starting snapshot with an empty scene list, so /api/state and scene lookups parse valid JSON
    /// before the first SetState.
    /// </summary>
    private string state = JsonSerializer.Serialize(new
    {
        scenes = Array.Empty<object>(),
        selectedScene = (string?)null,
        playlistCount = 0
    });
    /// <summary>
    /// Allowed action names; a command with any other Action, including a missing one, gets 400
    /// before its sequence is checked.
    /// </summary>
    private static readonly HashSet<string> Actions = new()
    {
        "scene-next", "scene-previous", "media-next", "media-previous",
        "scene", "trash", "hide", "stop"
    };

    public RemoteControlServer(
        string webRoot,
        Func<RemoteCommand, Task<bool>> execute,
        TimeProvider? clock = null)
    {
        this.webRoot = webRoot;
        this.execute = execute;
        session = new RemoteSession(clock);
    }

    /// <summary>
    /// Collects IPv4 addresses in private ranges from interfaces that are up and not loopback, each
    /// paired with its interface name, as choices for a listen address.
    /// </summary>
    public static object[] Addresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                    Private(a.Address))
                .Select(a => new { address = a.Address.ToString(), name = n.Name }))
            .ToArray<object>();
    }

    private static bool Private(IPAddress ip)
    {
        byte[] bytes = ip.GetAddressBytes();
        if (bytes.Length != 4) return false;
        return bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168) ||
            (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }

    /// <summary>
    /// Stores the snapshot only if it is at most 24000 characters and has a "scenes" array of at
    /// most 40 entries; otherwise it is silently dropped. Malformed JSON makes Parse throw to the
    /// caller.
    /// </summary>
    public void SetState(string json)
    {
        if (json.Length > 24000) return;
        using JsonDocument snapshot = JsonDocument.Parse(json);
        if (!snapshot.RootElement.TryGetProperty("scenes", out var scenes) ||
            scenes.ValueKind != JsonValueKind.Array || scenes.GetArrayLength() > 40) return;
        // Publishes the new reference to request threads, which read it with Volatile.Read and
        // take no lock.
        Volatile.Write(ref state, json);
    }

    public async Task StartAsync(IPAddress address, int hours)
    {
        if (app != null)
            throw new InvalidOperationException(
                L.T("Desconecta el control anterior primero.",
                    "Disconnect the previous remote first."));
        // Refuses a public address before any session or listener exists.
        if (!IPAddress.IsLoopback(address) && !Private(address))
            throw new InvalidOperationException(
                L.T("Selecciona una dirección de tu red local.",
                    "Select an address on your local network."));
        // Throws for hours outside 1 to 4 before a host is built.
        session.Start(hours);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = webRoot
        });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            // API bodies are tiny JSON objects, so bodies over 2048 bytes are refused. Slow
            // headers are cut off after 5 seconds.
            options.Limits.MaxRequestBodySize = 2048;
            options.Limits.MaxConcurrentConnections = 24;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(5);
            // Port 0 lets the OS pick a free port; the real URL is read from host.Urls after the
            // host starts.
            options.Listen(address, 0);
        });
        WebApplication host = builder.Build();
        // A single terminal delegate answers every request; no routing middleware is used.
        host.Run(Handle);
        try
        {
            await host.StartAsync();
            app = host;
            // Single() holds because there is exactly one Listen call. Until BaseUrl is set,
            // Handle answers every request with 403.
            BaseUrl = host.Urls.Single().TrimEnd('/');
        }
        catch
        {
            // Revokes the session so the invite and code just issued cannot be used once the
            // listener failed.
            session.Revoke();
            await host.DisposeAsync();
            throw;
        }
        // Catches a session that expired or was revoked while the host was starting. The server is
        // torn down and the caller gets a cancellation.
        if (!session.Active)
        {
            await DisposeAsync();
            throw new OperationCanceledException(
                L.T("El control remoto se detuvo.", "The remote control stopped."));
        }
    }

    /// <summary>
    /// Order per request: security headers, Host and Origin checks, static files, the JSON
    /// content-type check, then pairing, bearer authorization and the two authorized endpoints.
    /// Paths that match nothing get 404.
    /// </summary>
    private async Task Handle(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        response.Headers.CacheControl = "no-store";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["Content-Security-Policy"] =
            "default-src 'self'; script-src 'self'; style-src 'self'; " +
            "connect-src 'self'; img-src 'self'; frame-ancestors 'none'; " +
            "base-uri 'none'; form-action 'self'";
        if (BaseUrl.Length is 0 ||
            request.Host.Value != new Uri(BaseUrl).Authority)
        {
            response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        // Requests without an Origin header pass this check; when Origin is present it must match
        // exactly.
        if (request.Headers.TryGetValue("Origin", out var origins) &&
            origins.ToString() != BaseUrl && origins.ToString() != PublicOrigin)
        {
            response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        string path = request.Path.Value!;
        // Only these three fixed paths map to files, so no part of the request path reaches
        // Path.Combine.
        if (request.Method is "GET" &&
            path is "/" or "/remote.mjs" or "/remote.css")
        {
            string name = path == "/" ? "remote.html" : path[1..];
            response.ContentType = name.EndsWith("html") ? "text/html; charset=utf-8" :
                name.EndsWith("mjs") ? "text/javascript; charset=utf-8" : "text/css; charset=utf-8";
            await response.SendFileAsync(Path.Combine(webRoot, name));
            return;
        }
        // Every POST must declare a JSON content type, so an unknown POST path gets 415 instead of
        // 404.
        if (request.Method is "POST" && !request.HasJsonContentType())
        {
            response.StatusCode = StatusCodes.Status415UnsupportedMediaType;
            return;
        }

        try
        {
            if (path == "/api/pair" && request.Method == "POST")
            {
                // A null or partial body passes nulls to Pair, which then answers 410 or 401.
                var body = await request.ReadFromJsonAsync<PairRequest>();
                var pair = session.Pair(body?.Invite, body?.Code);
                response.StatusCode = pair.status;
                await response.WriteAsJsonAsync(new
                {
                    token = pair.token,
                    expiresAt = pair.status == 200 ? session.ExpiresAt : (DateTimeOffset?)null,
                    retryAfter = pair.status == 200
                        ? (long)Math.Max(0, (session.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds)
                        : 0L
                });
                return;
            }
            string authorization = request.Headers.Authorization.ToString();
            // Takes the text after "Bearer "; any other header yields null, which Authorize
            // rejects with 401 while the session is live.
            string? token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ?
                authorization[7..] : null;
            int authStatus = session.Authorize(token);
            if (authStatus != StatusCodes.Status200OK)
            {
                response.StatusCode = authStatus;
                return;
            }
            if (path == "/api/state" && request.Method == "GET")
            {
                using JsonDocument snapshot = JsonDocument.Parse(Volatile.Read(ref state));
                await response.WriteAsJsonAsync(new
                {
                    expiresAt = session.ExpiresAt,
                    retryAfter = (long)Math.Max(0, (session.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds),
                    state = snapshot.RootElement
                });
                return;
            }
            if (path == "/api/command" && request.Method == "POST")
            {
                var body = await request.ReadFromJsonAsync<CommandRequest>();
                // Body checks run before the semaphore is taken, so malformed commands never wait
                // behind others.
                if (body is null || !Actions.Contains(body.Action) ||
                    body.SceneId?.Length > 80)
                {
                    response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                // Honours client abort; a cancelled wait ends in the OperationCanceledException
                // handler with 408.
                await commands.WaitAsync(context.RequestAborted);
                try
                {
                    // token is non-null because Authorize returned 200. Authorization is checked
                    // again here because the session may have been revoked while this request
                    // waited.
                    int commandStatus = session.AcceptCommand(token!, body.Sequence);
                    if (commandStatus != StatusCodes.Status200OK)
                    {
                        response.StatusCode = commandStatus;
                        return;
                    }
                    // Scene ids are checked against the latest snapshot. An entry without a string
                    // "id" throws and falls through to the catch-all 503.
                    if (body.Action == "scene")
                    {
                        using var current = JsonDocument.Parse(Volatile.Read(ref state));
                        var scenes = current.RootElement.GetProperty("scenes").EnumerateArray();
                        bool exists = scenes.Any(s =>
                            s.GetProperty("id").GetString() == body.SceneId);
                        if (!exists)
                        {
                            response.StatusCode = StatusCodes.Status400BadRequest;
                            return;
                        }
                    }
                    bool accepted = await execute(new RemoteCommand(body.Action, body.SceneId));
                    // A successful stop revokes the session, so every token, including this one,
                    // gets 410 afterwards.
                    if (body.Action == "stop" && accepted) session.Revoke();
                    response.StatusCode = accepted ? StatusCodes.Status200OK :
                        StatusCodes.Status503ServiceUnavailable;
                    await response.WriteAsJsonAsync(new { ok = accepted });
                    return;
                }
                finally
                {
                    // Releasing in finally keeps an early return or exception from blocking every
                    // later command.
                    commands.Release();
                }
            }
            response.StatusCode = StatusCodes.Status404NotFound;
        }
        catch (JsonException)
        {
            // Reached when a request body is not valid JSON for the record shape.
            response.StatusCode = StatusCodes.Status400BadRequest;
        }
        catch (BadHttpRequestException httpError)
        {
            // Carries Kestrel's own status, for example 413 when a body exceeds 2048 bytes.
            response.StatusCode = httpError.StatusCode;
        }
        catch (OperationCanceledException)
        {
            // A status can only be set before the response has started.
            if (!response.HasStarted)
                response.StatusCode = StatusCodes.Status408RequestTimeout;
        }
        catch
        {
            if (!response.HasStarted)
                response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        }
    }

    private sealed record PairRequest(string Invite, string Code);
    private sealed record CommandRequest(string Action, string? SceneId, long Sequence);

    /// <summary>
    /// Revokes first so in-flight requests fail authorization. It then stops the host with a
    /// three-second limit and disposes it even if stopping throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        session.Revoke();
        WebApplication? host = app;
        // Clearing app first makes a second call skip the host and lets StartAsync run again.
        app = null;
        if (host is not null)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await host.StopAsync(timeout.Token); }
            finally { await host.DisposeAsync(); }
        }
    }
}

/// <summary>
/// Every member that touches session fields takes gate, so pairing, authorization, command
/// acceptance and Revoke never interleave.
/// </summary>
public sealed class RemoteSession
{
    private readonly object gate = new();
    private readonly TimeProvider clock;
    private readonly Dictionary<string, Client> clients = new();
    /// <summary>
    /// Monotonic start timestamp. Together with lifetime it bounds the session even if the wall
    /// clock jumps; ExpiresAt is the wall-clock deadline reported to clients.
    /// </summary>
    private long started;
    private TimeSpan lifetime;
    private bool active;
    private int failedAttempts;
    private DateTimeOffset retryAt;
    public string Invite { get; private set; } = "";
    public string Code { get; private set; } = "";
    public DateTimeOffset ExpiresAt { get; private set; }
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Per-token state: last accepted sequence, start of the current one-second window, commands
    /// counted in it, and last authorized time.
    /// </summary>
    private sealed class Client
    {
        public long Sequence;
        public DateTimeOffset Window;
        public int Commands;
        public DateTimeOffset Seen;
    }

    public RemoteSession(TimeProvider? clock = null) =>
        this.clock = clock ?? TimeProvider.System;

    /// <summary>
    /// 32 random bytes as 64 hex characters, used for both invites and tokens.
    /// </summary>
    private static string Secret() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Both the wall-clock deadline and the elapsed monotonic time must hold; callers already hold
    /// gate.
    /// </summary>
    private bool Live => active && clock.GetUtcNow() < ExpiresAt &&
        clock.GetElapsedTime(started) < lifetime;

    public bool Active { get { lock (gate) return Live; } }

    /// <summary>
    /// Counts tokens seen in the last two minutes, or 0 when the session is not live.
    /// </summary>
    public int Clients
    {
        get
        {
            lock (gate)
            {
                var now = clock.GetUtcNow();
                return Live ?
                    clients.Values.Count(c => now - c.Seen < Idle) : 0;
            }
        }
    }

    public void Start(int hours)
    {
        // Throwing before the lock leaves any previous session unchanged.
        if (hours is < 1 or > 4)
            throw new ArgumentOutOfRangeException(nameof(hours));
        lock (gate)
        {
            clients.Clear();
            Invite = Secret();
            // Six digits padded with leading zeros; for example, 42 becomes "000042".
            Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            lifetime = TimeSpan.FromHours(hours);
            started = clock.GetTimestamp();
            ExpiresAt = clock.GetUtcNow() + lifetime;
            active = true;
            failedAttempts = 0;
            // Clears any lockout so a new session starts with no penalty from the previous one.
            retryAt = default;
        }
    }

    /// <summary>
    /// Marks the session inactive and drops every token; after this, Pair and Authorize return 410.
    /// </summary>
    public void Revoke()
    {
        lock (gate)
        {
            active = false;
            clients.Clear();
            Invite = "";
            Code = "";
        }
    }

    /// <summary>
    /// Compares UTF-8 bytes in fixed time; null never matches, and unequal character lengths return
    /// early.
    /// </summary>
    private static bool Equal(string? a, string b) =>
        a is not null && a.Length == b.Length &&
        CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(a),
            System.Text.Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// Checks run in this order: live session (410), invite (401, not counted), lockout (429), code
    /// (401, counted), then capacity (409).
    /// </summary>
    public (int status, string? token) Pair(string? invite, string? code)
    {
        lock (gate)
        {
            if (!Live) return (StatusCodes.Status410Gone, null);
            if (!Equal(invite, Invite)) return (StatusCodes.Status401Unauthorized, null);
            if (clock.GetUtcNow() < retryAt) return (StatusCodes.Status429TooManyRequests, null);
            if (!Equal(code, Code))
            {
                // The fifth wrong code in a row still returns 401, but it also resets the count
                // and starts a 30-second lockout. During that lockout even the right code gets
                // 429.
                if (++failedAttempts >= 5)
                {
                    retryAt = clock.GetUtcNow().AddSeconds(30);
                    failedAttempts = 0;
                }
                return (StatusCodes.Status401Unauthorized, null);
            }
            var now = clock.GetUtcNow();
            // With five clients, the one idle longest is evicted if it has been idle at least two
            // minutes. If all five are recent, pairing fails with 409.
            if (clients.Count >= 5)
            {
                var evicted = clients
                    .Where(c => now - c.Value.Seen >= Idle)
                    .OrderBy(c => c.Value.Seen)
                    .Select(c => c.Key)
                    .FirstOrDefault();
                if (evicted is not null) clients.Remove(evicted);
            }
            if (clients.Count >= 5) return (StatusCodes.Status409Conflict, null);
            failedAttempts = 0;
            string token = Secret();
            clients[token] = new Client { Seen = now };
            return (StatusCodes.Status200OK, token);
        }
    }

    /// <summary>
    /// A valid token refreshes Seen, which keeps it counted in Clients and protects it from
    /// eviction.
    /// </summary>
    public int Authorize(string? token)
    {
        lock (gate)
        {
            if (!Live) return StatusCodes.Status410Gone;
            if (token is null || !clients.TryGetValue(token, out var client))
                return StatusCodes.Status401Unauthorized;
            client.Seen = clock.GetUtcNow();
            return StatusCodes.Status200OK;
        }
    }

    public int AcceptCommand(string token, long sequence)
    {
        lock (gate)
        {
            // Calls Authorize while already holding gate; C# locks are reentrant, so the nested
            // lock succeeds.
            int authorized = Authorize(token);
            if (authorized != StatusCodes.Status200OK) return authorized;
            var client = clients[token];
            // The sequence must be positive and greater than the last accepted one. For example,
            // after 5 has been accepted, 5 or 3 gets 409 and 9 passes.
            if (sequence <= client.Sequence || sequence < 1)
                return StatusCodes.Status409Conflict;
            var now = clock.GetUtcNow();
            // Uses a fixed window that restarts when a command comes at least one second after the
            // window began. A ninth command in one window gets 429 and still counts, but its
            // sequence is not stored, so the same number can be retried later.
            if (now - client.Window >= TimeSpan.FromSeconds(1))
            {
                client.Window = now;
                client.Commands = 0;
            }
            if (++client.Commands > 8) return StatusCodes.Status429TooManyRequests;
            client.Sequence = sequence;
            return StatusCodes.Status200OK;
        }
    }
}

/// <summary>
/// Runs the tunnel program as a child process and returns the public URL it prints. The process is
/// kept so Running and Dispose can check and kill it.
/// </summary>
public sealed class RemoteTunnel : IDisposable
{
    private System.Diagnostics.Process? process;
    public bool Running => process is { HasExited: false };

    public async Task<string> StartAsync(string baseUrl)
    {
        // The program is expected under tools beside the app; if the file is missing, an
        // IOException is raised before anything starts.
        string cloudflared = Path.Combine(AppContext.BaseDirectory, "tools", "cloudflared.exe");
        if (!File.Exists(cloudflared))
            throw new IOException(L.T(
                "Falta el componente de conexión por Internet. Usa el paquete completo o el modo misma Wi-Fi.",
                "The Internet connection component is missing. Use the full package or the same Wi-Fi mode."));
        // Continuations run asynchronously, so awaiting code does not run on the process output
        // threads.
        var result = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var startInfo = new System.Diagnostics.ProcessStartInfo(cloudflared)
        {
            UseShellExecute = false, CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            RedirectStandardError = true, RedirectStandardOutput = true
        };
        // ArgumentList passes each value unquoted as its own argument. The host header is the
        // local authority, so Handle's Host check accepts tunnelled requests.
        foreach (string argument in new[] { "tunnel", "--no-autoupdate", "--url", baseUrl,
            "--http-host-header", new Uri(baseUrl).Authority, "--protocol", "http2" })
            startInfo.ArgumentList.Add(argument);
        process = new System.Diagnostics.Process { StartInfo = startInfo,
            EnableRaisingEvents = true };
        // Shared by both handlers and the timeout path; it holds the last URL seen.
        string? url = null;
        // The URL can appear on either stream. The result completes once a URL is known and a
        // later line reports a registered connection.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            var match = System.Text.RegularExpressions.Regex.Match(
                e.Data, @"https://[a-z0-9-]+\.trycloudflare\.com\b");
            if (match.Success) url = match.Value;
            if (url is not null &&
                e.Data.Contains("Registered tunnel connection", StringComparison.Ordinal))
                result.TrySetResult(url);
        };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            var match = System.Text.RegularExpressions.Regex.Match(
                e.Data, @"https://[a-z0-9-]+\.trycloudflare\.com\b");
            if (match.Success) url = match.Value;
            if (url is not null &&
                e.Data.Contains("Registered tunnel connection", StringComparison.Ordinal))
                result.TrySetResult(url);
        };
        // An exit before success fails the wait with IOException. TrySet calls are no-ops once the
        // result is already set.
        process.Exited += (_, _) => result.TrySetException(
            new IOException(L.T(
                "La conexión por Internet se cerró. Vuelve a generar el QR o usa la misma Wi-Fi.",
                "The Internet connection closed. Generate the QR code again or use the same Wi-Fi.")));
        try
        {
            process.Start();
            JobObject.Attach(process);
            // Line reading can only begin after Start, once the redirected streams exist.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            try
            {
                return await result.Task.WaitAsync(TimeSpan.FromSeconds(45));
            }
            catch (TimeoutException) when (url is not null)
            {
                // After 45 seconds, a URL seen without the registration line is still returned and
                // the process keeps running.
                return url;
            }
            catch (TimeoutException)
            {
                // With no URL at all, the process is killed before the timeout error is raised.
                Dispose();
                throw new IOException(L.T(
                    "Cloudflare no respondió en 45 segundos. Revisa la conexión a Internet o usa la misma Wi-Fi.",
                    "Cloudflare didn't respond within 45 seconds. Check your Internet connection or use the same Wi-Fi."));
            }
        }
        catch
        {
            // Any failure, including the exit exception, kills and releases the process before
            // rethrowing.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Clears process before killing, so repeated calls do nothing. The whole process tree is
    /// killed, and InvalidOperationException is ignored if the process already ended or never
    /// started.
    /// </summary>
    public void Dispose()
    {
        var value = process;
        process = null;
        if (value is null) return;
        try
        {
            if (!value.HasExited) value.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            value.Dispose();
        }
    }
}
