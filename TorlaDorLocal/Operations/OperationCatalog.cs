/*
 * Builds a fixed, ordered catalog of PDF operations, each described by a PdfOperationDescriptor
 * that carries its id, display text, category, accepted input extensions and counts, parameter
 * specs, and an Execute delegate. Most Execute delegates read typed parameter values from the
 * OperationContext, fill a request object, call the PDF service exposed as ctx.Pdf, and turn the
 * response into an OperationResult holding a file, several files, text or a failure message. Build
 * joins five per-category groups into All, and Available filters All by the forms-module license.
 * Both lists are static readonly, so they are computed once, in declaration order, when the class
 * first initializes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorlaDor.Local.ViewModels;
using PdfRestService;
using PdfRestService.Models;
using PdfRestService.Services;

namespace TorlaDor.Local.Operations;

/// <summary>
/// Holds no instance state; everything is reached through the two static lists, whose descriptors
/// are created once during type initialization and then shared by every caller.
/// </summary>
public static class OperationCatalog
{
    /// <summary>
    /// Extension list for every descriptor that takes PDF input, including all those built by
    /// SimplePdfOp. It is declared above All because static field initializers run in textual
    /// order; moved below All, it would still be null when Build reads it, and the PDF descriptors
    /// would get null extension lists.
    /// </summary>
    private static readonly string[] Pdf = new[] { ".pdf" };
    /// <summary>
    /// Image inputs accepted by Image to PDF and Scan to PDF; both spellings of JPEG and of TIFF
    /// are listed so either file naming is accepted.
    /// </summary>
    private static readonly string[] Images = new[] { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif" };
    /// <summary>
    /// Documents accepted by the Office / HTML to PDF conversion, which hands the single chosen
    /// file to ConvertToPdfAsync.
    /// </summary>
    private static readonly string[] Office = new[] { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".html", ".htm", ".txt" };

    /// <summary>
    /// Every descriptor, in Build's order: Convert, Organize, Optimize, Extract, Analyze. Available
    /// is derived from this list, so All must stay declared above it; if it moved below,
    /// Available's initializer would run first and read a null list.
    /// </summary>
    public static readonly IReadOnlyList<PdfOperationDescriptor> All = Build();

    /// <summary>The operations that can run with the current license — forms-module
    /// features are hidden unless that module is licensed.</summary>
    public static readonly IReadOnlyList<PdfOperationDescriptor> Available =
        All.Where(d => !d.RequiresFormsModule || Services.EngineCapabilities.FormsModuleLicensed).ToList();

    /// <summary>
    /// Joins the five groups; their order here becomes the order of All and of Available. Ids are
    /// not checked for duplicates here.
    /// </summary>
    private static List<PdfOperationDescriptor> Build()
    {
        var list = new List<PdfOperationDescriptor>();
        list.AddRange(Convert());
        list.AddRange(Organize());
        list.AddRange(Optimize());
        list.AddRange(Extract());
        list.AddRange(Analyze());
        return list;
    }

    // ---------------------------------------------------------------- Convert
    private static IEnumerable<PdfOperationDescriptor> Convert() => new[]
    {
        new PdfOperationDescriptor
        {
            // Text to PDF is the only operation in the catalog that takes no input file: MinInputs
            // and MaxInputs are both 0 and the extension list is empty, so all of its input comes
            // from the required text parameter and the optional title.
            Id = "text-to-pdf", DisplayName = "Text to PDF", Category = OperationCategory.Convert,
            Description = "Create a PDF from typed or pasted plain text.",
            AcceptedExtensions = System.Array.Empty<string>(), MinInputs = 0, MaxInputs = 0,
            Parameters = new[]
            {
                new ParameterSpec { Key = "text", Label = "Text", Type = ParameterType.MultilineText, Required = true },
                new ParameterSpec { Key = "title", Label = "Document title", Type = ParameterType.Text }
            },
            Execute = async ctx =>
            {
                // The text is read with an empty-string fallback, while the title is read with
                // StrOrNull rather than Str, so no fallback title is supplied from here.
                var bytes = await ctx.Pdf.GeneratePdfFromTextAsync(ctx.Str("text", ""), ctx.StrOrNull("title"));
                // The property pattern rejects both a null and a zero-length byte array, so either
                // outcome becomes the failure message instead of an empty document.pdf.
                return bytes is { Length: > 0 } ? OperationResult.File(bytes, "document.pdf") : OperationResult.Fail("Could not create the PDF.");
            }
        },
        new PdfOperationDescriptor
        {
            Id = "office-to-pdf", DisplayName = "Office / HTML to PDF", Category = OperationCategory.Convert,
            Description = "Convert Word, Excel, PowerPoint, HTML, RTF or text files to PDF. Requires LibreOffice installed.",
            AcceptedExtensions = Office, MinInputs = 1, MaxInputs = 1,
            Execute = async ctx =>
            {
                // This conversion answers with a path rather than bytes, so its output is used
                // only after checking that the path is non-empty and names an existing file.
                var path = await ctx.Pdf.ConvertToPdfAsync(ctx.FirstPath);
                // An empty path and a path with no file behind it share one failure message, which
                // points at the external converter being absent from PATH as the likely cause.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return OperationResult.Fail("Conversion produced no output. Is LibreOffice (soffice) installed and on PATH?");
                // Reads the whole output into memory; the result is named from the input's base
                // name with no suffix and a .pdf extension.
                return OperationResult.File(File.ReadAllBytes(path), ctx.InputBaseName("", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "image-to-pdf", DisplayName = "Image to PDF", Category = OperationCategory.Convert,
            Description = "Convert a single image to a PDF page.",
            AcceptedExtensions = Images, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { PageSizeParam(), OrientationParam(), MarginParam() },
            Execute = async ctx =>
            {
                // The single input goes in as ImageFile. Page size, orientation and margin fall
                // back to A4, Portrait and Small, the same values as the Default of the shared
                // parameter specs, so an untouched form and a missing value give the same request.
                var req = new ConvertJpegToPdfRequest
                {
                    ImageFile = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("", ".pdf"),
                    PageSize = ctx.Str("pageSize", "A4"), Orientation = ctx.Str("orientation", "Portrait"), MarginSize = ctx.Str("margin", "Small")
                };
                // The response can carry its output either in memory or on disk, so the result is
                // chosen in steps below rather than through FromResponseFlexible.
                var r = await ctx.Pdf.ConvertJpegToPdfAsync(req);
                // A response with Success false fails at once with the service's message.
                if (!r.Success) return OperationResult.Fail(r.Message);
                // On success, in-memory bytes are preferred; the result name is built the same way
                // as the request's OutputFileName, so the two agree.
                if (r.FileContent is { Length: > 0 }) return OperationResult.File(r.FileContent, ctx.InputBaseName("", ".pdf"), r.Message);
                // When no bytes came back but the service wrote a file, that file is read back
                // instead; the existence check keeps a missing path from reaching ReadAllBytes,
                // which throws on a file that does not exist.
                if (!string.IsNullOrEmpty(r.FilePath) && File.Exists(r.FilePath))
                    return OperationResult.File(File.ReadAllBytes(r.FilePath), ctx.InputBaseName("", ".pdf"), r.Message);
                // Success with neither bytes nor a readable file still counts as a failure,
                // reported with whatever message the service returned.
                return OperationResult.Fail(r.Message);
            }
        },
        new PdfOperationDescriptor
        {
            Id = "scan-to-pdf", DisplayName = "Scan to PDF", Category = OperationCategory.Convert,
            Description = "Combine multiple scanned images into a single multi-page PDF, optionally with OCR.",
            AcceptedExtensions = Images, MinInputs = 1, MaxInputs = int.MaxValue,
            Parameters = new[] { PageSizeParam(), OrientationParam(), MarginParam(), new ParameterSpec { Key = "ocr", Label = "Apply OCR", Type = ParameterType.Bool, Default = false } },
            Execute = async ctx =>
            {
                // Scan to PDF accepts any number of images from one upward, all sent as one list.
                // The output name is fixed as scanned-document.pdf, used for the request and every
                // result branch, because no single input supplies the base name. OCR is off unless
                // the ocr switch is set.
                var req = new ScanToPdfRequest
                {
                    ImageFiles = ctx.AsFormFiles(), OutputFileName = "scanned-document.pdf",
                    PageSize = ctx.Str("pageSize", "A4"), Orientation = ctx.Str("orientation", "Portrait"), MarginSize = ctx.Str("margin", "Small"),
                    ApplyOcr = ctx.Bool("ocr")
                };
                // Handled in the same steps as Image to PDF: failure when Success is false, then
                // in-memory bytes, then the written file, and otherwise failure.
                var r = await ctx.Pdf.ScanToPdfAsync(req);
                if (!r.Success) return OperationResult.Fail(r.Message);
                if (r.FileContent is { Length: > 0 }) return OperationResult.File(r.FileContent, "scanned-document.pdf", r.Message);
                if (!string.IsNullOrEmpty(r.FilePath) && File.Exists(r.FilePath))
                    return OperationResult.File(File.ReadAllBytes(r.FilePath), "scanned-document.pdf", r.Message);
                return OperationResult.Fail(r.Message);
            }
        },
        SimplePdfOp("pdf-to-word", "PDF to Word", OperationCategory.Convert, "Convert a PDF into an editable Word (.docx) document.",
            (ctx, name) => ctx.Pdf.ConvertToWordAsync(new ConvertToWordRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".docx"),
        SimplePdfOp("pdf-to-excel", "PDF to Excel", OperationCategory.Convert, "Convert a PDF into an Excel (.xlsx) spreadsheet.",
            (ctx, name) => ctx.Pdf.ConvertToExcelAsync(new ConvertToPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".xlsx"),
        SimplePdfOp("pdf-to-powerpoint", "PDF to PowerPoint", OperationCategory.Convert, "Convert a PDF into a PowerPoint (.pptx) presentation.",
            (ctx, name) => ctx.Pdf.ConvertToPowerPointAsync(new ConvertToPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pptx"),
        new PdfOperationDescriptor
        {
            Id = "pdf-to-html", DisplayName = "PDF to HTML / EPUB", Category = OperationCategory.Convert,
            Description = "Convert a PDF to HTML or EPUB.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "mode", Label = "Output mode", Type = ParameterType.Enum, EnumValues = new[] { "TextOnly", "TextWithImage" }, Default = "TextWithImage" },
                new ParameterSpec { Key = "epub", Label = "Export as EPUB", Type = ParameterType.Bool, Default = false }
            },
            Execute = async ctx =>
            {
                // The epub flag decides the extension once, and that extension is used both for
                // the request's file name and for the result's name, so the two stay consistent;
                // for example epub false gives .html for both.
                var epub = ctx.Bool("epub");
                var ext = epub ? ".epub" : ".html";
                var req = new ConvertToHtmlRequest { File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("", ext) };
                // The mode string becomes an HtmlOutputMode with TextWithImage as the fallback,
                // matching the spec's Default; the epub flag travels as a separate argument to the
                // service call rather than inside the request.
                var r = await ctx.Pdf.ConvertToHtmlAsync(req, ctx.EnumVal("mode", HtmlOutputMode.TextWithImage), epub);
                return OperationResult.FromResponseFlexible(r, ctx.InputBaseName("", ext));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "pdf-to-images", DisplayName = "PDF to Images", Category = OperationCategory.Convert,
            Description = "Render each PDF page to an image, delivered as a ZIP archive.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "quality", Label = "Quality", Type = ParameterType.Enum, EnumValues = new[] { "Low", "Medium", "High" }, Default = "Medium" },
                new ParameterSpec { Key = "format", Label = "Format", Type = ParameterType.Enum, EnumValues = new[] { "jpg", "png" }, Default = "jpg" }
            },
            Execute = async ctx =>
            {
                // Every page is rendered and the images come back as one ZIP named with an -images
                // suffix. Quality is turned into an ImageQuality value with Medium as fallback,
                // while the format string jpg or png is passed through as text.
                var req = new ConvertPDFToImageRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-images", ".zip"),
                    Quality = ctx.EnumVal("quality", ImageQuality.Medium), Format = ctx.Str("format", "jpg")
                };
                var r = await ctx.Pdf.ConvertToImagesAsync(req);
                // The result name is rebuilt with the same suffix and extension, so it matches the
                // request's OutputFileName.
                return OperationResult.FromResponseFlexible(r, ctx.InputBaseName("-images", ".zip"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "convert-to-pdfa", DisplayName = "Convert to PDF/A", Category = OperationCategory.Convert,
            Description = "Convert a PDF to the archival PDF/A format.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "level", Label = "Compliance", Type = ParameterType.Enum, EnumValues = new[] { "PDFA1B", "PDFA2B", "PDFA3B" }, Default = "PDFA2B" } },
            Execute = async ctx =>
            {
                // The compliance string becomes a PdfAType with PDFA2B as the fallback, the same
                // value as the spec's Default; the output gets a -pdfa suffix.
                var req = new ConvertToPdfARequest { File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-pdfa", ".pdf"), PdfACompliance = ctx.EnumVal("level", PdfAType.PDFA2B) };
                // The name passed to FromResponseFlexible repeats the request's suffix and
                // extension, so the saved result keeps the requested name.
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ConvertToPdfAAsync(req), ctx.InputBaseName("-pdfa", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "convert-to-pdfx", DisplayName = "Convert to PDF/X", Category = OperationCategory.Convert,
            Description = "Convert a PDF to the print-production PDF/X format.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "level", Label = "Version", Type = ParameterType.Enum, EnumValues = new[] { "X1a", "X3", "X4", "X6" }, Default = "X4" } },
            Execute = async ctx =>
            {
                // Follows the PDF/A operation with PdfXType instead, X4 as the fallback to match
                // the spec's Default, and a -pdfx suffix on the output.
                var req = new ConvertToPdfXRequest { File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-pdfx", ".pdf"), PdfXCompliance = ctx.EnumVal("level", PdfXType.X4) };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ConvertToPdfXAsync(req), ctx.InputBaseName("-pdfx", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "convert-colors", DisplayName = "Convert Colors", Category = OperationCategory.Convert,
            Description = "Convert the PDF's colors to a target color space/profile.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "profile", Label = "Target profile", Type = ParameterType.Text, Default = "srgb", Hint = "e.g. srgb, Acrobat9_CMYK" } },
            Execute = async ctx =>
            {
                // The target profile is free text rather than an enum, so whatever ctx.Str returns
                // for it is sent to the service, with srgb as the fallback.
                var req = new ConvertToColorPdfRequest { File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-color", ".pdf"), TargetColorProfile = ctx.Str("profile", "srgb") };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ConvertPdfColorsAsync(req), ctx.InputBaseName("-color", ".pdf"));
            }
        },
        SimplePdfOp("xfa-to-acroform", "XFA to AcroForm", OperationCategory.Convert, "Convert an XFA form to a standard AcroForm.",
            (ctx, name) => ctx.Pdf.ConvertXfaToAcroFormAsync(new ConvertToPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pdf", requiresFormsModule: true),
        SimplePdfOp("urls-to-links", "Make URLs Clickable", OperationCategory.Convert, "Detect URLs in the text and turn them into clickable links.",
            (ctx, name) => ctx.Pdf.ConvertUrlsToLinksAsync(new ConvertUrlsToLinksRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pdf"),
        SimplePdfOp("flatten-annotations", "Flatten Annotations", OperationCategory.Convert, "Merge annotations into the page content.",
            (ctx, name) => ctx.Pdf.FlattenAnnotationsAsync(new ConvertToPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pdf"),
        SimplePdfOp("flatten-transparencies", "Flatten Transparencies", OperationCategory.Convert, "Flatten transparency for reliable printing.",
            (ctx, name) => ctx.Pdf.FlattenTransparenciesAsync(new ConvertToPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pdf"),
    };

    // ---------------------------------------------------------------- Organize
    private static IEnumerable<PdfOperationDescriptor> Organize() => new[]
    {
        new PdfOperationDescriptor
        {
            // Merge needs at least two inputs and has no upper bound; all inputs come from the PDF
            // extension list.
            Id = "merge", DisplayName = "Merge PDFs", Category = OperationCategory.Organize,
            Description = "Combine two or more PDFs into a single document.",
            AcceptedExtensions = Pdf, MinInputs = 2, MaxInputs = int.MaxValue,
            Execute = async ctx =>
            {
                // All inputs go into one request as a list, and the merged output has the fixed
                // name merged.pdf, used both in the request and for the result.
                var req = new MergePdfsRequest { Files = ctx.AsFormFiles(), OutputFileName = "merged.pdf" };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.MergePdfsAsync(req), "merged.pdf");
            }
        },
        new PdfOperationDescriptor
        {
            Id = "split", DisplayName = "Split PDF", Category = OperationCategory.Organize,
            Description = "Split a PDF into parts by page ranges. Use ';' to separate output files, e.g. 1-3;4-6;7.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "ranges", Label = "Ranges", Type = ParameterType.PageRange, Required = true, Hint = "e.g. 1-3;4-6;7  (each group → one file)" },
                new ParameterSpec { Key = "single", Label = "Combine into one PDF", Type = ParameterType.Bool, Default = false }
            },
            Execute = async ctx =>
            {
                // The single flag is read once and used twice: to ask the service for one combined
                // file, and below to decide which part of the response to return.
                var single = ctx.Bool("single");
                var req = new SplitPdfRequest
                {
                    File = ctx.AsFormFile(), PageRangeGroups = ctx.PageGroups("ranges"),
                    OutputFileName = ctx.InputBaseName("-split", ".pdf"), OutputAsSingleFile = single
                };
                // A split can come back as one combined file or as several files, so the response
                // is examined here rather than through FromResponseFlexible.
                var r = await ctx.Pdf.SplitPdfAsync(req);
                if (!r.Success) return OperationResult.Fail(r.Message);
                // The combined file is returned only when single was requested and bytes came
                // back; otherwise control falls through to the per-file list, so a single-file
                // request with no combined bytes can still succeed through FilesContent.
                if (single && r.FileContent is { Length: > 0 }) return OperationResult.File(r.FileContent, ctx.InputBaseName("-split", ".pdf"), r.Message);
                if (r.FilesContent.Count > 0)
                {
                    // Each output takes the service's name at the same index with ".pdf" added (the
                    // service's names carry no extension), and falls back to "part-N.pdf" (1-based)
                    // when FileNames is shorter. For example, three outputs with the one name "a"
                    // give "a.pdf", "part-2.pdf" and "part-3.pdf".
                    var outputs = r.FilesContent.Select((b, i) => (r.FileNames.ElementAtOrDefault(i) is { } name ? name + ".pdf" : $"part-{i + 1}.pdf", b)).ToList();
                    // Each tuple pairs a name with its bytes in the order the service returned
                    // them, and the service's message travels with the multi-file result.
                    return OperationResult.Multiple(outputs, r.Message);
                }
                // Success with neither a combined file nor any part files is reported as a
                // failure.
                return OperationResult.Fail(r.Message);
            }
        },
        new PdfOperationDescriptor
        {
            Id = "extract-pages", DisplayName = "Extract Pages", Category = OperationCategory.Organize,
            Description = "Keep only the selected pages.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { PagesParam("Pages to keep", required: true) },
            Execute = async ctx =>
            {
                // Reads the required page list under the shared key pages and keeps only those
                // pages; the output gets a -pages suffix.
                var req = new ExtractPagesRequest { File = ctx.AsFormFile(), PagesToExtract = ctx.Pages("pages"), OutputFileName = ctx.InputBaseName("-pages", ".pdf") };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ExtractPagesAsync(req), ctx.InputBaseName("-pages", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "remove-pages", DisplayName = "Remove Pages", Category = OperationCategory.Organize,
            Description = "Delete the selected pages.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { PagesParam("Pages to remove", required: true) },
            Execute = async ctx =>
            {
                // Uses the same page-list key as Extract Pages but deletes the listed pages
                // instead; the output gets a -removed suffix.
                var req = new RemovePagesRequest { File = ctx.AsFormFile(), PagesToRemove = ctx.Pages("pages"), OutputFileName = ctx.InputBaseName("-removed", ".pdf") };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.RemovePagesAsync(req), ctx.InputBaseName("-removed", ".pdf"));
            }
        },
        SimplePdfOp("remove-blank-pages", "Remove Blank Pages", OperationCategory.Organize, "Automatically detect and remove blank pages.",
            (ctx, name) => ctx.Pdf.RemoveBlankPagesAsync(new RemoveBlankPagesRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pdf"),
        // Visual per-page management — handled by a dedicated view (reorder, rotate, remove).
        new PdfOperationDescriptor
        {
            Id = "page-manager", DisplayName = "Page Manager", Category = OperationCategory.Organize,
            Description = "Visually reorder, rotate and delete pages using thumbnails.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            CustomViewModel = () => new PageManagerViewModel(null),
            Execute = _ => Task.FromResult(OperationResult.Fail("Use the Page Manager view."))
        },
        new PdfOperationDescriptor
        {
            Id = "reorganize", DisplayName = "Reorder Pages", Category = OperationCategory.Organize,
            Description = "Rearrange pages into a new order, e.g. 3,1,2.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "order", Label = "New page order", Type = ParameterType.PageRange, Required = true, Hint = "1-based, comma/range, e.g. 3,1,2 or 2-4,1" } },
            Execute = async ctx =>
            {
                // The new order is a list of 1-based page numbers parsed from the order parameter
                // by ctx.Pages.
                var order = ctx.Pages("order");
                // An empty list stops before any service call, with a message showing the expected
                // format.
                if (order.Count == 0) return OperationResult.Fail("Enter the new page order, e.g. 3,1,2.");
                // Each number becomes a zero-based PageIndex with no rotation, keeping the list's
                // order; for example an order of 3,1,2 gives PageIndex values 2, 0 and 1 in that
                // sequence.
                var info = order.Select(n => new PageInfo { PageIndex = n - 1, RotationAngle = 0 }).ToList();
                var req = new ReorganizePdfRequest { File = ctx.AsFormFile(), PagesInfo = info, OutputFileName = ctx.InputBaseName("-reordered", ".pdf") };
                // The reordered file gets a -reordered suffix, and the service response is turned
                // into a result through FromResponseFlexible.
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ReorganizePdfAsync(req), ctx.InputBaseName("-reordered", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "rotate", DisplayName = "Rotate Pages", Category = OperationCategory.Organize,
            Description = "Rotate pages by a fixed angle. Leave pages blank to rotate every page.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "angle", Label = "Angle", Type = ParameterType.Enum, EnumValues = new[] { "90", "180", "270" }, Default = "90" }, PagesParam("Pages (blank = all)", false) },
            Execute = async ctx =>
            {
                // The angle arrives as one of the enum strings 90, 180 or 270 and is read as a
                // number with Int, falling back to 90. The page list may be empty here, since the
                // pages parameter is optional for rotation.
                var req = new RotatePagesRequest
                {
                    File = ctx.AsFormFile(), PagesToRotate = ctx.Pages("pages"),
                    RotationAngle = ctx.Int("angle", 90), OutputFileName = ctx.InputBaseName("-rotated", ".pdf")
                };
                // Unlike the operations that go through FromResponseFlexible, rotation checks the
                // response itself: only in-memory bytes count as success, and a file path in the
                // response is not read back.
                var r = await ctx.Pdf.RotatePagesAsync(req);
                return r.Success && r.FileContent is { Length: > 0 }
                    ? OperationResult.File(r.FileContent, ctx.InputBaseName("-rotated", ".pdf"), r.Message)
                    : OperationResult.Fail(r.Message);
            }
        },
        new PdfOperationDescriptor
        {
            Id = "resize", DisplayName = "Resize Pages", Category = OperationCategory.Organize,
            Description = "Resize pages to specific dimensions (in points; 1 inch = 72 pt).",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "width", Label = "Width (pt)", Type = ParameterType.Double, Default = 612d, Required = true },
                new ParameterSpec { Key = "height", Label = "Height (pt)", Type = ParameterType.Double, Default = 792d, Required = true },
                OrientationParam(),
                new ParameterSpec { Key = "scaling", Label = "Content scaling", Type = ParameterType.Enum, EnumValues = new[] { "None", "Fit", "Fill" }, Default = "None" },
                PagesParam("Pages (blank = all)", false)
            },
            Execute = async ctx =>
            {
                // Width and height fall back to 612 and 792 points, which at 72 points per inch is
                // 8.5 by 11 inches (612 / 72 = 8.5, 792 / 72 = 11). Orientation and content
                // scaling are sent as strings, and the page list may be empty.
                var req = new ResizePageRequest
                {
                    File = ctx.AsFormFile(), PagesToResize = ctx.Pages("pages"),
                    Width = ctx.Dbl("width", 612), Height = ctx.Dbl("height", 792),
                    Orientation = ctx.Str("orientation", "Portrait"), ContentScaling = ctx.Str("scaling", "None"),
                    OutputFileName = ctx.InputBaseName("-resized", ".pdf")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ResizePageAsync(req), ctx.InputBaseName("-resized", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "clip", DisplayName = "Clip / Crop", Category = OperationCategory.Organize,
            Description = "Crop pages to a rectangular region (coordinates in PDF points).",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "x", Label = "X (pt)", Type = ParameterType.Double, Default = 0d },
                new ParameterSpec { Key = "y", Label = "Y (pt)", Type = ParameterType.Double, Default = 0d },
                new ParameterSpec { Key = "w", Label = "Width (pt)", Type = ParameterType.Double, Default = 300d, Required = true },
                new ParameterSpec { Key = "h", Label = "Height (pt)", Type = ParameterType.Double, Default = 300d, Required = true },
                new ParameterSpec { Key = "all", Label = "Apply to all pages", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "page", Label = "Page (if not all)", Type = ParameterType.Int, Default = 1 }
            },
            Execute = async ctx =>
            {
                // The rectangle is given in PDF points, flagged by CoordinatesInPdfSpace being
                // true. X and Y are read with no fallback argument, while width and height fall
                // back to 300. PageNumber is sent even when ApplyToAllPages, which falls back to
                // true, is set.
                var req = new ClipPdfRequest
                {
                    File = ctx.AsFormFile(), ApplyToAllPages = ctx.Bool("all", true), PageNumber = ctx.Int("page", 1),
                    X = ctx.Dbl("x"), Y = ctx.Dbl("y"), Width = ctx.Dbl("w", 300), Height = ctx.Dbl("h", 300),
                    CoordinatesInPdfSpace = true, OutputFileName = ctx.InputBaseName("-clipped", ".pdf")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ClipPdfAsync(req), ctx.InputBaseName("-clipped", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "watermark", DisplayName = "Add Watermark", Category = OperationCategory.Organize,
            Description = "Stamp text across every page.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "text", Label = "Watermark text", Type = ParameterType.Text, Required = true, Default = "CONFIDENTIAL" },
                new ParameterSpec { Key = "size", Label = "Font size", Type = ParameterType.Double, Default = 48d },
                new ParameterSpec { Key = "opacity", Label = "Opacity (0-1)", Type = ParameterType.Double, Default = 0.3d },
                new ParameterSpec { Key = "direction", Label = "Direction", Type = ParameterType.Enum, EnumValues = new[] { "Diagonal", "Horizontal", "Vertical", "Left", "Right", "Center" }, Default = "Diagonal" },
                new ParameterSpec { Key = "color", Label = "Color", Type = ParameterType.Color, Default = "#FF0000" }
            },
            Execute = async ctx =>
            {
                // Font size falls back to 48, opacity to 0.3 on the 0 to 1 scale named in the
                // label, and direction to Diagonal as a WatermarkDirection value; the color is
                // read through ctx.Color with #FF0000 as the fallback.
                var req = new AddWatermarkRequest
                {
                    File = ctx.AsFormFile(), WatermarkText = ctx.Str("text", "CONFIDENTIAL"),
                    FontSize = ctx.Dbl("size", 48), Opacity = ctx.Dbl("opacity", 0.3), Direction = ctx.EnumVal("direction", WatermarkDirection.Diagonal),
                    Color = ctx.Color("color", "#FF0000"), OutputFileName = ctx.InputBaseName("-watermarked", ".pdf")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.AddWatermarkAsync(req), ctx.InputBaseName("-watermarked", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "page-numbers", DisplayName = "Add Page Numbers / Bates", Category = OperationCategory.Organize,
            Description = "Add page numbers, or Bates numbering when a prefix is supplied.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "start", Label = "Starting number", Type = ParameterType.Int, Default = 1 },
                new ParameterSpec { Key = "startPage", Label = "Start on page", Type = ParameterType.Int, Default = 1 },
                new ParameterSpec { Key = "position", Label = "Position", Type = ParameterType.Enum, EnumValues = new[] { "left", "center", "right" }, Default = "right" },
                new ParameterSpec { Key = "placement", Label = "Placement", Type = ParameterType.Enum, EnumValues = new[] { "footer", "header" }, Default = "footer" },
                new ParameterSpec { Key = "size", Label = "Font size", Type = ParameterType.Int, Default = 12 },
                new ParameterSpec { Key = "prefixText", Label = "Prefix text", Type = ParameterType.Text },
                new ParameterSpec { Key = "suffixText", Label = "Suffix text", Type = ParameterType.Text },
                new ParameterSpec { Key = "batesPrefix", Label = "Bates prefix", Type = ParameterType.Text, Hint = "Set to enable Bates numbering, e.g. DOC-" },
                new ParameterSpec { Key = "batesDigits", Label = "Bates digits", Type = ParameterType.Int, Default = 6 },
                new ParameterSpec { Key = "facing", Label = "Facing pages", Type = ParameterType.Bool, Default = false }
            },
            Execute = async ctx =>
            {
                // Position and placement stay as strings. The prefix, suffix and Bates prefix use
                // StrOrNull, and the Bates digit count uses OptInt rather than Int, so no fallback
                // of 6 is supplied from this code. Starting number and start page both fall back
                // to 1, and font size to 12.
                var req = new AddPageNumbersRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-numbered", ".pdf"),
                    StartingNumber = ctx.Int("start", 1), StartingPage = ctx.Int("startPage", 1),
                    Position = ctx.Str("position", "right"), Placement = ctx.Str("placement", "footer"),
                    FontSize = ctx.Int("size", 12), PrefixText = ctx.StrOrNull("prefixText"), SuffixText = ctx.StrOrNull("suffixText"),
                    BatesPrefix = ctx.StrOrNull("batesPrefix"), BatesDigits = ctx.OptInt("batesDigits"),
                    FacingPages = ctx.Bool("facing")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.AddPageNumbersAsync(req), ctx.InputBaseName("-numbered", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "headers-footers", DisplayName = "Headers & Footers", Category = OperationCategory.Organize,
            Description = "Add text to the header and footer zones. Fill at least one zone.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "hl", Label = "Header left", Type = ParameterType.Text },
                new ParameterSpec { Key = "hc", Label = "Header center", Type = ParameterType.Text },
                new ParameterSpec { Key = "hr", Label = "Header right", Type = ParameterType.Text },
                new ParameterSpec { Key = "fl", Label = "Footer left", Type = ParameterType.Text },
                new ParameterSpec { Key = "fc", Label = "Footer center", Type = ParameterType.Text },
                new ParameterSpec { Key = "fr", Label = "Footer right", Type = ParameterType.Text },
                new ParameterSpec { Key = "font", Label = "Font", Type = ParameterType.Text, Default = "Helvetica" },
                new ParameterSpec { Key = "size", Label = "Font size", Type = ParameterType.Double, Default = 10d },
                new ParameterSpec { Key = "startPage", Label = "Start on page", Type = ParameterType.Int, Default = 1 }
            },
            Execute = async ctx =>
            {
                // All six zone texts are optional and read with StrOrNull; the font falls back to
                // Helvetica at size 10, and numbering of the zones starts from page 1 unless
                // another start page is given.
                var req = new AddHeadersFootersRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-hf", ".pdf"),
                    HeaderLeft = ctx.StrOrNull("hl"), HeaderCenter = ctx.StrOrNull("hc"), HeaderRight = ctx.StrOrNull("hr"),
                    FooterLeft = ctx.StrOrNull("fl"), FooterCenter = ctx.StrOrNull("fc"), FooterRight = ctx.StrOrNull("fr"),
                    FontName = ctx.Str("font", "Helvetica"), FontSize = ctx.Dbl("size", 10), StartPage = ctx.Int("startPage", 1)
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.AddHeadersFootersAsync(req), ctx.InputBaseName("-hf", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "embed-file", DisplayName = "Attach File", Category = OperationCategory.Organize,
            Description = "Embed an attachment inside the PDF.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "attachment", Label = "File to embed", Type = ParameterType.FilePath, Required = true, FileFilter = "All files|*.*" } },
            Execute = async ctx =>
            {
                // The attachment comes from a file-path parameter converted to a form file; a null
                // return stops the operation with a prompt before the PDF request is built.
                var attachment = ctx.FormFileParam("attachment");
                if (attachment == null) return OperationResult.Fail("Choose a file to embed.");
                // The one attachment is wrapped in a list because the request takes a collection
                // of embedded files.
                var req = new AddEmbeddedFilesRequest { File = ctx.AsFormFile(), EmbeddedFiles = new List<Microsoft.AspNetCore.Http.IFormFile> { attachment }, OutputFileName = ctx.InputBaseName("-attached", ".pdf") };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.AddEmbeddedFilesAsync(req), ctx.InputBaseName("-attached", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "edit-metadata", DisplayName = "Edit Metadata", Category = OperationCategory.Organize,
            Description = "Update the document's title, author and other metadata.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "title", Label = "Title", Type = ParameterType.Text },
                new ParameterSpec { Key = "author", Label = "Author", Type = ParameterType.Text },
                new ParameterSpec { Key = "subject", Label = "Subject", Type = ParameterType.Text },
                new ParameterSpec { Key = "keywords", Label = "Keywords", Type = ParameterType.Text },
                new ParameterSpec { Key = "creator", Label = "Creator", Type = ParameterType.Text },
                new ParameterSpec { Key = "producer", Label = "Producer", Type = ParameterType.Text }
            },
            Execute = async ctx =>
            {
                // Every metadata field is optional and read with StrOrNull; none is given a
                // fallback value here, and the output gets a -meta suffix.
                var req = new UpdatePdfMetadataRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-meta", ".pdf"),
                    Title = ctx.StrOrNull("title"), Author = ctx.StrOrNull("author"), Subject = ctx.StrOrNull("subject"),
                    Keywords = ctx.StrOrNull("keywords"), Creator = ctx.StrOrNull("creator"), Producer = ctx.StrOrNull("producer")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.UpdatePdfMetadataAsync(req), ctx.InputBaseName("-meta", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "generate-toc", DisplayName = "Generate Table of Contents", Category = OperationCategory.Organize,
            Description = "Build a table of contents from the PDF's bookmarks.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "title", Label = "Title", Type = ParameterType.Text, Default = "Table of Contents" },
                new ParameterSpec { Key = "insertAt", Label = "Insert at page (0 = front)", Type = ParameterType.Int, Default = 0 },
                new ParameterSpec { Key = "scale", Label = "Font size scale", Type = ParameterType.Double, Default = 1d },
                new ParameterSpec { Key = "wrap", Label = "Wrap long titles", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "chapters", Label = "Chapter numbering", Type = ParameterType.Bool, Default = false }
            },
            Execute = async ctx =>
            {
                // InsertAtPage falls back to 0, which the parameter's label describes as the front
                // of the document; the font scale falls back to 1, long titles wrap by default,
                // and chapter numbering stays off unless chosen.
                var req = new GenerateTocRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-toc", ".pdf"),
                    TitleText = ctx.Str("title", "Table of Contents"), InsertAtPage = ctx.Int("insertAt", 0),
                    FontSizeScale = ctx.Dbl("scale", 1), WrapLongTitles = ctx.Bool("wrap", true), UseChapterNumbering = ctx.Bool("chapters")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.GenerateTocAsync(req), ctx.InputBaseName("-toc", ".pdf"));
            }
        }
    };

    // ---------------------------------------------------------------- Optimize
    private static IEnumerable<PdfOperationDescriptor> Optimize() => new[]
    {
        new PdfOperationDescriptor
        {
            Id = "compress", DisplayName = "Compress PDF", Category = OperationCategory.Optimize,
            Description = "Reduce file size.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "level", Label = "Level", Type = ParameterType.Enum, EnumValues = new[] { "Default", "Light", "Extreme" }, Default = "Default" } },
            Execute = async ctx =>
            {
                // The level string becomes a CompressionLevel with Default as the fallback,
                // matching the spec, and the output gets a -compressed suffix.
                var req = new CompressPdfRequest { File = ctx.AsFormFile(), CompressionLevel = ctx.EnumVal("level", CompressionLevel.Default), OutputFileName = ctx.InputBaseName("-compressed", ".pdf") };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.CompressPdfAsync(req), ctx.InputBaseName("-compressed", ".pdf"));
            }
        },
        SimplePdfOp("repair", "Repair PDF", OperationCategory.Optimize, "Attempt to fix a corrupted PDF.",
            (ctx, name) => ctx.Pdf.RepairPdfAsync(new RepairPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pdf"),
        SimplePdfOp("linearize", "Linearize (Fast Web View)", OperationCategory.Optimize, "Optimize the PDF for fast web viewing.",
            (ctx, name) => ctx.Pdf.LinearizePdfAsync(new LinearizePdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".pdf"),
        new PdfOperationDescriptor
        {
            Id = "sanitize", DisplayName = "Sanitize PDF", Category = OperationCategory.Optimize,
            Description = "Remove hidden data: metadata, JavaScript, attachments and layers.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "meta", Label = "Remove metadata", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "js", Label = "Remove JavaScript", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "files", Label = "Remove attachments", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "layers", Label = "Remove hidden layers", Type = ParameterType.Bool, Default = true }
            },
            Execute = async ctx =>
            {
                // All four removal switches are true both in the specs and in the fallbacks, so an
                // untouched form strips metadata, JavaScript, attachments and hidden layers
                // together.
                var req = new SanitizePdfRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-clean", ".pdf"),
                    RemoveMetadata = ctx.Bool("meta", true), RemoveJavaScript = ctx.Bool("js", true),
                    RemoveEmbeddedFiles = ctx.Bool("files", true), RemoveHiddenLayers = ctx.Bool("layers", true)
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.SanitizePdfAsync(req), ctx.InputBaseName("-clean", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "ocr", DisplayName = "OCR (Make Searchable)", Category = OperationCategory.Optimize,
            Description = "Recognize text in a scanned PDF and add a searchable text layer.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "languages", Label = "Languages", Type = ParameterType.Text, Default = "English", Hint = "Comma-separated. e.g. English, French, German, Spanish, ChineseSimplified, Japanese, Korean, Arabic …" } },
            Execute = async ctx =>
            {
                // The request is created first, and Languages is set just after from the
                // comma-separated parameter, with English as the fallback list.
                var req = new OcrPdfRequest { File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-ocr", ".pdf") };
                // Language names use the engine's vocabulary (English, French, …), not codes.
                req.Languages = ctx.CsvList("languages", "English");
                return OperationResult.FromResponseFlexible(await ctx.Pdf.OcrPdfAsync(req), ctx.InputBaseName("-ocr", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "protect", DisplayName = "Protect (Password)", Category = OperationCategory.Optimize,
            Description = "Encrypt the PDF and set permissions.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "owner", Label = "Owner password", Type = ParameterType.Password, Required = true },
                new ParameterSpec { Key = "user", Label = "User (open) password", Type = ParameterType.Password },
                new ParameterSpec { Key = "enc", Label = "Encryption", Type = ParameterType.Enum, EnumValues = new[] { "RC4_128", "AES256", "AES256_AcroX" }, Default = "AES256" },
                new ParameterSpec { Key = "print", Label = "Allow printing", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "copy", Label = "Allow copy", Type = ParameterType.Bool, Default = false },
                new ParameterSpec { Key = "modify", Label = "Allow modification", Type = ParameterType.Bool, Default = false }
            },
            Execute = async ctx =>
            {
                // The owner password is required and read with an empty-string fallback, while the
                // user password uses StrOrNull. Encryption falls back to AES256; printing is
                // allowed by default, while copying and modification are not.
                var req = new ProtectPdfRequest
                {
                    File = ctx.AsFormFile(), Password = ctx.Str("owner", ""), UserPassword = ctx.StrOrNull("user"),
                    EncryptionLevel = ctx.EnumVal("enc", PdfEncryptionLevel.AES256),
                    AllowPrinting = ctx.Bool("print", true), AllowCopy = ctx.Bool("copy"), AllowModification = ctx.Bool("modify"),
                    OutputFileName = ctx.InputBaseName("-protected", ".pdf")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.ProtectPdfAsync(req), ctx.InputBaseName("-protected", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "unlock", DisplayName = "Unlock (Remove Password)", Category = OperationCategory.Optimize,
            Description = "Remove password protection (you must know the password).",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "password", Label = "Owner password", Type = ParameterType.Password, Required = true },
                new ParameterSpec { Key = "open", Label = "Open password (if any)", Type = ParameterType.Password }
            },
            Execute = async ctx =>
            {
                // Password carries the owner password and OpenPassword the optional open password;
                // the output gets an -unlocked suffix.
                var req = new UnlockPdfRequest { File = ctx.AsFormFile(), Password = ctx.Str("password", ""), OpenPassword = ctx.StrOrNull("open"), OutputFileName = ctx.InputBaseName("-unlocked", ".pdf") };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.UnlockPdfAsync(req), ctx.InputBaseName("-unlocked", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "redact", DisplayName = "Redact", Category = OperationCategory.Optimize,
            Description = "Black out sensitive content by pattern.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "cc", Label = "Credit card numbers", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "phone", Label = "Phone numbers", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "email", Label = "Email addresses", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "patterns", Label = "Custom regex (one per line)", Type = ParameterType.MultilineText }
            },
            Execute = async ctx =>
            {
                // The three built-in detectors default to on; custom regular expressions come from
                // the multiline parameter, split by ctx.Lines so that each line is one pattern.
                var req = new RedactPdfRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-redacted", ".pdf"),
                    RedactCreditCardNumbers = ctx.Bool("cc", true), RedactPhoneNumbers = ctx.Bool("phone", true), RedactEmails = ctx.Bool("email", true),
                    OtherPatterns = ctx.Lines("patterns")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.RedactPdfAsync(req), ctx.InputBaseName("-redacted", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "sign", DisplayName = "Sign PDF", Category = OperationCategory.Optimize,
            Description = "Stamp a signature image, optionally adding a digital (PKCS#12) signature.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "image", Label = "Signature (choose image or draw)", Type = ParameterType.Signature, Required = true, FileFilter = "Images|*.png;*.jpg;*.jpeg" },
                new ParameterSpec { Key = "page", Label = "Page", Type = ParameterType.Int, Default = 1 },
                new ParameterSpec { Key = "x", Label = "X (% width)", Type = ParameterType.Double, Default = 50d },
                new ParameterSpec { Key = "y", Label = "Y (% height)", Type = ParameterType.Double, Default = 85d },
                new ParameterSpec { Key = "w", Label = "Width (% width)", Type = ParameterType.Double, Default = 25d },
                new ParameterSpec { Key = "mode", Label = "Mode", Type = ParameterType.Enum, EnumValues = new[] { "visual", "digital" }, Default = "visual" },
                new ParameterSpec { Key = "cert", Label = "Certificate (.pfx/.p12)", Type = ParameterType.FilePath, FileFilter = "Certificates|*.pfx;*.p12" },
                new ParameterSpec { Key = "certPwd", Label = "Certificate password", Type = ParameterType.Password },
                new ParameterSpec { Key = "signer", Label = "Signer name", Type = ParameterType.Text },
                new ParameterSpec { Key = "reason", Label = "Reason", Type = ParameterType.Text },
                new ParameterSpec { Key = "location", Label = "Location", Type = ParameterType.Text }
            },
            Execute = async ctx =>
            {
                // The signature parameter is read as an image data URI; a null result stops with a
                // prompt before any request is built.
                var img = ctx.ImageDataUri("image");
                if (img == null) return OperationResult.Fail("Choose a signature image (PNG/JPG).");
                // Position and width are percentages of the page, falling back to 50, 85 and 25,
                // so an untouched form places a signature a quarter of the page wide at X 50 and Y
                // 85 percent. The mode falls back to visual; certificate, password and signer
                // details are all optional.
                var req = new SignPdfRequest
                {
                    File = ctx.AsFormFile(), SignatureData = img, PageNumber = ctx.Int("page", 1),
                    SignatureX = ctx.Dbl("x", 50), SignatureY = ctx.Dbl("y", 85), SignatureWidth = ctx.Dbl("w", 25),
                    SignatureMode = ctx.Str("mode", "visual"), CertificateFile = ctx.FormFileParam("cert"),
                    CertificatePassword = ctx.StrOrNull("certPwd"), SignerName = ctx.StrOrNull("signer"),
                    SigningReason = ctx.StrOrNull("reason"), SigningLocation = ctx.StrOrNull("location"),
                    OutputFileName = ctx.InputBaseName("-signed", ".pdf")
                };
                return OperationResult.FromResponseFlexible(await ctx.Pdf.SignPdfAsync(req), ctx.InputBaseName("-signed", ".pdf"));
            }
        },
        new PdfOperationDescriptor
        {
            Id = "open-options", DisplayName = "Viewer Preferences", Category = OperationCategory.Optimize,
            Description = "Control how a viewer opens the document (initial view, layout, chrome).",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "view", Label = "Initial view", Type = ParameterType.Enum, EnumValues = new[] { "Default", "Outline", "Thumbnails", "FullScreen", "Layers", "Attachments" }, Default = "Default" },
                new ParameterSpec { Key = "layout", Label = "Page layout", Type = ParameterType.Enum, EnumValues = new[] { "", "SinglePage", "OneColumn", "TwoColumnLeft", "TwoColumnRight", "TwoPagesLeft", "TwoPagesRight" }, Default = "" },
                new ParameterSpec { Key = "fit", Label = "Fit window", Type = ParameterType.Bool, Default = false },
                new ParameterSpec { Key = "center", Label = "Center window", Type = ParameterType.Bool, Default = false },
                new ParameterSpec { Key = "hideToolbar", Label = "Hide toolbar", Type = ParameterType.Bool, Default = false },
                new ParameterSpec { Key = "hideMenubar", Label = "Hide menu bar", Type = ParameterType.Bool, Default = false }
            },
            Execute = async ctx =>
            {
                // Viewer preferences go straight into the request; the initial view falls back to
                // Default and the four window switches all default to off.
                var r = await ctx.Pdf.ApplyOpenOptionsAsync(new ApplyOpenOptionsRequest
                {
                    File = ctx.AsFormFile(), OutputFileName = ctx.InputBaseName("-view", ".pdf"),
                    InitialView = ctx.Str("view", "Default"), PageLayout = ctx.Str("layout", ""),
                    FitWindow = ctx.Bool("fit"), WindowCenter = ctx.Bool("center"),
                    HideToolbar = ctx.Bool("hideToolbar"), HideMenubar = ctx.Bool("hideMenubar")
                });
                // As with rotation, only in-memory bytes count as success here; a file path in the
                // response is not used.
                return r.Success && r.FileContent is { Length: > 0 }
                    ? OperationResult.File(r.FileContent, ctx.InputBaseName("-view", ".pdf"), r.Message)
                    : OperationResult.Fail(r.Message);
            }
        },
        new PdfOperationDescriptor
        {
            Id = "tdm", DisplayName = "TDM Reservation", Category = OperationCategory.Optimize,
            Description = "Add a Text & Data Mining rights-reservation to the PDF.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[]
            {
                new ParameterSpec { Key = "reserve", Label = "Reserve TDM rights", Type = ParameterType.Bool, Default = true },
                new ParameterSpec { Key = "policyUrl", Label = "Policy URL", Type = ParameterType.Text },
                new ParameterSpec { Key = "addMeta", Label = "Add title/author metadata", Type = ParameterType.Bool, Default = false },
                new ParameterSpec { Key = "title", Label = "Title", Type = ParameterType.Text },
                new ParameterSpec { Key = "author", Label = "Author", Type = ParameterType.Text }
            },
            Execute = async ctx =>
            {
                // The TDM call sits on a separate service interface, reached by casting ctx.Pdf; a
                // direct cast throws InvalidCastException when the object does not implement
                // ITdmRepPdfService.
                var svc = (ITdmRepPdfService)ctx.Pdf;
                // The name is computed once and reused for the request and for every result
                // branch.
                var name = ctx.InputBaseName("-tdm", ".pdf");
                var req = new TdmRepRequest { File = ctx.AsFormFile(), ReserveTdmRights = ctx.Bool("reserve", true), PolicyUrl = ctx.StrOrNull("policyUrl"), AddAdditionalMetadata = ctx.Bool("addMeta"), DocumentTitle = ctx.StrOrNull("title"), DocumentAuthor = ctx.StrOrNull("author"), OutputFileName = name };
                var r = await svc.AddTdmRepMetadataAsync(req);
                // From here the response is handled in the usual steps: failure when Success is
                // false, then in-memory bytes, then the written file, and otherwise failure.
                if (!r.Success) return OperationResult.Fail(r.Message);
                if (r.FileContent is { Length: > 0 }) return OperationResult.File(r.FileContent, name, r.Message);
                if (!string.IsNullOrEmpty(r.FilePath) && File.Exists(r.FilePath)) return OperationResult.File(File.ReadAllBytes(r.FilePath), name, r.Message);
                return OperationResult.Fail(r.Message);
            }
        }
    };

    // ---------------------------------------------------------------- Extract
    private static IEnumerable<PdfOperationDescriptor> Extract() => new[]
    {
        new PdfOperationDescriptor
        {
            Id = "extract-text", DisplayName = "Extract Text", Category = OperationCategory.Extract,
            Description = "Pull the text out of a PDF.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "start", Label = "Start page (optional)", Type = ParameterType.Int }, new ParameterSpec { Key = "end", Label = "End page (optional)", Type = ParameterType.Int } },
            Execute = async ctx =>
            {
                // Start and end pages are read with OptInt rather than Int, so no fallback bound
                // is supplied and either end can be left out.
                var r = await ctx.Pdf.ExtractTextAsync(new ExtractTextRequest { File = ctx.AsFormFile(), StartPage = ctx.OptInt("start"), EndPage = ctx.OptInt("end") });
                // A successful extraction becomes a text result rather than a file, carrying the
                // extracted text and the service message.
                return r.Success ? OperationResult.Text(r.ExtractedText, r.Message) : OperationResult.Fail(r.Message);
            }
        },
        new PdfOperationDescriptor
        {
            Id = "extract-images", DisplayName = "Extract Images", Category = OperationCategory.Extract,
            Description = "Save the images embedded in a PDF as a ZIP.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Parameters = new[] { new ParameterSpec { Key = "start", Label = "Start page (optional)", Type = ParameterType.Int }, new ParameterSpec { Key = "end", Label = "End page (optional)", Type = ParameterType.Int } },
            Execute = async ctx =>
            {
                // Image extraction answers with a ZIP on disk: only FilePath is consulted, so the
                // archive is read back from that path, and a response without an existing file is
                // reported as a failure even when Success is true.
                var name = ctx.InputBaseName("-images", ".zip");
                var r = await ctx.Pdf.ExtractImagesAsync(new ExtractImagesRequest { File = ctx.AsFormFile(), StartPage = ctx.OptInt("start"), EndPage = ctx.OptInt("end"), OutputFileName = name });
                if (!r.Success) return OperationResult.Fail(r.Message);
                return !string.IsNullOrEmpty(r.FilePath) && File.Exists(r.FilePath) ? OperationResult.File(File.ReadAllBytes(r.FilePath), name, r.Message) : OperationResult.Fail(r.Message);
            }
        },
        new PdfOperationDescriptor
        {
            Id = "extract-attachments", DisplayName = "Extract Attachments", Category = OperationCategory.Extract,
            Description = "Save embedded files/attachments as a ZIP.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Execute = async ctx =>
            {
                // Embedded files follow the same disk-based steps as image extraction, under an
                // -attachments suffix.
                var name = ctx.InputBaseName("-attachments", ".zip");
                var r = await ctx.Pdf.ExtractEmbeddedFilesAsync(new ExtractEmbeddedFilesRequest { File = ctx.AsFormFile(), OutputFileName = name });
                if (!r.Success) return OperationResult.Fail(r.Message);
                return !string.IsNullOrEmpty(r.FilePath) && File.Exists(r.FilePath) ? OperationResult.File(File.ReadAllBytes(r.FilePath), name, r.Message) : OperationResult.Fail(r.Message);
            }
        },
        SimplePdfOp("export-form-data", "Export Form Data", OperationCategory.Extract, "Export AcroForm field data as XFDF.",
            (ctx, name) => ctx.Pdf.ExportFormDataAsync(new ConvertToPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".xfdf"),
        SimplePdfOp("export-xfa-data", "Export XFA Data", OperationCategory.Extract, "Export XFA form data (the datasets packet) as XML.",
            (ctx, name) => ctx.Pdf.ExportXfaDataAsync(new ConvertToPdfRequest { File = ctx.AsFormFile(), OutputFileName = name }), ".xml"),
    };

    // ---------------------------------------------------------------- Analyze
    private static IEnumerable<PdfOperationDescriptor> Analyze() => new[]
    {
        new PdfOperationDescriptor
        {
            Id = "analyze", DisplayName = "Analyze PDF", Category = OperationCategory.Analyze,
            Description = "Inspect structure, fonts, security, version and more.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            Execute = async ctx =>
            {
                // Analysis returns properties rather than a file, so they are formatted into a
                // plain-text report with values aligned by padded labels.
                var analysis = await ctx.Pdf.AnalyzePdfAsync(new AnalyzePdfRequest { File = ctx.AsFormFile() });
                if (!analysis.Success) return OperationResult.Fail(analysis.Message);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"File:        {analysis.FileName}");
                // N0 prints the size with group separators and no decimals in the current culture;
                // for example 1234567 becomes 1,234,567 under an English culture.
                sb.AppendLine($"Size:        {analysis.FileSize:N0} bytes");
                sb.AppendLine($"Pages:       {analysis.PageCount}");
                sb.AppendLine($"PDF version: {analysis.PdfVersion}");
                sb.AppendLine($"Title:       {analysis.Title}");
                sb.AppendLine($"Author:      {analysis.Author}");
                sb.AppendLine($"Producer:    {analysis.Producer}");
                sb.AppendLine($"Permissions: {analysis.Permissions}");
                // A blank line separates the identity fields above from the yes/no feature flags
                // below.
                sb.AppendLine();
                sb.AppendLine($"Tagged:            {analysis.Tagged}");
                sb.AppendLine($"Image only:        {analysis.ImageOnly}");
                sb.AppendLine($"Linearized:        {analysis.IsLinearized}");
                sb.AppendLine($"PDF/A:             {analysis.IsPdfA}");
                sb.AppendLine($"Has bookmarks:     {analysis.HasBookmarks}");
                sb.AppendLine($"Has annotations:   {analysis.HasAnnotations}");
                sb.AppendLine($"Contains signature:{analysis.ContainsSignature}");
                sb.AppendLine($"Contains JS:       {analysis.ContainsJavaScript}");
                sb.AppendLine($"AcroForms:         {analysis.ContainsAcroForms}");
                sb.AppendLine($"XFA forms:         {analysis.ContainsXfaForms}");
                sb.AppendLine($"Embedded files:    {analysis.ContainsEmbeddedFiles}");
                sb.AppendLine($"Embedded fonts:    {analysis.HasEmbeddedFonts}");
                sb.AppendLine($"Open password:     {analysis.HasOpenPassword}");
                sb.AppendLine($"Transparency:      {analysis.ContainsTransparency}");
                return OperationResult.Text(sb.ToString(), "Analysis complete.");
            }
        },
        new PdfOperationDescriptor
        {
            Id = "validate-signature", DisplayName = "Validate Signatures", Category = OperationCategory.Analyze,
            Description = "Verify digital signatures: signer, signing time, integrity and trust — with a " +
                          "branded validation report. Runs entirely on this machine.",
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = int.MaxValue,
            Execute = async ctx =>
            {
                // Signature validation runs in-process through SignatureValidationService rather
                // than through ctx.Pdf, with a null logger so its log output is discarded.
                var validator = new SignatureValidationService(
                    Microsoft.Extensions.Logging.Abstractions.NullLogger<SignatureValidationService>.Instance);
                // Collects one entry per input path, holding file name, hash, size and the
                // validation result that the report builder reads.
                var files = new List<PdfRestService.Services.SignatureFileValidation>();
                foreach (var path in ctx.InputPaths)
                {
                    // Each input is read in full once, and the same bytes feed both the validator
                    // and the hash.
                    var bytes = File.ReadAllBytes(path);
                    PdfRestService.Models.SignatureValidationResult result;
                    try
                    {
                        result = validator.Validate(bytes);
                    }
                    catch (Exception ex)
                    {
                        // One corrupt input must not abort a batch: report it and carry on.
                        result = new PdfRestService.Models.SignatureValidationResult
                        {
                            Success = false, HasSignatures = false,
                            Message = "This file could not be validated: " + ex.Message
                        };
                    }
                    // Convert.ToHexString renders the SHA-256 hash as 64 upper-case hexadecimal
                    // characters, which identify exactly which bytes were validated.
                    files.Add(new PdfRestService.Services.SignatureFileValidation
                    {
                        FileName = Path.GetFileName(path),
                        Sha256 = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
                        SizeBytes = bytes.Length,
                        Result = result
                    });
                }

                // Single file keeps the detailed report; several collapse to a batch report.
                var requestedBy = Environment.UserName;
                // With one file the builder's detailed report is used; any other count goes to the
                // batch report.
                var blocks = files.Count == 1
                    ? PdfRestService.Services.SignatureReportBuilder.BuildReport(files[0])
                    : PdfRestService.Services.SignatureReportBuilder.BuildBatchReport(files);
                // Report images are looked up under Assets/report in the application's base
                // directory rather than the working directory, so the path does not depend on
                // where the process was started.
                var assets = Path.Combine(AppContext.BaseDirectory, "Assets", "report");
                // The report PDF itself is produced by the PDF service from the built blocks; the
                // subtitle lines combine the current UTC time with the current OS user name.
                var report = await ctx.Pdf.GenerateReportPdfAsync(blocks, new PdfRestService.Models.ReportOptions
                {
                    Title = "PDF Signature Validation Report",
                    SubtitleLines = PdfRestService.Services.SignatureReportBuilder.BuildSubtitleLines(DateTime.UtcNow, requestedBy),
                    HeaderImagePath = Path.Combine(assets, "bravaza-logo.png"),
                    FooterImagePath = Path.Combine(assets, "pdfa-member-badge.png"),
                    FooterLine = "Bravaza TorlaDor Local"
                });
                // The output is always a report, so name it explicitly rather than after
                // one of the validated inputs.
                var outName = files.Count == 1
                    ? "validation-report-" + Path.GetFileNameWithoutExtension(files[0].FileName) + ".pdf"
                    : $"validation-report-{files.Count}-documents.pdf";
                // For one file the message is the builder's summary prefixed by the file name. For
                // several, signatures are totalled from SignatureCount and intact ones counted
                // from each Signatures list; for example three files with 2, 1 and 0 signatures,
                // two intact, give "3 documents validated: 3 signature(s), 2 cryptographically
                // intact."
                var message = files.Count == 1
                    ? files[0].FileName + ": " + PdfRestService.Services.SignatureReportBuilder.Summarise(files[0])
                    : $"{files.Count} documents validated: {files.Sum(x => x.Result.SignatureCount)} signature(s), " +
                      $"{files.Sum(x => x.Result.Signatures.Count(g => g.IntegrityIntact))} cryptographically intact.";
                // The report is returned as one file whatever the number of inputs, with the
                // summary as its message.
                return OperationResult.File(report, outName, message);
            }
        },
        new PdfOperationDescriptor
        {
            Id = "compare", DisplayName = "Compare PDFs", Category = OperationCategory.Analyze,
            Description = "Compare a page of two PDFs and report differences.",
            AcceptedExtensions = Pdf, MinInputs = 2, MaxInputs = 2,
            Parameters = new[] { new ParameterSpec { Key = "page", Label = "Page to compare", Type = ParameterType.Int, Default = 1 } },
            Execute = async ctx =>
            {
                // Compare takes exactly two inputs, opened as streams by index; using var keeps
                // both open until the lambda ends, after the awaited comparison.
                using var s1 = ctx.OpenRead(0);
                using var s2 = ctx.OpenRead(1);
                // Only one page is compared, chosen by the page parameter with 1 as the fallback.
                var r = await ctx.Pdf.ComparePdfPagesAsync(s1, s2, ctx.Int("page", 1));
                var sb = new System.Text.StringBuilder();
                // F1 rounds the similarity to one decimal place, so 87.46 prints as 87.5%.
                sb.AppendLine($"Similarity:      {r.SimilarityPercentage:F1}%");
                sb.AppendLine($"Has differences: {r.HasDifferences}");
                sb.AppendLine($"Pages:           {r.TotalPages1} vs {r.TotalPages2}");
                sb.AppendLine($"Compared page:   {r.CurrentPage}");
                sb.AppendLine();
                // The header shows the full number of differences, but the loop lists at most the
                // first 200; with 350 differences the header says 350 and 200 lines follow.
                sb.AppendLine($"Text differences ({r.TextDifferences.Count}):");
                foreach (var d in r.TextDifferences.Take(200))
                    sb.AppendLine($"  [{d.Type}] {d.Text1} | {d.Text2}");
                return OperationResult.Text(sb.ToString(), "Comparison complete.");
            }
        }
    };

    // ---------------------------------------------------------------- helpers
    private static ParameterSpec PageSizeParam() => new()
    {
        Key = "pageSize", Label = "Page size", Type = ParameterType.Enum,
        EnumValues = new[] { "A4", "Letter", "Legal", "A3", "A5" }, Default = "A4"
    };

    /// <summary>
    /// Each helper returns a new ParameterSpec on every call, so descriptors that use the same
    /// helper never share a spec object.
    /// </summary>
    private static ParameterSpec OrientationParam() => new()
    {
        Key = "orientation", Label = "Orientation", Type = ParameterType.Enum,
        EnumValues = new[] { "Portrait", "Landscape" }, Default = "Portrait"
    };

    /// <summary>
    /// Margin names travel as strings; Small is the default for both image conversions that use
    /// this spec.
    /// </summary>
    private static ParameterSpec MarginParam() => new()
    {
        Key = "margin", Label = "Margin", Type = ParameterType.Enum,
        EnumValues = new[] { "None", "Small", "Medium", "Large" }, Default = "Small"
    };

    /// <summary>
    /// Always uses the key pages, which Extract Pages, Remove Pages, Rotate Pages and Resize Pages
    /// read with ctx.Pages; only the label and whether the list is required vary between them.
    /// </summary>
    private static ParameterSpec PagesParam(string label, bool required) => new()
    {
        Key = "pages", Label = label, Type = ParameterType.PageRange, Required = required, Hint = "e.g. 1,3,5-7"
    };

    /// <summary>
    /// Builds the descriptor for the common one-PDF-in, one-file-out case: the call receives the
    /// context and a precomputed output name, and its response goes through FromResponseFlexible.
    /// Among the calls in this catalog, only XFA to AcroForm sets requiresFormsModule, which hides
    /// it from Available when the forms module is not licensed.
    /// </summary>
    private static PdfOperationDescriptor SimplePdfOp(
        string id, string displayName, OperationCategory category, string description,
        System.Func<OperationContext, string, Task<PdfOperationResponse>> call, string outExt, bool requiresFormsModule = false)
    {
        // Inputs are fixed at exactly one file from the PDF extension list, whatever the call
        // does.
        return new PdfOperationDescriptor
        {
            Id = id, DisplayName = displayName, Category = category, Description = description,
            AcceptedExtensions = Pdf, MinInputs = 1, MaxInputs = 1,
            RequiresFormsModule = requiresFormsModule,
            Execute = async ctx =>
            {
                // The output name is the input's base name with outExt and no suffix, computed
                // once so the request and the result share it; for example PDF to Word passes
                // .docx.
                var outName = ctx.InputBaseName("", outExt);
                var r = await call(ctx, outName);
                return OperationResult.FromResponseFlexible(r, outName);
            }
        };
    }
}
