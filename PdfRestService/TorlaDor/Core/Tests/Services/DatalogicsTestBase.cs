using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Moq;
using PdfRestService.Models;
using PdfRestService.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace TorlaDor.Core.Tests.Services;

/// <summary>
/// Tests that run the engine share one process-wide library manager, so they run one at a time.
/// </summary>
[CollectionDefinition("DatalogicsSerialTests")]
public class DatalogicsSerialTests
{
}

/// <summary>
/// Base of the engine tests: a temp folder of its own per test, removed afterwards, the engine's
/// service built on it, and PdfPig helpers that write test PDFs and read their pages back.
/// </summary>
public abstract class DatalogicsTestBase : IDisposable
{
    /// <summary>The folder this test writes to.</summary>
    protected string TempDir { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "torlador-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Settings that put every engine folder under <see cref="TempDir"/>.</summary>
    protected void ConfigureDirectories(AppSettings settings)
    {
        settings.TempDirectory = Path.Combine(TempDir, "Temp");
        settings.UploadDirectory = Path.Combine(TempDir, "Uploads");
        settings.ConfigDirectory = Path.Combine(TempDir, "Configs");
        settings.TemplatesDirectory = Path.Combine(TempDir, "Templates");
    }

    /// <summary>The service on this test's folders, with a mocked HTTP client factory.</summary>
    protected DatalogicsPdfService CreateService(ILogger<DatalogicsPdfService>? logger = null)
    {
        var settings = new AppSettings();
        ConfigureDirectories(settings);
        return new DatalogicsPdfService(logger ?? NullLogger<DatalogicsPdfService>.Instance,
            Options.Create(settings), new Mock<IHttpClientFactory>().Object);
    }

    /// <summary>Runs catalog operation <paramref name="id"/> on one input, as the app runs it.</summary>
    protected static Task<OperationResult> Run(string id, string input, params (string Key, object? Value)[] parameters) =>
        Run(id, new[] { input }, parameters);

    /// <summary>Runs catalog operation <paramref name="id"/> on <paramref name="inputs"/>, through the app's engine.</summary>
    /// <remarks>
    /// The engine saves each input, and what its workers write, in its upload folder; nothing may be
    /// left there but the Office files it hands back by path, which the caller owns.
    /// </remarks>
    protected static async Task<OperationResult> Run(string id, string[] inputs, params (string Key, object? Value)[] parameters)
    {
        var uploads = Path.Combine(PdfEngine.DataRoot, "Uploads");
        string[] LeftoverUploads() => Directory.Exists(uploads)
            ? Directory.GetFiles(uploads).Where(f => !new[] { ".docx", ".xlsx", ".pptx" }.Contains(Path.GetExtension(f))).ToArray()
            : Array.Empty<string>();
        var before = LeftoverUploads();
        var result = await WorkflowOps.Find(id)!.Execute(new OperationContext(inputs, PdfEngine.PdfService,
            parameters.ToDictionary(p => p.Key, p => p.Value)));
        Assert.Empty(LeftoverUploads().Except(before));
        return result;
    }

    /// <summary>
    /// Writes an A4 PDF under <see cref="TempDir"/>, one page per entry of
    /// <paramref name="pages"/>, each holding its lines in 12-point Helvetica; returns its path.
    /// </summary>
    protected string WritePdf(string fileName, params string[][] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(PageSize.A4);
            for (int i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 12, new PdfPoint(72, 770 - i * 18), font);
        }
        var path = Path.Combine(TempDir, fileName);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>The words of each page of a PDF, joined by single spaces, in page order.</summary>
    protected static List<string> ReadPageTexts(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
    }

    public void Dispose()
    {
        try { Directory.Delete(TempDir, recursive: true); }
        catch (IOException) { } // a file still open on some platform; the OS temp folder is cleaned anyway
        GC.SuppressFinalize(this);
    }
}
