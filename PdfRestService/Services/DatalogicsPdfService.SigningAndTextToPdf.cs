/*
 * Implements several PDF operations on the Datalogics PDF Library: it reads TDM-REP reservation
 * data from an XMP packet, maps page-size and margin names to points, writes viewer open options
 * into the document catalog, formats and positions page-number labels, and detects blank or
 * scanned pages. Its public entry points extract embedded files into a zip, stamp a signature
 * image onto one page, report each page's orientation, and build a PDF from plain text. Each entry
 * point that uses the library first writes its input to disk or builds a new document, then holds
 * `DatalogicsLibraryManager.Instance.Acquire()` for as long as a `Document` is open. Temporary
 * files go under `_tempDirectory` or `_uploadDirectory` and are removed in `finally` blocks where
 * the method cleans up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Datalogics.PDFL;
using PdfRestService.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Path = System.IO.Path;

namespace PdfRestService.Services
{
    public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
    {
        // Pulls the pdf-tdm:Reservation and pdf-tdm:Policy out of a document's XMP
        // packet. Reservation: 1 = rights reserved (DNT), 0 = open. Policy: optional
        // machine-readable policy IRI/URL (TDM-REP machine-assisted reservation).
        private static (bool found, bool reserved, string policy) ReadTdmRepXmp(string xmp)
        {
            // Null or whitespace input comes back from `StripXpacket` unchanged, and this check
            // turns it into "not found" before any parse is attempted.
            string xml = StripXpacket(xmp);
            if (string.IsNullOrWhiteSpace(xml)) return (false, false, null);
            XDocument xdoc;
            // Malformed XML is reported as "no TDM data" instead of throwing, so a damaged XMP
            // packet behaves like a missing one.
            try { xdoc = XDocument.Parse(xml); }
            catch { return (false, false, null); }
            // The element form is tried first; if there is none, the `??` falls back to the first
            // attribute with the same qualified name on any element, because XMP may write simple
            // properties as attributes of rdf:Description.
            string reservation =
                xdoc.Descendants(TdmNs + "Reservation").Select(e => e.Value).FirstOrDefault()
                ?? xdoc.Descendants().Attributes(TdmNs + "Reservation").Select(a => a.Value).FirstOrDefault();
            string policy =
                xdoc.Descendants(TdmNs + "Policy").Select(e => e.Value).FirstOrDefault()
                ?? xdoc.Descendants().Attributes(TdmNs + "Policy").Select(a => a.Value).FirstOrDefault();
            // `found` is true when either property exists. A packet with only a Policy returns
            // `(true, false, policy)`.
            if (reservation == null && policy == null) return (false, false, null);
            string rv = reservation?.Trim();
            // Only "1" or a case-insensitive "true" (after trimming) counts as reserved. For
            // example " TRUE " becomes reserved, while "0", "false", "yes" or a missing
            // Reservation all give false.
            bool reserved = rv == "1" ||
                string.Equals(rv, "true", StringComparison.OrdinalIgnoreCase);
            // A whitespace-only policy is normalised to null, and any other policy is returned
            // trimmed.
            return (true, reserved, string.IsNullOrWhiteSpace(policy) ? null : policy.Trim());
        }

        // Removes the <?xpacket ... ?> processing instructions so the parse sees only the XML.
        private static string StripXpacket(string xmp)
        {
            if (string.IsNullOrWhiteSpace(xmp)) return xmp;
            // `[^>]*` matches both the begin and the end processing instructions wherever they
            // appear, and the result is trimmed so the parser starts at the root element.
            return Regex.Replace(xmp, @"<\?xpacket[^>]*\?>", string.Empty).Trim();
        }

        /// <summary>
        /// Returns the size in PDF points (72 per inch). Matching ignores case and surrounding
        /// whitespace; for example Letter at 8.5 × 11 in gives 612 × 792. A null or unrecognised
        /// name falls back to A4 (595 × 842).
        /// </summary>
        private (double width, double height) ResolvePageSize(string pageSize)
        {
            return (pageSize?.Trim().ToUpperInvariant()) switch
            {
                "LETTER" => (612, 792),
                "LEGAL" => (612, 1008),
                "A3" => (842, 1191),
                "A4" => (595, 842),
                "A5" => (420, 595),
                "HALFLETTER" => (396, 612),
                "EXECUTIVE" => (522, 756),
                "TABLOID" => (792, 1224),
                _ => (595, 842),
            };
        }

        /// <summary>
        /// Returns the margin in points: "none" is 0, "medium" 54 (0.75 in) and "large" 72 (1 in).
        /// Null, "small" or any other value gives 36 (0.5 in).
        /// </summary>
        private double ResolveMargin(string margin)
        {
            return (margin?.Trim().ToLowerInvariant()) switch
            {
                "none" => 0,
                "large" => 72,
                "medium" => 54,
                _ => 36,
            };
        }

        private void ApplyPageLayoutPreferences(Document document, ApplyOpenOptionsRequest request)
        {
            string pageModeValue = null;
            // Full-screen mode takes priority, and InitialView is then ignored completely.
            if (request.WindowFullScreen)
            {
                pageModeValue = "FullScreen";
            }
            else
            {
                // Several user-facing aliases map onto each PDF PageMode name. An unrecognised or
                // null value gives null, which leaves any existing PageMode in the catalog
                // untouched.
                pageModeValue = request.InitialView?.Trim().ToLowerInvariant() switch
                {
                    "useoutlines" or "bookmarks" or "outline" => "UseOutlines",
                    "usethumbs" or "thumbnails" => "UseThumbs",
                    "useoc" or "layers" => "UseOC",
                    "attachments" or "useattachments" => "UseAttachments",
                    "fullscreen" => "FullScreen",
                    "usenone" or "none" => "UseNone",
                    _ => null,
                };
            }
            if (pageModeValue != null)
            {
                // Writes /PageMode into the document catalog, replacing any earlier value.
                document.Root.Put("PageMode",
                    new PDFName(pageModeValue, document, false));
            }

            if (!string.IsNullOrWhiteSpace(request.PageLayout))
            {
                // Both singular and plural spellings of the two-page layouts are accepted. An
                // unknown value produces null and is skipped below, so the existing /PageLayout
                // stays as it was.
                string layoutValue = request.PageLayout.Trim().ToLowerInvariant() switch
                {
                    "singlepage" => "SinglePage",
                    "onecolumn" => "OneColumn",
                    "twocolumnleft" => "TwoColumnLeft",
                    "twocolumnright" => "TwoColumnRight",
                    "twopageleft" or "twopagesleft" => "TwoPageLeft",
                    "twopageright" or "twopagesright" => "TwoPageRight",
                    _ => null,
                };
                if (!string.IsNullOrEmpty(layoutValue))
                {
                    document.Root.Put("PageLayout",
                        new PDFName(layoutValue, document, false));
                }
            }

            // The ViewerPreferences dictionary is touched only when at least one flag is set. The
            // flags only add true entries and never set a preference back to false.
            if (request.HideToolbar || request.HideMenubar || request.HideWindowUI
                || request.FitWindow || request.WindowCenter)
            {
                // Reusing the existing dictionary keeps viewer preferences this method does not
                // manage. If the entry is missing or is not a PDFDict, a fresh dictionary is used
                // instead.
                var viewerPrefs = document.Root.Get("ViewerPreferences") as PDFDict
                    ?? new PDFDict(document, false);
                if (request.HideToolbar) viewerPrefs.Put("HideToolbar", new PDFBoolean(true, document, false));
                if (request.HideMenubar) viewerPrefs.Put("HideMenubar", new PDFBoolean(true, document, false));
                if (request.HideWindowUI) viewerPrefs.Put("HideWindowUI", new PDFBoolean(true, document, false));
                if (request.FitWindow) viewerPrefs.Put("FitWindow", new PDFBoolean(true, document, false));
                // The request property is WindowCenter, but the PDF key it sets is CenterWindow.
                if (request.WindowCenter) viewerPrefs.Put("CenterWindow", new PDFBoolean(true, document, false));
                // Putting the dictionary back is what attaches a newly created one to the catalog;
                // re-putting an existing one is harmless.
                document.Root.Put("ViewerPreferences", viewerPrefs);
            }
        }

        private string FormatPageNumber(int number, AddPageNumbersRequest request)
        {
            // BatesDigits zero-pads through the "D" format. For example number 7 with BatesDigits
            // 4 gives "0007"; with BatesPrefix "ABC", PrefixText "Page " and SuffixText " of 9"
            // the label becomes "Page ABC0007 of 9". BatesPrefix sits inside PrefixText.
            string core = request.BatesDigits.HasValue
                ? number.ToString("D" + request.BatesDigits.Value.ToString())
                : number.ToString();
            if (!string.IsNullOrEmpty(request.BatesPrefix)) core = request.BatesPrefix + core;
            if (!string.IsNullOrEmpty(request.PrefixText)) core = request.PrefixText + core;
            if (!string.IsNullOrEmpty(request.SuffixText)) core += request.SuffixText;
            return core;
        }

        /// <summary>
        /// Places the label 36 points inside the crop box. The horizontal position comes from
        /// `position` and the vertical one from `placement`, and the measured text width is used to
        /// centre or right-align the label. On a 612 × 792 box with a 40-point label, "center"
        /// gives x = 286, "left" 36 and the default 536; "header" gives y = 756 and anything else
        /// 36.
        /// </summary>
        private (double x, double y) CalculatePageNumberPosition(
            Page page, string position, string placement, Font font, double fontSize, string label)
        {
            var cropBox = page.CropBox;
            double margin = 36;
            double llx = cropBox.Left;
            double lly = cropBox.Bottom;
            double width = cropBox.Width;
            double height = cropBox.Height;
            double textWidth = font.MeasureTextWidth(label, fontSize);

            // Null, "right" and any unrecognised value all right-align the label.
            double x = position?.Trim().ToLowerInvariant() switch
            {
                "center" => llx + (width / 2) - (textWidth / 2),
                "left" => llx + margin,
                _ => llx + width - margin - textWidth,
            };
            // Any placement other than "header", including null, is treated as a footer.
            double y = placement?.Trim().ToLowerInvariant() == "header"
                ? lly + height - margin
                : lly + margin;
            return (x, y);
        }

        private bool IsPageBlank(Page page)
        {
            // A page counts as blank when its content tree holds no text, image or path element,
            // including inside nested groups and forms.
            return !HasVisibleContent(page.Content);
        }

        private bool HasVisibleContent(Content content)
        {
            // Null or empty content counts as invisible, which also ends the recursion on empty
            // groups or forms.
            if (content == null || content.NumElements == 0) return false;
            for (int i = 0; i < content.NumElements; i++)
            {
                var element = content.GetElement(i);
                // Any Text, Image or Path element counts as visible. Colour, size and clipping are
                // not checked.
                if (element is Text || element is Image || element is Datalogics.PDFL.Path) return true;
                // Groups and form XObjects are searched recursively. Element kinds not listed here
                // never make a page non-blank.
                if (element is Datalogics.PDFL.Group group && HasVisibleContent(group.Content)) return true;
                if (element is Form form && HasVisibleContent(form.Content)) return true;
            }
            return false;
        }

        // Exports a PDF's entire embedded-files name tree as a zip, so the files
        // travel together in one download.
        public async Task<ExtractEmbeddedFilesResponse> ExtractEmbeddedFilesAsync(
            ExtractEmbeddedFilesRequest request)
        {
            // Returns before any temporary directory is created, so nothing needs cleaning up on
            // this path.
            if (request.File == null)
            {
                return new ExtractEmbeddedFilesResponse { Success = false, Message = "No file provided.", FilePath = string.Empty };
            }

            // Each call gets its own GUID-named work directory, so concurrent requests never share
            // input.pdf or extracted files. The `finally` at the end deletes the whole directory.
            string workDir = Path.Combine(_tempDirectory, Guid.NewGuid().ToString());
            Directory.CreateDirectory(workDir);
            string pdfPath = Path.Combine(workDir, "input.pdf");

            // The upload is written to disk before the library is acquired, because the Document
            // is opened from a path.
            using (var fs = new FileStream(pdfPath, FileMode.Create))
            {
                await request.File.CopyToAsync(fs);
            }

            var extractedPaths = new List<string>();
            try
            {
                // The stacked `using` statements dispose the Document before the library
                // acquisition is released.
                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Document document = new Document(pdfPath))
                {
                    // A document without an EmbeddedFiles name tree gives null here. Otherwise
                    // every entry is passed to EmbeddedExtractorEnumProc with workDir and the list
                    // it fills; each path added there is later read as a file.
                    NameTree tree = document.GetNameTree("EmbeddedFiles");
                    if (tree != null)
                    {
                        tree.EnumEntries(new EmbeddedExtractorEnumProc(workDir, extractedPaths, _logger));
                    }

                    // Both "no name tree" and "tree with no usable entries" end up here. The
                    // `finally` still removes the work directory.
                    if (!extractedPaths.Any())
                    {
                        return new ExtractEmbeddedFilesResponse { Success = false, Message = "No embedded files.", FilePath = string.Empty };
                    }

                    // The zip is created directly in `_tempDirectory`, outside workDir, so it
                    // survives the deletion in `finally`. Its path is returned to the caller as
                    // FilePath.
                    string zipPath = Path.Combine(_tempDirectory, $"embedded_{Guid.NewGuid()}.zip");
                    using (var archive = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        foreach (string p in extractedPaths)
                        {
                            // Only the file name is kept as the entry name, so the archive is flat
                            // no matter where the extractor wrote each file.
                            archive.CreateEntryFromFile(p, Path.GetFileName(p));
                        }
                    }

                    return new ExtractEmbeddedFilesResponse
                    {
                        Success = true,
                        Message = $"Extracted {extractedPaths.Count} embedded files.",
                        FilePath = zipPath
                    };
                }
            }
            catch (LibraryException ex)
            {
                return new ExtractEmbeddedFilesResponse { Success = false, Message = ex.Message, FilePath = string.Empty };
            }
            catch (Exception ex)
            {
                return new ExtractEmbeddedFilesResponse { Success = false, Message = ex.Message, FilePath = string.Empty };
            }
            finally
            {
                // Errors during cleanup are swallowed so they cannot replace the response that has
                // already been decided.
                try { Directory.Delete(workDir, true); } catch { }
            }
        }

        /// <summary>
        /// SignatureX and SignatureY are percentages of the page width and height that give the
        /// centre of the signature, with Y measured from the top edge. SignatureWidth is a
        /// percentage of the page width. SignatureData is base64, optionally preceded by a data-URL
        /// header.
        /// </summary>
        public async Task<PdfOperationResponse> SignPdfAsync(SignPdfRequest request)
        {
            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            string? signatureImagePath = null;
            string? filePath = null;
            try
            {
                // The upload is saved first. `filePath` is assigned before anything else can
                // throw, so the `finally` block can delete it.
                filePath = await SaveFileToDisk(request.File, _uploadDirectory);
                string base64Data = request.SignatureData;
                // Drops everything up to and including the first comma, which removes a header
                // such as "data:image/png;base64,".
                if (base64Data.Contains(","))
                {
                    base64Data = base64Data.Substring(base64Data.IndexOf(",") + 1);
                }
                // Invalid base64 throws FormatException here, and the general catch turns it into
                // a failure response.
                byte[] imageBytes = Convert.FromBase64String(base64Data);
                signatureImagePath = Path.Combine(_tempDirectory, $"signature_{Guid.NewGuid()}.png");
                await File.WriteAllBytesAsync(signatureImagePath, imageBytes);

                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Document document = new Document(filePath))
                {
                    // PageNumber is 1-based. Zero, negative values and numbers past the last page
                    // are all rejected.
                    int pageIndex = request.PageNumber - 1;
                    if (pageIndex < 0 || pageIndex >= document.NumPages)
                    {
                        return new PdfOperationResponse { Success = false, Message = $"Invalid page number. The document has {document.NumPages} page(s)." };
                    }

                    using (Page page = document.GetPage(pageIndex))
                    {
                        var mediaBox = page.MediaBox;
                        // Placement uses the media box, not the crop box, so percentages refer to
                        // the full media size.
                        double pageWidth = mediaBox.Right - mediaBox.Left;
                        double pageHeight = mediaBox.Top - mediaBox.Bottom;

                        Image signatureImage = new Image(signatureImagePath, document);
                        try
                        {
                            // Compute chosen width based on percentage and maintain aspect ratio
                            double chosenWidth = (request.SignatureWidth / 100.0) * pageWidth;
                            // Assuming Matrix D/A gives the aspect ratio of height to width (e.g., D=0.1) of the unscaled signature image
                        double origAspect = signatureImage.Matrix.D / signatureImage.Matrix.A;
                            // For example, 30% of a 612-point-wide page is 183.6 points, and an
                            // image with a D/A aspect of 0.5 then becomes 91.8 points tall.
                            double chosenHeight = chosenWidth * origAspect;

                            // Calculate position relative to page
                            double x = mediaBox.Left + (request.SignatureX / 100.0) * pageWidth - (chosenWidth / 2.0);
                            // Subtracting half the size makes the requested point the centre, and
                            // (100 − SignatureY) turns the top-based percentage into PDF's
                            // bottom-up y. With SignatureX 50 and SignatureY 10 on a 612 × 792
                            // page and the 183.6 × 91.8 image above, x = 306 − 91.8 = 214.2 and y
                            // = 712.8 − 45.9 = 666.9.
                            double y = mediaBox.Bottom + ((100.0 - request.SignatureY) / 100.0) * pageHeight - (chosenHeight / 2.0);

                            // Bound constraints to ensure the signature stays within the page
                            x = Math.Max(mediaBox.Left, Math.Min(x, mediaBox.Right - chosenWidth));
                            // Clamping pulls a signature that would overflow the page back to the
                            // nearest edge. If the image is larger than the page, the outer
                            // Math.Max wins and pins it to the left or bottom edge.
                            y = Math.Max(mediaBox.Bottom, Math.Min(y, mediaBox.Top - chosenHeight));

                            // Scale the image to the requested size
                            double scaleX = chosenWidth / signatureImage.Matrix.A;
                            // The factors are relative to the image's current matrix, so after
                            // scaling the image measures chosenWidth × chosenHeight.
                            double scaleY = chosenHeight / signatureImage.Matrix.D;
                            signatureImage.Scale(scaleX, scaleY);

                            // Translate the image to the target coordinates
                            signatureImage.Translate(x, y);

                            page.Content.AddElement(signatureImage);
                            // UpdateContent writes the modified element list back to the page, so
                            // the added image is part of what gets saved.
                            page.UpdateContent();

                            using (MemoryStream msOut = new MemoryStream())
                            {
                                // Only the in-memory copy carries the signature, and its bytes are
                                // returned. The uploaded file on disk is not rewritten and is
                                // deleted in `finally`.
                                document.Save(SaveFlags.Full, msOut);
                                return new PdfOperationResponse
                                {
                                    Success = true,
                                    Message = "Signature added successfully.",
                                    FileContent = msOut.ToArray()
                                };
                            }
                        }
                        finally
                        {
                            signatureImage?.Dispose();
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                // The library's error code is logged and also returned in the message so callers
                // can tell library failures apart.
                _logger.LogError(ex, "LibraryException during signing PDF: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
                return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to sign PDF.");
                return new PdfOperationResponse { Success = false, Message = "Failed to sign PDF: " + ex.Message };
            }
            finally
            {
                // Runs on every path, including the early return for a bad page number, so no
                // signature file or upload is left behind.
                CleanupFiles(filePath);
                // The temporary signature PNG is removed even after a failure, and any delete
                // error is ignored.
                if (signatureImagePath != null && File.Exists(signatureImagePath))
                {
                    try
                    {
                        File.Delete(signatureImagePath);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Unlike the other operations in this file, an empty upload raises ArgumentException
        /// instead of returning a failure object.
        /// </summary>
        public async Task<List<PageOrientationInfo>> DetectPageOrientationsAsync(IFormFile file)
        {
            if (file == null || file.Length == 0)
            {
                throw new ArgumentException("The uploaded file is null or empty.");
            }

            string filePath = await SaveFileToDisk(file, _uploadDirectory);

            // The synchronous library work runs on the thread pool so the request thread is not
            // blocked.
            return await Task.Run(() =>
            {
                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Document document = new Document(filePath))
                {
                    var result = new List<PageOrientationInfo>();
                    for (int i = 0; i < document.NumPages; i++)
                    {
                        using (Page page = document.GetPage(i))
                        {
                            var box = page.CropBox;
                            // Absolute values keep width and height positive even for a box whose
                            // corners are stored in reverse order.
                            double width = Math.Abs(box.Width);
                            double height = Math.Abs(box.Height);
                            // A square page is reported as portrait.
                            bool isLandscape = width > height;

                            bool scanned = IsLikelyScannedPage(page, width, height);

                            // A scanned page in landscape gets a suggested 90-degree rotation.
                            int suggestedRotation = scanned && isLandscape ? 90 : 0;

                            // Page numbers in the result are 1-based, and sizes are rounded to two
                            // decimal places.
                            result.Add(new PageOrientationInfo
                            {
                                Page = i + 1,
                                Width = Math.Round(width, 2),
                                Height = Math.Round(height, 2),
                                SuggestedRotation = suggestedRotation,
                                IsScanned = scanned
                            });
                        }
                    }
                    return result;
                }
            });
        }

        // A page is treated as a scan when it carries a raster image covering most of its
        // crop box and has little selectable text supporting it. This intentionally errs
        // toward false negatives (an uncertain page is left alone) rather than rotating a
        // genuinely digital landscape page that happens to contain one background image.
        private bool IsLikelyScannedPage(Page page, double pageWidth, double pageHeight)
        {
            // A degenerate crop box would make pageArea zero and the coverage ratio below
            // undefined, so such pages are never called scans.
            if (pageWidth <= 0 || pageHeight <= 0)
            {
                return false;
            }

            Content content = page.Content;
            if (content == null || content.NumElements == 0)
            {
                return false;
            }

            double pageArea = pageWidth * pageHeight;
            int textRuns = 0;
            bool hasDominantImage = false;

            // Only top-level elements are examined. Images or text nested inside groups or forms
            // are not counted.
            for (int i = 0; i < content.NumElements; i++)
            {
                Element element = content.GetElement(i);
                if (element is Text text)
                {
                    // Runs are counted, not characters, so one long run of OCR text still counts
                    // as a single run.
                    textRuns += text.NumberOfRuns;
                    continue;
                }

                if (element is Image image)
                {
                    // Matrix A and D are taken as the drawn width and height, and rotation or skew
                    // terms are ignored. For example, a 600 × 780 image on a 612 × 792 page covers
                    // 468000 / 484704 ≈ 0.97 of it, which is above 0.7, so it is dominant.
                    double imageWidth = Math.Abs(image.Matrix.A);
                    double imageHeight = Math.Abs(image.Matrix.D);
                    if (imageWidth * imageHeight / pageArea >= 0.7)
                    {
                        hasDominantImage = true;
                    }
                }
            }

            // A near-full-page raster with almost no real text layer is the scan signature.
            return hasDominantImage && textRuns <= 2;
        }
        // ------------------------------------------------------------------
        // Plain-text → PDF generator.
        // Wraps text into lines and lays them out on A4 pages with optional header /
        // footer images composited at the top and bottom margins.
        // ------------------------------------------------------------------
        public async Task<byte[]> GeneratePdfFromTextAsync(string text, string title = null, string headerImagePath = null, string footerImagePath = null)
        {
            // All document construction runs on the thread pool while holding the library
            // acquisition.
            return await Task.Run(() =>
            {
                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Document document = new Document())
                {
                    // Font chosen to cover the scripts used in the text and title.
                    Font font = SelectFontForText(text + " " + (title ?? string.Empty));
                    GraphicState bodyState = new GraphicState { FillColor = new Color(0, 0, 0) };
                    // The title uses the same RGB components as ReportBrand; body text is black.
                    GraphicState titleState = new GraphicState { FillColor = new Color(0.02, 0.42, 0.82) };

                    // A4 portrait: 595.28 × 841.89 points.
                    const double pageW = ReportPageWidth;
                    const double pageH = ReportPageHeight;
                    const double marginX = 72;
                    const double topY = pageH - 72;
                    const double bottomY = 72;
                    // 15.4 is 1.4 times the 11-point body size used below.
                    const double lineH = 15.4;
                    // Heuristic per-glyph advance in points; wide scripts get a full em,
                    // Latin body text stays at 0.55.
                    DatalogicsPdfService.TextScript script = DetectDominantScript(text);
                    double charAdvance = (script == DatalogicsPdfService.TextScript.Hebrew
                        || script == DatalogicsPdfService.TextScript.Japanese
                        || script == DatalogicsPdfService.TextScript.Han || script == DatalogicsPdfService.TextScript.Korean)
                        ? 1.0 : 0.55;
                    // The line budget divides the text width by an estimated glyph width of 11 ×
                    // charAdvance. For a 595-point page this gives 451 / 6.05 ≈ 74 characters for
                    // Latin text and 451 / 11 = 41 for the wide scripts. Math.Max keeps it at
                    // least 1.
                    int charsPerLine = Math.Max(1, (int)((pageW - (2 * marginX)) / (11 * charAdvance)));

                    var lines = new List<string>();
                    // Splitting is on '\n' only; with CRLF input the leftover '\r' is whitespace,
                    // so the blank check and Trim still handle it.
                    foreach (string paragraph in text.Split('\n'))
                    {
                        if (string.IsNullOrWhiteSpace(paragraph))
                        {
                            // Empty paragraph → a blank line slot.
                            lines.Add("");
                            continue;
                        }

                        string remaining = paragraph.Trim();
                        while (remaining.Length > charsPerLine)
                        {
                            // Break at the last space within the budget (word wrap); fall
                            // back to a hard break at the char limit if there's no space.
                            int breakIdx = remaining.LastIndexOf(' ', charsPerLine);
                            // `<= 0` covers both "no space found" (−1) and a space at index 0,
                            // which would otherwise produce an empty line and never shorten
                            // `remaining`.
                            if (breakIdx <= 0)
                                breakIdx = charsPerLine;
                            lines.Add(remaining.Substring(0, breakIdx).TrimEnd());
                            remaining = remaining.Substring(breakIdx).TrimStart();
                        }
                        lines.Add(remaining);
                    }

                    int lineIndex = 0;
                    bool firstPage = true;
                    while (lineIndex < lines.Count)
                    {
                        var pageRect = new Rect(0, 0, pageW, pageH);
                        // CreatePage inserts after the given index, so NumPages − 1 appends a new
                        // page; on an empty document, −1 puts it first.
                        using (Page page = document.CreatePage(document.NumPages - 1, pageRect))
                        {
                            double cursorY = topY;

                            // A header path that does not exist is skipped without any error.
                            if (firstPage && !string.IsNullOrEmpty(headerImagePath) && File.Exists(headerImagePath))
                            {
                                using (Image headerImage = new Image(headerImagePath, document))
                                {
                                    // The header is scaled uniformly to 30 points tall and placed
                                    // between topY − 30 and topY. The cursor then drops 48 points:
                                    // 30 for the image plus an 18-point gap.
                                    double scale = 30.0 / headerImage.Matrix.D;
                                    headerImage.Scale(scale, scale);
                                    headerImage.Translate(marginX, topY - 30);
                                    page.Content.AddElement(headerImage);
                                    page.UpdateContent();
                                }
                                cursorY -= 48;
                            }

                            if (firstPage && !string.IsNullOrEmpty(footerImagePath) && File.Exists(footerImagePath))
                            {
                                using (Image footerImage = new Image(footerImagePath, document))
                                {
                                    // The footer is scaled uniformly to 34 points tall with its
                                    // bottom at bottomY − 50, so with bottomY 72 it spans 22 to
                                    // 56, under the body text area.
                                    double scale = 34.0 / footerImage.Matrix.D;
                                    footerImage.Scale(scale, scale);
                                    footerImage.Translate(marginX, bottomY - 50);
                                    page.Content.AddElement(footerImage);
                                    page.UpdateContent();
                                }
                            }

                            if (firstPage && !string.IsNullOrEmpty(title))
                            {
                                var titleText = new Text();
                                // The title is set at 16 points, and the cursor moves down by its
                                // size before drawing and by a further 12.8 after it.
                                cursorY -= 16;
                                var titleMatrix = new Matrix(16, 0, 0, 16, marginX, cursorY);
                                titleText.AddRun(new TextRun(title, font, titleState, new TextState(), titleMatrix));
                                page.Content.AddElement(titleText);
                                cursorY -= 12.8;
                            }
                            // The header, footer and title belong to the first page alone.
                            firstPage = false;

                            // The check is made before the cursor steps down by lineH, so with
                            // bottomY 72 a further line is placed whenever cursorY is above 83.
                            // Remaining lines continue on the next page.
                            while (lineIndex < lines.Count && cursorY - 11 > bottomY)
                            {
                                string line = lines[lineIndex];
                                // A blank paragraph still uses a line index, so a text made only
                                // of blank lines can still produce pages.
                                if (string.IsNullOrEmpty(line))
                                {
                                    // Empty paragraphs get a 60% blank-line slot (no ink).
                                    cursorY -= lineH * 0.6;
                                    lineIndex++;
                                    continue;
                                }

                                cursorY -= lineH;

                                var tx = new Text();
                                // The matrix sets the font to 11 points and puts the baseline at
                                // marginX, cursorY.
                                var matrix = new Matrix(11, 0, 0, 11, marginX, cursorY);
                                tx.AddRun(new TextRun(line, font, bodyState, new TextState(), matrix));
                                page.Content.AddElement(tx);

                                lineIndex++;
                            }

                            // Content is committed once per page, after all its text elements have
                            // been added.
                            page.UpdateContent();
                        }
                    }

                    // Guarantee at least one page even when given an empty string.
                    if (document.NumPages == 0)
                    {
                        document.CreatePage(-1, new Rect(0, 0, ReportPageWidth, ReportPageHeight));
                    }

                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The document is never written to disk; the caller gets the full saved
                        // PDF as a byte array.
                        document.Save(SaveFlags.Full, ms);
                        return ms.ToArray();
                    }
                }
            });
        }

        /// <summary>
        /// Each property builds a new RGB Color, with components from 0 to 1, every time it is
        /// read.
        /// </summary>
        private static Color ReportInk => new Color(0.11, 0.14, 0.17);
        private static Color ReportBrand => new Color(0.02, 0.42, 0.82);
        private static Color ReportMuted => new Color(0.42, 0.45, 0.5);
        private static Color ReportGood => new Color(0.08, 0.45, 0.27);
        private static Color ReportWarn => new Color(0.71, 0.28, 0.03);
        private static Color ReportHairline => new Color(0.85, 0.87, 0.89);
    }
}
