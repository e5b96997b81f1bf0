/*
 * Builds branded report PDFs from typed blocks, and adds clickable link annotations over URLs and
 * e-mail addresses found in existing PDFs, both through the Datalogics PDF library while a gate
 * from the library manager is held. The report path picks fonts by detecting the report's script,
 * word-wraps each block with WrapToWidth, and moves one downward y cursor through pages that
 * EnsureSpace may add to the pages list. Only after all blocks are laid out does a second pass
 * stamp every page's footer, since the page total is known only then. The link path runs five
 * regexes over each page's text, cleans and filters every match, skips areas that overlap an
 * earlier match, and turns the rest into print-flagged URI link annotations. Static settings
 * shared by the partial class close the file: an office-conversion timeout and single-slot gate,
 * OCR language codes, and XML namespaces.
 */
#pragma warning disable CA1416 // System.Drawing is Windows-only

using System.Text.RegularExpressions;
using System.Xml.Linq;
using Datalogics.PDFL;
using Microsoft.Extensions.Logging;
using PdfRestService.Models;

namespace PdfRestService.Services;

/// <summary>
/// Reusable "branded report" renderer: typed report blocks in, a clean branded PDF out (header +
/// sub-header, a sectioned layout with rules, label/value fields, right-aligned tally rows,
/// wrapped paragraphs, and a hairline page footer with page numbers on every page).
///
/// Fonts are picked from the dominant script of the report text; Helvetica-Bold and Courier are
/// used for the bold and monospaced faces only when that script is Latin.
///
/// Also turns URLs and e-mail addresses found in a PDF's text into clickable link annotations.
/// </summary>
public partial class DatalogicsPdfService
{
    /// <summary>
    /// Runs the whole layout on a thread-pool thread and returns the saved PDF bytes; every library
    /// call happens inside that lambda while the gate is held.
    /// </summary>
    public async Task<byte[]> GenerateReportPdfAsync(IReadOnlyList<ReportBlock> blocks, ReportOptions options)
    {
        return await Task.Run(() =>
        {
            // The gate is disposed only when the lambda ends, so layout, footers and saving all
            // run under it.
            using var gate = DatalogicsLibraryManager.Instance.Acquire();
            using var document = new Document();

            // Script detection across the whole report (title + every block) picks the body
            // font; the bold and mono faces are only swapped in for Latin text, every other
            // script uses the body font throughout.
            var reportText = options.Title + " " + string.Join(" ",
                blocks.Select(b => b.Label + " " + b.Text));
            // SelectFontForText runs its own script detection on the same text, so the body font
            // and the Latin test below always agree.
            var font = SelectFontForText(reportText);
            bool isLatinScript = DetectDominantScript(reportText) == TextScript.Latin;
            // TryFont falls back to the body font when a face can't be created, so boldFont and
            // monoFont are never null.
            var boldFont = isLatinScript ? TryFont("Helvetica-Bold", font) : font;
            var monoFont = isLatinScript ? TryFont("Courier", font) : font;

            // Every page, for the footer's "Page x of Y" pass (Y is only known once the
            // content has all been laid out).
            var pages = new List<Page>();
            // Passing -1 places the first page at the start of the new, empty document.
            var page = document.CreatePage(-1, new Rect(0, 0, ReportPageWidth, ReportPageHeight));
            pages.Add(page);
            // PDF coordinates grow upward from the bottom-left corner, so y starts just under the
            // top margin and each line subtracts from it.
            double y = ReportPageHeight - ReportMarginTop;

            // — Header image, scaled to a fixed height at the top-left margin (optional).
            const double headerImageHeight = 34;
            if (!string.IsNullOrEmpty(options.HeaderImagePath) && File.Exists(options.HeaderImagePath))
            {
                using var headerImage = new Image(options.HeaderImagePath, document);
                // The ratio of the target height to the image matrix's D entry is applied on both
                // axes, which keeps the image's aspect ratio.
                double headerScale = headerImageHeight / headerImage.Matrix.D;
                headerImage.Scale(headerScale, headerScale);
                headerImage.Translate(ReportMarginX, ReportPageHeight - ReportMarginTop - headerImageHeight);
                page.Content.AddElement(headerImage);
                // The page content is committed here because the image was added straight to the
                // page before any text.
                page.UpdateContent();
                // Reserves 60 points below the image position before the title block starts.
                y -= 60;
            }
            // Dropping y by the 19-point title size puts the title's baseline one line below the
            // current position.
            y -= 19;
            DrawText(options.Title, boldFont, 19, ReportMarginX, y, ReportBrand, ref y, page, document);
            // ReportIndentStep doubles as the vertical gap between the title and the first
            // subtitle line.
            y -= ReportIndentStep;
            foreach (var sub in options.SubtitleLines)
            {
                // Each 9-point subtitle line sits 12 points below the one before it.
                y -= 12;
                DrawText(sub, font, 9, ReportMarginX, y, ReportMuted, ref y, page, document);
            }

            y -= 12;
            // This full-width rule in the brand colour separates the header from the body.
            DrawLine(y, ReportMarginX, ReportPageWidth - ReportMarginX, ReportBrand, 1.2,
                ref y, page, document);
            y -= 18;

            foreach (var block in blocks)
            {
                // Indent counts steps, so an Indent of 2 shifts the block two ReportIndentStep
                // widths right of the margin.
                double indentOffset = block.Indent * ReportIndentStep;
                double indentX = ReportMarginX + indentOffset;
                switch (block.Kind)
                {
                    case ReportBlockKind.Spacer:
                        // A spacer only moves the cursor and draws nothing, so it never asks for a
                        // new page.
                        y -= 10;
                        break;

                    case ReportBlockKind.Rule:
                        // Space is checked before the 8-point gaps, so the rule and its padding
                        // land on the same page.
                        EnsureSpace(ReportIndentStep, ref y, ref page, pages, document);
                        y -= 8;
                        DrawLine(y, ReportMarginX, ReportPageWidth - ReportMarginX, ReportHairline, 0.7,
                            ref y, page, document);
                        y -= 8;
                        break;

                    case ReportBlockKind.Heading:
                        // Asking for 58 points keeps a heading together with its rule and some of
                        // the content after it; page is passed by ref so a replacement page can
                        // take its place.
                        EnsureSpace(58, ref y, ref page, pages, document);
                        y -= 22;
                        DrawText(block.Text ?? "", boldFont, 11.5, indentX, y, ReportInk, ref y, page, document);
                        y -= 6;
                        DrawLine(y, ReportMarginX, ReportPageWidth - ReportMarginX, ReportHairline, 0.7,
                            ref y, page, document);
                        y -= 12;
                        break;

                    case ReportBlockKind.SubHeading:
                        EnsureSpace(58, ref y, ref page, pages, document);
                        // A sub-heading gets more room above (24) than below (10), so it groups
                        // with the content that follows.
                        y -= 24;
                        DrawText(block.Text ?? "", boldFont, 10.5, indentX, y, ReportBrand, ref y, page, document);
                        y -= 10;
                        break;

                    case ReportBlockKind.Field:
                    case ReportBlockKind.MonoField:
                    {
                        // Mono fields use the monospaced face at 9 points; plain fields use the
                        // body face at 10.
                        var valueFont = block.Kind == ReportBlockKind.MonoField ? monoFont : font;
                        const double labelColumn = 160;
                        // The value column starts at x = 160 plus the block's indent, so values of
                        // blocks with the same indent line up.
                        double valueX = labelColumn + indentOffset;
                        // The value wraps inside whatever is left between its column and the right
                        // margin.
                        double valueWidth = (ReportPageWidth - ReportMarginX) - valueX;
                        double size = block.Kind == ReportBlockKind.MonoField ? 9 : 10;

                        var color = block.Tone switch
                        {
                            ReportTone.Good => ReportGood,
                            ReportTone.Warn => ReportWarn,
                            _ => ReportInk
                        };

                        // Toned (good/warn) values are drawn in the report's bold face.
                        var emphasised = block.Tone != ReportTone.Default;
                        if (emphasised) { valueFont = boldFont; }

                        // WrapToWidth returns at least one line even for empty text, so the label
                        // below is always drawn on the first row.
                        var values = WrapToWidth(valueFont, size, block.Text ?? "", valueWidth);

                        // Over-long labels wrap onto lines of their own above the value.
                        string rawLabel = block.Label ?? "";
                        // A label wider than 96 points (160 − 64) at 9.5 points can't sit beside
                        // its value; for example, a label measuring 120 points takes the multiline
                        // branch.
                        bool multilineLabel = rawLabel.Length > 0 &&
                                              font.MeasureTextWidth(rawLabel, 9.5) > labelColumn - 64;
                        if (multilineLabel)
                        {
                            // A long label wraps across the full width from its indent, not just
                            // the label column.
                            var labelLines = WrapToWidth(font, 9.5, rawLabel, ReportPageWidth - ReportMarginX - indentX);
                            // All label and value lines are reserved in one call at 15 points
                            // each, e.g. 2 label lines and 3 value lines ask for 75 points.
                            EnsureSpace(15 * (labelLines.Count + values.Count), ref y, ref page, pages, document);
                            foreach (var l in labelLines)
                            {
                                y -= 15;
                                DrawText(l, font, 9.5, indentX, y, ReportMuted, ref y, page, document);
                            }
                            foreach (var v in values)
                            {
                                y -= 15;
                                DrawText(v, valueFont, size, valueX, y, color, ref y, page, document);
                            }
                        }
                        else
                        {
                            // Only value lines need space here, since the label shares the first
                            // value line.
                            EnsureSpace(15 * values.Count, ref y, ref page, pages, document);
                            for (int i = 0; i < values.Count; i++)
                            {
                                y -= 15;
                                // The label is drawn once, on the first row, beside the first
                                // value line.
                                if (i == 0 && rawLabel.Length > 0)
                                {
                                    DrawText(rawLabel, font, 9.5, indentX, y, ReportMuted, ref y, page, document);
                                }
                                DrawText(values[i], valueFont, size, valueX, y, color, ref y, page, document);
                            }
                        }
                        break;
                    }

                    case ReportBlockKind.SummaryRow:
                    {
                        // RIGHT-aligned tally. Toned values use the bold face. If the label is
                        // too long to leave the value ~16pt of breathing room past its INDENTED
                        // start, the value drops to its own line below.
                        string rowValue = block.Text ?? "";
                        Font rowValueFont = block.Tone != ReportTone.Default ? boldFont : font;
                        var rowColor = block.Tone switch
                        {
                            ReportTone.Good => ReportGood,
                            ReportTone.Warn => ReportWarn,
                            _ => ReportInk
                        };
                        // The value's width is measured in the face it will be drawn in, so the
                        // right alignment matches what is drawn.
                        double rowValueWidth = rowValueFont.MeasureTextWidth(rowValue, 10);
                        double rightEdge = ReportPageWidth - ReportMarginX;
                        // Label room is the width from the indent to the right edge, minus the
                        // value and a 16-point gap. With 400 points between indentX and the edge
                        // and a value 300 points wide, the budget is 400 − 300 − 16 = 84.
                        double labelBudget = rightEdge - indentX - rowValueWidth - 16;
                        // Below 140 points of label room (as in the 84-point example) the value
                        // goes onto its own line.
                        bool valueAtNewLine = labelBudget < 140;
                        if (valueAtNewLine)
                        {
                            // With the value moved down, the label can use the full width up to
                            // the right edge.
                            labelBudget = rightEdge - indentX;
                        }
                        var rowLabelLines = WrapToWidth(font, 10, block.Label ?? "", labelBudget);
                        // Reserves one 15-point line per label line, plus one more when the value
                        // sits on its own line.
                        EnsureSpace(15 * (rowLabelLines.Count + (valueAtNewLine ? 1 : 0)),
                            ref y, ref page, pages, document);
                        for (int i = 0; i < rowLabelLines.Count; i++)
                        {
                            y -= 15;
                            DrawText(rowLabelLines[i], font, 10, indentX, y, ReportInk, ref y, page, document);
                            if (i == 0 && !valueAtNewLine)
                            {
                                // The value's right end touches the right margin, and it shares
                                // the baseline of the first label line.
                                DrawText(
                                    rowValue,
                                    rowValueFont,
                                    10,
                                    rightEdge - rowValueWidth,
                                    y,
                                    rowColor,
                                    ref y,
                                    page,
                                    document);
                            }
                        }
                        if (valueAtNewLine)
                        {
                            y -= 15;
                            // A moved-down value is indented one step past the label so it reads
                            // as belonging to it.
                            DrawText(rowValue, rowValueFont, 10,
                                indentX + ReportIndentStep, y, rowColor, ref y, page, document);
                        }
                        break;
                    }

                    case ReportBlockKind.Paragraph:
                    case ReportBlockKind.Note:
                    case ReportBlockKind.Bullet:
                    {
                        bool isNote = block.Kind == ReportBlockKind.Note;
                        // Line pitch is 1.45 times the font size: 14.5 points for 10-point text,
                        // about 12.76 for 8.8-point notes.
                        double size = isNote ? 8.8 : 10;
                        var textColor = isNote ? ReportMuted : ReportInk;
                        // Bullet text is shifted 11 points right to leave room for the bullet
                        // glyph, and the wrap width shrinks by the same amount.
                        double bulletOffset = block.Kind == ReportBlockKind.Bullet ? 11 : 0;
                        var lines = WrapToWidth(font, size, block.Text ?? "",
                            ReportPageWidth - ReportMarginX - indentX - bulletOffset);
                        for (int i = 0; i < lines.Count; i++)
                        {
                            // Space is checked one line at a time, so long paragraphs can continue
                            // on a following page.
                            EnsureSpace(size * 1.45, ref y, ref page, pages, document);
                            y -= size * 1.45;
                            if (i == 0 && block.Kind == ReportBlockKind.Bullet)
                            {
                                // The bullet is drawn only on the first line; continuation lines
                                // line up with the text after it.
                                DrawText("•", font, size, indentX, y, ReportMuted, ref y, page, document);
                            }
                            DrawText(lines[i], font, size, indentX + bulletOffset, y, textColor, ref y, page, document);
                        }
                        // A 4-point gap after each paragraph, note or bullet separates it from the
                        // next block.
                        y -= 4;
                        break;
                    }
                }
            }

            // Commits the content of the last page; pages filled earlier are handed over when
            // EnsureSpace replaces page.
            page.UpdateContent();

            // — Footer on EVERY page: hairline rule, footer line, "Page x of Y" right-aligned,
            //   and, on the first page only, the footer logo bottom-right.
            for (int i = 0; i < pages.Count; i++)
            {
                var pg = pages[i];
                // DrawLine and DrawText take page, so the variable is pointed at each page in
                // turn.
                page = pg;
                DrawLine(ReportMarginTop, ReportMarginX, ReportPageWidth - ReportMarginX, ReportHairline, 0.7,
                    ref y, page, document);
                // The footer line and the page number share a fixed baseline at y = 38, whatever
                // the content above.
                DrawText(options.FooterLine, font, 8, ReportMarginX, 38, ReportMuted, ref y, page, document);

                // Page numbers are 1-based, so the second of three pages reads "Page 2 of 3".
                string pageText = $"Page {i + 1} of {pages.Count}";
                // Measuring the label lets it be right-aligned against the right margin.
                double pageTextWidth = font.MeasureTextWidth(pageText, 8);
                DrawText(pageText, font, 8, ReportPageWidth - ReportMarginX - pageTextWidth, 38, ReportMuted, ref y,
                    page, document);

                // Only the first page gets the logo, and only when the path is set and the file
                // exists.
                if (i == 0 && !string.IsNullOrEmpty(options.FooterImagePath)
                           && File.Exists(options.FooterImagePath))
                {
                    using var logo = new Image(options.FooterImagePath, document);
                    const double logoHeight = 26;
                    // The logo is scaled to 26 points high on both axes, the same way as the
                    // header image.
                    double scale = logoHeight / logo.Matrix.D;
                    logo.Scale(scale, scale);
                    // After scaling, the matrix's A entry is used as the logo's width, so the
                    // logo's right edge meets the right margin, 6 points above the page bottom.
                    logo.Translate((ReportPageWidth - ReportMarginX) - logo.Matrix.A, 6);
                    pg.Content.AddElement(logo);
                }

                page.UpdateContent();
            }

            // Each page object is disposed once all drawing is done and before the document is
            // saved.
            foreach (var p in pages)
            {
                p.Dispose();
            }
            using var output = new MemoryStream();
            // Saves the whole document into memory, and the bytes become the task's result.
            document.Save(SaveFlags.Full, output);
            return output.ToArray();
        });
    }

