/*
 * Runs PDF operations on uploaded files with the Datalogics PDF library: re-saving a document as
 * PDF, comparing one page of two PDFs, rendering pages to PNG, merging several PDFs and extracting
 * page text. Uploads are either copied into memory streams or saved under the upload directory,
 * and page renders pass through short-lived PNG files in the temp directory. Each operation
 * acquires a handle from DatalogicsLibraryManager before it opens any document and keeps it until
 * the documents are disposed. Page comparison renders both pages, diffs their word lists with a
 * longest-common-subsequence table and scores a pixel difference image. Errors are caught and
 * returned as responses with Success set to false, and library errors also carry their error code.
 */
using Datalogics.PDFL;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PdfRestService.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Dropbox.Api;
using Dropbox.Api.Files;
using System.Net.Http.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Path = System.IO.Path;
using Page = Datalogics.PDFL.Page;

namespace PdfRestService.Services
{
    public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
    {
        // TDMRep W3C constants.
        private const string TDM_NAMESPACE = "http://www.w3.org/ns/tdmrep/";
        private const string TDM_PREFIX    = "tdm";

        private readonly ILogger<DatalogicsPdfService> _logger;
        /// <summary>
        /// Holds the PNG files written while rendering pages; each file is deleted once its bytes
        /// are read.
        /// </summary>
        private readonly string                        _tempDirectory;
        /// <summary>
        /// Uploads saved by the merge and text-extraction paths are written here and removed in
        /// their finally blocks.
        /// </summary>
        private readonly string                        _uploadDirectory;
        private readonly string                        _configDirectory;
        private readonly string                        _templatesDirectory;
        private readonly AppSettings                   _appSettings;
        private readonly IHttpClientFactory            _httpClientFactory;

        private const double ReportPageWidth    = 595.28;
        private const double ReportPageHeight   = 841.89;
        private const double ReportMarginX      = 56d;
        private const double ReportMarginTop    = 52d;
        private const double ReportMarginBottom = 68d;
        private const double ReportLabelColumn  = 104d;
        private const double ReportIndentStep   = 14d;

        // Builds a unique path under the given directory. Only the file-name
        // part of the supplied name is kept, and a GUID prefix keeps the
        // path from colliding with an existing file.
        private static string SafeOutputPath(string directory, string? fileName, string defaultName)
        {
            // For example, "../in/report.pdf" keeps only "report.pdf", and the returned path ends
            // in a 32-hex-digit GUID (format "N", no hyphens) followed by "_report.pdf".
            string safeName = Path.GetFileName(fileName ?? defaultName) ?? defaultName;
            return Path.Combine(directory, $"{Guid.NewGuid():N}_{safeName}");
        }

        public DatalogicsPdfService(
            ILogger<DatalogicsPdfService> logger,
            IOptions<AppSettings> appSettings,
            IHttpClientFactory httpClientFactory)
        {
            // Directory paths are read once from the bound settings; changes to the settings after
            // construction are not picked up.
            _logger       = logger;
            _appSettings  = appSettings.Value;
            _httpClientFactory = httpClientFactory;

            _tempDirectory      = _appSettings.TempDirectory;
            _uploadDirectory    = _appSettings.UploadDirectory;
            _configDirectory    = _appSettings.ConfigDirectory;
            _templatesDirectory = _appSettings.TemplatesDirectory;

            // Each configured directory is created if it is missing, so later saves and temp-file
            // writes can assume it exists.
            if (!Directory.Exists(_tempDirectory))
                Directory.CreateDirectory(_tempDirectory);
            if (!Directory.Exists(_uploadDirectory))
                Directory.CreateDirectory(_uploadDirectory);
            if (!Directory.Exists(_configDirectory))
                Directory.CreateDirectory(_configDirectory);
            if (!Directory.Exists(_templatesDirectory))
                Directory.CreateDirectory(_templatesDirectory);
        }

       

        private async Task<Stream> GetFileStreamFromGoogleDriveAsync(
            string fileId, 
            string accessToken,
            CancellationToken cancellationToken = default)
        {
            // Builds a Drive client authorised only by the caller's access token, so no service
            // credentials are involved.
            var credential = GoogleCredential.FromAccessToken(accessToken);
            
            var service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "PdfRestService"
            });

