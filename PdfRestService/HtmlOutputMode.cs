namespace PdfRestService;

/// <summary>
/// What a page turns into when a PDF is rendered as HTML. It sits in the root namespace, where
/// both the engine's HTML renderer and the desktop catalog (which imports PdfRestService) see it.
/// </summary>
public enum HtmlOutputMode
{
    /// <summary>The page's text only.</summary>
    TextOnly,
    /// <summary>The page's text and its images.</summary>
    TextWithImage
}
