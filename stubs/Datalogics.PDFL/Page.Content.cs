// Part of the stand-in for the Datalogics PDF Library (see README.md): a page's content as
// elements, read from its content streams when first asked for and written back on UpdateContent.

using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    public partial class Page
    {
        private Content? _content;

        /// <summary>The page's content as elements; this page handle keeps the same content until it is released.</summary>
        public Content Content => _content ??= ContentParser.Parse(ContentBytes(), PdfPage.Elements.GetDictionary("/Resources"), new Matrix(), 0);

        /// <summary>
        /// Writes the elements of <see cref="Content"/> back into the page: what the page held,
        /// with the elements that were scaled or moved transformed, then the elements added.
        /// </summary>
        public void UpdateContent()
        {
            if (_content == null)
                return;
            var builder = new ContentBuilder(PdfPage);
            _content.Write(builder);
            builder.Commit();
            _document.MarkChanged();
        }

        /// <summary>The page's content streams, filters undone, joined by line ends.</summary>
        private byte[] ContentBytes()
        {
            var contents = Document.Resolve(PdfPage.Elements["/Contents"]);
            var streams = contents switch
            {
                PdfArray array => array.Elements.Select(item => Document.Resolve(item) as PdfDictionary),
                PdfDictionary stream => new[] { stream },
                _ => Enumerable.Empty<PdfDictionary?>()
            };
            using var joined = new MemoryStream();
            foreach (var stream in streams)
            {
                if (stream == null)
                    continue;
                joined.Write(ContentParser.StreamBytes(stream));
                joined.WriteByte((byte)'\n');
            }
            return joined.ToArray();
        }
    }
}
