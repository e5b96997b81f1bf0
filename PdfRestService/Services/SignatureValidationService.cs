using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfRestService.Models;

namespace PdfRestService.Services;

/// <summary>
/// Validates digital signatures in a PDF by locating each /ByteRange in the
/// file and verifying each signature's PKCS#7 blob against the file content
/// named in its /ByteRange.
///
/// Honest scope: this checks cryptographic integrity and the certificate chain
/// the validating machine itself reports. It does NOT attest to whether a
/// certificate is on any specific country's Trusted List (Trusted Lists are
/// national instruments with no uniform machine-readable source) — that finding
/// belongs to a human reviewer, and the report says so explicitly.
/// </summary>
public class SignatureValidationService : ISignatureValidationService
{
    private readonly ILogger<SignatureValidationService> _logger;

    public SignatureValidationService(ILogger<SignatureValidationService> logger)
    {
        _logger = logger;
    }

    public SignatureValidationResult Validate(byte[] pdf)
    {
        var result = new SignatureValidationResult { Success = true };

        // Only the first four bytes are compared to "%PDF", but at least five bytes are required.
        if (pdf == null || pdf.Length < 5 ||
            pdf[0] != (byte)'%' || pdf[1] != (byte)'P' || pdf[2] != (byte)'D' || pdf[3] != (byte)'F')
        {
            result.Success = false;
            result.Message = "The file does not appear to be a valid PDF.";
            return result;
        }

        // Latin-1 maps every byte to exactly one char, so a match index in the text is also the
        // byte offset in pdf.
        var text = Encoding.Latin1.GetString(pdf);

        var matches = ByteRangeRegex.Matches(text);
        if (matches.Count == 0)
        {
            result.HasSignatures = false;
            result.Message = "No digital signatures were found in this PDF.";
            return result;
        }

        result.HasSignatures = true;
        // The count is every /ByteRange found, including ones later marked malformed or failed.
        result.SignatureCount = matches.Count;

        int index = 0;
        foreach (Match m in matches)
        {
            index++;
            var info = new SignatureInfo { Index = index };
            try
            {
                int off1 = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int len1 = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                int off2 = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                int len2 = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);

                // The long casts stop offset plus length from overflowing int. The second range
                // must also start at or after the end of the first, because the gap between them
                // holds /Contents.
                if (off1 < 0 || len1 < 0 || off2 < 0 || len2 < 0
                    || (long)off1 + len1 > pdf.Length || (long)off2 + len2 > pdf.Length
                    || off2 < off1 + len1)
                {
                    info.Error = "The signature's byte range is malformed.";
                    result.Signatures.Add(info);
                    continue;
                }

                var signedContent = new byte[len1 + len2];
                Array.Copy(pdf, off1, signedContent, 0, len1);
                Array.Copy(pdf, off2, signedContent, len1, len2);

                // The /Contents hex string sits in the gap between the two ranges, from off1+len1
                // to off2.
                var pkcs7 = ExtractContents(pdf, off1 + len1, off2);
                if (pkcs7 is null || pkcs7.Length == 0)
                {
                    info.Error = "The signature contents could not be read.";
                    result.Signatures.Add(info);
                    continue;
                }

                // A 3-byte allowance treats a range ending within three bytes of EOF as
                // whole-document, for example trailing line ending or padding bytes.
                info.CoversWholeDocument = off2 + len2 >= pdf.Length - 3;

                // Visible metadata from the signature dictionary itself. The
                // dictionary is plain text near its /ByteRange, even though the
                // /Contents hex string is not — search a bounded window around it.
                var windowStart = Math.Max(0, m.Index - 600);
                // The window is 600 chars before the match and up to 1200 in total, clipped at
                // both ends of the text.
                var window = text.Substring(windowStart, Math.Min(text.Length - windowStart, 1200));
                info.Reason = ExtractPdfStringField(window, "Reason");
                info.Location = ExtractPdfStringField(window, "Location");

                VerifyCms(signedContent, pkcs7, info);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to verify a PDF signature");
                info.Error = "This signature could not be verified.";
            }

            // This also runs after an exception, so every match adds exactly one entry and indexes
            // stay 1..SignatureCount.
            result.Signatures.Add(info);
        }

        var intactCount = result.Signatures.Count(s => s.IntegrityIntact);
        // The malformed and errored entries count as not intact here.
        result.Message = intactCount == result.SignatureCount
            ? $"{result.SignatureCount} signature(s) found; all are cryptographically intact."
            : $"{result.SignatureCount} signature(s) found; {intactCount} intact, " +
              $"{result.SignatureCount - intactCount} could not be verified or were modified.";

