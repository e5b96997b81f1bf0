/*
 * Turns uploaded files into PDFs or edits uploaded PDFs: it combines scanned images into pages,
 * sets the page a PDF opens on, reads or updates the Info fields, strips chosen kinds of content,
 * attaches files and stamps page numbers. Each public method copies its uploads to disk and
 * acquires a DatalogicsLibraryManager lease before opening a Document, saves the result with
 * SaveFlags.Full into memory and returns the bytes in a response object. Library errors and other
 * exceptions are logged and turned into a failure response instead of being thrown. Temporary
 * files and folders are removed in finally blocks.
 */
using System.Xml.Linq;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PdfRestService.Models;
using Datalogics.PDFL;
using Microsoft.Extensions.Http;
using System.Security.Cryptography.Pkcs;
using Microsoft.AspNetCore.Http;
using Path = System.IO.Path;

namespace PdfRestService.Services;

public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
{
    #region Scan to PDF

    /// <summary>Combine scanned page images into a PDF, with page-size, margin, and optional OCR choices.</summary>
    public async Task<ConvertJpegToPdfResponse> ScanToPdfAsync(ScanToPdfRequest request)
    {
        // A null or empty image list returns a failure response before any folder is created, so
        // the cleanup in finally is never reached in that case.
        if (request.ImageFiles == null || request.ImageFiles.Count == 0)
        {
            return new ConvertJpegToPdfResponse { Success = false, Message = "No image files were provided." };
        }

        // A fresh GUID folder per request keeps concurrent scans apart, and the finally block
        // below deletes the whole folder whether conversion succeeds or fails.
        string workingDir = Path.Combine(_tempDirectory, "scan2pdf", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDir);

        try
        {
            var imagePaths = new List<string>();
            for (int i = 0; i < request.ImageFiles.Count; i++)
            {
                var file = request.ImageFiles[i];
                // The page_{i}_ prefix keeps two uploads with the same name from overwriting each
                // other, and Path.GetFileName drops any directory part of the upload name, so
                // "a/b.jpg" at index 2 becomes "page_2_b.jpg".
                string imagePath = Path.Combine(workingDir, $"page_{i}_{Path.GetFileName(file.FileName)}");
                await using (var fs = new FileStream(imagePath, FileMode.Create, FileAccess.Write, FileShare.None)) await file.CopyToAsync(fs);
                imagePaths.Add(imagePath);
            }

            // Request values are copied into locals so the Task.Run lambda below closes over plain
            // values, not over the request object.
            string pageSize = request.PageSize;
            string orientation = request.Orientation;
            string marginSize = request.MarginSize;
            bool applyOcr = request.ApplyOcr;

            // The library calls are synchronous, so the whole build runs on a pool thread, and the
            // lease is taken inside the lambda so the thread doing the work is the one that holds
            // it.
            byte[] pdfBytes = await Task.Run(() =>
            {
                using var _lease = DatalogicsLibraryManager.Instance.Acquire();
                using var document = new Document();

                // The "SameAsImage" check ignores case; in that mode each page takes its size from
                // its own image and the fixed size from ResolvePageSize is not used for it.
                bool sameAsImage = string.Equals(pageSize, "SameAsImage", StringComparison.OrdinalIgnoreCase);
                var (widthPts, heightPts) = ResolvePageSize(pageSize);
                // Landscape only swaps width and height when the page is taller than wide, so a
                // size that is already wide is never turned back to portrait.
                if (string.Equals(orientation, "Landscape", StringComparison.OrdinalIgnoreCase) && heightPts > widthPts)
                {
                    (widthPts, heightPts) = (heightPts, widthPts);
                }

                for (int i = 0; i < imagePaths.Count; i++)
                {
                    double pageW, pageH, margin;
                    if (sameAsImage)
                    {
                        // Each page is sized to its image at its embedded resolution (in points).
                        using var sizeProbe = System.Drawing.Image.FromFile(imagePaths[i]);
                        // Pixels divided by dots per inch, times 72, gives points; a 2550 by 3300
                        // pixel scan at 300 dpi becomes a 612 by 792 point page.
                        pageW = sizeProbe.Width * 72.0 / sizeProbe.HorizontalResolution;
                        pageH = sizeProbe.Height * 72.0 / sizeProbe.VerticalResolution;
                        margin = 0;
                    }
                    else
                    {
                        pageW = widthPts;
                        pageH = heightPts;
                        // The margin applies only to fixed-size pages; SameAsImage pages get a
                        // margin of zero so the image fills the page exactly.
                        margin = ResolveMargin(marginSize);
                    }

                    var rect = new Rect(0, 0, pageW, pageH);
                    // The index passed is the current last page index, so each new page follows
                    // the one made for the previous image and pages keep upload order.
                    using var page = document.CreatePage(document.NumPages - 1, rect);

                    using var image = new Image(imagePaths[i], document);

                    // Derive the image's dimensions from its matrix.
                    double availW = Math.Max(1, pageW - margin * 2);
                    // Math.Max keeps the available area at least one point when margins are as
                    // large as the page, so the scale below stays positive.
                    double availH = Math.Max(1, pageH - margin * 2);
                    // For a 595 by 842 page with a 36 point margin the area is 523 by 770; a 612
                    // by 792 image gives scaleX 0.855 and scaleY 0.972, and the smaller one wins
                    // so the whole image fits.
                    double scaleX = availW / image.Matrix.A;
                    double scaleY = availH / image.Matrix.D;
                    double fitScale = Math.Min(scaleX, scaleY);
                    fitScale = Math.Min(fitScale, 1.0); // don't upscale

                    // In that example the placed size is about 523 by 677 points, while an image
                    // smaller than the area keeps its own size because fitScale is capped at 1.
                    double placedW = image.Matrix.A * fitScale;
                    double placedH = image.Matrix.D * fitScale;
                    // Centering uses the scaled size, so the example is offset by 36 horizontally
                    // and about 83 vertically, leaving equal space on both sides.
                    double dx = (pageW - placedW) / 2.0;
                    double dy = (pageH - placedH) / 2.0;

                    // When no shrinking is needed the Scale call is skipped and only the centering
                    // translation is applied.
                    if (fitScale != 1.0)
                    {
                        image.Scale(fitScale, fitScale);
                    }
                    image.Translate(dx, dy);

                    page.Content.AddElement(image);
                    // UpdateContent is called after each AddElement so the new image is written
                    // into that page's content before the next page is created.
                    page.UpdateContent();
                }

                using var ms = new MemoryStream();
                // The whole document is saved to memory inside the lambda, so only the byte array
                // leaves the leased section.
                document.Save(SaveFlags.Full, ms);
                return ms.ToArray();
            });

            // Optional in-place OCR (text layer over the scan), via the out-of-process worker.
            if (applyOcr)
            {
                // Two separate GUID names keep the worker's input and output apart from other
                // requests in the shared upload folder.
                string scanTemp = Path.Combine(_uploadDirectory, $"{Guid.NewGuid():N}_scan.pdf");
                string scanOut = Path.Combine(_uploadDirectory, $"{Guid.NewGuid():N}_scan_ocr.pdf");
                try
                {
                    await File.WriteAllBytesAsync(scanTemp, pdfBytes);
                    var ocrResult = await ConversionWorker.RunAsync(OfficeConversionKind.Ocr, scanTemp, scanOut,
                        TimeSpan.FromMinutes(10), _logger, CancellationToken.None, "English");
                    // If the worker fails, times out or writes no output, the PDF built above is
                    // returned unchanged, so OCR trouble never makes the request fail.
                    if (ocrResult.Success && File.Exists(scanOut))
                    {
                        pdfBytes = await File.ReadAllBytesAsync(scanOut);
                    }
                    else
                    {
                        _logger.LogWarning("Scan-to-PDF OCR did not complete (crashed={Crashed}, timedOut={TimedOut}); returning the PDF without a text layer",
                            ocrResult.Crashed, ocrResult.TimedOut);
                    }
                }
                finally { CleanupFiles(scanTemp, scanOut); }
            }

            // Path.GetFileName strips directories, a blank name falls back to "converted.pdf", and
            // ".pdf" is added only when missing, so "report" becomes "report.pdf" and "scan.PDF"
            // is kept.
            string sanitized = Path.GetFileName(request.OutputFileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(sanitized)) sanitized = "converted.pdf";
            string outputFileName = sanitized.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? sanitized : sanitized + ".pdf";
            // The GUID prefix keeps two requests with the same name from writing the same file.
            string finalPath = Path.Combine(_tempDirectory, $"{Guid.NewGuid():N}_{outputFileName}");
            await File.WriteAllBytesAsync(finalPath, pdfBytes);

            // The saved copy in the temp folder is left in place for the caller, whose path is
            // returned next to the same bytes.
            return new ConvertJpegToPdfResponse
            {
                Success = true,
                Message = $"Successfully created PDF with {request.ImageFiles.Count} page(s).",
                FilePath = finalPath,
                FileContent = pdfBytes
            };
        }
        catch (LibraryException ex)
        {
            // LibraryException is caught before the general handler so its ErrorCode reaches both
            // the log and the message.
            _logger.LogError(ex, "Error in Scan to PDF: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            return new ConvertJpegToPdfResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error in Scan to PDF");
            return new ConvertJpegToPdfResponse { Success = false, Message = "Conversion failed: " + ex.Message };
        }
        finally
        {
            // A cleanup failure is only logged, so it never replaces the response already returned
            // from try or catch.
            try { if (Directory.Exists(workingDir)) Directory.Delete(workingDir, true); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to clean Scan to PDF directory {Dir}", workingDir); }
        }
    }
    #endregion

    #region Apply Open Options

    /// <summary>Apply PDF open options — initial page layout preferences and which page
    /// the document opens on.</summary>
    public async Task<ApplyOpenOptionsResult> ApplyOpenOptionsAsync(ApplyOpenOptionsRequest request)
    {
        if (request.File == null)
        {
            // A failure here still carries an empty byte array rather than null, as every other
            // failure path of this method does.
            return new ApplyOpenOptionsResult { Success = false, Message = "No PDF file provided.", FileContent = Array.Empty<byte>() };
        }

        string? savedFilePath = null;

        try
        {
            // The upload is written to disk before the lease is taken, so the lease is held only
            // while the document is open.
            savedFilePath = await SaveFileToDisk(request.File, _uploadDirectory);

            // The lease is declared before the document, so the document is disposed first and the
            // lease released after it.
            using var _lease = DatalogicsLibraryManager.Instance.Acquire();
            using var document = new Document(savedFilePath);

            ApplyPageLayoutPreferences(document, request);

            if (request.PageNumber.HasValue && document.NumPages > 0)
            {
                // The requested page is 1-based; clamp it into range.
                int pageIndex = Math.Clamp(request.PageNumber.Value - 1, 0, document.NumPages - 1);
                // Page 0 or a negative number clamps to the first page, and 99 on a ten-page file
                // clamps to index 9, the last page.
                using var targetPage = document.GetPage(pageIndex);
                // The destination fits the page's crop box in the window when the file is opened.
                var destination = new ViewDestination(document, pageIndex, "Fit", targetPage.CropBox, 0);
                var openAction = new GoToAction(destination);
                // Putting OpenAction on the catalog replaces any open action the file already had;
                // with no page number or no pages the existing one stays.
                document.Root.Put("OpenAction", openAction.PDFDict);
            }

            using var outputStream = new MemoryStream();
            // The modified document is saved from memory, and the uploaded copy on disk is deleted
            // in finally.
            document.Save(SaveFlags.Full, outputStream);

            return new ApplyOpenOptionsResult { Success = true, Message = "Open options applied successfully.", FileContent = outputStream.ToArray() };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, "Library error while applying open options: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            return new ApplyOpenOptionsResult { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})", FileContent = Array.Empty<byte>() };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while applying open options");
            return new ApplyOpenOptionsResult { Success = false, Message = "Failed to apply open options: " + ex.Message, FileContent = Array.Empty<byte>() };
        }
        finally
        {
            // If saving the upload failed the path is still null, so an empty string is passed to
            // CleanupFiles.
            CleanupFiles(savedFilePath ?? string.Empty);
        }
    }
    #endregion

    #region PDF Metadata

    /// <summary>
    /// Reads the six Info fields of an uploaded PDF and returns them; the file itself is not
    /// changed or sent back.
    /// </summary>
    public async Task<PdfMetadataResponse> ReadPdfMetadataAsync(PdfMetadataRequest request)
    {
        if (request.File == null)
        {
            return new PdfMetadataResponse { Success = false, Message = "No PDF file provided." };
        }

        string? filePath = null;

        try
        {
            filePath = await SaveFileToDisk(request.File, _uploadDirectory);

            using var _lease = DatalogicsLibraryManager.Instance.Acquire();
            using var document = new Document(filePath);

            // The response is built while the lease and document are still held, before the using
            // declarations dispose them.
            return new PdfMetadataResponse
            {
                Success = true,
                Message = "Metadata retrieved successfully.",
                Title = document.Title,
                Author = document.Author,
                Subject = document.Subject,
                Keywords = document.Keywords,
                Creator = document.Creator,
                Producer = document.Producer
            };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, "Library error while reading metadata: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            return new PdfMetadataResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while reading metadata");
            return new PdfMetadataResponse { Success = false, Message = "Failed to read metadata: " + ex.Message };
        }
        finally
        {
            CleanupFiles(filePath ?? string.Empty);
        }
    }

    /// <summary>
    /// Writes new Info field values into an uploaded PDF and returns the saved bytes.
    /// </summary>
    public async Task<PdfOperationResponse> UpdatePdfMetadataAsync(UpdatePdfMetadataRequest request)
    {
        if (request.File == null)
        {
            return new PdfOperationResponse { Success = false, Message = "No PDF file provided." };
        }

        string? filePath = null;

        try
        {
            filePath = await SaveFileToDisk(request.File, _uploadDirectory);

            using var _lease = DatalogicsLibraryManager.Instance.Acquire();
            using var document = new Document(filePath);

            // Only non-blank values are written, so a null, empty or whitespace field leaves the
            // file's existing value in place; this method cannot clear a field.
            if (!string.IsNullOrWhiteSpace(request.Title)) document.Title = request.Title;
            if (!string.IsNullOrWhiteSpace(request.Author)) document.Author = request.Author;
            if (!string.IsNullOrWhiteSpace(request.Subject)) document.Subject = request.Subject;
            if (!string.IsNullOrWhiteSpace(request.Keywords)) document.Keywords = request.Keywords;
            if (!string.IsNullOrWhiteSpace(request.Creator)) document.Creator = request.Creator;
            if (!string.IsNullOrWhiteSpace(request.Producer)) document.Producer = request.Producer;

            using var outputStream = new MemoryStream();
            // A full save writes the document again with the new Info values.
            document.Save(SaveFlags.Full, outputStream);

            return new PdfOperationResponse { Success = true, Message = "Metadata updated successfully.", FileContent = outputStream.ToArray() };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, "Library error while updating metadata: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while updating metadata");
            return new PdfOperationResponse { Success = false, Message = "Failed to update metadata: " + ex.Message };
        }
        finally
        {
            CleanupFiles(filePath ?? string.Empty);
        }
    }
    #endregion

    #region Sanitize PDF

    /// <summary>Strip document metadata, JavaScript, embedded files, and hidden (optional content) layers from a PDF.</summary>
    public async Task<PdfOperationResponse> SanitizePdfAsync(SanitizePdfRequest request)
    {
        if (request.File == null)
        {
            return new PdfOperationResponse { Success = false, Message = "No PDF file provided." };
        }

        string? filePath = null;

        try
        {
            filePath = await SaveFileToDisk(request.File, _uploadDirectory);

            var removed = new List<string>();
            byte[] sanitizedBytes;

            // A using block, not a declaration, so the lease is released before the response
            // message is built.
            using (DatalogicsLibraryManager.Instance.Acquire())
            {
                using var document = new Document(filePath);
                using var outputStream = new MemoryStream();

                var root = document.Root;
                // The Names dictionary is looked up once and shared by the JavaScript and
                // embedded-file steps; it stays null when the catalog has no Names entry.
                var namesDict = root != null && root.Contains("Names") ? root.Get("Names") as PDFDict : null;

                if (request.RemoveMetadata)
                {
                    // Whether anything existed is checked before clearing, so "document metadata"
                    // is reported only when a field or catalog Metadata entry had content.
                    bool hadDocInfo = !string.IsNullOrEmpty(document.Title) || !string.IsNullOrEmpty(document.Author) ||
                        !string.IsNullOrEmpty(document.Subject) || !string.IsNullOrEmpty(document.Keywords) ||
                        !string.IsNullOrEmpty(document.Creator) || !string.IsNullOrEmpty(document.Producer) ||
                        (root != null && root.Contains("Metadata"));

                    document.Title = "";
                    document.Author = "";
                    document.Subject = "";
                    document.Keywords = "";
                    document.Creator = "";
                    document.Producer = "";
                    if (root != null && root.Contains("Metadata")) root.Remove("Metadata");
                    // Errors from clearing the XMP metadata are swallowed so the other removals
                    // still go through.
                    try { if (!string.IsNullOrEmpty(document.XMPMetadata)) document.XMPMetadata = ""; } catch { }

                    if (hadDocInfo) removed.Add("document metadata");
                }

                if (request.RemoveJavaScript && root != null)
                {
                    bool hadJs = false;
                    // Three places are checked: the document-level JavaScript name tree, the
                    // catalog's additional actions, and the open action.
                    if (namesDict != null && namesDict.Contains("JavaScript")) { namesDict.Remove("JavaScript"); hadJs = true; }
                    if (root.Contains("AA")) { root.Remove("AA"); hadJs = true; }
                    if (root.Contains("OpenAction"))
                    {
                        var openAction = root.Get("OpenAction") as PDFDict;
                        // An open action is removed only when it is a dictionary with a JS entry,
                        // so a plain go-to open action is kept.
                        if (openAction != null && openAction.Contains("JS")) { root.Remove("OpenAction"); hadJs = true; }
                    }
                    if (hadJs) removed.Add("JavaScript");
                }

                if (request.RemoveEmbeddedFiles && root != null)
                {
                    bool hadEmbedded = false;
                    if (namesDict != null && namesDict.Contains("EmbeddedFiles")) { namesDict.Remove("EmbeddedFiles"); hadEmbedded = true; }
                    // Both the EmbeddedFiles name tree and the catalog's associated files array
                    // are removed, and either one counts as a removal.
                    if (root.Contains("AF")) { root.Remove("AF"); hadEmbedded = true; }
                    if (hadEmbedded) removed.Add("embedded files");
                }

                if (request.RemoveHiddenLayers && root != null && root.Contains("OCProperties"))
                {
                    // Removing OCProperties drops the catalog's optional-content definitions.
                    root.Remove("OCProperties");
                    removed.Add("optional-content layers");
                }

                // Rewrite the whole file (not just changed objects) so any orphaned remnant of the
                // removed data is actually dropped from the output.
                document.Save(SaveFlags.Full | SaveFlags.CollectGarbage, outputStream);
                sanitizedBytes = outputStream.ToArray();
            }

            // The list holds only categories that were both requested and present, so selecting
            // everything on a file without them gives the "already clean" message.
            string msg = removed.Count > 0
                ? "PDF sanitized. Removed: " + string.Join(", ", removed) + "."
                : "No removable data was found for the selected options — the file is already clean.";

            return new PdfOperationResponse { Success = true, Message = msg, FileContent = sanitizedBytes };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, "Library error while sanitizing PDF: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            // Unlike the other methods, library and other errors are logged in full but returned
            // as fixed messages without exception text.
            return new PdfOperationResponse { Success = false, Message = "The PDF could not be sanitized. The file may be encrypted or damaged." };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while sanitizing PDF");
            return new PdfOperationResponse { Success = false, Message = "The PDF could not be sanitized. Please check your file and try again." };
        }
        finally
        {
            CleanupFiles(filePath ?? string.Empty);
        }
    }
    #endregion

    #region Embedded Files

    /// <summary>
    /// Builds the <c>/Filespec</c> dictionary for a single file and adds it, under its file
    /// name, to <paramref name="namesArray"/>. The file's bytes are read into a memory buffer
    /// that is added to <paramref name="buffers"/> so it stays open until the document is saved.
    /// </summary>
    private void AppendEmbeddedFile(Document document, string filePath, PDFArray namesArray, List<MemoryStream> buffers)
    {
        // The name is taken from the path alone, so the numbered working folder does not appear in
        // the embedded name.
        var fileName = Path.GetFileName(filePath);
        var bytes = File.ReadAllBytes(filePath);
        var dataStream = new MemoryStream(bytes);
        // The buffer is given to the caller's list rather than disposed here, because the stream
        // built from it is read only when the document is saved.
        buffers.Add(dataStream);

        var embedded = new PDFDict(document, false);
        embedded.Put("Type", new PDFName("EmbeddedFile", document, false));
        // The stream's dictionary is marked Type EmbeddedFile, and the EF dictionary below points
        // to it under F.
        var embeddedStream = new PDFStream(dataStream, document, embedded, new PDFArray(document, false));

        var efDict = new PDFDict(document, false);
        efDict.Put("F", embeddedStream);

        var fileSpec = new PDFDict(document, false);
        fileSpec.Put("Type", new PDFName("Filespec", document, false));
        // Use a literal (ANSI) string for the file name.
        fileSpec.Put("F", new PDFString(fileName, document, false, false));
        // F and UF both carry the same file name as the name-tree key.
        fileSpec.Put("UF", new PDFString(fileName, document, false, false));
        fileSpec.Put("EF", efDict);

        // A name tree's Names array holds key and value in turn, so each file adds two entries:
        // its name, then its file specification.
        namesArray.Add(new PDFString(fileName, document, false, false));
        namesArray.Add(fileSpec);
    }

    public async Task<PdfOperationResponse> AddEmbeddedFilesAsync(AddEmbeddedFilesRequest request)
    {
        // Both the PDF and at least one file to embed are needed; otherwise nothing is written to
        // disk.
        if (request.File == null || request.EmbeddedFiles == null || request.EmbeddedFiles.Count == 0)
        {
            return new PdfOperationResponse { Success = false, Message = "Input PDF and files to embed are required." };
        }

        string? pdfPath = null;
        string workingDir = Path.Combine(_tempDirectory, "embedded", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDir);
        try
        {
            var tempFiles = new List<string>();
            foreach (var embeddedFile in request.EmbeddedFiles)
            {
                // Directory parts are dropped from the upload name. The result is both the working
                // file name and the embedded name. Each upload gets a numbered folder of its own, so
                // a second upload with the same name does not overwrite the first.
                var fileName = Path.GetFileName(embeddedFile.FileName);
                // Folders are numbered 0, 1, 2 by the count of files already saved, so each file's
                // folder is new even when names repeat.
                var uploadDir = Directory.CreateDirectory(Path.Combine(workingDir, tempFiles.Count.ToString())).FullName;
                var targetPath = Path.GetFullPath(Path.Combine(uploadDir, fileName));
                using (var fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await embeddedFile.CopyToAsync(fileStream);
                }
                tempFiles.Add(targetPath);
            }

            // The target PDF is saved after the attachments, so all uploads are on disk before the
            // library is entered.
            pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);

            using (DatalogicsLibraryManager.Instance.Acquire())
            using (var document = new Document(pdfPath))
            {
                var root = document.Root;
                // Each level is fetched or created, so existing attachments are kept and new ones
                // are appended after them.
                var namesDict = root.Get("Names") as PDFDict ?? new PDFDict(document, false);
                var embeddedFilesDict = namesDict.Get("EmbeddedFiles") as PDFDict ?? new PDFDict(document, false);
                var namesArray = embeddedFilesDict.Get("Names") as PDFArray ?? new PDFArray(document, false);

                // Each embedded stream reads from its memory buffer when the document is saved, so the
                // buffers must outlive the save. Collect them here and dispose after the save.
                var streamFiles = new List<MemoryStream>();
                try
                {
                    // Stable (ordinal) name ordering for reproducible output.
                    foreach (var tempFile in tempFiles.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                    {
                        // Files are added in ordinal order of their names, so the same set of
                        // uploads always gives the same entry order.
                        AppendEmbeddedFile(document, tempFile, namesArray, streamFiles);
                    }

                    // Dictionaries made new above are not yet attached, so all three levels are
                    // put back from the inside out before saving.
                    embeddedFilesDict.Put("Names", namesArray);
                    namesDict.Put("EmbeddedFiles", embeddedFilesDict);
                    root.Put("Names", namesDict);

                    using var outputStream = new MemoryStream();
                    document.Save(SaveFlags.Full, outputStream);

                    return new PdfOperationResponse { Success = true, Message = $"Successfully embedded {tempFiles.Count} file(s).", FileContent = outputStream.ToArray() };
                }
                finally
                {
                    // The buffers are disposed only after the save or its failure, and a failing
                    // dispose is ignored so the others are still released.
                    foreach (var ms in streamFiles) { try { ms.Dispose(); } catch { } }
                }
            }
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, "Library error while embedding files: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while embedding files");
            return new PdfOperationResponse { Success = false, Message = "Failed to embed files: " + ex.Message };
        }
        finally
        {
            // Both the uploaded PDF and the whole working folder are removed, and a folder that
            // cannot be deleted is only logged.
            CleanupFiles(pdfPath ?? string.Empty);
            try
            {
                if (Directory.Exists(workingDir)) Directory.Delete(workingDir, true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete embedded files working directory {Dir}", workingDir);
            }
        }
    }
    #endregion

    #region Page numbers

    /// <summary>
    /// Stamps a number onto each page from the starting page to the end and returns the saved
    /// bytes.
    /// </summary>
    public async Task<PdfOperationResponse> AddPageNumbersAsync(AddPageNumbersRequest request)
    {
        if (request.File == null)
        {
            return new PdfOperationResponse { Success = false, Message = "No PDF file provided." };
        }

        string? pdfPath = null;

        try
        {
            pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);

            using (DatalogicsLibraryManager.Instance.Acquire())
            using (var document = new Document(pdfPath))
            {
                // StartingPage is 1-based; clamp to a valid starting index.
                int startIndex = Math.Max(1, request.StartingPage) - 1;
                // Starting page 0 or 1 maps to index 0 and 3 maps to index 2; numbers below 1
                // become 1.
                int number = Math.Max(1, request.StartingNumber);
                string position = request.Position ?? "right";
                string placement = request.Placement ?? "footer";
                // A zero or negative font size falls back to 12 points, and a null position or
                // placement defaults to "right" and "footer".
                double fontSize = request.FontSize <= 0 ? 12 : request.FontSize;

                // Standard font with a black fill.
                var font = new Font("Helvetica", FontCreateFlags.Embedded);
                // The font and fill state are made once and reused for every page's label.
                var fillState = new GraphicState { FillColor = new Color(0.0, 0.0, 0.0) };

                // When the starting index is past the last page the loop does nothing and the file
                // is still saved and reported as a success.
                for (int pageIndex = startIndex; pageIndex < document.NumPages; pageIndex++)
                {
                    using var page = document.GetPage(pageIndex);
                    string label = FormatPageNumber(number, request);

                    // Mirrored positioning for facing pages, by 1-based page parity.
                    string effectivePosition = position;
                    // Only even 1-based pages, index 1, 3 and so on, have left and right swapped;
                    // any other position is kept as given.
                    if (request.FacingPages && ((pageIndex + 1) % 2 == 0))
                    {
                        if (string.Equals(position, "left", StringComparison.OrdinalIgnoreCase))
                        {
                            effectivePosition = "right";
                        }
                        else if (string.Equals(position, "right", StringComparison.OrdinalIgnoreCase))
                        {
                            effectivePosition = "left";
                        }
                    }

                    // The label and font size are passed in so the position can allow for the
                    // text's size on that page.
                    var (xPos, yPos) = CalculatePageNumberPosition(page, effectivePosition, placement, font, fontSize, label);

                    var text = new Text();
                    // Scale the glyphs by the font size and place them at the computed position.
                    var textMatrix = new Matrix(fontSize, 0, 0, fontSize, xPos, yPos);
                    text.AddRun(new TextRun(label, font, fillState, new TextState(), textMatrix));
                    page.Content.AddElement(text);
                    page.UpdateContent();

                    // The counter moves once per stamped page, so starting page 3 with starting
                    // number 1 puts 1 on the third page and 2 on the fourth.
                    number++;
                }

                using var outputStream = new MemoryStream();
                // All pages are changed in memory and saved once after the loop, and the uploaded
                // copy is deleted in finally.
                document.Save(SaveFlags.Full, outputStream);
                return new PdfOperationResponse { Success = true, Message = "Page numbers added successfully.", FileContent = outputStream.ToArray() };
            }
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, "Library error while adding page numbers: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while adding page numbers");
            return new PdfOperationResponse { Success = false, Message = "Failed to add page numbers: " + ex.Message };
        }
        finally
        {
            CleanupFiles(pdfPath ?? string.Empty);
        }
    }
    #endregion
}
