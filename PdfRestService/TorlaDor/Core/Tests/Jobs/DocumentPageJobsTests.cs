/*
 * Run each page, metadata, security and optimisation job on small PDFs written by the base class,
 * either by catalog id through Run or by calling the IPdfService methods directly. Each result is
 * checked by reading it back with PdfPig, the Datalogics Document or a zip reader. Protected files
 * produced by one job are saved to the temp folder so that later jobs, such as unlock and rotate,
 * can take them as input paths. NeedsPassword tells whether PdfPig refuses a file for lack of a
 * password. UncompressedPdf rewrites a file with its streams unfiltered so that compression has
 * something to shrink.
 */
using System.IO.Compression;
using System.Text;
using Document = Datalogics.PDFL.Document;
using PdfRestService.Models;
using PdfRestService.Services;
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using PigDocument = UglyToad.PdfPig.PdfDocument;
using PigOptions = UglyToad.PdfPig.ParsingOptions;

namespace TorlaDor.Core.Tests.Jobs;

/// <summary>
/// The page, metadata, security and optimisation jobs, run from the desktop catalog through the
/// engine (and the engine calls no operation reaches), on PDFs written by the test.
/// </summary>
[Collection("DatalogicsSerialTests")]
public class DocumentPageJobsTests : DatalogicsTestBase
{
    /// <summary>
    /// The engine service, used for calls that no catalog operation reaches.
    /// </summary>
    private static IPdfService Pdf => PdfEngine.PdfService;

    /// <summary>A PDF whose pages read "one", "two", "three".</summary>
    private string ThreePages(string name = "in.pdf") => WritePdf(name, new[] { "one" }, new[] { "two" }, new[] { "three" });

