/*
 * Tests text extraction, page comparison, page rendering, PDF-to-images and PDF-to-HTML/EPUB by
 * running each catalog operation through the shared engine, mostly via the base class's Run. Input
 * PDFs are built on the fly: ThreePages and WritePdf give one short 12-point line per page, and
 * BookPdf adds a heading, an image and nested bookmarks. Rendered pages are checked with
 * DarkPixels against page geometry, and zip and EPUB outputs are opened and inspected entry by
 * entry. The collection attribute keeps these tests from running alongside other engine tests.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.AspNetCore.Http;
using SkiaSharp;
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Writer;

namespace TorlaDor.Core.Tests.Jobs;

/// <summary>Extract text, compare, page previews, PDF to images and PDF to HTML / EPUB, run as the app runs them.</summary>
[Collection("DatalogicsSerialTests")]
public class TextAndRenderingJobsTests : DatalogicsTestBase
{
    // PdfPig's A4 page, in points.
    private const int A4Width = 595, A4Height = 842;

    /// <summary>
    /// Three A4 pages, each with a single line drawn by WritePdf at (72, 770) in 12-point
    /// Helvetica.
    /// </summary>
    private string ThreePages() => WritePdf("three.pdf", new[] { "alpha one" }, new[] { "bravo two" }, new[] { "charlie three" });

    /// <summary>Number of dark pixels in the image's rectangle [x0, x1) × [y0, y1).</summary>
    private static int DarkPixels(SKBitmap image, int x0, int y0, int x1, int y1)
    {
        // A pixel counts as dark when its red channel is below 128; the caller must keep the
        // rectangle inside the bitmap.
        var count = 0;
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
                if (image.GetPixel(x, y).Red < 128)
                    count++;
        return count;
    }

    [Fact]
    public async Task ExtractText_AskedPages_EachPageWordsUnderItsMarker()
    {
        // The start and end bounds are both inclusive, so pages 2 and 3 are extracted and page 1
        // is skipped.
        var result = await Run("extract-text", new[] { ThreePages() }, ("start", 2), ("end", 3));

        Assert.True(result.Success, result.Message);
        var text = result.TextData!.ReplaceLineEndings("\n");
        // Each page's words follow a marker line, and pages are separated by a blank line; page
        // 2's text keeps a trailing space after its last word.
        Assert.Equal("--- Page 2 ---\nbravo two \n\n--- Page 3 ---\ncharlie three", text);
    }

    [Fact]
    public async Task Compare_IdenticalPagesAreTheSame_ChangedWordsAreListed()
    {
        var original = ThreePages();
        // A byte-for-byte copy under another name gives an input that should compare as identical.
        var copy = Path.Combine(TempDir, "copy.pdf");
        File.Copy(original, copy);
        // This file has only two pages, and its second page's last word differs: "twenty" instead
        // of "two".
        var changed = WritePdf("changed.pdf", new[] { "alpha one" }, new[] { "bravo twenty" });

        var same = await Run("compare", new[] { original, copy }, ("page", 2));
        var different = await Run("compare", new[] { original, changed }, ("page", 2));

        Assert.Contains("Similarity:      100.0%", same.TextData);
        Assert.Contains("Has differences: False", same.TextData);
        Assert.Contains("Text differences (0):", same.TextData);
        Assert.Contains("Has differences: True", different.TextData);
        Assert.Contains("Pages:           3 vs 2", different.TextData);
        // Each difference pairs the first file's words on the left of the bar with the second
        // file's on the right, so a removal leaves the right side empty and an addition the left.
        Assert.Contains("[Removed] two | ", different.TextData);
        Assert.Contains("[Added]  | twenty", different.TextData);
    }

    [Fact]
    public async Task RenderPdfPages_PageSizeAtTheResolution_TextDrawn_UpToMaxPages()
    {
        var path = ThreePages();
        await using var stream = File.OpenRead(path);

        // 144 DPI is twice PDF's 72 points per inch, so each point becomes 2 pixels; a limit of 2
        // pages cuts the three-page file short.
        var pages = await PdfEngine.PdfService.RenderPdfPagesAsync(new FormFile(stream, 0, stream.Length, "file", "three.pdf"), 144, 2);

        Assert.Equal(2, pages.Count);
        using var image = SKBitmap.Decode(pages[0]);
        Assert.Equal((A4Width * 2, A4Height * 2), (image.Width, image.Height));
        // "alpha one" sits at (72, 770) in points, 12 points high: at 144 DPI its band is drawn,
        // and the lower half of the page stays white.
        var baseline = (A4Height - 770) * 2;
        // PDF y counts up from the bottom and image y counts down from the top: baseline = (842 −
        // 770) × 2 = 144, and the band from y 120 to 150 covers the 24-pixel-high glyphs plus
        // descenders.
        Assert.True(DarkPixels(image, 144, baseline - 24, 400, baseline + 6) > 50);
        // Every line of text sits near the top of the page, so any dark pixel in the lower half
        // would mean something unexpected was drawn.
        Assert.Equal(0, DarkPixels(image, 0, image.Height / 2, image.Width, image.Height));
    }

    [Fact]
    public async Task PdfToImages_ZipHoldsOneJpegPerPage_AtTheQualitysResolution()
    {
        var result = await Run("pdf-to-images", new[] { ThreePages() }, ("quality", "Low"), ("format", "jpg"));

        Assert.True(result.Success, result.Message);
        using var zip = new ZipArchive(new MemoryStream(result.Bytes!));
        // Entry names are sorted before comparison, so the order in which the zip stores them does
        // not matter.
        Assert.Equal(new[] { "page_1.jpg", "page_2.jpg", "page_3.jpg" }, zip.Entries.Select(e => e.Name).Order());
        foreach (var entry in zip.Entries)
        {
            using var bytes = new MemoryStream();
            entry.Open().CopyTo(bytes);
            // The codec reads the entry's encoded header, which gives both the file format and the
            // pixel size.
            using var codec = SKCodec.Create(new MemoryStream(bytes.ToArray()));
            // At 150 DPI, 595 × 150 / 72 ≈ 1239.6 and 842 × 150 / 72 ≈ 1754.2, matching the
            // expected 1240 × 1754.
            Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
            // Low quality renders at 150 DPI.
            Assert.Equal((1240, 1754), (codec.Info.Width, codec.Info.Height));
        }
    }

    [Fact]
    public async Task PdfToImages_WithAnEmptyName_SparesTheTempFolder_AndEachCallKeepsItsZip()
    {
        // The catalog always names the zip; a caller of the engine may send an empty name.
        var other = Path.Combine(Directory.CreateDirectory(Path.Combine(PdfEngine.DataRoot, "Temp")).FullName, "other-job.txt");
        // This file stands in for another job's output in the engine's shared Temp folder, which
        // an output with an empty name must leave alone.
        File.WriteAllText(other, "another job's file");
        async Task<string> Convert(string input)
        {
            // The service is called directly, skipping the catalog, because only this path can
            // pass an empty OutputFileName.
            var r = await PdfEngine.PdfService.ConvertToImagesAsync(new PdfRestService.Models.ConvertPDFToImageRequest
            {
                File = LocalFile.FromBytes(File.ReadAllBytes(input), Path.GetFileName(input)), OutputFileName = "", Quality = PdfRestService.Models.ImageQuality.Low
            });
            Assert.True(r.Success, r.Message);
            return r.FilePath!;
        }

        var three = await Convert(ThreePages());
        var one = await Convert(WritePdf("one.pdf", new[] { "alpha one" }));

        // The file survives both conversions; it is deleted here because it lives in the engine's
        // folder rather than in TempDir.
        Assert.True(File.Exists(other));
        File.Delete(other);
        // The first zip still holds three pages after the second call, so the second conversion
        // wrote to its own path and did not overwrite the first.
        using (var zip = ZipFile.OpenRead(three)) Assert.Equal(3, zip.Entries.Count);
        using (var zip = ZipFile.OpenRead(one)) Assert.Single(zip.Entries);
    }

    /// <summary>
    /// Two A4 pages: page 1 a 24-point heading over body text and a small PNG, page 2 body text;
    /// bookmarks "Chapter One" (page 1) holding "Section A" (page 2).
    /// </summary>
    private string BookPdf()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var first = builder.AddPage(PageSize.A4);
        first.AddText("Introduction", 24, new PdfPoint(72, 760), font);
        first.AddText("Body text of the first page.", 12, new PdfPoint(72, 730), font);
        // An 8 × 8 red bitmap, encoded as PNG, is stretched over a 100 × 100 point rectangle on
        // page 1.
        using (var red = new SKBitmap(8, 8))
        {
            red.Erase(SKColors.Red);
            first.AddPng(red.Encode(SKEncodedImageFormat.Png, 100).ToArray(), new PdfRectangle(72, 500, 172, 600));
        }
        builder.AddPage(PageSize.A4).AddText("Second page words.", 12, new PdfPoint(72, 760), font);
        // Destinations use 1-based page numbers and fit the whole page; the nested node is built
        // with 1 where the outer node has 0.
        ExplicitDestination To(int page) => new(page, ExplicitDestinationType.FitPage, ExplicitDestinationCoordinates.Empty);
        builder.Bookmarks = new Bookmarks(new BookmarkNode[]
        {
            new DocumentBookmarkNode("Chapter One", 0, To(1), new BookmarkNode[] { new DocumentBookmarkNode("Section A", 1, To(2), Array.Empty<BookmarkNode>()) })
        });
        var path = Path.Combine(TempDir, "book.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public async Task PdfToHtml_HoldsEachPagesText_TheHeadingsToc_TheBookmarks_AndTheImage()
    {
        // The epub flag set to false selects HTML output, and TextWithImage keeps embedded images.
        var result = await Run("pdf-to-html", new[] { BookPdf() }, ("mode", "TextWithImage"), ("epub", false));

        Assert.True(result.Success, result.Message);
        // The suggested name takes the input's base name and swaps the extension.
        Assert.Equal("book.html", result.SuggestedFileName);
        var html = Encoding.UTF8.GetString(result.Bytes!);
        Assert.Contains("Body text of the first page.", html);
        Assert.Contains("Second page words.", html);
        // The 24-point line is a heading, listed in the contents; the 12-point lines are not.
        Assert.Contains("<a href=\"#page-1-heading-1\">Introduction</a>", html);
        Assert.Contains("<h2 id=\"page-1-heading-1\">Introduction</h2>", html);
        // Page 2 holds only a 12-point line, so no heading anchor is generated for it.
        Assert.DoesNotContain("#page-2-heading", html);
        // The child bookmark is rendered as a nested list inside its parent's list item.
        Assert.Contains("<li><a href=\"#page-1\">Chapter One</a>\n<ul>\n<li><a href=\"#page-2\">Section A</a></li>", html);
        Assert.Contains("<img src=\"data:image/png;base64,", html);
    }

    [Fact]
    public async Task PdfToEpub_MimetypeStoredFirst_PackageListsTheContent()
    {
        // The same operation yields EPUB when epub is true, and TextOnly leaves images out.
        var result = await Run("pdf-to-html", new[] { BookPdf() }, ("mode", "TextOnly"), ("epub", true));

        Assert.True(result.Success, result.Message);
        var epub = result.Bytes!;
        // The first local file header: stored (method 0), no extra field, named "mimetype".
        Assert.Equal(0, BitConverter.ToUInt16(epub, 8));
        // Offset 28 is the extra-field length; the name starts at 30, so the 8-byte "mimetype" is
        // followed directly by its 20-byte uncompressed content, 28 bytes in all.
        Assert.Equal(0, BitConverter.ToUInt16(epub, 28));
        Assert.Equal("mimetypeapplication/epub+zip", Encoding.ASCII.GetString(epub, 30, 28));
        using var zip = new ZipArchive(new MemoryStream(epub));
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        // The container file points readers to the package document.
        Assert.Contains("full-path=\"OEBPS/content.opf\"", Read("META-INF/container.xml"));
        var package = Read("OEBPS/content.opf");
        Assert.Contains("href=\"content.xhtml\"", package);
        Assert.Contains("properties=\"nav\"", package);
        // The title comes from the input file's name without its extension.
        Assert.Contains("<dc:title>book</dc:title>", package);
        var content = Read("OEBPS/content.xhtml");
        Assert.Contains("Second page words.", content);
        Assert.DoesNotContain("<img", content);
        // The navigation document links to the heading anchor inside content.xhtml.
        Assert.Contains("content.xhtml#page-1-heading-1\">Introduction", Read("OEBPS/nav.xhtml"));
    }

    [Fact]
    public async Task PagesPastTheEnd_TextRangeIsCutToTheDocument_ComparedMissingPageDiffers()
    {
        var three = ThreePages();
        var two = WritePdf("two.pdf", new[] { "alpha one" }, new[] { "bravo two" });

        // An end of 50 is cut down to the document's three pages, so only page 3 is extracted.
        var text = await Run("extract-text", new[] { three }, ("start", 3), ("end", 50));
        var beyondOne = await Run("compare", new[] { three, two }, ("page", 3));
        // Page 9 lies beyond the end of both files.
        var beyondBoth = await Run("compare", new[] { three, two }, ("page", 9));

        Assert.Equal("--- Page 3 ---\ncharlie three", text.TextData!.ReplaceLineEndings("\n"));
        Assert.Equal("Text extracted successfully from 1 page(s).", text.Message);
        // Page 3 is rendered against the second file's "No page" placeholder: no words to compare.
        Assert.Contains("Pages:           3 vs 2", beyondOne.TextData);
        Assert.Contains("Compared page:   3", beyondOne.TextData);
        Assert.Contains("Text differences (0):", beyondOne.TextData);
        Assert.DoesNotContain("Similarity:      100.0%", beyondOne.TextData);
        // Two placeholders are alike.
        Assert.Contains("Similarity:      100.0%", beyondBoth.TextData);
        Assert.Contains("Has differences: False", beyondBoth.TextData);
    }
}
