/*
 * Holds service settings for directories, upload and expiry limits, and logging, each starting
 * with a default value.
 */
namespace PdfRestService.Models;

public class AppSettings
{
    /// <summary>
    /// Directory defaults are relative names, not absolute paths.
    /// </summary>
    public string TempDirectory { get; set; } = "Temp";

    public string UploadDirectory { get; set; } = "Uploads";

    public int TempFileExpirationMinutes { get; set; } = 60;

    public int MaxUploadSizeMB { get; set; } = 50;

    public string ConfigDirectory { get; set; } = "Configs";

    public string TemplatesDirectory { get; set; } = "Templates";

    public bool EnableOperationLogging { get; set; } = true;
}
