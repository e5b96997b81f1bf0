using System.Net;
using System.Text;
using Datalogics.PDFL;
using UglyToad.PdfPig.Content;
using PigDocument = UglyToad.PdfPig.PdfDocument;
using PigPage = UglyToad.PdfPig.Content.Page;
using PigWord = UglyToad.PdfPig.Content.Word;

namespace PdfRestService.Common;

/// <summary>One heading met while rendering, for the generated table of contents.</summary>
public class HtmlTocEntry
{
    /// <summary>The heading's text.</summary>
    public required string Title { get; init; }

    /// <summary>The id of the heading element in the page HTML.</summary>
    public required string Anchor { get; init; }

    /// <summary>1 for a main heading, 2 for a sub-heading.</summary>
    public int Level { get; init; }

    /// <summary>The 1-based page the heading is on.</summary>
    public int PageNumber { get; init; }
}

/// <summary>
/// Renders an open PDF document as HTML, one fragment per page, and collects the headings it
/// meets as table-of-contents entries.
/// </summary>
public class HtmlRenderer
{
    // A line whose letters are this much larger than the page's body text is a heading, and a
    // main heading from TopLevelRatio on; lines further apart than ParagraphGap times their size
    // start a new paragraph.
    private const double HeadingRatio = 1.15;
    private const double TopLevelRatio = 1.6;
    private const double ParagraphGap = 1.8;

    /// <summary>The HTML of each page, in page order.</summary>
    public List<string> HtmlPages { get; } = new();

    /// <summary>The headings found, in reading order.</summary>
    public List<HtmlTocEntry> TocEntries { get; } = new();

    /// <summary>
    /// Renders every page of <paramref name="document"/> into HtmlPages: its text as headings and
    /// paragraphs and, with <see cref="HtmlOutputMode.TextWithImage"/>, its images inline, all in
    /// their order down the page. Every fragment is well-formed XHTML, so the EPUB export can take it.
    /// </summary>
    public void RenderDocument(Document document, HtmlOutputMode mode)
    {
        // PdfPig reads each letter's size and each image's bytes, which the library's word finder
        // does not give: it reads the document as the library saves it, with every page unturned,
        // since PdfPig places a turned page's letters and images as the page is shown.
        using var buffer = new MemoryStream();
        document.Save(SaveFlags.Full, buffer);
        buffer.Position = 0;
        using var unturned = new MemoryStream();
        using (var copy = new Document(buffer))
        {
            for (var i = 0; i < copy.NumPages; i++)
                copy.GetPage(i).Rotation = PageRotation.Rotate0;
            copy.Save(SaveFlags.Full, unturned);
        }
        using var pdf = PigDocument.Open(unturned.ToArray());
        foreach (var page in pdf.GetPages())
            HtmlPages.Add(RenderPage(page, mode));
    }

    private string RenderPage(PigPage page, HtmlOutputMode mode)
    {
        var lines = Lines(page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)));
        // The body size is the size most of the page's letters have.
        var bodySize = lines.SelectMany(l => l.Words).SelectMany(w => w.Letters)
            .GroupBy(l => Math.Round(l.PointSize * 2) / 2).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

        var blocks = new List<(double Top, string Html)>();
        var paragraph = new List<Line>();
        void EndParagraph()
        {
            if (paragraph.Count > 0)
                blocks.Add((paragraph[0].Top, $"<p>{string.Join(" ", paragraph.Select(l => Encode(l.Text)))}</p>"));
            paragraph.Clear();
        }

        foreach (var line in lines)
        {
            if (bodySize > 0 && line.Size >= bodySize * HeadingRatio)
            {
                EndParagraph();
                var level = line.Size >= bodySize * TopLevelRatio ? 1 : 2;
                var anchor = $"page-{page.Number}-heading-{TocEntries.Count(e => e.PageNumber == page.Number) + 1}";
                TocEntries.Add(new HtmlTocEntry { Title = line.Text, Anchor = anchor, Level = level, PageNumber = page.Number });
                blocks.Add((line.Top, $"<h{level + 1} id=\"{anchor}\">{Encode(line.Text)}</h{level + 1}>"));
                continue;
            }
            if (paragraph.Count > 0 && paragraph[^1].Baseline - line.Baseline > line.Size * ParagraphGap)
                EndParagraph();
            paragraph.Add(line);
        }
        EndParagraph();

        if (mode == HtmlOutputMode.TextWithImage)
        {
            var index = 0;
            foreach (var image in page.GetImages())
            {
                var source = DataUri(image);
                if (source == null)
                    continue;
                index++;
                blocks.Add((image.Bounds.Top, $"<img src=\"{source}\" alt=\"Image {index} on page {page.Number}\" " +
                    $"width=\"{(int)Math.Round(image.Bounds.Width)}\" height=\"{(int)Math.Round(image.Bounds.Height)}\" />"));
            }
        }

        var html = new StringBuilder().Append($"<div class=\"page\" id=\"page-{page.Number}\">\n");
        foreach (var block in blocks.OrderByDescending(b => b.Top))
            html.Append(block.Html).Append('\n');
        return html.Append("</div>").ToString();
    }

    /// <summary>A line of text: its words, where it sits, and the size of its largest letters.</summary>
    private sealed record Line(List<PigWord> Words, double Baseline, double Top)
    {
        public double Size => Words.SelectMany(w => w.Letters).Max(l => l.PointSize);

        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    /// <summary>
    /// Groups words into lines, top to bottom: a word joins the line above when its baseline lies
    /// within half its height of that line's; each line reads left to right.
    /// </summary>
    private static List<Line> Lines(IEnumerable<PigWord> words)
    {
        var lines = new List<Line>();
        foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
        {
            if (lines.Count > 0 && lines[^1].Baseline - word.BoundingBox.Bottom <= word.BoundingBox.Height / 2)
                lines[^1] = lines[^1] with { Top = Math.Max(lines[^1].Top, word.BoundingBox.Top) };
            else
                lines.Add(new Line(new List<PigWord>(), word.BoundingBox.Bottom, word.BoundingBox.Top));
            lines[^1].Words.Add(word);
        }
        foreach (var line in lines)
            line.Words.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
        return lines;
    }

    /// <summary>The image as a data URI: PNG where PdfPig can decode it, else its JPEG stream as it is; null for other encodings.</summary>
    private static string? DataUri(IPdfImage image)
    {
        if (image.TryGetPng(out var png))
            return "data:image/png;base64," + Convert.ToBase64String(png);
        var raw = image.RawBytes;
        return raw.Length > 2 && raw[0] == 0xFF && raw[1] == 0xD8
            ? "data:image/jpeg;base64," + Convert.ToBase64String(raw)
            : null;
    }

    /// <summary>Escapes text for HTML and XHTML alike (numeric references only).</summary>
    internal static string Encode(string text) => WebUtility.HtmlEncode(text);
}
