// Part of the stand-in for the Datalogics PDF Library (see README.md): actions, view destinations
// and bookmarks, each over its PDFsharp dictionary or array, so what they are given is what is saved.

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    /// <summary>An action run by a link or bookmark.</summary>
    public class Action
    {
        private readonly PdfDictionary _dictionary;
        private readonly Document? _document;

        private protected Action(PdfDictionary dictionary, Document? document)
        {
            _dictionary = dictionary;
            _document = document;
        }

        /// <summary>The action dictionary.</summary>
        public PDFDict PDFDict => new(_dictionary, _document);

        /// <summary>The PDFsharp action dictionary.</summary>
        internal PdfDictionary Dictionary => _dictionary;

        /// <summary>The document the action belongs to; null for one made outside a document.</summary>
        internal Document? Owner => _document;

        /// <summary>The action of <paramref name="dictionary"/>, as its kind (its S entry) gives it.</summary>
        internal static Action FromDictionary(PdfDictionary dictionary, Document document) =>
            dictionary.Elements.GetName("/S") switch
            {
                "/GoTo" => new GoToAction(dictionary, document),
                "/URI" => new URIAction(dictionary, document),
                _ => new Action(dictionary, document)
            };
    }

    /// <summary>An action that goes to a view of a page.</summary>
    public class GoToAction : Action
    {
        /// <summary>Creates an action going to <paramref name="destination"/>.</summary>
        public GoToAction(ViewDestination destination)
            : base(NewGoTo(destination.Array, destination.Document.PdfDocument), destination.Document)
        {
        }

        internal GoToAction(PdfDictionary dictionary, Document document)
            : base(dictionary, document)
        {
        }

        /// <summary>Where the action goes: its D entry, a named destination looked up in the document; null when it leads nowhere.</summary>
        public ViewDestination? Destination
        {
            get
            {
                var document = Owner ?? throw new InvalidOperationException("The action belongs to no document.");
                return ViewDestination.Find(Dictionary.Elements["/D"], document);
            }
        }

        /// <summary>A GoTo action dictionary going to <paramref name="destination"/>.</summary>
        internal static PdfDictionary NewGoTo(PdfItem destination, PdfDocument document)
        {
            var dictionary = new PdfDictionary(document);
            dictionary.Elements.SetName("/S", "/GoTo");
            dictionary.Elements["/D"] = destination;
            return dictionary;
        }
    }

    /// <summary>An action that opens a URI.</summary>
    public class URIAction : Action
    {
        /// <summary>Creates an action opening <paramref name="uri"/>; <paramref name="isMap"/> asks for the click position to be appended.</summary>
        public URIAction(string uri, bool isMap)
            : base(NewUri(uri, isMap), null)
        {
        }

        internal URIAction(PdfDictionary dictionary, Document document)
            : base(dictionary, document)
        {
        }

        private static PdfDictionary NewUri(string uri, bool isMap)
        {
            // Made outside any document: the link it is given to takes it in.
            var dictionary = new PdfDictionary();
            dictionary.Elements.SetName("/S", "/URI");
            dictionary.Elements["/URI"] = new PdfString(uri);
            if (isMap)
                dictionary.Elements["/IsMap"] = new PdfBoolean(true);
            return dictionary;
        }
    }

    /// <summary>A view of a page: the page, a fit type, a rectangle and a zoom.</summary>
    public class ViewDestination
    {
        // Named destinations that name one another are followed this far, so a loop cannot spin forever.
        private const int MaxNameHops = 8;

        /// <summary>
        /// Creates a destination on the 0-based <paramref name="pageNumber"/>: the fit type
        /// (XYZ, Fit, FitH, FitV, FitR, FitB, FitBH, FitBV) takes from <paramref name="destRect"/>
        /// and <paramref name="zoom"/> the numbers it needs.
        /// </summary>
        public ViewDestination(Document document, int pageNumber, string fitType, Rect destRect, double zoom)
        {
            if (pageNumber < 0 || pageNumber >= document.NumPages)
                throw new LibraryException($"Page index {pageNumber} is out of range (0..{document.NumPages - 1}).", LibraryException.BadPageIndex);
            Document = document;
            Array = new PdfArray(document.PdfDocument);
            Array.Elements.Add(document.PdfDocument.Pages[pageNumber].Reference!);
            Array.Elements.Add(new PdfName("/" + fitType));
            double[] numbers = fitType switch
            {
                "XYZ" => [destRect.Left, destRect.Top, zoom],
                "FitH" or "FitBH" => [destRect.Top],
                "FitV" or "FitBV" => [destRect.Left],
                "FitR" => [destRect.Left, destRect.Bottom, destRect.Right, destRect.Top],
                _ => []
            };
            foreach (var number in numbers)
                Array.Elements.Add(new PdfReal(number));
        }

        private ViewDestination(PdfArray array, Document document)
        {
            Array = array;
            Document = document;
        }

        /// <summary>The destination array.</summary>
        internal PdfArray Array { get; }

        /// <summary>The document the destination points into.</summary>
        internal Document Document { get; }

        /// <summary>The 0-based page number, or -1 when the page is not in the document.</summary>
        public int PageNumber
        {
            get
            {
                var target = Array.Elements.Count > 0 ? Array.Elements[0] : null;
                if (target is PdfInteger number)
                    return number.Value;
                var pages = Document.PdfDocument.Pages;
                for (var i = 0; i < pages.Count; i++)
                {
                    if (target is PdfReference reference ? pages[i].Internals.ObjectID == reference.ObjectID : ReferenceEquals(pages[i], target))
                        return i;
                }
                return -1;
            }
        }

        /// <summary>
        /// The destination that <paramref name="item"/> gives: an array, a dictionary holding one
        /// in D, or a name or string looked up in the catalog's Dests dictionary or Dests name
        /// tree; null when there is none.
        /// </summary>
        internal static ViewDestination? Find(PdfItem? item, Document document)
        {
            for (var hop = 0; hop < MaxNameHops; hop++)
            {
                item = Document.Resolve(item);
                switch (item)
                {
                    case PdfArray array:
                        return new ViewDestination(array, document);
                    case PdfDictionary dictionary:
                        item = dictionary.Elements["/D"];
                        break;
                    case PdfName name:
                        item = Document.Resolve(document.PdfDocument.Internals.Catalog.Elements["/Dests"]) is PdfDictionary dests ? dests.Elements[name.Value] : null;
                        break;
                    case PdfString text:
                        var finder = new NamedEntryFinder(text.Value);
                        document.GetNameTree("Dests")?.EnumEntries(finder);
                        item = finder.Found?.Item;
                        break;
                    default:
                        return null;
                }
            }
            return null;
        }

        /// <summary>Stops a name-tree walk at the entry whose key is the given string.</summary>
        private sealed class NamedEntryFinder(string key) : PDFObjectEnumProc
        {
            public PDFObject? Found { get; private set; }

            public override bool Call(PDFObject entryKey, PDFObject value)
            {
                if (entryKey is not PDFString text || text.Value != key)
                    return true;
                Found = value;
                return false;
            }
        }
    }

    /// <summary>A bookmark (outline item); its siblings and children follow as a linked tree.</summary>
    public class Bookmark
    {
        private readonly PdfDictionary? _dictionary;
        private readonly Document _document;
        private readonly bool _isRoot;

        internal Bookmark(PdfDictionary? dictionary, Document document, bool isRoot)
        {
            _dictionary = dictionary;
            _document = document;
            _isRoot = isRoot;
        }

        /// <summary>The bookmark's title; the root's is empty.</summary>
        public string Title => _isRoot || _dictionary == null ? string.Empty : _dictionary.Elements.GetString("/Title");

        /// <summary>
        /// The action the bookmark runs: its A entry, or a GoTo action made from its Dest entry;
        /// null for the root and for a bookmark that does nothing.
        /// </summary>
        public Action? Action
        {
            get
            {
                if (_isRoot || _dictionary == null)
                    return null;
                if (Document.Resolve(_dictionary.Elements["/A"]) is PdfDictionary action)
                    return Datalogics.PDFL.Action.FromDictionary(action, _document);
                var destination = _dictionary.Elements["/Dest"];
                return destination == null ? null : new GoToAction(GoToAction.NewGoTo(destination, _document.PdfDocument), _document);
            }
        }

        /// <summary>The first child, or null.</summary>
        public Bookmark? FirstChild => Link("/First");

        /// <summary>The next sibling, or null; the root has none.</summary>
        public Bookmark? Next => _isRoot ? null : Link("/Next");

        /// <summary>Whether the bookmark has children.</summary>
        public bool HasChildren() => FirstChild != null;

        private Bookmark? Link(string key) =>
            Document.Resolve(_dictionary?.Elements[key]) is PdfDictionary linked ? new Bookmark(linked, _document, false) : null;
    }
}
