// Part of the stand-in for the Datalogics PDF Library (see README.md): annotations. Actions,
// view destinations and bookmarks sit in Actions.cs.

namespace Datalogics.PDFL
{
    /// <summary>An annotation on a page.</summary>
    public partial class Annotation
    {
        private protected Annotation()
        {
        }

        /// <summary>The annotation's subtype name, such as "Link" or "Widget".</summary>
        public string Subtype => (PDFObject.Wrap(Dictionary.Elements["/Subtype"], Document) as PDFName)?.Value ?? string.Empty;

        /// <summary>The annotation's flags.</summary>
        public AnnotationFlags Flags
        {
            get => (AnnotationFlags)Dictionary.Elements.GetInteger("/F");
            set => throw new NotSupportedException("Annotation.Flags: issue 5");
        }

        /// <summary>The annotation dictionary.</summary>
        public PDFDict PDFDict => new(Dictionary, Document);

        /// <summary>The annotation's rectangle on the page.</summary>
        public Rect Rect => Page.ToRect(Dictionary.Elements.GetRectangle("/Rect"));

        /// <summary>The annotation's colour (a link's border colour).</summary>
        public Color Color
        {
            set => throw new NotSupportedException("Annotation.Color: issue 5");
        }

        /// <summary>The appearance shown normally.</summary>
        public Form NormalAppearance
        {
            set => throw new NotSupportedException("Annotation.NormalAppearance: issue 5");
        }

        /// <summary>Builds an appearance from the annotation's settings.</summary>
        public Form GenerateAppearance() => throw new NotSupportedException("Annotation.GenerateAppearance: issue 5");
    }

    /// <summary>A link annotation: an area of a page that runs an action.</summary>
    public class LinkAnnotation : Annotation
    {
        /// <summary>Adds a link over <paramref name="rect"/> to <paramref name="page"/>.</summary>
        public LinkAnnotation(Page page, Rect rect) => throw new NotSupportedException("LinkAnnotation..ctor: issue 5");

        /// <summary>The action the link runs.</summary>
        public Action Action
        {
            set => throw new NotSupportedException("LinkAnnotation.Action: issue 5");
        }

        /// <summary>Width of the border.</summary>
        public double BorderStyleWidth
        {
            set => throw new NotSupportedException("LinkAnnotation.BorderStyleWidth: issue 5");
        }

        /// <summary>Style of the border, such as "Solid" or "Dashed".</summary>
        public string BorderStyle
        {
            set => throw new NotSupportedException("LinkAnnotation.BorderStyle: issue 5");
        }
    }
}