        return result;
    }

    private void VerifyCms(byte[] signedContent, byte[] pkcs7, SignatureInfo info)
    {
        // The signature is detached: the content is the bytes named by the ByteRange, not embedded
        // in the PKCS#7.
        var cms = new SignedCms(new ContentInfo(signedContent), detached: true);
        cms.Decode(pkcs7);

        // Integrity: does the signature match the exact bytes named in /ByteRange?
        try
        {
            // verifySignatureOnly checks the cryptographic match alone; certificate validity and
            // trust are judged separately below.
            cms.CheckSignature(verifySignatureOnly: true);
            info.IntegrityIntact = true;
        }
        catch
        {
            info.IntegrityIntact = false;
        }

        // Only the first signer is reported; any further SignerInfos are ignored.
        var signer = cms.SignerInfos.Count > 0 ? cms.SignerInfos[0] : null;
        var cert = signer?.Certificate;

        if (cert != null)
        {
            info.SubjectName = cert.Subject;
            info.SignerName = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            info.IssuerName = cert.Issuer;
            info.CertNotBeforeUtc = cert.NotBefore.ToUniversalTime();
            info.CertNotAfterUtc = cert.NotAfter.ToUniversalTime();
        }

        // Prefer the signing time claimed in the signature's own signed
        // attributes; fall back to "now" if the signer omitted it.
        info.SigningTimeUtc = ExtractSigningTime(signer);
        // Without a signed signing time, certificate validity is judged against the current time
        // instead.
        var checkedAt = info.SigningTimeUtc ?? DateTime.UtcNow;
        // With either certificate date missing, CertTimeValid stays false.
        info.CertTimeValid = info.CertNotBeforeUtc is { } notBefore && info.CertNotAfterUtc is { } notAfter
            && checkedAt >= notBefore && checkedAt <= notAfter;

        // Trust: does the certificate chain to a root the machine the API runs on
        // trusts? This is about the validating machine's trust store — it does not
        // consult any particular country's Trusted List.
        if (cert != null)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck; // no network access during validation
            // Intermediates often travel only in the signature itself, not in the machine's stores.
            chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
            info.ChainsToTrustedRoot = chain.Build(cert);
            if (!info.ChainsToTrustedRoot)
            {
                var statuses = chain.ChainStatus
                    .Select(s => s.StatusInformation?.Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .Distinct();
                // Distinct chain messages are joined with "; " so a repeated status text appears
                // only once.
                info.ChainStatus = string.Join("; ", statuses);
            }
        }
    }

    private static DateTime? ExtractSigningTime(SignerInfo? signer)
    {
        if (signer == null)
            return null;

        foreach (CryptographicAttributeObject attr in signer.SignedAttributes)
        {
            if (attr.Oid?.Value != "1.2.840.113549.1.9.5") // id-signingTime
                continue;

            foreach (AsnEncodedData value in attr.Values)
            {
                if (value is Pkcs9SigningTime signingTime)
                {
                    return signingTime.SigningTime.ToUniversalTime();
                }
            }
        }

        return null;
    }

    /// <summary>Read the hex string between <c>start</c> and <c>end</c>, ignoring
    /// the PDF hex-string delimiters. Odd-length hex is trimmed to an even length.</summary>
    private static byte[]? ExtractContents(byte[] pdf, int start, int end)
    {
        int hexStart = -1, hexEnd = -1;
        // Scanning stops at the next '>', so the hex is taken from the last '<' before the first
        // '>' in the gap.
        for (int i = start; i < end && i < pdf.Length; i++)
        {
            if (pdf[i] == (byte)'<')
                hexStart = i + 1;
            else if (pdf[i] == (byte)'>')
            {
                hexEnd = i;
                break;
            }
        }

        if (hexStart < 0 || hexEnd < 0 || hexEnd <= hexStart)
            return null;

        var sb = new StringBuilder(hexEnd - hexStart);
        for (int i = hexStart; i < hexEnd; i++)
        {
            var c = (char)pdf[i];
            // Non-hex characters such as whitespace between digits are dropped before decoding.
            if (Uri.IsHexDigit(c))
                sb.Append(c);
        }

        var hex = sb.ToString();
        // Dropping the final digit keeps the decoder from rejecting odd-length input; an example
        // is 5 digits becoming 4.
        if ((hex.Length & 1) == 1)
            hex = hex[..^1];

        try
        {
            return Convert.FromHexString(hex);
        }
        catch
        {
            return null;
        }
    }

    private static string? ExtractPdfStringField(string window, string key)
    {
        // matches /Key(value)  with PDF string escaping
        var m = Regex.Match(window, $@"/{key}\s*\(((?:[^()\\]|\\.)*)\)");
        if (!m.Success)
            return null;
        // Only \(, \) and \\ are unescaped; other PDF escapes are left as written.
        var raw = m.Groups[1].Value.Replace("\\(", "(").Replace("\\)", ")").Replace("\\\\", "\\");
        return string.IsNullOrWhiteSpace(raw) ? null : raw;
    }

    // Captured case-sensitively: PDF names are case-sensitive (/ByteRange).
    private static readonly Regex ByteRangeRegex = new(
        @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]",
        RegexOptions.Compiled);
}
