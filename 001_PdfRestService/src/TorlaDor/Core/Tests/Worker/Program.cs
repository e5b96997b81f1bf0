using PdfRestService.Services;

namespace TorlaDor.Core.Tests.Worker;

/// <summary>
/// The test assembly's own entry point: the tests point <see cref="ConversionWorker"/> at this
/// executable, so it starts as the worker the way the app does; any other start does nothing.
/// </summary>
public static class Program
{
    public static int Main(string[] args) => ConversionWorker.TryRunAsWorker(args) ?? 0;
}
