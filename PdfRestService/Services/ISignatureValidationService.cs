using PdfRestService.Models;

namespace PdfRestService.Services;

/// <summary>
/// Checks the digital signatures of a PDF: integrity, certificate and trust chain.
/// </summary>
public interface ISignatureValidationService
{
    /// <summary>
    /// Validates every signature in the PDF's bytes.
    /// </summary>
    SignatureValidationResult Validate(byte[] pdf);
}
