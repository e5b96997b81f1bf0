using System.Drawing;
using System.Drawing.Imaging;
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using PdfSharpReader = PdfSharp.Pdf.IO.PdfReader;

namespace TorlaDor.Core.Tests.Jobs;

/// <summary>
/// The jobs that draw onto pages or read what a page holds, each run from the desktop catalog
/// through the engine, on input the test makes, checked with PdfPig against that input.
/// </summary>
[Collection("DatalogicsSerialTests")]
public class PageContentJobsTests : DatalogicsTestBase
{
    /// <summary>Runs the catalog operation <paramref name="id"/> on <paramref name="inputs"/>, as the app does.</summary>
    private static Task<OperationResult> Run(string id, string[] inputs, params (string Key, object? Value)[] parameters) =>
        WorkflowOps.Find(id)!.Execute(new OperationContext(inputs, PdfEngine.PdfService,
            parameters.ToDictionary(p => p.Key, p => p.Value)));

    /// <summary>The output of a run that must have succeeded.</summary>
    private static byte[] Output(OperationResult result)
    {
        Assert.True(result.Success, result.Message);
        return result.Bytes!;
    }

    /// <summary>A <paramref name="width"/>×<paramref name="height"/> image file, red with a blue top-left quarter.</summary>
    private string ImageFile(string name, int width, int height, ImageFormat format)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.Red);
            g.FillRectangle(Brushes.Blue, 0, 0, width / 2, height / 2);
        }
        var path = Path.Combine(TempDir, name);
        bitmap.Save(path, format);
        return path;
    }

    [Fact]
    public async Task TextToPdf_LaysTheTextOnAsManyPagesAsItNeeds_UnderItsTitle()
    {
        var lines = Enumerable.Range(1, 80).Select(i => $"Line {i} of the text").ToArray();

        var pdf = Output(await Run("text-to-pdf", Array.Empty<string>(), ("text", string.Join("\n", lines)), ("title", "Quarterly Notes")));

        var pages = ReadPageTexts(pdf);
        // 80 lines of 15.4 points do not fit the 698 points between the A4 margins.
        Assert.Equal(2, pages.Count);
        Assert.StartsWith("Quarterly Notes Line 1 of the text", pages[0]);
        Assert.Equal("Quarterly Notes " + string.Join(" ", lines), string.Join(" ", pages));
    }

    [Fact]
    public async Task Watermark_StampsItsTextOnEveryPage_InItsSizeColourAngleAndOpacity()
    {
        var input = WritePdf("in.pdf", new[] { "first page" }, new[] { "second page" });

        var pdf = Output(await Run("watermark", new[] { input }, ("text", "SECRET"), ("size", 40d), ("opacity", 0.4d),
            ("direction", "Diagonal"), ("color", "#FF0000")));

        using var document = PdfDocument.Open(pdf);
        foreach (var page in document.GetPages())
        {
            var mark = page.Letters.Where(l => l.FontSize == 40).ToList();
            Assert.Equal("SECRET", string.Concat(mark.Select(l => l.Value)));
            Assert.All(mark, l => Assert.Equal((1d, 0d, 0d), l.Color.ToRGBValues()));
            Assert.All(mark, l => Assert.Equal(45, l.GlyphRectangle.Rotation, 1));
            // The page's own text stays under the mark.
            Assert.Contains(page.Number == 1 ? "first page" : "second page", page.Text);
        }
        using var read = PdfSharpReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        foreach (var page in read.Pages)
        {
            var states = page.Resources.Elements.GetDictionary("/ExtGState")!;
            var state = states.Elements.Keys.Select(k => states.Elements.GetDictionary(k)!).Single();
            Assert.Equal(0.4, state.Elements.GetReal("/ca"), 3);
        }
    }

    [Fact]
    public async Task PageNumbers_BatesNumbersEveryPage_BottomRight()
    {
        var input = WritePdf("in.pdf", new[] { "one" }, new[] { "two" }, new[] { "three" });

        var pdf = Output(await Run("page-numbers", new[] { input }, ("start", 7), ("batesPrefix", "DOC-"), ("batesDigits", 4)));

        using var document = PdfDocument.Open(pdf);
        Assert.Equal(new[] { "DOC-0007", "DOC-0008", "DOC-0009" }, document.GetPages().Select(page =>
        {
            var number = Assert.Single(page.GetWords(), w => w.Text.StartsWith("DOC-"));
            // Right-aligned 36 points from the right edge, 36 points above the bottom.
            Assert.Equal(page.Width - 36, number.BoundingBox.Right, 1d);
            Assert.Equal(36, number.BoundingBox.Bottom, 1d);
            return number.Text;
        }));
    }

    [Fact]
    public async Task HeadersFooters_FillTheirSlotsOnEachPageFromTheStartPage()
    {
        var input = WritePdf("report.pdf", new[] { "cover" }, new[] { "body one" }, new[] { "body two" });

        var pdf = Output(await Run("headers-footers", new[] { input }, ("hl", "{filename}"), ("fc", "Page {page} of {total}"),
            ("font", "Times-Bold"), ("size", 10d), ("startPage", 2)));

        using var document = PdfDocument.Open(pdf);
        var pages = document.GetPages().ToList();
        Assert.DoesNotContain("report", pages[0].Text);
        foreach (var page in pages.Skip(1))
        {
            var header = page.GetWords().First(w => w.Text == "report");
            Assert.True(header.BoundingBox.Bottom > page.Height - 72 && header.BoundingBox.Left < 72, "header top left");
            Assert.Contains($"Page {page.Number} of 3", page.Text);
            var footer = page.Letters.Where(l => l.GlyphRectangle.Bottom < 72).ToList();
            Assert.Equal(page.Width / 2, (footer.Min(l => l.GlyphRectangle.Left) + footer.Max(l => l.GlyphRectangle.Right)) / 2, 1d);
            Assert.All(footer, l => Assert.Equal("Times-Bold", l.FontName));
        }
    }
}
