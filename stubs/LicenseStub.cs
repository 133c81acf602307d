// Stand-in: not TelreRen's code. A stand-in for the licence server that always refuses: it holds no
// subscriptions, so every activation code and every refresh token is unknown. It answers the way
// LicenseSession reads a refusal (a JSON body with "error" and "code", a 4xx status) and signs nothing.
namespace TelreRen.Stubs;

public static class LicenseStub
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/license/activate", () => Results.Json(new { error = "Unknown activation code.", code = "invalid_code" }, statusCode: StatusCodes.Status403Forbidden));
        app.MapPost("/license/refresh", () => Results.Json(new { error = "Unknown device token.", code = "invalid_token" }, statusCode: StatusCodes.Status403Forbidden));
    }
}
