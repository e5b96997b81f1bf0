using System.Diagnostics;
using System.IO;

namespace TorlaDor.Local.Services;

/// <summary>Where finished files go, and showing the result in Explorer.</summary>
public static class OutputUtil
{
    /// <summary>
    /// A non-clobbering path in <paramref name="dir"/>: <c>name.pdf</c>, then
    /// <c>name (2).pdf</c>, <c>(3)</c>… — repeated runs never overwrite a prior result.
    /// </summary>
    public static string UniquePath(string dir, string name)
    {
        // Invalid characters are removed, not replaced: "a:b.pdf" becomes "ab.pdf".
        name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
        string candidate = Path.Combine(dir, name);
        if (!File.Exists(candidate))
            return candidate;

        string stem = Path.GetFileNameWithoutExtension(name);
        string ext = Path.GetExtension(name);
        int n = 2;
        // Numbering starts at 2, so the first copy is "name (2).pdf"; the loop takes the first
        // free slot, even if a lower number was deleted.
        while (File.Exists(candidate = Path.Combine(dir, $"{stem} ({n}){ext}")))
            n++;
        return candidate;
    }

    /// <summary>
    /// Select the file (or open a folder) in Explorer. Skipped entirely when the user
    /// turned off the "show in Explorer" preference — the file is already saved.
    /// </summary>
    public static void Reveal(string path, bool enabled)
    {
        // Without a running WPF application, e.g. in tests, nothing is launched.
        if (!enabled || System.Windows.Application.Current is null)
            return;
        try
        {
            if (File.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            else if (Directory.Exists(path))
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch
        {
            /* Explorer failing to launch is never fatal — the file is saved. */
        }
    }
}
