/*
 * Implements page extraction, splitting, reorganising, compression, repair and PDF-to-Word/Excel
 * conversion, each as one async method that returns a response object and does not let errors
 * escape as exceptions. Most methods follow the same path: reject a missing upload, save it under
 * _uploadDirectory with SaveFileToDisk, hold the handle from
 * DatalogicsLibraryManager.Instance.Acquire() while Document objects are in use, and remove the
 * saved input in a finally block through CleanupFiles. The page-editing methods build a new
 * Document with InsertPages and return the saved bytes. The Word and Excel methods instead run
 * ConversionWorker out of process and return a path to an output file under _uploadDirectory,
 * which is left on disk for the caller.
 */
using Datalogics.PDFL;
using Microsoft.Extensions.Logging;
using PdfRestService.Models;
using Path = System.IO.Path;

namespace PdfRestService.Services;

public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
{
    /// <summary>
    /// Returns a new PDF holding the requested 1-based pages, sorted into ascending page order. The
    /// request is rejected before any copying if the list is empty or any page is out of range.
    /// </summary>
    public async Task<PdfOperationResponse> ExtractPagesAsync(ExtractPagesRequest request)
    {
        // This check runs before anything is written to disk, so this early return leaves no file
        // to clean up.
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No file provided." };

        // Starts as an empty string so the finally block has a value to pass to CleanupFiles even
        // when SaveFileToDisk throws before the assignment.
        var inputPath = string.Empty;
        try
        {
            inputPath = await SaveFileToDisk(request.File, _uploadDirectory);

            // The using declarations below are disposed in reverse order, so both Document objects
            // are released before this handle is.
            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var inputDocument = new Document(inputPath);
            var totalPages = inputDocument.NumPages;
            // A null PagesToExtract is treated as an empty list, which leads to the "No pages"
            // message rather than an exception. Past this check, request.PagesToExtract is known
            // to be non-null.
            var requested = (request.PagesToExtract ?? []).ToList();

            if (requested.Count == 0)
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = "No pages were specified to extract."
                };

            // Anything outside 1..totalPages is a client error — surface it
            // before the copy loop runs so a bad pagesToExtract still produces
            // a well-formed error response.
            var outOfRange = requested.Where(p => p < 1 || p > totalPages).Distinct().OrderBy(p => p).ToList();
            // Worked example for a 5-page document: a request of [0, 7, 7, 3] gives outOfRange [0,
            // 7] and the message "These pages don't exist in a 5-page document: 0, 7." A request
            // of [9] alone gives the single-page wording.
            if (outOfRange.Count > 0)
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = outOfRange.Count == 1
                        ? $"Page {outOfRange[0]} doesn't exist — this document has {totalPages} page(s)."
                        : $"These pages don't exist in a {totalPages}-page document: {string.Join(", ", outOfRange)}."
                };

            // A placeholder page of 612 by 792 points is created in the empty output document.
            // After the copy loop, its handle is disposed and page index 0 is deleted, so the
            // saved file contains only the copied pages.
            using var outputDocument = new Document();
            var pageRect = new Rect(0, 0, 612, 792);
            var dummyPage = outputDocument.CreatePage(-1, pageRect);

            // Converts to 0-based indices and sorts them, so a request of [3, 1] produces pages 1
            // then 3 whatever order the client gave. A page listed twice is copied twice, because
            // there is no Distinct here.
            foreach (var pageIndex in request.PagesToExtract.Select(p => p - 1).OrderBy(p => p))
            {
                // Every index has already passed the range check above. This re-checks against
                // NumPages right before each copy.
                if (pageIndex >= 0 && pageIndex < inputDocument.NumPages)
                {
                    try
                    {
                        // Copies exactly one page, including everything PageInsertFlags.All
                        // selects.
                        outputDocument.InsertPages(-2, inputDocument, pageIndex, 1, PageInsertFlags.All);
                    }
                    catch (Datalogics.PDFL.LibraryException ex) when (ex.Message.Contains("An incorrect structure tree was found in the PDF file but operation continued"))
                    {
                        // Only a LibraryException whose message contains that structure-tree text
                        // is tolerated. It is written to standard output and the loop moves on to
                        // the next page. Any other library error falls through to the outer catch
                        // and fails the whole request.
                        Console.Out.WriteLine(ex.Message);
                    }
                }
            }

            // Disposes the placeholder's handle and then deletes page index 0. Both steps must
            // come after the copies and before Save.
            dummyPage.Dispose();
            outputDocument.DeletePages(0, 0);

            // The document is saved to memory, so the response carries the bytes and no output
            // file is created on disk.
            using var ms = new MemoryStream();
            outputDocument.Save(SaveFlags.Full, ms);

            return new PdfOperationResponse
            {
                Success = true,
                Message = "Pages extracted successfully.",
                FileContent = ms.ToArray()
            };
        }
        catch (Datalogics.PDFL.LibraryException ex)
        {
            // Library failures put the library's ErrorCode into both the log entry and the client
            // message.
            _logger.LogError(ex, $"LibraryException during extracting pages: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            // Any other exception, such as a failure while saving the upload, is reported with its
            // message appended.
            _logger.LogError(ex, "Failed to extract pages.");
            return new PdfOperationResponse
            {
                Success = false,
                Message = "Failed to extract pages: " + ex.Message
            };
        }
        finally
        {
            // Runs on every exit after the try begins, including the validation early returns, so
            // the saved upload never outlives the request.
            CleanupFiles(inputPath);
        }
    }

    /// <summary>
    /// Builds one PDF per entry in PageRangeGroups, where each group is a list of 1-based inclusive
    /// ranges. The results are returned either as separate files or merged into one document.
    /// </summary>
    public async Task<SplitOperationResponse> SplitPdfAsync(SplitPdfRequest request)
    {
        var inputPath = string.Empty;
        try
        {
            // The handle is acquired before the null-file check, so it is taken and released even
            // for that early return.
            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            if (request.File == null)
                return new SplitOperationResponse { Success = false, Message = "No file provided." };

            inputPath = await SaveFileToDisk(request.File, _uploadDirectory);
            using var inputDocument = new Document(inputPath);
            var fileContents = new List<byte[]>();
            var fileNames = new List<string>();

            // A null PageRangeGroups raises a NullReferenceException here. The general catch turns
            // it into "Failed to split PDF: ...".
            foreach (var rangeGroup in request.PageRangeGroups)
            {
                // Each group gets its own document, disposed at the end of every loop pass once
                // its bytes have been captured.
                using var outputDocument = new Document();
                var pageDescriptions = new List<string>();

                foreach (var range in rangeGroup)
                {
                    // Converts to 0-based inclusive bounds. For example, range 3-5 becomes indices
                    // 2..4.
                    var startPage = range.StartPage - 1;
                    var endPage = range.EndPage - 1;

                    // One bad range fails the whole request and discards any groups already built.
                    // For example, in a 10-page document, range 8-11 gives endPage 10, which is >=
                    // 10, so it is rejected. A range such as 5-3 is rejected by startPage >
                    // endPage.
                    if (startPage < 0 || endPage >= inputDocument.NumPages || startPage > endPage)
                        return new SplitOperationResponse
                        {
                            Success = false,
                            Message = $"Invalid page range: {range.StartPage}-{range.EndPage}. Document has {inputDocument.NumPages} pages."
                        };

                    // A single-page range is described as "4" and a wider one as "4-6". These
                    // strings feed only the file name built below.
                    if (range.StartPage == range.EndPage)
                    {
                        pageDescriptions.Add($"{range.StartPage}");
                    }
                    else
                    {
                        pageDescriptions.Add($"{range.StartPage}-{range.EndPage}");
                    }
                    // Inclusive count: 2..4 gives 4 - 2 + 1 = 3 pages.
                    var pageCount = endPage - startPage + 1;
                    try
                    {
                        // Copies all pageCount pages of the range in one call.
                        outputDocument.InsertPages(-2, inputDocument, startPage, pageCount, PageInsertFlags.All);
                    }
                    catch (Datalogics.PDFL.LibraryException ex)
                    {
                        // A failed insert ends the whole request, not just this group.
                        _logger.LogError(ex, $"Error inserting pages {range.StartPage}-{range.EndPage}: {ex.Message}");
                        return new SplitOperationResponse
                        {
                            Success = false,
                            Message = $"Error processing pages {range.StartPage}-{range.EndPage}: {ex.Message}"
                        };
                    }
                }

                // fileContents and fileNames are appended once per group in the same order, so
                // their indices stay aligned.
                using var ms = new MemoryStream();
                outputDocument.Save(SaveFlags.Full, ms);
                fileContents.Add(ms.ToArray());

                // Examples: ["4"] gives "pages_4"; ["1-3", "5", "7-9"] gives "pages_1-3_5_7-9";
                // ["1", "3", "5", "7"] gives "pages_1_through_7". Names carry no extension, and
                // two groups with identical ranges get identical names.
                var fileName = pageDescriptions.Count == 1
                    ? $"pages_{pageDescriptions[0]}"
                    : pageDescriptions.Count <= 3
                        ? $"pages_{string.Join("_", pageDescriptions)}"
                        : $"pages_{pageDescriptions[0]}_through_{pageDescriptions[^1]}";

                fileNames.Add(fileName);
            }

            // In single-file mode, each group's saved bytes are reopened and copied into one
            // combined document in group order. The fileNames list is not used in this mode.
            if (request.OutputAsSingleFile)
            {
                using var combinedDocument = new Document();

                foreach (var pdfBytes in fileContents)
                {
                    // Each group's bytes are reopened from memory, so the merge works from exactly
                    // what was saved per group.
                    using var inputStream = new MemoryStream(pdfBytes);
                    inputStream.Position = 0;
                    try
                    {
                        using var tempDoc = new Document(inputStream);
                        // Copies every page of the reopened group document into the combined one.
                        combinedDocument.InsertPages(-2, tempDoc, 0, -3, PageInsertFlags.All);
                    }
                    catch (Datalogics.PDFL.LibraryException ex)
                    {
                        // A merge failure discards all work and fails the request.
                        _logger.LogError(ex, $"Error merging document: " + ex.Message);
                        return new SplitOperationResponse
                        {
                            Success = false,
                            Message = $"Error merging documents: " + ex.Message
                        };
                    }
                }
                using var combinedStream = new MemoryStream();
                combinedDocument.Save(SaveFlags.Full, combinedStream);
                // Single-file mode returns one byte array in FileContent and leaves FilesContent
                // unset.
                return new SplitOperationResponse
                {
                    Success = true,
                    Message = "PDF split successfully into a single file.",
                    FileContent = combinedStream.ToArray()
                };
            }

            // Multi-file mode returns the parallel FilesContent and FileNames lists. An empty
            // PageRangeGroups reaches this point with two empty lists and Success true.
            return new SplitOperationResponse
            {
                Success = true,
                Message = "PDF split successfully into multiple files.",
                FilesContent = fileContents,
                FileNames = fileNames
            };
        }
        catch (Datalogics.PDFL.LibraryException ex)
        {
            // Library errors include the ErrorCode, matching the other operations.
            _logger.LogError(ex, $"LibraryException during splitting PDF: {ex.Message} (Code: {ex.ErrorCode})");
            return new SplitOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            // Other exceptions, including a null PageRangeGroups, end here.
            _logger.LogError(ex, "Failed to split PDF.");
            return new SplitOperationResponse
            {
                Success = false,
                Message = "Failed to split PDF: " + ex.Message
            };
        }
        finally
        {
            // Removes the saved upload whichever way the method exits.
            CleanupFiles(inputPath);
        }
    }

    /// <summary>
    /// Builds a new PDF from the ordered PagesInfo list. Each entry adds a blank page, a page from
    /// one of the uploaded insert files, or a page from the main document, optionally rotated
    /// first.
    /// </summary>
    public async Task<PdfOperationResponse> ReorganizePdfAsync(ReorganizePdfRequest request)
    {
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No file provided." };

        var filePath = string.Empty;
        try
        {
            // The main file and every insert file are saved to disk before the library handle is
            // acquired.
            filePath = await SaveFileToDisk(request.File, _uploadDirectory);

            var savedInsertPaths = new Dictionary<string, string>();
            if (request.InsertFiles != null)
            {
                // Each insert file is saved under its client-supplied key, which PagesInfo entries
                // later refer to through FileKey.
                foreach (var (key, file) in request.InsertFiles)
                    savedInsertPaths[key] = await SaveFileToDisk(file, _uploadDirectory);
            }

            // The handle is held until the method returns, after the insert documents and both
            // main documents have been disposed.
            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var inputDocument = new Document(filePath);
            using var outputDocument = new Document();

            // The main document's first MediaBox sizes both the placeholder page and every blank
            // page. A document with no pages falls back to a 612 by 792 point rectangle.
            var firstPageRect = inputDocument.NumPages > 0
                ? inputDocument.GetPage(0).MediaBox
                : new Datalogics.PDFL.Rect(0, 0, 612, 792);
            // Placeholder page, deleted as page index 0 once all entries have been processed.
            var dummyPage = outputDocument.CreatePage(-1, firstPageRect);

            // Pre-open each insert source so the per-page loop can
            // InsertPages from it directly.
            var openedInsertDocs = new Dictionary<string, (Document Doc, string Path)>();
            // The inner finally disposes every insert document and removes its file whether the
            // loop completes or throws. This happens before the output document is saved.
            try
            {
                // One Document is opened per saved insert file, paired with its path so the
                // finally block can clean both up.
                foreach (var (key, path) in savedInsertPaths)
                    openedInsertDocs[key] = (new Datalogics.PDFL.Document(path), path);

                // Output order is exactly the order of PagesInfo. Entries that fail their checks
                // add nothing, and no error is raised for them.
                foreach (var pageInfo in request.PagesInfo)
                {
                    // A negative PageIndex always adds a blank page, whatever Source says.
                    if (pageInfo.PageIndex < 0)
                    {
                        outputDocument.CreatePage(-2, firstPageRect);
                    }
                    else if (string.Equals(pageInfo.Source, "insert", StringComparison.OrdinalIgnoreCase)
                          && !string.IsNullOrEmpty(pageInfo.FileKey))
                    {
                        // An unknown FileKey or an out-of-range index skips the entry. For
                        // example, PageIndex 3 in a 3-page insert file adds nothing.
                        if (openedInsertDocs.TryGetValue(pageInfo.FileKey, out var insertHandle)
                            && pageInfo.PageIndex >= 0 && pageInfo.PageIndex < insertHandle.Doc.NumPages)
                        {
                            // Rotation is set on the page in the in-memory source document, not
                            // only on the copy. If the same page appears again later with angle 0,
                            // it is copied with the earlier rotation.
                            if (pageInfo.RotationAngle != 0)
                            {
                                using var insertPage = insertHandle.Doc.GetPage(pageInfo.PageIndex);
                                insertPage.Rotation = (Datalogics.PDFL.PageRotation)pageInfo.RotationAngle;
                            }

                            // Copies the single insert page after any rotation has been applied.
                            outputDocument.InsertPages(-2, insertHandle.Doc, pageInfo.PageIndex, 1, PageInsertFlags.All);
                        }
                    }
                    else
                    {
                        // Any other Source value reaches this branch, including "insert" with an
                        // empty FileKey, so that case takes the page from the main document.
                        if (pageInfo.PageIndex >= 0 && pageInfo.PageIndex < inputDocument.NumPages)
                        {
                            if (pageInfo.RotationAngle != 0)
                            {
                                using var sourcePage = inputDocument.GetPage(pageInfo.PageIndex);
                                sourcePage.Rotation = (Datalogics.PDFL.PageRotation)pageInfo.RotationAngle;
                            }

                            // Copies the single main-document page after any rotation has been
                            // applied.
                            outputDocument.InsertPages(-2, inputDocument, pageInfo.PageIndex, 1, PageInsertFlags.All);
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the page loop throws, so no insert document stays open and no
                // insert file stays on disk.
                foreach (var (_, docInfo) in openedInsertDocs)
                {
                    docInfo.Doc.Dispose();
                    CleanupFiles(docInfo.Path);
                }
            }

            // Removes the placeholder now that all entries have been added, leaving only the
            // requested pages.
            dummyPage.Dispose();
            outputDocument.DeletePages(0, 0);

            // The output is saved to memory and returned as bytes.
            using var ms = new MemoryStream();
            outputDocument.Save(SaveFlags.Full, ms);

            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF reorganized successfully.",
                FileContent = ms.ToArray()
            };
        }
        catch (Datalogics.PDFL.LibraryException ex)
        {
            // Library errors include the ErrorCode, matching the other operations.
            _logger.LogError(ex, $"LibraryException during reorganizing PDF: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            // Other exceptions are reported with their message appended.
            _logger.LogError(ex, "Failed to reorganize PDF.");
            return new PdfOperationResponse
            {
                Success = false,
                Message = "Failed to reorganize PDF: " + ex.Message
            };
        }
        finally
        {
            // Removes the main upload. Insert files were already handled by the inner finally.
            CleanupFiles(filePath);
        }
    }

    /// <summary>
    /// Re-saves the PDF with a set of save flags chosen by compression level. The result is
    /// returned only if it is smaller than the upload; otherwise the original bytes are returned.
    /// </summary>
    public async Task<PdfOperationResponse> CompressPdfAsync(CompressPdfRequest request)
    {
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No file provided." };

        var filePath = string.Empty;
        try
        {
            filePath = await SaveFileToDisk(request.File, _uploadDirectory);
            // The original bytes are read back from disk both to measure the input size and to
            // serve as the fallback output.
            var originalBytes = (await File.ReadAllBytesAsync(filePath)) ;
            var originalSize = originalBytes.Length;
            // "Compression levels" here correspond to progressively more
            // aggressive save flags. Each level is a superset of the smaller
            // ones; Regular is the default.
            var saveFlags = request.CompressionLevel switch
            {
                CompressionLevel.Light => SaveFlags.Full | SaveFlags.CollectGarbage
                                          | SaveFlags.Compressed | SaveFlags.AddFlate,
                CompressionLevel.Extreme => SaveFlags.Full | SaveFlags.CollectGarbage | (SaveFlags)0x200
                                          | SaveFlags.Compressed | SaveFlags.RemoveASCIIFilters
                                          | SaveFlags.AddFlate | SaveFlags.ReplaceLZW
                                          | SaveFlags.OptimizeXObjects | SaveFlags.OptimizeContentStreams
                                          | SaveFlags.OptimizeFonts | SaveFlags.OptimizeMarkedJBIG2Dicts,
                _ => SaveFlags.Full | SaveFlags.CollectGarbage | SaveFlags.Compressed
                     | SaveFlags.AddFlate | SaveFlags.ReplaceLZW
                     | SaveFlags.OptimizeXObjects | SaveFlags.OptimizeContentStreams
            };
            byte[] compressed;
            // The library handle is scoped to this block only, so it is released before the size
            // comparison and message formatting.
            using (DatalogicsLibraryManager.Instance.Acquire())
            {
                using var inputDocument = new Document(filePath);
                using var outputStream = new MemoryStream();
                // Saves into memory, so the comparison below works on exact byte counts.
                inputDocument.Save(saveFlags, outputStream);
                compressed = outputStream.ToArray();
            }

            var compressedSize = compressed.Length;

            // Only ship the compressed file when it actually came out smaller.
            // Some files — already heavily optimised, or fully vector graphics
            // with nothing for the writer to squeeze out — grow slightly after
            // a Save pass. Returning the bigger file would be a displayed
            // "success" that made the output LARGER than the input, which is
            // the worst outcome for a compress tool. Fall back to the original
            // in that case and say so explicitly — Success stays true because
            // the operation ran fine.
            if (compressedSize < originalSize)
            {
                // Reaching this line means compressedSize < originalSize, so originalSize > 0 and
                // the division is safe. For example, 1,000,000 to 400,000 bytes gives pct 60 and
                // "60% smaller", while 1,000,000 to 995,000 gives 0.5 and "slightly smaller".
                var pct = (1.0 - (double)compressedSize / originalSize) * 100.0;
                var summary = pct >= 1.0
                    ? $"{pct:0}% smaller"
                    : "slightly smaller";
                return new PdfOperationResponse
                {
                    Success = true,
                    Message = $"Compressed from {FormatFileSize(originalSize)} to {FormatFileSize(compressedSize)} ({summary}).",
                    FileContent = compressed
                };
            }

            // An output of equal size also lands here, so the original is returned whenever
            // compression saved nothing.
            return new PdfOperationResponse
            {
                Success = true,
                Message = $"This PDF is already compact ({FormatFileSize(originalSize)}) — its structure is optimised but it couldn't be made smaller, so the original was kept.",
                FileContent = originalBytes
            };
        }
        catch (Datalogics.PDFL.LibraryException ex)
        {
            _logger.LogError(ex, $"LibraryException during compressing PDF: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to compress PDF.");
            return new PdfOperationResponse
            {
                Success = false,
                Message = "Failed to compress PDF: " + ex.Message
            };
        }
        finally
        {
            CleanupFiles(filePath);
        }
    }

    /// <summary>
    /// Divides by 1024 at each step and picks the first unit under 1024. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB", 2048 gives "2 KB" because "0.#" drops the zero, and 5,242,880
    /// gives "5 MB". Numbers are formatted with the current culture.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 1024L) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.#} KB";
        var mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:0.##} MB";
        var gb = mb / 1024.0;
        return $"{gb:0.##} GB";
    }

    /// <summary>
    /// Opens the upload and writes it out again with SaveFlags.Full; no other processing is done. A
    /// file the library cannot open ends in the LibraryException handler.
    /// </summary>
    public async Task<PdfOperationResponse> RepairPdfAsync(RepairPdfRequest request)
    {
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No file provided." };

        var filePath = string.Empty;
        try
        {
            // Same flow as the other byte-returning operations: the file is saved first, then the
            // handle is acquired.
            filePath = await SaveFileToDisk(request.File, _uploadDirectory);

            using var _ = DatalogicsLibraryManager.Instance.Acquire();
            using var inputDocument = new Document(filePath);
            using var outputStream = new MemoryStream();
            inputDocument.Save(SaveFlags.Full, outputStream);

            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF repaired successfully.",
                FileContent = outputStream.ToArray()
            };
        }
        catch (Datalogics.PDFL.LibraryException ex)
        {
            _logger.LogError(ex, $"LibraryException during repairing PDF: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse
            {
                Success = false,
                Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to repair PDF.");
            return new PdfOperationResponse
            {
                Success = false,
                Message = "Failed to repair PDF: " + ex.Message
            };
        }
        finally
        {
            CleanupFiles(filePath);
        }
    }

    
    /// <summary>
    /// Converts through the out-of-process worker and returns the .docx path, not bytes. The output
    /// file stays on disk after the method returns.
    /// </summary>
    public async Task<PdfOperationResponse> ConvertToWordAsync(ConvertToWordRequest request)
    {
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No file provided." };

        var inputFilePath = string.Empty;
        var outputFilePath = string.Empty;

        try
        {
            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);

            // The output file ALWAYS lives under the server-controlled
            // _uploadDirectory — the client supplies only the leaf name.
            // Strip any directory parts a client stuffed into outputFileName
            // (traversal attempts), then any trailing ".docx", and always
            // append ".docx" behind a unique prefix.
            var baseName = Path.GetFileName(request.OutputFileName ?? string.Empty);
            // Example: "../x/report.DOCX.docx" becomes "report.DOCX.docx" after GetFileName. The
            // loop then removes both extensions, whatever their letter case, leaving "report", and
            // the final path is "<32 hex digits>_report.docx". An empty or whitespace-only name
            // becomes "converted".
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "converted";
            while (baseName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
                baseName = baseName[..^".docx".Length];
            outputFilePath = Path.Combine(_uploadDirectory, $"{Guid.NewGuid():N}_{baseName}.docx");
            // Logs the full server-side path, which includes the random prefix.
            _logger.LogInformation("ConvertToWord output path: {OutputFilePath}", outputFilePath);

            // 5-minute wall-clock cap per conversion. A pathological PDF
            // could otherwise keep the converter spinning indefinitely
            // and starve concurrent requests.
            var conversionTimeout = TimeSpan.FromMinutes(5);
            // Used only for the elapsed-time log below. A timed-out run returns before that log
            // line is reached.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Run the conversion out-of-process so a crash in the converter
            // is reported to the client instead of taking down the host.
            var res = await ConversionWorker.RunAsync(
                OfficeConversionKind.Word,
                inputFilePath,
                outputFilePath,
                conversionTimeout,
                _logger);

            // TimedOut is checked before Success, so a timeout always gets the timeout message.
            if (res.TimedOut)
            {
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"Conversion timed out after {conversionTimeout.TotalMinutes:0} minutes. The PDF may be too large or complex to convert."
                };
            }

            _logger.LogInformation("ConvertToWord finished in {Elapsed}ms (success={Success})",
                sw.ElapsedMilliseconds, res.Success);

            // Crashed selects the more specific message. Any other failure gets the generic one.
            if (!res.Success)
            {
                // The worker crashed or returned failure. Surface the failure
                // cleanly so the client can re-try with different parameters.
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = res.Crashed
                        ? "This PDF could not be converted to Word — the converter failed on its structure. Try flattening or re-saving the PDF first."
                        : "Failed to convert PDF to Word."
                };
            }

            // If the expected path is missing but "<path>.docx" exists, that file is renamed to
            // the expected path. Otherwise success is turned into a failure response.
            if (!File.Exists(outputFilePath))
            {
                var altPath = outputFilePath + ".docx";
                if (File.Exists(altPath))
                {
                    File.Move(altPath, outputFilePath);
                }
                else
                {
                    _logger.LogError("ConvertToWord reported success but output file is missing: {OutputFilePath}", outputFilePath);
                    return new PdfOperationResponse
                    {
                        Success = false,
                        Message = "Conversion reported success but the output file was not produced."
                    };
                }
            }

            // FileContent is empty and FilePath carries the result, so the caller reads the file
            // from disk.
            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF successfully converted to Word.",
                FilePath = outputFilePath,
                FileContent = []
            };
        }
        catch (Datalogics.PDFL.LibraryException ex)
        {
            // Library errors include the ErrorCode.
            _logger.LogError(ex, $"LibraryException during ConvertToWord: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            // Other exceptions, such as a failed rename, are reported here.
            _logger.LogError(ex, "Failed to convert PDF to Word.");
            return new PdfOperationResponse { Success = false, Message = "Failed to convert PDF to Word: " + ex.Message };
        }
        finally
        {
            // Only the uploaded input is removed; the converted output is left for the caller.
            CleanupFiles(inputFilePath);
        }
    }

    /// <summary>
    /// Mirrors ConvertToWordAsync for .xlsx output, but without the elapsed-time log and without a
    /// separate message for a crashed worker.
    /// </summary>
    public async Task<PdfOperationResponse> ConvertToExcelAsync(ConvertToPdfRequest request)
    {
        if (request.File == null)
            return new PdfOperationResponse { Success = false, Message = "No file provided." };

        var inputFilePath = string.Empty;
        var outputFilePath = string.Empty;

        try
        {
            inputFilePath = await SaveFileToDisk(request.File, _uploadDirectory);

            // The client may supply only a leaf name. Strip any directory
            // parts FIRST (Path.GetFileName discards every directory
            // component of an absolute or "../"-laden path), then normalise
            // away any .xlsx extension the client appended and finally
            // append .xlsx. The output is ALWAYS produced in the
            // server-controlled _uploadDirectory.
            var baseName = Path.GetFileName(request.OutputFileName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "converted";
            while (baseName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                baseName = baseName[..^".xlsx".Length];
            // Example: "sheet.xlsx" gives "<32 hex digits>_sheet.xlsx" in _uploadDirectory.
            outputFilePath = Path.Combine(_uploadDirectory, $"{Guid.NewGuid():N}_{baseName}.xlsx");

            // Logs the resolved server-side output path.
            _logger.LogInformation("Final output path: " + outputFilePath);

            // Same five-minute limit as the Word conversion.
            var conversionTimeout = TimeSpan.FromMinutes(5);

            // Run the conversion out-of-process, same isolation as
            // ConvertToWord.
            var res = await ConversionWorker.RunAsync(
                OfficeConversionKind.Excel,
                inputFilePath,
                outputFilePath,
                conversionTimeout,
                _logger);

            // A timeout is reported before Success is examined.
            if (res.TimedOut)
            {
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"Conversion timed out after {conversionTimeout.TotalMinutes:0} minutes. The PDF may be too large or complex to convert."
                };
            }

            // A crash and an ordinary failure share one message here.
            if (!res.Success)
            {
                return new PdfOperationResponse { Success = false, Message = "Failed to convert PDF to Excel." };
            }

            // Verify the file exists
            if (File.Exists(outputFilePath))
            {
                // Logged only as confirmation; the response is built after this if/else.
                _logger.LogInformation("Confirmed file exists at: " + outputFilePath);
            }
            else
            {
                // Additional check to see if file was created with extra extension
                var extraExtensionPath = outputFilePath + ".xlsx";
                // Handles output written as "<path>.xlsx" by renaming it to the expected path.
                if (File.Exists(extraExtensionPath))
                {
                    // The warning records the doubled-extension path before the rename.
                    _logger.LogWarning("File was created with double extension at: " + extraExtensionPath);
                    File.Move(extraExtensionPath, outputFilePath);
                }
                else
                {
                    // Neither name exists, so a reported success is turned into a failure.
                    _logger.LogWarning("Could not find output file at expected path: " + outputFilePath);
                    return new PdfOperationResponse { Success = false, Message = "Conversion reported success but the output file was not produced." };
                }
            }

            // The caller is handed the path and is responsible for reading the file.
            return new PdfOperationResponse
            {
                Success = true,
                Message = "PDF successfully converted to Excel.",
                FilePath = outputFilePath, // Return the path to the file instead of bytes
                FileContent = [] // Keep empty since the file is returned by path
            };
        }
        catch (Datalogics.PDFL.LibraryException ex)
        {
            // Library errors include the ErrorCode.
            _logger.LogError(ex, $"LibraryException during ConvertToExcel: {ex.Message} (Code: {ex.ErrorCode})");
            return new PdfOperationResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
        }
        catch (Exception ex)
        {
            // Other exceptions, such as a failed rename, are reported here.
            _logger.LogError(ex, "Failed to convert PDF to Excel.");
            return new PdfOperationResponse { Success = false, Message = "Failed to convert PDF to Excel: " + ex.Message };
        }
        finally
        {
            // Removes only the uploaded input; the .xlsx output is left in place.
            CleanupFiles(inputFilePath);
        }
    }
}
