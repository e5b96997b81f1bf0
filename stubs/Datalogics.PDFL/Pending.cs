// Part of the stand-in for the Datalogics PDF Library (see README.md): the members of Document
// and Page whose work belongs to a later issue. Each throws NotSupportedException naming its
// issue until that issue moves it, done, into a file of its own.

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>The document catalog.</summary>
        public PDFDict Root => throw new NotSupportedException("Document.Root: issue 4");

        /// <summary>The root of the bookmark tree (it has no title of its own).</summary>
        public Bookmark BookmarkRoot => throw new NotSupportedException("Document.BookmarkRoot: issue 4");

        /// <summary>The base URI of the document's links.</summary>
        public string BaseURI => throw new NotSupportedException("Document.BaseURI: issue 4");

        /// <summary>The XMP metadata packet.</summary>
        public string XMPMetadata
        {
            get => throw new NotSupportedException("Document.XMPMetadata: issue 4");
            set => throw new NotSupportedException("Document.XMPMetadata: issue 4");
        }

        /// <summary>Returns the name tree <paramref name="name"/> of the catalog's Names dictionary, or null.</summary>
        public NameTree? GetNameTree(string name) => throw new NotSupportedException("Document.GetNameTree: issue 4");

        /// <summary>Turns XFA form fields into AcroForm fields.</summary>
        public void ConvertXFAFieldsToAcroFormFields() => throw new NotSupportedException("Document.ConvertXFAFieldsToAcroFormFields: issue 4");

        /// <summary>Applies every redaction marked on the pages.</summary>
        public void ApplyRedactions() => throw new NotSupportedException("Document.ApplyRedactions: issue 5");

        /// <summary>Converts the colours of every page.</summary>
        public void ColorConvertPages(ColorConvertParams parameters) => throw new NotSupportedException("Document.ColorConvertPages: issue 5");

        /// <summary>Flattens transparency on every page.</summary>
        public void FlattenTransparency() => throw new NotSupportedException("Document.FlattenTransparency: issue 5");
    }

    public partial class Page
    {
        /// <summary>The page dictionary.</summary>
        public PDFDict PDFDict => throw new NotSupportedException("Page.PDFDict: issue 4");

        /// <summary>Number of annotations on the page.</summary>
        public int NumAnnotations => throw new NotSupportedException("Page.NumAnnotations: issue 4");

        /// <summary>Returns the annotation at <paramref name="index"/>.</summary>
        public Annotation GetAnnotation(int index) => throw new NotSupportedException("Page.GetAnnotation: issue 4");

        /// <summary>Removes the annotation at <paramref name="index"/>.</summary>
        public void RemoveAnnotation(int index) => throw new NotSupportedException("Page.RemoveAnnotation: issue 4");

        /// <summary>Whether the page uses transparency.</summary>
        public bool HasTransparency(bool includeAnnotations) => throw new NotSupportedException("Page.HasTransparency: issue 5");

        /// <summary>Renders the <paramref name="area"/> of the page to an image.</summary>
        public Image GetImage(Rect area, PageImageParams parameters) => throw new NotSupportedException("Page.GetImage: issue 6");
    }
}
