// Part of the stand-in for the Datalogics PDF Library (see README.md): one page of a document,
// handed on to the PDFsharp PdfPage it wraps. This file holds the page boxes and rotation; later
// parts of the class sit in other files.

using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    /// <summary>A page of a <see cref="Document"/>; it stays valid while pages are added or removed around it.</summary>
    public partial class Page : IDisposable
    {
        private const string CropBoxKey = "/CropBox";

        private readonly Document _document;
        private PdfPage _pdfPage;

        internal Page(Document document, PdfPage pdfPage)
        {
            _document = document;
            _pdfPage = pdfPage;
            document.TrackPage(this);
        }

        /// <summary>The document the page belongs to.</summary>
        internal Document Document => _document;

        /// <summary>The PDFsharp page this one hands its work on to; a save of the document replaces it (see <see cref="Document.SaveFull"/>).</summary>
        internal PdfPage PdfPage
        {
            get => _pdfPage;
            set => _pdfPage = value;
        }

        /// <summary>The page's media box.</summary>
        public Rect MediaBox
        {
            get => ToRect(PdfPage.MediaBox);
            set
            {
                PdfPage.MediaBox = ToPdfRectangle(value);
                _document.MarkChanged();
            }
        }

        /// <summary>The page's crop box; the media box when the page has none.</summary>
        public Rect CropBox
        {
            get => PdfPage.Elements.ContainsKey(CropBoxKey) ? ToRect(PdfPage.Elements.GetRectangle(CropBoxKey)) : MediaBox;
            set
            {
                PdfPage.CropBox = ToPdfRectangle(value);
                _document.MarkChanged();
            }
        }

        /// <summary>The page's rotation, clockwise.</summary>
        public PageRotation Rotation
        {
            // A file may hold a negative or a larger multiple of 90.
            get => (PageRotation)(((PdfPage.Rotate % 360) + 360) % 360);
            set
            {
                PdfPage.Rotate = (int)value;
                _document.MarkChanged();
            }
        }

        /// <summary>Releases the page handle; the page itself stays in the document.</summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>Converts a PDFsharp rectangle to a <see cref="Rect"/>.</summary>
        internal static Rect ToRect(PdfRectangle rectangle) => new(rectangle.X1, rectangle.Y1, rectangle.X2, rectangle.Y2);

        /// <summary>Converts a <see cref="Rect"/> to a PDFsharp rectangle.</summary>
        internal static PdfRectangle ToPdfRectangle(Rect rect) => new(new XPoint(rect.LLx, rect.LLy), new XPoint(rect.URx, rect.URy));
    }
}
