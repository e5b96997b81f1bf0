using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaDor.Core.Licensing;

/// <summary>
/// Offline check of the subscription tokens the activation server signs: RS256 in the compact JWT
/// form <c>base64url(header).base64url(payload).base64url(signature)</c>. Only the public key is
/// ever held by the app.
/// </summary>
public static class LicenseToken
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Returns the token's payload when its signature verifies against <paramref name="publicKeyXml"/>
    /// (an RSA public key in .NET XML form), otherwise null. Never throws: a malformed token, a
    /// wrong algorithm, a bad signature or an unreadable key all give null, since the caller reads
    /// the licence state without a try. Expiry and device are left to the caller.
    /// </summary>
    public static LicensePayload? Verify(string token, string publicKeyXml)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3) return null;

            // Only RS256 is issued; any other header is not one of ours.
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            if (!header.RootElement.TryGetProperty("alg", out var alg) || alg.GetString() != "RS256") return null;

            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            // The signature covers the two encoded parts exactly as they were sent.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            if (!rsa.VerifyData(signed, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;

            return JsonSerializer.Deserialize<LicensePayload>(Base64Url.DecodeFromChars(parts[1]), Json);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Converts a token's unix-seconds timestamp (such as <c>exp</c>) to a UTC time.</summary>
    public static DateTimeOffset FromUnix(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds);
}
