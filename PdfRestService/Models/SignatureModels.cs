namespace PdfRestService.Models;

/// <summary>
/// Outcome of validating the digital signatures of one PDF. Success is false only when the file
/// could not be checked at all; a file without signatures is a successful check.
/// </summary>
public class SignatureValidationResult
{
    public bool Success { get; set; }
    /// <summary>
    /// A summary of the outcome, or why the file could not be checked.
    /// </summary>
    public string? Message { get; set; }
    public bool HasSignatures { get; set; }
    /// <summary>
    /// Number of signature byte ranges found; it can exceed the signatures that verified.
    /// </summary>
    public int SignatureCount { get; set; }
    /// <summary>
    /// One entry per signature, in file order.
    /// </summary>
    public List<SignatureInfo> Signatures { get; set; } = new();
}

/// <summary>
/// What was found about one signature: its integrity, its certificate and its trust chain.
/// Names and times are null when they could not be read.
/// </summary>
public class SignatureInfo
{
    /// <summary>
    /// 1-based position of the signature in the file.
    /// </summary>
    public int Index { get; set; }
    /// <summary>
    /// Why the signature could not be verified; null when it could.
    /// </summary>
    public string? Error { get; set; }
    /// <summary>
    /// True when the signed bytes still match the signature.
    /// </summary>
    public bool IntegrityIntact { get; set; }
    /// <summary>
    /// True when the signed byte range reaches the end of the file, so nothing was added after
    /// signing.
    /// </summary>
    public bool CoversWholeDocument { get; set; }
    public string? SignerName { get; set; }
    public string? SubjectName { get; set; }
    public string? IssuerName { get; set; }
    public DateTime? SigningTimeUtc { get; set; }
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public DateTime? CertNotBeforeUtc { get; set; }
    public DateTime? CertNotAfterUtc { get; set; }
    /// <summary>
    /// True when the signing time (or, without one, the time of the check) falls within the
    /// certificate's validity.
    /// </summary>
    public bool CertTimeValid { get; set; }
    /// <summary>
    /// True when this machine builds a chain from the certificate to a trusted root.
    /// </summary>
    public bool ChainsToTrustedRoot { get; set; }
    /// <summary>
    /// The chain problems reported when the chain does not build.
    /// </summary>
    public string? ChainStatus { get; set; }
}