    private string Save(byte[] bytes, string name)
    {
        var path = Path.Combine(TempDir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static bool NeedsPassword(byte[] pdf)
    {
        // A file that opens returns false. Only an exception whose message mentions a password
        // counts as protected, so any other parse failure still fails the test.
        try { PigDocument.Open(pdf).Dispose(); return false; }
        catch (Exception ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase)) { return true; }
    }

    [Fact]
    public async Task Merge_PutsThePagesOfEveryInputInOrder()
    {
        // Run also accepts several input paths, and merge keeps them in the order given.
        var result = await Run("merge", new[] { ThreePages("a.pdf"), WritePdf("b.pdf", new[] { "four" }) });

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "one", "two", "three", "four" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task Split_GivesOneFilePerRangeGroup_OrOneCombinedFile()
    {
        var input = ThreePages();

        // Ranges are separated by semicolons, and each group becomes its own file named after its
        // range. With single set, the groups are joined into one file in the order listed.
        var parts = await Run("split", input, ("ranges", "3;1-2"));
        var combined = await Run("split", input, ("ranges", "3;1-2"), ("single", true));

        Assert.True(parts.Success, parts.Message);
        Assert.Equal(new[] { "pages_3.pdf", "pages_1-2.pdf" }, parts.Files!.Select(f => f.FileName));
        Assert.Equal(new[] { "three" }, ReadPageTexts(parts.Files![0].Bytes));
        Assert.Equal(new[] { "one", "two" }, ReadPageTexts(parts.Files![1].Bytes));
        Assert.True(combined.Success, combined.Message);
        Assert.Equal(new[] { "three", "one", "two" }, ReadPageTexts(combined.Bytes!));
    }

    [Fact]
    public async Task ExtractPages_KeepsTheChosenPagesInDocumentOrder()
    {
        // Unlike reorganize, extraction keeps document order, so asking for 3,1 gives one then
        // three.
        var result = await Run("extract-pages", ThreePages(), ("pages", "3,1"));

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "one", "three" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task RemovePages_DropsTheChosenPages()
    {
        var result = await Run("remove-pages", ThreePages(), ("pages", "2"));

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "one", "three" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task Reorganize_PutsThePagesInTheNewOrder()
    {
        var result = await Run("reorganize", ThreePages(), ("order", "3,1,2"));

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "three", "one", "two" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task Reorganize_AsPageManagerApplies_LeavesPagesOutAndRotatesEach()
    {
        // The Page Manager sends only the kept pages, 0-based, in display order, each with its rotation.
        var request = new ReorganizePdfRequest
        {
            File = LocalFile.ToFormFile(ThreePages()),
            OutputFileName = "edited.pdf",
            PagesInfo = new List<PageInfo> { new() { PageIndex = 2, RotationAngle = 90 }, new() { PageIndex = 0, RotationAngle = 0 } }
        };

        // PageIndex 2 is the page reading three, placed first and turned 90 degrees. Page two is
        // left out because no entry names it.
        var response = await Pdf.ReorganizePdfAsync(request);

        Assert.True(response.Success, response.Message);
        using var doc = PigDocument.Open(response.FileContent!);
        Assert.Equal(new[] { "three", "one" }, doc.GetPages().Select(p => p.Text));
        Assert.Equal(new[] { 90, 0 }, doc.GetPages().Select(p => p.Rotation.Value));
    }

    [Fact]
    public async Task Rotate_TurnsTheChosenPages_OrAllWhenNoneAreChosen()
    {
        var input = ThreePages();

        // Both runs start from the same input path, so each result begins from unrotated pages.
        var some = await Run("rotate", input, ("angle", "90"), ("pages", "2"));
        var all = await Run("rotate", input, ("angle", "270"), ("pages", ""));

        Assert.True(some.Success, some.Message);
        using (var doc = PigDocument.Open(some.Bytes!))
            Assert.Equal(new[] { 0, 90, 0 }, doc.GetPages().Select(p => p.Rotation.Value));
        Assert.True(all.Success, all.Message);
        using (var doc = PigDocument.Open(all.Bytes!))
            Assert.All(doc.GetPages(), p => Assert.Equal(270, p.Rotation.Value));
    }

    [Fact]
    public async Task Clip_CropsOnePage_OrAll()
    {
        var input = ThreePages();

        // Clip takes x and y as the lower-left corner and w and h as the size in points, so 50,
        // 500, 200, 100 gives the crop box 50,500 to 250,600. The page number is 1-based.
        var one = await Run("clip", input, ("x", 50d), ("y", 500d), ("w", 200d), ("h", 100d), ("all", false), ("page", 2));
        var all = await Run("clip", input, ("x", 0d), ("y", 0d), ("w", 300d), ("h", 400d), ("all", true));

        Assert.True(one.Success, one.Message);
        using (var doc = PigDocument.Open(one.Bytes!))
        {
            var crop = doc.GetPage(2).CropBox.Bounds;
            Assert.Equal((50d, 500d, 250d, 600d), (crop.Left, crop.Bottom, crop.Right, crop.Top));
            // Page 1 stays 595 points wide, so the crop reached only page 2.
            Assert.Equal(595d, doc.GetPage(1).Width, 0);
        }
        Assert.True(all.Success, all.Message);
        using (var doc = PigDocument.Open(all.Bytes!))
            Assert.All(doc.GetPages(), p => Assert.Equal((300d, 400d), (p.Width, p.Height)));
    }

    [Fact]
    public async Task EditMetadata_FieldsReadBackThroughTheEngine()
    {
        var result = await Run("edit-metadata", ThreePages(), ("title", "Annual report"), ("author", "Jane Roe"),
            ("subject", "Figures"), ("keywords", "money, year"), ("creator", "Writer 7"), ("producer", "Press 2"));

        // The metadata is read back through the engine's own reader rather than PdfPig, so writer
        // and reader must agree on where each field is stored.
        var read = await Pdf.ReadPdfMetadataAsync(new PdfMetadataRequest { File = LocalFile.FromBytes(result.Bytes!, "meta.pdf") });

        Assert.True(result.Success, result.Message);
        Assert.True(read.Success, read.Message);
        Assert.Equal(("Annual report", "Jane Roe", "Figures", "money, year", "Writer 7", "Press 2"),
            (read.Title, read.Author, read.Subject, read.Keywords, read.Creator, read.Producer));
        // Editing the metadata must leave the page text intact.
        Assert.Equal(new[] { "one", "two", "three" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task Protect_NeedsTheUserPasswordToOpen()
    {
        // The enc parameter chooses the encryption, here AES with 256-bit keys.
        var result = await Run("protect", ThreePages(), ("owner", "owner-pw"), ("user", "open-pw"), ("enc", "AES256"));

        Assert.True(result.Success, result.Message);
        Assert.True(NeedsPassword(result.Bytes!));
        using var doc = PigDocument.Open(result.Bytes!, new PigOptions { Password = "open-pw" });
        Assert.Equal(new[] { "one", "two", "three" }, doc.GetPages().Select(p => p.Text));
    }

    [Fact]
    public async Task Unlock_WithTheOwnerPassword_GivesAFileThatOpensFreely_AndRefusesAWrongOne()
    {
        var protectedPdf = await Run("protect", ThreePages(), ("owner", "owner-pw"), ("user", "open-pw"), ("enc", "RC4_128"));
        Assert.True(protectedPdf.Success, protectedPdf.Message);
        var path = Save(protectedPdf.Bytes!, "locked.pdf");

        var wrong = await Run("unlock", path, ("password", "guess"));
        var unlocked = await Run("unlock", path, ("password", "owner-pw"));

        // The input really did need a password, so a freely opening result shows the protection
        // was removed.
        Assert.True(NeedsPassword(protectedPdf.Bytes!));
        Assert.False(wrong.Success);
        Assert.Contains("incorrect", wrong.Message);
        Assert.True(unlocked.Success, unlocked.Message);
        Assert.False(NeedsPassword(unlocked.Bytes!));
        Assert.Equal(new[] { "one", "two", "three" }, ReadPageTexts(unlocked.Bytes!));

        // The open password, where it grants changes, unlocks the file as well.
        var editable = await Run("protect", ThreePages("editable.pdf"), ("owner", "owner-pw"), ("user", "open-pw"), ("modify", true));
        // The guessed owner password fails, so success here comes from the open parameter.
        var byOpenPassword = await Run("unlock", Save(editable.Bytes!, "editable-locked.pdf"), ("password", "guess"), ("open", "open-pw"));
        Assert.True(byOpenPassword.Success, byOpenPassword.Message);
        Assert.False(NeedsPassword(byOpenPassword.Bytes!));
    }

    [Fact]
    public async Task Repair_RebuildsADamagedCrossReferenceTable()
    {
        // startxref points into the header: PDFsharp cannot find the table, qpdf rebuilds it.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(ThreePages()));
        // Latin-1 maps each byte to one character and back, so everything except the startxref
        // offset survives the round trip unchanged.
        var damaged = System.Text.RegularExpressions.Regex.Replace(text, @"startxref\s+\d+", "startxref\n12");

        var result = await Run("repair", Save(Encoding.Latin1.GetBytes(damaged), "damaged.pdf"));

        Assert.True(result.Success, result.Message);
        Assert.Equal(new[] { "one", "two", "three" }, ReadPageTexts(result.Bytes!));
    }

    [Theory]
    [InlineData("Light")]
    [InlineData("Default")]
    [InlineData("Extreme")]
    public async Task Compress_WritesAnUncompressedFileSmaller(string level)
    {
        // Three pages of thirty repeated lines each give content full of repetition, which
        // compression can shrink well below half the size.
        var input = UncompressedPdf(Enumerable.Range(1, 3).Select(n => Enumerable.Repeat($"Line of page {n} that repeats", 30).ToArray()).ToArray());

        var result = await Run("compress", input, ("level", level));

        Assert.True(result.Success, result.Message);
        // Every level must at least halve the file. When it does not, the message shows both
        // sizes.
        Assert.True(result.Bytes!.Length < new FileInfo(input).Length / 2, $"{result.Bytes.Length} of {new FileInfo(input).Length} bytes");
        // Every page must read the same as in the input.
        Assert.Equal(ReadPageTexts(File.ReadAllBytes(input)), ReadPageTexts(result.Bytes));
    }

    [Fact]
    public async Task Linearize_WritesALinearizedFile()
    {
        var result = await Run("linearize", ThreePages());

        Assert.True(result.Success, result.Message);
        // The Datalogics Document reports whether the saved file is linearized.
        using var doc = new Document(new MemoryStream(result.Bytes!));
        Assert.True(doc.IsLinearized);
        Assert.Equal(new[] { "one", "two", "three" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task ConvertToPdf_ResavesThePdf()
    {
        var response = await Pdf.ConvertToPdfAsync(new ConvertToPdfRequest { File = LocalFile.ToFormFile(ThreePages()), OutputFileName = "out.pdf" });

        Assert.True(response.Success, response.Message);
        Assert.Equal(new[] { "one", "two", "three" }, ReadPageTexts(response.FileContent!));
    }

    [Fact]
    public async Task PageCountAndVersion_AreReadFromTheFile()
    {
        var input = ThreePages();
        var request = new VersionFromPDFRequest { File = LocalFile.ToFormFile(input) };
        using var pig = PigDocument.Open(File.ReadAllBytes(input));
        // The version is formatted with one decimal in the invariant culture, so 1.7 reads "1.7"
        // in any locale rather than "1,7".
        var expected = pig.Version.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        Assert.Equal(3, await Pdf.GetPdfPageCountAsync(LocalFile.ToFormFile(input)));
        // The Datalogics class's own GetPdfVersionAsync returns the version in a response's
        // Message, while the IPdfService method returns the string itself. Both must match.
        Assert.Equal(expected, (await ((DatalogicsPdfService)Pdf).GetPdfVersionAsync(request)).Message);
        Assert.Equal(expected, await Pdf.GetPdfVersionAsync(new VersionFromPDFRequest { File = LocalFile.ToFormFile(input) }));
    }

    [Fact]
    public async Task Permissions_OfAProtectedFile_AreThoseItWasProtectedWith()
    {
        // No user password: the file opens without one, restricted to what the owner granted.
        var protectedPdf = await Run("protect", ThreePages(), ("owner", "owner-pw"), ("enc", "RC4_128"), ("print", true), ("copy", false), ("modify", false));

        // Printing was granted and high-quality printing was not asked for, so the latter reads
        // false along with copy and modify.
        var permissions = await Pdf.GetPdfPermissionsAsync(LocalFile.FromBytes(protectedPdf.Bytes!, "protected.pdf"));

        Assert.True(permissions.Success, permissions.Message);
        Assert.True(permissions.HasPermissionsSet);
        Assert.Equal((true, false, false, false), (permissions.AllowPrinting, permissions.AllowHighQualityPrinting, permissions.AllowCopy, permissions.AllowModification));
    }

    [Fact]
    public void ZipFiles_PacksEachFileUnderItsName()
    {
        var files = new Dictionary<string, byte[]> { ["a.txt"] = Encoding.UTF8.GetBytes("alpha"), ["b/c.txt"] = Encoding.UTF8.GetBytes("charlie") };

        // Dictionary keys become the entries' full names, folder part included, as with b/.
        var response = Pdf.ZipFiles(files);

        Assert.True(response.Success, response.Message);
        using var zip = new ZipArchive(new MemoryStream(response.FileContent!));
        Assert.Equal(files.Keys, zip.Entries.Select(e => e.FullName));
        Assert.Equal("charlie", new StreamReader(zip.GetEntry("b/c.txt")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task TocConfigurationStore_SavesListsGetsAndDeletesPerOwner()
    {
        // A unique owner keeps this test's configurations apart from any others in the store.
        var owner = "owner-" + Guid.NewGuid().ToString("N");

        await Pdf.SaveTocConfigurationAsync(new TocConfiguration { Name = "Chapters" }, owner);

        Assert.Equal(new[] { "Chapters" }, await Pdf.GetTocConfigurationsAsync(owner));
        // A different owner sees nothing, so configurations are kept per owner.
        Assert.Empty(await Pdf.GetTocConfigurationsAsync(owner + "-other"));
        Assert.Equal("Chapters", (await Pdf.GetTocConfigurationAsync("Chapters", owner)).Name);
        Assert.True(await Pdf.DeleteTocConfigurationAsync("Chapters", owner));
        // Deleting a second time is not an error; the call just reports false.
        Assert.False(await Pdf.DeleteTocConfigurationAsync("Chapters", owner));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Pdf.GetTocConfigurationAsync("Chapters", owner));
    }

    [Fact]
    public async Task PageJobs_RefuseAPagePastTheEnd()
    {
        var input = ThreePages();

        // Each job is given a page beyond the three-page input, either alone, inside a list or
        // inside a range. The message names the bad page or range.
        var extract = await Run("extract-pages", input, ("pages", "2,9"));
        var remove = await Run("remove-pages", input, ("pages", "4"));
        var split = await Run("split", input, ("ranges", "2-5"));
        // Clip on page 7 reports the page as out of range.
        var clip = await Run("clip", input, ("w", 100d), ("h", 100d), ("all", false), ("page", 7));

        Assert.False(extract.Success);
        Assert.Contains("Page 9 doesn't exist", extract.Message);
        Assert.False(remove.Success);
        Assert.Contains("Page 4 doesn't exist", remove.Message);
        Assert.False(split.Success);
        Assert.Contains("Invalid page range: 2-5", split.Message);
        Assert.False(clip.Success);
        Assert.Contains("out of range", clip.Message);
    }

    [Fact]
    public async Task PageJobs_RefuseAnEmptyPageList_OrAnEmptyResult()
    {
        var input = ThreePages();

        // Each empty page list is refused with a message for its job. Reorder with an empty order
        // fails, and removing every page is refused because the result would have no pages.
        var extract = await Run("extract-pages", input, ("pages", ""));
        var remove = await Run("remove-pages", input, ("pages", ""));
        var reorder = await Run("reorganize", input, ("order", ""));
        var removeAll = await Run("remove-pages", input, ("pages", "1-3"));

        Assert.Equal("No pages were specified to extract.", extract.Message);
        Assert.Equal("No pages were specified to remove.", remove.Message);
        Assert.False(reorder.Success);
        Assert.Contains("can't remove every page", removeAll.Message);
    }

    [Fact]
    public async Task ProtectedFile_WithoutItsPassword_IsRefused()
    {
        // No enc parameter is given, so protect picks its default encryption.
        var protectedPdf = await Run("protect", ThreePages(), ("owner", "owner-pw"), ("user", "open-pw"));
        var path = Save(protectedPdf.Bytes!, "locked.pdf");

        var userOnly = await Run("unlock", path, ("password", "open-pw"));
        var rotate = await Run("rotate", path, ("angle", "90"));

        // The user password opens the file but grants no right to change it: unlocking needs the owner's.
        Assert.False(userOnly.Success);
        // The page count gives -1 for a file it cannot open without its password, rather than
        // throwing.
        Assert.Equal(-1, await Pdf.GetPdfPageCountAsync(LocalFile.ToFormFile(path)));
        Assert.False(rotate.Success);
        Assert.Contains("password", rotate.Message, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes a PDF like <see cref="DatalogicsTestBase.WritePdf"/> whose streams are stored
    /// uncompressed (PDFsharp decodes them and writes them without a filter).
    /// </summary>
    private string UncompressedPdf(params string[][] pages)
    {
        // The file written by WritePdf is reopened for modification. TryUnfilter runs on every
        // object that is a dictionary with a stream, and the null checks skip all other objects.
        var path = WritePdf("compressed.pdf", pages);
        using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        pdf.Options.NoCompression = true;
        pdf.Options.CompressContentStreams = false;
        foreach (var item in pdf.Internals.GetAllObjects())
            (item as PdfSharp.Pdf.PdfDictionary)?.Stream?.TryUnfilter();
        // The result is saved under a new name, so the compressed original stays beside it in the
        // temp folder.
        var uncompressed = Path.Combine(TempDir, "uncompressed.pdf");
        pdf.Save(uncompressed);
        return uncompressed;
    }
}
