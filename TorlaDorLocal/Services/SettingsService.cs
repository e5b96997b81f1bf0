using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaDor.Local.Services;

/// <summary>Last-used window geometry (menu screens remember their size and position).</summary>
public sealed class WindowSettings
{
    public double Width { get; set; } = 1040;
    public double Height { get; set; } = 720;
    public bool Maximized { get; set; }
}

/// <summary>
/// User-level settings, written to Configs\settings.json under the app's data root. They hold where tools save
/// their output, the default OCR language, window geometry,
/// and the recent lists (recent tools + recent files).
/// </summary>
public sealed class UserSettings
{
    /// <summary>How Start saves its result.</summary>
    public SaveMode SaveMode { get; set; }
    /// <summary>Output folder used when <see cref="SaveMode"/> is <see cref="SaveMode.UseDefaultFolder"/>.</summary>
    public string? DefaultOutputFolder { get; set; }
    /// <summary>After a successful save, reveal the file in Explorer.</summary>
    public bool OpenFolderAfterSave { get; set; }
    /// <summary>Default language for OCR (Tesseract language name, e.g. "English").</summary>
    public string DefaultOcrLanguage { get; set; } = "English";
    public WindowSettings Window { get; set; } = new();
    /// <summary>Recently used tools (most recent first).</summary>
    public List<string> RecentToolIds { get; set; } = new();
    /// <summary>Recently opened files (most recent first).</summary>
    public List<string> RecentFiles { get; set; } = new();
    /// <summary>Which way the app looks — System, Light, or Dark. See <see cref="ThemeManager"/>.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AppTheme Theme { get; set; }

    /// <summary>Last app version check (UTC). Null until the first check; throttles to roughly once a day. See <see cref="UpdateService"/>.</summary>
    public DateTime? LastUpdateCheck { get; set; }

    /// <summary>An update the owner chose to skip — no more prompts for this exact version. "Check again" still shows it.</summary>
    public string? SkippedVersion { get; set; }

    /// <summary>When the non-commercial-use trial clock started (UTC). Stamped on first launch only, never reset — see <see cref="TrialService"/>.</summary>
    public DateTime? TrialStartUtc { get; set; }

    /// <summary>True when Start saves straight to the default folder without asking — only if the folder still exists.</summary>
    [JsonIgnore] public bool UsesDefaultFolder =>
        SaveMode == SaveMode.UseDefaultFolder
        && !string.IsNullOrWhiteSpace(DefaultOutputFolder)
        && Directory.Exists(DefaultOutputFolder);
}

/// <summary>Loads once at startup; every change saves immediately (tiny JSON, no debounce needed).</summary>
public static class SettingsService
{
    public static string SettingsPath { get; internal set; } = Path.Combine(PdfEngine.DataRoot, "Configs", "settings.json");

    /// <summary>Test hook: while set, <see cref="Save"/> only updates this instance, and never writes the real settings file.</summary>
    internal static UserSettings? Override { get; set; }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static UserSettings? _current;
    private static readonly object _gate = new();

    public static UserSettings Current
    {
        get
        {
            if (Override != null) return Override;
            if (_current != null) return _current;
            lock (_gate) return _current ??= Load();
        }
    }

    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath)
                && JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath), JsonOptions) is { } settings)
                return settings;
        }
        catch { /* corrupt or unreadable → defaults */ }
        return new UserSettings();
    }

    public static void Save(UserSettings settings)
    {
        lock (_gate)
        {
            _current = settings;
            if (Override != null) { Override = settings; return; }   // test mode: keep the swap, leave the real file alone
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }
}
