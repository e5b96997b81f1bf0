using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PdfRestService.Models;

/// <summary>
/// Result of most operations. The output comes back either in memory as FileContent or, for
/// conversions that write straight to disk, as FilePath, a file the caller then owns.
/// </summary>
public class PdfOperationResponse
{
    /// <summary>
    /// Whether the operation succeeded. It defaults to false.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Status or error text; for the version lookup, the version itself. It starts empty.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// The output bytes. Null on failures and when the output was written to FilePath instead.
    /// </summary>
    public byte[]? FileContent { get; set; }
    /// <summary>
    /// Path of an output written to disk. Null when the output is returned in memory.
    /// </summary>
    public string? FilePath { get; set; }
}

/// <summary>
/// Result of a split: one combined file in FileContent, or one file per range group in
/// FilesContent with the matching names, without extension, in FileNames.
/// </summary>
public class SplitOperationResponse : PdfOperationResponse
{
    /// <summary>
    /// The part files, in the order of the range groups. Empty in single-file mode.
    /// </summary>
    public List<byte[]> FilesContent { get; set; } = new();
    /// <summary>
    /// Names of the part files, at the same index as their content.
    /// </summary>
    public List<string> FileNames { get; set; } = new();
}

/// <summary>
/// Result of turning images into a PDF (image-to-pdf and scan-to-pdf).
/// </summary>
public class ConvertJpegToPdfResponse : PdfOperationResponse
{
}

/// <summary>
/// Result of marking a PDF with a text-and-data-mining reservation, with the metadata written.
/// </summary>
public class PdfTDMOperationResponse : PdfOperationResponse
{
    /// <summary>
    /// The reservation written to the document. Null on failure.
    /// </summary>
    public TdmRepMetadata? Metadata { get; set; }
}

/// <summary>
/// Result of extracting the images embedded in a PDF: a ZIP written under the temp directory.
/// </summary>
public class ExtractImagesResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Path of the ZIP. Empty when nothing was extracted.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
}

/// <summary>
/// Result of extracting a PDF's attachments: a ZIP written under the temp directory.
/// </summary>
public class ExtractEmbeddedFilesResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Path of the ZIP. Empty when nothing was extracted.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
}

/// <summary>
/// The document information entries of a PDF. Each is null when the document does not set it.
/// </summary>
public class PdfMetadataResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
}

/// <summary>
/// The text-and-data-mining reservation read from a PDF and, when it names one, the policy
/// document fetched from its address.
/// </summary>
public class TdmRepExtractionResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// True when the document reserves text-and-data-mining rights.
    /// </summary>
    public bool HasTdmReservation { get; set; }
    /// <summary>
    /// The policy address stored in the document. Null when none is present.
    /// </summary>
    public string? PolicyUrl { get; set; }
    /// <summary>
    /// The fetched policy. Null when there is no address or the download failed.
    /// </summary>
    public TdmPolicy? Policy { get; set; }
}

/// <summary>
/// A TDMRep policy document as fetched from its address. Its members are kept as they came, so
/// the policy is handed on whole whatever profile it follows.
/// </summary>
public class TdmPolicy
{
    /// <summary>
    /// Every member of the policy's JSON object, by name.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Members { get; set; } = new Dictionary<string, JToken>();
}

/// <summary>
/// Result of comparing one page of two PDFs: both renderings, a difference image, the text
/// differences and the share of matching pixels.
/// </summary>
public class ComparePdfResult
{
    public byte[] Page1Image { get; set; } = Array.Empty<byte>();
    public byte[] Page2Image { get; set; } = Array.Empty<byte>();
    public byte[] DifferenceImage { get; set; } = Array.Empty<byte>();
    public int TotalPages1 { get; set; }
    public int TotalPages2 { get; set; }
    /// <summary>
    /// The 1-based page that was compared.
    /// </summary>
    public int CurrentPage { get; set; }
    public List<TextDifference> TextDifferences { get; set; } = new();
    public bool HasDifferences { get; set; }
    /// <summary>
    /// Percentage of matching pixels, 0 to 100.
    /// </summary>
    public double SimilarityPercentage { get; set; }
}

/// <summary>
/// One text difference between two compared pages.
/// </summary>
public class TextDifference
{
    /// <summary>
    /// "Added" or "Removed".
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string Text1 { get; set; } = string.Empty;
    public string Text2 { get; set; } = string.Empty;
    /// <summary>
    /// Index of this difference in the list.
    /// </summary>
    public int Position { get; set; }
}
