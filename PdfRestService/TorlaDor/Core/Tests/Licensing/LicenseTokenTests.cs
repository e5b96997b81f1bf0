/*
 * Checks that LicenseToken.Verify accepts a JWT-style token signed with RS256 under a given RSA
 * public key and returns the decoded payload fields. It also checks that Verify returns null for
 * tokens signed by another key, tokens with a swapped payload, and malformed tokens.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using TorlaDor.Core.Licensing;

namespace TorlaDor.Core.Tests.Licensing;

/// <summary>
/// Offline token checks. Every token here is signed with a key the test makes itself and checked
/// against that key's public half, never against the app's embedded key.
/// </summary>
public class LicenseTokenTests
{
    /// <summary>
    /// Expiry is in Unix seconds; both booleans are true so the test can tell they were actually
    /// read.
    /// </summary>
    private const string Payload =
        """{"deviceId":"abc123","exp":1900000000,"active":true,"pendingCancellation":true,"tier":2,"planName":"Pro"}""";

    /// <summary>
    /// Base64url encoding without padding, as used for each part of a JWT.
    /// </summary>
    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    /// <summary>
    /// Builds header.payload, signs its ASCII bytes with SHA-256 and PKCS#1 v1.5 padding, then
    /// appends the base64url signature as the third part.
    /// </summary>
    private static string Sign(RSA key, string payloadJson)
    {
        var signed = Encode("""{"alg":"RS256","typ":"JWT"}""") + "." + Encode(payloadJson);
        var signature = key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signed + "." + Base64Url.EncodeToString(signature);
    }

    [Fact]
    public void Verify_TokenSignedByTheKey_ReturnsItsPayload()
    {
        using var key = RSA.Create(2048);

        // ToXmlString(false) exports only the public modulus and exponent, which is all that
        // verification needs.
        var payload = LicenseToken.Verify(Sign(key, Payload), key.ToXmlString(false));

        Assert.NotNull(payload);
        Assert.Equal("abc123", payload.DeviceId);
        // 1900000000 seconds after the Unix epoch is 2030-03-17 17:46:40 UTC.
        Assert.Equal(new DateTimeOffset(2030, 3, 17, 17, 46, 40, TimeSpan.Zero), LicenseToken.FromUnix(payload.Exp));
        Assert.True(payload.Active);
        Assert.True(payload.PendingCancellation);
        Assert.Equal(2, payload.Tier);
        Assert.Equal("Pro", payload.PlanName);
    }

    [Fact]
    public void Verify_OtherKeyTamperedOrMalformed_ReturnsNull()
    {
        using var key = RSA.Create(2048);
        using var otherKey = RSA.Create(2048);
        var publicXml = key.ToXmlString(false);
        var token = Sign(key, Payload);
        var parts = token.Split('.');
        // The tier is changed to 9 in the payload while the original signature is kept, so the
        // signature no longer matches.
        var tampered = parts[0] + "." + Encode(Payload.Replace("\"tier\":2", "\"tier\":9")) + "." + parts[2];

        Assert.Null(LicenseToken.Verify(Sign(otherKey, Payload), publicXml));
        Assert.Null(LicenseToken.Verify(tampered, publicXml));
        Assert.Null(LicenseToken.Verify("not a token", publicXml));
        // The token has three parts, but none of them decodes to a valid header, payload or
        // signature.
        Assert.Null(LicenseToken.Verify("a.b.c", publicXml));
        // Header and payload with no signature part.
        Assert.Null(LicenseToken.Verify(parts[0] + "." + parts[1], publicXml));
    }
}
