using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using PdfRestService.Services;
using TorlaDor.Core.Tests.Services;
using TorlaDor.Local.Operations;
using TorlaDor.Local.Services;

namespace TorlaDor.Core.Tests.Worker;

/// <summary>Points the conversion worker at this test assembly, whose entry point is <see cref="Program"/>.</summary>
internal static class TestWorker
{
    /// <summary>The test assembly's apphost.</summary>
    public static readonly string Executable =
        Path.ChangeExtension(typeof(Program).Assembly.Location, OperatingSystem.IsWindows() ? ".exe" : null);

    public static void Use() => ConversionWorker.WorkerExecutable = Executable;
}

/// <summary>The worker's own rules: start-up arguments, timeout, failures in the child.</summary>
[Collection("DatalogicsSerialTests")]
public class ConversionWorkerTests : DatalogicsTestBase
{
    public ConversionWorkerTests() => TestWorker.Use();

    [Fact]
    public void TryRunAsWorker_ArgumentsThatAreNoWorkerRequest_GiveNull()
    {
        // What the app is started with by a user: nothing, or PDF files to open.
        Assert.Null(ConversionWorker.TryRunAsWorker(Array.Empty<string>()));
        Assert.Null(ConversionWorker.TryRunAsWorker(new[] { WritePdf("open-me.pdf", new[] { "Hello" }) }));
    }

    [Fact]
    public async Task RunAsync_ChildPastItsTimeout_IsReportedTimedOutAndKilled()
    {
        // A worker that never finishes: a script that records its process id and sleeps.
        var pidFile = Path.Combine(TempDir, "pid");
        var script = Path.Combine(TempDir, "hang.sh");
        File.WriteAllText(script, $"#!/bin/sh\necho $$ > '{pidFile}'\nexec sleep 60\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        ConversionWorker.WorkerExecutable = script;
        var watch = Stopwatch.StartNew();

        var result = await ConversionWorker.RunAsync(OfficeConversionKind.Word, "in.pdf", "out.docx",
            TimeSpan.FromSeconds(2), NullLogger.Instance);

        Assert.True(result.TimedOut);
        Assert.False(result.Success);
        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
        var pid = int.Parse(File.ReadAllText(pidFile));
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
    }

    [Fact]
    public async Task RunAsync_ConversionFailingInTheChild_IsUnsuccessfulWithTheChildsMessage()
    {
        // The child can't write its output into a folder that isn't there.
        var output = Path.Combine(TempDir, "no-such-folder", "report.docx");

        var result = await ConversionWorker.RunAsync(OfficeConversionKind.Word, WritePdf("report.pdf", new[] { "Hello" }), output,
            TimeSpan.FromMinutes(2), NullLogger.Instance);

        Assert.False(result.Success);
        Assert.False(result.Crashed);
        Assert.False(result.TimedOut);
        Assert.Contains(output, result.Detail);
    }

    [Fact]
    public async Task Ocr_LanguageWithoutRecognitionData_IsRefusedWithTheEnginesMessage()
    {
        var pdf = WritePdf("scan.pdf", new[] { "Kia ora" });
        Task<OperationResult> Ocr(string languages) => WorkflowOps.Find("ocr")!.Execute(
            new OperationContext(new[] { pdf }, PdfEngine.PdfService, new Dictionary<string, object?> { ["languages"] = languages }));

        // A language the engine knows, but whose tesseract data is not installed (only eng, fra, deu are).
        var notInstalled = await Ocr("Maori");
        // A language the engine has no recognition data for at all.
        var unknown = await Ocr("Klingon");

        Assert.False(notInstalled.Success);
        Assert.Equal("OCR could not be performed on this PDF.", notInstalled.Message);
        Assert.False(unknown.Success);
        Assert.StartsWith("OCR is not available for the selected language(s): Klingon.", unknown.Message);
    }
}
