using System.Text;
using Datalogics.PDFL;

namespace PdfRestService.Common;

/// <summary>Renders a PDF's bookmark tree as HTML.</summary>
public static class BookmarkRenderer
{
    /// <summary>
    /// The bookmarks under <paramref name="root"/> as nested lists, each title linking to the
    /// page its go-to action opens; empty when the document has no bookmarks.
    /// </summary>
    public static string RenderBookmarks(Bookmark? root)
    {
        if (root?.FirstChild == null)
            return string.Empty;
        var html = new StringBuilder("<nav class=\"bookmarks\">\n<h1>Bookmarks</h1>\n");
        AppendList(root, html);
        return html.Append("</nav>").ToString();
    }

    /// <summary>Appends the children of <paramref name="parent"/> as a list, their own children nested in their items.</summary>
    private static void AppendList(Bookmark parent, StringBuilder html)
    {
        html.Append("<ul>\n");
        for (var bookmark = parent.FirstChild; bookmark != null; bookmark = bookmark.Next)
        {
            var title = HtmlRenderer.Encode(bookmark.Title ?? string.Empty);
            // The page anchors are those HtmlRenderer gives each page's div.
            // A go-to whose destination can't be resolved leaves the title unlinked.
            html.Append(bookmark.Action is GoToAction { Destination: { } destination }
                ? $"<li><a href=\"#page-{destination.PageNumber + 1}\">{title}</a>"
                : $"<li>{title}");
            if (bookmark.FirstChild != null)
            {
                html.Append('\n');
                AppendList(bookmark, html);
            }
            html.Append("</li>\n");
        }
        html.Append("</ul>\n");
    }
}
