/*
 * Builds multi-page reports and defines the nested result and settings types used by the service.
 * The report helpers all work on one ReportBuildState passed by ref. NewReportPage commits the
 * current page and starts the next one. EnsureFreeSpace calls NewReportPage when the body would
 * run past the bottom margin, and the text and rule helpers draw on whichever page is current.
 * TocLayoutSettings derives font size and mirrored margins from a TOC request. The embedded-file
 * enumerator writes each name-tree entry's decoded stream to disk under a unique name and collects
 * the written paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Datalogics.PDFL;
using Microsoft.Extensions.Logging;
using PdfRestService.Models;

namespace PdfRestService.Services
{
    public partial class DatalogicsPdfService : IPdfService, ITdmRepPdfService
    {
        /// <summary>
        /// Starts a fresh blank page for multi-page report builders and registers it.
        /// </summary>
        private static void NewReportPage(ref ReportBuildState state)
        {
            // Commits the elements added to the outgoing page into its content. The page reference
            // is replaced on the next line, so without this call the drawing added to that page
            // would not be committed.
            state.page.UpdateContent();
            state.page = state.document.CreatePage(
                -2,
                new Rect(0, 0, ReportPageWidth, ReportPageHeight));
            // Pages are appended in creation order, so state.pages ends up listing the report
            // pages in sequence.
            state.pages.Add(state.page);
            // The next line starts ReportMarginTop points below the top edge.
            state.y = ReportPageHeight - ReportMarginTop;
        }

        /// <summary>
        /// Frees <paramref name="needed"/> points of vertical space on the current
        /// report page, flowing onto a new one when the body area would overflow.
        /// </summary>
        private static void EnsureFreeSpace(double needed, ref ReportBuildState state)
        {
            // Strict comparison: landing exactly on ReportMarginBottom still fits. Example: y 100,
            // needed 40, margin 68 gives 60, so a new page starts. Only one page is added, however
            // large needed is.
            if (state.y - needed < ReportMarginBottom) NewReportPage(ref state);
        }

        /// <summary>Draws a single text run at (x, baselineY) in the given colour.</summary>
        private static void AddReportText(string text, Font font, double size, double x, double baseline, Color color, ref ReportBuildState state)
        {
            var element = new Text();
            // The matrix scales text space by size and moves its origin to (x, baseline), so size
            // acts as the point size. Each run gets its own GraphicState carrying only the fill
            // colour.
            element.AddRun(new TextRun(text, font, new GraphicState { FillColor = color }, new TextState(), new Matrix(size, 0, 0, size, x, baseline)));
            state.page.Content.AddElement(element);
        }

        /// <summary>Draws a thin horizontal rule for report dividers and callout accents.</summary>
        private static void AddReportRule(double atY, double fromX, double toX, Color color, double weight, ref ReportBuildState state)
        {
            // The rule is a filled rectangle rather than a stroked line: its top edge sits at atY
            // and it extends weight points downward. Example: atY 700 and weight 0.5 fill the band
            // from 699.5 to 700 between fromX and toX.
            var rule = new Datalogics.PDFL.Path();
            rule.MoveTo(new Point(fromX, atY));
            rule.AddLine(new Point(toX, atY));
            rule.AddLine(new Point(toX, atY - weight));
            rule.AddLine(new Point(fromX, atY - weight));
            rule.ClosePath();
            rule.PaintOp = PathPaintOpFlags.Fill;
            rule.GraphicState = new GraphicState { FillColor = color };
            state.page.Content.AddElement(rule);
        }

        /// <summary>Colour space analysis result.</summary>
        public class ColorSpaceAnalysisResult
        {
            public int RgbCount { get; set; }
            public int CmykCount { get; set; }
            public int OtherCount { get; set; }

            public string GetDominantSpace()
            {
                // OtherCount plays no part in the choice. Equal RGB and CMYK counts, including
                // both zero, give "Unknown".
                if (RgbCount > CmykCount)
                    return "RGB";
                if (CmykCount > RgbCount)
                    return "CMYK";
                return "Unknown";
            }
        }

        public class TocLayoutSettings
        {
            public double FontSize { get; set; }
            public double LineHeight { get; set; }
            public double LeftMargin { get; set; }
            public double RightMargin { get; set; }
            public double TopMargin { get; set; }
            public double BottomMargin { get; set; }

            /// <summary>
            /// A request value of exactly zero selects the default written beside it. Any other
            /// value, negative ones included, is used as given.
            /// </summary>
            public static TocLayoutSettings FromRequest(Rect pageSize, GenerateTocRequest request, int pageIndex)
            {
                double height = pageSize.Height;

                double inside = request.InsideMargin != 0 ? request.InsideMargin : 50.0;
                double outside = request.OutsideMargin != 0 ? request.OutsideMargin : 30.0;

                double topMargin = request.TopMargin != 0 ? request.TopMargin : 50.0;
                double bottomMargin = request.BottomMargin != 0 ? request.BottomMargin : 50.0;

                double fontSizeScale = request.FontSizeScale != 0 ? request.FontSizeScale : 0.014;

                // Font size follows page height, rounded and then clamped to 9..18. Example:
                // height 792 with scale 0.014 gives 11.088, which rounds to 11, with line height
                // 16.5. Height 1400 gives 19.6, which rounds to 20 and is clamped to 18.
                double fontSize = Math.Round(height * fontSizeScale);
                fontSize = Math.Max(9, Math.Min(18, fontSize));

                double lineHeight = fontSize * 1.5;

                bool isEven = (pageIndex % 2) == 1;

                // Page indices are 0-based, so page 0 is odd and uses InsideMargin on the left.
                double left = request.UseMirroredMargins && isEven ? outside : inside;
                double right = request.UseMirroredMargins && isEven ? inside : outside;

                return new TocLayoutSettings
                {
                    FontSize = fontSize,
                    LineHeight = lineHeight,
                    LeftMargin = left,
                    RightMargin = right,
                    TopMargin = topMargin,
                    BottomMargin = bottomMargin
                };
            }
        }

        private class TOCEntry
        {
            public int PageNumber { get; set; }
            public int Level { get; set; }
            public Datalogics.PDFL.Action Action { get; set; }
            public string Title { get; set; } = "";
        }

        /// <summary>
        /// Writes each embedded file of an enumerated name tree into the output
        /// directory, giving every file a unique name there.
        /// </summary>
        private sealed class EmbeddedExtractorEnumProc : PDFObjectEnumProc
        {
            private readonly string _outputDirectory;
            private readonly List<string> _extractedFiles;
            private readonly ILogger<DatalogicsPdfService> _logger;

            public EmbeddedExtractorEnumProc(string outputDirectory, List<string> extractedFiles, ILogger<DatalogicsPdfService> logger)
            {
                _outputDirectory = outputDirectory;
                _extractedFiles = extractedFiles;
                _logger = logger;
            }

            /// <summary>
            /// Returns true for every entry, so a failure on one entry is only logged as a warning
            /// and the walk goes on to the next entry.
            /// </summary>
            public override bool Call(PDFObject key, PDFObject value)
            {
                try
                {
                    ProcessEntry(key, value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to extract embedded file");
                }

                return true;
            }

            private void ProcessEntry(PDFObject keyObject, PDFObject valueObject)
            {
                if (valueObject is not PDFDict fileSpec)
                {
                    return;
                }

                // The name is taken from /UF first, then /F, then the name-tree key itself. Any
                // non-dictionary value was already skipped above.
                string? name = (fileSpec.Get("UF") as PDFString)?.Value
                    ?? (fileSpec.Get("F") as PDFString)?.Value
                    ?? (keyObject as PDFString)?.Value;
                if (string.IsNullOrWhiteSpace(name))
                {
                    // The number comes from the files written so far. Example: after two extracted
                    // files, the fallback name is embedded_3.bin.
                    name = $"embedded_{_extractedFiles.Count + 1}.bin";
                }

                // Keeps only the final path segment. A stored name such as dir/sub/a.txt becomes
                // a.txt and is combined directly under _outputDirectory.
                name = System.IO.Path.GetFileName(name);
                // The path is only computed here and no file is created. An entry without an /EF
                // dictionary or stream writes nothing and adds nothing to the list.
                string destinationPath = GetUniquePath(name);
                if (fileSpec.Get("EF") is PDFDict embeddedFiles)
                {
                    var stream = embeddedFiles.Get("F") as PDFStream ?? embeddedFiles.Get("UF") as PDFStream;
                    if (stream != null)
                    {
                        WriteStreamToFile(stream, destinationPath);
                    }
                }
            }

            private void WriteStreamToFile(PDFStream stream, string destinationPath)
            {
                // GetFilteredStream applies the stream's filters, so the written file holds the
                // decoded bytes. The /F stream was preferred over /UF when choosing it.
                using (System.IO.Stream input = stream.GetFilteredStream())
                using (System.IO.FileStream output = System.IO.File.Create(destinationPath))
                {
                    input.CopyTo(output);
                    // A path is recorded only after its copy completes. Each record also advances
                    // the counter used for fallback names.
                    _extractedFiles.Add(destinationPath);
                }
            }

            private string GetUniquePath(string fileName)
            {
                string candidate = System.IO.Path.Combine(_outputDirectory, fileName);
                if (!System.IO.File.Exists(candidate))
                {
                    return candidate;
                }

                // The number goes before the extension and counts up from 1. Example: an existing
                // report.pdf yields report_1.pdf, then report_2.pdf. A name like archive.tar.gz
                // becomes archive.tar_1.gz.
                string baseName = System.IO.Path.GetFileNameWithoutExtension(fileName);
                string extension = System.IO.Path.GetExtension(fileName);
                int counter = 1;
                while (true)
                {
                    string numbered = System.IO.Path.Combine(_outputDirectory, $"{baseName}_{counter}{extension}");
                    if (!System.IO.File.Exists(numbered))
                    {
                        return numbered;
                    }

                    counter++;
                }
            }
        }

        /// <summary>
        /// This is a mutable struct, so every report helper takes it by ref. Passed by value, the
        /// new page and the updated y would be lost when the helper returned.
        /// </summary>
        private struct ReportBuildState
        {
            public Page page;
            public Document document;
            public List<Page> pages;
            public double y;
        }

        private enum TextScript
        {
            Latin = 0,
            Han = 1,
            Japanese = 2,
            Korean = 3,
            Arabic = 4,
            Hebrew = 5,
            Thai = 6,
            CyrillicOrGreek = 7,
            Devanagari = 8,
            Bengali = 9,
        }
    }
}
