/*
 * Startup entry point: the process first checks whether its arguments make it a conversion worker
 * and, if so, exits with that worker's code. Otherwise it keeps existing .pdf paths for later
 * pickup through PendingInputs, applies the saved theme, and starts engine warm-up and the update
 * check without awaiting them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using PdfRestService.Services;
using TorlaDor.Local.Services;

namespace TorlaDor.Local;

public partial class App : Application
{
    /// <summary>PDF paths handed over on the command line at startup.</summary>
    public static IReadOnlyList<string> PendingInputs { get; private set; } = System.Array.Empty<string>();

    protected override void OnStartup(StartupEventArgs e)
    {
        // This same executable doubles as the PDF-engine sidecar (see ConversionWorker).
        int? workerExitCode = ConversionWorker.TryRunAsWorker(e.Args ?? System.Array.Empty<string>());
        // A non-null code means the arguments were handled as a worker run, so the UI must not
        // start.
        if (workerExitCode != null)
        {
            System.Environment.Exit(workerExitCode.Value);
            return;
        }

        // Only files that exist and end in .pdf, in any letter case, are kept; any other argument
        // is dropped silently.
        PendingInputs = (e.Args ?? System.Array.Empty<string>())
            .Where(a => File.Exists(a)
                        && Path.GetExtension(a).Equals(".pdf", System.StringComparison.OrdinalIgnoreCase))
            .ToArray();

        base.OnStartup(e);
        ThemeManager.Apply(SettingsService.Current.Theme);
        PdfEngine.WarmUpAsync();
        UpdateService.RunStartupCheckAsync();
    }
}
