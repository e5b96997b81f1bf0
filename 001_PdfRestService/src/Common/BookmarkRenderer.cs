using Datalogics.PDFL;

namespace PdfRestService.Common;

/// <summary>Renders a PDF's bookmark tree as HTML.</summary>
public static class BookmarkRenderer
{
    /// <summary>The bookmarks under <paramref name="root"/> as an HTML fragment.</summary>
    public static string RenderBookmarks(Bookmark? root)
    {
        throw new NotSupportedException("BookmarkRenderer.RenderBookmarks: issue 6");
    }
}
