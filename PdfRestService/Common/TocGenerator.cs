using System.Text;

namespace PdfRestService.Common;

/// <summary>Renders the headings an <see cref="HtmlRenderer"/> collected as an HTML table of contents.</summary>
public static class TocGenerator
{
    /// <summary>
    /// The table of contents as an HTML fragment: a list of links to the headings, each
    /// sub-heading in a list under the main heading before it; empty when there are no headings.
    /// </summary>
    public static string RenderToc(List<HtmlTocEntry> entries)
    {
        if (entries.Count == 0)
            return string.Empty;
        var html = new StringBuilder("<nav class=\"toc\">\n<h1>Contents</h1>\n<ul>\n");
        var inSubList = false;
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // A sub-heading opens a nested list inside the open item; a main heading closes both.
            if (entry.Level > 1 && i > 0 && !inSubList)
            {
                html.Append("<ul>\n");
                inSubList = true;
            }
            else if (i > 0)
            {
                html.Append(entry.Level > 1 ? "</li>\n" : inSubList ? "</li>\n</ul>\n</li>\n" : "</li>\n");
                inSubList &= entry.Level > 1;
            }
            html.Append($"<li><a href=\"#{entry.Anchor}\">{HtmlRenderer.Encode(entry.Title)}</a> <span class=\"page-number\">{entry.PageNumber}</span>");
        }
        html.Append(inSubList ? "</li>\n</ul>\n</li>\n" : "</li>\n");
        return html.Append("</ul>\n</nav>").ToString();
    }
}
