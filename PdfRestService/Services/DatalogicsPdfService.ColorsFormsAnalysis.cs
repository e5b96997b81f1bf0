/*
 * Handles color-space conversion, form-data export, XFA-to-AcroForm conversion, annotation
 * flattening, zipping and document inspection for uploaded PDFs. Each public method returns a
 * response object with a success flag and a message instead of throwing. Methods that open a
 * Document first acquire the shared library handle from DatalogicsLibraryManager, write the upload
 * to disk with SaveFileToDisk, and delete that file in a finally block through CleanupFiles.
 * Form-data exports stay in memory and hand the bytes to FormDataService. Annotation flattening is
 * split across private helpers: one finds the normal appearance stream, one computes where to
 * place it, and one registers it as an XObject and appends drawing operators to the page content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Datalogics.PDFL;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PdfRestService.Models;

namespace PdfRestService.Services;

public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
{
    /// <summary>
    /// Maps a user-supplied profile name to a library ColorProfile, ignoring surrounding whitespace
    /// and case, so " sRGB " selects SRGB_IEC61966_21. Two spellings are accepted for the gamma and
    /// Acrobat CMYK profiles. Any other name throws ArgumentException, and a null name throws from
    /// Trim before the switch is reached.
    /// </summary>
    public static ColorProfile GetColorProfile(string profileName)
    {
        return profileName.Trim().ToLowerInvariant() switch
        {
            "srgb" => ColorProfile.SRGB_IEC61966_21,
            "adobergb1998" => ColorProfile.AdobeRGB1998,
            "gammar22" or "gamma22" => ColorProfile.GammaR22,
            "dotgain15" => ColorProfile.DotGain15,
            "acrobat9cmyk" or "acrobat9_cmyk" => ColorProfile.Acrobat9CMYK,
            _ => throw new ArgumentException($"Unsupported color profile: {profileName}"),
        };
    }

    public async Task<PdfOperationResponse> ConvertPdfColorsAsync(ConvertToColorPdfRequest request)
    {
        string inputPath = null;
        try
        {
            // The handle is acquired before the null-file check, so it is held for the whole
            // conversion and released when the method leaves this scope, including on the early
            // return.
            using var lib = DatalogicsLibraryManager.Instance.Acquire();
            if (request.File == null) return new PdfOperationResponse { Success = false, Message = "No file provided." };

            // The library opens documents from a path, so the upload is written to disk first;
            // inputPath is assigned here so the finally block can delete the file whatever fails
            // afterwards.
            inputPath = await SaveFileToDisk(request.File, _uploadDirectory);
            using var doc = new Document(inputPath);

            // An unsupported profile name throws ArgumentException here, which the general catch
            // turns into a failure response carrying that exception's message.
            var colorProfile = GetColorProfile(request.TargetColorProfile);
            var param = new ColorConvertParams(new List<ColorConvertActions> {
                new ColorConvertActions {
                    // The single action matches objects and color spaces in any of the device,
                    // RGB, CMYK or gray groups, and converts each match to the chosen profile.
                    MustMatchAnyAttrs = ColorConvertObjAttrs.AnyDevSpaces
                                 | ColorConvertObjAttrs.AnyRGBSpaces
                                 | ColorConvertObjAttrs.AnyCMYKSpaces
                                 | ColorConvertObjAttrs.AnyGraySpaces,
                    MustMatchAnyCSAttrs = ColorConvertCSpaceType.AnyDevSpaces
                                 | ColorConvertCSpaceType.AnyRGBSpaces
                                 | ColorConvertCSpaceType.AnyCMYKSpaces
                                 | ColorConvertCSpaceType.AnyGraySpaces,
                    IntentToMatch      = RenderIntent.Perceptual,
                    ConvertIntent      = RenderIntent.None,
                    Action             = ColorConvertActionType.Convert,
                    ConvertProfile     = colorProfile
                }
            });
            // Converts page content in place on the open document; the result is taken from the
            // stream saved below, not from the input file.
            doc.ColorConvertPages(param);

            using var ms = new MemoryStream();
            // Saves into memory with the Incremental flag, and the stream's bytes become the
            // response content.
            doc.Save(SaveFlags.Incremental, ms);

            // Builds a readable label for the success message only. It uses the same trimmed,
            // lower-cased keys as GetColorProfile; the default arm keeps the raw request text,
            // though an unknown name has already thrown above.
            var colorName = request.TargetColorProfile.Trim().ToLowerInvariant() switch
            {
                "srgb" => "sRGB",
                "adobergb1998" => "Adobe RGB 1998",
                "gamma22" or "gammar22" => "Grayscale",
                "dotgain15" => "Grayscale (Print)",
                "acrobat9cmyk" or "acrobat9_cmyk" => "CMYK",
                _ => request.TargetColorProfile
            };
            return new PdfOperationResponse { Success = true, Message = $"PDF colors converted to {colorName} successfully.", FileContent = ms.ToArray() };
        }
        catch (LibraryException libEx)
        {
            // Library errors carry their error code in both the log and the response message,
            // while other exceptions return only their message.
            _logger.LogError(libEx, "LibraryException during ConvertPdfColors: {Message} (Code: {Code})", libEx.Message, libEx.ErrorCode);
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert PDF colors.");
            return new PdfOperationResponse { Success = false, Message = ex.Message };
        }
        finally
        {
            // Runs on every exit path, including the early no-file return where inputPath is still
            // null.
            CleanupFiles(inputPath);
        }
    }

    /// <summary>
    /// Reads the upload fully into memory, with no library handle and no temp file, and asks
    /// FormDataService for the AcroForm field values as XFDF, passing the original file name along.
    /// A NoFormDataException becomes a failure with its own message and an empty payload; any other
    /// error is logged and replaced by a generic message.
    /// </summary>
    public async Task<PdfOperationResponse> ExportFormDataAsync(ConvertToPdfRequest request)
    {
        try
        {
            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            using var ms = new MemoryStream();
            await request.File.CopyToAsync(ms);

            var formService = new FormDataService();
            var bytes = formService.ExportAcroFormData(ms.ToArray(), FormExportFormat.Xfdf, request.File.FileName);

            return new PdfOperationResponse { Success = true, Message = "Form data exported successfully.", FileContent = bytes };
        }
        catch (NoFormDataException ex)
        {
            // A PDF without form data is treated as an expected outcome, so it is not logged.
            return new PdfOperationResponse { Success = false, Message = ex.Message, FileContent = [] };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export form data.");
            return new PdfOperationResponse { Success = false, Message = "The form data could not be exported. The file may be damaged or not a readable PDF.", FileContent = [] };
        }
    }

    /// <summary>
    /// Follows the same in-memory flow as ExportFormDataAsync but extracts the XFA data instead.
    /// Here the generic failure response leaves FileContent unset rather than empty.
    /// </summary>
    public async Task<PdfOperationResponse> ExportXfaDataAsync(ConvertToPdfRequest request)
    {
        try
        {
            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            using var ms = new MemoryStream();
            await request.File.CopyToAsync(ms);

            var formService = new FormDataService();
            var bytes = formService.ExportXfaData(ms.ToArray());

            return new PdfOperationResponse { Success = true, Message = "XFA form data exported successfully.", FileContent = bytes };
        }
        catch (NoFormDataException ex)
        {
            return new PdfOperationResponse { Success = false, Message = ex.Message, FileContent = [] };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to export XFA data.");
            return new PdfOperationResponse { Success = false, Message = "The XFA data could not be exported. The file may be damaged or not a readable PDF." };
        }
    }

    public async Task<PdfOperationResponse> ConvertXfaToAcroFormAsync(ConvertToPdfRequest request)
    {
        string inputPath = null;
        try
        {
            using var lib = DatalogicsLibraryManager.Instance.Acquire();
            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            // The upload is read into memory once to check for an XFA form before anything is
            // written to disk, so a PDF without XFA is rejected without creating a temp file.
            byte[] uploadBytes;
            using (var probe = new MemoryStream())
            {
                await request.File.CopyToAsync(probe);
                uploadBytes = probe.ToArray();
            }
            var service = new FormDataService();
            if (!service.TryDescribeXfa(uploadBytes, out _))
            {
                return new PdfOperationResponse { Success = false, Message = "This PDF contains no XFA form to convert." };
            }

            // The file is written to disk only after the XFA probe passes, and the library opens
            // that saved copy.
            inputPath = await SaveFileToDisk(request.File, _uploadDirectory);
            using var doc = new Document(inputPath);

            // Replaces the XFA fields with AcroForm fields in the open document; the result is
            // saved incrementally to memory below.
            doc.ConvertXFAFieldsToAcroFormFields();

            using var ms = new MemoryStream();
            doc.Save(SaveFlags.Incremental, ms);

            return new PdfOperationResponse { Success = true, Message = "XFA form converted to AcroForm.", FileContent = ms.ToArray() };
        }
        catch (LibraryException libEx)
        {
            _logger.LogError(libEx, "LibraryException during ConvertXfaToAcroForm: {Message} (Code: {Code})", libEx.Message, libEx.ErrorCode);
            // A library message that mentions the Forms Extension, matched case-insensitively,
            // gets a message about the missing licensed extension. Other library errors share the
            // generic text used for non-library exceptions.
            var msg = libEx.Message.Contains("Forms Extension", StringComparison.OrdinalIgnoreCase)
                ? "XFA-to-AcroForm conversion is not available on this deployment — it requires the licensed PDF Forms Extension."
                : "The XFA form could not be converted. The file may be damaged or use unsupported features.";
            return new PdfOperationResponse { Success = false, Message = msg };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "XFA to AcroForm conversion failed.");
            return new PdfOperationResponse { Success = false, Message = "The XFA form could not be converted. The file may be damaged or use unsupported features." };
        }
        finally
        {
            CleanupFiles(inputPath);
        }
    }

    // Flatten every visible non-form annotation into the page content, then
    // remove all annotations except form widgets.
    private static void FlattenNonFormAnnotationsCore(Document doc)
    {
        // Each page is handled on its own. Its drawable annotations are first collected into one
        // batch of paint operators and XObject entries, which is written once. Only then are
        // annotations removed, so removal cannot shift indexes while the first loop reads them.
        for (int pageIndex = 0; pageIndex < doc.NumPages; pageIndex++)
        {
            using Page page = doc.GetPage(pageIndex);
            PDFDict pageDict = page.PDFDict;

            StringBuilder paintOps = new();
            List<(string Name, PDFStream Stream)> xobjects = [];
            // seq numbers the XObjects within a page, and together with the page index it keeps
            // names unique across the document; for example, the third annotation painted on page
            // index 2 becomes MFlat2x2.
            int seq = 0;

            for (int i = 0; i < page.NumAnnotations; i++)
            {
                Annotation ann = page.GetAnnotation(i);
                string subtype = ann.Subtype;

                // Widgets stay as live form fields. Popups and links are not painted here, but the
                // removal loop below still deletes them.
                if (subtype == "Widget" || subtype == "Popup" || subtype == "Link")
                {
                    continue;
                }

                AnnotationFlags flags = ann.Flags;
                // Annotations flagged NoView or Hidden are not painted, and they are still removed
                // afterwards.
                if ((flags & AnnotationFlags.NoView) != 0 || (flags & AnnotationFlags.Hidden) != 0)
                {
                    continue;
                }

                // Annotations without a usable normal appearance, or whose placement cannot be
                // computed, are removed later without being painted.
                PDFStream? normalAp = GetNormalAppearanceStream(ann.PDFDict);
                if (normalAp == null)
                {
                    continue;
                }

                double[]? placement = ComputeAppearancePlacement(normalAp, ann.Rect);
                if (placement == null)
                {
                    continue;
                }

                // seq advances only when an annotation is actually painted.
                string xobjName = $"MFlat{pageIndex}x{seq++}";
                xobjects.Add((xobjName, normalAp));
                // Each annotation becomes q, a cm matrix, a Do of its XObject and Q, so the
                // graphics state is saved and restored around each one. Numbers use the invariant
                // culture and at most five decimals, so the operators keep PDF syntax whatever the
                // server locale; for example, 0.333333 is written as 0.33333.
                paintOps.Append("q ")
                        .Append(placement[0].ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                        .Append(placement[1].ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                        .Append(placement[2].ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                        .Append(placement[3].ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                        .Append(placement[4].ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)).Append(' ')
                        .Append(placement[5].ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)).Append(" cm /").Append(xobjName).Append(" Do Q\n");
            }

            // Pages with nothing to paint keep their Resources and Contents untouched.
            if (xobjects.Count > 0)
            {
                RegisterXObjectsAndAppendContent(doc, pageDict, xobjects, paintOps.ToString());
            }

            // Remove non-widget annotations (iterate in reverse so that
            // indexes remain valid as we remove).
            for (int i = page.NumAnnotations - 1; i >= 0; i--)
            {
                // Every non-Widget annotation is removed whether or not it was painted above, so
                // hidden annotations and those without appearances disappear from the page
                // entirely.
                if (page.GetAnnotation(i).Subtype != "Widget")
                {
                    page.RemoveAnnotation(i);
                }
            }
        }
    }

    /// <summary>
    /// Returns the annotation's normal appearance from AP/N. When N is a dictionary of states, the
    /// state named by AS selects the entry; for example, a checkbox with AS /On yields N's On
    /// stream. A missing AS, a missing state or any non-stream value gives null.
    /// </summary>
    private static PDFStream? GetNormalAppearanceStream(PDFDict annotDict)
    {
        if (!(annotDict.Get("AP") is PDFDict ap)) return null;
        PDFObject? n = ap.Get("N");
        if (n is PDFDict states)
        {
            if (!(annotDict.Get("AS") is PDFName state)) return null;
            n = states.Get(state.Value);
        }
        return n as PDFStream;
    }

    // Returns [a, b, c, d, e, f] mapping the appearance stream's BBox,
    // transformed through its Matrix, onto the annotation Rect.
    private static double[]? ComputeAppearancePlacement(PDFStream apStream, Rect rect)
    {
        PDFDict apDict = apStream.Dict;
        // A missing BBox, or one with fewer than four entries, means no placement is possible.
        if (!(apDict.Get("BBox") is PDFArray bboxArr) || bboxArr.Length < 4) return null;

        // CosNumber accepts integer or real entries, and any other entry counts as 0.
        double bx0 = CosNumber(bboxArr.Get(0)), by0 = CosNumber(bboxArr.Get(1));
        double bx1 = CosNumber(bboxArr.Get(2)), by1 = CosNumber(bboxArr.Get(3));

        // The Matrix defaults to identity when it is absent or has fewer than six numbers.
        double ma = 1, mb = 0, mc = 0, md = 1, me = 0, mf = 0;
        if (apDict.Get("Matrix") is PDFArray matrixArr && matrixArr.Length >= 6)
        {
            ma = CosNumber(matrixArr.Get(0)); mb = CosNumber(matrixArr.Get(1));
            mc = CosNumber(matrixArr.Get(2)); md = CosNumber(matrixArr.Get(3));
            me = CosNumber(matrixArr.Get(4)); mf = CosNumber(matrixArr.Get(5));
        }

        double[] xs = new double[4], ys = new double[4];
        void Tx(int idx, double inX, double inY)
        {
            xs[idx] = ma * inX + mc * inY + me;
            ys[idx] = mb * inX + md * inY + mf;
        }
        // All four BBox corners go through the Matrix and their bounding box is taken, because a
        // rotation can move any corner to the minimum. For example, BBox 0 0 100 50 under Matrix 0
        // 1 -1 0 0 0 maps to corners whose x values span -50 to 0 and whose y values span 0 to
        // 100.
        Tx(0, bx0, by0); Tx(1, bx1, by0); Tx(2, bx1, by1); Tx(3, bx0, by1);
        double minX = Math.Min(Math.Min(xs[0], xs[1]), Math.Min(xs[2], xs[3]));
        double minY = Math.Min(Math.Min(ys[0], ys[1]), Math.Min(ys[2], ys[3]));
        double maxX = Math.Max(Math.Max(xs[0], xs[1]), Math.Max(xs[2], xs[3]));
        double maxY = Math.Max(Math.Max(ys[0], ys[1]), Math.Max(ys[2], ys[3]));
        double tw = maxX - minX, th = maxY - minY;
        // A zero or negative width or height would divide by zero below, so the annotation is
        // skipped.
        if (tw <= 0 || th <= 0) return null;

        // The transformed box is scaled separately on each axis to fill Rect and shifted so its
        // lower-left corner lands on Rect's lower-left. For example, a box from (0,0) to (100,50)
        // placed onto Rect 200,300 to 250,325 gives sx 0.5, sy 0.5, e 200 and f 300.
        double sx = (rect.URx - rect.LLx) / tw;
        double sy = (rect.URy - rect.LLy) / th;
        double e = rect.LLx - minX * sx;
        double f = rect.LLy - minY * sy;
        // The returned matrix only scales and translates; any rotation stays in the stream's own
        // Matrix, which PDF applies when the form XObject is drawn.
        return [sx, 0, 0, sy, e, f];
    }

    /// <summary>
    /// Any object that is neither PDFInteger nor PDFReal, including null, yields 0.
    /// </summary>
    private static double CosNumber(PDFObject obj) => obj is PDFInteger i ? i.Value : obj is PDFReal r ? r.Value : 0;

    // Register extra XObjects in the page's /Resources/XObject dictionary and
    // append a painting content stream after the page's existing content.
    private static void RegisterXObjectsAndAppendContent(
        Document doc,
        PDFDict pageDict,
        List<(string Name, PDFStream Stream)> xobjects,
        string paintOps)
    {
        // When the page has no Resources of its own, the nearest ancestor's Resources, or a new
        // empty dictionary, is put on the page so the XObject entries below have a place to go.
        if (!(pageDict.Get("Resources") is PDFDict resources))
        {
            resources = FindInheritedResources(pageDict) ?? new PDFDict(doc, false);
            pageDict.Put("Resources", resources);
        }

        // An XObject subdictionary is likewise created if absent. Existing entries stay, and Put
        // replaces an entry whose name is already present.
        if (!(resources.Get("XObject") is PDFDict xobjectDict))
        {
            xobjectDict = new PDFDict(doc, false);
            resources.Put("XObject", xobjectDict);
        }

        foreach (var (name, stream) in xobjects)
        {
            xobjectDict.Put(name, stream);
        }

        // The paint operators are wrapped in a new stream with an empty dictionary. The leading
        // newline separates them from the end of the content stream that precedes this one.
        PDFStream newContent = new(
            new MemoryStream(Encoding.ASCII.GetBytes("\n" + paintOps)),
            doc,
            new PDFDict(doc, false),
            null);

        // Contents may be an array, a single stream or absent. In each case the new stream goes
        // last, so the flattened annotations draw on top of the existing page content.
        PDFObject? contents = pageDict.Get("Contents");
        if (contents is PDFArray contentArr)
        {
            contentArr.Add(newContent);
        }
        else if (contents is PDFStream existing)
        {
            // A single stream becomes a two-element array with the existing stream first.
            PDFArray arr = new(doc, true);
            arr.Add(existing);
            arr.Add(newContent);
            pageDict.Put("Contents", arr);
        }
        else
        {
            pageDict.Put("Contents", newContent);
        }
    }

    /// <summary>
    /// Walks up Parent links to the first ancestor that has a Resources dictionary. The counter
    /// stops after 64 steps, so a cyclic Parent chain cannot loop forever; the method then returns
    /// null, as it does when no ancestor has Resources.
    /// </summary>
    private static PDFDict? FindInheritedResources(PDFDict pageDict)
    {
        PDFDict? parent = pageDict.Get("Parent") as PDFDict;
        int guard = 0;
        while (parent != null && guard++ < 64)
        {
            if (parent.Get("Resources") is PDFDict r) return r;
            parent = parent.Get("Parent") as PDFDict;
        }
        return null;
    }

    /// <summary>
    /// Builds an in-memory ZIP with one entry per dictionary item, named by its key. The archive is
    /// disposed before ToArray because ZipArchive writes its central directory on dispose, and
    /// leaveOpen keeps the MemoryStream readable after that.
    /// </summary>
    public PdfOperationResponse ZipFiles(Dictionary<string, byte[]> files) {
        try {
            using var ms = new MemoryStream();
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true)) {
                foreach (var (filename, content) in files) {
                    var entry = archive.CreateEntry(filename);
                    // Each entry stream is disposed at the end of its iteration, before the next
                    // CreateEntry, because create mode allows only one open entry at a time.
                    using var entryStream = entry.Open();
                    entryStream.Write(content, 0, content.Length);
                }
            }
            return new PdfOperationResponse { Success = true, Message = "Files zipped successfully.", FileContent = ms.ToArray() };
        } catch (Exception ex) {
            _logger.LogError(ex, "Zipping files failed.");
            return new PdfOperationResponse { Success = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Saves the upload, opens it, and fills a PdfAnalysisResponse from document properties,
    /// catalog entries and helper checks. Each optional probe has its own try, so a failure there
    /// logs a warning and leaves that field at its default. The checks after the page-content scan
    /// run unguarded, and an exception from any of them fails the whole analysis.
    /// </summary>
    public async Task<PdfAnalysisResponse> AnalyzePdfAsync(AnalyzePdfRequest request)
    {
        string filePath = null;
        try
        {
            if (request.File == null)
            {
                return new PdfAnalysisResponse { Success = false, Message = "No file provided." };
            }

            var uploadedFile = request.File; 
            // Here the file is saved before the library handle is acquired, unlike in the
            // conversion methods.
            filePath = await SaveFileToDisk(uploadedFile, _uploadDirectory);

            using var lib = DatalogicsLibraryManager.Instance.Acquire();
            using var doc = new Document(filePath);
            // FileSize starts as the upload's reported length and is replaced below by the saved
            // file's size when that can be read.
            var response = new PdfAnalysisResponse
            {
                Success = true,
                Title = doc.Title,
                Author = doc.Author,
                Subject = doc.Subject,
                Creator = doc.Creator,
                Producer = doc.Producer,
                Keywords = doc.Keywords,
                BaseURI = doc.BaseURI,
                PageCount = doc.NumPages,
                PdfVersion = doc.VersionString,
                FileName = uploadedFile.FileName,
                FileSize = uploadedFile.Length
            };

            try
            {
                response.FileSize = new FileInfo(filePath).Length;

                var infoDict = doc.InfoDict;
                if (infoDict != null)
                {
                    // Dates are returned as the raw PDF date strings, without parsing.
                    if (infoDict.Get("CreationDate") is PDFString creationDateStr)
                        response.CreationDate = creationDateStr.Value;
                    if (infoDict.Get("ModDate") is PDFString modDateStr)
                        response.ModifiedDate = modDateStr.Value;
                }
            }
            catch (LibraryException libEx)
            {
                _logger.LogWarning(libEx, "LibraryException during date metadata retrieval: {Message} (Code: {ErrorCode})", libEx.Message, libEx.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error retrieving date metadata");
            }

            try
            {
                // Tagged is set only when MarkInfo/Marked is true; otherwise it keeps its default.
                var markInfo = doc.Root.Get("MarkInfo") as PDFDict;
                if (markInfo != null)
                {
                    var marked = markInfo.Get("Marked") as PDFBoolean;
                    if (marked != null && marked.Value)
                        response.Tagged = true;
                }
            }
            catch (LibraryException libEx)
            {
                _logger.LogWarning(libEx, "LibraryException during document tagging check: {Message} (Code: {ErrorCode})", libEx.Message, libEx.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking document tagging");
            }

            try
            {
                var langObj = doc.Root.Get("Lang");
                if (langObj is PDFString langStr)
                    response.DocLanguage = langStr.Value;
            }
            catch (LibraryException libEx)
            {
                _logger.LogWarning(libEx, "LibraryException during document language retrieval: {Message} (Code: {ErrorCode})", libEx.Message, libEx.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error retrieving document language");
            }

            try
            {
                var outputIntents = doc.Root.Get("OutputIntents") as PDFArray;
                // Each conformance claim scans OutputIntents for an entry whose S value's text
                // contains a marker; for example, an intent with /S /GTS_PDFX sets PdfxClaim. A
                // matching substring is enough.
                if (outputIntents != null && Enumerable.Range(0, outputIntents.Length).Any(i => outputIntents.Get(i) is PDFDict intent && intent.Contains("S") && intent.Get("S").ToString().Contains("GTS_PDFUA")))
                    response.PdfuaClaim = true;
            }
            catch (LibraryException libEx)
            {
                _logger.LogWarning(libEx, "LibraryException during PDF/UA compliance check: {Message} (Code: {ErrorCode})", libEx.Message, libEx.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking PDF/UA compliance");
            }

            try
            {
                // Repeats the same scan with its own error handling, so a failure in one claim
                // check does not skip the others.
                var outputIntents = doc.Root.Get("OutputIntents") as PDFArray;
                if (outputIntents != null && Enumerable.Range(0, outputIntents.Length).Any(i => outputIntents.Get(i) is PDFDict intent && intent.Contains("S") && intent.Get("S").ToString().Contains("GTS_PDFE")))
                    response.PdfeClaim = true;
            }
            catch (LibraryException libEx)
            {
                _logger.LogWarning(libEx, "LibraryException during PDF/E compliance check: {Message} (Code: {ErrorCode})", libEx.Message, libEx.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking PDF/E compliance");
            }

            try
            {
                var outputIntents = doc.Root.Get("OutputIntents") as PDFArray;
                if (outputIntents != null && Enumerable.Range(0, outputIntents.Length).Any(i => outputIntents.Get(i) is PDFDict intent && intent.Contains("S") && intent.Get("S").ToString().Contains("GTS_PDFX")))
                    response.PdfxClaim = true;
            }
            catch (LibraryException libEx)
            {
                _logger.LogWarning(libEx, "LibraryException during PDF/X compliance check: {Message} (Code: {ErrorCode})", libEx.Message, libEx.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking PDF/X compliance");
            }

            response.Permissions = GetPermissions(doc);

            response.RestrictPermissionsSet = HasRestrictedPermissions(doc);

            // ImageOnly starts true and is cleared by the first Text element found on any page;
            // for example, a scan with a text layer on page 5 reports false.
            response.ImageOnly = true; 
            bool hasErrorGettingContent = false;
            
            for (int pageIndex = 0; pageIndex < doc.NumPages; pageIndex++)
            {
                // After the first page whose content cannot be read, the scan stops, and ImageOnly
                // keeps its value from the earlier pages, still true if none of them had text.
                if (hasErrorGettingContent) break;
                
                try
                {
                    using var page = doc.GetPage(pageIndex);
                    var content = page.Content;

                    for (int elementIndex = 0; elementIndex < content.NumElements; elementIndex++)
                    {
                        var element = content.GetElement(elementIndex);
                        if (element is Text)
                        {
                            response.ImageOnly = false;
                            // The break ends only this page's element loop, so later pages are
                            // still opened.
                            break;
                        }
                    }
                }
                catch (LibraryException libEx)
                {
                    hasErrorGettingContent = true;
                    _logger.LogWarning(libEx, "LibraryException during page content check: {Message} (Code: {ErrorCode})", libEx.Message, libEx.ErrorCode);
                    continue;
                }
                catch (Exception ex)
                {
                    hasErrorGettingContent = true;
                    _logger.LogWarning(ex, "Error checking page content");
                    continue;
                }
            }

            // HasAnnotations becomes true at the first page with any annotation, form widgets
            // included.
            response.HasAnnotations = false;
            for (int pageIndex = 0; pageIndex < doc.NumPages; pageIndex++)
            {
                using var page = doc.GetPage(pageIndex);
                if (page.NumAnnotations > 0)
                {
                    response.HasAnnotations = true;
                    break;
                }
            }
 
            // Bookmarks count only when the root exists and has at least one child.
            response.HasBookmarks = doc.BookmarkRoot != null && doc.BookmarkRoot.HasChildren();

            response.ContainsSignature = HasSignatures(doc);
            // These three flags test only whether the named tree exists, not whether it holds
            // entries.
            response.ContainsJavaScript = doc.GetNameTree("JavaScript") != null;
            response.HasNamedDestinations = doc.GetNameTree("Dests") != null;
            response.ContainsEmbeddedFiles = doc.GetNameTree("EmbeddedFiles") != null;
            response.IsLinearized = doc.IsLinearized;
            response.IsOptimized = IsOptimized(doc);
            response.ContainsXfaForms = HasXfaForms(doc);
            response.ContainsAcroForms = HasAcroForms(doc);            
            response.ContainsTransparency = CheckForTransparency(doc);
            response.HasEmbeddedFonts = CheckForEmbeddedFonts(doc);
            response.UsesNonembeddedFonts = CheckForNonembeddedFonts(doc);
            response.IsPdfA = IsPdfA(doc);
            response.HasOpenPassword = IsDocumentEncrypted(doc);
            response.HasCustomMetadata = HasCustomMetadata(doc);

            return response;
        }
        catch (LibraryException libEx)
        {
            // The log records the uploaded name and size, or "(none)" and 0 when no file is
            // attached.
            var attemptedName = request.File?.FileName ?? "(none)";
            var attemptedSize = request.File?.Length ?? 0L;
            _logger.LogError(libEx, "LibraryException during analyze: {FileName} ({FileSize} bytes): {Message} (Code: {Code})", attemptedName, attemptedSize, libEx.Message, libEx.ErrorCode);
            return new PdfAnalysisResponse { Success = false, Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})" };
        }
        catch (Exception ex)
        {
            var attemptedName = request.File?.FileName ?? "(none)";
            var attemptedSize = request.File?.Length ?? 0L;
            _logger.LogError(ex, "Failed to analyze PDF: {FileName} ({FileSize} bytes)", attemptedName, attemptedSize);
            return new PdfAnalysisResponse { Success = false, Message = $"Analysis failed: {ex.Message}" };
        }
        finally
        {
            // Deletes the saved upload on every path; filePath is still null if the method
            // returned or failed before saving.
            CleanupFiles(filePath);
        }
    }
}
