/*
 * Inspects an opened PDF for signatures, forms, transparency, fonts, PDF/A markers, metadata,
 * permissions and optimization, and serves three requests: reading the PDF version, converting to
 * HTML or EPUB, and building a linked table of contents from bookmarks. Each request method writes
 * the upload to disk and opens a Document inside the scope from
 * DatalogicsLibraryManager.Instance.Acquire(). It then removes the file in a finally block,
 * whether the work succeeds or throws. The private checks take an already open Document and never
 * throw: on failure each logs a warning and answers false or an empty string. TOC generation walks
 * the outline, lays entries out on pages of a separate document and attaches link annotations,
 * then splices those pages into the source and saves it to memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Datalogics.PDFL;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PdfRestService.Common;
using PdfRestService.Models;
using UglyToad.PdfPig;

namespace PdfRestService.Services
{
    public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
    {
        /// <summary>
        /// Returns true as soon as one entry directly in the catalog's AcroForm Fields array has
        /// field type Sig. Entries under a field's Kids are not walked, so only top-level fields
        /// are seen.
        /// </summary>
        private bool HasSignatures(Document doc)
        {
            try
            {
                // A missing AcroForm, or one that isn't a dictionary, skips straight to the final
                // false.
                if (doc.Root.Get("AcroForm") is PDFDict acroForm)
                {
                    if (acroForm.Get("Fields") is PDFArray fields)
                    {
                        for (int i = 0; i < fields.Length; i++)
                        {
                            if (fields.Get(i) is PDFDict field)
                            {
                                // FT is read only from the field's own dictionary, so a field with
                                // no FT entry fails the pattern and is passed over.
                                if (field.Get("FT") is PDFName fieldType && fieldType.Value == "Sig")
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during signature check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for signatures");
            }
            // Reached when no signature field is found, when the structure is absent, or after a
            // logged exception, so a failed check reads the same as a document without signatures.
            return false;
        }

        /// <summary>
        /// Reports XFA content only by whether the AcroForm dictionary has an XFA key; the value,
        /// whether stream or array, is never read.
        /// </summary>
        private bool HasXfaForms(Document doc)
        {
            try
            {
                if (doc.Root.Get("AcroForm") is PDFDict acroForm)
                {
                    return acroForm.Get("XFA") != null;
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during XFA forms check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for XFA forms");
            }
            return false;
        }

        /// <summary>
        /// True when AcroForm holds a Fields array with at least one element. An empty Fields
        /// array, a missing Fields entry or any exception gives false.
        /// </summary>
        private bool HasAcroForms(Document doc)
        {
            try
            {
                if (doc.Root.Get("AcroForm") is PDFDict acroForm)
                {
                    if (acroForm.Get("Fields") is PDFArray fields)
                    {
                        return fields.Length > 0;
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during AcroForms check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for AcroForms");
            }
            return false;
        }

        /// <summary>
        /// Walks the pages in order and stops at the first one whose HasTransparency(true) answers
        /// true, so the cost grows with how far into the document the first transparent page lies.
        /// </summary>
        private bool CheckForTransparency(Document doc)
        {
            try
            {
                for (int i = 0; i < doc.NumPages; i++)
                {
                    // Each page is disposed before the next is fetched, including when the early
                    // return leaves the loop.
                    using (var page = doc.GetPage(i))
                    {
                        if (page.HasTransparency(true))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during transparency check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for transparency");
            }
            return false;
        }

        /// <summary>
        /// Scans each page's own Resources/Font dictionary and returns true at the first font whose
        /// FontDescriptor holds FontFile, FontFile2 or FontFile3. Fonts without a FontDescriptor of
        /// their own are ignored here and in the non-embedded check, so a document can answer false
        /// to both.
        /// </summary>
        private bool CheckForEmbeddedFonts(Document doc)
        {
            try
            {
                for (int i = 0; i < doc.NumPages; i++)
                {
                    using (var page = doc.GetPage(i))
                    {
                        if (page.PDFDict.Get("Resources") is PDFDict resources)
                        {
                            if (resources.Get("Font") is PDFDict fonts)
                            {
                                foreach (PDFObject fontKey in fonts.Keys)
                                {
                                    // The key is turned back into a string so the dictionary can
                                    // be queried by name; the font entry is fetched again rather
                                    // than taken from the enumeration.
                                    string fontKeyStr = fontKey.ToString();
                                    if (fonts.Get(fontKeyStr) is PDFDict font)
                                    {
                                        if (font.Contains("FontDescriptor"))
                                        {
                                            var fontDescriptor = font.Get("FontDescriptor") as PDFDict;
                                            // FontFile, FontFile2 and FontFile3 are the PDF keys
                                            // for Type 1, TrueType and compact or OpenType font
                                            // programs, so any one of them means the font program
                                            // is embedded.
                                            if (fontDescriptor != null && (fontDescriptor.Contains("FontFile") || fontDescriptor.Contains("FontFile2") || fontDescriptor.Contains("FontFile3")))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during embedded fonts check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for embedded fonts");
            }
            return false;
        }

        /// <summary>
        /// Mirrors CheckForEmbeddedFonts: returns true at the first font whose FontDescriptor has
        /// none of the three FontFile keys. One font of each kind makes both checks true for the
        /// same document.
        /// </summary>
        private bool CheckForNonembeddedFonts(Document doc)
        {
            try
            {
                for (int i = 0; i < doc.NumPages; i++)
                {
                    using (var page = doc.GetPage(i))
                    {
                        if (page.PDFDict.Get("Resources") is PDFDict resources)
                        {
                            if (resources.Get("Font") is PDFDict fonts)
                            {
                                foreach (PDFObject fontKey in fonts.Keys)
                                {
                                    string fontKeyStr = fontKey.ToString();
                                    if (fonts.Get(fontKeyStr) is PDFDict font)
                                    {
                                        if (font.Contains("FontDescriptor"))
                                        {
                                            var fontDescriptor = font.Get("FontDescriptor") as PDFDict;
                                            // A FontDescriptor entry that is not a dictionary
                                            // yields null and is skipped, not counted as
                                            // non-embedded.
                                            if (fontDescriptor != null && !(fontDescriptor.Contains("FontFile") || fontDescriptor.Contains("FontFile2") || fontDescriptor.Contains("FontFile3")))
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during non-embedded fonts check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for non-embedded fonts");
            }
            return false;
        }

        /// <summary>
        /// Detects a PDF/A claim by plain substring tests on the XMP packet: pdfaid:part must
        /// appear together with pdfaid:conformance or pdfaid:conformant. No XML parsing or
        /// validation against the standard takes place.
        /// </summary>
        private bool IsPdfA(Document doc)
        {
            try
            {
                string xmpMetadata = doc.XMPMetadata;
                // When doc.XMPMetadata is non-empty its answer is final, and the catalog stream
                // below is read only when that property is null or empty.
                if (!string.IsNullOrEmpty(xmpMetadata))
                {
                    return xmpMetadata.Contains("pdfaid:part") && (xmpMetadata.Contains("pdfaid:conformance") || xmpMetadata.Contains("pdfaid:conformant"));
                }

                // In this fallback the catalog's Metadata stream is decoded through its filters
                // and read as UTF-8 text before the same substring test.
                if (doc.Root.Get("Metadata") is PDFStream metadataStream)
                {
                    using (var metadataStreamReader = metadataStream.GetFilteredStream())
                    using (var reader = new StreamReader(metadataStreamReader, Encoding.UTF8))
                    {
                        xmpMetadata = reader.ReadToEnd();
                        return xmpMetadata.Contains("pdfaid:part") && (xmpMetadata.Contains("pdfaid:conformance") || xmpMetadata.Contains("pdfaid:conformant"));
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during PDF/A compliance check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for PDF/A compliance");
            }
            return false;
        }

        /// <summary>
        /// Treats any XMP packet longer than 100 characters as custom metadata. A 250-character
        /// packet gives true, while a missing, empty or exactly 100-character one gives false.
        /// </summary>
        private bool HasCustomMetadata(Document doc)
        {
            try
            {
                string xmpMetadata = doc.XMPMetadata;
                return !string.IsNullOrEmpty(xmpMetadata) && xmpMetadata.Length > 100;
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during custom metadata check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for custom metadata");
            }
            return false;
        }

        /// <summary>
        /// Builds a comma-separated list of the granted permission names in a fixed order, for
        /// example "Print, Copy" when only those two flags are set. No flags set and a failure both
        /// yield an empty string, so callers can't tell them apart.
        /// </summary>
        private string GetPermissions(Document doc)
        {
            try
            {
                var grantedPermissions = new List<string>();

                var flags = doc.PermissionFlags;

                // Each test requires all bits of the named flag, so a member that combines several
                // bits is listed only when every one of them is set.
                if ((flags & DocumentPermissions.Open) == DocumentPermissions.Open)
                {
                    grantedPermissions.Add("Open");
                }

                if ((flags & DocumentPermissions.Print) == DocumentPermissions.Print)
                {
                    grantedPermissions.Add("Print");
                }

                if ((flags & DocumentPermissions.HighQualityPrint) == DocumentPermissions.HighQualityPrint)
                {
                    grantedPermissions.Add("High Quality Print");
                }

                if ((flags & DocumentPermissions.Edit) == DocumentPermissions.Edit)
                {
                    grantedPermissions.Add("Edit");
                }

                if ((flags & DocumentPermissions.Copy) == DocumentPermissions.Copy)
                {
                    grantedPermissions.Add("Copy");
                }

                if ((flags & DocumentPermissions.EditNotes) == DocumentPermissions.EditNotes)
                {
                    grantedPermissions.Add("Edit Notes");
                }

                if ((flags & DocumentPermissions.SaveAs) == DocumentPermissions.SaveAs)
                {
                    grantedPermissions.Add("Save As");
                }

                if ((flags & DocumentPermissions.FillAndSign) == DocumentPermissions.FillAndSign)
                {
                    grantedPermissions.Add("Fill and Sign");
                }

                if ((flags & DocumentPermissions.Accessible) == DocumentPermissions.Accessible)
                {
                    grantedPermissions.Add("Accessibility");
                }

                if ((flags & DocumentPermissions.DocumentAssembly) == DocumentPermissions.DocumentAssembly)
                {
                    grantedPermissions.Add("Document Assembly");
                }

                if ((flags & DocumentPermissions.SubmitFormData) == DocumentPermissions.SubmitFormData)
                {
                    grantedPermissions.Add("Form Submit");
                }

                if ((flags & DocumentPermissions.FormTemplateSpawning) == DocumentPermissions.FormTemplateSpawning)
                {
                    grantedPermissions.Add("Form Template Spawning");
                }

                if ((flags & DocumentPermissions.ChangeSecurity) == DocumentPermissions.ChangeSecurity)
                {
                    grantedPermissions.Add("Change Security");
                }

                if ((flags & DocumentPermissions.Owner) == DocumentPermissions.Owner)
                {
                    grantedPermissions.Add("Owner");
                }

                return string.Join(", ", grantedPermissions);
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during permissions retrieval: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error retrieving permissions");
                return string.Empty;
            }
        }

        /// <summary>
        /// True only when the flags are neither every bit set, which (DocumentPermissions)(-1)
        /// represents, nor zero, since both extremes count as unrestricted. An exception gives
        /// false.
        /// </summary>
        private bool HasRestrictedPermissions(Document doc)
        {
            try
            {
                return doc.PermissionFlags != (DocumentPermissions)(-1) && doc.PermissionFlags != (DocumentPermissions)0;
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during restricted permissions check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking for restricted permissions");
                return false;
            }
        }

        private bool IsDocumentEncrypted(Document doc)
        {
            try
            {
                // An unencrypted document grants every permission.
                return doc.PermissionFlags != (DocumentPermissions)(-1);
            }
            catch (Exception ex)
            {
                // This method has a single catch, so library errors land here too and the document
                // reads as not encrypted.
                _logger.LogWarning(ex, "Error checking document encryption state");
                return false;
            }
        }

        /// <summary>
        /// True when the document is linearized, or otherwise when the catalog's own Type entry is
        /// the name XRef. Anything else, including an exception, gives false.
        /// </summary>
        private bool IsOptimized(Document doc)
        {
            try
            {
                // Check if document is linearized
                if (doc.IsLinearized)
                {
                    return true;
                }

                if (doc.Root is PDFDict root)
                {
                    if (root.Contains("Type") && root.Get("Type") is PDFName typeName && typeName.Value == "XRef")
                    {
                        return true;
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during optimization status check: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error checking optimization status");
            }
            return false;
        }

        /// <summary>
        /// Reads the version string of the uploaded PDF and returns it in Message with an empty
        /// FileContent. Failures return Success false with the exception text appended to a fixed
        /// prefix.
        /// </summary>
        public async Task<PdfOperationResponse> GetPdfVersionAsync(VersionFromPDFRequest request)
        {
            string pdfPath = null;
            try
            {
                // If saving itself throws, pdfPath is still null when CleanupFiles runs in the
                // finally block; once assigned, the saved upload is removed whatever happens
                // later.
                pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);
                // The nested using order disposes the Document before the scope from Acquire() is
                // released, so the scope outlives every object opened under it.
                using (DatalogicsLibraryManager.Instance.Acquire())
                using (var doc = new Document(pdfPath))
                {
                    string pdfVersion = doc.VersionString;
                    return new PdfOperationResponse
                    {
                        Success = true,
                        Message = pdfVersion,
                        FileContent = Array.Empty<byte>()
                    };
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during PDF version retrieval: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = "Failed to get PDF version: " + ex.Message
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get PDF version.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = "Failed to get PDF version: " + ex.Message
                };
            }
            finally
            {
                CleanupFiles(pdfPath);
            }
        }

        // Explicit interface implementation
        async Task<string> IPdfService.GetPdfVersionAsync(VersionFromPDFRequest request)
        {
            // Adapts the response to the interface's string result: a failure collapses to an
            // empty string and its error message is dropped.
            var response = await GetPdfVersionAsync(request);
            return response.Success ? response.Message : string.Empty;
        }

        /// <summary>
        /// Renders every page to HTML in the chosen mode, then wraps the renderer's table of
        /// contents, the document's bookmark outline and the page HTML into one page. The result is
        /// returned either as that HTML's UTF-8 bytes or, when generateEpub is set, as the output
        /// of EpubExporter.Export given request.OutputFileName.
        /// </summary>
        public async Task<PdfOperationResponse> ConvertToHtmlAsync(ConvertToHtmlRequest request, HtmlOutputMode mode = HtmlOutputMode.TextWithImage, bool generateEpub = false)
        {
            string pdfPath = null;
            try
            {
                pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);
                using (DatalogicsLibraryManager.Instance.Acquire())
                using (Document pdfDoc = new Document(pdfPath))
                {
                    var renderer = new HtmlRenderer();
                    renderer.RenderDocument(pdfDoc, mode);

                    string toc = TocGenerator.RenderToc(renderer.TocEntries);
                    string bookmarks = BookmarkRenderer.RenderBookmarks(pdfDoc.BookmarkRoot);

                    // The sections appear in a fixed order: the generated TOC, then the bookmarks,
                    // then the pages joined by newlines. The meta charset matches the UTF-8
                    // encoding used for the bytes below.
                    string combinedHtml = $@"
                                    <html><head><meta charset='UTF-8'></head>
                                    <body>
                                    {toc}
                                    {bookmarks}
                                    {string.Join("\n", renderer.HtmlPages)}
                                    </body></html>";

                    // EPUB export receives the whole HTML string, and the plain path returns the
                    // UTF-8 encoding of that same string.
                    byte[] fileBytes = generateEpub
                        ? EpubExporter.Export(combinedHtml, request.OutputFileName)
                        : Encoding.UTF8.GetBytes(combinedHtml);

                    return new PdfOperationResponse
                    {
                        Success = true,
                        Message = "Conversion successful.",
                        FileContent = fileBytes
                    };
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogWarning(ex, "LibraryException during HTML/EPUB conversion: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "HTML/EPUB conversion failed.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = "Conversion failed: " + ex.Message
                };
            }
            finally
            {
                CleanupFiles(pdfPath);
            }
        }

        /// <summary>
        /// Builds table-of-contents pages from the document's GoTo bookmarks and inserts them into
        /// the same document. Entries are laid out top to bottom in a separate Document, which
        /// breaks to a new page whenever the next line would cross the bottom margin. Link
        /// annotations carrying each bookmark's action are added once all text is placed. The pages
        /// are then copied in and the whole file is saved to memory.
        /// </summary>
        public async Task<PdfOperationResponse> GenerateTocAsync(GenerateTocRequest request)
        {
            string pdfPath = null;
            try
            {
                pdfPath = await SaveFileToDisk(request.File, _uploadDirectory);

                using (DatalogicsLibraryManager.Instance.Acquire()) 
                using (Document pdfDoc = new Document(pdfPath))
                {
                    // Extract bookmark information
                    List<TOCEntry> tocEntries = new List<TOCEntry>();
                    // Starts from the root's first child, so the outline root never becomes an
                    // entry and top-level bookmarks get level 0.
                    ExtractBookmarksWithActions(pdfDoc.BookmarkRoot.FirstChild, 0, tocEntries, request.ExcludeInvalidBookmarks);

                    // The request fails without writing any page when the outline is empty or has
                    // only non-GoTo bookmarks. It also fails when ExcludeInvalidBookmarks is set
                    // and every destination page is negative.
                    if (!tocEntries.Any())
                    {
                        return new PdfOperationResponse
                        {
                            Success = false,
                            Message = "No valid bookmarks found for TOC generation."
                        };
                    }

                    // Determine page size from first page
                    using Page firstPage = pdfDoc.GetPage(0);
                    // All TOC pages reuse the first page's media box, so they match its size even
                    // if later pages differ.
                    Rect mediaBox = firstPage.MediaBox;
                    // The last argument is the TOC page index: 0 here, then 1, 2 and so on as
                    // settings are rebuilt at each page break.
                    DatalogicsPdfService.TocLayoutSettings settings = TocLayoutSettings.FromRequest(mediaBox, request, 0);

                    // Create TOC pages document
                    using Document tocDoc = new Document();
                    Page currentPage;
                    // Counts the TOC pages added after the first one; it is pre-incremented and
                    // passed to TocLayoutSettings.FromRequest at each break.
                    int tocPageOffset = 0;

                    // Load template if provided, otherwise create blank page
                    string? templatePath = ResolveTemplateWithinTemplatesDir(request.TemplatePdfPath);
                    // When a resolved template exists, its first page becomes the first TOC page;
                    // otherwise a blank page with the first page's media box is created.
                    if (!string.IsNullOrWhiteSpace(templatePath) && File.Exists(templatePath))
                    {
                        using (Document templateDoc = new Document(templatePath))
                        {
                            // Because tocDoc is still empty, the inserted template page lands at
                            // index 0, which is why GetPage(0) picks it up; templateDoc is closed
                            // right after.
                            tocDoc.InsertPages(-1, templateDoc, 0, 1, PageInsertFlags.None);
                            currentPage = tocDoc.GetPage(0);
                        }
                    }
                    else
                    {
                        currentPage = tocDoc.CreatePage(-1, mediaBox);
                    }

                    // The title baseline sits at TitleTop in the page's coordinates, and entries
                    // start TitleFontSize + 10 points lower.
                    double currentY = request.TitleTop;
                    // Starts one below FirstChapterNumber because the counter is incremented
                    // before the first level-0 entry uses it. With FirstChapterNumber 1, the first
                    // chapter shows as 1.
                    int chapterNumber = request.FirstChapterNumber - 1;

                    // Keep track of all link annotations we create
                    List<(Rect, Datalogics.PDFL.Action, Page)> allLinks = new List<(Rect, Datalogics.PDFL.Action, Page)>();

                    // Create title block
                    Font titleFont = new Font(request.TitleFontName, FontCreateFlags.Embedded);
                    Color titleColor = PdfColor(request.TitleColor);
                    Matrix titleMatrix = new Matrix()
                        .Translate(request.TitleLeft, currentY)
                        .Scale(request.TitleFontSize, request.TitleFontSize);

                    Text titleText = new Text();
                    titleText.AddRun(new TextRun(request.TitleText, titleFont, new GraphicState { FillColor = titleColor }, new TextState(), titleMatrix));
                    currentPage.Content.AddElement(titleText);

                    // Moves the baseline down by the title size plus a 10-point gap. A 24-point
                    // title at TitleTop 750 puts the first entry at 716.
                    currentY -= (request.TitleFontSize + 10);

                    // Create text element for TOC entries
                    Text tocText = new Text();

                    // Add all entries with proper formatting and page linking
                    foreach (var entry in tocEntries)
                    {
                        // An entry's style is the first LevelStyles item with a matching Level; a
                        // level with no style falls back to a default TocLevelStyle.
                        var levelStyle = request.LevelStyles.FirstOrDefault(x => x.Level == entry.Level) ?? new TocLevelStyle();

                        Font entryFont = new Font(levelStyle.FontName, FontCreateFlags.Embedded);
                        // The indent is added to the current layout's left margin, so each level's
                        // horizontal position comes from its own style.
                        double entryX = settings.LeftMargin + levelStyle.Indent;
                        // This is the width left for title, leader dots and page number. For
                        // example, a 612-wide page with entryX 90 and RightMargin 72 leaves 450.
                        double availableWidth = mediaBox.Width - entryX - settings.RightMargin;

                        string baseTitle = entry.Title.Trim();
                        // Bookmark page numbers are zero-based, so index 4 is shown as 5.
                        string displayPageNumber = (entry.PageNumber + 1).ToString();

                        // Only level-0 entries advance the chapter, and nested entries reuse the
                        // current number. In chapter 2, a child on page index 9 shows "2-10".
                        if (entry.Level == 0 && request.UseChapterNumbering)
                        {
                            chapterNumber++;
                        }

                        if (request.UseChapterNumbering)
                        {
                            displayPageNumber = $"{chapterNumber}-{entry.PageNumber + 1}";
                        }

                        // Room for the page number and a " . . . " leader is reserved before the
                        // title is fitted. With availableWidth 450, a page number 12 wide and a
                        // leader 20 wide, 418 is left for the title.
                        double dotWidth = entryFont.MeasureTextWidth(" . . . ", levelStyle.FontSize);
                        double pageNumWidth = entryFont.MeasureTextWidth(displayPageNumber, levelStyle.FontSize);
                        double maxTitleWidth = availableWidth - pageNumWidth - dotWidth;

                        List<string> renderedLines;
                        // Without wrapping, the title is cut to one line with an ellipsis. With
                        // wrapping it may span several lines, and only the first line carries dots
                        // and page number.
                        if (!request.WrapLongTitles)
                        {
                            renderedLines = new List<string>
                                    {
                                        TruncateTitleToFit(entryFont, levelStyle.FontSize, baseTitle, maxTitleWidth)
                                    };
                        }
                        else
                        {
                            renderedLines = BreakTitleIntoLines(entryFont, levelStyle.FontSize, baseTitle, maxTitleWidth);
                        }

                        // Dots are sized against the first line only, using the full available
                        // width.
                        string dots = GenerateDots(entryFont, levelStyle.FontSize, renderedLines[0], displayPageNumber, availableWidth);
                        string firstLineText = renderedLines[0] + dots + displayPageNumber;

                        // Check for page break
                        if (currentY - levelStyle.LineSpacing < settings.BottomMargin)
                        {
                            // Reached when the next line would fall below the bottom margin. The
                            // pending text is attached to the current page and its content
                            // committed before a new page is appended and the settings are
                            // refreshed for the next TOC page index.
                            currentPage.Content.AddElement(tocText);
                            currentPage.UpdateContent();
                            currentPage = tocDoc.CreatePage(-2, mediaBox);
                            tocText = new Text();
                            settings = TocLayoutSettings.FromRequest(mediaBox, request, ++tocPageOffset);
                            // Later pages start at the top margin rather than TitleTop, and they
                            // carry no title.
                            currentY = mediaBox.Height - settings.TopMargin;
                        }

                        // Translate then Scale places the run's baseline at (entryX, currentY),
                        // with the font size as the text scale.
                        Matrix entryMatrix = new Matrix()
                            .Translate(entryX, currentY)
                            .Scale(levelStyle.FontSize, levelStyle.FontSize);

                        GraphicState textState = new GraphicState { FillColor = PdfColor(levelStyle.FontColor) };
                        // All lines of one entry share this fill color from the level style.
                        tocText.AddRun(new TextRun(firstLineText, entryFont, textState, new TextState(), entryMatrix));

                        // The clickable area spans from the indent to the right margin, and from 2
                        // points below the baseline to 2 above the font size, covering only the
                        // first line. With entryX 72, currentY 700, size 12, width 612 and right
                        // margin 72, it runs from (72, 698) to (540, 714).
                        Rect entryRect = new Rect(entryX, currentY - 2, mediaBox.Width - settings.RightMargin, currentY + levelStyle.FontSize + 2);
                        if (entry.Action != null)
                        {
                            // The page is stored with the rectangle because the entry may land on
                            // any TOC page, and annotations are built only after all content has
                            // been placed.
                            allLinks.Add((entryRect, entry.Action, currentPage));
                        }

                        currentY -= levelStyle.LineSpacing;

                        // Each continuation line of a wrapped title repeats the page-break test,
                        // so a long title can split across two TOC pages while its link stays on
                        // the first line.
                        for (int i = 1; i < renderedLines.Count; i++)
                        {
                            if (currentY - levelStyle.LineSpacing < settings.BottomMargin)
                            {
                                currentPage.Content.AddElement(tocText);
                                currentPage.UpdateContent();
                                currentPage = tocDoc.CreatePage(-2, mediaBox);
                                tocText = new Text();
                                settings = TocLayoutSettings.FromRequest(mediaBox, request, ++tocPageOffset);
                                currentY = mediaBox.Height - settings.TopMargin;
                            }

                            Matrix continuationMatrix = new Matrix()
                                .Translate(entryX, currentY)
                                .Scale(levelStyle.FontSize, levelStyle.FontSize);

                            tocText.AddRun(new TextRun(renderedLines[i], entryFont, textState, new TextState(), continuationMatrix));
                            currentY -= levelStyle.LineSpacing;
                        }
                    }

                    // Add the last text element to the current page
                    currentPage.Content.AddElement(tocText);
                    // The final page's text is attached here because the loop attaches text only
                    // when it breaks to a new page.
                    currentPage.UpdateContent();

                    // Generate link annotations with visible borders
                    foreach (var linkInfo in allLinks)
                    {
                        Rect linkRect = linkInfo.Item1;
                        Datalogics.PDFL.Action action = linkInfo.Item2;
                        Page page = linkInfo.Item3;

                        // The link reuses the bookmark's own Action object.
                        if (action != null)
                        {
                            // Create a link annotation with visible border
                            var linkAnnot = new LinkAnnotation(page, linkRect)
                            {
                                Action = action
                            };

                            // Make border visible if requested
                            if (request.ShowLinkBorders)
                            {
                                // Border color, width and style are set only when ShowLinkBorders
                                // is on; otherwise none of them is assigned.
                                linkAnnot.Color = PdfColor(request.LinkBorderColor);
                                linkAnnot.BorderStyleWidth = request.LinkBorderWidth;
                                linkAnnot.BorderStyle = request.LinkBorderStyle;
                            }

                            // The appearance is generated after the border settings are applied.
                            linkAnnot.NormalAppearance = linkAnnot.GenerateAppearance();
                        }
                    }

                    // Insert TOC pages at the requested position
                    int lastPageIndex = pdfDoc.NumPages - 1;

                    // Maps the one-based InsertAtPage to the page index the TOC pages follow, with
                    // -1 meaning the front of the document. InsertAtPage 3 gives 2 with
                    // InsertAfter (TOC after page 3) and 1 without (TOC becomes page 3); 0 or less
                    // puts it at the front.
                    int insertionTarget;
                    if (request.InsertAtPage <= 0)
                    {
                        insertionTarget = -1;
                    }
                    else if (request.InsertAfter)
                    {
                        insertionTarget = request.InsertAtPage - 1;
                    }
                    else
                    {
                        insertionTarget = request.InsertAtPage - 2;
                    }

                    // Clamps the index to the range -1 through the last page index. InsertAtPage
                    // 50 with InsertAfter on a 10-page document gives 9, which places the TOC at
                    // the end.
                    insertionTarget = Math.Max(-1, Math.Min(insertionTarget, lastPageIndex));

                    // tocDoc and the annotations on its pages are still open here; its using
                    // declaration disposes it only when the enclosing block ends.
                    pdfDoc.InsertPages(insertionTarget, tocDoc, 0, -3, PageInsertFlags.Bookmarks);

                    // Save document
                    using (var outputStream = new MemoryStream())
                    {
                        // SaveFlags.Full writes the complete document into the memory stream,
                        // whose bytes become FileContent; the uploaded file is deleted in finally.
                        pdfDoc.Save(SaveFlags.Full, outputStream);
                        return new PdfOperationResponse
                        {
                            Success = true,
                            Message = "TOC added successfully.",
                            FileContent = outputStream.ToArray()
                        };
                    }
                }
            }
            catch (LibraryException ex)
            {
                _logger.LogError(ex, "LibraryException during TOC generation: {Message} (Code: {ErrorCode})", ex.Message, ex.ErrorCode);
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = $"PDF Library error: {ex.Message} (Code: {ex.ErrorCode})"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate TOC.");
                return new PdfOperationResponse
                {
                    Success = false,
                    Message = "TOC generation failed: " + ex.Message
                };
            }
            finally
            {
                CleanupFiles(pdfPath);
            }
        }

        // Helper method to extract bookmark information with action references
        private void ExtractBookmarksWithActions(Bookmark bookmark, int level, List<TOCEntry> entries, bool excludeInvalidBookmarks)
        {
            // Walks siblings in a loop and children by recursion, so entries come out in outline
            // order: each bookmark before its descendants, then its next sibling. Recursion depth
            // equals outline depth.
            while (bookmark != null)
            {
                // Only GoTo actions with a ViewDestination become entries. Other bookmarks are
                // skipped, but their children are still visited.
                if (bookmark.Action is GoToAction goToAction)
                {
                    var dest = goToAction.Destination;
                    // A destination whose page is not in the document is invalid.
                    if (dest is ViewDestination viewDest && (!excludeInvalidBookmarks || viewDest.PageNumber >= 0))
                    {
                        // Action is the bookmark's own action, reused later for the link
                        // annotation. With ExcludeInvalidBookmarks off, a negative page number is
                        // kept as is.
                        entries.Add(new TOCEntry
                        {
                            Title = bookmark.Title,
                            PageNumber = viewDest.PageNumber,
                            Level = level,
                            Action = bookmark.Action
                        });
                    }
                }

                // Process child bookmarks
                if (bookmark.FirstChild != null)
                {
                    ExtractBookmarksWithActions(bookmark.FirstChild, level + 1, entries, excludeInvalidBookmarks);
                }

                bookmark = bookmark.Next;
            }
        }

        /// <summary>
        /// Greedy word wrap: each word joins the current line while the measured width stays within
        /// maxWidth; otherwise the line is closed and the word starts a new one. For "Alpha Beta
        /// Gamma", where only "Alpha Beta" fits, the result is "Alpha Beta" and "Gamma". There is
        /// always at least one line, which the caller's renderedLines[0] relies on.
        /// </summary>
        private List<string> BreakTitleIntoLines(Font font, double fontSize, string text, double maxWidth)
        {
            var lines = new List<string>();
            // Splitting on single spaces turns runs of spaces into empty words, which the join
            // below turns back into the same spaces.
            var words = text.Split(' ');
            var sb = new StringBuilder();

            foreach (var word in words)
            {
                string test = sb.Length == 0 ? word : sb + " " + word;
                if (font.MeasureTextWidth(test, fontSize) <= maxWidth)
                {
                    sb.Clear();
                    sb.Append(test);
                }
                else
                {
                    // A word wider than maxWidth on its own is never split; it becomes its own
                    // overlong line.
                    if (sb.Length > 0)
                        lines.Add(sb.ToString());
                    sb.Clear();
                    sb.Append(word);
                }
            }

            // The Count check keeps an empty title as one empty line rather than none.
            if (sb.Length > 0 || lines.Count == 0)
                lines.Add(sb.ToString());

            return lines;
        }

        /// <summary>
        /// Returns the title unchanged when it fits. Otherwise it drops characters from the end one
        /// at a time, trims trailing spaces, appends "..." and returns the first version that fits.
        /// "Introduction" becomes "Introductio...", then "Introducti...", and so on until one fits.
        /// </summary>
        private string TruncateTitleToFit(Font font, double fontSize, string title, double maxWidth)
        {
            string ellipsis = "...";
            double ellipsisWidth = font.MeasureTextWidth(ellipsis, fontSize);

            if (font.MeasureTextWidth(title, fontSize) <= maxWidth)
                return title;

            // The loop keeps at least one character, so a title that can't fit even as one
            // character plus the ellipsis falls through.
            for (int i = title.Length - 1; i > 0; i--)
            {
                string sub = title.Substring(0, i).TrimEnd() + ellipsis;
                if (font.MeasureTextWidth(sub, fontSize) <= maxWidth)
                    return sub;
            }

            // The bare ellipsis is returned without checking its width against maxWidth.
            return ellipsis;
        }
    }
}
