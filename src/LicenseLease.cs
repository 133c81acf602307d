using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelreRen;

/// <summary>
/// The licence server's signed grant. The payload is the lease as JSON text, for example
/// {"device":"…","plan":"pro","watermark":false,"expires":1767225600,"temporary":false}; the signature
/// is Base64 ECDSA P-256 / SHA-256 (IEEE P1363) over the payload's UTF-8 bytes.
/// </summary>
public sealed record LicenseLease(string Device, string Plan, bool Watermark, long Expires, bool Temporary)
{
    /// <summary>Returns the lease only when it is signed by the key, names this device and runs past <paramref name="now"/>; anything else throws.</summary>
    public static LicenseLease Verify(string payload, string signature, string publicKeyPem, string device, long now)
    {
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem);
        byte[] sig = new byte[signature.Length];
        // The signature is checked before the payload is read, so nothing unsigned is ever parsed.
        if (!Convert.TryFromBase64String(signature, sig, out int length) || !key.VerifyData(Encoding.UTF8.GetBytes(payload), sig.AsSpan(0, length), HashAlgorithmName.SHA256))
            throw new InvalidDataException(L.T("La respuesta del servidor de licencias no es válida.", "The license server's answer is not valid."));
        LicenseLease lease = JsonSerializer.Deserialize<LicenseLease>(payload, JsonSerializerOptions.Web) ?? throw new InvalidDataException();
        if (lease.Device != device) throw new InvalidDataException(L.T("La licencia pertenece a otro equipo.", "The license belongs to another computer."));
        if (now >= lease.Expires) throw new InvalidDataException(L.T("La licencia venció. Conéctate a Internet para renovarla.", "The license has expired. Connect to the Internet to renew it."));
        return lease;
    }
}

/// <summary>The reason shown for each refusal code the licence server sends, in Spanish and English.</summary>
public static class LicenseMessages
{
    static readonly Dictionary<string, (string Es, string En)> Known = new()
    {
        ["invalid_code"] = ("El código no existe o está mal escrito. Cópialo de nuevo desde tu panel de cliente.", "The code doesn't exist or is mistyped. Copy it again from your customer dashboard."),
        ["code_expired"] = ("El código venció. Genera uno nuevo en tu panel de cliente.", "The code has expired. Generate a new one in your customer dashboard."),
        ["subscription_inactive"] = ("Tu suscripción no está activa. Revisa tu plan en el panel de cliente.", "Your subscription isn't active. Check your plan in the customer dashboard."),
        ["device_limit"] = ("Tu plan ya tiene el máximo de equipos. Libera uno desde tu panel de cliente.", "Your plan already has the most computers it allows. Free one up in your customer dashboard."),
        ["invalid_token"] = ("La activación de este equipo ya no es válida. Ingresa un código nuevo.", "This computer's activation is no longer valid. Enter a new code."),
    };
    static readonly (string Es, string En) General = ("No pudimos validar la suscripción. Inténtalo de nuevo o contacta a soporte.", "We couldn't validate the subscription. Try again or contact support.");

    public static string Es(string? code) => Find(code).Es;
    public static string En(string? code) => Find(code).En;
    static (string Es, string En) Find(string? code) => code is not null && Known.TryGetValue(code, out var message) ? message : General;
}
