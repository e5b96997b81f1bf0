namespace PdfRestService.Models;

/// <summary>
/// How hard CompressPdfAsync works on a file; each level uses a superset of the save flags of
/// the one before it.
/// </summary>
public enum CompressionLevel
{
    /// <summary>The regular level: garbage collection, Flate and XObject/content-stream optimisation.</summary>
    Default,
    /// <summary>Only garbage collection and Flate compression.</summary>
    Light,
    /// <summary>Every optimisation the save offers, fonts and JBIG2 dictionaries included.</summary>
    Extreme
}

/// <summary>The format AcroForm field values are exported in.</summary>
public enum FormExportFormat
{
    Xfdf,
    Csv,
    Json
}

/// <summary>
/// Image quality of a PDF-to-image conversion: Low is 150 dpi at JPEG quality 50, Medium 300 dpi
/// at 75, High 600 dpi at 95.
/// </summary>
public enum ImageQuality
{
    Low,
    Medium,
    High
}

/// <summary>
/// PDF/A (PDF/A-1 to PDF/A-3, and the PDF 2.0-based PDF/A-4, 4e and 4f) conformance levels; each is converted as its RGB or CMYK variant
/// after the document's dominant colour space.
/// </summary>
public enum PdfAType
{
    PDFA1A,
    PDFA1B,
    PDFA2A,
    PDFA2B,
    PDFA2U,
    PDFA3A,
    PDFA3B,
    PDFA3U,
    PDF4,
    PDF4E,
    PDF4F
}

/// <summary>PDF/X versions a document can be converted to.</summary>
public enum PdfXType
{
    X1a,
    X3,
    X4,
    X6
}

/// <summary>The encryption used by ProtectPdfAsync; anything unknown is treated as AES-256.</summary>
public enum PdfEncryptionLevel
{
    RC4_128,
    AES256,
    AES256_AcroX
}

/// <summary>
/// The angle a text watermark is drawn at: 45, 0 or 90 degrees. The desktop also offers Left, Right
/// and Center, which the engine draws level.
/// </summary>
public enum WatermarkDirection
{
    Diagonal,
    Horizontal,
    Vertical,
    Left,
    Right,
    Center
}
