using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using PdfRestService.Services;

namespace TorlaDor.Local.Services;

/// <summary>Thin abstraction over file open/save dialogs (keeps ViewModels testable).</summary>
public interface IDialogService
{
    /// <summary>
    /// Returns an empty array, never null, when the user cancels, by the declared type.
    /// </summary>
    string[] OpenFiles(string filter, bool multiselect);
    string? SaveFile(string suggestedName, string filter);
    string? PickFolder(string title);
}
