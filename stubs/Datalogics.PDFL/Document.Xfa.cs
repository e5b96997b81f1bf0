// Part of the stand-in for the Datalogics PDF Library (see README.md): turning an XFA form into
// AcroForm fields. The fields of the XFA template become AcroForm fields (text, check box,
// choice, push button, signature) at the places the template gives them, named as XFA names
// them (name[index] in the hierarchy of named subforms) and holding the values of the XFA data.
// A static form that already carries its AcroForm fields keeps them. Either way the XFA goes.

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>Turns the XFA form's fields into AcroForm fields and removes the XFA form.</summary>
        public void ConvertXFAFieldsToAcroFormFields()
        {
            var catalog = _pdf.Internals.Catalog;
            if (Resolve(catalog.Elements["/AcroForm"]) is not PdfDictionary acroForm || acroForm.Elements["/XFA"] == null)
                throw new LibraryException("The document has no XFA form.", LibraryException.NoXfaForm);

            XDocument xdp;
            try
            {
                xdp = XDocument.Parse(ReadXfaPackets(Resolve(acroForm.Elements["/XFA"])));
            }
            catch (XmlException ex)
            {
                throw new LibraryException($"The XFA form cannot be read: {ex.Message}", LibraryException.NoXfaForm, ex);
            }

            if (Resolve(acroForm.Elements["/Fields"]) is not PdfArray { Elements.Count: > 0 })
                new XfaFieldBuilder(this, acroForm).Build(xdp);
            acroForm.Elements.Remove("/XFA");
            catalog.Elements.Remove("/NeedsRendering");
            MarkChanged();
        }

        /// <summary>The XFA entry's text: one stream, or the streams of a name/stream array joined in order.</summary>
        private static string ReadXfaPackets(PdfItem? xfa)
        {
            var packets = xfa switch
            {
                PdfDictionary { Stream: not null } single => [single],
                PdfArray array => array.Elements.Select(Resolve).OfType<PdfDictionary>().Where(d => d.Stream != null).ToList(),
                _ => new List<PdfDictionary>()
            };
            return string.Concat(packets.Select(p => Encoding.UTF8.GetString(p.Stream.UnfilteredValue)));
        }

        /// <summary>Builds AcroForm fields from an XFA template and its data.</summary>
        private sealed class XfaFieldBuilder(Document document, PdfDictionary acroForm)
        {
            private const double DefaultWidth = 144;
            private const double DefaultHeight = 18;
            private const int PushButtonFlag = 1 << 16;
            private const int ComboFlag = 1 << 17;

            private readonly PdfDocument _pdf = document.PdfDocument;
            private readonly Dictionary<string, PdfDictionary> _parents = new();
            private double _contentX;
            private double _contentY;

            /// <summary>Adds a field for each field of the template to its page, its parents and the AcroForm.</summary>
            public void Build(XDocument xdp)
            {
                var template = xdp.Descendants().FirstOrDefault(e => e.Name.LocalName == "template");
                var root = template?.Elements().FirstOrDefault(e => e.Name.LocalName == "subform");
                if (root == null)
                    return;
                // Positions in the template count from the top left of the first page area's content area.
                var contentArea = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "contentArea");
                _contentX = Measure(contentArea, "x", 0);
                _contentY = Measure(contentArea, "y", 0);
                var data = xdp.Descendants().FirstOrDefault(e => e.Name.LocalName == "data")?.Elements().FirstOrDefault();

                // A flowed root lays each of its subforms on a page of its own; a positioned one puts all on the first.
                var flowed = IsFlowed(root);
                var path = new List<string> { SomName(root) };
                var page = 0;
                foreach (var child in Children(root, "subform"))
                    Visit(child, path, 0, 0, flowed ? page++ : 0, Match(data, root, child));
                VisitFields(root, path, 0, 0, 0, data);

                acroForm.Elements.SetString("/DA", "/Helv 0 Tf 0 g");
                acroForm.Elements["/NeedAppearances"] = new PdfBoolean(true);
                var font = new PdfDictionary(_pdf);
                font.Elements.SetName("/Type", "/Font");
                font.Elements.SetName("/Subtype", "/Type1");
                font.Elements.SetName("/BaseFont", "/Helvetica");
                font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
                var fonts = new PdfDictionary(_pdf);
                fonts.Elements["/Helv"] = font;
                var resources = new PdfDictionary(_pdf);
                resources.Elements["/Font"] = fonts;
                acroForm.Elements["/DR"] = resources;
            }

            /// <summary>Walks a subform: its fields, then its subforms, each at its place inside it.</summary>
            private void Visit(XElement subform, List<string> path, double x, double y, int page, XElement? data)
            {
                var named = subform.Attribute("name") != null;
                var childPath = named ? new List<string>(path) { SomName(subform) } : path;
                x += Measure(subform, "x", 0);
                y += Measure(subform, "y", 0);
                var cursor = VisitFields(subform, childPath, x, y, page, data);
                foreach (var child in Children(subform, "subform"))
                {
                    Visit(child, childPath, x, IsFlowed(subform) ? cursor : y, page, Match(data, subform, child));
                    cursor += Measure(child, "h", 0);
                }
            }

            /// <summary>Adds the fields of <paramref name="container"/>; returns where a flowed container's next child starts.</summary>
            private double VisitFields(XElement container, List<string> path, double x, double y, int page, XElement? data)
            {
                var cursor = y;
                foreach (var field in Children(container, "field"))
                {
                    var height = Measure(field, "h", Measure(field, "minH", DefaultHeight));
                    var top = IsFlowed(container) ? cursor : y + Measure(field, "y", 0);
                    AddField(field, path, x + Measure(field, "x", 0), top, Measure(field, "w", Measure(field, "minW", DefaultWidth)), height, page, Match(data, container, field));
                    cursor += height;
                }
                return cursor;
            }

            private void AddField(XElement field, List<string> path, double x, double top, double width, double height, int page, XElement? data)
            {
                page = Math.Min(page, _pdf.PageCount - 1);
                if (page < 0)
                    return;
                var pdfPage = _pdf.Pages[page];
                var pageTop = pdfPage.MediaBox.Y2;
                var left = pdfPage.MediaBox.X1 + _contentX + x;
                var bottom = pageTop - _contentY - top - height;

                var dictionary = new PdfDictionary(_pdf);
                dictionary.Elements.SetName("/Type", "/Annot");
                dictionary.Elements.SetName("/Subtype", "/Widget");
                dictionary.Elements.SetString("/T", SomName(field));
                dictionary.Elements.SetRectangle("/Rect", new PdfRectangle(new PdfSharp.Drawing.XPoint(left, bottom), new PdfSharp.Drawing.XPoint(left + width, bottom + height)));
                dictionary.Elements.SetInteger("/F", (int)AnnotationFlags.Print);
                dictionary.Elements.SetString("/DA", "/Helv 0 Tf 0 g");
                Fill(dictionary, field, data?.Value ?? TemplateValue(field));
                _pdf.Internals.AddObject(dictionary);
                dictionary.Elements["/P"] = pdfPage.Reference!;

                if (Document.Resolve(pdfPage.Elements["/Annots"]) is not PdfArray annotations)
                {
                    annotations = new PdfArray(_pdf);
                    pdfPage.Elements["/Annots"] = annotations;
                }
                annotations.Elements.Add(dictionary.Reference!);
                Attach(dictionary, path);
            }

            /// <summary>Sets the field type, flags, options and value from the field's ui element.</summary>
            private static void Fill(PdfDictionary dictionary, XElement field, string? value)
            {
                var ui = field.Elements().FirstOrDefault(e => e.Name.LocalName == "ui")?.Elements().FirstOrDefault()?.Name.LocalName;
                switch (ui)
                {
                    case "checkButton":
                        var on = !string.IsNullOrEmpty(value) && value != "0" && !value.Equals("Off", StringComparison.OrdinalIgnoreCase);
                        dictionary.Elements.SetName("/FT", "/Btn");
                        dictionary.Elements.SetName("/V", on ? "/Yes" : "/Off");
                        dictionary.Elements.SetName("/AS", on ? "/Yes" : "/Off");
                        return;
                    case "button":
                        dictionary.Elements.SetName("/FT", "/Btn");
                        dictionary.Elements.SetInteger("/Ff", PushButtonFlag);
                        return;
                    case "signature":
                        dictionary.Elements.SetName("/FT", "/Sig");
                        return;
                    case "choiceList":
                        dictionary.Elements.SetName("/FT", "/Ch");
                        dictionary.Elements.SetInteger("/Ff", ComboFlag);
                        var options = new PdfArray();
                        foreach (var item in field.Descendants().Where(e => e.Name.LocalName == "items").Take(1).Elements())
                            options.Elements.Add(new PdfString(item.Value));
                        dictionary.Elements["/Opt"] = options;
                        break;
                    default:
                        dictionary.Elements.SetName("/FT", "/Tx");
                        break;
                }
                if (!string.IsNullOrEmpty(value))
                    dictionary.Elements.SetString("/V", value);
            }

            /// <summary>
            /// Hangs the field under the non-terminal fields of its named subforms: climbing from
            /// its own subform, an existing parent takes it; a missing one is made, takes it and
            /// climbs on. What reaches the top goes into the AcroForm's Fields.
            /// </summary>
            private void Attach(PdfDictionary field, List<string> path)
            {
                for (var depth = path.Count; depth > 0; depth--)
                {
                    var key = string.Join(".", path.Take(depth));
                    if (_parents.TryGetValue(key, out var parent))
                    {
                        AddKid(parent, field);
                        return;
                    }
                    parent = new PdfDictionary(_pdf);
                    parent.Elements.SetString("/T", path[depth - 1]);
                    parent.Elements["/Kids"] = new PdfArray(_pdf);
                    _pdf.Internals.AddObject(parent);
                    _parents[key] = parent;
                    AddKid(parent, field);
                    field = parent;
                }
                if (Document.Resolve(acroForm.Elements["/Fields"]) is not PdfArray fields)
                {
                    fields = new PdfArray(_pdf);
                    acroForm.Elements["/Fields"] = fields;
                }
                fields.Elements.Add(field.Reference!);
            }

            private static void AddKid(PdfDictionary parent, PdfDictionary kid)
            {
                ((PdfArray)parent.Elements["/Kids"]!).Elements.Add(kid.Reference!);
                kid.Elements["/Parent"] = parent.Reference!;
            }

            /// <summary>The default value the template gives a field, or null.</summary>
            private static string? TemplateValue(XElement field) =>
                field.Elements().FirstOrDefault(e => e.Name.LocalName == "value")?.Elements().FirstOrDefault()?.Value;

            /// <summary>
            /// The data element that belongs to the template element <paramref name="child"/> of
            /// <paramref name="container"/>: the one of the same name and the same index among
            /// same-named siblings, inside <paramref name="data"/>.
            /// </summary>
            private static XElement? Match(XElement? data, XElement container, XElement child)
            {
                var name = child.Attribute("name")?.Value;
                if (data == null || name == null)
                    return data;
                var index = SiblingIndex(container, child);
                return data.Elements().Where(e => e.Name.LocalName == name).Skip(index).FirstOrDefault();
            }

            /// <summary>The XFA name with its index among same-named siblings, such as Name[0].</summary>
            private static string SomName(XElement element) =>
                $"{element.Attribute("name")?.Value ?? "untitled"}[{(element.Parent == null ? 0 : SiblingIndex(element.Parent, element))}]";

            private static int SiblingIndex(XElement container, XElement child) =>
                container.Elements(child.Name).TakeWhile(e => e != child).Count(e => e.Attribute("name")?.Value == child.Attribute("name")?.Value);

            private static IEnumerable<XElement> Children(XElement element, string localName) =>
                element.Elements().Where(e => e.Name.LocalName == localName);

            private static bool IsFlowed(XElement subform) =>
                subform.Attribute("layout")?.Value is "tb" or "lr-tb" or "rl-tb";

            /// <summary>A measurement attribute in points (units in, cm, mm, pt, mp; inches when none is given).</summary>
            private static double Measure(XElement? element, string attribute, double fallback)
            {
                var match = Regex.Match(element?.Attribute(attribute)?.Value ?? string.Empty, @"^\s*([-+]?[0-9]*\.?[0-9]+)\s*(in|cm|mm|pt|mp)?\s*$");
                if (!match.Success)
                    return fallback;
                var number = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                return match.Groups[2].Value switch
                {
                    "cm" => number * 72 / 2.54,
                    "mm" => number * 72 / 25.4,
                    "pt" => number,
                    "mp" => number / 1000,
                    _ => number * 72
                };
            }
        }
    }
}
