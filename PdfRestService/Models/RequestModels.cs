using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace PdfRestService.Models
{
    /// <summary>
    /// Request model for converting a PDF to a PDF/A file.
    /// </summary>
    public class ConvertToPdfARequest 
    {
        /// <summary>
        /// The PDF file to convert.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the output file (e.g., "output.pdf").
        /// </summary>
        public required string OutputFileName { get; set; }
        
                /// <summary>
        /// Required: Specify PDF/A compliance level (e.g., PDFA1B, PDFA2B, or PDFA3).
        /// </summary>
        public required PdfAType? PdfACompliance { get; set; }
        }

    /// <summary>
    /// Request model for converting a PDF to a PDF/X file. The compliance property is declared
    /// required, so a caller must always assign it, but its type is nullable, so assigning null
    /// still satisfies the compiler while leaving no compliance level chosen.
    /// </summary>
    public class ConvertToPdfXRequest 
    {
        /// <summary>
        /// The PDF file to convert.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the output file (e.g., "output.pdf").
        /// </summary>
        public required string OutputFileName { get; set; }
        
                /// <summary>
        /// Optional: Specify PDF/X compliance level (e.g., PDFX1A, PDFX2003A, PDFX4).
        /// </summary>
        public required PdfXType? PdfXCompliance { get; set; }
        }

    /// <summary>
    /// Request model for converting file to a PDF file.
    /// </summary>
    public class ConvertToPdfRequest
    {
        /// <summary>
        /// The file to convert.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the output file (e.g., "output.pdf").
        /// </summary>
        public required string OutputFileName { get; set; }
    }

    /// <summary>
    /// Request model for merging multiple PDF files into one.
    /// </summary>
    public class MergePdfsRequest
    {
        /// <summary>
        /// The list of PDF files to merge (e.g., at least two files required).
        /// </summary>
        [Required]
        public required List<IFormFile> Files { get; set; }

        /// <summary>
        /// The name of the merged PDF file (e.g., "merged.pdf").
        /// </summary>
        public required string OutputFileName { get; set; }
    }

    /// <summary>
    /// Request model for extracting text from a PDF file.
    /// </summary>
    public class ExtractTextRequest
    {
        /// <summary>
        /// The PDF file from which to extract text.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The starting page for extraction (e.g., 1). If null, extracts from the first page.
        /// </summary>
        public required int? StartPage { get; set; }

        /// <summary>
        /// The ending page for extraction (e.g., 5). If null, extracts to the last page.
        /// </summary>
        public required int? EndPage { get; set; }
    }

    /// <summary>
    /// Request model for adding a watermark to a PDF file.
    /// </summary>
    public class AddWatermarkRequest
    {
        /// <summary>
        /// The PDF file to which the watermark will be added.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The text for the watermark (e.g., "Confidential"). Required and must not be empty.
        /// </summary>
        [Required]
        public required string WatermarkText { get; set; }

        /// <summary>
        /// The font size for the watermark (e.g., 72). If null, defaults to 72.
        /// </summary>
        public required double? FontSize { get; set; }

        /// <summary>
        /// The opacity of the watermark (0.0 = fully transparent, 1.0 = solid). If null, defaults to 0.5.
        /// </summary>
        public required double? Opacity { get; set; }

        /// <summary>
        /// The direction for the watermark (e.g., "diagonal", "horizontal", "vertical", "over", "under"). Defaults to "diagonal" if invalid.
        /// </summary>
        public required WatermarkDirection Direction { get; set; }

        /// <summary>
        /// The color of the watermark text. Defaults to red if not specified.
        /// </summary>
        [Required]
        public required ColorModel Color { get; set; }

        /// <summary>
        /// The name of the output file (e.g., "watermarked.pdf").
        /// </summary>
        [Required]
        public required string OutputFileName { get; set; }
    }

    /// <summary>
    /// Request model for splitting a PDF into parts. No property carries a validation attribute, so
    /// the file may arrive null, both range lists may arrive empty and the output name may be
    /// empty; the handler has to check these itself. The lists start as empty lists rather than
    /// null, so callers can iterate them without a null check.
    /// </summary>
    public class SplitPdfRequest
    {
        /// <summary>
        /// The PDF to split. It is nullable and not marked as required, so model binding accepts a
        /// request with no file attached.
        /// </summary>
        public IFormFile? File { get; set; }
        /// <summary>
        /// Flat list of page ranges. It defaults to an empty list, never null, when the client
        /// sends no ranges.
        /// </summary>
        public List<PageRange> PageRanges { get; set; } = new List<PageRange>();
        /// <summary>
        /// Ranges grouped into lists, each inner list being one set of ranges. The outer list
        /// defaults to empty; an inner list that arrives empty is kept as sent.
        /// </summary>
        public List<List<PageRange>> PageRangeGroups { get; set; } = new List<List<PageRange>>();
        /// <summary>
        /// Whether the selected ranges go into one file rather than several. It defaults to false,
        /// so unless the client sets it the output is several files.
        /// </summary>
        public bool OutputAsSingleFile { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so code reading it never sees null even when
        /// the client omits it.
        /// </summary>
        public string OutputFileName { get; set; } = string.Empty;
    }

    /// <summary>
    /// An inclusive span of pages given by a start and an end number. Nothing here requires the
    /// start to be at most the end, or either to be positive; both default to zero when omitted.
    /// </summary>
    public class PageRange
    {
        /// <summary>
        /// First page of the span. It defaults to zero when not sent, which lies outside a 1-based
        /// page numbering.
        /// </summary>
        public int StartPage { get; set; }
        /// <summary>
        /// Last page of the span. Like the start it defaults to zero and is not checked against the
        /// start or the page count here.
        /// </summary>
        public int EndPage { get; set; }
    }

    /// <summary>
    /// Request model for rebuilding a PDF page by page, optionally drawing pages from extra files.
    /// Each entry in the page list names a page, its rotation and where it comes from, and the
    /// extra files are found by the aliases used as dictionary keys.
    /// </summary>
    public class ReorganizePdfRequest
    {
        /// <summary>
        /// The main or source PDF file.
        /// </summary>
        [Required]
        public required IFormFile File { get; set; }

        /// <summary>
        /// A list of pages describing which page to take from which file, plus any rotation/insertion info.
        /// </summary>
        [Required]
        public required List<PageInfo> PagesInfo { get; set; }

        /// <summary>
        /// Output file name, e.g. “reorganized.pdf”.
        /// </summary>
        [Required]
        public required string OutputFileName { get; set; }

        /// <summary>
        /// Additional PDF files keyed by a unique alias. For example:
        ///    { "fileA": IFormFile, "fileB": IFormFile }
        /// </summary>
        public Dictionary<string, IFormFile>? InsertFiles { get; set; }
    }

    /// <summary>
    /// Describes one output page in a reorganize request: which source page to take, how to rotate
    /// it, which file it comes from, and any pages to insert around it. The rotation is a plain
    /// integer, so values outside the four listed angles are not rejected by this type.
    /// </summary>
    public class PageInfo
    {
        /// <summary>1-based page index in the source. If -1, it’s an inserted blank page.</summary>
        public int PageIndex { get; set; }

        /// <summary>0, 90, 180, or 270 representing rotation angle.</summary>
        public int RotationAngle { get; set; }

        /// <summary>
        /// Optional: “main” or “inserted”. Defaults to “main” if null.
        /// </summary>
        public string? Source { get; set; }

        /// <summary>
        /// If Source = “inserted,” this identifies which entry in InsertFiles to pull from.
        /// </summary>
        public string? FileKey { get; set; }

        /// <summary>
        /// For blank‐page insertion or inserting pages from an external PDF.
        /// (Used only if PageIndex=-1 or PageIndex=0, or you can expand logic further.)
        /// </summary>
        public List<PageInsertion>? Insertions { get; set; }
    }

    /// <summary>
    /// Request model for repairing a corrupted PDF file.
    /// </summary>
    public class RepairPdfRequest
    {
        /// <summary>
        /// The corrupted PDF file to repair.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the repaired output file (e.g., "repaired.pdf").
        /// </summary>
        public required string OutputFileName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Names pages to take from one of the extra files and where they go relative to the current
    /// page. FileKey must match a key in the request's InsertFiles dictionary to resolve to a file.
    /// </summary>
    public class PageInsertion
    {
        /// <summary>
        /// Alias of the extra file to read from. Null leaves no file named.
        /// </summary>
        public string? FileKey { get; set; }
        /// <summary>
        /// Page numbers to take from that file. It defaults to an empty list, so an insertion with
        /// no pages is possible and inserts nothing.
        /// </summary>
        public List<int> Pages { get; set; } = new List<int>();
        /// <summary>
        /// Placement relative to the current page. It defaults to "after" and is free text, so any
        /// other spelling is passed through unchecked.
        /// </summary>
        public string Position { get; set; } = "after";
    }
    /// <summary>
    /// Request model for Linearizing a PDF file.
    /// </summary>
    public class LinearizePdfRequest
    {
        /// <summary>
        /// The PDF file to linearize.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the linearized output file (e.g., "linearized.pdf").
        /// </summary>
        public required string OutputFileName { get; set; } = string.Empty;
    }
    /// <summary>
    /// Request model for converting a PDF to a Word document.
    /// </summary>
    public class ConvertToWordRequest
    {
        /// <summary>
        /// The PDF file to convert.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the output Word file (e.g., "output.docx").
        /// </summary>
        public required string OutputFileName { get; set; } = string.Empty;
    }
    /// <summary>
    /// Request model for converting a PDF to a PowerPoint document.
    /// </summary>
    public class ConvertToPowerpointRequest
    {
        /// <summary>
        /// The PDF file to convert.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the output PowerPoint file (e.g., "output.pptx").
        /// </summary>
        public required string OutputFileName { get; set; } = string.Empty;
    }
    
     /// <summary>
    /// Request model for redacting sensitive information from a PDF file.
    /// </summary>
    public class RedactPdfRequest
    {
        /// <summary>
        /// The PDF file to redact.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// Whether to redact credit card numbers.
        /// </summary>
        public bool RedactCreditCardNumbers { get; set; }

        /// <summary>
        /// Whether to redact phone numbers.
        /// </summary>
        public bool RedactPhoneNumbers { get; set; }

        /// <summary>
        /// Whether to redact email addresses.
        /// </summary>
        public bool RedactEmails { get; set; }

        /// <summary>
        /// The name of the output redacted file (e.g., "redacted.pdf").
        /// </summary>
        [Required]
        public required string OutputFileName { get; set; } = string.Empty;

        /// <summary>
        /// A list of other regex patterns for text to redact. Defaults to empty.
        /// </summary>
        public List<string> OtherPatterns { get; set; } = new List<string>();
    }
    /// <summary>
    /// Request model for analyzing PDF metadata.
    /// </summary>
    public class AnalyzePdfRequest
    {
        /// <summary>
        /// The PDF file to analyze.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }
    }
    /// <summary>
    /// Request model for retrieving a PDF file version.
    /// </summary>
    public class VersionFromPDFRequest
    {
        /// <summary>
        /// The PDF file to retrieve version.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }
    }
    
    /// <summary>
    /// Request model for converting a PDF to an image.
    /// </summary>
    public class ConvertPDFToImageRequest
    {
        /// <summary>
        /// The PDF file to convert.
        /// </summary>
        public required IFormFile File { get; set; }
    
        /// <summary>
        /// The output filename for the image. If not provided, defaults to the PDF's name with the requested image extension.
        /// </summary>
        public string? OutputFileName { get; set; }
        
        /// <summary>
        /// The output image quality. Defaults to Medium
        /// </summary>
        public ImageQuality Quality { get; set; } = ImageQuality.Medium;
        
        /// <summary>
        /// Output image format. Defaults to jpg
        /// </summary>
        public string Format { get; set; } = "jpg";
    }
    /// <summary>
    /// Request model for generating a Table of Contents (TOC) in a PDF.
    /// </summary>
    public class GenerateTocRequest
    {
        /// <summary>
        /// The PDF file in which the TOC will be generated.
        /// </summary>
        public IFormFile? File { get; set; }

        /// <summary>
        /// The name of the output file (e.g., "toc.pdf").
        /// </summary>
        public string? OutputFileName { get; set; }
    
        /// <summary>
        /// Optional TOC configuration name (e.g., "EPIC").
        /// </summary>
        public string? ConfigName { get; set; }
    
        /// <summary>
        /// The page number where the TOC will be inserted.
        /// </summary>
        public int InsertAtPage { get; set; }
    
        /// <summary>
        /// Whether to insert the TOC after the specified page instead of at it.
        /// </summary>
        public bool InsertAfter { get; set; }
    
        /// <summary>
        /// Left margin for the TOC.
        /// </summary>
        public double InsideMargin { get; set; } = 50;

        /// <summary>
        /// Right margin for the TOC.
        /// </summary>
        public double OutsideMargin { get; set; } = 50;
    
        /// <summary>
        /// Top margin for the TOC.
        /// </summary>
        public double TopMargin { get; set; } = 50;
    
        /// <summary>
        /// Bottom margin for the TOC.
        /// </summary>
        public double BottomMargin { get; set; } = 50;

        /// <summary>
        /// Whether to use mirrored margins between odd and even pages.
        /// </summary>
        public bool UseMirroredMargins { get; set; }

        /// <summary>
        /// Scale factor for font sizes in the TOC. Defaults to 1.0
        /// </summary>
        public double FontSizeScale { get; set; } = 1.0;

        /// <summary>
        /// The text of the TOC title is "Table of Contents".
        /// </summary>
        public string TitleText { get; set; } = "Table of Contents";

        /// <summary>
        /// The font size of the TOC title is 24.
        /// </summary>
        public double TitleFontSize { get; set; } = 24;

        /// <summary>
        /// The font name of the TOC title is "Helvetica-Bold".
        /// </summary>
        public string TitleFontName { get; set; } = "Helvetica-Bold";

        /// <summary>
        /// The color of the TOC title is black.
        /// </summary>
        public ColorModel TitleColor { get; set; } = new ColorModel { R = 0, G = 0, B = 0 };

        /// <summary>
        /// The top position of the TOC title.
        /// </summary>
        public double TitleTop { get; set; } = 700;

        /// <summary>
        /// The left position of the TOC title.
        /// </summary>
        public double TitleLeft { get; set; } = 50;
        
        /// <summary>
        /// Configuration of TOC level styles.
        /// </summary>
        public List<TocLevelStyle> LevelStyles { get; set; } = new List<TocLevelStyle>();

        /// <summary>
        /// Whether to wrap long titles.
        /// </summary>
        public bool WrapLongTitles { get; set; } = true;
        
        /// <summary>
        /// Whether to show borders around hyperlinks.
        /// </summary>
        public bool ShowLinkBorders { get; set; }

        /// <summary>
        /// The width of the link borders.
        /// </summary>
        public double LinkBorderWidth { get; set; } = 1;

        /// <summary>
        /// The color of the link borders.
        /// </summary>
        public ColorModel LinkBorderColor { get; set; } = new ColorModel { R = 0, G = 0, B = 1 };

        /// <summary>
        /// The style of the link borders. Valid values: "Solid", "Dashed", "Beveled", "Inset", "Underline".
        /// </summary>
        public string LinkBorderStyle { get; set; } = "Solid";
        
        /// <summary>
        /// Restart page numbers numbering at TOC entries with level=1
        /// </summary>
        public bool RestartPageNumbersPerChapter { get; set; }
        
        /// <summary>
        /// Use chapter numbers from TOC entries with level=1
        /// </summary>
        public bool UseChapterNumbering { get; set; }
        
        /// <summary>
        /// The first chapter number to use
        /// </summary>
        public int FirstChapterNumber { get; set; } = 1;
        
        /// <summary>
        /// Optional path to a PDF file to use as a template for the TOC.
        /// </summary>
        public string? TemplatePdfPath { get; set; }
        
        /// <summary>
        /// Whether to automatically exclude bookmarks that do not exist in the PDF.
        /// Default: true
        /// </summary>
        public bool ExcludeInvalidBookmarks { get; set; } = true;
    }

    /// <summary>
    /// Request model for rotating specific pages of a PDF file.
    /// </summary>
    public class RotatePagesRequest
    {
        /// <summary>
        /// The PDF file containing pages to rotate.
        /// </summary>
        public IFormFile? File { get; set; }
        
        /// <summary>
        /// The rotation angle in degrees (90, 180, or 270). Applied to specified pages.
        /// </summary>
        public int RotationAngle { get; set; }
        
        /// <summary>
        /// List of 1-based page numbers to rotate. If empty, all pages are rotated.
        /// </summary>
        public List<int> PagesToRotate { get; set; } = new List<int>();
        
        /// <summary>
        /// Optional dictionary of page-specific rotation angles.
        /// Keys are page numbers, values are rotation angles (90, 180, or 270).
        /// This allows different pages to have different rotation angles.
        /// </summary>
        public Dictionary<int, int> PerPageRotations { get; set; } = new Dictionary<int, int>();
        
        /// <summary>
        /// The name of the output file.
        /// </summary>
        public string OutputFileName { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Request model for extracting images from a PDF over an optional page span. Unlike the text
    /// extraction request, the start and end pages here are not required members, so a client may
    /// leave them out entirely.
    /// </summary>
    public class ExtractImagesRequest
    {
        /// <summary>
        /// The PDF file from which to extract images.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// Optional starting page number (e.g., 1). If null, starts from the first page.
        /// </summary>
        public int? StartPage { get; set; }

        /// <summary>
        /// Optional ending page number (e.g., 5). If null, extracts through the last page.
        /// </summary>
        public int? EndPage { get; set; }
        
        /// <summary>
        /// Name for the output. It is a required member, so it must be set when the object is
        /// built, but there is no attribute preventing an empty string.
        /// </summary>
        public required string OutputFileName  { get; set; }
    }

    /// <summary>
    /// Request model for applying open options to a PDF file.
    /// </summary>
    public class ApplyOpenOptionsRequest
    {
        /// <summary>
        /// The PDF file to which the open options will be applied.
        /// </summary>
        [Required]
        public required IFormFile File { get; set; }

        /// <summary>
        /// The name of the output file (e.g., "toc.pdf").
        /// </summary>
        [Required]
        public required string OutputFileName { get; set; }
        
        /// <summary>
        /// Initial view mode: "Bookmarks", "Thumbnails", or "None".
        /// If null, the current setting remains unchanged.
        /// </summary>
        public required string? InitialView { get; set; }

        /// <summary>
        /// Page layout mode: "SinglePage", "OneColumn", "TwoColumnLeft", "TwoColumnRight", "TwoPageLeft", or "TwoPageRight".
        /// If null, the current setting remains unchanged.
        /// </summary>
        public required string? PageLayout { get; set; }

        /// <summary>
        /// Initial page number to display (1-based index). If null or invalid, the current page remains.
        /// </summary>
        public int? PageNumber { get; set; }

        /// <summary>
        /// Whether to open in full screen mode.
        /// </summary>
        public bool WindowFullScreen { get; set; }

        /// <summary>
        /// Whether to fit the window to the page when opening.
        /// </summary>
        public bool FitWindow { get; set; }

        /// <summary>
        /// Whether to center the window on the screen when opening.
        /// </summary>
        public bool WindowCenter { get; set; }

        /// <summary>
        /// Whether to hide the toolbar.
        /// </summary>
        public bool HideToolbar { get; set; }

        /// <summary>
        /// Whether to hide the menubar.
        /// </summary>
        public bool HideMenubar { get; set; }

        /// <summary>
        /// Whether to hide the window UI (scroll bars, etc.).
        /// </summary>
        public bool HideWindowUI { get; set; }
    }
    /// <summary>
    /// Request model that carries only a PDF whose metadata is read. The file is nullable and not
    /// marked as required.
    /// </summary>
    public class PdfMetadataRequest
    {
        /// <summary>
        /// The PDF to inspect. It may be null after binding, since nothing here enforces its
        /// presence.
        /// </summary>
        public IFormFile? File { get; set; }
    }

    /// <summary>
    /// Request model for attaching one or more files inside a PDF. All three members are both
    /// required members and marked with the validation attribute, so model validation rejects a
    /// request missing any of them.
    /// </summary>
    public class AddEmbeddedFilesRequest
    {
        /// <summary>
        /// The main PDF file.
        /// </summary>
        [Required]
        public required IFormFile File { get; set; }

        /// <summary>
        /// List of files to embed into the PDF.
        /// </summary>
        [Required]
        public required List<IFormFile> EmbeddedFiles { get; set; }

        /// <summary>
        /// Name of the output PDF file.
        /// </summary>
        [Required]
        public required string OutputFileName { get; set; }
    }
    /// <summary>
    /// Request model for changing the size of pages. The Range attributes reject widths and heights
    /// below 0.1, so zero and negative sizes fail validation; an empty page list means no specific
    /// pages were chosen.
    /// </summary>
    public class ResizePageRequest
    {
        /// <summary>
        /// The PDF whose pages are resized. It is a required member with no validation attribute.
        /// </summary>
        public required IFormFile File { get; set; }
        
        /// <summary>
        /// Page width. The lower bound of 0.1 in the Range attribute is what enforces the "greater
        /// than 0" message.
        /// </summary>
        [Range(0.1, double.MaxValue, ErrorMessage = "Width must be greater than 0")]
        public double Width { get; set; }
        
        /// <summary>
        /// Page height, with the same 0.1 lower bound as the width.
        /// </summary>
        [Range(0.1, double.MaxValue, ErrorMessage = "Height must be greater than 0")]
        public double Height { get; set; }
        
        /// <summary>
        /// Name for the resized output file.
        /// </summary>
        public required string OutputFileName { get; set; }
        /// <summary>
        /// Pages to resize. It starts empty, not null, when the client omits it.
        /// </summary>
        public List<int> PagesToResize { get; set; } = new();
        /// <summary>
        /// Orientation as free text, defaulting to "Portrait"; no set of allowed values is enforced
        /// here.
        /// </summary>
        public string Orientation { get; set; } = "Portrait";
        /// <summary>
        /// How content is scaled to the new size, as free text defaulting to "None".
        /// </summary>
        public string ContentScaling { get; set; } = "None";
    }
    /// <summary>
    /// Request model for stamping page numbers or Bates numbers onto a PDF. Counting begins at
    /// StartingNumber on page StartingPage; for example, a StartingNumber of 1 and a StartingPage
    /// of 3 puts 1 on the third page. Position and Placement are free text with the defaults shown,
    /// not restricted values.
    /// </summary>
    public class AddPageNumbersRequest
    {
        /// <summary>
        /// The PDF file to which page numbers will be added.
        /// </summary>
        [Required]
        public required IFormFile File { get; set; }

        /// <summary>
        /// The name of the output PDF file.
        /// </summary>
        [Required]
        public required string OutputFileName { get; set; }

        /// <summary>
        /// The starting page number. Default is 1.
        /// </summary>
        public int StartingNumber { get; set; } = 1;

        /// <summary>
        /// The starting page for page numbering. Default is 1.
        /// </summary>
        public int StartingPage { get; set; } = 1;

        /// <summary>
        /// The position of the page number: "right", "left", or "center". Default is "right".
        /// </summary>
        public string Position { get; set; } = "right";

        /// <summary>
        /// The font size for page numbers. Default is 12.
        /// </summary>
        public int FontSize { get; set; } = 12;

        /// <summary>
        /// The placement of the page number: "header" or "footer". Default is "footer".
        /// </summary>
        public string Placement { get; set; } = "footer";

        /// <summary>
        /// The prefix for Bates numbering (e.g., "DOC"). Default is null.
        /// </summary>
        public string? BatesPrefix { get; set; }

        /// <summary>
        /// The number of digits for Bates numbering. Default is null.
        /// </summary>
        public int? BatesDigits { get; set; }

        /// <summary>
        /// The prefix text for page numbers (e.g., "Page "). Default is null.
        /// </summary>
        public string? PrefixText { get; set; }

        /// <summary>
        /// The suffix text for page numbers (e.g., " of 10"). Default is null.
        /// </summary>
        public string? SuffixText { get; set; }

        /// <summary>
        /// Whether to apply page numbering to facing pages (left/right). Default is false.
        /// </summary>
        public bool FacingPages { get; set; }
    }
    /// <summary>
    /// Request model for turning plain URLs found in a PDF's text into clickable links. Both
    /// members are required, though neither has a validation attribute.
    /// </summary>
    public class ConvertUrlsToLinksRequest
    {
        /// <summary>
        /// The PDF file in which to convert URLs to links.
        /// </summary>
        public required IFormFile File { get; set; }

        /// <summary>
        /// The name of the output file (e.g., "converted.pdf").
        /// </summary>
        public required string OutputFileName { get; set; }
    }
    /// <summary>
    /// Request model for building a PDF from plain text. The title is optional, and the output name
    /// defaults to "document.pdf" when the client omits it.
    /// </summary>
    public class TextToPdfRequest
    {
        /// <summary>
        /// Optional document title. Null means none was given.
        /// </summary>
        public string? Title { get; set; }
        /// <summary>
        /// The text to render. The Required attribute rejects a missing value, and by default also
        /// an empty string, even though the property starts out empty.
        /// </summary>
        [Required]
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Output name, used as given when the client supplies one.
        /// </summary>
        public string OutputFileName { get; set; } = "document.pdf";
    }
    /// <summary>
    /// Request model for marking a PDF with text-and-data-mining reservation metadata. Reservation
    /// defaults to true, so a client that sends only the file asks for rights to be reserved.
    /// </summary>
    public class TdmRepRequest
    {
        /// <summary>
        /// The PDF to mark. It is nullable and not enforced by validation.
        /// </summary>
        public IFormFile? File { get; set; }
        /// <summary>
        /// Whether text-and-data-mining rights are reserved. It defaults to true.
        /// </summary>
        public bool ReserveTdmRights { get; set; } = true;
        /// <summary>
        /// Optional address of the policy that applies, stored as plain text.
        /// </summary>
        public string? PolicyUrl { get; set; }
        /// <summary>
        /// Whether the title and author below are also written to the document. It defaults to
        /// false.
        /// </summary>
        public bool AddAdditionalMetadata { get; set; }
        /// <summary>
        /// Title to write when additional metadata is requested.
        /// </summary>
        public string? DocumentTitle { get; set; }
        /// <summary>
        /// Author to write when additional metadata is requested.
        /// </summary>
        public string? DocumentAuthor { get; set; }
        /// <summary>
        /// Output name. It is nullable, so the handler must supply a name when this is missing.
        /// </summary>
        public string? OutputFileName { get; set; }
    }
    /// <summary>
    /// Request model for signing a PDF visually, cryptographically, or both. Placement is given as
    /// percentages of the page: with the defaults the signature is centred 50% across, 85% down,
    /// and 25% of the page width wide, so on a 600-point-wide page it is 150 points wide.
    /// </summary>
    public class SignPdfRequest
    {
        /// <summary>
        /// The PDF file to sign.
        /// </summary>
        [Required]
        public IFormFile? File { get; set; }

        /// <summary>
        /// Signature data - base64 encoded PNG image or text to sign.
        /// </summary>
        [Required]
        public required string SignatureData { get; set; }

        /// <summary>
        /// Certificate for cryptographic signing (PFX/P12 file).
        /// </summary>
        public IFormFile? CertificateFile { get; set; }

        /// <summary>
        /// Password for the certificate file.
        /// </summary>
        public string? CertificatePassword { get; set; }

        /// <summary>
        /// The name of the output signed PDF file.
        /// </summary>
        [Required]
        public required string OutputFileName { get; set; }

        /// <summary>
        /// 1-based page number where the signature will be placed.
        /// </summary>
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// X position of signature (percentage from left, 0-100).
        /// </summary>
        public double SignatureX { get; set; } = 50;

        /// <summary>
        /// Y position of signature (percentage from top, 0-100).
        /// </summary>
        public double SignatureY { get; set; } = 85;

        /// <summary>
        /// Width of signature as percentage of page width (0-100).
        /// Height will be calculated to maintain aspect ratio.
        /// </summary>
        public double SignatureWidth { get; set; } = 25;

        /// <summary>
        /// The signing mode: "visual" (adds signature image only),
        /// "cryptographic" (adds CMS/PKCS#7 signature only), or "both".
        /// Default is "visual".
        /// </summary>
        public string SignatureMode { get; set; } = "visual";

        /// <summary>
        /// The name of the person signing the document.
        /// </summary>
        public string? SignerName { get; set; }

        /// <summary>
        /// The reason for signing.
        /// </summary>
        public string? SigningReason { get; set; }

        /// <summary>
        /// The location where the signing occurs.
        /// </summary>
        public string? SigningLocation { get; set; }

        /// <summary>
        /// Whether to add a trusted timestamp via RFC 3161.
        /// </summary>
        public bool IncludeTimestamp { get; set; } = true;
    }
}
