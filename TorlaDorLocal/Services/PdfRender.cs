using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorlaDor.Local.Services;

/// <summary>
/// Rendering for the in-app viewer. Delegates to the SAME
/// <see cref="PdfRestService.Services.IPdfService"/> the Viewer button uses, so the browse
/// renderer is byte-for-byte what the web API's DownloadImage route produces — no second
/// renderer to drift out of sync.
/// </summary>
public static class PdfRender
{
    /// <summary>
    /// The service works on an IFormFile, so the path is wrapped; the stream opens now and is
    /// disposed by the service.
    /// </summary>
    public static Task<List<byte[]>> RenderAsync(string path, int dpi = 96, int? maxPages = null) =>
        EngineDispatch.Run(() => PdfEngine.PdfService.RenderPdfPagesAsync(LocalFile.ToFormFile(path), dpi, maxPages));

    public static Task<List<byte[]>> RenderBytesAsync(byte[] pdf, int dpi = 96, int? maxPages = null) =>
        EngineDispatch.Run(() => PdfEngine.PdfService.RenderPdfPagesAsync(
            LocalFile.FromBytes(pdf, "doc.pdf"), dpi, maxPages));

    /// <summary>
    /// Converts one rendered page's PNG bytes into an image source for the viewer.
    /// </summary>
    public static ImageSource ToImage(byte[] png)
    {
        BitmapImage bmp = new();
        using MemoryStream ms = new(png);
        bmp.BeginInit();
        // OnLoad decodes fully during EndInit, so disposing the stream afterwards is allowed.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        // Freezing lets the image be used from threads other than the one that built it.
        bmp.Freeze();
        return bmp;
    }
}
