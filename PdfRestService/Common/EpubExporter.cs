using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PdfRestService.Common;

/// <summary>Packages HTML as an EPUB book.</summary>
public static class EpubExporter
{
    private const string XhtmlNamespace = "http://www.w3.org/1999/xhtml";

    private static readonly Regex BodyPattern = new(@"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex DataImagePattern = new(@"src=""data:image/(png|jpeg|gif);base64,([A-Za-z0-9+/=]+)""");
    private static readonly Regex HeadingPattern = new(@"<h([1-6])[^>]*\bid=""([^""]+)""[^>]*>(.*?)</h\1>", RegexOptions.Singleline);

    /// <summary>
    /// The EPUB 3 file's bytes, holding the body of <paramref name="html"/> as its one content
    /// document: the <c>mimetype</c> entry stored uncompressed and first, META-INF/container.xml,
    /// the package document (metadata, manifest, spine), a navigation document listing the
    /// headings, and each inline data image as a file of its own.
    /// </summary>
    public static byte[] Export(string html, string outputFileName)
    {
        var title = Path.GetFileNameWithoutExtension(outputFileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(title))
            title = "Document";

        var bodyMatch = BodyPattern.Match(html);
        var body = bodyMatch.Success ? bodyMatch.Groups[1].Value : html;
        // Images move out of the markup into files the package lists.
        var images = new List<(string Name, string MediaType, byte[] Bytes)>();
        body = DataImagePattern.Replace(body, match =>
        {
            var extension = match.Groups[1].Value == "jpeg" ? "jpg" : match.Groups[1].Value;
            var name = $"images/image{images.Count + 1}.{extension}";
            images.Add((name, "image/" + match.Groups[1].Value, Convert.FromBase64String(match.Groups[2].Value)));
            return $"src=\"{name}\"";
        });
        // An EPUB content document is XML: markup that does not parse goes in as escaped text.
        try
        {
            XElement.Parse($"<body xmlns=\"{XhtmlNamespace}\">{body}</body>");
        }
        catch (System.Xml.XmlException)
        {
            body = $"<pre>{HtmlRenderer.Encode(Regex.Replace(body, "<[^>]+>", string.Empty))}</pre>";
        }

        var headings = HeadingPattern.Matches(body)
            .Select(m => (Anchor: m.Groups[2].Value, Text: Regex.Replace(m.Groups[3].Value, "<[^>]+>", string.Empty).Trim()))
            .Where(h => h.Text.Length > 0)
            .ToList();
        var navItems = headings.Count > 0
            ? string.Concat(headings.Select(h => $"<li><a href=\"content.xhtml#{h.Anchor}\">{h.Text}</a></li>\n"))
            : $"<li><a href=\"content.xhtml\">{HtmlRenderer.Encode(title)}</a></li>\n";

        // The identifier is derived from the content, so the same book always gets the same one.
        var identifier = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(html))).ToString();
        var encodedTitle = HtmlRenderer.Encode(title);

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            AddEntry(zip, "mimetype", "application/epub+zip", CompressionLevel.NoCompression);
            AddEntry(zip, "META-INF/container.xml",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n" +
                "<rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles>\n" +
                "</container>");
            AddEntry(zip, "OEBPS/content.opf",
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"book-id\">\n" +
                "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
                $"<dc:identifier id=\"book-id\">urn:uuid:{identifier}</dc:identifier>\n" +
                $"<dc:title>{encodedTitle}</dc:title>\n" +
                // The PDF does not say its language: "und" is the tag for an undetermined one.
                "<dc:language>und</dc:language>\n" +
                $"<meta property=\"dcterms:modified\">{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}</meta>\n" +
                "</metadata>\n<manifest>\n" +
                "<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>\n" +
                "<item id=\"content\" href=\"content.xhtml\" media-type=\"application/xhtml+xml\"/>\n" +
                string.Concat(images.Select((image, i) => $"<item id=\"image{i + 1}\" href=\"{image.Name}\" media-type=\"{image.MediaType}\"/>\n")) +
                "</manifest>\n<spine>\n<itemref idref=\"content\"/>\n</spine>\n</package>");
            AddEntry(zip, "OEBPS/nav.xhtml", XhtmlDocument(encodedTitle,
                $"<nav epub:type=\"toc\" id=\"toc\">\n<h1>{encodedTitle}</h1>\n<ol>\n{navItems}</ol>\n</nav>"));
            AddEntry(zip, "OEBPS/content.xhtml", XhtmlDocument(encodedTitle, body));
            foreach (var image in images)
            {
                var entry = zip.CreateEntry("OEBPS/" + image.Name, CompressionLevel.Optimal);
                using var stream = entry.Open();
                stream.Write(image.Bytes);
            }
        }
        return buffer.ToArray();
    }

    private static string XhtmlDocument(string encodedTitle, string body) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE html>\n" +
        $"<html xmlns=\"{XhtmlNamespace}\" xmlns:epub=\"http://www.idpf.org/2007/ops\">\n" +
        $"<head><meta charset=\"UTF-8\"/><title>{encodedTitle}</title></head>\n<body>\n{body}\n</body>\n</html>";

    private static void AddEntry(ZipArchive zip, string name, string text, CompressionLevel level = CompressionLevel.Optimal)
    {
        var entry = zip.CreateEntry(name, level);
        using var stream = entry.Open();
        // No byte order mark: the mimetype entry must be exactly its ASCII text.
        stream.Write(new UTF8Encoding(false).GetBytes(text));
    }
}
