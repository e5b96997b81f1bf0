/*
 * Tests the catalog jobs that draw onto pages (text, watermarks, numbers, headers, images,
 * signatures, resizing) and those that read what pages hold (blank pages, orientation, signatures,
 * analysis, image extraction). Each test builds its input with PdfPig's builder, System.Drawing
 * bitmaps or WritePdf, runs it through Run or straight through PdfEngine.PdfService, and checks
 * page sizes, letter positions, image bounds and report text with PdfPig. PdfSharp is used where
 * raw dictionaries matter. Output unwraps a run that must succeed, ImageFile and MixedPdf supply
 * shared inputs, and SignWithNewCertificate appends a real detached CMS signature for the
 * validation jobs to check. Every file is written under TempDir.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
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
    /// <summary>The output of a run that must have succeeded.</summary>
    private static byte[] Output(OperationResult result)
    {
        // Checking Success before reading Bytes makes a failed run report its own message instead
        // of a null reference.
        Assert.True(result.Success, result.Message);
        return result.Bytes!;
    }

    /// <summary>An opaque <paramref name="width"/>×<paramref name="height"/> image file, red with a blue top-left quarter.</summary>
    private string ImageFile(string name, int width, int height, ImageFormat format)
    {
        // Twenty-four-bit RGB has no alpha channel, which keeps the image opaque.
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.Red);
            // The halves use integer division: for 2000 × 1000 the blue block is 1000 × 500,
            // starting at the top-left pixel.
            g.FillRectangle(Brushes.Blue, 0, 0, width / 2, height / 2);
        }
        var path = Path.Combine(TempDir, name);
        // The format argument decides the encoding, so the same picture can be written as PNG,
        // JPEG or TIFF.
        bitmap.Save(path, format);
        return path;
    }

    /// <summary>
    /// An A4 PDF: page 1 with text, a filled green rectangle and a 200×100 PNG, page 2 empty,
    /// page 3 with text.
    /// </summary>
    private string MixedPdf()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var first = builder.AddPage(PageSize.A4);
        first.AddText("hello world", 12, new PdfPoint(72, 770), font);
        // The green fill is set after the text, so the text keeps the default colour and only the
        // rectangle is green.
        first.SetTextAndFillColor(0, 128, 0);
        // The rectangle is drawn with a line width of 1 and filled, so it has both a stroke and a
        // fill.
        first.DrawRectangle(new PdfPoint(100, 100), 200, 100, 1, true);
        // The 200 × 100 picture is placed at 200 by 100 points, from x 300 to 500 and y 300 to
        // 400.
        first.AddPng(File.ReadAllBytes(ImageFile("pic.png", 200, 100, ImageFormat.Png)), new PdfRectangle(300, 300, 500, 400));
        // Page 2 gets no content at all, the case the blank-page job must drop.
        builder.AddPage(PageSize.A4);
        builder.AddPage(PageSize.A4).AddText("third page", 12, new PdfPoint(72, 770), font);
        var path = Path.Combine(TempDir, "mixed.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// <paramref name="pdf"/> with a detached PKCS#7 signature of <paramref name="signer"/>'s
    /// self-signed certificate appended, over every byte but its /Contents, as signing tools write it.
    /// With <paramref name="authorities"/>, the first of them issues the certificate instead, and the
    /// signature carries them all.
    /// </summary>
    private static byte[] SignWithNewCertificate(byte[] pdf, string signer, params X509Certificate2[] authorities)
    {
        // A fresh 2048-bit RSA key signs the request, so each call makes a new, unrelated
        // certificate.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={signer}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day before now to a day after. Create with an issuer
        // returns a certificate without its private key, so CopyWithPrivateKey attaches the key
        // the CMS signer needs. The 8 random bytes are its serial number.
        using var certificate = authorities.Length == 0
            ? request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1))
            : request.Create(authorities[0], DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
        byte[] Cms(byte[] content)
        {
            // Detached means the CMS holds only the signature and not the signed bytes, which stay
            // in the PDF around /Contents.
            var cms = new SignedCms(new ContentInfo(content), detached: true);
            // The include option puts in only the signer's own certificate. The authorities are
            // added to the certificate list afterwards, so a chain can be built from the signature
            // alone.
            var cmsSigner = new CmsSigner(certificate) { IncludeOption = X509IncludeOption.EndCertOnly };
            cmsSigner.Certificates.AddRange(authorities);
            cms.ComputeSignature(cmsSigner);
            return cms.Encode();
        }
        // The signature's length does not depend on the bytes signed, so /ByteRange can be set first.
        var hexLength = Cms(new byte[1]).Length * 2;
        // Each {n,10} pads its offset to ten characters. The header is therefore the same length
        // whether formatted with zeros or with the real offsets, and positions measured from it
        // stay true.
        var head = "\n99 0 obj\n<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached /ByteRange [0 {0,10} {1,10} {2,10}] /Contents <";
        // The header ends with '<', so the appended length minus 1 is that '<''s position, and the
        // first byte range covers everything before it.
        var contentsAt = pdf.Length + string.Format(head, 0, 0, 0).Length - 1;
        // The hex digits fill contentsAt + 1 to contentsAt + hexLength, and the closing '>'
        // follows them, so adding 2 lands on the first byte after '>'.
        var after = contentsAt + hexLength + 2;
        // The second range starts after the '>' that closes /Contents.
        var tail = "> >>\nendobj\n";
        // The second range runs to the end of the file. Its length is the total minus after, which
        // works out to tail.Length − 1 because the tail's first byte is the excluded '>'. Zeros
        // hold the signature's place so the bytes around it are final before signing.
        var text = string.Format(head, contentsAt, after, tail.Length - 1) + new string('0', hexLength) + tail;
        var signed = pdf.Concat(Encoding.ASCII.GetBytes(text)).ToArray();
        // The signed bytes are the whole file with the '<', the hex digits and the '>' left out,
        // exactly the two byte ranges.
        var hex = Encoding.ASCII.GetBytes(Convert.ToHexString(Cms(signed[..contentsAt].Concat(signed[after..]).ToArray())));
        // The hex overwrites the zeros in place, so no offset moves.
        hex.CopyTo(signed, contentsAt + 1);
        return signed;
    }

    [Fact]
    public async Task TextToPdf_LaysTheTextOnAsManyPagesAsItNeeds_UnderItsTitle()
    {
        // Eighty distinct numbered lines, so any line dropped or repeated across a page break
        // shows in the joined text.
        var lines = Enumerable.Range(1, 80).Select(i => $"Line {i} of the text").ToArray();

        var pdf = Output(await Run("text-to-pdf", Array.Empty<string>(), ("text", string.Join("\n", lines)), ("title", "Quarterly Notes")));

        var pages = ReadPageTexts(pdf);
        // 80 lines of 15.4 points do not fit the 698 points between the A4 margins.
        Assert.Equal(2, pages.Count);
        // The title opens the first page and is followed directly by the first line.
        Assert.StartsWith("Quarterly Notes Line 1 of the text", pages[0]);
        // Joined, the pages must give the title and every line once, in order. At 80 × 15.4 = 1232
        // points, the text needs close to twice one page's room.
        Assert.Equal("Quarterly Notes " + string.Join(" ", lines), string.Join(" ", pages));

        // Without a title the header image still belongs to the first page alone (no operation passes one).
        var headed = await PdfEngine.PdfService.GeneratePdfFromTextAsync(string.Join("\n", lines), null, ImageFile("head.png", 60, 30, ImageFormat.Png));
        using var document = PdfDocument.Open(headed);
        // Counts are per page in order, so 1, 0 puts the header image on the first page and keeps
        // it off the second.
        Assert.Equal(new[] { 1, 0 }, document.GetPages().Select(p => p.GetImages().Count()));
    }

    [Fact]
    public async Task Watermark_StampsItsTextOnEveryPage_InItsSizeColourAngleAndOpacity()
    {
        // Two pages, each with its own text, so the mark is checked on every page.
        var input = WritePdf("in.pdf", new[] { "first page" }, new[] { "second page" });

        // The mark's letters are told apart below by their size of 40.
        var pdf = Output(await Run("watermark", new[] { input }, ("text", "SECRET"), ("size", 40d), ("opacity", 0.4d),
            ("direction", "Diagonal"), ("color", "#FF0000")));

        using var document = PdfDocument.Open(pdf);
        foreach (var page in document.GetPages())
        {
            var mark = page.Letters.Where(l => l.FontSize == 40).ToList();
            Assert.Equal("SECRET", string.Concat(mark.Select(l => l.Value)));
            // #FF0000 must give pure red, 1, 0, 0 in RGB.
            Assert.All(mark, l => Assert.Equal((1d, 0d, 0d), l.Color.ToRGBValues()));
            // The Diagonal direction turns each glyph by 45 degrees, to one decimal place.
            Assert.All(mark, l => Assert.Equal(45, l.GlyphRectangle.Rotation, 1));
            // The page's own text stays under the mark.
            Assert.Contains(page.Number == 1 ? "first page" : "second page", page.Text);
        }
        using var read = PdfSharpReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        foreach (var page in read.Pages)
        {
            var states = page.Resources.Elements.GetDictionary("/ExtGState")!;
            // Single requires the mark's graphics state to be the page's only one; its fill
            // opacity /ca must carry the 0.4 asked for, to three places.
            var state = states.Elements.Keys.Select(k => states.Elements.GetDictionary(k)!).Single();
            Assert.Equal(0.4, state.Elements.GetReal("/ca"), 3);
        }
    }

    [Fact]
    public async Task Watermark_DirectionsBeyondTheThreeAngles_AreDrawnLevel()
    {
        var input = WritePdf("in.pdf", new[] { "first page" });

        // Center names no angle, so the mark must be drawn level.
        var pdf = Output(await Run("watermark", new[] { input }, ("text", "LEVEL"), ("size", 40d), ("direction", "Center")));

        using var document = PdfDocument.Open(pdf);
        var mark = document.GetPage(1).Letters.Where(l => l.FontSize == 40).ToList();
        Assert.Equal("LEVEL", string.Concat(mark.Select(l => l.Value)));
        Assert.All(mark, l => Assert.Equal(0, l.GlyphRectangle.Rotation, 1));
    }

    [Fact]
    public async Task PageNumbers_BatesNumbersEveryPage_BottomRight()
    {
        var input = WritePdf("in.pdf", new[] { "one" }, new[] { "two" }, new[] { "three" });

        // Numbering starts at 7 and is padded to four digits after the prefix, so pages 1 to 3
        // read DOC-0007 to DOC-0009.
        var pdf = Output(await Run("page-numbers", new[] { input }, ("start", 7), ("batesPrefix", "DOC-"), ("batesDigits", 4)));

        using var document = PdfDocument.Open(pdf);
        Assert.Equal(new[] { "DOC-0007", "DOC-0008", "DOC-0009" }, document.GetPages().Select(page =>
        {
            // Exactly one word per page carries the prefix, so the number is stamped once.
            var number = Assert.Single(page.GetWords(), w => w.Text.StartsWith("DOC-"));
            // Right-aligned 36 points from the right edge, 36 points above the bottom.
            Assert.Equal(page.Width - 36, number.BoundingBox.Right, 1d);
            // Both position checks allow one point either way, since 1d is a tolerance and not a
            // count of decimal places.
            Assert.Equal(36, number.BoundingBox.Bottom, 1d);
            return number.Text;
        }));
    }

    [Fact]
    public async Task HeadersFooters_FillTheirSlotsOnEachPageFromTheStartPage()
    {
        var input = WritePdf("report.pdf", new[] { "cover" }, new[] { "body one" }, new[] { "body two" });

        // The {filename} placeholder becomes the input's name without its extension, and {page}
        // and {total} become the page's number and the page count. The hl text is expected at the
        // top left and the fc text centred at the bottom, in Times-Bold at 10 points from page 2
        // on.
        var pdf = Output(await Run("headers-footers", new[] { input }, ("hl", "{filename}"), ("fc", "Page {page} of {total}"),
            ("font", "Times-Bold"), ("size", 10d), ("startPage", 2)));

        using var document = PdfDocument.Open(pdf);
        var pages = document.GetPages().ToList();
        // Page 1 comes before the start page, so it gets no header.
        Assert.DoesNotContain("report", pages[0].Text);
        foreach (var page in pages.Skip(1))
        {
            var header = page.GetWords().First(w => w.Text == "report");
            // Top left means within 72 points of the top and left edges.
            Assert.True(header.BoundingBox.Bottom > page.Height - 72 && header.BoundingBox.Left < 72, "header top left");
            // Pages still count from the start of the file, so the second page reads Page 2 of 3,
            // not Page 1 of 2.
            Assert.Contains($"Page {page.Number} of 3", page.Text);
            var footer = page.Letters.Where(l => l.GlyphRectangle.Bottom < 72).ToList();
            // The footer counts as centred when the midpoint of its leftmost and rightmost glyph
            // edges lies within a point of half the page width.
            Assert.Equal(page.Width / 2, (footer.Min(l => l.GlyphRectangle.Left) + footer.Max(l => l.GlyphRectangle.Right)) / 2, 1d);
            Assert.All(footer, l => Assert.Equal("Times-Bold", l.FontName));
        }
    }

    [Fact]
    public async Task ImageToPdf_FitsTheImageInsideTheMarginsOfTheChosenPage()
    {
        var image = ImageFile("wide.png", 2000, 1000, ImageFormat.Png);

        // Letter is 612 × 792 points, so landscape makes it 792 wide and 612 tall.
        var pdf = Output(await Run("image-to-pdf", new[] { image }, ("pageSize", "Letter"), ("orientation", "Landscape"), ("margin", "Large")));

        using var document = PdfDocument.Open(pdf);
        var page = Assert.Single(document.GetPages());
        Assert.Equal((792d, 612d), (page.Width, page.Height));
        var placed = Assert.Single(page.GetImages());
        // The samples keep the image's pixel size; only the drawn size changes.
        Assert.Equal((2000, 1000), (placed.WidthInSamples, placed.HeightInSamples));
        // 2000 × 1000 shrinks to the 648 points between the 72-point margins and is centred.
        Assert.Equal(72, placed.Bounds.Left, 0.01);
        Assert.Equal(648, placed.Bounds.Width, 0.01);
        // The 2 : 1 image is limited by width: 648 wide makes it 324 tall, inside the 468 points
        // of height left, and it is centred at 612 / 2 = 306.
        Assert.Equal(306, placed.Bounds.Centroid.Y, 0.01);
    }

    [Fact]
    public async Task ScanToPdf_MakesOnePagePerImage_InTheirOrder()
    {
        var images = new[]
        {
            ImageFile("1.jpg", 300, 400, ImageFormat.Jpeg),
            ImageFile("2.png", 500, 300, ImageFormat.Png),
            // A TIFF, as scanners write, is one of the image types the catalog takes.
            ImageFile("3.tif", 200, 200, ImageFormat.Tiff)
        };

        // Each page is A4 with no margin, whatever the shape of its image.
        var pdf = Output(await Run("scan-to-pdf", images, ("pageSize", "A4"), ("margin", "None")));

        using var document = PdfDocument.Open(pdf);
        // The sample sizes must come back in the order the files were given, one image per page.
        Assert.Equal(new[] { (300, 400), (500, 300), (200, 200) }, document.GetPages().Select(page =>
        {
            var image = Assert.Single(page.GetImages());
            // Every page is portrait A4 in points, 595 × 842, even for the wide second image.
            Assert.Equal((595d, 842d), (page.Width, page.Height));
            return (image.WidthInSamples, image.HeightInSamples);
        }));
    }

    [Fact]
    public async Task Sign_PlacesTheSignatureImageOnItsPage_AtTheAskedPlaceAndWidth()
    {
        var input = WritePdf("contract.pdf", new[] { "terms" }, new[] { "signatures" });
        var signature = ImageFile("signature.png", 200, 100, ImageFormat.Png);

        // The x, y and w values act as percentages of the page: x 50 and y 85 give the image's
        // centre, and w 25 its width.
        var pdf = Output(await Run("sign", new[] { input }, ("image", signature), ("page", 2), ("x", 50d), ("y", 85d), ("w", 25d)));

        using var document = PdfDocument.Open(pdf);
        // The first page is left without any image.
        Assert.Empty(document.GetPage(1).GetImages());
        var page = document.GetPage(2);
        var placed = Assert.Single(page.GetImages()).Bounds;
        // A quarter of the page wide, centred at half the width and 85 % down the page.
        Assert.Equal(page.Width / 4, placed.Width, 0.01);
        // The height keeps the 200 × 100 picture's 2 : 1 shape, so a quarter of the width halved
        // is an eighth.
        Assert.Equal(page.Width / 8, placed.Height, 0.01);
        Assert.Equal(page.Width / 2, placed.Centroid.X, 0.01);
        // PDF y runs up from the bottom, so 85 % down the page is 15 % of the height above it.
        Assert.Equal(page.Height * 0.15, placed.Centroid.Y, 0.01);
        // The page's own text remains under the image.
        Assert.Contains("signatures", page.Text);
    }

    [Fact]
    public async Task RemoveBlankPages_DropsTheEmptyPage_AndKeepsTheOthers()
    {
        var pdf = Output(await Run("remove-blank-pages", new[] { MixedPdf() }));

        // Page 2 of MixedPdf has no content and is dropped; pages 1 and 3 keep their text, in
        // order.
        Assert.Equal(new[] { "hello world", "third page" }, ReadPageTexts(pdf));
        using var document = PdfDocument.Open(pdf);
        // The image on page 1 survives, so the kept page is whole.
        Assert.Single(document.GetPage(1).GetImages());
    }

    [Fact]
    public async Task Resize_GivesTheNewSize_WithTheContentFittedInside()
    {
        // Fit scales by the smaller of 300 / 595 and 400 / 842; the height's factor wins, at about
        // 0.4751.
        var pdf = Output(await Run("resize", new[] { MixedPdf() }, ("width", 300d), ("height", 400d), ("scaling", "Fit")));

        using var document = PdfDocument.Open(pdf);
        Assert.All(document.GetPages(), page => Assert.Equal((300d, 400d), (page.Width, page.Height)));
        var first = document.GetPage(1);
        // A4 shrinks by 400 / 842 to fit the height and is centred across the width.
        var scale = 400 / 842d;
        var image = Assert.Single(first.GetImages()).Bounds;
        Assert.Equal(200 * scale, image.Width, 0.01);
        // The shrunk page is 595 × 0.4751 ≈ 282.7 points wide, leaving (300 − 282.7) / 2 ≈ 8.7 on
        // each side. The image's left edge at 300 therefore moves to 8.7 + 300 × 0.4751 ≈ 151.2.
        Assert.Equal((300 - 595 * scale) / 2 + 300 * scale, image.Left, 0.01);
        Assert.Equal("hello world", string.Join(" ", first.GetWords().Select(w => w.Text)));
        // Every letter must stay inside the 300 × 400 page.
        Assert.All(first.Letters, l => Assert.InRange(l.GlyphRectangle.Right, 0, 300));
        Assert.All(first.Letters, l => Assert.InRange(l.GlyphRectangle.Top, 0, 400));
        // Text shrinks by the same factor, so 12 points become about 5.70.
        Assert.All(first.Letters, l => Assert.Equal(12 * scale, l.PointSize, 0.01));
    }

    [Fact]
    public async Task Resize_Fill_ScalesTheContentToCoverTheNewPage()
    {
        // Fill takes the larger factor, 300 / 595 ≈ 0.5042, so 12-point letters become about 6.05
        // points and the 842-point height grows to about 424.5.
        var pdf = Output(await Run("resize", new[] { MixedPdf() }, ("width", 300d), ("height", 400d), ("scaling", "Fill")));

        using var document = PdfDocument.Open(pdf);
        // A4 shrinks by 300 / 595, so its width covers the page and its height overflows it.
        Assert.All(document.GetPage(1).Letters, l => Assert.Equal(12 * 300 / 595d, l.PointSize, 0.01));
    }

    [Fact]
    public async Task DetectPageOrientations_SuggestsTurningALandscapeScan_NotAPortraitTextPage()
    {
        var builder = new PdfDocumentBuilder();
        // A landscape A4 page, 842 × 595, that holds only a JPEG of the same size and no text.
        var scan = builder.AddPage(PageSize.A4, isPortrait: false);
        scan.AddJpeg(File.ReadAllBytes(ImageFile("scan.jpg", 842, 595, ImageFormat.Jpeg)), new PdfRectangle(0, 0, 842, 595));
        builder.AddPage(PageSize.A4).AddText("typed page", 12, new PdfPoint(72, 770), builder.AddStandard14Font(Standard14Font.Helvetica));
        var path = Path.Combine(TempDir, "scans.pdf");
        File.WriteAllBytes(path, builder.Build());
        // The stream must stay open while the service reads it through the FormFile wrapper, so
        // await using keeps it alive past the call.
        await using var stream = File.OpenRead(path);

        var pages = await PdfEngine.PdfService.DetectPageOrientationsAsync(new Microsoft.AspNetCore.Http.FormFile(stream, 0, stream.Length, "file", "scans.pdf"));

        // The image page must come back as scanned with a 90-degree turn suggested, and the typed
        // page as neither.
        Assert.Equal(new[] { (1, true, 90), (2, false, 0) }, pages.Select(p => (p.Page, p.IsScanned, p.SuggestedRotation)));
    }

    [Fact]
    public async Task ValidateSignature_ReportsEachFile_ForOneFileOrABatch()
    {
        var unsigned = WritePdf("unsigned.pdf", new[] { "no signature here" });
        var signed = Path.Combine(TempDir, "signed.pdf");
        // The signed copy is the unsigned file with a signature appended, whose certificate
        // carries the signer's name as its common name.
        File.WriteAllBytes(signed, SignWithNewCertificate(File.ReadAllBytes(unsigned), "Ada Lovelace"));

        var single = await Run("validate-signature", new[] { signed });
        // The batch puts the unsigned file first, so it covers one file with no signatures and one
        // with a single signature.
        var batch = await Run("validate-signature", new[] { unsigned, signed });

        var report = string.Join(" ", ReadPageTexts(Output(single)));
        Assert.Contains("Ada Lovelace", report);
        Assert.Contains("signed.pdf", report);
        // The run's message counts the signatures and the intact ones across the batch.
        Assert.Contains("1 signature(s), 1 cryptographically intact", batch.Message);
        var batchReport = string.Join(" ", ReadPageTexts(Output(batch)));
        Assert.Contains("Batch summary — 2 documents", batchReport);
        Assert.Contains("no signatures", batchReport);
        // The self-signed certificate is made fresh by the test, so its signature counts as intact
        // but 0 signatures count as trusted.
        Assert.Contains("1 signature, 1 intact, 0 trusted", batchReport);
    }

    [Fact]
    public async Task ValidateSignature_BuildsTheChainFromTheCertificatesTheSignatureCarries()
    {
        // A root and an intermediate authority that no store on this machine holds, only the signature.
        X509Certificate2 Authority(string name, X509Certificate2? parent)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Basic constraints mark each certificate as an authority, and KeyCertSign lets it
            // issue certificates, as an X.509 chain needs of every issuer.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            return parent == null
                ? request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(2))
                : request.Create(parent, parent.NotBefore, parent.NotAfter, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
        }
        using var root = Authority("Test Root", null);
        using var intermediate = Authority("Test Intermediate", root);
        var signed = Path.Combine(TempDir, "signed.pdf");
        // The intermediate is passed first, so it issues the signer's certificate, and both
        // authorities travel in the signature.
        File.WriteAllBytes(signed, SignWithNewCertificate(File.ReadAllBytes(WritePdf("unsigned.pdf", new[] { "signed below" })), "Ada Lovelace", intermediate, root));

        var report = string.Join(" ", ReadPageTexts(Output(await Run("validate-signature", new[] { signed }))));

        // The chain reaches the root, which this machine does not trust, instead of stopping at the
        // signer's issuer ("unable to get local issuer certificate").
        Assert.Contains("Detail: self-signed certificate in certificate chain", report);
    }

    [Fact]
    public async Task Analyze_ReportsWhatThePdfHolds()
    {
        var input = MixedPdf();

        var result = await Run("analyze", new[] { input });

        Assert.True(result.Success, result.Message);
        var report = result.TextData!;
        // The report aligns its values in columns, so each check includes the padding spaces.
        Assert.Contains("Pages:       3", report);
        Assert.Contains("Image only:        False", report);
        Assert.Contains("Embedded fonts:    False", report);
        Assert.Contains("Transparency:      False", report);
        Assert.Contains("Has annotations:   False", report);
        // An unencrypted file has no password and grants every permission.
        Assert.Contains("Open password:     False", report);
        Assert.Contains("Permissions: Open, Print, High Quality Print, Edit, Copy", report);
        // Colour spaces: the rectangle's RGB fill and the RGB image are RGB; the rectangle's
        // stroke and the fill and stroke of the four text runs (PdfPig shows each word with its
        // own operator) stay in the default grey.
        using var document = new Datalogics.PDFL.Document(input);
        // AnalyzeColorSpace is a member of the Datalogics-backed service, so the engine's service
        // is cast to that type and given a document opened with that library.
        var spaces = ((PdfRestService.Services.DatalogicsPdfService)PdfEngine.PdfService).AnalyzeColorSpace(document);
        // Other is 9: the rectangle's stroke plus a fill and a stroke for each of the four text
        // runs, 1 + 4 × 2.
        Assert.Equal((2, 0, 9), (spaces.RgbCount, spaces.CmykCount, spaces.OtherCount));

        // A PDF/X output intent, one entry of the catalog's OutputIntents array (the report shows no claims).
        using (var pdf = PdfSharpReader.Open(input, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            var intent = new PdfSharp.Pdf.PdfDictionary(pdf);
            intent.Elements.SetName("/S", "/GTS_PDFX");
            // The intent dictionary holds only /S /GTS_PDFX and becomes the catalog's one-entry
            // /OutputIntents array. The modified copy is saved under a new name, so the mixed
            // input stays as it was.
            pdf.Internals.Catalog.Elements["/OutputIntents"] = new PdfSharp.Pdf.PdfArray(pdf, intent);
            pdf.Save(Path.Combine(TempDir, "pdfx.pdf"));
        }
        var analysis = await PdfEngine.PdfService.AnalyzePdfAsync(new PdfRestService.Models.AnalyzePdfRequest { File = LocalFile.ToFormFile(Path.Combine(TempDir, "pdfx.pdf")) });
        // The PDF/X claim must be reported from that output intent alone.
        Assert.True(analysis.PdfxClaim);
    }

    [Fact]
    public async Task ExtractImages_GivesBackEachImageOfThePages_AsImageFiles()
    {
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        // Both images are placed at their pixel size in points: a 120 × 80 PNG and a 64 × 48 JPEG.
        page.AddPng(File.ReadAllBytes(ImageFile("a.png", 120, 80, ImageFormat.Png)), new PdfRectangle(50, 50, 170, 130));
        page.AddJpeg(File.ReadAllBytes(ImageFile("b.jpg", 64, 48, ImageFormat.Jpeg)), new PdfRectangle(300, 300, 364, 348));
        var input = Path.Combine(TempDir, "pictures.pdf");
        File.WriteAllBytes(input, builder.Build());

        var zip = Output(await Run("extract-images", new[] { input }));

        using var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip));
        // Entries are sorted by name so the order checked does not depend on how the zip was
        // written.
        var sizes = archive.Entries.OrderBy(e => e.Name).Select(entry =>
        {
            using var image = System.Drawing.Image.FromStream(entry.Open());
            // The PNG's blue top-left quarter comes back in place.
            if (image.Width == 120)
                Assert.Equal(System.Drawing.Color.Blue.ToArgb(), ((Bitmap)image).GetPixel(10, 10).ToArgb());
            return (entry.Name, image.Width, image.Height);
        });
        // Both come back as PNG files named after the input, with the page and the image's number;
        // the JPEG too is written as PNG.
        Assert.Equal(new[] { ("pictures-images_p1_img1.png", 120, 80), ("pictures-images_p1_img2.png", 64, 48) }, sizes);

        // Two engine calls of one name each keep their own zip, though the catalog reads its zip at once.
        var onePicture = new PdfDocumentBuilder();
        onePicture.AddPage(PageSize.A4).AddPng(File.ReadAllBytes(ImageFile("c.png", 30, 20, ImageFormat.Png)), new PdfRectangle(50, 50, 80, 70));
        // The two calls share the OutputFileName images.zip. The first call's FilePath must still
        // hold its own two entries after the second call writes its one-picture zip.
        var first = await PdfEngine.PdfService.ExtractImagesAsync(new PdfRestService.Models.ExtractImagesRequest { File = LocalFile.FromBytes(File.ReadAllBytes(input), "pictures.pdf"), OutputFileName = "images.zip" });
        await PdfEngine.PdfService.ExtractImagesAsync(new PdfRestService.Models.ExtractImagesRequest { File = LocalFile.FromBytes(onePicture.Build(), "one.pdf"), OutputFileName = "images.zip" });
        using (var firstZip = System.IO.Compression.ZipFile.OpenRead(first.FilePath)) Assert.Equal(2, firstZip.Entries.Count);
    }

    [Fact]
    public async Task Jobs_RefuseInputTheyCannotUse()
    {
        var input = WritePdf("one.pdf", new[] { "only page" });
        var notAnImage = Path.Combine(TempDir, "notes.png");
        File.WriteAllText(notAnImage, "plain text, not a picture");

        // Page 2 is asked of a one-page file.
        var sign = await Run("sign", new[] { input }, ("image", ImageFile("s.png", 20, 10, ImageFormat.Png)), ("page", 2));
        // A text file with a .png name, so the extension alone must not make it count as an image.
        var image = await Run("image-to-pdf", new[] { notAnImage });
        // A PDF with text and no images.
        var extract = await Run("extract-images", new[] { input });

        Assert.False(sign.Success);
        Assert.Equal("Invalid page number. The document has 1 page(s).", sign.Message);
        Assert.False(image.Success);
        Assert.Contains("cannot be read", image.Message);
        Assert.False(extract.Success);
        // The message names the range of pages searched, here 1-1 for the only page.
        Assert.StartsWith("No embedded images were found in pages 1-1.", extract.Message);
    }
}
