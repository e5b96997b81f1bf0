// Part of the stand-in for the Datalogics PDF Library (see README.md): a page's content as
// elements, read from its content streams when first asked for and written back on UpdateContent.

namespace Datalogics.PDFL
{
    public partial class Page
    {
        private Content? _content;

        /// <summary>The page's content as elements; this page handle keeps the same content until it is released.</summary>
        public Content Content => _content ??= ContentParser.Parse(ContentOperations.ReadPage(PdfPage), PdfPage.Elements.GetDictionary("/Resources"), new Matrix(), 0);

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
    }
}
