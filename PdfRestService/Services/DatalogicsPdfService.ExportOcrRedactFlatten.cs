/*
 * Runs PDF jobs on uploaded files: PowerPoint export, OCR, page-to-image export, pattern
 * redaction, transparency and annotation flattening, linearization and PDF/X conversion. Each
 * method first writes the upload to the upload folder with SaveFileToDisk, then works on that
 * copy. The finally block passes the temporary paths to CleanupFiles. PowerPoint, OCR and PDF/X
 * conversion run in a child process through ConversionWorker.RunAsync and pick up the file it
 * writes. The rest open a Document in this process while holding a license from
 * DatalogicsLibraryManager. Every method catches Exception, so failures come back as a response
 * with Success false; LibraryException is caught first so its error code can go into the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Datalogics.PDFL;
using Microsoft.Extensions.Logging;
using PdfRestService.Models;
using Path = System.IO.Path;

namespace PdfRestService.Services;

public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
{
    /// <summary>
    /// Converts a PDF to PowerPoint in an out-of-process worker; the conversion is bounded by
    /// the worker's timeout rather than an in-process one.
    /// </summary>
    public async Task<PdfOperationResponse> ConvertToPowerPointAsync(ConvertToPdfRequest request)
    {
        // The missing-file check comes before the try, so there is no path yet for the finally
        // block to clean.
        if (request.File == null)
        {
            return new PdfOperationResponse { Success = false, Message = "No file provided." };
        }

        // Both paths start empty so the finally block has a value to pass even when the save
        // throws.
        var inputFilePath = string.Empty;
        var outputFilePath = string.Empty;

        try
        {
            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);

            // GetFileName keeps only the last path segment, so a name like "../x/deck.pptx"
            // becomes "deck.pptx" and the output stays in the upload folder.
            var fileName = Path.GetFileName(request.OutputFileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "converted";
            }
            // Strip any trailing .pptx so the extension we append below is unique.
            while (fileName.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the five characters of ".pptx" each pass, so "deck.pptx.PPTX" becomes
                // "deck.pptx" and then "deck".
                fileName = fileName[..^5];
            }

            // Collision-proof name so concurrent conversions never collide on disk.
            outputFilePath = Path.Combine(_uploadDirectory, $"{Guid.NewGuid():N}_{fileName}.pptx");

            _logger.LogInformation($"Final output path: {outputFilePath}");

            // The worker gets this limit; the same value is reused in the log and the user message
            // below.
            var conversionTimeout = TimeSpan.FromMinutes(5);
            try
            {
                var result = await ConversionWorker.RunAsync(
                    OfficeConversionKind.PowerPoint, inputFilePath, outputFilePath, conversionTimeout, _logger);
                // A worker timeout is rethrown as TimeoutException so it reaches the same catch as
                // a TimeoutException thrown by RunAsync itself, and both give one message.
                if (result.TimedOut)
                {
                    throw new TimeoutException();
                }

                if (!result.Success)
                {
                    return new PdfOperationResponse { Success = false, Message = "Failed to convert PDF to PowerPoint." };
                }
            }
            catch (TimeoutException)
            {
                // The "0" format prints whole minutes, so the five-minute limit reads "5 minutes".
                _logger.LogError("ConvertToPowerPoint timed out after {Timeout} for {Input}", conversionTimeout, inputFilePath);
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"Conversion timed out after {conversionTimeout.TotalMinutes:0} minutes. The PDF may be too large or complex to convert.",
                };
            }

            // Check if file exists
            if (File.Exists(outputFilePath))
            {
                _logger.LogInformation($"Confirmed file exists at: {outputFilePath}");
            }
            else
            {
                // Check whether the file was written with a doubled extension
                var doublePptxPath = outputFilePath + ".pptx";
                // If the worker appended its own extension, for example "abc_deck.pptx.pptx", the
                // file is renamed to the expected path so FilePath below points at a real file.
                if (File.Exists(doublePptxPath))
                {
                    _logger.LogWarning($"File was created with double extension at: {doublePptxPath}");
                    // Move it to the correct location
                    File.Move(doublePptxPath, outputFilePath);
                }
                else
                {
                    _logger.LogWarning($"Could not find output file at expected path: {outputFilePath}");
                    return new PdfOperationResponse { Success = false, Message = "Conversion reported success but the output file was not produced." };
                }
            }

            // The result travels by FilePath; FileContent is an empty array and the file stays on
            // disk for the caller to read.
            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF successfully converted to PowerPoint.",
                FilePath = outputFilePath,
                FileContent = Array.Empty<byte>() // Return empty array instead of null
            };
        }
        catch (LibraryException ex)
        {
            // Both the log and the response carry the native error code.
            _logger.LogError(ex, $"LibraryException during ConvertToPowerPoint: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert PDF to PowerPoint.");
            return new PdfOperationResponse { Success = false, Message = $"Failed to convert PDF to PowerPoint: {ex.Message}" };
        }
        finally
        {
            // Only the saved input is removed here.
            CleanupFiles(new[] { inputFilePath });
            // Note: We don't cleanup the output file here as it needs to be returned
        }
    }

    public async Task<PdfOperationResponse> OcrPdfAsync(OcrPdfRequest request)
    {
        // All three paths start empty so the finally block can pass them even if a step before
        // their assignment throws.
        var savedFilePath = string.Empty;
        var outputFilePath = string.Empty;
        var ocrOutputPath = string.Empty;

        try
        {
            // This throws inside the try, so the general Exception handler returns it as
            // "Unexpected error: Uploaded file is missing."
            if (request.File == null)
            {
                throw new ArgumentException("Uploaded file is missing.");
            }
            savedFilePath = await SaveFileToDisk(request.File, _uploadDirectory);
            // Accept an optional OutputFileName and fall back to a clean "ocr_output.pdf".
            outputFilePath = SafeOutputPath(_tempDirectory, request.OutputFileName, "ocr_output.pdf");

            // Determine which requested languages are actually supported. Unsupported ones are
            // rejected up-front rather than failing deep inside the native engine.
            var requestedLanguages = (request.Languages ?? new List<string>())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Select(l => l.Trim())
                .ToList();
            // Names are trimmed and blanks dropped before the lookup. Any name that is not a key
            // of SupportedOcrLanguages fails the whole request before any work is done. For
            // example, ["A", " B "] with only A as a key returns a message naming "B".
            var unsupportedLanguages = requestedLanguages
                .Where(l => !SupportedOcrLanguages.ContainsKey(l))
                .ToList();
            if (unsupportedLanguages.Count > 0)
            {
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"OCR is not available for the selected language(s): {string.Join(", ", unsupportedLanguages)}. The required recognition data is not installed on the server. Please choose a supported language."
                };
            }

            // Convert the requested languages to SDK language settings.
            var ocrSettings = new List<LanguageSetting>();
            // A name that passes the support check but is not a Language enum member (parsed
            // case-insensitively) is skipped without error.
            foreach (var lang in requestedLanguages)
            {
                if (Enum.TryParse<Language>(lang, true, out var parsedLanguage))
                {
                    ocrSettings.Add(new LanguageSetting(parsedLanguage, verifyText: false));
                }
            }
            // An empty or null language list, or one where nothing parsed, falls back to English.
            if (ocrSettings.Count == 0)
            {
                ocrSettings.Add(new LanguageSetting(Language.English, verifyText: false));
            }

            // The GUID prefix gives every call its own OCR output file in the shared upload
            // folder.
            ocrOutputPath = Path.Combine(_uploadDirectory, $"{Guid.NewGuid():N}_ocr.pdf");

            // The child process receives the enum names joined by commas; the English fallback
            // alone gives "English".
            var languageArg = string.Join(",", ocrSettings.Select(l => l.Language.ToString()));

            // Run the OCR step in a child process so a native crash in the recogniser cannot
            // take down this service.
            var ocrResult = await ConversionWorker.RunAsync(
                OfficeConversionKind.Ocr, savedFilePath, ocrOutputPath,
                TimeSpan.FromMinutes(10), _logger, commandLineArgument: languageArg);
            // Success needs both a successful worker result and an output file on disk.
            if (!ocrResult.Success || !File.Exists(ocrOutputPath))
            {
                // The message lists the languages as the caller sent them, before trimming.
                var langs = string.Join(", ", request.Languages ?? new List<string>());
                var childMsg = ocrResult.Detail ?? string.Empty;
                // A failed font embed or a native failure means the selected language/document
                // cannot be OCR'd here — surface a friendly message.
                if (childMsg.Contains("Can't find font", StringComparison.OrdinalIgnoreCase) ||
                    childMsg.Contains("internal error", StringComparison.OrdinalIgnoreCase))
                {
                    // Font or internal-error text in the child's detail is turned into the
                    // language-support message instead of a generic failure.
                    _logger.LogWarning("OCR font embedding failed for language(s) {Languages}: {Detail}", langs, childMsg);
                    return new PdfOperationResponse
                    {
                        Success = false,
                        Message = $"OCR for the selected language(s) ({langs}) is not fully supported yet — the text was recognised but the required fonts for embedding the text layer are not available on the server. Please try a different language or contact support."
                    };
                }
                // A timeout is checked before a crash, and a crash before the plain failure
                // message.
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = ocrResult.TimedOut
                        ? "OCR timed out. The document may be too large or too complex to recognise."
                        : ocrResult.Crashed
                            ? "This PDF could not be processed by OCR — the recogniser failed on its structure. Try flattening or re-saving the PDF first."
                            : "OCR could not be performed on this PDF."
                };
            }

            // The bytes are read here because the finally block deletes ocrOutputPath.
            return new PdfOperationResponse
            {
                Success = true,
                Message = "OCR successfully performed on PDF.",
                FileContent = await File.ReadAllBytesAsync(ocrOutputPath)
            };

        }
        catch (LibraryException ex) when (ex.Message.Contains("Can't find font", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("internal error", StringComparison.OrdinalIgnoreCase))
        {
            // This filtered catch must stay above the plain LibraryException catch, or the plain
            // one would take these errors first.
            var langs = string.Join(", ", request.Languages);
            _logger.LogWarning(ex, "OCR font embedding failed for language(s) {Languages}: {Message}", langs, ex.Message);
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"OCR for the selected language(s) ({langs}) is not fully supported yet — the text was recognised but the required fonts for embedding the text layer are not available on the server. Please try a different language or contact support."
            };
        }
        catch (LibraryException ex)
        {
            // Any other native error gets its message and code in the response.
            _logger.LogError(ex, "LibraryException during OCR: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        // Font-resolution / OCR-engine failures reported as an ApplicationException get a
        // friendly, actionable message.
        catch (ApplicationException ex) when (ex.Message.Contains("Can't find font", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("can't initialize engine", StringComparison.OrdinalIgnoreCase))
        {
            // Font-lookup or engine-startup failures raised in this process get the same kind of
            // language-support message.
            var langs = string.Join(", ", request.Languages);
            _logger.LogWarning(ex, "OCR failed for language(s) {Languages}: {Message}", langs, ex.Message);
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"OCR for the selected language(s) ({langs}) is not fully supported yet — the required fonts or language data are not available on the server. Please try a different language or contact support."
            };
        }
        catch (Exception ex)
        {
            // This also handles the missing-file ArgumentException thrown above.
            _logger.LogError(ex, "Unexpected error during OCR.");
            return new PdfOperationResponse { Success = false, Message = $"Unexpected error: {ex.Message}" };
        }
        finally
        {
            // Removes the saved upload and both output paths.
            CleanupFiles(new[] { savedFilePath, outputFilePath, ocrOutputPath });
        }
    }

    public async Task<PdfOperationResponse> ConvertToImagesAsync(ConvertPDFToImageRequest request)
    {
        var inputFilePath = string.Empty;
        // The 32-hex-digit GUID prefix gives each call its own image folder and zip: an empty or
        // dot-only name never makes the shared temp folder itself the folder deleted in finally,
        // and two calls with the same name never share one.
        var outputName = $"{Guid.NewGuid():N}_{Path.GetFileNameWithoutExtension(request.OutputFileName ?? "converted")}";
        // The license is acquired before the missing-file check, so even an empty request goes
        // through Acquire.
        try
        {
            // Hold the license acquisition for the entire operation rather than once per page.
            using var _license = DatalogicsLibraryManager.Instance.Acquire();

            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);
            // Rendered pages go into a per-call folder under the temp directory, named from the
            // GUID prefix.
            var outputDirectory = Path.Combine(_tempDirectory, outputName);

            if (!Directory.Exists(outputDirectory))
                Directory.CreateDirectory(outputDirectory);

            // The document is opened from the saved copy, not from the request stream.
            using var doc = new Document(inputFilePath);

            // Matching is on the lower-cased name, and any format not listed falls to JPEG. For
            // example "GIF" produces ".jpg" files.
            String formatName = (request.Format ?? "jpg").ToLowerInvariant();
            ImageType image_format;
            CompressionCode compCode;
            string ext;
            switch (formatName)
            {
                case "png":
                    image_format = ImageType.PNG; compCode = CompressionCode.ZLIB; ext = "png"; break;
                case "tiff":
                case "tif":
                    // Both "tif" and "tiff" produce files ending in ".tiff".
                    image_format = ImageType.TIFF; compCode = CompressionCode.TIFF_LZW; ext = "tiff"; break;
                case "bmp":
                    image_format = ImageType.BMP; compCode = CompressionCode.RLE; ext = "bmp"; break;
                default: // "jpg" / "jpeg"
                    image_format = ImageType.JPEG; compCode = CompressionCode.DCT; ext = "jpg"; break;
            }

            ImageSaveParams imgSaveParams = new ImageSaveParams
            {
                Compression = compCode
            };

            // The quality setting picks both the JPEG quality and the render DPI; any value not
            // listed gets the Medium pair of 75 and 300.
            int jpeg_quality;
            double resolution;
            switch (request.Quality)
            {
                case ImageQuality.Low:
                    jpeg_quality = 50; resolution = 150; break;
                case ImageQuality.Medium:
                    jpeg_quality = 75; resolution = 300; break;
                case ImageQuality.High:
                    jpeg_quality = 95; resolution = 600; break;
                default:
                    jpeg_quality = 75; resolution = 300; break;
            }

            // JPEG quality is set only for JPEG; other formats use only the compression chosen
            // above.
            if (image_format == ImageType.JPEG)
            {
                imgSaveParams.JPEGQuality = jpeg_quality;
            }

            _logger.LogInformation($"Converting PDF to {ext.ToUpper()} images at {resolution} DPI");

            // Pages are zero-based but file names are one-based, so page 0 is saved as page_1.jpg.
            for (int pageNum = 0; pageNum < doc.NumPages; pageNum++)
            {
                using var page = doc.GetPage(pageNum);
                // UseAnnotFaces draws annotation appearances into the image, and every page is
                // rendered as DeviceRGB.
                var pageImageParams = new PageImageParams
                {
                    PageDrawFlags = DrawFlags.DoLazyErase | DrawFlags.UseAnnotFaces,
                    HorizontalResolution = resolution,
                    VerticalResolution = resolution,
                    ImageColorSpace = ColorSpace.DeviceRGB
                };
                // Renders the crop box at the chosen DPI. A 612 by 792 point box at 300 DPI is
                // 612/72*300 by 792/72*300, or 2550 by 3300 pixels.
                using var image = page.GetImage(page.CropBox, pageImageParams);
                var imagePath = Path.Combine(outputDirectory, $"page_{pageNum + 1}.{ext}");
                image.Save(imagePath, image_format, imgSaveParams);
                _logger.LogDebug($"Generated image for page {pageNum + 1} at resolution {image.Width}x{image.Height} pixels");
            }

            var zipPath = Path.Combine(_tempDirectory, $"{outputName}.zip");
            // ZipFile.CreateFromDirectory throws if the destination file already exists, so an old
            // zip at this path is removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // The zip holds the page images at its root, because the folder itself is not included
            // by default.
            ZipFile.CreateFromDirectory(outputDirectory, zipPath);

            // The zip is returned by path and is not removed in finally; only the input and the
            // image folder are.
            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF successfully converted to images.",
                FileContent = Array.Empty<byte>(),
                FilePath = zipPath
            };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, $"LibraryException during ConvertToImages: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert PDF to images.");
            return new PdfOperationResponse { Success = false, Message = $"Failed to convert PDF to images: {ex.Message}" };
        }
        finally
        {
            // The image folder is deleted recursively. A cleanup error is only logged, so it never
            // replaces the response already chosen.
            CleanupFiles(new[] { inputFilePath });
            try
            {
                if (Directory.Exists(Path.Combine(_tempDirectory, outputName)))
                {
                    Directory.Delete(Path.Combine(_tempDirectory, outputName), true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error during cleanup of temporary files");
            }
        }
    }

    public async Task<PdfOperationResponse> RedactPdfAsync(RedactPdfRequest request)
    {
        var inputFilePath = string.Empty;
        var outputFilePath = string.Empty;
        try
        {
            // ReSharper disable once UnusedVariable - license kept alive for the lifetime of this try block
            using var _ = DatalogicsLibraryManager.Instance.Acquire();

            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);
            outputFilePath = SafeOutputPath(_tempDirectory, request.OutputFileName, "redacted.pdf");

            using var doc = new Document(inputFilePath);
            var finderConfig = new WordFinderConfig { NoHyphenDetection = true };
            using var textFinder = new DocTextFinder(doc, finderConfig);

            // RGB parts run from 0 to 1, so (1, 0, 0) is red.
            var redactColor = new Color(1, 0, 0); // Red for marking
            var markRegex = new List<string>();

            if (request.RedactCreditCardNumbers)
            {
                // Matches 13 to 16 digits, each optionally followed by spaces or hyphens, for
                // example "1234-5678-9012-3456".
                markRegex.Add(@"\b(?:\d[ -]*?){13,16}\b");
            }

            if (request.RedactPhoneNumbers)
            {
                // An optional "+", a one-to-three-digit prefix, an optional bracketed group and
                // further digit groups split by spaces, dots or hyphens.
                markRegex.Add(@"\+?\d{1,3}\s?\(?\d{1,4}\)?[\s.-]?\d{1,4}[\s.-]?\d{1,4}[\s.-]?\d{1,9}");
            }

            if (request.RedactEmails)
            {
                // A local part, "@", a domain and a top-level part of at least two letters.
                markRegex.Add(@"\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b");
            }

            // Caller patterns run after the built-in ones. A null list makes AddRange throw, and
            // the general catch turns that into a failure response.
            markRegex.AddRange(request.OtherPatterns);

            foreach (var pattern in markRegex)
            {
                // Each pattern is searched across every page, from 0 to NumPages - 1. Text that
                // matches two patterns is marked twice.
                var results = textFinder.GetMatchList(0, doc.NumPages - 1, pattern);
                foreach (var result in results)
                {
                    // A match can span pages, so each quad group carries its own page number and
                    // gets its own Redaction.
                    foreach (DocTextFinderQuadInfo quadInfo in result.QuadInfo)
                    {
                        int pageNum = quadInfo.PageNum;
                        var quadPoints = quadInfo.Quads;
                        using var page = doc.GetPage(pageNum);
                        var redaction = new Redaction(page, quadPoints, redactColor)
                        {
                            FillNormal = true
                        };
                        // Sets the fill to the same red at full opacity.
                        redaction.SetFillColor(redactColor, 1.0); // alpha is required (0.0-1.0)
                    }
                }
            }

            // All marks are placed first and then applied in one call over the whole document.
            doc.ApplyRedactions();

            using var ms = new MemoryStream();
            // The redacted document is saved to memory and returned as bytes.
            doc.Save(SaveFlags.Full, ms);
            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF successfully redacted.",
                FileContent = ms.ToArray()
            };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, $"LibraryException during RedactPdf: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to redact PDF.");
            return new PdfOperationResponse { Success = false, Message = $"Failed to redact PDF: {ex.Message}" };
        }
        finally
        {
            CleanupFiles(new[] { inputFilePath, outputFilePath });
        }
    }

    public async Task<PdfOperationResponse> FlattenTransparenciesAsync(ConvertToPdfRequest request)
    {
        var inputFilePath = string.Empty;
        var outputFilePath = string.Empty;
        try
        {
            // ReSharper disable once UnusedVariable - license kept alive for the lifetime of this try block
            using var _ = DatalogicsLibraryManager.Instance.Acquire();

            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }
            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);
            outputFilePath = SafeOutputPath(_uploadDirectory, request.OutputFileName, "flattened.pdf");

            using var doc = new Document(inputFilePath);
            // Flattening works on the open document in memory; the saved copy on disk is not
            // rewritten.
            doc.FlattenTransparency();

            using var ms = new MemoryStream();
            // The result is returned as bytes from the in-memory save.
            doc.Save(SaveFlags.Full, ms);
            return new PdfOperationResponse
            {
                Success = true,
                Message = "Transparencies flattened successfully.",
                FileContent = ms.ToArray()
            };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, $"LibraryException during FlattenTransparencies: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            return new PdfOperationResponse { Success = false, Message = $"Failed to flatten transparencies: {ex.Message}" };
        }
        finally
        {
            CleanupFiles(new[] { inputFilePath, outputFilePath });
        }
    }

    public async Task<PdfOperationResponse> FlattenAnnotationsAsync(ConvertToPdfRequest request)
    {
        var inputFilePath = string.Empty;
        var outputFilePath = string.Empty;
        try
        {
            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }
            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);
            outputFilePath = SafeOutputPath(_uploadDirectory, request.OutputFileName, "flattened_annotations.pdf");

            // The open Document is disposed before the license acquisition is released.
            byte[] flattenedBytes;
            using (DatalogicsLibraryManager.Instance.Acquire())
            using (var doc = new Document(inputFilePath))
            using (var ms = new MemoryStream())
            {
                // Runs on the open document before it is saved into the stream.
                FlattenNonFormAnnotationsCore(doc);
                doc.Save(SaveFlags.Full, ms);
                // The bytes are copied out before the using blocks dispose the stream, the
                // document and then the license.
                flattenedBytes = ms.ToArray();
            }

            return new PdfOperationResponse
            {
                Success = true,
                Message = "Annotations flattened successfully.",
                FileContent = flattenedBytes
            };
        }
        catch (LibraryException ex)
        {
            // Log the native error code for triage but don't echo it (or the raw native message) to
            // the caller.
            _logger.LogError(ex, "LibraryException during FlattenAnnotations: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            return new PdfOperationResponse { Success = false, Message = "The PDF could not be flattened. Please check your file and try again." };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to flatten annotations.");
            return new PdfOperationResponse { Success = false, Message = $"Failed to flatten annotations: {ex.Message}" };
        }
        finally
        {
            CleanupFiles(new[] { inputFilePath, outputFilePath });
        }
    }

    public async Task<PdfOperationResponse> LinearizePdfAsync(LinearizePdfRequest request)
    {
        var inputFilePath = string.Empty;
        try
        {
            // ReSharper disable once UnusedVariable - license kept alive for the lifetime of this try block
            using var _ = DatalogicsLibraryManager.Instance.Acquire();

            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);
            using var doc = new Document(inputFilePath);
            using var ms = new MemoryStream();
            // The Linearized flag writes the file for page-at-a-time loading, alongside a full
            // save.
            doc.Save(SaveFlags.Full | SaveFlags.Linearized, ms);

            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF linearized successfully.",
                FileContent = ms.ToArray()
            };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, $"LibraryException during LinearizePdf: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to linearize PDF.");
            return new PdfOperationResponse { Success = false, Message = $"Failed to linearize PDF: {ex.Message}" };
        }
        finally
        {
            // Only the saved input is written to disk, so it is the only file removed.
            CleanupFiles(new[] { inputFilePath });
        }
    }

    public async Task<PdfOperationResponse> ConvertToPdfXAsync(ConvertToPdfXRequest request)
    {
        if (request.File == null)
        {
            return new PdfOperationResponse { Success = false, Message = "No file provided." };
        }

        var savedFilePath = string.Empty;
        var pdfxOutputPath = string.Empty;

        try
        {
            savedFilePath = await SaveFileToDisk(request.File, _uploadDirectory);

            // Any compliance value not listed maps to X1a.
            var pdfXConvertType = request.PdfXCompliance switch
            {
                PdfXType.X1a => PDFXConvertType.X1a,
                PdfXType.X3  => PDFXConvertType.X3,
                PdfXType.X4  => PDFXConvertType.X4,
                PdfXType.X6  => PDFXConvertType.X6,
                _            => PDFXConvertType.X1a
            };

            pdfxOutputPath = Path.Combine(_uploadDirectory, $"{Guid.NewGuid():N}_pdfx.pdf");

            // Run in a child process, not in-process, so a native crash in the converter
            // leaves this service running and the caller gets a friendly error.
            var pdfxResult = await ConversionWorker.RunAsync(
                OfficeConversionKind.PdfX, savedFilePath, pdfxOutputPath,
                TimeSpan.FromMinutes(5), _logger, commandLineArgument: pdfXConvertType.ToString());

            if (!pdfxResult.Success || !File.Exists(pdfxOutputPath))
            {
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = pdfxResult.Crashed
                        ? "This PDF could not be converted to PDF/X — the converter failed on its structure. Try flattening or re-saving the PDF first."
                        : pdfxResult.TimedOut
                            ? "PDF/X conversion timed out. The document may be too large or complex."
                            : "PDF/X conversion failed."
                };
            }

            // Read before the finally block deletes the PDF/X output file.
            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF converted to PDF/X successfully.",
                FileContent = await File.ReadAllBytesAsync(pdfxOutputPath)
            };
        }
        catch (LibraryException ex)
        {
            _logger.LogError(ex, $"LibraryException during ConvertToPdfX: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert to PDF/X.");
            // Unlike the other methods, this message is the raw exception text with no prefix.
            return new PdfOperationResponse { Success = false, Message = ex.Message };
        }
        finally
        {
            // Removes both the saved upload and the child's output.
            CleanupFiles(new[] { savedFilePath, pdfxOutputPath });
        }
    }
} 
