using System.Windows;
using Microsoft.Win32;

namespace TorlaDor.Local.Services;

/// <summary>
/// File/folder dialogs backed by the classic WPF wrappers (Microsoft.Win32.*). Filter
/// strings use the usual format ("Name|*.ext|All files|*.*").
/// </summary>
public sealed class WinDialogService : IDialogService
{
    public string[] OpenFiles(string filter, bool multiselect)
    {
        var d = new OpenFileDialog { Filter = filter, Multiselect = multiselect };
        // Cancel returns an empty array, so callers may add nothing.
        return d.ShowDialog() == true ? d.FileNames : [];
    }

    public string? SaveFile(string suggestedName, string filter)
    {
        var d = new SaveFileDialog { FileName = suggestedName, Filter = filter };
        // Null means the user cancelled; callers treat it as "Cancelled."
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? PickFolder(string title)
    {
        var d = new OpenFolderDialog { Title = title };
        // Null on cancel; the selected folder is returned as given, without being created or
        // checked here.
        return d.ShowDialog() == true ? d.FolderName : null;
    }
}
