/*
 * Holds the table-of-contents helpers and the single-document page tools of the PDF service. A
 * dot-leader generator measures text with a PDFL font, and TOC configurations are kept as indented
 * JSON files, one per name, in a directory per owner. The page tools count pages, read permission
 * flags, rotate, clip and build a PDF from images. Most of them copy the upload to disk, open it
 * as a PDFL Document inside a DatalogicsLibraryManager.Instance.Acquire() scope, and delete the
 * copy in finally; rotation reads the upload into memory instead. Library and general errors
 * become failure responses, while saving, reading and listing TOC configurations log and rethrow.
 */
using Datalogics.PDFL;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PdfRestService.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using PdfFont = Datalogics.PDFL.Font;
using Path = System.IO.Path;

namespace PdfRestService.Services
{
    /// <summary>
    /// Datalogics (PDFL .NET SDK) implementation of IPdfService.
    /// </summary>
    public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
    {
        // =====================================================================
        // Dot-leader helpers
        // =====================================================================

        // Generates the row of dots that connects a TOC title to its page number.
        private string GenerateDots(PdfFont font, double fontSize, string title, string pageNum, double maxWidth)
        {
            // Each loop pass appends this seven-character unit, so the leader grows in whole units
            // of spaced dots, never single dots.
            const string dotString = " . . . ";
            // The title and a trailing space are measured with the dots so the width check covers
            // the whole TOC line; this prefix is cut off again before returning.
            string prefix = title + " ";
            string dots = prefix;

            // If the title and page number already reach maxWidth, the loop never runs and the
            // returned leader is an empty string.
            double currentWidth = font.MeasureTextWidth(prefix + pageNum, fontSize);
            // The loop stops at the first width at or above maxWidth, so the finished line can
            // overshoot maxWidth by up to one dot unit but is never short of it.
            while (currentWidth < maxWidth)
            {
                dots += dotString;
                currentWidth = font.MeasureTextWidth(dots + pageNum, fontSize);
            }

            // Only the appended units are returned. For title "Intro" after two passes this is " .
            // . .  . . . ", with a double space where the units meet.
            return dots.Substring(prefix.Length);
        }

        // =====================================================================
        // TOC configuration storage
        //
        // Backed by JSON files under _configDirectory/TocConfigurations/, one
        // file per configuration. The file name is derived from the sanitized
        // configuration name, so GetTocConfigurationAsync / DeleteTocConfigurationAsync
        // can rebuild the full path from the name alone. No external DB is used.
        // =====================================================================

        // Per-owner subdirectory so each owner's TOC configs are isolated
        // instead of one shared pool (the owner id is sanitized like a filename).
        private string GetTocConfigDir(string ownerId)
        {
            // A null or blank owner id falls back to the "shared" folder, and the id is cleaned by
            // the same rule as file names. For example, "team/a" becomes the folder "team_a".
            string safeOwner = SanitizeFileName(string.IsNullOrWhiteSpace(ownerId) ? "shared" : ownerId);
            return Path.Combine(_configDirectory, "TocConfigurations", safeOwner);
        }

        /// <summary>
        /// Writes the configuration to &lt;owner dir&gt;/&lt;sanitized name&gt;.json. It creates
        /// the directory on first use and overwrites any earlier configuration whose name sanitizes
        /// to the same file name.
        /// </summary>
        public async Task SaveTocConfigurationAsync(TocConfiguration configuration, string ownerId)
        {
            // This check sits outside the try, so an empty name throws without being logged; a
            // null configuration also fails here with a NullReferenceException.
            if (string.IsNullOrWhiteSpace(configuration.Name))
            {
                throw new ArgumentException("Configuration name cannot be empty");
            }

            try
            {
                string configDirectory = GetTocConfigDir(ownerId);
                // CreateDirectory builds both the TocConfigurations folder and the owner folder if
                // either one is absent.
                if (!Directory.Exists(configDirectory))
                {
                    Directory.CreateDirectory(configDirectory);
                }

                // Names are sanitized exactly as in Get and Delete so all three resolve to the
                // same file. For example, "Q1/Report." becomes "Q1_Report.json".
                string safeFileName = SanitizeFileName(configuration.Name) + ".json";
                string filePath = Path.Combine(configDirectory, safeFileName);

                string jsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(configuration, Newtonsoft.Json.Formatting.Indented);
                // WriteAllTextAsync replaces any existing file rather than appending to it.
                await File.WriteAllTextAsync(filePath, jsonContent);

                _logger.LogInformation("Saved TOC configuration: {Name}", configuration.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving TOC configuration: {Name}", configuration.Name);
                // A bare throw keeps the original exception and stack after the error has been
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the path from the sanitized name, reads the JSON and deserializes it with
        /// Newtonsoft. A missing file raises FileNotFoundException and a null result raises
        /// InvalidOperationException; both are logged by the catch and then rethrown.
        /// </summary>
        public async Task<TocConfiguration> GetTocConfigurationAsync(string name, string ownerId)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Configuration name cannot be empty");
            }

            try
            {
                string safeFileName = SanitizeFileName(name) + ".json";
                string filePath = Path.Combine(GetTocConfigDir(ownerId), safeFileName);

                if (!File.Exists(filePath))
                {
                    // This is thrown inside the try, so a lookup miss is logged at error level
                    // before it reaches the caller.
                    throw new FileNotFoundException($"TOC configuration '{name}' not found", filePath);
                }

                string jsonContent = await File.ReadAllTextAsync(filePath);
                TocConfiguration? configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<TocConfiguration>(jsonContent);

                // A file holding the JSON literal null deserializes to null, which is turned into
                // an exception here instead of being returned.
                return configuration ?? throw new InvalidOperationException($"Failed to deserialize TOC configuration '{name}'");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting TOC configuration: {Name}", name);
                throw;
            }
        }

        /// <summary>
        /// The work is synchronous and its result is wrapped in a completed task. Only an empty
        /// name throws; a missing file and any I/O failure both return false.
        /// </summary>
        public Task<bool> DeleteTocConfigurationAsync(string name, string ownerId)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Configuration name cannot be empty");
            }

            try
            {
                string safeFileName = SanitizeFileName(name) + ".json";
                string filePath = Path.Combine(GetTocConfigDir(ownerId), safeFileName);

                if (!File.Exists(filePath))
                {
                    _logger.LogWarning("Attempted to delete non-existent TOC configuration: {Name}", name);
                    return Task.FromResult(false);
                }

                File.Delete(filePath);
                _logger.LogInformation("Deleted TOC configuration: {Name}", name);
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting TOC configuration: {Name}", name);
                // Failures are swallowed into false, so callers see the same result for "not
                // found" and "could not delete"; only the log tells them apart.
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Splitting on the platform's invalid file-name characters with RemoveEmptyEntries turns
        /// each run of them into one underscore and drops any at the ends. Trailing dots are
        /// trimmed afterwards. For example, "a//b/" gives "a_b".
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();
            string sanitized = string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
            return sanitized.TrimEnd('.');
        }

        /// <summary>
        /// Returns the file names without ".json", which are the sanitized names rather than the
        /// original Name values. For example, a configuration saved as "Q1/Report" is listed as
        /// "Q1_Report", and passing that back to Get finds the same file because sanitizing it
        /// changes nothing.
        /// </summary>
        public Task<List<string>> GetTocConfigurationsAsync(string ownerId)
        {
            try
            {
                List<string> configurationNames = new List<string>();
                string configDirectory = GetTocConfigDir(ownerId);
                if (!Directory.Exists(configDirectory))
                {
                    // An owner who has never saved anything gets an empty list, not an error.
                    return Task.FromResult(configurationNames);
                }

                // Directory.GetFiles does not promise any order, so callers that need sorted names
                // have to sort them.
                foreach (string file in Directory.GetFiles(configDirectory, "*.json"))
                {
                    string configName = Path.GetFileNameWithoutExtension(file);
                    configurationNames.Add(configName);
                }

                return Task.FromResult(configurationNames);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting TOC configurations");
                throw;
            }
        }

        // =====================================================================
        // Page count / permissions
        // =====================================================================

        public async Task<int> GetPdfPageCountAsync(IFormFile pdfFile)
        {
            // This starts empty so the finally block can call CleanupFiles even when the upload
            // was never written.
            string uploadPath = string.Empty;
            try
            {
                // The check is inside the try, so an empty upload is caught by the general handler
                // and ends up as -1 instead of an exception.
                if (pdfFile == null || pdfFile.Length == 0)
                {
                    throw new ArgumentException("The uploaded file is null or empty.");
                }

                // Save the file to disk, then open it via path.
                uploadPath = await SaveFileToDisk(pdfFile, _uploadDirectory);

                // The library scope is acquired before the Document is opened; the nested usings
                // dispose the document first and release the scope last.
                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Datalogics.PDFL.Document document = new Datalogics.PDFL.Document(uploadPath))
                {
                    return document.NumPages;
                }
            }
            catch (LibraryException ex)
            {
                // Every failure, library or otherwise, returns -1, so callers have to treat
                // negative counts as errors.
                _logger.LogError(ex, $"PDF Library error while counting pages: {ex.Message} (Code: {ex.ErrorCode})");
                return -1;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error occurred while counting pages in PDF.");
                return -1;
            }
            finally
            {
                CleanupFiles(uploadPath);
            }
        }

