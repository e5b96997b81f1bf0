namespace PdfRestService.Common;

/// <summary>Packages HTML as an EPUB book.</summary>
public static class EpubExporter
{
    /// <summary>The EPUB file's bytes, holding <paramref name="html"/> as its content.</summary>
    public static byte[] Export(string html, string outputFileName)
    {
        throw new NotSupportedException("EpubExporter.Export: issue 6");
    }
}
