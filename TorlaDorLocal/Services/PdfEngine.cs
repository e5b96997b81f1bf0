using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PdfRestService.Models;
using PdfRestService.Services;

namespace TorlaDor.Local.Services;

/// <summary>
/// Dependency-injection bootstrap — the desktop equivalent of the API's <c>Program.cs</c>.
/// Builds the same service graph the web API uses, but with app-local directories instead
/// of /app/*.
/// </summary>
public static class PdfEngine
{
    /// <summary>Per-user data root: %LOCALAPPDATA%\TorlaDor (temp, output, configs, license).</summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaDor");

    private static readonly object _gate = new();
    private static IServiceProvider? _provider;

    public static IServiceProvider Provider
    {
        get
        {
            // Lock-free fast path; the lock below ensures Build runs once even under concurrent
            // first access.
            if (_provider is not null)
                return _provider;

            lock (_gate)
            {
                _provider ??= Build();
                return _provider;
            }
        }
    }

    /// <summary>
    /// Test seam: when set, <see cref="PdfService"/> returns this
    /// instead of resolving from the DI container.
    /// </summary>
    internal static IPdfService? OverrideService { get; set; }

    public static IPdfService PdfService => OverrideService ?? Provider.GetRequiredService<IPdfService>();

    private static IServiceProvider Build()
    {
        ServiceCollection services = new();
        services.AddLogging();
        services.AddHttpClient();
        services.Configure<AppSettings>(o =>
        {
            o.TempDirectory = Path.Combine(DataRoot, "Temp");
            o.UploadDirectory = Path.Combine(DataRoot, "Uploads");
            o.ConfigDirectory = Path.Combine(DataRoot, "Configs");
            o.TemplatesDirectory = Path.Combine(DataRoot, "Templates");
        });
        // Singleton, so every caller shares one engine instance and its native state.
        services.AddSingleton<IPdfService, DatalogicsPdfService>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Pay the native-library load cost once on a background thread at startup, so the
    /// FIRST real operation doesn't also stall on load.
    /// </summary>
    public static Task WarmUpAsync() =>
        Task.Run(() =>
        {
            // Library manager first, then the PDF service — both OFF the UI thread.
            _ = DatalogicsLibraryManager.Instance;
            // Touching the property forces Build and the service construction here, unless
            // OverrideService is set.
            _ = PdfService;
        });
}