    // — helpers ———————————————————————————————————————————————————————————

    private Font TryFont(string name, Font fallback)
    {
        try
        {
            // Any failure to create the named font is caught below, so callers always get a usable
            // font.
            return new Font(name, FontCreateFlags.Embedded);
        }
        catch (Exception ex)
        {
            // The warning names the font that failed; the fallback passed in is returned.
            _logger.LogWarning(ex, "Report font '{Font}' unavailable; falling back.", name);
            return fallback;
        }
    }

    /// <summary>
    /// Greedy word-wrap at the font's measured width. A single word too wide even on its own
    /// line is hard-wrapped per character.
    /// </summary>
    private static List<string> WrapToWidth(Font font, double fontSize, string text, double maxWidth)
    {
        var lines = new List<string>();
        // Empty or null text still yields one empty line, so callers always have a first row to
        // draw on.
        if (string.IsNullOrEmpty(text))
        {
            lines.Add("");
            return lines;
        }

        // With no usable width the text comes back unwrapped as a single line.
        if (maxWidth <= 0)
        {
            lines.Add(text);
            return lines;
        }

        // Carriage returns are dropped and each newline starts a new paragraph; every paragraph
        // adds at least one line, even when it is blank.
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var current = new System.Text.StringBuilder();
            // Runs of spaces collapse, because empty entries are removed and words are rejoined
            // with single spaces.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The line is tried with the new word added; if "alpha beta gamma" is too wide but
                // "alpha beta" fits, "alpha beta" is emitted and "gamma" starts the next line.
                var asText = current.Length == 0 ? word : current + " " + word;
                if (font.MeasureTextWidth(asText, fontSize) <= maxWidth)
                {
                    current.Clear().Append(asText);
                    continue;
                }

                // The line built so far is flushed before the word that didn't fit is handled.
                if (current.Length > 0)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }

