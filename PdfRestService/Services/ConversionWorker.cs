using Datalogics.PDFL;

namespace PdfRestService.Services;

/// <summary>The conversions the worker process runs.</summary>
public enum OfficeConversionKind
{
    /// <summary>PDF to PDF/A; the target type names the PDF/A conversion, e.g. "PDFA2BRGB".</summary>
    PdfTo,
    /// <summary>PDF to Word (.docx).</summary>
    Word,
    /// <summary>PDF to Excel (.xlsx).</summary>
    Excel,
    /// <summary>PDF to PowerPoint (.pptx).</summary>
    PowerPoint,
    /// <summary>OCR; the argument holds the comma-joined language names.</summary>
    Ocr,
    /// <summary>PDF to PDF/X; the argument holds the version, e.g. "X4".</summary>
    PdfX
}

/// <summary>How a worker conversion ended.</summary>
public class ConversionWorkerResult
{
    /// <summary>True when the child finished its conversion and wrote the output.</summary>
    public bool Success { get; init; }
    /// <summary>True when the child ran past its timeout and was killed.</summary>
    public bool TimedOut { get; init; }
    /// <summary>True when the child exited abnormally.</summary>
    public bool Crashed { get; init; }
    /// <summary>The child's own message, if it gave one.</summary>
    public string? Detail { get; init; }
}

/// <summary>
/// Runs conversions in a child process of this same executable, so a crash inside a converter
/// can't take the host down.
/// </summary>
public static class ConversionWorker
{
    /// <summary>The first argument of a worker start; nothing a user hands the app begins with it.</summary>
    private const string WorkerSwitch = "--conversion-worker";

    /// <summary>
    /// Exit code of a conversion the child ran to a reported failure (its message on stderr);
    /// any other non-zero exit is a crash.
    /// </summary>
    private const int FailedExitCode = 1;

    /// <summary>
    /// The executable <see cref="RunAsync"/> starts as the worker; by default this process's
    /// own, whose start-up hands the worker arguments to <see cref="TryRunAsWorker"/>.
    /// </summary>
    public static string WorkerExecutable { get; set; } = Environment.ProcessPath ?? string.Empty;

    /// <summary>
    /// Converts <paramref name="inputPath"/> into <paramref name="outputPath"/> in a child
    /// process, which is killed after <paramref name="timeout"/>.
    /// </summary>
    public static async Task<ConversionWorkerResult> RunAsync(
        OfficeConversionKind kind,
        string inputPath,
        string outputPath,
        TimeSpan timeout,
        ILogger logger,
        CancellationToken cancellationToken = default,
        string? commandLineArgument = null,
        string? targetType = null)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(WorkerExecutable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add(WorkerSwitch);
        startInfo.ArgumentList.Add(kind.ToString());
        startInfo.ArgumentList.Add(inputPath);
        startInfo.ArgumentList.Add(outputPath);
        // Each kind takes at most one extra argument: PDF/A its target type, the others the argument.
        var argument = commandLineArgument ?? targetType;
        if (argument != null)
            startInfo.ArgumentList.Add(argument);

        using var process = System.Diagnostics.Process.Start(startInfo)
            ?? throw new InvalidOperationException($"The conversion worker '{WorkerExecutable}' did not start.");
        // Both streams are read while waiting, so a full pipe can't stall the child.
        var stdOut = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var stdErr = process.StandardError.ReadToEndAsync(CancellationToken.None);

        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            await process.WaitForExitAsync(linkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            cancellationToken.ThrowIfCancellationRequested();
            logger.LogWarning("{Kind} conversion of {Input} ran past {Timeout} and was killed", kind, inputPath, timeout);
            return new ConversionWorkerResult { TimedOut = true, Detail = ChildMessage(await stdErr, await stdOut) };
        }

        var detail = ChildMessage(await stdErr, await stdOut);
        if (process.ExitCode == 0)
            return new ConversionWorkerResult { Success = true, Detail = detail };
        var crashed = process.ExitCode != FailedExitCode;
        logger.LogWarning("{Kind} conversion of {Input} {Outcome} (exit code {ExitCode}): {Detail}",
            kind, inputPath, crashed ? "crashed" : "failed", process.ExitCode, detail);
        return new ConversionWorkerResult { Crashed = crashed, Detail = detail };
    }

    /// <summary>
    /// Called first at start-up: runs the conversion and returns its exit code when the
    /// arguments are a worker request, else returns null.
    /// </summary>
    public static int? TryRunAsWorker(string[] args)
    {
        if (args.Length is < 4 or > 5 || args[0] != WorkerSwitch)
            return null;
        try
        {
            Convert(Enum.Parse<OfficeConversionKind>(args[1]), args[2], args[3], args.Length > 4 ? args[4] : null);
            return 0;
        }
        // Failures the converter reports; anything else escapes and ends the child as a crash.
        catch (Exception ex) when (ex is LibraryException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            Console.Error.WriteLine(ex.Message);
            return FailedExitCode;
        }
    }

    /// <summary>Runs one conversion in this process through the library.</summary>
    private static void Convert(OfficeConversionKind kind, string inputPath, string outputPath, string? argument)
    {
        using var scope = DatalogicsLibraryManager.Instance.Acquire();
        using var document = new Document(inputPath);
        switch (kind)
        {
            case OfficeConversionKind.Word:
                document.SaveAsWord(outputPath);
                return;
            case OfficeConversionKind.Excel:
                document.SaveAsExcel(outputPath);
                return;
            case OfficeConversionKind.PowerPoint:
                document.SaveAsPowerPoint(outputPath);
                return;
            case OfficeConversionKind.Ocr:
                // The engine passes its language names; tesseract is asked by its own codes.
                var names = (argument ?? "English").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                document.AddOcrTextLayer(names.Select(name => DatalogicsPdfService.OcrLanguageCode(name)
                    ?? throw new ArgumentException($"OCR is not available for the language '{name}'.")).ToList());
                break;
            case OfficeConversionKind.PdfTo:
                document.ConvertToPdfA(Enum.Parse<PDFAConvertType>(argument ?? string.Empty));
                break;
            case OfficeConversionKind.PdfX:
                document.ConvertToPdfX(Enum.Parse<PDFXConvertType>(argument ?? string.Empty));
                break;
        }
        using var output = File.Create(outputPath);
        document.Save(SaveFlags.Full, output);
    }

    /// <summary>What the child wrote, error output first; null when it wrote nothing.</summary>
    private static string? ChildMessage(string stdErr, string stdOut)
    {
        var message = string.Join(Environment.NewLine, new[] { stdErr.Trim(), stdOut.Trim() }.Where(s => s.Length > 0));
        return message.Length > 0 ? message : null;
    }
}

public partial class DatalogicsPdfService
{
    /// <summary>
    /// The tesseract code of the engine's OCR language <paramref name="languageName"/>, or null
    /// when the engine has none; the worker asks tesseract by these codes.
    /// </summary>
    internal static string? OcrLanguageCode(string languageName) =>
        SupportedOcrLanguages.GetValueOrDefault(languageName);
}
