using System.Windows;
using Microsoft.Win32;

namespace TorlaDor.Local.Services;

/// <summary>
/// Swaps the app's color/brush resource dictionary between Themes/Light.xaml and
/// Themes/Dark.xaml at runtime — every control styles off these binding-friendly
/// resource keys, so a swap re-themes the whole UI instantly with no restart.
/// </summary>
public static class ThemeManager
{
    private static ResourceDictionary? _current;

    /// <summary>Switch the app to <paramref name="theme"/> (Light/Dark/System).</summary>
    public static void Apply(AppTheme theme)
    {
        Application? app = Application.Current;
        if (app is null)
            return;

        // System is resolved once here; later Windows changes take effect only on the next Apply.
        AppTheme resolved = Resolve(theme);
        ResourceDictionary incoming = new()
        {
            Source = new Uri($"pack://application:,,,/Themes/{resolved}.xaml", UriKind.Absolute),
        };

        // The first swap must find the App.xaml-loaded dictionary by its Source, since _current is
        // still null then.
        var merged = app.Resources.MergedDictionaries;
        // Find whatever theme dictionary is currently merged in — even one loaded at startup
        // from App.xaml's MergedDictionaries (like Light.xaml), not just one this class swapped in.
        ResourceDictionary? existing = _current
            ?? merged.FirstOrDefault(d =>
                d.Source is not null &&
                (d.Source.OriginalString.EndsWith("Themes/Light.xaml", StringComparison.OrdinalIgnoreCase) ||
                 d.Source.OriginalString.EndsWith("Themes/Dark.xaml", StringComparison.OrdinalIgnoreCase)));

        // The new dictionary is added before the old one is removed, so resource keys never go
        // unresolved in between.
        merged.Add(incoming);
        if (existing is not null)
            merged.Remove(existing);

        // Later swaps remove exactly this instance, not a search result.
        _current = incoming;
    }

    /// <summary>
    /// <see cref="AppTheme.System"/> follows Windows' own light/dark setting — re-read from
    /// "AppsUseLightTheme" whenever Apply() is called. It doesn't live-track Windows flipping
    /// mid-session on its own.
    /// </summary>
    private static AppTheme Resolve(AppTheme theme) =>
        theme switch
        {
            AppTheme.System => IsWindowsLight() ? AppTheme.Light : AppTheme.Dark,
            _ => theme,
        };

    private static bool IsWindowsLight()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // default true (light) when absent, matching the documented default theme.
            return key?.GetValue("AppsUseLightTheme") is not int v || v != 0;
        }
        catch
        {
            // Any registry failure also falls back to light.
            return true;
        }
    }
}
