namespace PdfRestService.Services;

/// <summary>The conversions the worker process runs.</summary>
public enum OfficeConversionKind
{
    /// <summary>PDF to PDF/A; the target type names the PDF/A conversion, e.g. "PDFA2BRGB".</summary>
    PdfTo,
    Word,
    Excel,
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
    /// <summary>
    /// Converts <paramref name="inputPath"/> into <paramref name="outputPath"/> in a child
    /// process, which is killed after <paramref name="timeout"/>.
    /// </summary>
    public static Task<ConversionWorkerResult> RunAsync(
        OfficeConversionKind kind,
        string inputPath,
        string outputPath,
        TimeSpan timeout,
        ILogger logger,
        CancellationToken cancellationToken = default,
        string? commandLineArgument = null,
        string? targetType = null)
    {
        throw new NotSupportedException("ConversionWorker.RunAsync: issue 7");
    }

    /// <summary>
    /// Called first at start-up: runs the conversion and returns its exit code when the
    /// arguments are a worker request, else returns null.
    /// </summary>
    public static int? TryRunAsWorker(string[] args)
    {
        throw new NotSupportedException("ConversionWorker.TryRunAsWorker: issue 7");
    }
}
