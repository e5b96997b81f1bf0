using PdfRestService.Services;

namespace TorlaDor.Core.Tests.Worker;

/// <summary>
/// The test assembly's own entry point: the tests point <see cref="ConversionWorker"/> at this
/// executable, so it starts as the worker the way the app does; any other start does nothing.
/// </summary>
public static class Program
{
    /// <summary>Runs a worker request and returns its exit code; any other start returns 0.</summary>
    public static int Main(string[] args) => ConversionWorker.TryRunAsWorker(args) ?? 0;
}
