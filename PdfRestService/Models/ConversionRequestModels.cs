using System.ComponentModel.DataAnnotations;

namespace PdfRestService.Models;

/// <summary>
/// Request model for turning one or more images into a PDF, one page per image. ImageFiles is
/// used when it holds any file, else ImageFile.
/// </summary>
public class ConvertJpegToPdfRequest
{
    /// <summary>
    /// A single image to convert.
    /// </summary>
    public IFormFile? ImageFile { get; set; }

    /// <summary>
    /// Several images to convert, in page order.
    /// </summary>
    public List<IFormFile>? ImageFiles { get; set; }

    /// <summary>
    /// Page size preset (e.g., "A4", "Letter") or "SameAsImage".
    /// </summary>
    public string? PageSize { get; set; }

    /// <summary>
    /// "Portrait" or "Landscape".
    /// </summary>
    public string? Orientation { get; set; }

    /// <summary>
    /// Margin preset: "None", "Medium", "Large"; anything else is the small 36-point margin.
    /// </summary>
    public string? MarginSize { get; set; }

    /// <summary>
    /// The name of the output file; blank means "converted.pdf".
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for combining scanned images into one PDF, optionally made searchable by OCR.
/// </summary>
public class ScanToPdfRequest
{
    /// <summary>
    /// The scanned images, in page order.
    /// </summary>
    [Required]
    public List<IFormFile>? ImageFiles { get; set; }

    /// <summary>
    /// Page size preset (e.g., "A4", "Letter") or "SameAsImage".
    /// </summary>
    public string PageSize { get; set; } = "A4";

    /// <summary>
    /// "Portrait" or "Landscape".
    /// </summary>
    public string Orientation { get; set; } = "Portrait";

    /// <summary>
    /// Margin preset: "None", "Medium", "Large"; anything else is the small 36-point margin.
    /// </summary>
    public string MarginSize { get; set; } = "Small";

    /// <summary>
    /// Whether the combined PDF is run through OCR.
    /// </summary>
    public bool ApplyOcr { get; set; }

    /// <summary>
    /// The name of the output file; blank means "converted.pdf".
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for converting a PDF's colours to a target profile.
/// </summary>
public class ConvertToColorPdfRequest
{
    /// <summary>
    /// The PDF to convert.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// Target profile: "srgb", "adobergb1998", "gammar22", "dotgain15" or "acrobat9cmyk".
    /// </summary>
    public string TargetColorProfile { get; set; } = "srgb";

    /// <summary>
    /// The name of the output file (e.g., "color.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for converting a PDF to HTML or EPUB.
/// </summary>
public class ConvertToHtmlRequest
{
    /// <summary>
    /// The PDF to convert.
    /// </summary>
    [Required]
    public IFormFile File { get; set; } = null!;

    /// <summary>
    /// The name of the output file (e.g., "book.epub"); the EPUB is packaged under it.
    /// </summary>
    public string OutputFileName { get; set; } = string.Empty;
}

/// <summary>
/// Request model for making a scanned PDF searchable.
/// </summary>
public class OcrPdfRequest
{
    /// <summary>
    /// The PDF to recognise.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// Language names in the engine's vocabulary (e.g., "English", "French"). Null or empty means
    /// English.
    /// </summary>
    public List<string>? Languages { get; set; }

    /// <summary>
    /// The name of the output file; blank means "ocr_output.pdf".
    /// </summary>
    public string? OutputFileName { get; set; }
}
