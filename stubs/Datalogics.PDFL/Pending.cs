// Part of the stand-in for the Datalogics PDF Library (see README.md): the members of Document
// and Page whose work belongs to a later issue. Each throws NotSupportedException naming its
// issue until that issue moves it, done, into a file of its own.

namespace Datalogics.PDFL
{
    public partial class Document
    {

        /// <summary>Applies every redaction marked on the pages.</summary>
        public void ApplyRedactions() => throw new NotSupportedException("Document.ApplyRedactions: issue 5");

        /// <summary>Converts the colours of every page.</summary>
        public void ColorConvertPages(ColorConvertParams parameters) => throw new NotSupportedException("Document.ColorConvertPages: issue 5");

        /// <summary>Flattens transparency on every page.</summary>
        public void FlattenTransparency() => throw new NotSupportedException("Document.FlattenTransparency: issue 5");
    }

    public partial class Page
    {
        /// <summary>Whether the page uses transparency.</summary>
        public bool HasTransparency(bool includeAnnotations) => throw new NotSupportedException("Page.HasTransparency: issue 5");
    }
}
