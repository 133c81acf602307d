/*
 * Keeps a per-device subscription lease. The constructor loads the embedded verification key,
 * derives a device id and restores a lease offline from a cache file protected for the current
 * Windows user. Activate and Refresh post to the license server, and Request turns the status and
 * the server Date header into exceptions or passes the body to Accept. Accept verifies the signed
 * payload, rewrites the cache file and sets the user message. Forget clears everything and stops
 * any later Accept from saving again.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace TelreRen;

public sealed class LicenseSession
{
    /// <summary>
    /// One shared client for the process, built by CreateClient with no redirects, a 15-second
    /// timeout and a 32 KB response cap.
    /// </summary>
    private static readonly HttpClient Client = CreateClient();
    // TELREREN_LICENSE_BASE points at a stand-in server; only a loopback http(s) address is taken.
    private static readonly string Base = AiCatalog.TestBase("TELREREN_LICENSE_BASE") ?? "https://api.telreren.example/v1";
    private readonly string path;
    private readonly string publicKey;
    private readonly string device;
    /// <summary>
    /// The last accepted server response; HasDevice and Refresh depend on it, and Seen holds the
    /// time it was accepted.
    /// </summary>
    private Cache? cache;
    private LicenseLease? lease;
    /// <summary>
    /// checkedAt is the server-based Unix time of the last Accept, and checkStamp is the Stopwatch
    /// reading taken at that moment; Now combines the two.
    /// </summary>
    private long checkedAt, checkStamp;

    private const string ClockEs = "La fecha u hora de Windows no es correcta. Activa «Establecer la hora automáticamente» en Configuración › Hora e idioma y vuelve a intentarlo.";
    private const string ClockEn = "The Windows date or time is wrong. Turn on “Set the time automatically” in Settings › Time & language and try again.";

    public string Message => message();
    /// <summary>
    /// Stored as a delegate so each read of Message calls L.T again and follows the current
    /// language.
    /// </summary>
    private Func<string> message = () => L.T("Ingresa el código de tu suscripción para activar este equipo.", "Enter your subscription code to activate this computer.");
    private void Say(string es, string en) => message = () => L.T(es, en);
    public string Plan => lease?.Plan ?? "";
    public bool Watermark => lease?.Watermark ?? true;
    public bool Allowed => lease is not null && Now < lease.Expires;
    /// <summary>
    /// Time never falls behind the last verified server time plus monotonic elapsed time: with
    /// checkedAt 1000, 60 s elapsed and the wall clock at 900, Now is 1060, so moving the clock
    /// back does not extend a lease.
    /// </summary>
    private long Now => Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), checkedAt + (long)Stopwatch.GetElapsedTime(checkStamp).TotalSeconds);
    private static string ClockMessage => L.T(ClockEs, ClockEn);

    public LicenseSession()
    {
        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelreRen", "subscription.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TelreRen.license-public.pem") ?? throw new InvalidDataException(L.T("Falta la clave de verificación.", "The verification key is missing."));
        using StreamReader reader = new(stream); publicKey = reader.ReadToEnd();
        using RegistryKey hardware = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        using RegistryKey? crypto = hardware.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string machine = crypto?.GetValue("MachineGuid")?.ToString() ?? throw new InvalidDataException(L.T("No pudimos identificar este equipo.", "We couldn't identify this computer."));
        // Hashes the machine GUID together with the current user's SID, so another Windows account
        // on the same computer gets a different device id.
        device = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(machine + "|" + WindowsIdentity.GetCurrent().User?.Value)));
        bool expired = false;
        try
        {
            if (File.Exists(path))
            {
                cache = JsonSerializer.Deserialize<Cache>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
                // Flags a local clock more than 120 s behind the stored Seen: with Seen 10000 and
                // the clock at 9800, 9920 < 10000, so the clock message is shown.
                expired = cache is not null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120 < cache.Seen;
            }
        }
        catch
        {
            // An unreadable, undecryptable or malformed file discards both the lease and the
            // cache.
            lease = null; cache = null;
            Say("Vuelve a activar la suscripción en este equipo.", "Activate the subscription on this computer again.");
        }
        if (expired)
        {
            lease = null;
            Say(ClockEs, ClockEn);
            return;
        }
        if (cache is not null)
        {
            // If verification throws, the lease is dropped but the cache is kept, so a later
            // Refresh can still send its token.
            try { Accept(cache, DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }
            catch { lease = null; Say("Validando tu suscripción…", "Validating your subscription…"); }
        }
    }

    public void Forget()
    {
        // Set first so that a request still in flight cannot write the file back through Accept.
        erased = true;
        lease = null; cache = null;
        // The state is already cleared, so a failed delete is ignored.
        try { File.Delete(path); File.Delete(path + ".tmp"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private bool erased;
    private void Accept(Cache next, long now)
    {
        // Verification runs before anything is stored, so an invalid payload throws and leaves the
        // cache and the file unchanged.
        if (erased) return;
        lease = LicenseLease.Verify(next.Payload, next.Signature, publicKey, device, now);
        cache = next with { Seen = now };
        checkedAt = now; checkStamp = Stopwatch.GetTimestamp();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] data = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cache), null, DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then replacing the target means an interrupted write
        // leaves the old file intact rather than a partial one.
        File.WriteAllBytes(path + ".tmp", data); File.Move(path + ".tmp", path, true);
        DateTime until = DateTimeOffset.FromUnixTimeSeconds(lease.Expires).LocalDateTime;
        if (lease.Temporary) message = () => L.T($"Licencia Pro temporal activa hasta {until:g}.", $"Temporary Pro license active until {until:g}.");
        else if (Watermark) Say("Suscripción Esencial · con marca de agua activa.", "Essential subscription active · with watermark.");
        else Say("Suscripción Pro · sin marca de agua activa.", "Pro subscription active · no watermark.");
    }

    public bool HasDevice => cache is not null;
    /// <summary>
    /// Removes whitespace and invisible format characters from a pasted code. Errors are not caught
    /// here, so they reach the caller.
    /// </summary>
    public Task Activate(string code) => Request("activate", new { code = string.Concat(code.Where(ch => !char.IsWhiteSpace(ch) && char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.Format)), device, name = Environment.MachineName, lang = L.Lang }, true);
    public async Task Refresh()
    {
        // Does nothing without a cache, or while a temporary lease is active.
        if (cache is null || lease?.Temporary == true) return;
        try { await Request("refresh", new { token = cache.Token, device, lang = L.Lang }, false); }
        catch (HttpRequestException)
        {
            // Allowed uses the clamped Now, so an unexpired lease keeps working offline.
            if (Allowed) Say("Sin conexión. Usando la autorización temporal vigente.", "No connection. Using the current temporary authorization.");
            else Say("Conéctate a Internet para validar tu suscripción.", "Connect to the Internet to validate your subscription.");
        }
        catch (TaskCanceledException)
        {
            if (Allowed) Say("La validación tardó demasiado. Se conserva la autorización temporal.", "Validation took too long. The temporary authorization is kept.");
            else Say("No pudimos validar la suscripción. Revisa tu conexión.", "We couldn't validate the subscription. Check your connection.");
        }
        catch (LicenseRejectedException rejected) { Say(rejected.Es, rejected.En); }
        catch (ClockSkewException) { Say(ClockEs, ClockEn); }
        catch (Exception) when (Allowed) { Say("No pudimos validar ahora. Se conserva la autorización vigente.", "We couldn't validate right now. The current authorization is kept."); }
        catch (Exception) { Say("No pudimos validar la suscripción. Revisa tu conexión e inténtalo de nuevo.", "We couldn't validate the subscription. Check your connection and try again."); }
    }

    private async Task Request(string action, object body, bool activation)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, Base + "/" + action) { Content = JsonContent.Create(body) };
        using HttpResponseMessage response = await Client.SendAsync(request);
        (string? message, string? code) = await ServerMessage(response);
        // 408, 429 and every 5xx response are treated like connection failures, so Refresh keeps a
        // still-valid lease.
        if (response.StatusCode == System.Net.HttpStatusCode.RequestTimeout || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests || (int)response.StatusCode >= 500) throw new HttpRequestException((int)response.StatusCode + " " + code);
        // Any other failure status becomes a rejection; 410 gets a fixed Spanish text, while its
        // English text still comes from LicenseMessages.
        if (!response.IsSuccessStatusCode) throw new LicenseRejectedException((response.StatusCode == System.Net.HttpStatusCode.Gone ? "Este código ya no está disponible.\nIngresa uno nuevo." : LicenseMessages.Es(code))!, LicenseMessages.En(code)!);
        DateTimeOffset serverDate = response.Headers.Date ?? throw new InvalidDataException();
        // Rejects a difference of more than 300 s; the server's Date, not the local clock, is then
        // the time that Accept verifies against and stores.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - serverDate.ToUnixTimeSeconds()) > 300) throw new ClockSkewException();
        Cache next = JsonSerializer.Deserialize<Cache>(await response.Content.ReadAsStringAsync(), JsonSerializerOptions.Web) ?? throw new InvalidDataException();
        Accept(next, serverDate.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Reads the "error" and "code" strings only from JSON bodies. The message is dropped when
    /// blank or over 200 characters, and any failure yields two nulls.
    /// </summary>
    private static async Task<(string? Message, string? Code)> ServerMessage(HttpResponseMessage response)
    {
        try
        {
            if (response.Content.Headers.ContentType?.MediaType != "application/json") return (null, null);
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            string? message = document.RootElement.TryGetProperty("error", out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            string? code = document.RootElement.TryGetProperty("code", out JsonElement codeValue) && codeValue.ValueKind == JsonValueKind.String ? codeValue.GetString() : null;
            return (string.IsNullOrWhiteSpace(message) || message.Length > 200 ? null : message, code);
        }
        catch { return (null, null); }
    }
    private sealed record Cache(string Token, string Payload, string Signature, long Seen);
    /// <summary>
    /// Keeps both language texts so Refresh can pass them to Say.
    /// </summary>
    private sealed class LicenseRejectedException(string es, string en) : Exception(L.T(es, en)) { public string Es { get; } = es; public string En { get; } = en; }
    private static HttpClient CreateClient()
    {
        // Redirects are not followed, so the request body never goes to another origin.
        HttpClientHandler handler = new() { AllowAutoRedirect = false };
        return new(handler) { Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32 * 1024 };
    }
    /// <summary>
    /// Carries the localized clock message as its text.
    /// </summary>
    private sealed class ClockSkewException() : Exception(ClockMessage);
}
