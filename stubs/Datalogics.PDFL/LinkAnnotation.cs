// Part of the stand-in for the Datalogics PDF Library (see README.md): link annotations made on a
// page, their action, border and colour, and an annotation's appearance built from them.

using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    /// <summary>A link annotation: an area of a page that runs an action.</summary>
    public class LinkAnnotation : Annotation
    {
        /// <summary>Adds a link over <paramref name="rect"/> to <paramref name="page"/>; it has no border until one is set.</summary>
        public LinkAnnotation(Page page, Rect rect)
        {
            var pdf = page.Document.PdfDocument;
            var dictionary = new PdfDictionary(pdf);
            dictionary.Elements.SetName("/Type", "/Annot");
            dictionary.Elements.SetName("/Subtype", "/Link");
            dictionary.Elements["/Rect"] = Page.ToPdfRectangle(rect);
            dictionary.Elements["/Border"] = new PdfArray(pdf, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
            dictionary.Elements["/P"] = page.PdfPage.Reference;
            pdf.Internals.AddObject(dictionary);
            page.PdfPage.Annotations.Elements.Add(dictionary.Reference!);
            Dictionary = dictionary;
            Document = page.Document;
            page.Document.MarkChanged();
        }

        /// <summary>
        /// The action the link runs. A go-to action of another document (a contents page made
        /// apart and then inserted into the document it lists) goes through a named destination
        /// of that document, so that the link leads to the page once the two are one.
        /// </summary>
        public Action Action
        {
            set
            {
                var own = Document!;
                Dictionary.Elements.Remove("/Dest");
                Dictionary.Elements["/A"] = value is GoToAction && value.Owner != null && value.Owner != own
                    ? GoToAction.NewGoTo(NamedDestination(value.Owner, value.Dictionary.Elements["/D"]), own.PdfDocument)
                    : value.Dictionary.Clone();
                own.MarkChanged();
            }
        }

        /// <summary>Width of the border.</summary>
        public double BorderStyleWidth
        {
            set
            {
                BorderStyleDictionary().Elements.SetReal("/W", value);
                Dictionary.Elements["/Border"] = new PdfArray(Document!.PdfDocument, new PdfInteger(0), new PdfInteger(0), new PdfReal(value));
                Document.MarkChanged();
            }
        }

        /// <summary>Style of the border: "Solid", "Dashed", "Beveled", "Inset" or "Underline" (any other is solid).</summary>
        public string BorderStyle
        {
            set
            {
                var style = BorderStyleDictionary();
                style.Elements.SetName("/S", value?.Trim().ToLowerInvariant() switch
                {
                    "dashed" => "/D",
                    "beveled" => "/B",
                    "inset" => "/I",
                    "underline" => "/U",
                    _ => "/S"
                });
                Document!.MarkChanged();
            }
        }

        private PdfDictionary BorderStyleDictionary()
        {
            if (Dictionary.Elements.GetDictionary("/BS") is { } style)
                return style;
            style = new PdfDictionary(Document!.PdfDocument);
            style.Elements.SetName("/Type", "/Border");
            style.Elements.SetReal("/W", 0);
            Dictionary.Elements["/BS"] = style;
            return style;
        }

        /// <summary>
        /// The name under which <paramref name="destination"/> is found in <paramref name="owner"/>:
        /// its own when it already is one, else a new entry of the catalog's Dests dictionary.
        /// </summary>
        private static PdfItem NamedDestination(Document owner, PdfItem? destination)
        {
            switch (Document.Resolve(destination))
            {
                case PdfName name:
                    return new PdfName(name.Value);
                case PdfString text:
                    return new PdfString(text.Value);
                case PdfItem explicitDestination:
                    var catalog = owner.PdfDocument.Internals.Catalog;
                    if (Document.Resolve(catalog.Elements["/Dests"]) is not PdfDictionary dests)
                        catalog.Elements["/Dests"] = dests = new PdfDictionary(owner.PdfDocument);
                    var key = "/Link" + (dests.Elements.Count + 1);
                    for (var n = dests.Elements.Count + 2; dests.Elements.ContainsKey(key); n++)
                        key = "/Link" + n;
                    dests.Elements[key] = explicitDestination.Clone();
                    owner.MarkChanged();
                    return new PdfName(key);
                default:
                    throw new LibraryException("The go-to action has no destination.", LibraryException.BadAnnotation);
            }
        }
    }

    public partial class Annotation
    {
        /// <summary>
        /// A form drawing the annotation's border as its BS entry (width, style) and C entry
        /// (colour) give it, the size of its rectangle; empty when it has no border.
        /// </summary>
        private Form BuildAppearance()
        {
            var pdf = Document!.PdfDocument;
            var rect = Dictionary.Elements.GetRectangle("/Rect");
            var style = Dictionary.Elements.GetDictionary("/BS");
            var width = style?.Elements.ContainsKey("/W") == true ? style.Elements.GetReal("/W") : 0;
            var colour = Document.Resolve(Dictionary.Elements["/C"]) as PdfArray;
            var content = new StringBuilder();
            if (width > 0 && colour != null && colour.Elements.Count > 0)
            {
                var components = colour.Elements.Select(c => c switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => 0d }).ToArray();
                content.Append(Document.ColorOperator(components, fill: false)).Append('\n');
                content.Append(ContentOperand.Format(width)).Append(" w\n");
                var half = width / 2;
                var (w, h) = (rect.Width, rect.Height);
                switch (style!.Elements.GetName("/S"))
                {
                    case "/U":
                        content.Append($"0 {ContentOperand.Format(half)} m {ContentOperand.Format(w)} {ContentOperand.Format(half)} l S\n");
                        break;
                    case "/D":
                        content.Append("[3] 0 d\n");
                        goto default;
                    default:
                        content.Append($"{ContentOperand.Format(half)} {ContentOperand.Format(half)} {ContentOperand.Format(w - width)} {ContentOperand.Format(h - width)} re S\n");
                        break;
                }
            }

            var stream = new PdfDictionary(pdf);
            stream.Elements.SetName("/Type", "/XObject");
            stream.Elements.SetName("/Subtype", "/Form");
            stream.Elements["/BBox"] = new PdfRectangle(new XPoint(0, 0), new XPoint(rect.Width, rect.Height));
            stream.CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
            pdf.Internals.AddObject(stream);
            return new Form(stream, null, new Matrix(), 0);
        }

        /// <summary>Makes <paramref name="form"/> the annotation's normal appearance.</summary>
        private void SetNormalAppearance(Form form)
        {
            var appearances = new PdfDictionary(Document!.PdfDocument);
            appearances.Elements["/N"] = form.XObject.Reference ?? (PdfItem)form.XObject;
            Dictionary.Elements["/AP"] = appearances;
            Document.MarkChanged();
        }
    }

    public partial class Form
    {
        /// <summary>The form XObject's stream dictionary.</summary>
        internal PdfDictionary XObject => _stream;
    }
}
