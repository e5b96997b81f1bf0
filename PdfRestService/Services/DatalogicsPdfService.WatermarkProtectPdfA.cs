/*
 * Implements six PDF operations for the service: text watermarking, password protection,
 * unlocking, PDF/A conversion, removing chosen pages and removing blank pages. Each public
 * operation follows the same path: it rejects a missing upload, copies the upload to a uniquely
 * named file in the upload directory, opens it with Datalogics inside the scope returned by
 * `DatalogicsLibraryManager.Instance.Acquire()`, and saves the result to memory as the response
 * bytes. Library errors and other exceptions become failed responses, and a `finally` block hands
 * every temporary path to `CleanupFiles`. PDF/A conversion counts color spaces with the library to
 * choose an RGB or CMYK target, then releases the library and runs the conversion through
 * `ConversionWorker`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Datalogics.PDFL;
using PdfRestService.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Microsoft.Extensions.Logging;

using Document = Datalogics.PDFL.Document;
using Page = Datalogics.PDFL.Page;
using Color = Datalogics.PDFL.Color;
using Image = Datalogics.PDFL.Image;
using ColorSpace = Datalogics.PDFL.ColorSpace;
using Path = System.IO.Path;

using Microsoft.AspNetCore.Http;

namespace PdfRestService.Services
{
    public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
    {
        /// <summary>
        /// Adds a watermark to the PDF using the Datalogics WatermarkParams API.
        /// </summary>
        /// <param name="request">The watermark request.</param>
        /// <returns>The response containing the watermarked PDF.</returns>
        public async Task<PdfOperationResponse> AddWatermarkAsync(AddWatermarkRequest request)
        {
            if (request.File == null)
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            string tempInputPath = null;
            try
            {
                // The upload is copied to disk first because the `Document` constructor opens a
                // path. `tempInputPath` starts as null, so if saving throws, `CleanupFiles` in the
                // `finally` block skips it.
                tempInputPath = await SaveFileToDisk(request.File, _uploadDirectory);
                // All Datalogics calls run inside this scope, which is disposed on every exit
                // path, including the early return from inside the nested `using` blocks.
                using (DatalogicsLibraryManager.Instance.Acquire())
                {
                    using (var doc = new Document(tempInputPath))
                    {
            // Missing request values fall back to defaults: the text becomes "CONFIDENTIAL" and
            // the font size becomes 36. The text is centered and set in Helvetica-Bold.
            var watermarkParams = new WatermarkTextParams
            {
                Text = request.WatermarkText ?? "CONFIDENTIAL",
                            Font = new Font("Helvetica-Bold"),
                            FontSize = (float)(request.FontSize ?? 36),
                            TextAlign = HorizontalAlignment.Center,
                            // The desktop gives components from 0 to 1; PdfColor reads either scale.
                            Color = PdfColor(request.Color)
                        };
                        // Placement settings: centered both ways, scale 1.0, drawn on top of page
                        // content, and visible both on screen and in print. The 0.8 opacity and 0
                        // rotation here are placeholders that the code below overwrites.
                        var wmParams = new WatermarkParams
                        {
                            Opacity = 0.8f,
                            Rotation = 0,
                            HorizAlign = HorizontalAlignment.Center,
                            VertAlign = VerticalAlignment.Center,
                            PercentageVals = true,
                            Scale = 1.0f,
                            ZOrderTop = true,
                            ShowOnPrint = true,
                            ShowOnScreen = true
                        };
                        // Maps the direction to degrees: Horizontal gives 0, Vertical gives 90 and
                        // Diagonal gives 45. Any other value leaves the initializer's 0.
                        switch (request.Direction)
                        {
                            case WatermarkDirection.Horizontal:
                                wmParams.Rotation = 0;
                                break;
                            case WatermarkDirection.Vertical:
                                wmParams.Rotation = 90;
                                break;
                            case WatermarkDirection.Diagonal:
                                wmParams.Rotation = 45;
                                break;
                        }
                        // Opacity runs from 0 (clear) to 1 (solid), as the request model and the
                        // catalog give it; null gives 0.5. It replaces the 0.8 set in the initializer.
                        var opacity = request.Opacity ?? 0.5;
                        wmParams.Opacity = (float)opacity;
                        // Applies the text settings and the placement settings together in one
                        // call, before anything is saved.
                        doc.Watermark(watermarkParams, wmParams);
                        using (var outputStream = new MemoryStream())
                        {
                            // Fonts are embedded before the full save, so the watermark font is
                            // written into the output bytes.
                            doc.EmbedFonts();
                            doc.Save(SaveFlags.Full, outputStream);

                            return new PdfOperationResponse
                            {
                                Success = true,
                        Message = "Watermark added successfully using WatermarkParams.",
                        FileContent = outputStream.ToArray()
                    };
                }
                    }
                }
            }
            catch (LibraryException ex)
            {
                // `LibraryException` is caught ahead of the general handler so that the SDK's
                // `ErrorCode` appears in both the log and the response message.
                _logger.LogError(ex, $"LibraryException during adding watermark: {ex.Message} (Code: {ex.ErrorCode})");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                // Any other failure, such as a disk write error while saving the upload, becomes a
                // generic failure that carries the exception message.
                _logger.LogError(ex, "Failed to add watermark.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"Failed to add watermark: {ex.Message}"
                };
            }
            finally
            {
                // Runs on success, on early return and after either catch. The temporary upload is
                // deleted every time.
                CleanupFiles(tempInputPath);
            }
        }
        private double Clamp01(double value) => Math.Max(0, Math.Min(1, value));

        /// <summary>
        /// Turns a request color into a Datalogics RGB color. The largest component decides the
        /// scale for all three.
        /// </summary>
        private static Color PdfColor(ColorModel c)
        {
            // Accept both 0–1 and 0–255 inputs gracefully
            var max = Math.Max(c.R, Math.Max(c.G, c.B));
            // If any component is above 1, all three are read as 0–255. For example, (255, 128, 0)
            // gives scale 255 and a result of about (1, 0.502, 0), while (0.2, 0.4, 1) keeps scale
            // 1 and passes through. (1, 1, 1) is read on the 0–1 scale, which gives white.
            var scale = max > 1 ? 255.0 : 1.0;
            // After scaling, each component is clamped into 0–1, so negative values become 0 and
            // values still above 1 become 1.
            return new Color(Math.Clamp(c.R / scale, 0, 1),
                             Math.Clamp(c.G / scale, 0, 1),
                             Math.Clamp(c.B / scale, 0, 1));
        }

        /// <summary>
        /// Turns a template reference into an absolute path inside `_templatesDirectory`. It
        /// returns null when the input or the directory setting is blank, or when the result would
        /// fall outside that directory.
        /// </summary>
        private string ResolveTemplateWithinTemplatesDir(string templatePath)
        {
            if (string.IsNullOrWhiteSpace(templatePath) || string.IsNullOrWhiteSpace(_templatesDirectory))
                return null;

            // Use only the file name to prevent traversal
            var fileNamePart = Path.GetFileName(templatePath);
            // `GetFileName` drops any directory part, so "../other/report.pdf" becomes
            // "report.pdf". A path ending in a separator leaves an empty name, which is rejected
            // here.
            if (string.IsNullOrEmpty(fileNamePart))
                return null;

            var baseFull = Path.GetFullPath(_templatesDirectory);
            var candidateFull = Path.GetFullPath(Path.Combine(baseFull, fileNamePart));

            // Adding the trailing separator makes the prefix test match only true children.
            // Without it, a base of "templates" would also accept a sibling such as "templates2".
            var baseWithSep = baseFull.EndsWith(Path.DirectorySeparatorChar)
                ? baseFull
                : baseFull + Path.DirectorySeparatorChar;

            // The comparison ignores case. If the resolved candidate does not start with the base
            // directory plus separator, the method returns null.
            if (!candidateFull.StartsWith(baseWithSep, StringComparison.OrdinalIgnoreCase))
                return null;

            return candidateFull;
        }

        /// <summary>
        /// Protects the PDF with password and permissions based on the PdfEncryptionLevel enum.
        /// </summary>
        /// <param name="request">The protect PDF request.</param>
        /// <returns>The response containing the encrypted PDF.</returns>
        public async Task<PdfOperationResponse> ProtectPdfAsync(ProtectPdfRequest request)
        {
            if (request.File == null)
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            string tempInputPath = null;
            try
            {
                tempInputPath = await SaveFileToDisk(request.File, _uploadDirectory);
                using (DatalogicsLibraryManager.Instance.Acquire())
                {
                    using (var doc = new Document(tempInputPath))
                    {
                        // Starts with no permissions set. Each true request flag adds one
                        // permission, so a request with every flag false grants none of these
                        // rights.
                        PermissionFlags permFlags = 0;
                        // Map all permissions to Datalogics flags
                        if (request.AllowPrinting) permFlags |= PermissionFlags.Print;
                        if (request.AllowHighQualityPrinting) permFlags |= PermissionFlags.HighPrint;
                        if (request.AllowModification) permFlags |= PermissionFlags.Edit;
                        if (request.AllowCopy) permFlags |= PermissionFlags.Copy;
                        if (request.AllowFormFilling) permFlags |= PermissionFlags.FillAndSign;
                        if (request.AllowAnnotations) permFlags |= PermissionFlags.EditNotes;
                        if (request.AllowFormSubmit) permFlags |= PermissionFlags.FormSubmit;
                        if (request.AllowAccessibility) permFlags |= PermissionFlags.Accessible;
                        if (request.AllowDocumentAssembly) permFlags |= PermissionFlags.DocAssembly;

                        // `Password` is passed as the owner password. A null `UserPassword`
                        // becomes an empty string, which is what is passed as the user password to
                        // `Secure`.
                        string ownerPassword = request.Password;
                        string userPassword = request.UserPassword ?? string.Empty;

                        // Maps the request's encryption level to the SDK's standard encryption
                        // types. Any unlisted level falls to AES-256.
                        var encryptionType = request.EncryptionLevel switch
                        {
                            PdfEncryptionLevel.RC4_128 => EncryptionType.StandardRC4_128,
                            PdfEncryptionLevel.AES256 => EncryptionType.StandardAES256,
                            PdfEncryptionLevel.AES256_AcroX => EncryptionType.StandardAES256_AcroX,
                            _ => EncryptionType.StandardAES256 // Default to strongest
                        };

                        // Encryption is set on the open document here and takes effect in the full
                        // save that follows.
                        doc.Secure(permFlags, ownerPassword, userPassword, encryptionType, true);
                        using (var outputStream = new MemoryStream())
                        {
                            doc.Save(SaveFlags.Full, outputStream);
                            return new PdfOperationResponse
                            {
                                Success = true,
                                Message = "PDF protected successfully.",
                                FileContent = outputStream.ToArray()
                            };
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during protecting PDF: {ex.Message} (Code: {ex.ErrorCode})");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to protect PDF.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"Failed to protect PDF: {ex.Message}"
                };
            }
            finally
            {
                CleanupFiles(tempInputPath);
            }
        }

        /// <summary>
        /// Unlocks the PDF by removing password protection.
        /// </summary>
        /// <param name="request">The unlock PDF request.</param>
        /// <returns>The response containing the unlocked PDF.</returns>
        public async Task<PdfOperationResponse> UnlockPdfAsync(UnlockPdfRequest request)
        {
            if (request.File == null)
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            string tempInputPath = null;
            try
            {
                tempInputPath = await SaveFileToDisk(request.File, _uploadDirectory);
                using (DatalogicsLibraryManager.Instance.Acquire())
                {
                    Document doc;
                    try
                    {
                        // First tries to open the file with `Password`, asking for the modify
                        // permission that `Unsecure` needs.
                        doc = new Document(tempInputPath, request.Password, PermissionRequestOperation.Modify, false);
                    }
                    catch (LibraryException)
                    {
                        // If the first password fails, `OpenPassword` is tried as a fallback, but
                        // only when one was supplied. Each branch returns its own message, in the
                        // singular or the plural depending on how many passwords were tried.
                        if (!string.IsNullOrEmpty(request.OpenPassword))
                        {
                            try
                            {
                                doc = new Document(tempInputPath, request.OpenPassword, PermissionRequestOperation.Modify, false);
                            }
                            catch (LibraryException ex2)
                            {
                                _logger.LogWarning(ex2, "Failed to open PDF with both owner and open passwords.");
                                return new PdfOperationResponse
                                {
                                    Success = false,
                                    Message = "The passwords you entered are incorrect. Please check your passwords and try again."
                                };
                            }
                        }
                        else
                        {
                            _logger.LogWarning("Failed to open PDF with provided owner password.");
                            return new PdfOperationResponse
                            {
                                Success = false,
                                Message = "The password you entered is incorrect. Please check your password and try again."
                            };
                        }
                    }
                    // `doc` is declared outside the `try` so that either successful open lands
                    // here. The `using` then disposes whichever document was opened.
                    using (doc)
                    using (var outputStream = new MemoryStream())
                    {
                        // Removes the security from the open document. The full save below writes
                        // the unprotected copy to memory.
                        doc.Unsecure();
                        doc.Save(SaveFlags.Full, outputStream);
                        return new PdfOperationResponse
                        {
                            Success = true,
                            Message = "PDF unlocked successfully.",
                            FileContent = outputStream.ToArray()
                        };
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during unlocking PDF: {ex.Message} (Code: {ex.ErrorCode})");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to unlock PDF.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"Failed to unlock PDF: {ex.Message}"
                };
            }
            finally
            {
                CleanupFiles(tempInputPath);
            }
        }

        /// <summary>
        /// Deletes a list of temporary files from disk.
        /// </summary>
        /// <param name="filePaths">A collection of file paths to delete.</param>
        private void CleanupFiles(params string[] filePaths)
        {
            // Each path gets its own `try`, so a failed delete is logged as a warning and the
            // remaining paths are still processed. Null, empty and missing paths are skipped.
            foreach (var path in filePaths)
            {
            try
            {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                    _logger.LogWarning(ex, "Failed to delete temporary file: " + path);
                }
            }
        }

        /// <summary>
        /// Saves an uploaded file to a specified directory on disk with a unique name.
        /// </summary>
        /// <param name="file">The file uploaded by the client.</param>
        /// <param name="targetDirectory">The directory path where the file will be saved.</param>
        /// <returns>The full, absolute path to the temporarily saved file.</returns>
        private async Task<string> SaveFileToDisk(IFormFile file, string targetDirectory)
        {
            // The name is a GUID in "N" format (32 hex digits), an underscore, then the client's
            // file name with any directory part removed by `GetFileName`. This keeps concurrent
            // uploads with the same name apart.
            string fileName = $"{Guid.NewGuid():N}_{Path.GetFileName(file.FileName)}";
            var filePath = Path.Combine(targetDirectory, fileName);
            // Creates the target directory if needed before the file is written. `FileMode.Create`
            // would overwrite an existing file of the same name.
            Directory.CreateDirectory(targetDirectory);
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                file.CopyTo(stream);
            }
            return filePath;
        }

        /// <summary>
        /// Walks every content element on every page and tallies the color spaces it finds. Each
        /// path adds two counts (fill and stroke), each text run adds two, and each image adds one.
        /// For example, a page with one path using DeviceRGB for fill and stroke and one DeviceCMYK
        /// image gives RGB 2 and CMYK 1.
        /// </summary>
        public ColorSpaceAnalysisResult AnalyzeColorSpace(Document doc)
        {
            var result = new ColorSpaceAnalysisResult();
            for (int pageIndex = 0; pageIndex < doc.NumPages; pageIndex++)
            {
                // Each page is disposed as soon as its elements have been counted.
                using (var page = doc.GetPage(pageIndex))
                {
                    var content = page.Content;
                    for (int i = 0; i < content.NumElements; i++)
                    {
                        var element = content.GetElement(i);
                        // Only paths, text and images are counted. Any other element type adds
                        // nothing to any tally.
                        if (element is Datalogics.PDFL.Path path)
                        {
                            CountColorSpace(path.GraphicState.FillColor, result);
                            CountColorSpace(path.GraphicState.StrokeColor, result);
                        }
                        else if (element is Text text)
                        {
                            // Text is counted per run, because each run carries its own graphic
                            // state.
                            for (int j = 0; j < text.NumberOfRuns; j++)
                            {
                                var run = text.GetRun(j);
                                CountColorSpace(run.GraphicState.FillColor, result);
                                CountColorSpace(run.GraphicState.StrokeColor, result);
                            }
                        }
                        else if (element is Image image)
                        {
                            // Images are counted by their own color space instead of a fill or
                            // stroke color.
                            CountColorSpace(image.ColorSpace, result);
                        }
                    }
                }
            }
            return result;
        }

        // Helper to count color spaces
        private void CountColorSpace(ColorSpace colorSpace, ColorSpaceAnalysisResult result)
        {
            // A missing color space counts toward Other rather than being skipped, so it still
            // affects the dominant-space result.
            if (colorSpace == null)
            {
                result.OtherCount++;
                return;
            }
            // Matches on the lowercased text form of the color space. CMYK is tested before RGB,
            // and anything matching neither, such as an indexed or ICC-based space whose text
            // lacks both names, counts as Other.
            var csStr = colorSpace.ToString().ToLowerInvariant();
            if (csStr.Contains("devicecmyk")) result.CmykCount++;
            else if (csStr.Contains("devicergb")) result.RgbCount++;
            else result.OtherCount++;
        }

        /// <summary>
        /// Adapter for graphic-state colors: it forwards the color's `Space` to the color-space
        /// overload.
        /// </summary>
        private void CountColorSpace(Color color, ColorSpaceAnalysisResult result)
        {
            CountColorSpace(color.Space, result);
        }

        /// <summary>
        /// Converts a PDF to PDF/A using the requested standard, choosing the RGB or CMYK variant from the document's dominant color space.
        /// </summary>
        /// <param name="request">The request to convert the file to PDFA.</param>
        /// <returns>A task containing the response data with PDF/A.</returns>
        public async Task<PdfOperationResponse> ConvertToPdfAAsync(ConvertToPdfARequest request)
        {
            if (request.File == null)
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            string savedFilePath = string.Empty;
            string pdfaOutputPath = string.Empty;
            string conversionType = string.Empty;
            try
            {
                // Save file to disk
                savedFilePath = await SaveFileToDisk(request.File, _uploadDirectory);

                // Both values are assigned inside the library scope and used after it closes.
                PDFAConvertType finalPdfAType;
                string detectedColorSpace;
                using (DatalogicsLibraryManager.Instance.Acquire())
                {
                    // The document is opened only to analyse its colors. It is disposed and the
                    // library scope released before the conversion, so the scope is not held
                    // during the up-to-five-minute worker run.
                    using (var doc = new Document(savedFilePath))
                    {
                        var pdfaConvertParams = new PDFAConvertParams
                        {
                            AbortIfXFAIsPresent = true,
                            IgnoreFontErrors = false,
                            NoValidationErrors = false,
                            ValidateImplementationLimitsOfDocument = true
                        };

                        // Determine color space and select conversion based on explicit PdfAType
                        var colorSpaceAnalysis = AnalyzeColorSpace(doc);
                        // Every branch below picks the RGB variant only when this returns exactly
                        // "RGB". Any other value selects the CMYK variant.
                        detectedColorSpace = colorSpaceAnalysis.GetDominantSpace();
                        // Each requested standard maps to its RGB or CMYK converter type. For
                        // example, PDFA2B with a dominant "RGB" gives PDFA2BRGB, and with "CMYK"
                        // gives PDFA2BCMYK.
                        switch (request.PdfACompliance)
                        {
                            case PdfAType.PDFA1A:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA1ARGB : PDFAConvertType.PDFA1ACMYK;
                                break;
                            case PdfAType.PDFA1B:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA1BRGB : PDFAConvertType.PDFA1BCMYK;
                                break;
                            case PdfAType.PDFA2A:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA2ARGB : PDFAConvertType.PDFA2ACMYK;
                                break;
                            case PdfAType.PDFA2B:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA2BRGB : PDFAConvertType.PDFA2BCMYK;
                                break;
                            case PdfAType.PDFA2U:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA2URGB : PDFAConvertType.PDFA2UCMYK;
                                break;
                            case PdfAType.PDFA3A:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA3ARGB : PDFAConvertType.PDFA3ACMYK;
                                break;
                            case PdfAType.PDFA3B:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA3BRGB : PDFAConvertType.PDFA3BCMYK;
                                break;
                            case PdfAType.PDFA3U:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA3URGB : PDFAConvertType.PDFA3UCMYK;
                                break;
                            case PdfAType.PDF4:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDF4RGB : PDFAConvertType.PDF4CMYK;
                                break;
                            case PdfAType.PDF4E:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDF4ERGB : PDFAConvertType.PDF4ECMYK;
                                break;
                            case PdfAType.PDF4F:
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDF4FRGB : PDFAConvertType.PDF4FCMYK;
                                break;
                            default:
                                _logger.LogWarning("Unmapped PdfAType {Type} in ConvertToPdfA; defaulting to PDF/A-3b", request.PdfACompliance);
                                // An unmapped standard is logged as a warning and converted as
                                // PDF/A-3b, still following the detected color space.
                                finalPdfAType = detectedColorSpace == "RGB" ? PDFAConvertType.PDFA3BRGB : PDFAConvertType.PDFA3BCMYK;
                                break;
                        }
                        // The worker receives the target as the enum member's name, for example
                        // "PDFA3BRGB", not as the enum value.
                        conversionType = finalPdfAType.ToString();
                    }
                }

                // Convert to PDF/A out-of-process
                var pdfaFileName = Guid.NewGuid().ToString("N") + "_pdfa.pdf";
                pdfaOutputPath = Path.Combine(_uploadDirectory, pdfaFileName);

                // Converts the saved upload into a new GUID-named file in the upload directory.
                // The run is given a five-minute limit.
                var result = await ConversionWorker.RunAsync(
                    OfficeConversionKind.PdfTo,
                    savedFilePath,
                    pdfaOutputPath,
                    TimeSpan.FromMinutes(5),
                    _logger,
                    targetType: conversionType);

                // Treats the run as failed if the worker reports failure or produced no output
                // file. The message distinguishes a crash, then a timeout, then any other failure.
                if (!result.Success || !File.Exists(pdfaOutputPath))
                {
                    return new PdfOperationResponse
                    {
                        Success = false,
                        Message = result.Crashed
                            ? "This PDF could not be converted to PDF/A — the converter failed on its structure. Try flattening or re-saving the PDF first."
                            : result.TimedOut
                                ? "PDF/A conversion timed out. The document may be too large or complex."
                                : "Failed to convert to PDF/A."
                    };
                }

                // The converted file is read fully into memory before `finally` deletes it from
                // disk.
                var response = new PdfOperationResponse
                {
                    Success = true,
                    Message = "PDF successfully converted to PDF/A."
                };

                // Read the converted file
                response.FileContent = await File.ReadAllBytesAsync(pdfaOutputPath);
                return response;
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during conversion to PDF/A: {ex.Message} (Code: {ex.ErrorCode})");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to convert PDF to PDF/A.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"Failed to convert PDF to PDF/A: {ex.Message}"
                };
            }
            finally
            {
                // Deletes the saved upload and the converted file on every path through the
                // method, including early returns and exceptions.
                CleanupFiles(savedFilePath, pdfaOutputPath);
            }
        }

        /// <summary>
        /// Removes the specified pages from the document. Page numbers are 1-indexed,
        /// matching the thumbnail viewer. The document must retain at least one page.
        /// </summary>
        public async Task<PdfOperationResponse> RemovePagesAsync(RemovePagesRequest request)
        {
            if (request.File == null)
                return new PdfOperationResponse { Success = false, Message = "No file provided." };

            string tempInputPath = null;
            try
            {
                tempInputPath = await SaveFileToDisk(request.File, _uploadDirectory);

                using (DatalogicsLibraryManager.Instance.Acquire())
                {
                    using (var doc = new Document(tempInputPath))
                    {
                        // A one-page document is refused before the request is checked, since
                        // removing any page would leave it empty.
                        if (doc.NumPages <= 1)
                            return new PdfOperationResponse { Success = false, Message = "The document has only one page and cannot be removed." };

                        var totalPages = doc.NumPages;
                        // Validate every requested page exists BEFORE deleting anything — silently
                        // skipping out-of-range pages would delete a different, unintended set.
                        var requested = (request.PagesToRemove ?? Enumerable.Empty<int>()).ToList();
                        // A null or empty page list is refused. This check runs before the range
                        // check.
                        if (requested.Count == 0)
                            return new PdfOperationResponse { Success = false, Message = "No pages were specified to remove." };

                        // Collects each distinct out-of-range number, sorted ascending. For a
                        // 5-page document and a request of [0, 7, 7, 3], the invalid list is [0,
                        // 7] and the plural message names "0, 7".
                        var invalid = requested.Where(p => p < 1 || p > totalPages).Distinct().OrderBy(p => p).ToList();
                        if (invalid.Count > 0)
                            return new PdfOperationResponse
                            {
                                Success = false,
                                Message = invalid.Count == 1
                                    ? $"Page {invalid[0]} doesn't exist — this document has {totalPages} page(s)."
                                    : $"These pages don't exist in a {totalPages}-page document: {string.Join(", ", invalid)}."
                            };

                        // Duplicates are ignored when counting. In a 3-page document, [1, 2, 3, 3]
                        // has 3 distinct pages and is refused because nothing would remain.
                        if (requested.Distinct().Count() >= totalPages)
                            return new PdfOperationResponse { Success = false, Message = "You can't remove every page — the result would be an empty document." };

                        // Plain "Page N" viewer index -> 0-indexed SDK index.
                        foreach (var pageIndex in request.PagesToRemove.Distinct().Select(p => p - 1).OrderByDescending(p => p))
                        {
                            // Given the checks above and the descending order, each index here is
                            // already in range, so this test only guards the delete.
                            if (pageIndex >= 0 && pageIndex < doc.NumPages)
                            {
                                // Deleting from the highest index down keeps the lower indices in
                                // place. Removing pages 2 and 4 of 5 deletes index 3 first, then
                                // index 1.
                                doc.DeletePages(pageIndex, pageIndex);
                            }
                        }

                        using (var outputStream = new MemoryStream())
                        {
                            doc.Save(SaveFlags.Full, outputStream);
                            return new PdfOperationResponse
                            {
                                Success = true,
                                Message = "Pages removed successfully.",
                                FileContent = outputStream.ToArray()
                            };
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during removing pages: {ex.Message} (Code: {ex.ErrorCode})");
                return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove pages.");
                return new PdfOperationResponse { Success = false, Message = $"Failed to remove pages: {ex.Message}" };
            }
            finally
            {
                CleanupFiles(tempInputPath);
            }
        }

        /// <summary>
        /// Removes the pages detected as blank.
        /// </summary>
        public async Task<PdfOperationResponse> RemoveBlankPagesAsync(RemoveBlankPagesRequest request)
        {
            if (request.File == null)
                return new PdfOperationResponse { Success = false, Message = "No file provided." };

            string tempInputPath = null;
            try
            {
                tempInputPath = await SaveFileToDisk(request.File, _uploadDirectory);

                using (DatalogicsLibraryManager.Instance.Acquire())
                {
                    using (var doc = new Document(tempInputPath))
                    {
                        var blankPageIndices = new List<int>();
                        // Scans every page first and records blank ones by 0-based index, so no
                        // page is deleted while the page count is still being iterated.
                        for (int i = 0; i < doc.NumPages; i++)
                        {
                            using (var page = doc.GetPage(i))
                            {
                                if (IsPageBlank(page))
                                {
                                    blankPageIndices.Add(i);
                                }
                            }
                        }

                        // When no page is blank, the method returns a failure and nothing is
                        // saved.
                        if (blankPageIndices.Count == 0)
                            return new PdfOperationResponse { Success = false, Message = "No blank pages were detected, so the document was left unchanged." };

                        // Deletes in descending order so earlier deletions do not shift the
                        // indices still waiting to be deleted.
                        foreach (var pageIndex in blankPageIndices.OrderByDescending(p => p))
                        {
                            doc.DeletePages(pageIndex, pageIndex);
                        }

                        using (var outputStream = new MemoryStream())
                        {
                            doc.Save(SaveFlags.Full, outputStream);
                            // The message uses the singular for one removed page and the count
                            // otherwise, for example "Removed 3 blank pages."
                            return new PdfOperationResponse
                            {
                                Success = true,
                                Message = blankPageIndices.Count == 1 ? "Removed 1 blank page." : $"Removed {blankPageIndices.Count} blank pages.",
                                FileContent = outputStream.ToArray()
                            };
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during removing blank pages: {ex.Message} (Code: {ex.ErrorCode})");
                return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove blank pages.");
                return new PdfOperationResponse { Success = false, Message = $"Failed to remove blank pages: {ex.Message}" };
            }
            finally
            {
                CleanupFiles(tempInputPath);
            }
        }
    }
}
