// Part of the stand-in for the Datalogics PDF Library (see README.md): annotations, actions,
// view destinations and bookmarks.

namespace Datalogics.PDFL
{
    /// <summary>An annotation on a page.</summary>
    public class Annotation
    {
        private protected Annotation()
        {
        }

        /// <summary>The annotation's subtype name, such as "Link" or "Widget".</summary>
        public string Subtype => throw new NotSupportedException("Annotation.Subtype: issue 4");

        /// <summary>The annotation's flags.</summary>
        public AnnotationFlags Flags
        {
            get => throw new NotSupportedException("Annotation.Flags: issue 4");
            set => throw new NotSupportedException("Annotation.Flags: issue 5");
        }

        /// <summary>The annotation dictionary.</summary>
        public PDFDict PDFDict => throw new NotSupportedException("Annotation.PDFDict: issue 4");

        /// <summary>The annotation's rectangle on the page.</summary>
        public Rect Rect => throw new NotSupportedException("Annotation.Rect: issue 4");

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

    /// <summary>An action run by a link or bookmark.</summary>
    public class Action
    {
        private protected Action()
        {
        }

        /// <summary>The action dictionary.</summary>
        public PDFDict PDFDict => throw new NotSupportedException("Action.PDFDict: issue 4");
    }

    /// <summary>An action that goes to a view of a page.</summary>
    public class GoToAction : Action
    {
        /// <summary>Creates an action going to <paramref name="destination"/>.</summary>
        public GoToAction(ViewDestination destination) => throw new NotSupportedException("GoToAction..ctor: issue 4");

        /// <summary>Where the action goes.</summary>
        public ViewDestination Destination => throw new NotSupportedException("GoToAction.Destination: issue 4");
    }

    /// <summary>An action that opens a URI.</summary>
    public class URIAction : Action
    {
        /// <summary>Creates an action opening <paramref name="uri"/>.</summary>
        public URIAction(string uri, bool isMap) => throw new NotSupportedException("URIAction..ctor: issue 4");
    }

    /// <summary>A view of a page: the page, a fit type, a rectangle and a zoom.</summary>
    public class ViewDestination
    {
        /// <summary>Creates a destination on the 0-based <paramref name="pageNumber"/>.</summary>
        public ViewDestination(Document document, int pageNumber, string fitType, Rect destRect, double zoom) =>
            throw new NotSupportedException("ViewDestination..ctor: issue 4");

        /// <summary>The 0-based page number.</summary>
        public int PageNumber => throw new NotSupportedException("ViewDestination.PageNumber: issue 4");
    }

    /// <summary>A bookmark (outline item); its siblings and children follow as a linked tree.</summary>
    public class Bookmark
    {
        private Bookmark()
        {
        }

        /// <summary>The bookmark's title.</summary>
        public string Title => throw new NotSupportedException("Bookmark.Title: issue 4");

        /// <summary>The action the bookmark runs.</summary>
        public Action Action => throw new NotSupportedException("Bookmark.Action: issue 4");

        /// <summary>The first child, or null.</summary>
        public Bookmark? FirstChild => throw new NotSupportedException("Bookmark.FirstChild: issue 4");

        /// <summary>The next sibling, or null.</summary>
        public Bookmark? Next => throw new NotSupportedException("Bookmark.Next: issue 4");

        /// <summary>Whether the bookmark has children.</summary>
        public bool HasChildren() => throw new NotSupportedException("Bookmark.HasChildren: issue 4");
    }
}
