using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace TorlaDor.Local.Services;

/// <summary>
/// Self-update against a static manifest: a single VPS, no GitHub, no account. The manifest is:
///
///   { "version": "1.2.0", "url": "https://updates.example/pdfhublocal/TorlaDorLocal-Setup-1.2.0.exe", "notes": "…" }
///
/// (`version` matching or below the running build's `AssemblyVersion` produces no prompt.)
/// Once a day (and on demand from the About dialog) the app fetches that JSON, compares versions, and if
/// a new one is there offers the download; on confirm the setup *.exe is downloaded to the local temp
/// folder and launched (UAC will re-elevate as needed) and the current process shuts down. No silent
/// network calls: this is the one exception and it's
/// visible, manual-capable, and tells the owner.
/// </summary>
public static class UpdateService
{
    /// <summary>The static manifest — bare JSON, published alongside the setup at the same path.</summary>
    public const string ManifestUrl = "https://updates.example/pdfhublocal/latest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The version this build carries — the assembly version.</summary>
    public static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    private sealed class Manifest { public string? Version { get; set; } public string? Url { get; set; } public string? Notes { get; set; } }
    public sealed record UpdateInfo(Version Version, string Url, string Notes);

    /// <summary>The newer version on offer, or null. A failed fetch also gives null, unless
    /// <paramref name="throwOnFailure"/> asks for the error, as the manual check does.</summary>
    public static async Task<UpdateInfo?> CheckAsync(bool throwOnFailure = false)
    {
        try
        {
            string json = await Http.GetStringAsync(ManifestUrl);
            var m = JsonSerializer.Deserialize<Manifest>(json, JsonOptions);
            if (m == null || string.IsNullOrWhiteSpace(m.Url) || !System.Version.TryParse(m.Version, out var v)) return null;
            return v > CurrentVersion ? new UpdateInfo(v, m.Url, m.Notes!) : null;
        }
        catch when (!throwOnFailure) { return null; }
    }

    /// <summary>
    /// Startup check: at most once per 24h, and never again for a version the owner chose to skip.
    /// Non-blocking; failures are silent (no network is fine, the user just isn't bothered).
    /// </summary>
    public static async Task RunStartupCheckAsync()
    {
        var s = SettingsService.Current;
        var last = s.LastUpdateCheck;
        if (last != null && DateTime.UtcNow - last.Value < TimeSpan.FromHours(24)) return;   // throttle FIRST so the time is always recorded
        s.LastUpdateCheck = DateTime.UtcNow;
        SettingsService.Save(s);

        var info = await CheckAsync();
        if (info == null) return;
        if (string.Equals(s.SkippedVersion, info.Version.ToString(), StringComparison.Ordinal)) return;
        Prompt(info, allowSkip: true);
    }

    /// <summary>Explicit check from the About dialog — always answers, including "you're up to date" and connection failures.</summary>
    public static async Task CheckManuallyAsync(Window? owner)
    {
        UpdateInfo? info;
        try { info = await CheckAsync(throwOnFailure: true); }
        catch (Exception ex)
        {
            // Offline or a server error is not "up to date": say the check failed, and why.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show(owner, $"Couldn't check for updates: {ex.Message}",
                    "TorlaDor Local", MessageBoxButton.OK, MessageBoxImage.Information));
            return;
        }
        if (info == null)
        {
            // No notification colours: a neutral MessageBox.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                System.Windows.MessageBox.Show(owner, $"You're up to date (version {Display(CurrentVersion)}).",
                    "TorlaDor Local", MessageBoxButton.OK, MessageBoxImage.Information));
            return;
        }
        Prompt(info, allowSkip: false, owner);
    }

    private static void Prompt(UpdateInfo info, bool allowSkip, Window? owner = null)
    {
        var app = System.Windows.Application.Current;
        if (app == null) return;
        app.Dispatcher.Invoke(() =>
        {
            string notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : "\n\n" + info.Notes;
            string text = $"TorlaDor Local {Display(info.Version)} is available " +
                          $"(you have {Display(CurrentVersion)}).{notes}\n\nDownload and install it now?";
            var buttons = allowSkip ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo;
            string caption = "Update available";
            var r = (owner != null
                ? MessageBox.Show(owner, text, caption, buttons, MessageBoxImage.Information)
                : MessageBox.Show(text, caption, buttons, MessageBoxImage.Information));
            if (r == MessageBoxResult.Yes) { _ = DownloadAndLaunchAsync(info); return; }
            if (r == MessageBoxResult.Cancel && allowSkip)             // "Cancel" = skip this version (startup only)
            {
                var s = SettingsService.Current;
                s.SkippedVersion = info.Version.ToString();
                SettingsService.Save(s);
            }
        });
    }

    /// <summary>Downloads the setup exe to %TEMP%, launches it (the installer elevates via UAC), and closes this app.</summary>
    private static async Task DownloadAndLaunchAsync(UpdateInfo info)
    {
        try
        {
            string file = Path.Combine(Path.GetTempPath(), $"TorlaDorLocal-Setup-{info.Version}.exe");
            byte[] bytes = await Http.GetByteArrayAsync(info.Url);
            await File.WriteAllBytesAsync(file, bytes);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });       // runs the installer, which elevates as needed
            System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
        }
        catch
        {
            // Fall back to the download page if the silent path fails.
            try { Process.Start(new ProcessStartInfo(info.Url) { UseShellExecute = true }); } catch { /* ignore */ }
        }
    }

    private static string Display(Version v) => $"{v.Major}.{v.Minor}.{v.Build}";
}
