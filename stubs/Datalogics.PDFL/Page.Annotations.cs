// Part of the stand-in for the Datalogics PDF Library (see README.md): the page dictionary as a
// PDF object and the annotations of a page (the page's Annots array), each handed out as an
// Annotation over its PDFsharp dictionary.

using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    public partial class Page
    {
        /// <summary>The page dictionary.</summary>
        public PDFDict PDFDict => new(PdfPage, _document);

        /// <summary>Number of annotations on the page.</summary>
        public int NumAnnotations => Annotations()?.Elements.Count ?? 0;

        /// <summary>Returns the annotation at <paramref name="index"/>.</summary>
        public Annotation GetAnnotation(int index)
        {
            var annotations = CheckedAnnotations(index);
            if (Document.Resolve(annotations.Elements[index]) is not PdfDictionary dictionary)
                throw new LibraryException($"Annotation {index} of the page is not a dictionary.", LibraryException.BadAnnotation);
            return new Annotation(dictionary, _document);
        }

        /// <summary>Removes the annotation at <paramref name="index"/> from the page.</summary>
        public void RemoveAnnotation(int index)
        {
            CheckedAnnotations(index).Elements.RemoveAt(index);
            _document.MarkChanged();
        }

        private PdfArray? Annotations() => Document.Resolve(PdfPage.Elements["/Annots"]) as PdfArray;

        private PdfArray CheckedAnnotations(int index)
        {
            var annotations = Annotations();
            var count = annotations?.Elements.Count ?? 0;
            if (annotations == null || index < 0 || index >= count)
                throw new LibraryException($"Annotation index {index} is out of range (0..{count - 1}).", LibraryException.BadAnnotation);
            return annotations;
        }
    }

    public partial class Annotation
    {
        private PdfDictionary? _dictionary;

        /// <summary>An annotation read from a page.</summary>
        internal Annotation(PdfDictionary dictionary, Document document)
        {
            _dictionary = dictionary;
            Document = document;
        }

        /// <summary>The annotation dictionary in PDFsharp; a subclass that creates its annotation sets it.</summary>
        internal PdfDictionary Dictionary
        {
            get => _dictionary ?? throw new InvalidOperationException("The annotation has no dictionary.");
            private protected set => _dictionary = value;
        }

        /// <summary>The document the annotation belongs to.</summary>
        internal Document? Document { get; private protected set; }
    }
}
