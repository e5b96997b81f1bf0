/*
 * Build small PDFs by writing text pages with the base class and then adding catalog and page
 * entries through PDFsharp: attachments, JavaScript, layers, annotations, AcroForm and XFA. Each
 * job is run either by its catalog id through Run or by calling the engine service directly, and
 * the result is read back with PdfPig, PDFsharp, a zip reader or XML. Stream and Indirect register
 * objects with the document so they get object numbers, and Dict turns any registered value into a
 * reference so the saved file points to it instead of copying it inline. On the PdfPig side, Entry
 * resolves references so assertions see the final value, and treats a PDF null as missing.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using PdfRestService.Models;
using PdfRestService.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using UglyToad.PdfPig.Tokens;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace TorlaDor.Core.Tests.Jobs;

/// <summary>
/// The jobs that walk and change a document's objects (attachments, open options, sanitizing,
/// TDM reservations, annotations, form and XFA data), run from the desktop catalog through the
/// engine, on PDFs the tests write with PdfPig and complete with PDFsharp.
/// </summary>
[Collection("DatalogicsSerialTests")]
public class DocumentObjectJobsTests : DatalogicsTestBase
{
    /// <summary>
    /// An XDP package with a template (a form1 subform holding an Applicant subform with a text
    /// field Surname and a check button Agreed) and a datasets packet giving both fields values.
    /// The conversion test expects the checkbox value 1 to become Yes.
    /// </summary>
    private const string XfaPacket =
        "<xdp:xdp xmlns:xdp=\"http://ns.adobe.com/xdp/\"><template xmlns=\"http://www.xfa.org/schema/xfa-template/3.3/\">" +
        "<subform name=\"form1\"><pageSet><pageArea><contentArea x=\"0.25in\" y=\"0.25in\" w=\"8in\" h=\"10in\"/></pageArea></pageSet>" +
        "<subform name=\"Applicant\"><field name=\"Surname\" x=\"1in\" y=\"1in\" w=\"3in\" h=\"0.3in\"><ui><textEdit/></ui></field>" +
        "<field name=\"Agreed\" x=\"1in\" y=\"2in\" w=\"0.3in\" h=\"0.3in\"><ui><checkButton/></ui></field></subform></subform></template>" +
        "<xfa:datasets xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\"><xfa:data><form1><Applicant><Surname>Lovelace</Surname>" +
        "<Agreed>1</Agreed></Applicant></form1></xfa:data></xfa:datasets></xdp:xdp>";

    /// <summary>A one-page PDF reading <paramref name="text"/>, completed by <paramref name="change"/> through PDFsharp.</summary>
    private string Pdf(string name, string text, Action<PdfSharp.Pdf.PdfDocument>? change = null)
    {
        // Without a change the PdfPig-written file is returned as is. With one, the file is opened
        // for modification and saved over the same path, so the returned path always names the
        // final file.
        var path = WritePdf(name, new[] { text });
        if (change == null)
            return path;
        using (var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
        {
            change(doc);
            doc.Save(path);
        }
        return path;
    }

    /// <summary>
    /// Adding the dictionary to the document's objects gives it an object number, which is what
    /// lets Dict and the name tree point at it by reference.
    /// </summary>
    private static PdfDictionary Indirect(PdfSharp.Pdf.PdfDocument doc, PdfDictionary dictionary)
    {
        doc.Internals.AddObject(dictionary);
        return dictionary;
    }

    private static PdfDictionary Stream(PdfSharp.Pdf.PdfDocument doc, string data, params (string Key, PdfItem Value)[] entries)
    {
        // Entries are set first, then CreateStream attaches the UTF-8 bytes as the content. The
        // stream is registered because a PDF stream can only be referenced indirectly.
        var stream = new PdfDictionary(doc);
        foreach (var (key, value) in entries)
            stream.Elements[key] = value;
        stream.CreateStream(Encoding.UTF8.GetBytes(data));
        return Indirect(doc, stream);
    }

    private static PdfDictionary Dict(PdfSharp.Pdf.PdfDocument doc, params (string Key, PdfItem Value)[] entries)
    {
        var dictionary = new PdfDictionary(doc);
        foreach (var (key, value) in entries)
            dictionary.Elements[key] = value is PdfObject { IsIndirect: true } o ? o.Reference! : value;
        return dictionary;
    }

    /// <summary>An EmbeddedFiles name tree holding <paramref name="fileName"/>, in a kid node as producers write it.</summary>
    private static void Attach(PdfSharp.Pdf.PdfDocument doc, string fileName, string content)
    {
        // The tree is built as a root whose /Kids points to one indirect leaf, and that leaf's
        // /Names array pairs the file name with its file specification. The extraction therefore
        // has to descend through /Kids to find the pair.
        var file = Stream(doc, content, ("/Type", new PdfName("/EmbeddedFile")));
        var spec = Dict(doc, ("/Type", new PdfName("/Filespec")), ("/F", new PdfString(fileName)), ("/EF", Dict(doc, ("/F", file))));
        // The leaf is registered so that /Kids can hold a reference to it.
        var leaf = Indirect(doc, Dict(doc, ("/Names", new PdfArray(doc, new PdfString(fileName), spec))));
        var tree = Dict(doc, ("/Kids", new PdfArray(doc, leaf.Reference!)));
        // This replaces any existing /Names dictionary, so Attach must run before other name trees
        // are added, as the sanitize test does before adding JavaScript.
        doc.Internals.Catalog.Elements["/Names"] = Dict(doc, ("/EmbeddedFiles", tree));
    }

    /// <summary>
    /// The AcroForm dictionary gets an empty /Fields array plus the XFA package as one stream, so
    /// the document has no AcroForm fields, only XFA.
    /// </summary>
    private static void AddXfa(PdfSharp.Pdf.PdfDocument doc) =>
        doc.Internals.Catalog.Elements["/AcroForm"] = Dict(doc, ("/Fields", new PdfArray(doc)), ("/XFA", Stream(doc, XfaPacket)));

    private static DictionaryToken Catalog(PigDocument doc) => doc.Structure.Catalog.CatalogDictionary;

    private static IToken? Entry(PigDocument doc, DictionaryToken dictionary, string key)
    {
        // A missing key gives null. References are followed until a direct object is reached, and
        // a PDF null counts as absent, so a removed entry reads null whichever way it was removed.
        var token = dictionary.TryGet(NameToken.Create(key), out IToken? value) ? value : null;
        while (token is IndirectReferenceToken reference)
            token = doc.Structure.GetObject(reference.Data).Data;
        return token is NullToken ? null : token;
    }

    [Fact]
    public async Task EmbedFile_AttachesTheFileWithItsBytes()
    {
        var input = Pdf("report.pdf", "Quarterly report");
        var attachment = Path.Combine(TempDir, "figures.csv");
        File.WriteAllText(attachment, "quarter,revenue\nQ1,1200\n");

        // Run passes extra parameters as key/value pairs. Here the attachment parameter is the
        // path of the file to embed.
        var result = await Run("embed-file", input, ("attachment", attachment));

        Assert.True(result.Success, result.Message);
        using var doc = PigDocument.Open(result.Bytes!);
        Assert.True(doc.Advanced.TryGetEmbeddedFiles(out var files));
        var file = Assert.Single(files);
        Assert.Equal("figures.csv", file.Name);
        Assert.Equal(File.ReadAllBytes(attachment), file.Bytes.ToArray());
        // Embedding must leave the page text unchanged.
        Assert.Equal(new[] { "Quarterly report" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task EmbedFiles_TwoAttachmentsOfOneName_AreBothEmbedded()
    {
        // The catalog embeds one file a run; a caller of the engine may send two of one name.
        var result = await PdfEngine.PdfService.AddEmbeddedFilesAsync(new AddEmbeddedFilesRequest
        {
            File = LocalFile.FromBytes(File.ReadAllBytes(WritePdf("report.pdf", new[] { "Quarterly report" })), "report.pdf"),
            EmbeddedFiles = new List<IFormFile> { LocalFile.FromBytes("first"u8.ToArray(), "notes.txt"), LocalFile.FromBytes("second"u8.ToArray(), "notes.txt") },
            OutputFileName = "o.pdf"
        });

        Assert.True(result.Success, result.Message);
        // Read as written: a reader that keys the name tree by name would show one of the two.
        using var pdf = PdfReader.Open(new MemoryStream(result.FileContent!), PdfDocumentOpenMode.Import);
        // The test reads the root /Names array of the EmbeddedFiles tree directly, so it expects
        // the engine to write the pairs flat in the root rather than in kid nodes.
        var names = pdf.Internals.Catalog.Elements.GetDictionary("/Names")!.Elements.GetDictionary("/EmbeddedFiles")!.Elements.GetArray("/Names")!;
        // The array alternates name and file specification, so entry 2i+1 is the i-th spec. With
        // two files the count is 4, so indices 1 and 3 are read, and each spec's /EF /F stream is
        // decoded to text.
        var contents = Enumerable.Range(0, names.Elements.Count / 2).Select(i => Encoding.UTF8.GetString(
            names.Elements.GetDictionary(2 * i + 1)!.Elements.GetDictionary("/EF")!.Elements.GetDictionary("/F")!.Stream.UnfilteredValue));
        // Sorting before the comparison means the order in which the engine writes the pairs does
        // not matter, only that both contents are present.
        Assert.Equal(new[] { "first", "second" }, contents.Order());
    }

    [Fact]
    public async Task ExtractAttachments_ZipsEachAttachedFileWithItsBytes()
    {
        var input = Pdf("with-attachment.pdf", "See attachment", doc => Attach(doc, "notes.txt", "remember the milk"));

        var result = await Run("extract-attachments", input);

        Assert.True(result.Success, result.Message);
        // The job returns a zip of the attachments. The single entry shows the file was found in
        // the kid node and named from its file specification.
        using var zip = new ZipArchive(new MemoryStream(result.Bytes!));
        var entry = Assert.Single(zip.Entries);
        Assert.Equal("notes.txt", entry.Name);
        Assert.Equal("remember the milk", new StreamReader(entry.Open()).ReadToEnd());
    }

    [Fact]
    public async Task OpenOptions_WritesPageModeLayoutAndViewerPreferences()
    {
        var input = Pdf("open.pdf", "Opening page");

        // The catalog values Outline and TwoPagesLeft must be translated into the PDF names
        // UseOutlines and TwoPageLeft, as the assertions below check.
        var result = await Run("open-options", input, ("view", "Outline"), ("layout", "TwoPagesLeft"),
            ("fit", true), ("center", true), ("hideToolbar", true));

        Assert.True(result.Success, result.Message);
        using var doc = PigDocument.Open(result.Bytes!);
        Assert.Equal("UseOutlines", (Entry(doc, Catalog(doc), "PageMode") as NameToken)?.Data);
        Assert.Equal("TwoPageLeft", (Entry(doc, Catalog(doc), "PageLayout") as NameToken)?.Data);
        var preferences = Assert.IsType<DictionaryToken>(Entry(doc, Catalog(doc), "ViewerPreferences"));
        foreach (var key in new[] { "FitWindow", "CenterWindow", "HideToolbar" })
            Assert.True((Entry(doc, preferences, key) as BooleanToken)?.Data, key);
        // A preference that was not asked for must be left out entirely. Written as false, it
        // would read back as a boolean token instead of null.
        Assert.Null(Entry(doc, preferences, "HideMenubar"));
    }

    [Fact]
    public async Task Sanitize_RemovesMetadataJavaScriptAttachmentsAndLayers()
    {
        // The input carries one of each thing that sanitize removes: the title and author in the
        // document information, an attachment, a document-level JavaScript name tree added beside
        // the EmbeddedFiles tree, and an empty optional-content properties entry.
        var input = Pdf("dirty.pdf", "Public text", doc =>
        {
            doc.Info.Title = "Secret title";
            doc.Info.Author = "Secret author";
            Attach(doc, "hidden.txt", "hidden");
            var names = (PdfDictionary)doc.Internals.Catalog.Elements["/Names"]!;
            var script = Dict(doc, ("/S", new PdfName("/JavaScript")), ("/JS", new PdfString("app.alert('hi')")));
            names.Elements["/JavaScript"] = Dict(doc, ("/Names", new PdfArray(doc, new PdfString("hello"), script)));
            doc.Internals.Catalog.Elements["/OCProperties"] = Dict(doc, ("/OCGs", new PdfArray(doc)));
        });

        var result = await Run("sanitize", input);

        Assert.True(result.Success, result.Message);
        // The message lists the kinds of content that were removed.
        Assert.Contains("document metadata, JavaScript, embedded files, optional-content layers", result.Message);
        using var doc = PigDocument.Open(result.Bytes!);
        Assert.Null(doc.Information.Title);
        Assert.Null(doc.Information.Author);
        Assert.Null(Entry(doc, Catalog(doc), "OCProperties"));
        Assert.Null(Entry(doc, Catalog(doc), "Metadata"));
        var names = Entry(doc, Catalog(doc), "Names") as DictionaryToken;
        // A missing /Names dictionary also passes, since removing the whole dictionary takes both
        // trees with it.
        Assert.Null(names == null ? null : Entry(doc, names, "JavaScript"));
        Assert.Null(names == null ? null : Entry(doc, names, "EmbeddedFiles"));
        // Sanitizing must leave the page content itself alone.
        Assert.Equal(new[] { "Public text" }, ReadPageTexts(result.Bytes!));
    }

    [Fact]
    public async Task Tdm_WritesTheReservationThatExtractReadsBack()
    {
        // A loopback policy address: the read-back refuses to fetch it, so nothing leaves the machine.
        const string policy = "http://127.0.0.1/tdm-policy.json";
        var input = Pdf("mining.pdf", "Reserved text");

        // The reserve, policyUrl and title parameters feed the TDM request. The title goes into
        // the document information, which is read back below with PdfPig.
        var result = await Run("tdm", input, ("reserve", true), ("policyUrl", policy), ("title", "Mining reserved"));

        Assert.True(result.Success, result.Message);
        using (var doc = PigDocument.Open(result.Bytes!))
            Assert.Equal("Mining reserved", doc.Information.Title);
        // The extraction is reached by casting the engine service to ITdmRepPdfService, so the
        // engine class serves both interfaces.
        var read = await ((ITdmRepPdfService)PdfEngine.PdfService).ExtractTdmRepMetadataAsync(LocalFile.FromBytes(result.Bytes!, "input.pdf"));
        Assert.True(read.Success, read.Message);
        Assert.True(read.HasTdmReservation);
        Assert.Equal(policy, read.PolicyUrl);
        Assert.Null(read.Policy);
    }

    [Fact]
    public async Task Analyze_AndTdmExtraction_ReadTheDocumentInformationDictionary()
    {
        // The dates and the TDM entries are written only into the information dictionary, with the
        // reservation flag as the string true, so both readers must take their values from there.
        var input = LocalFile.FromBytes(File.ReadAllBytes(Pdf("info.pdf", "Dated text", doc =>
        {
            doc.Info.Elements.SetString("/CreationDate", "D:20261213151052Z");
            doc.Info.Elements.SetString("/ModDate", "D:20261213160000Z");
            doc.Info.Elements.SetString("/TdmReservation", "true");
            doc.Info.Elements.SetString("/TdmPolicyUrl", "http://127.0.0.1/info-policy.json");
        })), "info.pdf");

        var analysis = await PdfEngine.PdfService.AnalyzePdfAsync(new AnalyzePdfRequest { File = input });
        var tdm = await ((ITdmRepPdfService)PdfEngine.PdfService).ExtractTdmRepMetadataAsync(input);

        // The dates come back as the raw PDF date strings, not as parsed times.
        Assert.Equal("D:20261213151052Z", analysis.CreationDate);
        Assert.Equal("D:20261213160000Z", analysis.ModifiedDate);
        Assert.True(tdm.HasTdmReservation);
        Assert.Equal("http://127.0.0.1/info-policy.json", tdm.PolicyUrl);
    }

    [Fact]
    public async Task FlattenAnnotations_PaintsAppearancesIntoThePageAndKeepsWidgets()
    {
        // The page gets two annotations. One is a stamp whose normal appearance stream draws
        // APPROVED in Helvetica inside a 100 by 30 box at rectangle 300,400 to 400,430. The other
        // is a widget on the same rectangle with no appearance.
        var input = Pdf("annotated.pdf", "Body text", doc =>
        {
            var page = doc.Pages[0];
            var font = Dict(doc, ("/Type", new PdfName("/Font")), ("/Subtype", new PdfName("/Type1")), ("/BaseFont", new PdfName("/Helvetica")));
            var resources = Dict(doc, ("/Font", Dict(doc, ("/F1", font))));
            var appearance = Stream(doc, "BT /F1 12 Tf 5 5 Td (APPROVED) Tj ET", ("/Type", new PdfName("/XObject")),
                ("/Subtype", new PdfName("/Form")), ("/BBox", new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(100), new PdfInteger(30))),
                ("/Resources", resources));
            var rect = new PdfArray(doc, new PdfInteger(300), new PdfInteger(400), new PdfInteger(400), new PdfInteger(430));
            var stamp = Indirect(doc, Dict(doc, ("/Type", new PdfName("/Annot")), ("/Subtype", new PdfName("/Stamp")), ("/Rect", rect),
                ("/AP", Dict(doc, ("/N", appearance)))));
            // Clone gives the widget its own copy of the rectangle array instead of sharing the
            // stamp's.
            var widget = Indirect(doc, Dict(doc, ("/Type", new PdfName("/Annot")), ("/Subtype", new PdfName("/Widget")), ("/Rect", rect.Clone())));
            page.Elements["/Annots"] = new PdfArray(doc, stamp.Reference!, widget.Reference!);
        });

        var result = await Run("flatten-annotations", input);

        Assert.True(result.Success, result.Message);
        using var doc = PigDocument.Open(result.Bytes!);
        var page = doc.GetPage(1);
        // After flattening, the stamp's text is part of the page content. Only the widget remains
        // as an annotation, so this job does not touch form widgets.
        Assert.Contains("APPROVED", page.GetWords().Select(w => w.Text));
        Assert.Equal(new[] { "Widget" }, page.GetAnnotations().Select(a => a.Type.ToString()));
    }

    [Fact]
    public async Task ExportFormData_WritesEachFieldAndValueAsXfdf()
    {
        var input = Pdf("form.pdf", "Application form", doc =>
        {
            // One object serves as both the field and its widget. It carries /FT, /T and /V, and
            // it is listed both in the page's /Annots and in the AcroForm /Fields.
            var field = Indirect(doc, Dict(doc, ("/Type", new PdfName("/Annot")), ("/Subtype", new PdfName("/Widget")), ("/FT", new PdfName("/Tx")),
                ("/T", new PdfString("surname")), ("/V", new PdfString("Lovelace")),
                ("/Rect", new PdfArray(doc, new PdfInteger(72), new PdfInteger(600), new PdfInteger(272), new PdfInteger(620)))));
            doc.Pages[0].Elements["/Annots"] = new PdfArray(doc, field.Reference!);
            doc.Internals.Catalog.Elements["/AcroForm"] = Dict(doc, ("/Fields", new PdfArray(doc, field.Reference!)));
        });

        var result = await Run("export-form-data", input);

        Assert.True(result.Success, result.Message);
        // The output is XFDF parsed as XML. Element names are matched by local name, so the XFDF
        // namespace does not affect the lookup.
        var xfdf = XDocument.Parse(Encoding.UTF8.GetString(result.Bytes!));
        var field = Assert.Single(xfdf.Descendants().Where(e => e.Name.LocalName == "field"));
        Assert.Equal("surname", field.Attribute("name")?.Value);
        Assert.Equal("Lovelace", field.Elements().Single(e => e.Name.LocalName == "value").Value);
    }

    [Fact]
    public async Task ExportXfaData_ReturnsTheDatasetsPacket()
    {
        // AddXfa is passed as the change action, so the XFA package is added after the text page
        // has been written.
        var input = Pdf("xfa.pdf", "Please wait", AddXfa);

        var result = await Run("export-xfa-data", input);

        Assert.True(result.Success, result.Message);
        var data = XDocument.Parse(Encoding.UTF8.GetString(result.Bytes!));
        // Only the datasets packet is returned, not the whole XDP, so the root is datasets and the
        // template sibling is not included.
        Assert.Equal("datasets", data.Root!.Name.LocalName);
        Assert.Equal("Lovelace", data.Descendants().Single(e => e.Name.LocalName == "Surname").Value);
    }

    [Fact]
    public async Task ConvertXfaToAcroForm_MakesFieldsHoldingTheXfaData()
    {
        var input = Pdf("xfa-form.pdf", "Please wait", AddXfa);

        var result = await PdfEngine.PdfService.ConvertXfaToAcroFormAsync(
            new ConvertToPdfRequest { File = LocalFile.FromBytes(File.ReadAllBytes(input), "input.pdf"), OutputFileName = "acroform.pdf" });

        Assert.True(result.Success, result.Message);
        // FormDataService is used directly to inspect the output. TryDescribeXfa returning false
        // means no XFA remains.
        var forms = new FormDataService();
        Assert.False(forms.TryDescribeXfa(result.FileContent!, out _));
        var json = Encoding.UTF8.GetString(forms.ExportAcroFormData(result.FileContent!, FormExportFormat.Json));
        // Field names are the XFA names with an index suffix. The text value is carried over, the
        // checkbox value 1 becomes Yes, and form1[0] shows the subform name is kept in the
        // exported data.
        Assert.Contains("\"Surname[0]\": \"Lovelace\"", json);
        Assert.Contains("\"Agreed[0]\": \"Yes\"", json);
        Assert.Contains("form1[0]", json);
    }

    [Fact]
    public async Task FormAndAttachmentJobs_OnAFileWithoutThem_SayWhatIsMissing()
    {
        var plain = Pdf("plain.pdf", "Nothing attached");

        // Each job fails with its own message when the input holds nothing for it to work on.
        Assert.Equal("No embedded files.", (await Run("extract-attachments", plain)).Message);
        Assert.Equal("This PDF contains no AcroForm fields.", (await Run("export-form-data", plain)).Message);
        Assert.Equal("This PDF contains no XFA form.", (await Run("export-xfa-data", plain)).Message);
        var convert = await PdfEngine.PdfService.ConvertXfaToAcroFormAsync(
            new ConvertToPdfRequest { File = LocalFile.FromBytes(File.ReadAllBytes(plain), "input.pdf"), OutputFileName = "out.pdf" });
        Assert.Equal("This PDF contains no XFA form to convert.", convert.Message);
        // The attachment path names a file that was never written, and this gives the same message
        // as choosing no file.
        var attach = await Run("embed-file", plain, ("attachment", Path.Combine(TempDir, "missing.bin")));
        Assert.Equal("Choose a file to embed.", attach.Message);
    }

    [Fact]
    public async Task OpenOptions_PageNumberIsClampedIntoTheDocument()
    {
        var input = WritePdf("three.pdf", new[] { "one" }, new[] { "two" }, new[] { "three" });
        // The requested page is 1-based and the expected index is 0-based. Page 2 of 3 is index 1,
        // page 50 is clamped to the last page at index 2, and page 0 is raised to the first page
        // at index 0.
        foreach (var (asked, expected) in new[] { (2, 1), (50, 2), (0, 0) })
        {
            var result = await PdfEngine.PdfService.ApplyOpenOptionsAsync(new ApplyOpenOptionsRequest
            {
                File = LocalFile.FromBytes(File.ReadAllBytes(input), "input.pdf"), OutputFileName = "o.pdf", PageNumber = asked, InitialView = "", PageLayout = ""
            });

            Assert.True(result.Success, result.Message);
            using var doc = PigDocument.Open(result.FileContent!);
            // The open action is a dictionary whose /D destination array starts with a reference
            // to the target page, followed by /Fit.
            var action = Assert.IsType<DictionaryToken>(Entry(doc, Catalog(doc), "OpenAction"));
            var destination = Assert.IsType<ArrayToken>(Entry(doc, action, "D"));
            var target = (IndirectReferenceToken)destination.Data[0];
            Assert.Equal("Fit", ((NameToken)destination.Data[1]).Data);
            Assert.Equal(expected, PageIndexOf(doc, target));
        }
    }

    /// <summary>
    /// Finds the target page's position in the root page tree's /Kids, which is expected to list
    /// the pages directly. FindIndex gives -1 when the reference is not found.
    /// </summary>
    private static int PageIndexOf(PigDocument doc, IndirectReferenceToken target)
    {
        var kids = (ArrayToken)Entry(doc, (DictionaryToken)Entry(doc, Catalog(doc), "Pages")!, "Kids")!;
        // References are compared by their object number and generation, not by token instance.
        return kids.Data.Cast<IndirectReferenceToken>().ToList().FindIndex(k => k.Data.Equals(target.Data));
    }

    [Fact]
    public async Task FetchTdmPolicy_RefusesAddressesThatAreNotPublic()
    {
        var tdm = (ITdmRepPdfService)PdfEngine.PdfService;

        // Loopback, private-range and IPv6 loopback hosts are all refused, as is a non-http
        // scheme, each with InvalidOperationException. A blank address throws ArgumentException
        // instead.
        foreach (var url in new[] { "http://127.0.0.1/policy.json", "http://10.1.2.3/policy.json", "http://[::1]/p.json", "ftp://8.8.8.8/p.json" })
            await Assert.ThrowsAsync<InvalidOperationException>(() => tdm.FetchTdmPolicyAsync(url));
        await Assert.ThrowsAsync<ArgumentException>(() => tdm.FetchTdmPolicyAsync(" "));
    }
}
