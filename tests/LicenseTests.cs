using System.Security.Cryptography;
using System.Text;
using TelreRen;

namespace TelreRen.Tests;

public class LicenseTests
{
    [Fact]
    public void VerifyAcceptsOnlyASignedCurrentLeaseForThisDevice()
    {
        // A throwaway key stands in for the server's; the embedded key has no private half.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pem = key.ExportSubjectPublicKeyInfoPem();
        string payload = """{"device":"dev-a","plan":"essential","watermark":true,"expires":2000,"temporary":false}""";
        string signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));

        var lease = LicenseLease.Verify(payload, signature, pem, "dev-a", 1999);
        Assert.Equal(("essential", true, 2000L), (lease.Plan, lease.Watermark, lease.Expires));

        string tampered = payload.Replace("\"watermark\":true", "\"watermark\":false");
        Assert.Throws<InvalidDataException>(() => LicenseLease.Verify(tampered, signature, pem, "dev-a", 1999));
        Assert.Throws<InvalidDataException>(() => LicenseLease.Verify(payload, signature, pem, "dev-b", 1999));
        Assert.Throws<InvalidDataException>(() => LicenseLease.Verify(payload, signature, pem, "dev-a", 2000));
    }

    [Fact]
    public void UnknownOrMissingRefusalCodeGetsTheGeneralMessage()
    {
        Assert.Equal(LicenseMessages.En(null), LicenseMessages.En("no_such_code"));
        Assert.Equal(LicenseMessages.Es(null), LicenseMessages.Es("no_such_code"));
        Assert.NotEqual(LicenseMessages.En(null), LicenseMessages.En("invalid_code"));
    }
}
