/*
 * Runs each job of the desktop catalog through the conversion worker and checks what comes back by
 * opening the result bytes with an OpenXml, PdfPig or PDFsharp reader. Each test writes its input
 * with WritePdf or as a file in TempDir, calls Run with the operation's name and options, and
 * compares the text it reads back against Pages. The constructor and the Excel test both set the
 * static ConversionWorker.WorkerExecutable, so these tests share that setting with every other
 * test that starts the worker.
 */
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Pdf.IO;
using PDFtoImage;
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;
using A = DocumentFormat.OpenXml.Drawing;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace TorlaDor.Core.Tests.Worker;

/// <summary>The jobs that run in the conversion worker, from the desktop catalog to their result.</summary>
[Collection("DatalogicsSerialTests")]
public class WorkerJobsTests : DatalogicsTestBase
{
    /// <summary>
    /// Two pages of two lines each. Word output is expected as the four lines in order, Excel and
    /// PowerPoint keep the two-by-two shape, and page text keeps one string per page with its lines
    /// joined by a space, e.g. "Quarterly revenue report North region totals".
    /// </summary>
    private static readonly string[][] Pages =
    {
        new[] { "Quarterly revenue report", "North region totals" },
        new[] { "Second page heading", "Closing remarks follow" }
    };

    /// <summary>
    /// Starts every job in a child process running this test assembly, whose Main hands worker
    /// arguments to ConversionWorker.TryRunAsWorker.
    /// </summary>
    public WorkerJobsTests() => TestWorker.Use();

    [Fact]
    public async Task PdfToWord_EachPagesLinesBecomeParagraphs()
    {
        var result = await Run("pdf-to-word", new[] { WritePdf("report.pdf", Pages) });

        Assert.True(result.Success, result.Message);
        using var word = WordprocessingDocument.Open(new MemoryStream(result.Bytes!), false);
        // Empty paragraphs are dropped, so only paragraphs carrying text are compared against the
        // flattened lines.
        var paragraphs = word.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>().Select(p => p.InnerText).Where(t => t.Length > 0);
        Assert.Equal(Pages.SelectMany(p => p), paragraphs);
    }

