using System.IO;
using Microsoft.AspNetCore.Http;

namespace TorlaDor.Local.Services;

/// <summary>
/// Wraps an on-disk file as an <see cref="IFormFile"/> so the desktop can call the same
/// <c>PdfRestService.Services</c> methods the web API does, with zero service changes.
/// The stream is opened lazily and disposed by the service; nothing is ever uploaded
/// because none of these services do network IO — they only touch memory + the local
/// config/license files.
/// </summary>
public static class LocalFile
{
    public static IFormFile ToFormFile(string path, string? contentType = null)
    {
        // The caller's consumer owns and disposes this stream; it stays open until then.
        FileStream stream = File.OpenRead(path);
        string name = Path.GetFileName(path);
        // Headers must be non-null, or setting ContentType on a FormFile throws.
        return new FormFile(stream, 0, stream.Length, name, name)
        {
            Headers = new HeaderDictionary(),
            ContentType = contentType ?? GuessContentType(name),
        };
    }

    /// <summary>
    /// Like <see cref="ToFormFile(string, string?)"/>, but wraps bytes that don't live on disk.
    /// Used when a pageless format (e.g. Excel) needs to be converted to PDF in-process first:
    /// the converted PDF is handed straight back to a service as an <see cref="IFormFile"/>
    /// without ever being written to a temp file.
    /// </summary>
    public static IFormFile FromBytes(byte[] bytes, string fileName, string? contentType = null)
    {
        // Length comes from the array, so the whole buffer is exposed from offset 0.
        MemoryStream stream = new(bytes);
        return new FormFile(stream, 0, stream.Length, fileName, fileName)
        {
            Headers = new HeaderDictionary(),
            ContentType = contentType ?? GuessContentType(fileName),
        };
    }

    /// <summary>
    /// Matching ignores case; unknown or missing extensions fall back to application/octet-stream.
    /// </summary>
    private static string GuessContentType(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".tif" or ".tiff" => "image/tiff",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            _ => "application/octet-stream",
        };
}
