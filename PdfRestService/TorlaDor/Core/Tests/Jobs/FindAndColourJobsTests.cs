/*
 * Tests the catalog's find-and-colour jobs. Each test calls the base class's Run with a job name,
 * an input file and name–value options, then reads the result's Success, Message, Bytes or
 * TextData. Input is built on the spot with WritePdf, PdfPig's PdfDocumentBuilder or PdfSharp
 * drawing, and is written under TempDir when a job needs a path. Output is checked with PdfPig for
 * text, letters, paths and annotations, and with PdfSharp where the raw dictionaries (/Rect,
 * /ExtGState) matter. LettersOf and Covers together test placement: each letter of a found word
 * must have its centre inside a box or link rectangle. The class sits in the DatalogicsSerialTests
 * collection, so xUnit does not run it in parallel with that collection's other tests.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TorlaDor.Core.Tests.Jobs;

/// <summary>
/// The jobs that find text on a page (links over URLs, redaction, the contents page) and those
/// that rewrite its colours and transparency, run through the desktop catalog.
/// </summary>
[Collection("DatalogicsSerialTests")]
public class FindAndColourJobsTests : DatalogicsTestBase
{
    /// <summary>The letters of <paramref name="text"/> where it first stands on page 1 of <paramref name="pdf"/>.</summary>
    private static List<Letter> LettersOf(byte[] pdf, string text)
    {
        // The search runs over the joined Value of the page's letters, and the index it finds is
        // used again as an index into the letters. The two line up only while each letter's Value
        // is one character.
        using var document = PdfDocument.Open(pdf);
        var letters = document.GetPage(1).Letters;
        var all = string.Concat(letters.Select(l => l.Value));
        var start = all.IndexOf(text, StringComparison.Ordinal);
        // The test fails at once, naming the missing text, instead of returning an empty list that
        // Assert.All would pass over without checking anything.
        Assert.True(start >= 0, $"'{text}' is not on the page");
        return letters.Skip(start).Take(text.Length).ToList();
    }

    /// <summary>
    /// A letter counts as covered when the centre of its bounding box lies inside the box, edges
    /// included. For a box from x 100 to 200, a letter centred at x 150 is covered and one centred
    /// at 201 is not. Only the centre is tested, so a box that clips a glyph's edge still covers
    /// it.
    /// </summary>
    private static bool Covers(PdfRectangle box, Letter letter) =>
        box.Left <= letter.BoundingBox.Centroid.X && letter.BoundingBox.Centroid.X <= box.Right
        && box.Bottom <= letter.BoundingBox.Centroid.Y && letter.BoundingBox.Centroid.Y <= box.Top;

    [Fact]
    public async Task Redact_RemovesTheMatchedWords_KeepsTheOthers_AndFillsABoxOverEach()
    {
        // Two lines of text; the e-mail address and the two-word phrase are the parts meant to go.
        var input = WritePdf("redact.pdf", ["Mail john@example.com about Project Falcon today", "Nothing secret here"]);
        var before = File.ReadAllBytes(input);

        // Card and phone finding are off and e-mail finding is on. The pattern is a regular
        // expression, so \s+ matches the space between Project and Falcon.
        var result = await Run("redact", input, ("cc", false), ("phone", false), ("email", true), ("patterns", "Project\\s+Falcon"));

        Assert.True(result.Success, result.Message);
        // The removed words leave nothing in the extracted text, and the second line follows the
        // first on the same page.
        Assert.Equal("Mail about today Nothing secret here", ReadPageTexts(result.Bytes!)[0]);
        using var output = PdfDocument.Open(result.Bytes!);
        // Every filled path's bounding rectangle counts as a candidate redaction box.
        var boxes = output.GetPage(1).Paths.Where(p => p.IsFilled).Select(p => p.GetBoundingRectangle()!.Value).ToList();
        // Letter positions come from the input bytes, since the matched letters no longer exist in
        // the output.
        foreach (var match in new[] { "john@example.com", "Project Falcon" })
            Assert.All(LettersOf(before, match), letter => Assert.Contains(boxes, box => Covers(box, letter)));
        // The words after a redacted one stay where they were.
        Assert.Equal(LettersOf(before, "today")[0].StartBaseLine.X, LettersOf(result.Bytes!, "today")[0].StartBaseLine.X, 3);
    }

    [Fact]
    public async Task UrlsToLinks_PutsALinkOverEachUrl()
    {
        var input = WritePdf("links.pdf", ["See https://example.org/docs for details", "or mail info@example.com today", "and https://www.example.net/news"]);

        var result = await Run("urls-to-links", input);

        Assert.True(result.Success, result.Message);
        using var output = PdfDocument.Open(result.Bytes!);
        var links = output.GetPage(1).GetAnnotations().Where(a => a.Type == AnnotationType.Link).ToList();
        // The e-mail address must get a mailto: link, while the two URLs keep their own text as
        // the target. Each link's rectangle must cover every letter of its text in the output.
        foreach (var (text, uri) in new[] { ("https://example.org/docs", "https://example.org/docs"), ("info@example.com", "mailto:info@example.com"), ("https://www.example.net/news", "https://www.example.net/news") })
            Assert.Contains(links, link => (link.Action as UriAction)?.Uri == uri
                && LettersOf(result.Bytes!, text).All(letter => Covers(link.Rectangle, letter)));
        // One link each: no part of an address (a domain, the www. part) gets a link of its own.
        Assert.Equal(3, links.Count);
    }

    [Fact]
    public async Task TurnedPage_ReadsAsUnturned_AndItsLinkLiesOverTheUrl()
    {
        // The second line holds the URL that must still be linked after the page is turned.
        var input = WritePdf("report.pdf", ["Introduction", "See https://www.example.org/report now"]);
        var turned = Path.Combine(TempDir, "turned.pdf");
        // The page is turned 90 degrees first, and the three jobs below all run on that turned
        // file.
        File.WriteAllBytes(turned, (await Run("rotate", input, ("angle", "90"))).Bytes!);

        var text = await Run("extract-text", turned);
        var linked = await Run("urls-to-links", turned);
        var html = await Run("pdf-to-html", turned);

        // Both lines come back in reading order under the page header, despite the turn. Line
        // endings are normalised so the check does not depend on the platform's newline.
        Assert.Equal("--- Page 1 ---\nIntroduction See https://www.example.org/report now", text.TextData!.ReplaceLineEndings("\n"));
        Assert.Contains("<p>Introduction See https://www.example.org/report now</p>", System.Text.Encoding.UTF8.GetString(html.Bytes!));
        // The /Rect as written: PdfPig would give it, as the letters, turned as the page is shown.
        using var output = PdfReader.Open(new MemoryStream(linked.Bytes!), PdfDocumentOpenMode.Import);
        var annotations = output.Pages[0].Annotations;
        // PdfSharp gives each rectangle as corners X1, Y1 and X2, Y2, which are rebuilt as PdfPig
        // rectangles so Covers can test them.
        var rects = Enumerable.Range(0, annotations.Count).Select(i => annotations[i].Rectangle).Select(r => new PdfRectangle(r.X1, r.Y1, r.X2, r.Y2));
        // The URL's letters are taken from the unturned input, so the link's /Rect must lie in the
        // same unturned page coordinates as those letters.
        Assert.Contains(rects, rect => LettersOf(File.ReadAllBytes(input), "https://www.example.org/report").All(letter => Covers(rect, letter)));
    }

    /// <summary>Three pages with the bookmarks Introduction, Methods and its child Details, one to a page.</summary>
    private string WriteBook()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var body in new[] { "Intro body", "Methods body", "Details body" })
            builder.AddPage(PageSize.A4).AddText(body, 12, new PdfPoint(72, 770), font);
        // Each bookmark opens its page fitted to the window; page numbers here count from 1.
        ExplicitDestination To(int page) => new(page, ExplicitDestinationType.FitPage, ExplicitDestinationCoordinates.Empty);
        // The second argument of each node is its level: Details, at 1, sits under Methods, at 0.
        builder.Bookmarks = new Bookmarks(new BookmarkNode[]
        {
            new DocumentBookmarkNode("Introduction", 0, To(1), []),
            new DocumentBookmarkNode("Methods", 0, To(2), [new DocumentBookmarkNode("Details", 1, To(3), [])])
        });
        var input = Path.Combine(TempDir, "book.pdf");
        File.WriteAllBytes(input, builder.Build());
        return input;
    }

    [Fact]
    public async Task GenerateToc_ListsTheBookmarksOnAContentsPage_LinkedToTheirPages()
    {
        // The title option sets the heading of the contents page.
        var result = await Run("generate-toc", WriteBook(), ("title", "Contents"));

        Assert.True(result.Success, result.Message);
        using var output = PdfDocument.Open(result.Bytes!);
        // Three pages of the book plus the contents page make four, and the contents page comes
        // first.
        Assert.Equal(4, output.NumberOfPages);
        var contents = output.GetPage(1);
        Assert.StartsWith("Contents", contents.Text);
        // The heading's baseline must be at y 700, to one decimal place.
        Assert.Equal(700, LettersOf(result.Bytes!, "Contents")[0].StartBaseLine.Y, 1);
        var links = contents.GetAnnotations().Where(a => a.Type == AnnotationType.Link).ToList();
        foreach (var (title, body) in new[] { ("Introduction", "Intro body"), ("Methods", "Methods body"), ("Details", "Details body") })
        {
            // Single also proves that no title is covered by two links. Because the contents page
            // comes first, the bodies now sit on pages 2 to 4, so Introduction's link must point
            // to page 2, not the page 1 its bookmark named.
            var link = Assert.Single(links, l => LettersOf(result.Bytes!, title).All(letter => Covers(l.Rectangle, letter)));
            var target = ((GoToAction)link.Action!).Destination.PageNumber;
            Assert.Equal(body, output.GetPage(target).Text);
        }
    }

    [Fact]
    public async Task GenerateToc_WithChapterNumbering_NumbersEachTopLevelBookmarkAsAChapter()
    {
        var result = await Run("generate-toc", WriteBook(), ("chapters", true));

        Assert.True(result.Success, result.Message);
        using var output = PdfDocument.Open(result.Bytes!);
        // Only words containing a hyphen are kept, which on this page are the chapter labels.
        var labels = output.GetPage(1).GetWords().Select(w => w.Text).Where(w => w.Contains('-'));
        // The first number counts top-level bookmarks, so Details takes its parent's chapter 2.
        // The second number is the page each bookmark points to in the book as written (1, 2, 3),
        // not its page after the contents page is added.
        Assert.Equal(new[] { "1-1", "2-2", "2-3" }, labels);
    }

    [Fact]
    public async Task ConvertColors_TakesRgbToCmykAndBack()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // Text and fill are pure red; the stroke is 51, 102, 153 out of 255, that is 0.2, 0.4 and
        // 0.6.
        page.SetTextAndFillColor(255, 0, 0);
        page.SetStrokeColor(51, 102, 153);
        page.AddText("Red text", 12, new PdfPoint(72, 770), builder.AddStandard14Font(Standard14Font.Helvetica));
        page.DrawRectangle(new PdfPoint(50, 50), 100, 40);
        var input = Path.Combine(TempDir, "colours.pdf");
        File.WriteAllBytes(input, builder.Build());

        var cmyk = await Run("convert-colors", input, ("profile", "Acrobat9_CMYK"));
        Assert.True(cmyk.Success, cmyk.Message);
        // The expected values follow K = 1 − max(R, G, B) and C = (1 − R − K) / (1 − K). For the
        // stroke, K = 1 − 0.6 = 0.4, C = 0.4 / 0.6 = 0.66667, M = 0.2 / 0.6 = 0.33333 and Y = 0.
        // Pure red gives 0 1 1 0.
        Assert.Equal(new[] { "0 1 1 0 k", "0.66667 0.33333 0 0.4 K" }, ColourOperators(cmyk.Bytes!));

        var cmykPath = Path.Combine(TempDir, "cmyk.pdf");
        File.WriteAllBytes(cmykPath, cmyk.Bytes!);
        // The CMYK result is written to disk because Run takes a path, then converted back to
        // sRGB.
        var rgb = await Run("convert-colors", cmykPath, ("profile", "srgb"));
        Assert.True(rgb.Success, rgb.Message);
        // Going back, R = (1 − C)(1 − K), so 0.33333 × 0.6 gives 0.2 again; the round trip
        // restores the original values once rounded to five places.
        Assert.Equal(new[] { "1 0 0 rg", "0.2 0.4 0.6 RG" }, ColourOperators(rgb.Bytes!));
        // The text itself survives both conversions.
        Assert.Equal("Red text", ReadPageTexts(rgb.Bytes!)[0]);
    }

    /// <summary>The colour operators of page 1, each with its operands rounded to five places.</summary>
    private static List<string> ColourOperators(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Fill (lower case) and stroke (upper case) operators of the grey, RGB, CMYK and general
        // colour families are all collected, in content-stream order.
        var colourOperators = new[] { "g", "G", "rg", "RG", "k", "K", "sc", "SC", "scn", "SCN" };
        return document.GetPage(1).Operations
            .Where(o => colourOperators.Contains(o.Operator))
            .Select(o =>
            {
                using var text = new MemoryStream();
                // Each operation writes itself as content-stream text. Split on spaces, its last
                // part is the operator and the rest are its numeric operands.
                o.Write(text);
                var parts = System.Text.Encoding.ASCII.GetString(text.ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Rounding to five places with the invariant culture removes floating-point noise
                // and locale decimal commas, so the strings can be compared exactly.
                var numbers = parts[..^1].Select(n => Math.Round(double.Parse(n, CultureInfo.InvariantCulture), 5).ToString(CultureInfo.InvariantCulture));
                return string.Join(" ", numbers.Append(o.Operator));
            })
            .ToList();
    }

    [Fact]
    public async Task FlattenTransparencies_LeavesNoTransparency()
    {
        var document = new PdfSharp.Pdf.PdfDocument();
        using (var graphics = XGraphics.FromPdfPage(document.AddPage()))
        {
            // A red fill at alpha 128 of 255 and a blue line at alpha 64 give the page two partly
            // transparent drawings.
            graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(128, 255, 0, 0)), 50, 50, 200, 100);
            graphics.DrawLine(new XPen(XColor.FromArgb(64, 0, 0, 255), 4), 50, 200, 250, 200);
        }
        var input = Path.Combine(TempDir, "transparent.pdf");
        document.Save(input);
        // This confirms the input really holds transparency, so the empty result later proves the
        // job removed it.
        Assert.Contains(Opacities(File.ReadAllBytes(input)), a => a < 1);

        var result = await Run("flatten-transparencies", input);

        Assert.True(result.Success, result.Message);
        Assert.Empty(Opacities(result.Bytes!).Where(a => a < 1));
        using var output = PdfDocument.Open(result.Bytes!);
        // The two drawn shapes remain on the page as two paths.
        Assert.Equal(2, output.GetPage(1).Paths.Count);
    }

    /// <summary>The constant opacities (CA, ca) of the graphics states of every page; a soft mask counts as 0.</summary>
    private static List<double> Opacities(byte[] pdf)
    {
        // Import mode reads the file without changing it.
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var opacities = new List<double>();
        foreach (var page in document.Pages)
        {
            // A page with no /ExtGState resource yields null and adds nothing.
            var states = page.Resources.Elements.GetDictionary("/ExtGState");
            // Entries may be indirect references, so each is resolved to its object and only
            // dictionaries are examined.
            foreach (var state in states?.Elements.Values.Select(v => (v as PdfSharp.Pdf.Advanced.PdfReference)?.Value ?? v).OfType<PdfSharp.Pdf.PdfDictionary>() ?? [])
            {
                // Stroke (/CA) and fill (/ca) alpha are added only when the key is present; an
                // absent key adds no value at all.
                opacities.AddRange(new[] { "/CA", "/ca" }.Where(state.Elements.ContainsKey).Select(state.Elements.GetReal));
                // Any soft mask other than /None is recorded as 0, which the flatten test treats
                // as remaining transparency.
                if (state.Elements.ContainsKey("/SMask") && state.Elements.GetName("/SMask") != "/None")
                    opacities.Add(0);
            }
        }
        return opacities;
    }

    [Fact]
    public async Task NothingToFind_RedactAndLinksLeaveThePageAsItWas()
    {
        // A line with neither a URL nor the redaction pattern.
        var input = WritePdf("plain.pdf", ["No address or link on this page"]);

        var redacted = await Run("redact", input, ("patterns", "Falcon"));
        var linked = await Run("urls-to-links", input);

        Assert.True(redacted.Success, redacted.Message);
        // The text must come back unchanged, page by page.
        Assert.Equal(ReadPageTexts(File.ReadAllBytes(input)), ReadPageTexts(redacted.Bytes!));
        // No filled path means no redaction box was drawn.
        using (var output = PdfDocument.Open(redacted.Bytes!))
            Assert.DoesNotContain(output.GetPage(1).Paths, p => p.IsFilled);
        Assert.True(linked.Success, linked.Message);
        // Not a single annotation of any kind was added.
        using (var output = PdfDocument.Open(linked.Bytes!))
            Assert.Empty(output.GetPage(1).GetAnnotations());
    }

    [Fact]
    public async Task BadRequests_FailWithTheirReason()
    {
        var input = WritePdf("plain.pdf", ["Some text"]);

        // Each job gets an input it rejects: an unknown colour profile name, a pattern whose
        // parenthesis never closes and so is not a valid regular expression, and a contents
        // request on a file with no bookmarks.
        var profile = await Run("convert-colors", input, ("profile", "no-such-profile"));
        var pattern = await Run("redact", input, ("patterns", "(unclosed"));
        var toc = await Run("generate-toc", input);

        // Each failure must come back as a result with Success false and a message naming the
        // cause; an exception out of Run would fail the test instead.
        Assert.False(profile.Success);
        Assert.Contains("Unsupported color profile", profile.Message);
        Assert.False(pattern.Success);
        Assert.Contains("Failed to redact PDF", pattern.Message);
        Assert.False(toc.Success);
        Assert.Contains("No valid bookmarks", toc.Message);
    }
}