                var remaining = word;
                // This loop runs only for a word too wide for a line of its own; a single
                // character is never split further.
                while (font.MeasureTextWidth(remaining, fontSize) > maxWidth && remaining.Length > 1)
                {
                    // Binary search would be nicer; linear is fine for report-sized text.
                    int take = remaining.Length;
                    // Finds the longest prefix that fits by shrinking one character at a time,
                    // keeping at least one character so the loop always advances.
                    while (take > 1 && font.MeasureTextWidth(remaining[..take], fontSize) > maxWidth)
                    {
                        take--;
                    }
                    lines.Add(remaining[..take]);
                    remaining = remaining[take..];
                }

                // The tail of a split word, or a word that fits once alone, starts the new line,
                // and later words can join it.
                current.Append(remaining);
            }

            // The last line of each paragraph is emitted, even when empty.
            lines.Add(current.ToString());
        }

        if (lines.Count == 0)
        {
            lines.Add("");
        }

        return lines;
    }

    private Font SelectFontForText(string text)
    {
        // Candidates are tried in order, and the first that can be created is used.
        foreach (var fontName in GetFontCandidatesForText(text))
        {
            try
            {
                return new Font(fontName, FontCreateFlags.Embedded);
            }
            catch (Exception ex)
            {
                // A failure only logs and moves on; after the last candidate the Helvetica
                // fallback below is used.
                _logger.LogWarning(ex, "Font '{Font}' unavailable for text rendering; trying next candidate.", fontName);
            }
        }

        // Last resort when no candidate for the script could be created.
        return new Font("Helvetica", FontCreateFlags.Embedded);
    }

    private static IEnumerable<string> GetFontCandidatesForText(string text)
    {
        // Each script maps to an ordered list of font names; Latin and anything unlisted use
        // Helvetica only.
        return DetectDominantScript(text) switch
        {
            TextScript.Han => new[] { "AdobeSongStd-Light", "AdobeMingStd-Light", "AdobeHeitiStd-Regular" },
            TextScript.Japanese => new[] { "KozMinPr6N-Regular", "KozGoPr6N-Medium", "AdobeSongStd-Light" },
            TextScript.Korean => new[] { "AdobeMyungjoStd-Medium", "AdobeGothicStd-Bold", "AdobeSongStd-Light" },
            TextScript.Arabic => new[] { "AdobeArabic-Regular" },
            TextScript.Hebrew => new[] { "AdobeHebrew-Regular" },
            TextScript.Thai => new[] { "AdobeThai-Regular" },
            TextScript.CyrillicOrGreek => new[] { "Arial", "Helvetica" },
            TextScript.Devanagari => new[] { "Noto Sans Devanagari", "Nirmala UI", "Mangal", "Arial" },
            TextScript.Bengali => new[] { "Noto Sans Bengali", "Nirmala UI", "Vrinda", "Arial" },
            _ => new[] { "Helvetica" }
        };
    }

    /// <summary>
    /// Counts characters per script block. Any kana means Japanese and any Hangul means Korean
    /// (both scripts mix in Han ideographs); otherwise the script with the most characters wins,
    /// and text with none of them is Latin.
    /// </summary>
    private static TextScript DetectDominantScript(string text)
    {
        // Empty or null text is treated as Latin.
        if (string.IsNullOrEmpty(text))
        {
            return TextScript.Latin;
        }

        int kana = 0, hangul = 0, han = 0, arabic = 0, hebrew = 0, thai = 0;
        int cyrillicOrGreek = 0, devanagari = 0, bengali = 0;
        foreach (char ch in text)
        {
            // The ranges are checked in order and each character counts toward at most one script;
            // characters outside them, such as Latin letters, digits and spaces, count toward
            // none.
            if (ch >= '\u3040' && ch <= '\u30FF') kana++;
            else if (ch >= '\uAC00' && ch <= '\uD7A3') hangul++;
            else if ((ch >= '\u4E00' && ch <= '\u9FFF') || (ch >= '\u3400' && ch <= '\u4DBF')) han++;
            else if (ch >= '\u0600' && ch <= '\u06FF') arabic++;
            else if (ch >= '\u0590' && ch <= '\u05FF') hebrew++;
            else if (ch >= '\u0E00' && ch <= '\u0E7F') thai++;
            else if ((ch >= '\u0400' && ch <= '\u04FF') || (ch >= '\u0370' && ch <= '\u03FF')) cyrillicOrGreek++;
            else if (ch >= '\u0900' && ch <= '\u097F') devanagari++;
            else if (ch >= '\u0980' && ch <= '\u09FF') bengali++;
        }

        // Kana and Hangul win outright, before any counts are compared, so a single kana character
        // makes the text Japanese.
        if (kana > 0)
        {
            return TextScript.Japanese;
        }
        if (hangul > 0)
        {
            return TextScript.Korean;
        }

        // OrderByDescending keeps the array order among equal counts, so a tie goes to the script
        // listed first; for example, Han beats Arabic at 3 each.
        var dominant = new (TextScript Script, int Count)[]
        {
            (TextScript.Han, han),
            (TextScript.Arabic, arabic),
            (TextScript.Hebrew, hebrew),
            (TextScript.Thai, thai),
            (TextScript.CyrillicOrGreek, cyrillicOrGreek),
            (TextScript.Devanagari, devanagari),
            (TextScript.Bengali, bengali)
        }.OrderByDescending(s => s.Count).First();

        // When every count is zero, no listed script was found and the text is Latin.
        return dominant.Count <= 0 ? TextScript.Latin : dominant.Script;
    }

    // — URL → link conversion ——————————————————————————————————————————————

    public async Task<PdfOperationResponse> ConvertUrlsToLinksAsync(ConvertUrlsToLinksRequest request)
    {
        try
        {
            using var inputStream = new MemoryStream();
            // The upload is copied into memory first; position is then reset so the document reads
            // from the start.
            await request.File.CopyToAsync(inputStream);
            inputStream.Position = 0;

            // The gate is taken only after the copy, so the async read runs without holding it.
            using var gate = DatalogicsLibraryManager.Instance.Acquire();
            using var document = new Document(inputStream);

            // Order matters: http(s), ftp, e-mail, www and bare domains are matched in that order,
            // and later matches over the same area are skipped below.
            var patterns = new[]
            {
                "https?://[^\\s<>\\[\\]{}|\\\\^`\"']+(?:[?#][^\\s<>\\[\\]{}|\\\\^`\"']*)?",
                "ftp://[^\\s<>\\[\\]{}|\\\\^`\"']+",
                "\\b[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Z|a-z]{2,}\\b",
                "\\bwww\\.[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9](?:\\.[a-zA-Z0-9-]+)*(?:[/?#][^\\s<>\\[\\]{}|\\\\^`\"']*)?",
                "\\b[a-zA-Z0-9][a-zA-Z0-9-]*[a-zA-Z0-9]\\.(?:com|org|net|edu|gov|mil|co\\.uk|gov\\.uk|ca|gov\\.au|io|dev|app|me|tv|info|biz)(?:[/?#][^\\s<>\\[\\]{}|\\\\^`\"']*)?(?![a-zA-Z])"
            };

            // Pages are indexed from 0 and handled one at a time, each with its own text finder.
            for (int pageIndex = 0; pageIndex < document.NumPages; pageIndex++)
            {
                using var page = document.GetPage(pageIndex);
                // Spaces are kept and hyphen and ligature handling is turned off, so match text
                // stays close to the page text the patterns were written for.
                var config = new WordFinderConfig
                {
                    NoHyphenDetection = true,
                    PreserveSpaces = true,
                    NoLigatureExp = true
                };

                var found = new List<(string Url, IList<Quad> Quads, string Pattern)>();
                // The finder is disposed before annotations are added; the matches it found are
                // kept in found.
                using (var finder = new DocTextFinder(document, config))
                {
                    foreach (var pattern in patterns)
                    {
                        // Searching from pageIndex to pageIndex limits the matches to the current
                        // page.
                        foreach (var match in finder.GetMatchList(pageIndex, pageIndex, pattern))
                        {
                            // Trailing punctuation is removed before validation, so
                            // "example.com)," is checked as "example.com".
                            var url = CleanUrl(match.MatchString);
                            if (!IsValidUrl(url, pattern))
                            {
                                continue;
                            }

                            // A match that spans several text runs yields one link area per run,
                            // all with the same URL.
                            foreach (var quadInfo in match.QuadInfo)
                            {
                                // Text an earlier pattern already links (an e-mail address's domain,
                                // the www. part of a full web address) gets no second link over it.
                                var area = CreateRectFromQuads(quadInfo.Quads);
                                // Two rectangles overlap only when they intersect on both axes
                                // with strict inequalities, so areas that only touch at an edge
                                // both get links.
                                if (found.Any(f => CreateRectFromQuads(f.Quads) is var r
                                    && r.Left < area.Right && area.Left < r.Right && r.Bottom < area.Top && area.Bottom < r.Top))
                                    continue;
                                found.Add((url, quadInfo.Quads, pattern));
                            }
                        }
                    }
                }

                // Links are created only after every pattern has run on the page, so overlap
                // checks see all earlier matches.
                foreach (var (url, quads, pattern) in found)
                {
                    var rect = CreateRectFromQuads(quads);
                    // The annotation stays on the page after the wrapper object is disposed at the
                    // end of each iteration.
                    using var link = new LinkAnnotation(page, rect);
                    link.Action = new URIAction(PrepareUrl(url, pattern), false);
                    link.Flags = AnnotationFlags.Print;
                }
            }

            using var output = new MemoryStream();
            document.Save(SaveFlags.Full, output);
            return new PdfOperationResponse
            {
                Success = true,
                Message = "URLs successfully converted to clickable links",
                FileContent = output.ToArray()
            };
        }
        catch (Exception ex)
        {
            // Any failure, from reading the upload to saving, becomes a failed response carrying
            // the exception message and is not rethrown.
            _logger.LogError(ex, "Error converting URLs to links");
            return new PdfOperationResponse
            {
                Success = false,
                Message = "Error converting URLs to links: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Rejects matches that are list numbers, common abbreviations, or bare domains with malformed
    /// dots.
    /// </summary>
    private bool IsValidUrl(string url, string pattern)
    {
        // Numbered list markers such as "12." are not links.
        if (Regex.IsMatch(url, @"^\d+\.$"))
        {
            return false;
        }

        // The comparison ignores case, so "us" and "dr." are rejected too.
        var excluded = new[] { "GNU", "FTP", "API", "UK", "US", "Mr.", "Dr.", "Mrs.", "Ms." };
        if (excluded.Contains(url, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!pattern.Contains('@') && !url.Contains("://") && !url.Contains("www."))
        {
            if (!url.Contains('.') || url.StartsWith('.') || url.EndsWith('.'))
            {
                return false;
            }

            // An empty segment means two dots in a row, so "example..com" is rejected.
            if (url.Split('.').Any(string.IsNullOrEmpty))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Removes trailing punctuation picked up from the surrounding sentence, treating a trailing
    /// dot with care.
    /// </summary>
    private string CleanUrl(string url)
    {
        char[] trailingPunctuation = { ',', '!', ';', ':', ')', ']', '}', '"', '\'', '.' };

        // A trailing dot needs more checks than other punctuation, because it can belong to the
        // link.
        if (url.EndsWith('.'))
        {
            if (url.Contains('?') || url.Contains('#'))
            {
                int queryIndex = url.IndexOf('?');
                int fragmentIndex = url.IndexOf('#');
                int firstSpecial = Math.Min(
                    queryIndex >= 0 ? queryIndex : int.MaxValue,
                    fragmentIndex >= 0 ? fragmentIndex : int.MaxValue);
                // When a query or fragment starts before the last character, the URL is returned
                // as it is, trailing dot included, e.g. "a.com/?q=1." is kept whole.
                if (firstSpecial < url.Length - 1)
                {
                    return url;
                }
            }

            int lastDot = url.LastIndexOf('.');
            // Trailing dots are stripped only when another dot comes earlier: "example.com."
            // becomes "example.com", while "foo." keeps its dot and is later rejected by
            // IsValidUrl.
            if (lastDot > 0 && url.LastIndexOf('.', lastDot - 1) >= 0)
            {
                url = url.TrimEnd('.');
            }
        }

        // Dots were handled above, so this trims only the other trailing punctuation, e.g.
        // "example.com)," becomes "example.com".
        return url.TrimEnd(trailingPunctuation.Where(c => c != '.').ToArray());
    }

    /// <summary>
    /// Turns matched text into a link target based on the pattern that found it and the scheme
    /// already present.
    /// </summary>
    private string PrepareUrl(string urlText, string pattern)
    {
        // E-mail matches get a mailto: prefix unless they already start with one.
        if (pattern.Contains('@'))
        {
            return urlText.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)
                ? urlText
                : "mailto:" + urlText;
        }

        if (urlText.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
        {
            return urlText;
        }

        if (urlText.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            urlText.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return urlText;
        }

        return "http://" + urlText;
    }

    /// <summary>
    /// Returns the bounding box around every corner of every quad.
    /// </summary>
    private Rect CreateRectFromQuads(IList<Quad> quads)
    {
        // An empty or null list throws, because it has no box to build.
        if (quads == null || quads.Count == 0)
        {
            throw new ArgumentException("No quads provided");
        }

        double left = double.MaxValue;
        double right = double.MinValue;
        double bottom = double.MaxValue;
        double top = double.MinValue;
        foreach (var quad in quads)
        {
            // H is the horizontal coordinate; all four corners are compared because the quads may
            // be rotated.
            left = Math.Min(left, Math.Min(Math.Min(quad.BottomLeft.H, quad.TopLeft.H), Math.Min(quad.BottomRight.H, quad.TopRight.H)));
            right = Math.Max(right, Math.Max(Math.Max(quad.BottomLeft.H, quad.TopLeft.H), Math.Max(quad.BottomRight.H, quad.TopRight.H)));
            // V is the vertical coordinate, and bottom and top are its extremes over every corner
            // of every quad.
            bottom = Math.Min(bottom, Math.Min(Math.Min(quad.BottomLeft.V, quad.BottomRight.V), Math.Min(quad.TopLeft.V, quad.TopRight.V)));
            top = Math.Max(top, Math.Max(Math.Max(quad.BottomLeft.V, quad.BottomRight.V), Math.Max(quad.TopLeft.V, quad.TopRight.V)));
        }

        // Rect takes left, bottom, right, top, matching PDF's bottom-up coordinates.
        return new Rect(left, bottom, right, top);
    }

    // — Shared settings ————————————————————————————————————————————————————

    private static readonly TimeSpan OfficeConversionTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// An initial and maximum count of 1 lets only one holder in at a time.
    /// </summary>
    private static readonly SemaphoreSlim _officeConversionGate = new(1, 1);
    private static readonly bool OfficeToPdfConversionsDisabled = false;

    /// <summary>
    /// Language names map to short OCR language codes; the comparer ignores case, so "english" also
    /// finds "eng".
    /// </summary>
    private static readonly Dictionary<string, string> SupportedOcrLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["English"] = "eng",
        ["French"] = "fra",
        ["German"] = "deu",
        ["Spanish"] = "spa",
        ["Italian"] = "ita",
        ["Portuguese"] = "por",
        ["Dutch"] = "nld",
        ["ChineseSimplified"] = "chi_sim",
        ["ChineseTraditional"] = "chi_tra",
        ["Japanese"] = "jpn",
        ["Korean"] = "kor",
        ["Arabic"] = "ara",
        ["Hebrew"] = "heb",
        ["Turkish"] = "tur",
        ["Polish"] = "pol",
        ["Albanian"] = "sqi",
        ["Basque"] = "eus",
        ["Bosnian"] = "bos",
        ["Breton"] = "bre",
        ["Catalan"] = "cat",
        ["Corsican"] = "cos",
        ["Croatian"] = "hrv",
        ["Czech"] = "ces",
        ["Danish"] = "dan",
        ["Estonian"] = "est",
        ["Faroese"] = "fao",
        ["Finnish"] = "fin",
        ["Frisian"] = "fry",
        ["Galician"] = "glg",
        ["Hungarian"] = "hun",
        ["Icelandic"] = "isl",
        ["Irish"] = "gle",
        ["Latvian"] = "lav",
        ["Lithuanian"] = "lit",
        ["Luxembourgish"] = "ltz",
        ["Maltese"] = "mlt",
        ["Norwegian"] = "nor",
        ["Occitan"] = "oci",
        ["Romanian"] = "ron",
        ["ScottishGaelic"] = "gla",
        ["SerbianLatin"] = "srp_latn",
        ["Slovak"] = "slk",
        ["Slovenian"] = "slv",
        ["Swedish"] = "swe",
        ["Welsh"] = "cym",
        ["Cebuano"] = "ceb",
        ["Filipino"] = "fil",
        ["Indonesian"] = "ind",
        ["Javanese"] = "jav",
        ["Malay"] = "msa",
        ["Sundanese"] = "sun",
        ["Urdu"] = "urd",
        ["Afrikaans"] = "afr",
        ["Azerbaijani"] = "aze",
        ["Pashto"] = "pus",
        ["Persian"] = "fas",
        ["Sindhi"] = "snd",
        ["Swahili"] = "swa",
        ["Uyghur"] = "uig",
        ["Uzbek"] = "uzb",
        ["Yoruba"] = "yor",
        ["Esperanto"] = "epo",
        ["Haitian"] = "hat",
        ["Latin"] = "lat",
        ["Maori"] = "mri",
        ["Quechua"] = "que",
        ["Tatar"] = "tat",
        ["Tonga"] = "ton",
        ["Yiddish"] = "yid"
    };

    /// <summary>
    /// These are the RDF syntax, XMP metadata envelope and TDM reservation protocol namespaces, for
    /// use when reading or writing XML metadata.
    /// </summary>
    private static readonly XNamespace RdfNs = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace XmpMetaNs = "adobe:ns:meta/";
    private static readonly XNamespace TdmNs = "http://www.w3.org/ns/tdmrep#";
}
