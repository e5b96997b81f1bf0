using PdfRestService.Models;

namespace PdfRestService.Services;

/// <summary>
/// Text-and-data-mining reservations (W3C TDMRep): writing them into a PDF, reading them back,
/// and fetching the policy a reservation points to.
/// </summary>
public interface ITdmRepPdfService
{
    /// <summary>
    /// Downloads and parses the policy document at a public http(s) address.
    /// </summary>
    Task<TdmPolicy?> FetchTdmPolicyAsync(string policyUrl);

    /// <summary>
    /// Writes the reservation, and optionally title and author, into the PDF.
    /// </summary>
    Task<PdfTDMOperationResponse> AddTdmRepMetadataAsync(TdmRepRequest request);

    /// <summary>
    /// Reads the reservation from the PDF's XMP, or else its document information.
    /// </summary>
    Task<TdmRepExtractionResponse> ExtractTdmRepMetadataAsync(IFormFile file);
}