        public async Task<PdfPermissionsResponse> GetPdfPermissionsAsync(IFormFile pdfFile)
        {
            // This is checked before anything is saved, so an empty request needs no cleanup.
            if (pdfFile == null || pdfFile.Length == 0)
            {
                return new PdfPermissionsResponse { Success = false, Message = "No file provided." };
            }

            string uploadPath = string.Empty;
            try
            {
                uploadPath = await SaveFileToDisk(pdfFile, _uploadDirectory);

                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Datalogics.PDFL.Document document = new Datalogics.PDFL.Document(uploadPath))
                {
                    // Each Allow* field below masks one bit from this set and compares it with
                    // that bit. For example, flags of Print|Copy give true only for AllowPrinting
                    // and AllowCopy.
                    Datalogics.PDFL.DocumentPermissions flags = document.PermissionFlags;

                    return new PdfPermissionsResponse
                    {
                        Success = true,
                        Message = "Permissions retrieved.",
                        HasPermissionsSet = HasRestrictedPermissions(document),
                        HasOpenPassword = IsDocumentEncrypted(document),
                        AllowPrinting = (flags & Datalogics.PDFL.DocumentPermissions.Print) == Datalogics.PDFL.DocumentPermissions.Print,
                        AllowHighQualityPrinting = (flags & Datalogics.PDFL.DocumentPermissions.HighQualityPrint) == Datalogics.PDFL.DocumentPermissions.HighQualityPrint,
                        AllowModification = (flags & Datalogics.PDFL.DocumentPermissions.Edit) == Datalogics.PDFL.DocumentPermissions.Edit,
                        AllowCopy = (flags & Datalogics.PDFL.DocumentPermissions.Copy) == Datalogics.PDFL.DocumentPermissions.Copy,
                        AllowFormFilling = (flags & Datalogics.PDFL.DocumentPermissions.FillAndSign) == Datalogics.PDFL.DocumentPermissions.FillAndSign,
                        AllowAnnotations = (flags & Datalogics.PDFL.DocumentPermissions.EditNotes) == Datalogics.PDFL.DocumentPermissions.EditNotes,
                        AllowFormSubmit = (flags & Datalogics.PDFL.DocumentPermissions.SubmitFormData) == Datalogics.PDFL.DocumentPermissions.SubmitFormData,
                        AllowAccessibility = (flags & Datalogics.PDFL.DocumentPermissions.Accessible) == Datalogics.PDFL.DocumentPermissions.Accessible,
                        AllowDocumentAssembly = (flags & Datalogics.PDFL.DocumentPermissions.DocumentAssembly) == Datalogics.PDFL.DocumentPermissions.DocumentAssembly
                    };
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, $"LibraryException during permissions retrieval: {ex.Message} (Code: {ex.ErrorCode})");
                // The response carries the library's error code along with its message so callers
                // can tell library failures from general ones.
                return new PdfPermissionsResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read PDF permissions.");
                return new PdfPermissionsResponse { Success = false, Message = "Failed to read PDF permissions: " + ex.Message };
            }
            finally
            {
                CleanupFiles(uploadPath);
            }
        }

        /// <summary>
        /// Works fully in memory. A non-empty PerPageRotations map takes priority and rotates only
        /// the listed pages; otherwise RotationAngle goes to PagesToRotate, or to every page when
        /// that list is null or empty. Each rotation adds to the page's current rotation.
        /// </summary>
        public async Task<RotatePagesResponse> RotatePagesAsync(RotatePagesRequest request)
        {
            try
            {
                using (MemoryStream inputStream = new MemoryStream())
                {
                    await request.File.CopyToAsync(inputStream);
                    // The copy leaves the stream at its end, so it is rewound before PDFL reads
                    // it.
                    inputStream.Position = 0;

                    using (DatalogicsLibraryManager.Instance.Acquire())
                    using (Datalogics.PDFL.Document document = new Datalogics.PDFL.Document(inputStream))
                    {
                        int totalPages = document.NumPages;
                        // PerPageRotations: per-page rotation (0/90/180/270) clockwise, added to the page's current rotation
                        if (request.PerPageRotations != null && request.PerPageRotations.Count > 0)
                        {
                            foreach (KeyValuePair<int, int> kvp in request.PerPageRotations)
                            {
                                int pageNum = kvp.Key; // 1-based
                                // Page numbers outside 1..NumPages are skipped without any error.
                                if (pageNum < 1 || pageNum > totalPages) continue;
                                // This maps any integer into 0..359, so negatives wrap. For
                                // example, -90 gives ((-90 % 360) + 360) % 360 = 270, and 450
                                // gives 90.
                                int normalized = ((kvp.Value % 360) + 360) % 360;
                                // Angles that are not multiples of 90, such as 45, map to Rotate0
                                // and are skipped by the next line.
                                Datalogics.PDFL.PageRotation rot = ConvertToPageRotation(normalized);
                                if (rot == Datalogics.PDFL.PageRotation.Rotate0) continue; // nothing to do
                                Datalogics.PDFL.Page page = document.GetPage(pageNum - 1);
                                // The new rotation is added to the page's existing one. For
                                // example, a page at 270 rotated by 180 ends at 90.
                                page.Rotation = CombineRotations(page.Rotation, rot);
                            }
                        }
                        else
                        {
                            // Uniform-rotation path
                            bool rotateAll = request.PagesToRotate == null || request.PagesToRotate.Count == 0;
                            // Unlike the per-page path, this angle is not normalized, so -90 or
                            // 450 map to Rotate0 and leave the pages unchanged.
                            Datalogics.PDFL.PageRotation rotationToApply = ConvertToPageRotation(request.RotationAngle);
                            for (int index = 0; index < totalPages; index++)
                            {
                                int pageNumber = index + 1;
                                if (!rotateAll)
                                {
                                    // PagesToRotate holds 1-based numbers; entries outside the
                                    // page range never match and are ignored.
                                    bool match = request.PagesToRotate?.Contains(pageNumber) ?? false;
                                    if (!match) continue;
                                }
                                Datalogics.PDFL.Page page = document.GetPage(index);
                                // With Rotate0 the combined rotation equals the current one, so
                                // the page is rewritten unchanged.
                                page.Rotation = CombineRotations(page.Rotation, rotationToApply);
                            }
                        }
                        using (MemoryStream outputStream = new MemoryStream())
                        {
                            // The whole document is saved into a separate stream and returned as
                            // bytes; the input stream is left as it is.
                            document.Save(Datalogics.PDFL.SaveFlags.Full, outputStream);
                            byte[] fileContent = outputStream.ToArray();
                            return new RotatePagesResponse
                            {
                                Success = true,
                                Message = "Pages rotated successfully",
                                FileContent = fileContent
                            };
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                // Both failure paths return an empty byte array rather than null, so callers can
                // read FileContent without a null check.
                return new RotatePagesResponse
                {
                    Success = false,
                    Message = "Library error: " + ex.Message,
                    FileContent = Array.Empty<byte>()
                };
            }
            catch (Exception ex)
            {
                return new RotatePagesResponse
                {
                    Success = false,
                    Message = "Error rotating pages: " + ex.Message,
                    FileContent = Array.Empty<byte>()
                };
            }
        }

        /// <summary>
        /// Only exact 90, 180 and 270 are recognized; anything else, including 360 and negative
        /// values, becomes Rotate0.
        /// </summary>
        private Datalogics.PDFL.PageRotation ConvertToPageRotation(int degrees)
        {
            switch (degrees)
            {
                case 90:
                    return Datalogics.PDFL.PageRotation.Rotate90;
                case 180:
                    return Datalogics.PDFL.PageRotation.Rotate180;
                case 270:
                    return Datalogics.PDFL.PageRotation.Rotate270;
                default:
                    return Datalogics.PDFL.PageRotation.Rotate0;
            }
        }

        /// <summary>
        /// Combines a page's current rotation with an additional rotation, handling wrap-around
        /// </summary>
        private Datalogics.PDFL.PageRotation CombineRotations(Datalogics.PDFL.PageRotation current, Datalogics.PDFL.PageRotation additional)
        {
            // Convert both to int (0, 90, 180, 270)
            int currentDegrees = this.ConvertRotationToDegrees(current);
            // Both inputs lie in {0, 90, 180, 270}, so their sum lies in 0..540 and the modulo
            // keeps it in that set. For example, 180 + 270 = 450 gives 90.
            int additionalDegrees = this.ConvertRotationToDegrees(additional);

            // Add them with wrap-around at 360 degrees
            int newDegrees = (currentDegrees + additionalDegrees) % 360;

            // Convert back to PageRotation enum
            return this.ConvertDegreesToRotation(newDegrees);
        }

        /// <summary>
        /// Converts PageRotation enum to degrees (int)
        /// </summary>
        private int ConvertRotationToDegrees(Datalogics.PDFL.PageRotation rotation)
        {
            // Any other enum value counts as 0 degrees.
            switch (rotation)
            {
                case Datalogics.PDFL.PageRotation.Rotate90: return 90;
                case Datalogics.PDFL.PageRotation.Rotate180: return 180;
                case Datalogics.PDFL.PageRotation.Rotate270: return 270;
                default: return 0;
            }
        }

        /// <summary>
        /// Converts degrees (int) to PageRotation enum
        /// </summary>
        private Datalogics.PDFL.PageRotation ConvertDegreesToRotation(int degrees)
        {
            // Only the exact values shown map to a rotation; CombineRotations only ever passes
            // values from {0, 90, 180, 270}.
            switch (degrees)
            {
                case 90: return Datalogics.PDFL.PageRotation.Rotate90;
                case 180: return Datalogics.PDFL.PageRotation.Rotate180;
                case 270: return Datalogics.PDFL.PageRotation.Rotate270;
                default: return Datalogics.PDFL.PageRotation.Rotate0;
            }
        }

        // =====================================================================
        // Datalogics-native helpers
        // =====================================================================

        /// <summary>
        /// Scales and translates every element on a page in place, using the scale (A, D)
        /// and translation (H, V) components of the given matrix, then updates the content.
        /// </summary>
        private static void TransformPageContent(Datalogics.PDFL.Page page, Datalogics.PDFL.Matrix matrix)
        {
            // Extract scale and translation from the matrix
            // PDF matrix layout: [ A B ]
            //                    [ C D ]
            //                    [ H V ] (translation components)
            double scaleX = matrix.A;
            // Only A, D, H and V are read; B and C are never used, so the rotation or shear parts
            // of the matrix have no effect on the elements.
            double scaleY = matrix.D;
            double translateX = matrix.H;
            double translateY = matrix.V;

            // Get the page content
            Datalogics.PDFL.Content pageContent = page.Content;

            // For each element on the page, apply the transformation
            for (int i = 0; i < pageContent.NumElements; i++)
            {
                // Elements are fetched by index from the page's top-level content, and each one is
                // transformed on its own.
                Datalogics.PDFL.Element element = pageContent.GetElement(i);

                // Apply scale first, then translate
                element.Scale(scaleX, scaleY);
                element.Translate(translateX, translateY);
            }

            // Update the content to ensure all changes are committed
            page.UpdateContent();
        }

        /// <summary>
        /// Normalizes resize dimensions based on the requested resize-to-fit orientation.
        /// "Landscape" keeps the larger value as width; "Portrait" keeps the larger value
        /// as height; anything else (including blank) leaves the dimensions untouched.
        /// </summary>
        private static (double width, double height) NormalizeResizeDimensions(double width, double height, string? orientation)
        {
            // Blank or unrecognized orientations return the input unchanged. Matching is
            // case-insensitive, so (612, 792, "landscape") gives (792, 612) and (792, 612,
            // "Portrait") gives (612, 792).
            if (string.IsNullOrWhiteSpace(orientation))
            {
                return (width, height);
            }

            if (orientation.Equals("Landscape", StringComparison.OrdinalIgnoreCase))
            {
                return (Math.Max(width, height), Math.Min(width, height));
            }
            if (orientation.Equals("Portrait", StringComparison.OrdinalIgnoreCase))
            {
                return (Math.Min(width, height), Math.Max(width, height));
            }

            return (width, height);
        }

        // =====================================================================
        // Clip
        // =====================================================================

        public async Task<PdfOperationResponse> ClipPdfAsync(ClipPdfRequest request)
        {
            if (request.File == null)
            {
                return new PdfOperationResponse { Success = false, Message = "No file provided." };
            }

            // A non-positive size is rejected before the upload is saved, so nothing has to be
            // cleaned up on this path.
            if (request.Width <= 0 || request.Height <= 0)
            {
                // No selection = nothing to clip; never write a zero-size
                // CropBox/MediaBox (an invisible, blank output page).
                return new PdfOperationResponse { Success = false, Message = "A clipping rectangle was not provided. Please draw a selection on the page and try again." };
            }

            string uploadPath = string.Empty;
            try
            {
                uploadPath = await SaveFileToDisk(request.File, _uploadDirectory);

                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Datalogics.PDFL.Document document = new Datalogics.PDFL.Document(uploadPath))
                {
                    // ApplyToAllPages uses pages 1..NumPages; otherwise a single page is used,
                    // with a PageNumber of zero or less meaning page 1. A number past the last
                    // page makes GetPage fail, and the catches below turn that into a failure
                    // response.
                    IEnumerable<int> targetPages = request.ApplyToAllPages
                        ? Enumerable.Range(1, document.NumPages) // all 1-based
                        : new[] { request.PageNumber <= 0 ? 1 : request.PageNumber };

                    foreach (int pageNumber in targetPages)
                    {
                        // Request page numbers are 1-based, while GetPage takes a 0-based index.
                        using (Datalogics.PDFL.Page page = document.GetPage(pageNumber - 1))
                        {
                            // The MediaBox is read for each page, so canvas coordinates are scaled
                            // against each page's own size when all pages are clipped.
                            Datalogics.PDFL.Rect media = page.MediaBox;
                            double x, y, w, h;
                            if (request.CoordinatesInPdfSpace)
                            {
                                // Already in PDF points — use directly, no CanvasWidth/Height mapping.
                                x = request.X;
                                y = request.Y;
                                w = request.Width;
                                h = request.Height;
                            }
                            else
                            {
                                // Request coords are in CANVAS pixels, top-left origin. Map to PDF points,
                                // bottom-left origin. CanvasWidth/Height may arrive empty; fall back to the page size.
                                double cw = request.CanvasWidth > 0 ? request.CanvasWidth : media.Width;
                                double ch = request.CanvasHeight > 0 ? request.CanvasHeight : media.Height;
                                // Scale factors convert canvas pixels to points. For example, a
                                // 612×792 pt page shown on a 1224×1584 canvas gives sx = sy = 0.5,
                                // so X=100, Y=200, W=400, H=300 become x=50, w=200, h=150 and
                                // y=(1584−500)×0.5=542.
                                double sx = media.Width / cw;
                                double sy = media.Height / ch;
                                w = request.Width * sx;
                                h = request.Height * sy;
                                x = request.X * sx;
                                // The canvas measures Y down from the top, so the bottom edge of
                                // the selection (Y + Height) is subtracted from the canvas height
                                // to get a bottom-left origin. The result is measured from 0,0,
                                // not from the MediaBox's own lower-left corner.
                                y = (ch - (request.Y + request.Height)) * sy; // bottom-left origin
                            }

                            // Rect is (x1,y1,x2,y2) in PDF coords.
                            Datalogics.PDFL.Rect crop = new Datalogics.PDFL.Rect(x, y, x + w, y + h);
                            // Both boxes are set to the same rectangle, so the output page is
                            // exactly the selected area and everything outside it falls off the
                            // page.
                            page.CropBox = crop;
                            page.MediaBox = crop;
                        }
                    }

                    using (MemoryStream stream = new MemoryStream())
                    {
                        document.Save(Datalogics.PDFL.SaveFlags.Full, stream);
                        return new PdfOperationResponse { Success = true, Message = "Pages clipped.", FileContent = stream.ToArray() };
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, "ClipPdfAsync error");
                return new PdfOperationResponse { Success = false, Message = ex.Message };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ClipPdfAsync general error");
                return new PdfOperationResponse { Success = false, Message = ex.Message };
            }
            finally
            {
                // This runs on success and on every failure path, deleting the saved copy of the
                // upload.
                CleanupFiles(uploadPath);
            }
        }

        // =====================================================================
        // JPEG -> PDF
        // =====================================================================

        public async Task<ConvertJpegToPdfResponse> ConvertJpegToPdfAsync(ConvertJpegToPdfRequest request)
        {
            // Normalize input: prefer ImageFiles when multiple were supplied, fall back to the
            // single-file ImageFile, bail out cleanly when neither is present.
            List<IFormFile> imageInputs = (request.ImageFiles != null && request.ImageFiles.Count > 0)
                ? request.ImageFiles.Where(f => f != null && f.Length > 0).ToList()
                : (request.ImageFile != null && request.ImageFile.Length > 0
                    ? new List<IFormFile> { request.ImageFile }
                    : new List<IFormFile>());
            // A non-empty ImageFiles list is used even when all of its entries are empty, in which
            // case ImageFile is never tried and this check returns a failure.
            if (imageInputs.Count == 0)
            {
                return new ConvertJpegToPdfResponse { Success = false, Message = "No image file was provided." };
            }

            // Each call gets its own working directory named by a new GUID, so concurrent
            // conversions never share image files.
            string workingDir = Path.Combine(_tempDirectory, "jpeg2pdf", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workingDir);

            try
            {
                // Persist every uploaded image to the working directory.
                List<string> imagePaths = new List<string>(imageInputs.Count);
                for (int i = 0; i < imageInputs.Count; i++)
                {
                    // The four-digit index keeps the files in upload order and apart when two
                    // uploads share a name, and GetFileName drops any client-supplied folders. For
                    // example, a third upload "a.jpg" is stored as "0002_a.jpg".
                    string path = Path.Combine(workingDir, $"{i:D4}_{Path.GetFileName(imageInputs[i].FileName)}");
                    await using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await imageInputs[i].CopyToAsync(fs);
                    }
                    imagePaths.Add(path);
                }

                // PDFL work (Document/Page/Image) is synchronous + CPU-bound; run it on a
                // thread-pool thread with a single DatalogicsLibraryManager.Instance.Acquire()
                // scope covering every image.
                byte[] pdfBytes = await Task.Run(() =>
                {
                    // One library scope covers the creation of every page and the final save
                    // inside this thread-pool task.
                    using (DatalogicsLibraryManager.Instance.Acquire())
                    using (Datalogics.PDFL.Document pdf = new Datalogics.PDFL.Document())
                    {
                        // With "SameAsImage" (any letter case) each page is sized to its own image
                        // with no margin, and the preset size and margin below are not used.
                        bool sizeToImage = string.Equals(request.PageSize, "SameAsImage", StringComparison.OrdinalIgnoreCase);

                        double pageWidthPt = 0;
                        double pageHeightPt = 0;
                        double marginPt = 0;
                        if (!sizeToImage)
                        {
                            (double w, double h) = ResolvePageSize(request.PageSize);
                            pageWidthPt = w;
                            pageHeightPt = h;
                            // Orientation: swap when the caller asked for landscape on a portrait preset.
                            if (string.Equals(request.Orientation, "Landscape", StringComparison.OrdinalIgnoreCase) && pageHeightPt > pageWidthPt)
                            {
                                // The swap only happens for Landscape on a taller-than-wide
                                // preset. For example, 612×792 becomes 792×612; a preset that is
                                // already wide is never turned to portrait.
                                double tmp = pageHeightPt;
                                pageHeightPt = pageWidthPt;
                                pageWidthPt = tmp;
                            }
                            marginPt = ResolveMargin(request.MarginSize);
                        }

                        // One PDF page per input image — multi-image input becomes a single
                        // combined PDF rather than several separate output files.
                        foreach (string imagePath in imagePaths)
                        {
                            double pageWidthPerImage;
                            double pageHeightPerImage;
                            double marginPerImage;
                            if (sizeToImage)
                            {
                                using (System.Drawing.Image decoded = System.Drawing.Image.FromFile(imagePath))
                                {
                                    // Pixels are converted to points at 72 points per inch using
                                    // the image's stored DPI. For example, 1200 px at 300 DPI
                                    // gives a 288 pt page edge. System.Drawing is used here only
                                    // to read size and resolution.
                                    pageWidthPerImage = decoded.Width * 72.0 / decoded.HorizontalResolution;
                                    pageHeightPerImage = decoded.Height * 72.0 / decoded.VerticalResolution;
                                    marginPerImage = 0;
                                }
                            }
                            else
                            {
                                pageWidthPerImage = pageWidthPt;
                                pageHeightPerImage = pageHeightPt;
                                marginPerImage = marginPt;
                            }

                            Datalogics.PDFL.Rect pageRect = new Datalogics.PDFL.Rect(0, 0, pageWidthPerImage, pageHeightPerImage);
                            // The first page goes in at -1 and each later one at the index of the
                            // current last page, so pages are added after the existing ones in
                            // upload order.
                            int insertAt = pdf.NumPages == 0 ? -1 : pdf.NumPages - 1;
                            using (Datalogics.PDFL.Page page = pdf.CreatePage(insertAt, pageRect))
                            {
                                using (Datalogics.PDFL.Image image = new Datalogics.PDFL.Image(imagePath, pdf))
                                {
                                    // Fit within margins, preserving aspect ratio (never upscale beyond the image's native size).
                                    double availableWidth = Math.Max(1, pageWidthPerImage - marginPerImage * 2);
                                    // Math.Max(1, …) keeps the usable area positive even when
                                    // twice the margin is larger than the page.
                                    double availableHeight = Math.Max(1, pageHeightPerImage - marginPerImage * 2);
                                    // The code treats Matrix.A and Matrix.D as the image's placed
                                    // width and height in points. For example, a 1000×500 image on
                                    // a 612×792 page with a 40 pt margin gets 532/1000=0.532 by
                                    // width and 712/500=1.424 by height.
                                    double fitByWidth = availableWidth / image.Matrix.A;
                                    double fitByHeight = availableHeight / image.Matrix.D;
                                    double scale = Math.Min(fitByWidth, fitByHeight);
                                    // The smaller factor is taken and capped at 1, so in the
                                    // example above the scale is 0.532 and the image is drawn at
                                    // 532×266 points; small images keep their native size.
                                    scale = Math.Min(scale, 1.0); // no upscaling

                                    double targetWidth = image.Matrix.A * scale;
                                    double targetHeight = image.Matrix.D * scale;
                                    // The image is centered on the full page; because the margins
                                    // are equal on each side, this also centers it inside them. In
                                    // the example this gives x=40 and y=(792−266)/2=263.
                                    double targetX = (pageWidthPerImage - targetWidth) / 2.0;
                                    double targetY = (pageHeightPerImage - targetHeight) / 2.0;

                                    // Scaling is skipped when the factor is exactly 1, which
                                    // leaves the image matrix as it is.
                                    if (scale != 1.0)
                                    {
                                        image.Scale(scale, scale);
                                    }
                                    image.Translate(targetX, targetY);

                                    // The image is added to the page's content and the content is
                                    // then updated so the new element is written into the page.
                                    page.Content.AddElement(image);
                                    page.UpdateContent();
                                }
                            }
                        }

                        using (MemoryStream stream = new MemoryStream())
                        {
                            pdf.Save(Datalogics.PDFL.SaveFlags.Full, stream);
                            return stream.ToArray();
                        }
                    }
                });

                // Honor outputFileName; default to "converted.pdf".
                string requestedName = Path.GetFileName(request.OutputFileName ?? string.Empty);
                // GetFileName removes any folder part of the requested name, and a null or blank
                // result falls back to "converted.pdf".
                if (string.IsNullOrWhiteSpace(requestedName))
                {
                    requestedName = "converted.pdf";
                }
                // The ".pdf" check ignores case, so "Report.PDF" is kept as it is and "report"
                // becomes "report.pdf".
                string outName = requestedName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? requestedName : requestedName + ".pdf";

                // The GUID prefix keeps a later conversion with the same output name from
                // overwriting this file.
                string finalPath = Path.Combine(_tempDirectory, $"{Guid.NewGuid():N}_{outName}");
                // The PDF is both written to the temp directory and returned in FileContent; this
                // method does not delete the written file.
                await File.WriteAllBytesAsync(finalPath, pdfBytes);

                return new ConvertJpegToPdfResponse
                {
                    Success = true,
                    Message = imageInputs.Count == 1
                        ? "Image converted to PDF successfully."
                        : $"{imageInputs.Count} images combined into one PDF successfully.",
                    FilePath = finalPath,
                    FileContent = pdfBytes
                };
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, "Error converting JPEG to PDF: {Message} (Code: {Code})", ex.Message, ex.ErrorCode);
                return new ConvertJpegToPdfResponse { Success = false, Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error converting JPEG to PDF");
                return new ConvertJpegToPdfResponse { Success = false, Message = "Conversion failed: " + ex.Message };
            }
            finally
            {
                try
                {
                    // The working directory with the saved images is removed whether the
                    // conversion succeeded or failed; a failed removal is only logged and never
                    // changes the response.
                    if (Directory.Exists(workingDir))
                    {
                        Directory.Delete(workingDir, recursive: true);
                    }
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogWarning(cleanupEx, "Failed to clean JPEG conversion directory {Dir}", workingDir);
                }
            }
        }
    }
}
