namespace PdfRestService.Common;

/// <summary>Renders the headings an <see cref="HtmlRenderer"/> collected as an HTML table of contents.</summary>
public static class TocGenerator
{
    /// <summary>The table of contents as an HTML fragment.</summary>
    public static string RenderToc(List<HtmlTocEntry> entries)
    {
        throw new NotSupportedException("TocGenerator.RenderToc: issue 6");
    }
}
