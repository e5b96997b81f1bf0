/*
 * Adds headers and footers, extracts images, resizes pages, converts Office files to PDF and reads
 * or writes TDM reservation metadata, mostly on top of the Datalogics PDF library. The PDF
 * operations share one pattern: copy the upload to disk, take the library lease from
 * DatalogicsLibraryManager, open a Document, change or read it, and turn any exception into a
 * failed response. Headers and footers are drawn as text runs on each page, and image extraction
 * walks page content recursively and zips PNGs. Resizing replaces the page boxes and transforms
 * the existing content to fit, and Office conversion runs headless soffice behind a shared gate
 * and timeout. The TDM helpers write a tdm Reservation and Policy into the XMP packet, read them
 * back with an Info dictionary fallback, and download the referenced policy only after a
 * public-address check.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Datalogics.PDFL;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PdfRestService.Models;
using Path = System.IO.Path;

namespace PdfRestService.Services;

public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
{
    #region Header/Footer & Image Extraction & Page Resizing

    /// <summary>
    /// Fills the placeholders {filename}, {date}, {page} and {total} in each of the six slot
    /// templates for every page, and skips any slot whose text comes out empty, so only the
    /// requested positions are drawn. The changed document is returned as bytes rather than written
    /// back to disk.
    /// </summary>
    public async Task<PdfOperationResponse> AddHeadersFootersAsync(AddHeadersFootersRequest request)
    {
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No PDF file provided." };

        string? pdfPath = null;
        try
        {
            pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);

            // Declared before the Document so it is disposed after it, which keeps the library
            // held while the document and its pages are in use.
            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var doc = new Document(pdfPath);

            var totalPages = doc.NumPages;
            var originalFilename = Path.GetFileNameWithoutExtension(request.File.FileName);
            // The date comes from server local time in day/month/year order, for example
            // 05/03/2025, and is the same on every page.
            var dateStr = DateTime.Now.ToString("dd/MM/yyyy");

            // Replacement is ordinal and case-sensitive, so {Page} is left as typed; the filename
            // is inserted first, so any braces in it that spell a later placeholder are replaced
            // too.
            static string Substitute(string template, string file, string date, int page, int total) =>
                template
                    .Replace("{filename}", file, StringComparison.Ordinal)
                    .Replace("{date}", date, StringComparison.Ordinal)
                    .Replace("{page}", page.ToString(), StringComparison.Ordinal)
                    .Replace("{total}", total.ToString(), StringComparison.Ordinal);

            // A zero or negative font size falls back to 10 points. A StartPage below 1 starts at
            // page 1, and one beyond the page count draws nothing and returns the document
            // unchanged.
            var fontSize = request.FontSize <= 0 ? 10.0 : request.FontSize;
            var start = Math.Max(1, request.StartPage);

            var font = new Font(
                string.IsNullOrWhiteSpace(request.FontName) ? "Helvetica" : request.FontName,
                FontCreateFlags.Embedded);
            // One embedded font and one black fill are shared by every run on every page.
            var brush = new GraphicState { FillColor = new Color(0, 0, 0) };

            for (int i = start - 1; i < totalPages; i++)
            {
                using var page = doc.GetPage(i);
                var pageRect = page.CropBox;
                int pageNumber = i + 1;

                // Y values are text baselines in page space: headers sit MarginTop below the top
                // of the crop box and footers sit MarginBottom above its bottom, so a crop box
                // from 0 to 792 with MarginTop 36 puts the header baseline at 756.
                var rows = new (string Text, string Align, double Y)[]
                {
                    (Substitute(request.HeaderLeft,   originalFilename, dateStr, pageNumber, totalPages), "left",   pageRect.Bottom + pageRect.Height - request.MarginTop),
                    (Substitute(request.HeaderCenter, originalFilename, dateStr, pageNumber, totalPages), "center", pageRect.Bottom + pageRect.Height - request.MarginTop),
                    (Substitute(request.HeaderRight,  originalFilename, dateStr, pageNumber, totalPages), "right",  pageRect.Bottom + pageRect.Height - request.MarginTop),
                    (Substitute(request.FooterLeft,   originalFilename, dateStr, pageNumber, totalPages), "left",   pageRect.Bottom + request.MarginBottom),
                    (Substitute(request.FooterCenter, originalFilename, dateStr, pageNumber, totalPages), "center", pageRect.Bottom + request.MarginBottom),
                    (Substitute(request.FooterRight,  originalFilename, dateStr, pageNumber, totalPages), "right",  pageRect.Bottom + request.MarginBottom),
                };

                foreach (var (text, align, y) in rows)
                {
                    if (string.IsNullOrEmpty(text)) continue;

                    var textWidth = font.MeasureTextWidth(text, fontSize);
                    // Centered text ignores both side margins: on a 612-wide box starting at 0, a
                    // string 100 wide gets x = 306 - 50 = 256. Right-aligned text ends MarginRight
                    // from the right edge, so with a margin of 36 it starts at 612 - 36 - 100 =
                    // 476.
                    double x = align switch
                    {
                        "center" => pageRect.Left + (pageRect.Width / 2) - (textWidth / 2),
                        "right" => pageRect.Left + pageRect.Width - request.MarginRight - textWidth,
                        _ => pageRect.Left + request.MarginLeft,
                    };

                    var textElem = new Text();
                    // The matrix scales glyph space by the font size and moves the run's origin to
                    // (x, y).
                    var txtMatrix = new Matrix(fontSize, 0, 0, fontSize, x, y);
                    textElem.AddRun(new TextRun(text, font, brush, new TextState(), txtMatrix));
                    page.Content.AddElement(textElem);
                }

                // Regenerates the page content so the elements added above are part of the page
                // when the document is saved.
                page.UpdateContent();
            }

            using var ms = new MemoryStream();
            doc.Save(SaveFlags.Full, ms);

            return new PdfOperationResponse
            {
                Success = true,
                Message = "Headers and footers added successfully.",
                FileContent = ms.ToArray()
            };
        }
        catch (LibraryException libEx)
        {
            _logger.LogError(libEx, "Library error adding headers/footers: {Message} (Code: {Code})",
                libEx.Message, libEx.ErrorCode);
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error adding headers/footers");
            return new PdfOperationResponse
            {
                Success = false,
                Message = "Failed to add headers and footers: " + ex.Message
            };
        }
        finally
        {
            // Runs on success and on failure; if saving the upload failed, pdfPath is still null
            // and an empty path is passed instead.
            CleanupFiles(new[] { pdfPath ?? string.Empty });
        }
    }

    // Writes every image element of the content out as a standalone PNG file.
    // Nested content (e.g. inside a Form XObject) is searched recursively as well.
    private void SaveEmbeddedImages(Content content, string dir, string baseName, int pageNumber,
        ref int perPageIndex, ref int totalImages, ImageSaveParams saveParams)
    {
        // perPageIndex and totalImages are passed by ref, so numbering continues through nested
        // forms. The second image on page 3 is named images_p3_img2.png even if it sits inside a
        // form, and totalImages keeps counting across pages.
        for (int i = 0; i < content.NumElements; i++)
        {
            var element = content.GetElement(i);
            if (element is Image image)
            {
                perPageIndex++;
                var imagePath = Path.Combine(dir, $"{baseName}_p{pageNumber}_img{perPageIndex}.png");
                image.Save(imagePath, ImageType.PNG, saveParams);
                totalImages++;
            }
            else if (element is Form form)
            {
                // Recursion enters the form's own content each time the form element appears, so a
                // form drawn twice on one page yields its images twice.
                SaveEmbeddedImages(form.Content, dir, baseName, pageNumber, ref perPageIndex, ref totalImages, saveParams);
            }
        }
    }

    /// <summary>
    /// Exports only image objects embedded in the content, each as a FLATE-compressed PNG, into a
    /// per-call directory that is then zipped. The zip path is returned for the caller to read and
    /// remove; only the working directory is deleted here.
    /// </summary>
    public async Task<ExtractImagesResponse> ExtractImagesAsync(ExtractImagesRequest request)
    {
        if (request.File == null)
            return new ExtractImagesResponse
            {
                Success = false,
                Message = "No PDF file provided.",
                FilePath = string.Empty,
            };

        string? pdfPath = null;
        // The directory is created before the try so the finally can remove it after any outcome.
        var workingDir = Path.Combine(_tempDirectory, "extracted", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDir);
        try
        {
            pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);

            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var doc = new Document(pdfPath);

            // Missing bounds mean the whole document. Bounds are clamped to 1..NumPages, and a
            // start after the end runs no pages and ends in the no-images response.
            var startPage = Math.Max(1, request.StartPage ?? 1);
            var endPage = Math.Min(doc.NumPages, request.EndPage ?? doc.NumPages);

            var saveParams = new ImageSaveParams { Compression = CompressionCode.FLATE };
            // Image file names drop any extension from the requested name: an OutputFileName of
            // scans.zip gives scans_p1_img1.png, and a blank or missing name gives images.
            var baseName = Path.GetFileNameWithoutExtension(request.OutputFileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(baseName)) baseName = "images";

            int totalImages = 0;
            for (int p = startPage; p <= endPage; p++)
            {
                using var page = doc.GetPage(p - 1);
                int perPageIndex = 0;
                SaveEmbeddedImages(page.Content, workingDir, baseName, p, ref perPageIndex, ref totalImages, saveParams);
            }

            // A range without image objects is reported as a failure rather than as an empty zip.
            if (totalImages == 0)
            {
                return new ExtractImagesResponse
                {
                    Success = false,
                    Message = $"No embedded images were found in pages {startPage}-{endPage}. " +
                              "This tool extracts the image objects embedded in the PDF; it does not rasterize whole pages.",
                    FilePath = string.Empty,
                };
            }

            // Path.GetFileName drops any directory part of the requested name, and a name without
            // .zip gets it appended, so scans becomes scans.zip.
            var requestedName = Path.GetFileName(request.OutputFileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(requestedName)) requestedName = "images.zip";
            var zipName = requestedName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? requestedName : requestedName + ".zip";
            // The GUID prefix keeps two calls with the same name from sharing one zip.
            var zipPath = Path.Combine(_tempDirectory, $"{Guid.NewGuid():N}_{zipName}");
            // ZipFile.CreateFromDirectory throws if the destination exists, so any file already at
            // this path is removed first.
            if (File.Exists(zipPath)) File.Delete(zipPath);
            System.IO.Compression.ZipFile.CreateFromDirectory(workingDir, zipPath);

            return new ExtractImagesResponse
            {
                Success = true,
                Message = $"Extracted {totalImages} image(s) from pages {startPage}-{endPage}.",
                FilePath = zipPath,
            };
        }
        catch (LibraryException libEx)
        {
            _logger.LogError(libEx, "Library error while extracting images: {Message} (Code: {Code})",
                libEx.Message, libEx.ErrorCode);
            return new ExtractImagesResponse
            {
                Success = false,
                Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})",
                FilePath = string.Empty,
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while extracting images");
            return new ExtractImagesResponse
            {
                Success = false,
                Message = "Failed to extract images: " + ex.Message,
                FilePath = string.Empty,
            };
        }
        finally
        {
            // The zip is written to the temp directory, not the working directory, so deleting the
            // working directory leaves the returned file in place; a failed delete is only logged.
            CleanupFiles(new[] { pdfPath ?? string.Empty });
            try
            {
                if (Directory.Exists(workingDir)) Directory.Delete(workingDir, recursive: true);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete extracted images directory {Dir}", workingDir);
            }
        }
    }

    /// <summary>
    /// Pages listed in PagesToResize are 1-based, and an empty or missing list means every page.
    /// Numbers outside 1..NumPages are skipped, and a repeated number is processed again without
    /// effect, because the box then already matches the target and every scaling mode yields scale
    /// 1 and no offset.
    /// </summary>
    public async Task<PdfOperationResponse> ResizePageAsync(ResizePageRequest request)
    {
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No PDF file provided." };

        string? pdfPath = null;
        try
        {
            pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);

            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var doc = new Document(pdfPath);

            var (targetWidth, targetHeight) = NormalizeResizeDimensions(
                request.Width, request.Height, request.Orientation);
            var pagesToResize = request.PagesToResize != null && request.PagesToResize.Count > 0
                ? request.PagesToResize
                : Enumerable.Range(1, doc.NumPages).ToList();
            // All resized pages share this one box anchored at the origin, used as both MediaBox
            // and CropBox.
            var newMediaBox = new Rect(0, 0, targetWidth, targetHeight);

            foreach (var p in pagesToResize)
            {
                if (p <= 0 || p > doc.NumPages) continue;

                using var page = doc.GetPage(p - 1);
                var oldRect = page.MediaBox;

                double scaleX = 1.0, scaleY = 1.0;

                // A missing or unrecognised ContentScaling keeps scale 1, so the content keeps its
                // size and is only centered on the new page.
                switch (request.ContentScaling)
                {
                    case "PreserveLeftRightMargins":
                        scaleX = targetWidth / oldRect.Width;
                        scaleY = scaleX;
                        break;
                    case "PreserveTopBottomMargins":
                        scaleY = targetHeight / oldRect.Height;
                        scaleX = scaleY;
                        break;
                    // The desktop catalog names this case Fit.
                    case "Fit":
                    case "ScaleProportionally":
                        // The smaller ratio keeps all content visible: Letter 612x792 into A4
                        // 595x842 gives min(0.972, 1.063) = 0.972, so the content becomes 595 wide
                        // and about 770 high.
                        scaleX = scaleY = Math.Min(targetWidth / oldRect.Width, targetHeight / oldRect.Height);
                        break;
                    // The desktop catalog's Fill: the larger of the two margin-preserving scales,
                    // so the content covers the new page.
                    case "Fill":
                        scaleX = scaleY = Math.Max(targetWidth / oldRect.Width, targetHeight / oldRect.Height);
                        break;
                }

                var scaledWidth = oldRect.Width * scaleX;
                var scaledHeight = oldRect.Height * scaleY;
                // Centers the scaled box on the new page and cancels the old box origin: in the
                // Letter-to-A4 case above, with the old box at the origin, translateX = 0 and
                // translateY = (842 - 770) / 2 = 36.
                var translateX = ((targetWidth - scaledWidth) / 2.0) - (oldRect.Left * scaleX);
                var translateY = ((targetHeight - scaledHeight) / 2.0) - (oldRect.Bottom * scaleY);

                // The transform is skipped only when it would be the identity, so pages that
                // already fit keep their content untouched.
                if (scaleX != 1.0 || scaleY != 1.0 || translateX != 0.0 || translateY != 0.0)
                {
                    TransformPageContent(page, new Matrix().Scale(scaleX, scaleY).Translate(translateX, translateY));
                }

                // Both boxes are replaced, so any earlier crop region on the page is not kept.
                page.MediaBox = newMediaBox;
                page.CropBox = newMediaBox;
            }

            using var ms = new MemoryStream();
            doc.Save(SaveFlags.Full, ms);

            return new PdfOperationResponse
            {
                Success = true,
                Message = "Pages resized successfully.",
                FileContent = ms.ToArray()
            };
        }
        catch (LibraryException libEx)
        {
            _logger.LogError(libEx, "Library error while resizing pages: {Message} (Code: {Code})",
                libEx.Message, libEx.ErrorCode);
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while resizing pages");
            return new PdfOperationResponse
            {
                Success = false,
                Message = "Failed to resize pages: " + ex.Message
            };
        }
        finally
        {
            CleanupFiles(new[] { pdfPath ?? string.Empty });
        }
    }

   #endregion

    #region Office → PDF (LibreOffice)

    /// <summary>
    /// Converts a file already on disk with headless LibreOffice and returns the path of the
    /// produced PDF inside a per-call working directory, which is left in place for the caller. It
    /// throws rather than returning a failure response: InvalidOperationException when conversions
    /// are disabled, the process fails to start or it exits non-zero, FileNotFoundException when no
    /// PDF appears, and TimeoutException on timeout or cancellation.
    /// </summary>
    public async Task<string> ConvertToPdfAsync(string srcPath, CancellationToken ct = default)
    {
        if (OfficeToPdfConversionsDisabled)
            throw new InvalidOperationException("Office to PDF conversions are temporarily disabled.");

        if (string.IsNullOrWhiteSpace(srcPath))
            throw new ArgumentException("Source path cannot be empty", nameof(srcPath));

        var workingDir = Path.Combine(_tempDirectory, "OfficeConversions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDir);

        // The linked token fires on whichever comes first, the caller's cancellation or
        // OfficeConversionTimeout, and is used both while waiting at the gate and while waiting
        // for the process.
        using var timeoutCts = new CancellationTokenSource(OfficeConversionTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        // LibreOffice profile directory (must be a file:// URI on Linux)
        var profileDir = Path.Combine(Path.GetTempPath(), "PdfRestService", "LibreOfficeProfile");
        // The profile directory has a fixed path and is reused by every conversion; backslashes
        // become forward slashes so a Windows path still forms a file URI.
        Directory.CreateDirectory(profileDir);
        var profileUri = $"file:///{profileDir.Replace('\\', '/')}";

        var psi = new ProcessStartInfo("soffice")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDir
        };
        // ArgumentList passes each item as a separate argument, so paths containing spaces need no
        // quoting.
        psi.ArgumentList.Add("--headless");
        // Without Writer as the start module, LibreOffice imports HTML as a web page and its PDF
        // loses the first paragraph behind a blank first page; other formats keep their own module.
        psi.ArgumentList.Add("--writer");
        psi.ArgumentList.Add($"-env:UserInstallation={profileUri}");
        psi.ArgumentList.Add("--convert-to");
        psi.ArgumentList.Add("pdf");
        psi.ArgumentList.Add("--outdir");
        psi.ArgumentList.Add(workingDir);
        psi.ArgumentList.Add(srcPath);

        // The gate is taken before the try, so cancellation while waiting surfaces as
        // OperationCanceledException rather than TimeoutException, and the Release in the finally
        // runs only after the gate was actually taken.
        await _officeConversionGate.WaitAsync(linkedCts.Token);
        string? pdf = null;
        try
        {
            using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var stdOut = new System.Text.StringBuilder();
            var stdErr = new System.Text.StringBuilder();

            process.OutputDataReceived += (_, e) => { if (e.Data is not null) stdOut.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stdErr.AppendLine(e.Data); };

            if (!process.Start())
                throw new InvalidOperationException("Failed to start LibreOffice conversion process.");

            // Both redirected streams are read asynchronously so LibreOffice cannot stall on a
            // full pipe; the stderr text feeds the failure message.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // A timed-out or cancelled LibreOffice is ended with its children, so it no longer holds
            // the shared profile that later conversions need.
            try { await process.WaitForExitAsync(linkedCts.Token); }
            catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }

            if (process.ExitCode != 0)
                throw new InvalidOperationException(
                    $"LibreOffice conversion failed with exit code {process.ExitCode}: {stdErr.ToString().Trim()}");

            // The working directory is unique to this call, so it normally holds the single
            // output; if there are several, the most recently written .pdf is taken.
            pdf = Directory.EnumerateFiles(workingDir, "*.pdf")
                               .OrderByDescending(File.GetLastWriteTimeUtc)
                               .FirstOrDefault();

            if (pdf is null)
                throw new FileNotFoundException("LibreOffice did not produce a PDF output.");

            return pdf;
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and the timeout both arrive here and are reported the same way,
            // as a timeout.
            throw new TimeoutException($"LibreOffice conversion exceeded {OfficeConversionTimeout.TotalSeconds:N0}s timeout.");
        }
        finally
        {
            _officeConversionGate.Release();
            // Without a PDF to hand back, nothing in the working directory is read again: a failed,
            // timed-out or empty conversion removes it with any partial output.
            if (pdf is null)
            {
                try { Directory.Delete(workingDir, recursive: true); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete Office conversion directory {Dir}", workingDir); }
            }
        }
    }

    #endregion

    #region TDM REP metadata helpers

    /// <summary>
    /// A rejected URL throws before the try and is not logged here. Any failure during the
    /// download, a non-success status or a body that deserializes to null is logged and then
    /// rethrown unchanged.
    /// </summary>
    public async Task<TdmPolicy?> FetchTdmPolicyAsync(string policyUrl)
    {
        if (string.IsNullOrWhiteSpace(policyUrl))
            throw new ArgumentException("Policy URL cannot be empty", nameof(policyUrl));

        // The policy URL comes straight out of PDF metadata, so it must not be
        // trusted to point at an internal or private address (SSRF guard).
        var urlAllowed = UrlSafetyValidator.TryParseHttpUrl(policyUrl, out var policyUri)
            && policyUri is not null
            && await UrlSafetyValidator.IsPubliclyRoutableHttpUrlAsync(policyUri);
        if (!urlAllowed)
            throw new InvalidOperationException(
                "The TDM policy URL is not allowed; it must be a public http or https address.");

        try
        {
            // The request goes through the client registered under
            // UrlSafetyValidator.SafeFetchClientName and uses the Uri that passed validation
            // rather than the raw string.
            var client = _httpClientFactory.CreateClient(UrlSafetyValidator.SafeFetchClientName);
            using var response = await client.GetAsync(policyUri);
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            // JsonConvert returns null for an empty body or a literal null, which is turned into
            // an exception below.
            var policy = JsonConvert.DeserializeObject<TdmPolicy>(json);
            return policy ?? throw new InvalidOperationException("Policy document was empty or invalid.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch TDM policy from {Url}", policyUrl);
            throw;
        }
    }

    /// <summary>
    /// Overwrites Title and Author only when a non-blank value is supplied and writes the TDM
    /// fields into the XMP packet. The response's Metadata repeats the requested values rather than
    /// reading them back from the saved file.
    /// </summary>
    public async Task<PdfTDMOperationResponse> AddTdmRepMetadataAsync(TdmRepRequest request)
    {
        if (request.File == null)
            return new PdfTDMOperationResponse { Success = false, Message = "No PDF file provided." };

        string? pdfPath = null;
        try
        {
            pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);

            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var document = new Document(pdfPath);

            if (!string.IsNullOrWhiteSpace(request.DocumentTitle))
                document.Title = request.DocumentTitle;
            if (!string.IsNullOrWhiteSpace(request.DocumentAuthor))
                document.Author = request.DocumentAuthor;

            // ReserveTdmRights is stored as 1 or 0; a blank PolicyUrl leaves no Policy entry, and
            // any earlier one is removed.
            var updatedXmp = UpsertTdmRepXmp(
                existingXmp: document.XMPMetadata,
                reserve: request.ReserveTdmRights,
                policyUrl: request.PolicyUrl);

            document.XMPMetadata = updatedXmp;

            using var ms = new MemoryStream();
            document.Save(SaveFlags.Full, ms);

            return new PdfTDMOperationResponse
            {
                Success = true,
                Message = "TDM metadata applied successfully.",
                FileContent = ms.ToArray(),
                Metadata = new TdmRepMetadata
                {
                    Reservation = request.ReserveTdmRights,
                    PolicyUrl = request.PolicyUrl
                }
            };
        }
        catch (LibraryException libEx)
        {
            _logger.LogError(libEx, "Library error while applying TDM metadata: {Message} (Code: {Code})",
                libEx.Message, libEx.ErrorCode);
            return new PdfTDMOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while applying TDM metadata");
            return new PdfTDMOperationResponse
            {
                Success = false,
                Message = "Failed to apply TDM metadata: " + ex.Message
            };
        }
        finally
        {
            CleanupFiles(new[] { pdfPath ?? string.Empty });
        }
    }

    /// <summary>
    /// XMP values take precedence; TdmReservation and TdmPolicyUrl are read from the Info
    /// dictionary only when ReadTdmRepXmp finds nothing. A failed policy download only logs a
    /// warning, so the response still succeeds, with Policy left unset.
    /// </summary>
    public async Task<TdmRepExtractionResponse> ExtractTdmRepMetadataAsync(IFormFile file)
    {
        if (file == null)
            return new TdmRepExtractionResponse { Success = false, Message = "No PDF file provided." };

        string? pdfPath = null;
        try
        {
            pdfPath = await SaveFileToDisk(file, _uploadDirectory);

            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var document = new Document(pdfPath);

            bool reserve = false;
            string? policyUrl = null;

            var (found, storedReserve, storedPolicy) = ReadTdmRepXmp(document.XMPMetadata);
            if (found)
            {
                reserve = storedReserve;
                policyUrl = storedPolicy;
            }
            else if (document.InfoDict is PDFDict info)
            {
                // bool.TryParse accepts true or false in any letter case; any other text, such as
                // 1, leaves reserve false.
                if (info.Get("TdmReservation") is PDFString reservationValue)
                    bool.TryParse(reservationValue.Value, out reserve);

                if (info.Get("TdmPolicyUrl") is PDFString policyValue)
                    policyUrl = policyValue.Value;
            }

            // Reports found when the XMP held TDM data, or when the Info dictionary gave a
            // reservation of true or any policy URL.
            var response = new TdmRepExtractionResponse
            {
                Success = true,
                HasTdmReservation = reserve,
                PolicyUrl = policyUrl,
                Message = found || reserve || policyUrl != null ? "TDM metadata found." : "No TDM metadata found."
            };

            if (!string.IsNullOrWhiteSpace(policyUrl))
            {
                try
                {
                    response.Policy = await FetchTdmPolicyAsync(policyUrl);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to download policy document from {Url}", policyUrl);
                }
            }

            return response;
        }
        catch (LibraryException libEx)
        {
            _logger.LogError(libEx, "Library error while extracting TDM metadata: {Message} (Code: {Code})",
                libEx.Message, libEx.ErrorCode);
            return new TdmRepExtractionResponse
            {
                Success = false,
                Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while extracting TDM metadata");
            return new TdmRepExtractionResponse
            {
                Success = false,
                Message = "Failed to extract metadata: " + ex.Message
            };
        }
        finally
        {
            CleanupFiles(new[] { pdfPath ?? string.Empty });
        }
    }

    /// <summary>
    /// Removes every tdm Reservation and Policy, whether element or attribute, from all
    /// rdf:Description nodes and then writes fresh values on the first Description. RDF, xmpmeta
    /// and Description are created as needed, and the result is wrapped in xpacket processing
    /// instructions.
    /// </summary>
    private static string UpsertTdmRepXmp(string? existingXmp, bool reserve, string? policyUrl)
    {
        var cleanedXmp = StripXpacket(existingXmp);
        XElement rdf;

        if (string.IsNullOrWhiteSpace(cleanedXmp))
        {
            rdf = new XElement(RdfNs + "RDF");
            var metaElem = new XElement(XmpMetaNs + "xmpmeta",
                new XAttribute(XNamespace.Xmlns + "x", XmpMetaNs.NamespaceName),
                rdf);
            // Placing rdf inside a new document gives it a non-null Document, which the final
            // serialization depends on.
            var docStandAlone = new XDocument(metaElem);
        }
        else
        {
            XDocument xdoc;
            // XMP that fails to parse is replaced by an empty document, so the packet is rebuilt
            // from scratch.
            try { xdoc = XDocument.Parse(cleanedXmp); }
            catch { xdoc = new XDocument(); }

            rdf = xdoc.Descendants(RdfNs + "RDF").FirstOrDefault() ?? new XElement(RdfNs + "RDF");
            // When parsed XMP has no rdf:RDF, the new RDF gets its own xmpmeta document, and the
            // rest of the parsed XMP does not reach the output.
            if (rdf.Document == null)
            {
                var metaElem = new XElement(XmpMetaNs + "xmpmeta",
                    new XAttribute(XNamespace.Xmlns + "x", XmpMetaNs.NamespaceName),
                    rdf);
                var docStandAlone = new XDocument(metaElem);
            }
        }

        // ToList takes a snapshot of the descriptions before nodes are removed from the tree.
        foreach (var description in rdf.Elements(RdfNs + "Description").ToList())
        {
            description.Elements(TdmNs + "Reservation").Remove();
            description.Elements(TdmNs + "Policy").Remove();

            description.Attributes(TdmNs + "Reservation").Remove();
            description.Attributes(TdmNs + "Policy").Remove();
        }

        var primaryDescription = rdf.Elements(RdfNs + "Description").FirstOrDefault()
                                  ?? AddPrimaryDescription(rdf);

        // Declares the tdm prefix on the chosen Description, unless it is already there, so the
        // added elements serialize with that prefix.
        if (primaryDescription.Attribute(XNamespace.Xmlns + TDM_PREFIX) == null)
            primaryDescription.Add(new XAttribute(XNamespace.Xmlns + TDM_PREFIX, TdmNs.NamespaceName));

        primaryDescription.Add(new XElement(TdmNs + "Reservation", reserve ? "1" : "0"));

        if (!string.IsNullOrWhiteSpace(policyUrl))
        {
            primaryDescription.Add(new XElement(TdmNs + "Policy", policyUrl));
        }

        // Serializes the whole root without indentation, so parsed XMP keeps all of its other
        // properties.
        var output = rdf.Document!.Root!.ToString(SaveOptions.DisableFormatting);
        return $"<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>{output}<?xpacket end=\"w\"?>";
    }

    /// <summary>
    /// Appends a new rdf:Description to rdf and returns it for the TDM values.
    /// </summary>
    private static XElement AddPrimaryDescription(XElement rdf)
    {
        var description = new XElement(RdfNs + "Description", new XAttribute(RdfNs + "about", ""));
        rdf.Add(description);
        return description;
    }

    #endregion
}
