using Datalogics.PDFL;

namespace PdfRestService.Common;

/// <summary>One heading met while rendering, for the generated table of contents.</summary>
public class HtmlTocEntry
{
}

/// <summary>
/// Renders an open PDF document as HTML, one fragment per page, and collects the headings it
/// meets as table-of-contents entries.
/// </summary>
public class HtmlRenderer
{
    /// <summary>The HTML of each page, in page order.</summary>
    public List<string> HtmlPages { get; } = new();

    /// <summary>The headings found, in reading order.</summary>
    public List<HtmlTocEntry> TocEntries { get; } = new();

    /// <summary>Renders every page of <paramref name="document"/> into HtmlPages.</summary>
    public void RenderDocument(Document document, HtmlOutputMode mode)
    {
        throw new NotSupportedException("HtmlRenderer.RenderDocument: issue 6");
    }
}