            var request = service.Files.Get(fileId);
            var stream = new MemoryStream();
            // The whole file is downloaded into memory before returning; rewinding to position 0
            // lets the caller read it from the start.
            await request.DownloadAsync(stream, cancellationToken);
            stream.Position = 0;
            
            return stream;
        }

        private async Task<Stream> GetFileStreamFromDropboxAsync(
            string filePath, 
            string accessToken,
            CancellationToken cancellationToken = default)
        {
            // The client is disposed when the method returns, which is safe because the content
            // has already been copied into a byte array.
            using var dbx = new DropboxClient(accessToken);
            var result = await dbx.Files.DownloadAsync(filePath);
            
            var stream = new MemoryStream(await result.GetContentAsByteArrayAsync());
            stream.Position = 0;
            
            return stream;
        }

        /// <summary>
        /// Each GetFileStreamAsync overload copies the uploaded file into a new MemoryStream
        /// rewound to 0; the caller owns and disposes the stream.
        /// </summary>
        private async Task<Stream> GetFileStreamAsync(
            ConvertToPdfRequest request, 
            CancellationToken cancellationToken = default)
        {
            // If a file is provided, copy it into memory
            if (request.File != null)
            {
                var stream = new MemoryStream();
                await request.File.CopyToAsync(stream, cancellationToken);
                stream.Position = 0;
                return stream;
            }
            
            // Reached only when no file was uploaded; ConvertToPdfAsync checks for this first and
            // returns a failure response instead.
            throw new ArgumentNullException(nameof(request.File), "File cannot be null.");

        }

        private async Task<Stream> GetFileStreamAsync(ConvertToColorPdfRequest request, CancellationToken cancellationToken = default)
        {
            if (request.File != null)
            {
                var stream = new MemoryStream();
                await request.File.CopyToAsync(stream, cancellationToken);
                stream.Position = 0;
                return stream;
            }

            throw new ArgumentNullException(nameof(request.File), "File cannot be null.");
        }

        private async Task<Stream> GetFileStreamAsync(AnalyzePdfRequest request, CancellationToken cancellationToken = default)
        {
            if (request.File != null)
            {
                var stream = new MemoryStream();
                await request.File.CopyToAsync(stream, cancellationToken);
                stream.Position = 0;
                return stream;
            }

            throw new ArgumentNullException(nameof(request.File), "File cannot be null.");
        }

        public async Task<PdfOperationResponse> ConvertToPdfAsync(ConvertToPdfRequest request)
        {
            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            try
            {
                // Declaration order matters: using declarations are disposed in reverse, so doc is
                // disposed before the library handle and the input stream.
                using var inputStream = await GetFileStreamAsync(request);
                using var lib = DatalogicsLibraryManager.Instance.Acquire();
                using var doc = new Datalogics.PDFL.Document(inputStream);
                using var outputStream = new MemoryStream();
                // The input is opened as a PDF and written back out whole, so this succeeds only
                // for input the library's Document can open.
                doc.Save(SaveFlags.Full, outputStream);
                var pdfBytes = outputStream.ToArray();
                return new PdfOperationResponse
                {
                    Success = true,
                    Message = "File successfully converted to PDF.",
                    FileContent = pdfBytes
                };
            }
            catch (Datalogics.PDFL.LibraryException libEx)
            {
                // Library errors are reported with their error code; any other exception falls
                // through to the generic handler below.
                _logger.LogError(libEx, $"LibraryException during conversion to PDF: {libEx.Message} (Code: {libEx.ErrorCode})");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {libEx.Message} (Code: {libEx.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Conversion to PDF failed.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = "Conversion failed: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Compares page pageNumber (1-based) of both documents and returns both renders, a
        /// difference image, the word-level diff, a similarity score and each document's page count
        /// for paging.
        /// </summary>
        public async Task<ComparePdfResult> ComparePdfPagesAsync(Stream pdf1Stream, Stream pdf2Stream, int pageNumber)
        {
            // The library work is synchronous, so it runs on a thread-pool thread to keep the
            // awaiting caller free.
            return await Task.Run(() =>
            {
                using var lib = DatalogicsLibraryManager.Instance.Acquire();
                using var doc1 = new Datalogics.PDFL.Document(pdf1Stream);
                using var doc2 = new Datalogics.PDFL.Document(pdf2Stream);
                
                var imageParams = new PageImageParams
                {
                    HorizontalResolution = 150,
                    VerticalResolution = 150,
                    PageDrawFlags = DrawFlags.Annotations
                };

                // Convert 1-based page number to 0-based index
                int pageIndex1 = pageNumber - 1;
                // The same index is used in both documents; pages are only compared at matching
                // positions, never realigned.
                int pageIndex2 = pageNumber - 1;

                // Check if pages exist in both documents
                bool page1Exists = pageIndex1 >= 0 && pageIndex1 < doc1.NumPages;
                bool page2Exists = pageIndex2 >= 0 && pageIndex2 < doc2.NumPages;

                byte[] page1Image;
                byte[] page2Image;
                List<TextDifference> textDifferences = new();

                // Text is only diffed when both pages exist; when one side is missing,
                // textDifferences stays empty and HasDifferences depends on the pixel score alone.
                if (page1Exists && page2Exists)
                {
                    // Both pages exist - render and compare text
                    using var page1 = doc1.GetPage(pageIndex1);
                    using var page2 = doc2.GetPage(pageIndex2);
                    
                    page1Image = RenderPageToImage(page1, imageParams);
                    page2Image = RenderPageToImage(page2, imageParams);
                    textDifferences = ComparePageText(doc1, pageIndex1, doc2, pageIndex2);
                }
                else if (page1Exists)
                {
                    // Only doc1 has this page
                    using var page1 = doc1.GetPage(pageIndex1);
                    page1Image = RenderPageToImage(page1, imageParams);
                    // The blank page takes the size of the rendered page so the pixel comparison
                    // covers the same area.
                    page2Image = CreateBlankPageImage(page1Image);
                }
                else if (page2Exists)
                {
                    // Only doc2 has this page
                    using var page2 = doc2.GetPage(pageIndex2);
                    page2Image = RenderPageToImage(page2, imageParams);
                    page1Image = CreateBlankPageImage(page2Image);
                }
                else
                {
                    // Neither document has this page
                    page1Image = CreateBlankPageImage(null);
                    // With pageNumber out of range for both documents, two identical blank images
                    // are compared, so similarity comes out at 100 and HasDifferences is false.
                    page2Image = CreateBlankPageImage(null);
                }

                // Create visual difference image
                var (differenceImage, similarityPercentage) = CreateVisualDifference(page1Image, page2Image);

                // Check if there are actual differences
                bool hasDifferences = textDifferences.Any() || similarityPercentage < 99.0;

                return new ComparePdfResult
                {
                    Page1Image = page1Image,
                    Page2Image = page2Image,
                    DifferenceImage = differenceImage,
                    TotalPages1 = doc1.NumPages,
                    TotalPages2 = doc2.NumPages,
                    CurrentPage = pageNumber,
                    TextDifferences = textDifferences,
                    HasDifferences = hasDifferences,
                    SimilarityPercentage = similarityPercentage
                };
            });
        }

        /// <summary>
        /// Returns up to 200 Added/Removed entries describing how the word sequence of page
        /// pageIndex1 in doc1 turns into that of page pageIndex2 in doc2.
        /// </summary>
        private List<TextDifference> ComparePageText(Datalogics.PDFL.Document doc1, int pageIndex1, Datalogics.PDFL.Document doc2, int pageIndex2)
        {
            var differences = new List<TextDifference>();
            
            // Hyphen detection is switched off so that words are compared as they appear on the
            // page.
            var wordFinderConfig = new WordFinderConfig
            {
                NoHyphenDetection = true
            };
            
            using var wordFinder1 = new WordFinder(doc1, WordFinderVersion.Original, wordFinderConfig);
            using var wordFinder2 = new WordFinder(doc2, WordFinderVersion.Original, wordFinderConfig);
            
            var words1 = wordFinder1.GetWordList(pageIndex1);
            var words2 = wordFinder2.GetWordList(pageIndex2);

            // Snapshot the word texts up-front, before the words are disposed.
            string[] tokens1 = words1.Select(w => w.Text).ToArray();
            // Tokens are compared with ==, which is ordinal and case-sensitive, so "PDF" and "pdf"
            // count as different words.
            string[] tokens2 = words2.Select(w => w.Text).ToArray();

            // LCS-based sequence diff so a single inserted/removed word doesn't
            // cascade into a "changed" report against every subsequent word.
            int n = tokens1.Length;
            int m = tokens2.Length;
            // lcs[i, j] is the length of the longest common subsequence of the first i tokens of
            // page 1 and the first j tokens of page 2; row and column 0 stay 0. The table needs
            // (n+1)·(m+1) ints.
            var lcs = new int[n + 1, m + 1];
            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    lcs[i, j] = (tokens1[i - 1] == tokens2[j - 1])
                        ? lcs[i - 1, j - 1] + 1
                        : Math.Max(lcs[i - 1, j], lcs[i, j - 1]);
                }
            }

            // Backtrack the LCS table to emit ordered Removed/Added diff entries.
            int ii = n;
            int jj = m;
            var ops = new List<(string Type, string Text1, string Text2)>();
            // Walks back from the full lengths. For tokens1 [a, b, c] and tokens2 [a, x, c]: c
            // matches, then x is emitted as Added (the tie favours Added), then b as Removed, then
            // a matches. After reversing, the result is Removed b, Added x.
            while (ii > 0 || jj > 0)
            {
                if (ii > 0 && jj > 0 && tokens1[ii - 1] == tokens2[jj - 1])
                {
                    ii--; jj--;
                    continue;
                }
                // Taking Added on ties during the backward walk means that after the reverse a
                // changed word appears as Removed followed by Added.
                if (jj > 0 && (ii == 0 || lcs[ii, jj - 1] >= lcs[ii - 1, jj]))
                {
                    ops.Add(("Added", string.Empty, tokens2[jj - 1]));
                    jj--;
                }
                else
                {
                    ops.Add(("Removed", tokens1[ii - 1], string.Empty));
                    ii--;
                }
            }
            // Operations were gathered from the end of the page backwards; reversing puts them in
            // reading order.
            ops.Reverse();

            // Position is the entry's index within the diff list, not a word index on either page.
            int position = 0;
            foreach (var (type, text1, text2) in ops)
            {
                // Only the first 200 operations are kept, so large changes report just the start
                // of the page.
                if (differences.Count >= 200) break;
                differences.Add(new TextDifference
                {
                    Type = type,
                    Text1 = text1,
                    Text2 = text2,
                    Position = position++
                });
            }

            // Words are disposed only after their texts have been copied into tokens1 and tokens2.
            foreach (var w in words1) w.Dispose();
            foreach (var w in words2) w.Dispose();

            return differences;
        }

        /// <summary>
        /// Produces a white PNG reading "No page" in light grey, used where a document has no page
        /// at the requested number.
        /// </summary>
        private static byte[] CreateBlankPageImage(byte[]? referenceImage)
        {
            int width = 1275;  // 8.5 inches at 150 DPI
            int height = 1650; // 11 inches at 150 DPI

            // A null or empty reference keeps the 1275×1650 default; otherwise the reference is
            // decoded only to read its size.
            if (referenceImage != null && referenceImage.Length > 0)
            {
                using var ms = new MemoryStream(referenceImage);
                using var bitmap = new Bitmap(ms);
                width = bitmap.Width;
                height = bitmap.Height;
            }

            using var blankBitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(blankBitmap);
            
            graphics.Clear(Color.White);
            
            using var font = new Font("Arial", 14);
            using var brush = new SolidBrush(Color.LightGray);
            
            string text = "No page";
            var textSize = graphics.MeasureString(text, font);
            // Centres the text from its measured size.
            var x = (width - textSize.Width) / 2;
            var y = (height - textSize.Height) / 2;
            
            graphics.DrawString(text, font, brush, x, y);
            
            using var outputMs = new MemoryStream();
            blankBitmap.Save(outputMs, ImageFormat.Png);
            return outputMs.ToArray();
        }

        /// <summary>
        /// Returns a PNG in which pixels differing between the two images are red and all others
        /// are a faded grey copy of image 1, plus the rounded percentage of matching pixels.
        /// </summary>
        private unsafe (byte[] differenceImage, double similarityPercentage) CreateVisualDifference(byte[] image1Bytes, byte[] image2Bytes)
        {

            using var ms1 = new MemoryStream(image1Bytes);
            using var ms2 = new MemoryStream(image2Bytes);
            using var bitmap1 = new Bitmap(ms1);
            using var bitmap2 = new Bitmap(ms2);

            // The canvas is the larger of the two sizes in each direction, so images of different
            // sizes can be compared pixel for pixel.
            int maxWidth = Math.Max(bitmap1.Width, bitmap2.Width);
            int maxHeight = Math.Max(bitmap1.Height, bitmap2.Height);

            using var diffBitmap = new Bitmap(maxWidth, maxHeight, PixelFormat.Format32bppArgb);
            
            // Create normalized versions for comparison
            var rect = new Rectangle(0, 0, maxWidth, maxHeight);
            using var normalized1 = new Bitmap(maxWidth, maxHeight, PixelFormat.Format32bppArgb);
            using var normalized2 = new Bitmap(maxWidth, maxHeight, PixelFormat.Format32bppArgb);
            
            // Draw both images normalized to same size
            using (var g1 = Graphics.FromImage(normalized1))
            {
                g1.Clear(Color.White);
                g1.DrawImage(bitmap1, 0, 0, bitmap1.Width, bitmap1.Height);
            }
            
            using (var g2 = Graphics.FromImage(normalized2))
            {
                g2.Clear(Color.White);
                g2.DrawImage(bitmap2, 0, 0, bitmap2.Width, bitmap2.Height);
            }

            // Lock bits for direct pixel access
            var data1 = normalized1.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var data2 = normalized2.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var dataOut = diffBitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

            unsafe
            {
                int totalPixels = maxWidth * maxHeight;
                int differentPixels = 0;
                
                for (int y = 0; y < maxHeight; y++)
                {
                    byte* pixel1 = (byte*)data1.Scan0 + y * data1.Stride;
                    byte* pixel2 = (byte*)data2.Scan0 + y * data2.Stride;
                    byte* pixelOut = (byte*)dataOut.Scan0 + y * dataOut.Stride;

                    for (int x = 0; x < maxWidth; x++)
                    {
                        int offset = x * 4;
                        
                        // Get RGB values
                        int b1 = pixel1[offset];
                        int g1 = pixel1[offset + 1];
                        int r1 = pixel1[offset + 2];
                        
                        int b2 = pixel2[offset];
                        int g2 = pixel2[offset + 1];
                        int r2 = pixel2[offset + 2];
                        
                        // Check if pixels are significantly different
                        bool isDifferent = Math.Abs(r1 - r2) > 30 || 
                                         Math.Abs(g1 - g2) > 30 || 
                                         Math.Abs(b1 - b2) > 30;
                        
                        if (isDifferent)
                        {
                            // Highlight differences in red
                            pixelOut[offset] = 50;      // Blue
                            pixelOut[offset + 1] = 50;  // Green
                            pixelOut[offset + 2] = 230; // Red
                            pixelOut[offset + 3] = 255; // Alpha
                            differentPixels++;
                        }
                        else
                        {
                            // Convert to faded grayscale for context
                            int gray = (r1 * 30 + g1 * 59 + b1 * 11) / 100;
                            // Pulls grey a third of the way toward 200: black gives 200 + (−200)/3
                            // = 134 and white gives 200 + 55/3 = 218, so context pixels stay
                            // within 134–218.
                            int fadedGray = 200 + (gray - 200) / 3; // Fade the colors
                            fadedGray = Math.Clamp(fadedGray, 0, 255);
                            
                            pixelOut[offset] = (byte)fadedGray;     // Blue
                            pixelOut[offset + 1] = (byte)fadedGray; // Green
                            pixelOut[offset + 2] = (byte)fadedGray; // Red
                            pixelOut[offset + 3] = 255;             // Alpha
                        }
                    }
                }

                normalized1.UnlockBits(data1);
                normalized2.UnlockBits(data2);
                diffBitmap.UnlockBits(dataOut);

                // For a 1275×1650 page (2,103,750 pixels) with 42,075 differing pixels this gives
                // 98.0 after rounding to one decimal place.
                double similarityPercentage = totalPixels > 0 ? ((double)(totalPixels - differentPixels) / totalPixels) * 100.0 : 0.0;

                using var outputMs = new MemoryStream();
                diffBitmap.Save(outputMs, ImageFormat.Png);
                return (outputMs.ToArray(), Math.Round(similarityPercentage, 1));
            }
        }

        private byte[] RenderPageToImage(Page page, PageImageParams imageParams)
        {
            // Renders only the page's crop box, using the resolution and draw flags passed in.
            using var pageImage = page.GetImage(page.CropBox, imageParams);
            
            // Use unique temp filename
            var tempFileName = Path.Combine(_tempDirectory, $"temp_image_{Guid.NewGuid()}.png");
            try
            {
                pageImage.Save(tempFileName, ImageType.PNG);
                return File.ReadAllBytes(tempFileName);
            }
            finally
            {
                // The temp file is removed on success and on failure alike, so only the returned
                // bytes survive.
                if (File.Exists(tempFileName))
                    File.Delete(tempFileName);
            }
        }

        /// <summary>
        /// Returns one PNG per page, in page order, at the given DPI, stopping after maxPages pages
        /// when that is set.
        /// </summary>
        public async Task<List<byte[]>> RenderPdfPagesAsync(IFormFile file, int dpi = 96, int? maxPages = null)
        {
            var pages = new List<byte[]>();

            using var inputStream = new MemoryStream();
            await file.CopyToAsync(inputStream);
            inputStream.Position = 0;

            using var lib = DatalogicsLibraryManager.Instance.Acquire();
            using var doc = new Datalogics.PDFL.Document(inputStream);

            int pageCount = doc.NumPages;
            // Math.Min means a maxPages of 0 or less renders nothing and returns an empty list.
            if (maxPages.HasValue)
                pageCount = Math.Min(pageCount, maxPages.Value);

            var imageParams = new PageImageParams
            {
                HorizontalResolution = dpi,
                VerticalResolution = dpi,
                PageDrawFlags = DrawFlags.Annotations
            };

            for (int i = 0; i < pageCount; i++)
            {
                using var page = doc.GetPage(i);
                pages.Add(RenderPageToImage(page, imageParams));
            }

            return pages;
        }
        
        public async Task<PdfOperationResponse> MergePdfsAsync(MergePdfsRequest request)
        {
            // Paths are recorded as each upload is saved, so the finally block removes exactly the
            // files that reached disk even if a later save fails.
            var savedInputs = new List<(IFormFile file, string path)>();
            try
            {
                var skippedEmptyInputs = new List<string>();
                foreach (var f in request.Files)
                {
                    // Null entries are dropped silently; zero-length files are dropped but their
                    // names are reported in the success message.
                    if (f == null || f.Length == 0)
                    {
                        if (f != null) skippedEmptyInputs.Add(f.FileName);
                        continue;
                    }
                    savedInputs.Add((f, await SaveFileToDisk(f, _uploadDirectory)));
                }

                using var _lib = DatalogicsLibraryManager.Instance.Acquire();
                using var mergedDocument = new Datalogics.PDFL.Document();
                var blankPageRect = new Rect(0, 0, 612, 792);
                // The new document starts with one blank 612×792 page. It is expected to stay at
                // index 0 and is deleted by DeletePages(0, 0) once the inputs are in.
                var firstPage = mergedDocument.CreatePage(-1, blankPageRect);
                int inputsMerged = 0;
                // Each input's pages are added in upload order. A LibraryException other than the
                // structure-tree warning leaves the loop and fails the whole merge through the
                // outer handler.
                foreach (var (_, path) in savedInputs)
                {
                    using var inputDoc = new Datalogics.PDFL.Document(path);
                    try
                    {
                        mergedDocument.InsertPages(
                            -2,
                            inputDoc,
                            0,
                            -3,
                            PageInsertFlags.All);
                        // Close the source document once its pages are inserted.
                        inputDoc.Close();
                        inputsMerged++;
                    }
                    catch (Datalogics.PDFL.LibraryException ex) when (ex.Message.Contains("An incorrect structure tree was found in the PDF file but operation continued"))
                    {
                        // The pages were inserted all the same, so the input counts as merged.
                        _logger.LogWarning(ex, ex.Message);
                        inputsMerged++;
                    }
                }
                firstPage.Dispose();
                // The check comes before the placeholder is deleted, so a merge with no usable
                // input is reported as a failure instead of returning a document with only the
                // blank page.
                if (inputsMerged == 0)
                {
                    return new PdfOperationResponse
                    {
                        Success = false,
                        Message = "No pages could be merged — the uploaded file(s) were empty or could not be read."
                    };
                }
                mergedDocument.DeletePages(0, 0);
                using var ms = new MemoryStream();
                mergedDocument.Save(SaveFlags.Full, ms);

                var mergeMessage = "PDFs merged successfully.";
                // For example, two empty uploads a.pdf and b.pdf add " Skipped 2 empty files:
                // a.pdf, b.pdf." to the message.
                if (skippedEmptyInputs.Count > 0)
                {
                    mergeMessage += skippedEmptyInputs.Count == 1
                        ? $" Skipped 1 empty file: {skippedEmptyInputs[0]}."
                        : $" Skipped {skippedEmptyInputs.Count} empty files: {string.Join(", ", skippedEmptyInputs)}.";
                }

                return new PdfOperationResponse
                {
                    Success = true,
                    Message = mergeMessage,
                    FileContent = ms.ToArray()
                };
            }
            catch (Datalogics.PDFL.LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during merging PDFs: {ex.Message} (Code: {ex.ErrorCode})");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to merge PDFs.");
                return new PdfOperationResponse { Success = false, Message = "Failed to merge PDFs: " + ex.Message };
            }
            finally
            {
                // Runs on every exit path, including the early failure return and both exception
                // handlers.
                CleanupFiles(savedInputs.Select(s => s.path).ToArray());
            }
        }

        /// <summary>
        /// Extracts words page by page as plain text, with each page headed "--- Page N ---" and
        /// words separated by single spaces.
        /// </summary>
        public async Task<TextExtractionResponse> ExtractTextAsync(ExtractTextRequest request)
        {
            if (request.File == null)
            {
                return new TextExtractionResponse { Success = false, Message = "No file provided.", ExtractedText = string.Empty };
            }

            string inputPath = null;
            try
            {
                // The upload is saved to disk and opened by path; the finally block removes the
                // saved file.
                inputPath = await SaveFileToDisk(request.File, _uploadDirectory);

                using var lib = DatalogicsLibraryManager.Instance.Acquire();
                using var doc = new Datalogics.PDFL.Document(inputPath);

                var config = new WordFinderConfig
                {
                    IgnoreCharGaps = false,
                    NoAnnots = true,
                    NoEncodingGuess = false,
                    NoStyleInfo = true,
                    PreserveSpaces = true
                };

                // StartPage/EndPage are 1-based and inclusive; convert to the
                // library's 0-based indexing here. Missing values fall back to
                // the full document.
                int startIdx = (request.StartPage.HasValue && request.StartPage.Value >= 1)
                    ? request.StartPage.Value - 1
                    : 0;
                int endIdx = (request.EndPage.HasValue && request.EndPage.Value >= 1)
                    ? Math.Min(request.EndPage.Value - 1, doc.NumPages - 1)
                    : doc.NumPages - 1;

                // Both indexes are clamped to the document and endIdx is never below startIdx.
                // With 5 pages, StartPage 7 and EndPage 3, startIdx becomes 4 and endIdx 4, so
                // only page 5 is returned and the message says 1 page.
                startIdx = Math.Max(0, Math.Min(startIdx, doc.NumPages - 1));
                endIdx = Math.Max(startIdx, Math.Min(endIdx, doc.NumPages - 1));

                var textBuilder = new StringBuilder();
                for (int i = startIdx; i <= endIdx; i++)
                {
                    // A blank line separates pages after the first; the final Trim removes the
                    // trailing space and newlines.
                    if (textBuilder.Length > 0)
                        textBuilder.AppendLine();

                    textBuilder.AppendLine($"--- Page {i + 1} ---");
                    // A new WordFinder is created for each page and disposed at the end of that
                    // iteration.
                    using var wordFinder = new WordFinder(doc, WordFinderVersion.Original, config);
                    foreach (var word in wordFinder.GetWordList(i))
                    {
                        textBuilder.Append(word.Text);
                        textBuilder.Append(' ');
                        // Each word is disposed as soon as its text has been appended.
                        word.Dispose();
                    }
                    textBuilder.AppendLine();
                }

                return new TextExtractionResponse
                {
                    Success = true,
                    Message = $"Text extracted successfully from {endIdx - startIdx + 1} page(s).",
                    ExtractedText = textBuilder.ToString().Trim()
                };
            }
            catch (Datalogics.PDFL.LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during text extraction: {ex.Message} (Code: {ex.ErrorCode})");
                return new TextExtractionResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})",
                    ExtractedText = string.Empty
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to extract text.");
                return new TextExtractionResponse { Success = false, Message = "Failed to extract text: " + ex.Message, ExtractedText = string.Empty };
            }
            finally
            {
                // inputPath is still null if saving failed, so CleanupFiles may receive null here.
                CleanupFiles(inputPath);
            }
        }


    }
}
