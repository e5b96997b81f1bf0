// Part of the stand-in for the Datalogics PDF Library (see README.md): annotations. Actions,
// view destinations and bookmarks sit in Actions.cs, link annotations in LinkAnnotation.cs.

using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    /// <summary>An annotation on a page.</summary>
    public partial class Annotation : IDisposable
    {
        private protected Annotation()
        {
        }

        /// <summary>Releases the handle; the annotation stays on its page. PDFsharp holds nothing to release.</summary>
        public void Dispose()
        {
        }

        /// <summary>The annotation's subtype name, such as "Link" or "Widget".</summary>
        public string Subtype => (PDFObject.Wrap(Dictionary.Elements["/Subtype"], Document) as PDFName)?.Value ?? string.Empty;

        /// <summary>The annotation's flags.</summary>
        public AnnotationFlags Flags
        {
            get => (AnnotationFlags)Dictionary.Elements.GetInteger("/F");
            set
            {
                Dictionary.Elements.SetInteger("/F", (int)value);
                Document?.MarkChanged();
            }
        }

        /// <summary>The annotation dictionary.</summary>
        public PDFDict PDFDict => new(Dictionary, Document);

        /// <summary>The annotation's rectangle on the page.</summary>
        public Rect Rect => Page.ToRect(Dictionary.Elements.GetRectangle("/Rect"));

        /// <summary>The annotation's colour (a link's border colour).</summary>
        public Color Color
        {
            set
            {
                Dictionary.Elements["/C"] = new PdfArray(Document?.PdfDocument, value.Components.Select(c => (PdfItem)new PdfReal(c)).ToArray());
                Document?.MarkChanged();
            }
        }

        /// <summary>The appearance shown normally.</summary>
        public Form NormalAppearance
        {
            set => SetNormalAppearance(value);
        }

        /// <summary>Builds an appearance from the annotation's settings.</summary>
        public Form GenerateAppearance() => BuildAppearance();
    }
}