    [Fact]
    public async Task PdfToExcel_EachPageIsASheetOfItsLines()
    {
        var result = await Run("pdf-to-excel", new[] { WritePdf("report.pdf", Pages) });

        Assert.True(result.Success, result.Message);
        using var excel = SpreadsheetDocument.Open(new MemoryStream(result.Bytes!), false);
        var book = excel.WorkbookPart!;
        // Sheets are taken in workbook order, each resolved through its relationship id to its
        // worksheet part, and each row's InnerText becomes one string, so the first sheet must
        // hold exactly the first page's two lines.
        var sheets = book.Workbook!.Sheets!.Elements<S.Sheet>()
            .Select(s => ((WorksheetPart)book.GetPartById(s.Id!)).Worksheet!.Descendants<S.Row>().Select(r => r.InnerText).ToArray());
        Assert.Equal(Pages, sheets);

        // A worker that reports success but writes nothing fails the job with the reason.
        var script = Path.Combine(TempDir, "no-output.sh");
        File.WriteAllText(script, "#!/bin/sh\nexit 0\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A script that exits with 0 but writes no file stands in for the worker, and
        // TestWorker.Use puts the test-assembly worker back as soon as the run returns.
        PdfRestService.Services.ConversionWorker.WorkerExecutable = script;
        var empty = await Run("pdf-to-excel", new[] { WritePdf("empty.pdf", Pages) });
        TestWorker.Use();
        Assert.False(empty.Success);
        Assert.Equal("Conversion reported success but the output file was not produced.", empty.Message);
    }

    [Fact]
    public async Task PdfToPowerPoint_EachPageIsASlideWithItsText()
    {
        var result = await Run("pdf-to-powerpoint", new[] { WritePdf("report.pdf", Pages) });

        Assert.True(result.Success, result.Message);
        using var pptx = PresentationDocument.Open(new MemoryStream(result.Bytes!), false);
        var part = pptx.PresentationPart!;
        var slides = part.Presentation!.SlideIdList!.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(id => ((SlidePart)part.GetPartById(id.RelationshipId!)).Slide!.Descendants<A.Paragraph>().Select(p => p.InnerText).ToArray());
        Assert.Equal(Pages, slides);
    }

    [Fact]
    public async Task Ocr_WordsShownOnlyAsAnImage_BecomeSearchableText()
    {
        var scan = Path.Combine(TempDir, "scan.pdf");
        var builder = new PdfDocumentBuilder();
        // The page's text is rendered to a PNG and placed over the whole A4 page (595 by 842
        // points), so the scan holds only an image; the next assert checks that it reads as one
        // page with no text.
        builder.AddPage(PageSize.A4).AddPng(RenderPage(WritePdf("text.pdf", Pages[0])), new UglyToad.PdfPig.Core.PdfRectangle(0, 0, 595, 842));
        File.WriteAllBytes(scan, builder.Build());
        Assert.Equal(new[] { "" }, ReadPageTexts(File.ReadAllBytes(scan)));

        var result = await Run("ocr", new[] { scan }, ("languages", "English"));

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { string.Join(" ", Pages[0]) }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task ScanToPdf_WithOcr_ImagesTextIsSearchable()
    {
        // Each page becomes its own PNG file, and with ocr set the result must have one page per
        // image, holding that image's lines joined by a space.
        var images = Pages.Select((lines, i) =>
        {
            var path = Path.Combine(TempDir, $"scan{i}.png");
            File.WriteAllBytes(path, RenderPage(WritePdf($"page{i}.pdf", lines)));
            return path;
        }).ToArray();

        var result = await Run("scan-to-pdf", images, ("ocr", true));

        Assert.True(result.Success, result.Message);
        Assert.Equal(Pages.Select(lines => string.Join(" ", lines)), ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task ConvertToPdfA_CarriesTheAskedPartAndConformance()
    {
        // The level PDFA3B must show in the XMP metadata as part 3 with conformance B, give a
        // /GTS_PDFA1 output intent, and leave the page text unchanged.
        var result = await Run("convert-to-pdfa", new[] { WritePdf("report.pdf", Pages) }, ("level", "PDFA3B"));

        Assert.True(result.Success, result.Message);
        var xmp = Xmp(result.Bytes!);
        Assert.Contains("<pdfaid:part>3</pdfaid:part>", xmp);
        Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", xmp);
        Assert.Equal("/GTS_PDFA1", OutputIntentSubtype(result.Bytes!));
        Assert.Equal(Pages.Select(lines => string.Join(" ", lines)), ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task ConvertToPdfX_CarriesTheAskedVersion()
    {
        // The level X3 must show in the XMP metadata as the version PDF/X-3:2003 and give a
        // /GTS_PDFX output intent.
        var result = await Run("convert-to-pdfx", new[] { WritePdf("report.pdf", Pages) }, ("level", "X3"));

        Assert.True(result.Success, result.Message);
        Assert.Contains("<pdfxid:GTS_PDFXVersion>PDF/X-3:2003</pdfxid:GTS_PDFXVersion>", Xmp(result.Bytes!));
        Assert.Equal("/GTS_PDFX", OutputIntentSubtype(result.Bytes!));
    }

    [Fact]
    public async Task OfficeToPdf_HtmlComesBackAsAPdfWithItsText()
    {
        var html = Path.Combine(TempDir, "note.html");
        File.WriteAllText(html, "<html><body><h1>Delivery note 4711</h1><p>Twelve crates of apples</p></body></html>");

        var result = await Run("office-to-pdf", new[] { html });

        Assert.True(result.Success, result.Message);
        // The suggested name keeps the input's base name and takes a .pdf extension, so note.html
        // becomes note.pdf.
        Assert.Equal("note.pdf", result.SuggestedFileName);
        Assert.Equal(new[] { "Delivery note 4711 Twelve crates of apples" }, ReadPageTexts(result.Bytes!));
    }

    /// <summary>The first page of a PDF rendered to PNG at 150 dpi, a scan of it.</summary>
    private static byte[] RenderPage(string pdf)
    {
        using var png = new MemoryStream();
        // Page index 0 is rendered at 150 dpi.
        Conversion.SavePng(png, File.ReadAllBytes(pdf), 0, options: new RenderOptions { Dpi = 150 });
        return png.ToArray();
    }

    private static string Xmp(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // The test fails when the PDF has no XMP metadata; otherwise the metadata XML is decoded
        // as UTF-8.
        Assert.True(document.TryGetXmpMetadata(out var xmp));
        return System.Text.Encoding.UTF8.GetString(xmp.GetXmlBytes().ToArray());
    }

    private static string? OutputIntentSubtype(byte[] pdf)
    {
        // Import mode is enough for reading the catalog, and the result is the /S name of the
        // first output intent, or null when the catalog has no /OutputIntents array.
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var intents = document.Internals.Catalog.Elements.GetArray("/OutputIntents");
        return ((PdfSharp.Pdf.PdfDictionary?)intents?.Elements.GetObject(0))?.Elements.GetName("/S");
    }
}
