using PdfRestService.Common;
using PdfRestService.Models;

namespace PdfRestService.Services
{
    /// <summary>
    /// The PDF engine's operations, as the desktop app and the API call them. Files arrive as
    /// <see cref="IFormFile"/>s; results come back as response objects that carry the output bytes
    /// or the path of a written file.
    /// </summary>
    public interface IPdfService
    {
        // Convert, compare, merge, extract text
        Task<PdfOperationResponse> ConvertToPdfAsync(ConvertToPdfRequest request);
        Task<ComparePdfResult> ComparePdfPagesAsync(Stream pdf1Stream, Stream pdf2Stream, int pageNumber);
        Task<List<byte[]>> RenderPdfPagesAsync(IFormFile file, int dpi = 96, int? maxPages = null);
        Task<PdfOperationResponse> MergePdfsAsync(MergePdfsRequest request);
        Task<TextExtractionResponse> ExtractTextAsync(ExtractTextRequest request);

        // Watermark, security, PDF/A, page removal
        Task<PdfOperationResponse> AddWatermarkAsync(AddWatermarkRequest request);
        Task<PdfOperationResponse> ProtectPdfAsync(ProtectPdfRequest request);
        Task<PdfOperationResponse> UnlockPdfAsync(UnlockPdfRequest request);
        Task<PdfOperationResponse> ConvertToPdfAAsync(ConvertToPdfARequest request);
        Task<PdfOperationResponse> RemovePagesAsync(RemovePagesRequest request);
        Task<PdfOperationResponse> RemoveBlankPagesAsync(RemoveBlankPagesRequest request);

        // Page organisation, compression, repair, Office exports
        Task<PdfOperationResponse> ExtractPagesAsync(ExtractPagesRequest request);
        Task<SplitOperationResponse> SplitPdfAsync(SplitPdfRequest request);
        Task<PdfOperationResponse> ReorganizePdfAsync(ReorganizePdfRequest request);
        Task<PdfOperationResponse> CompressPdfAsync(CompressPdfRequest request);
        Task<PdfOperationResponse> RepairPdfAsync(RepairPdfRequest request);
        Task<PdfOperationResponse> ConvertToWordAsync(ConvertToWordRequest request);
        Task<PdfOperationResponse> ConvertToExcelAsync(ConvertToPdfRequest request);
        Task<PdfOperationResponse> ConvertToPowerPointAsync(ConvertToPdfRequest request);

        // OCR, images, redaction, flattening, linearization, PDF/X
        Task<PdfOperationResponse> OcrPdfAsync(OcrPdfRequest request);
        Task<PdfOperationResponse> ConvertToImagesAsync(ConvertPDFToImageRequest request);
        Task<PdfOperationResponse> RedactPdfAsync(RedactPdfRequest request);
        Task<PdfOperationResponse> FlattenTransparenciesAsync(ConvertToPdfRequest request);
        Task<PdfOperationResponse> FlattenAnnotationsAsync(ConvertToPdfRequest request);
        Task<PdfOperationResponse> LinearizePdfAsync(LinearizePdfRequest request);
        Task<PdfOperationResponse> ConvertToPdfXAsync(ConvertToPdfXRequest request);

        // Colours, forms, analysis
        Task<PdfOperationResponse> ConvertPdfColorsAsync(ConvertToColorPdfRequest request);
        Task<PdfOperationResponse> ExportFormDataAsync(ConvertToPdfRequest request);
        Task<PdfOperationResponse> ExportXfaDataAsync(ConvertToPdfRequest request);
        Task<PdfOperationResponse> ConvertXfaToAcroFormAsync(ConvertToPdfRequest request);
        PdfOperationResponse ZipFiles(Dictionary<string, byte[]> files);
        Task<PdfAnalysisResponse> AnalyzePdfAsync(AnalyzePdfRequest request);

        /// <summary>
        /// The document's PDF version, e.g. "1.7"; empty when it can't be read.
        /// </summary>
        Task<string> GetPdfVersionAsync(VersionFromPDFRequest request);
        Task<PdfOperationResponse> ConvertToHtmlAsync(ConvertToHtmlRequest request, HtmlOutputMode mode = HtmlOutputMode.TextWithImage, bool generateEpub = false);
        Task<PdfOperationResponse> GenerateTocAsync(GenerateTocRequest request);

        // Saved TOC configurations, page count, permissions, rotation, clipping, images to PDF
        Task SaveTocConfigurationAsync(TocConfiguration configuration, string ownerId);
        Task<TocConfiguration> GetTocConfigurationAsync(string name, string ownerId);
        Task<bool> DeleteTocConfigurationAsync(string name, string ownerId);
        Task<List<string>> GetTocConfigurationsAsync(string ownerId);
        Task<int> GetPdfPageCountAsync(IFormFile pdfFile);
        Task<PdfPermissionsResponse> GetPdfPermissionsAsync(IFormFile pdfFile);
        Task<RotatePagesResponse> RotatePagesAsync(RotatePagesRequest request);
        Task<PdfOperationResponse> ClipPdfAsync(ClipPdfRequest request);
        Task<ConvertJpegToPdfResponse> ConvertJpegToPdfAsync(ConvertJpegToPdfRequest request);

        // Scans, viewer options, metadata, sanitizing, attachments, page numbers
        Task<ConvertJpegToPdfResponse> ScanToPdfAsync(ScanToPdfRequest request);
        Task<ApplyOpenOptionsResult> ApplyOpenOptionsAsync(ApplyOpenOptionsRequest request);
        Task<PdfMetadataResponse> ReadPdfMetadataAsync(PdfMetadataRequest request);
        Task<PdfOperationResponse> UpdatePdfMetadataAsync(UpdatePdfMetadataRequest request);
        Task<PdfOperationResponse> SanitizePdfAsync(SanitizePdfRequest request);
        Task<PdfOperationResponse> AddEmbeddedFilesAsync(AddEmbeddedFilesRequest request);
        Task<PdfOperationResponse> AddPageNumbersAsync(AddPageNumbersRequest request);

        // Headers and footers, image extraction, resizing, Office and HTML to PDF
        Task<PdfOperationResponse> AddHeadersFootersAsync(AddHeadersFootersRequest request);
        Task<ExtractImagesResponse> ExtractImagesAsync(ExtractImagesRequest request);
        Task<PdfOperationResponse> ResizePageAsync(ResizePageRequest request);

        /// <summary>
        /// Converts an Office, HTML, RTF or text file on disk to PDF and returns the PDF's path.
        /// </summary>
        Task<string> ConvertToPdfAsync(string srcPath, CancellationToken ct = default);

        // Attachments, signing, orientation, text to PDF, reports, links
        Task<ExtractEmbeddedFilesResponse> ExtractEmbeddedFilesAsync(ExtractEmbeddedFilesRequest request);
        Task<PdfOperationResponse> SignPdfAsync(SignPdfRequest request);
        Task<List<PageOrientationInfo>> DetectPageOrientationsAsync(IFormFile file);
        Task<byte[]> GeneratePdfFromTextAsync(string text, string? title = null, string? headerImagePath = null, string? footerImagePath = null);
        Task<byte[]> GenerateReportPdfAsync(IReadOnlyList<ReportBlock> blocks, ReportOptions options);
        Task<PdfOperationResponse> ConvertUrlsToLinksAsync(ConvertUrlsToLinksRequest request);
    }
}
