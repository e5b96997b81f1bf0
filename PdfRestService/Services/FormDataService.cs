/*
 * Exports form data from PDF bytes read with PdfPig. AcroForm fields are first converted into a
 * neutral FieldNode tree, one root per top-level field, and then serialized as XFDF, CSV or JSON.
 * For XFA forms, the decoded packets are concatenated, and either the datasets element or the
 * whole package is returned. The same packets also answer whether the form requires dynamic
 * rendering. Each public call opens its own document from the given bytes, and the
 * indirect-reference helpers at the end are shared by the XFA reader.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using PdfRestService.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Tokens;

namespace PdfRestService.Services;

/// <summary>Thrown when a request asks for form data the document does not contain.</summary>
public class NoFormDataException : Exception
{
    public NoFormDataException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Exports AcroForm values as XFDF, CSV or JSON, and raw XFA datasets.
/// Reading handles hierarchical field names (radio groups, field
/// kids) and multi-select values.
/// </summary>
public class FormDataService : IFormDataService
{
    /// <inheritdoc />
    public byte[] ExportAcroFormData(byte[] pdfBytes, FormExportFormat format, string? sourceFileName = null)
    {
        using var document = PdfDocument.Open(pdfBytes);
        // Throws in two cases: when the document has no AcroForm, and when it has one with no
        // fields.
        if (!document.TryGetForm(out var acroForm) || acroForm.Fields.Count == 0)
        {
            throw new NoFormDataException("This PDF contains no AcroForm fields.");
        }

        var roots = acroForm.Fields.Select(BuildNode).ToList();
        // Any format value outside the three handled cases throws ArgumentOutOfRangeException.
        return format switch
        {
            FormExportFormat.Xfdf => ToXfdf(roots, sourceFileName),
            FormExportFormat.Csv => ToCsv(roots),
            FormExportFormat.Json => ToJson(roots),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    // ------------------------------------------------------------------
    // AcroForm -> neutral tree
    // ------------------------------------------------------------------

    private sealed class FieldNode
    {
        /// <summary>
        /// Name is empty for widget children that carry no /T. Values holds one entry per selected
        /// or merged value, and Children is filled only for non-terminal fields.
        /// </summary>
        public required string Name { get; init; }
        public string Type { get; init; } = "unknown";
        public List<string> Values { get; } = [];
        public List<FieldNode> Children { get; } = [];
    }

    /// <summary>
    /// Type patterns are tested top to bottom, so the plural radio and checkbox group types are
    /// checked before the generic non-terminal case.
    /// </summary>
    private static FieldNode BuildNode(AcroFieldBase field)
    {
        string name = field.Information?.PartialName ?? "";
        switch (field)
        {
            case AcroRadioButtonsField:
                // A radio or checkbox group with no readable /V is exported as "Off".
                return new FieldNode { Name = name, Type = "radio", Values = { ReadValueFromDictionary(field.Dictionary) ?? "Off" } };
            case AcroCheckboxesField:
                return new FieldNode { Name = name, Type = "checkbox", Values = { ReadValueFromDictionary(field.Dictionary) ?? "Off" } };
            case AcroNonTerminalField group:
            {
                var node = new FieldNode { Name = name, Type = "group" };
                foreach (var child in group.Children)
                {
                    var childNode = BuildNode(child);
                    // Widget annotations merged as children retain no /T; fold
                    // their values into the group rather than emitting nameless
                    // element entries.
                    if (childNode.Name.Length == 0 && childNode.Children.Count == 0)
                    {
                        foreach (var v in childNode.Values)
                        {
                            if (!node.Values.Contains(v))
                            {
                                node.Values.Add(v);
                            }
                        }
                    }
                    else
                    {
                        node.Children.Add(childNode);
                    }
                }

                string? groupValue = ReadValueFromDictionary(field.Dictionary);
                // The group's own /V is used only when no child contributed a value and no named
                // child exists.
                if (groupValue is not null && node.Values.Count == 0 && node.Children.Count == 0)
                {
                    node.Values.Add(groupValue);
                }

                return node;
            }
            case AcroTextField text:
            {
                var node = new FieldNode { Name = name, Type = "text" };
                // An empty or null text value leaves Values empty. JSON then writes null for it,
                // and CSV writes an empty value column.
                if (!string.IsNullOrEmpty(text.Value))
                {
                    node.Values.Add(text.Value);
                }

                return node;
            }
            case AcroCheckboxField cb:
                // Prefers the checkbox's current value name; only without one does it fall back to
                // "Yes" or "Off" from IsChecked.
                return new FieldNode { Name = name, Type = "checkbox", Values = { cb.CurrentValue?.Data ?? (cb.IsChecked ? "Yes" : "Off") } };
            case AcroComboBoxField combo:
            {
                var node = new FieldNode { Name = name, Type = "choice" };
                // A null SelectedOptions counts as no selection. In that case the raw /V is tried
                // instead.
                foreach (string option in combo.SelectedOptions ?? [])
                {
                    node.Values.Add(option);
                }

                if (node.Values.Count == 0)
                {
                    string? raw = ReadValueFromDictionary(field.Dictionary);
                    if (raw is not null)
                    {
                        node.Values.Add(raw);
                    }
                }

                return node;
            }
            case AcroListBoxField list:
            {
                var node = new FieldNode { Name = name, Type = "choice" };
                foreach (string option in list.SelectedOptions ?? [])
                {
                    node.Values.Add(option);
                }

                if (node.Values.Count == 0)
                {
                    string? raw = ReadValueFromDictionary(field.Dictionary);
                    if (raw is not null)
                    {
                        node.Values.Add(raw);
                    }
                }

                return node;
            }
            default:
            {
                // Unrecognised field kinds are labelled with their FieldType name in lower case.
                var node = new FieldNode { Name = name, Type = field.FieldType.ToString().ToLowerInvariant() };
                string? raw = ReadValueFromDictionary(field.Dictionary);
                if (raw is not null)
                {
                    node.Values.Add(raw);
                }

                return node;
            }
        }
    }

    /// <summary>Reads /V from a field dictionary as a neutral string value.</summary>
    private static string? ReadValueFromDictionary(DictionaryToken? dictionary)
    {
        if (dictionary is null)
        {
            return null;
        }

        if (!dictionary.TryGet(NameToken.V, out IToken? vToken) || vToken is null)
        {
            return null;
        }

        // Numbers are formatted with the invariant culture, so 3.5 stays "3.5" on every locale.
        // Other token kinds, such as an array /V, yield null.
        return vToken switch
        {
            NameToken name => name.Data,
            StringToken s => s.Data,
            HexToken h => h.Data,
            NumericToken n => n.Data.ToString(CultureInfo.InvariantCulture),
            _ => null
        };
    }

    // ------------------------------------------------------------------
    // Serializers
    // ------------------------------------------------------------------

    private static byte[] ToXfdf(List<FieldNode> roots, string? sourceFileName)
    {
        XNamespace ns = "http://ns.adobe.com/xfdf/";
        // Recurses so that nested fields become nested field elements, each carrying its value
        // elements before its child fields.
        XElement ToElement(XNamespace ns, FieldNode node)
        {
            var x = new XElement(ns + "field", new XAttribute("name", node.Name));
            foreach (var v in node.Values)
            {
                x.Add(new XElement(ns + "value", v));
            }

            foreach (var child in node.Children)
            {
                x.Add(ToElement(ns, child));
            }

            return x;
        }

        var fields = new XElement(ns + "fields");
        foreach (var r in roots)
        {
            fields.Add(ToElement(ns, r));
        }

        // The xml:space="preserve" attribute keeps whitespace inside values significant. The
        // optional f href element is appended after the fields element.
        var xfdf = new XElement(ns + "xfdf", new XAttribute(XNamespace.Xml + "space", "preserve"), fields);
        if (!string.IsNullOrEmpty(sourceFileName))
        {
            xfdf.Add(new XElement(ns + "f", new XAttribute("href", sourceFileName)));
        }

        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), xfdf);
        using var ms = new MemoryStream();
        // Writes UTF-8 without a byte-order mark. The writer is disposed before ToArray so that
        // its buffered output reaches the stream.
        using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
        {
            doc.Save(writer);
        }

        return ms.ToArray();
    }

    private static byte[] ToCsv(List<FieldNode> roots)
    {
        // Quotes a value only when it contains a comma, a double quote or a line feed, and doubles
        // any inner quotes. Example: He said "hi" becomes "He said ""hi""".
        static string Esc(string s) => !s.Contains(',') && !s.Contains('"') && !s.Contains('\n')
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        const string header = "Field,Type,Value";
        sb.AppendLine(header);

        void Walk(FieldNode node, string prefix)
        {
            // Builds the dotted path from the parent path. Example: root addr with child city
            // gives addr.city.
            string path = prefix.Length == 0 ? node.Name : prefix + "." + node.Name;
            // Only leaves produce rows, so a group with children writes none of its own values.
            // Several values are joined with "; ", and AppendLine uses the platform's newline.
            if (node.Children.Count == 0)
            {
                sb.AppendLine($"{Esc(path)},{Esc(node.Type)},{Esc(string.Join("; ", node.Values))}");
            }

            foreach (var child in node.Children)
            {
                Walk(child, path);
            }
        }

        foreach (var root in roots)
        {
            Walk(root, "");
        }

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static byte[] ToJson(List<FieldNode> roots)
    {
        // A node with children becomes an object keyed by child name, where a repeated name keeps
        // the last value. A leaf becomes null for zero values, a string for one, and an array for
        // several.
        object? ToObj(FieldNode node)
        {
            if (node.Children.Count > 0)
            {
                var d = new Dictionary<string, object?>();
                foreach (var c in node.Children)
                {
                    d[c.Name] = ToObj(c);
                }

                return d;
            }

            return node.Values.Count switch
            {
                0 => null,
                1 => node.Values[0],
                _ => node.Values.ToArray()
            };
        }

        var root = new Dictionary<string, object?>();
        foreach (var r in roots)
        {
            // Top-level names use the same last-one-wins assignment as child names.
            root[r.Name] = ToObj(r);
        }

        return JsonSerializer.SerializeToUtf8Bytes(root, new JsonSerializerOptions { WriteIndented = true });
    }

    // ------------------------------------------------------------------
    // XFA datasets
    // ------------------------------------------------------------------

    /// <inheritdoc />
    public byte[] ExportXfaData(byte[] pdfBytes)
    {
        byte[]? packet = ReadXfaPackets(pdfBytes)
        ?? throw new NoFormDataException("This PDF contains no XFA form.");

        // Most producers carry the user data in xfa:datasets; return just that
        // packet when it parses, falling back to the whole XDP stream so the
        // caller always receives something non-empty.
        return SliceDatasets(packet) ?? packet;
    }

    /// <inheritdoc />
    public bool TryDescribeXfa(byte[] pdfBytes, out bool isDynamic)
    {
        isDynamic = false;
        // The whole concatenated XDP is searched, not just the datasets packet.
        byte[]? packet = ReadXfaPackets(pdfBytes);
        if (packet is null)
        {
            return false;
        }

        var xml = Encoding.UTF8.GetString(packet);
        // A plain case-insensitive substring test: any other spacing or layout of that element is
        // not recognised as dynamic.
        isDynamic = xml.Contains("<dynamicRender>required</dynamicRender>", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// Concatenates the decoded XFA packets (/XFA stream or packet array) in
    /// their original order; null when the document has no XFA form at all.
    /// </summary>
    private static byte[]? ReadXfaPackets(byte[] pdfBytes)
    {
        using var document = PdfDocument.Open(pdfBytes);
        DictionaryToken catalog = document.Structure.Catalog.CatalogDictionary;
        // The /AcroForm entry may be an indirect reference, so it is resolved before use. A
        // missing entry or a non-dictionary value means no XFA form.
        if (!TryResolve<DictionaryToken>(document, catalog, NameToken.AcroForm, out var acroForm) || acroForm is null)
        {
            return null;
        }

        if (!acroForm.TryGet(NameToken.Xfa, out IToken? xfa) || xfa is null)
        {
            return null;
        }

        xfa = ResolveIndirect(document, xfa);
        using var stream = new MemoryStream();
        switch (xfa)
        {
            case StreamToken single:
                // Decodes with PdfPig's default filter set, so compressed packets are returned as
                // plain XML bytes.
                stream.Write(single.Decode(DefaultFilterProvider.Instance).Span);
                break;

            case ArrayToken packets:
                // Packet name strings alternate with the packet streams;
                // only the streams are collected.
                foreach (IToken element in packets.Data)
                {
                    var packet = ResolveIndirect(document, element);
                    if (packet is StreamToken s)
                    {
                        stream.Write(s.Decode(DefaultFilterProvider.Instance).Span);
                    }
                }
                break;

            default:
                return null;
        }

        // A form whose streams decode to nothing counts the same as having no XFA, so
        // ExportXfaData throws and TryDescribeXfa returns false.
        return stream.Length > 0 ? stream.ToArray() : null;
    }

    /// <summary>
    /// Extracts the top-level xfa:datasets element out of an XDP stream, so the
    /// export returns just the user data rather than the whole package. Returns
    /// null if no well-formed datasets element can be found.
    /// </summary>
    private static byte[]? SliceDatasets(byte[] xdp)
    {
        string xml = Encoding.UTF8.GetString(xdp);
        // Takes the first opening tag, compared case-insensitively. A datasets element that uses
        // another prefix is not found, and the caller then returns the whole package.
        int start = xml.IndexOf("<xfa:datasets", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return null;
        }

        // The search for the closing tag starts at the opening tag, so an earlier stray closing
        // tag is ignored.
        int end = xml.IndexOf("</xfa:datasets>", start, StringComparison.OrdinalIgnoreCase);
        if (end < 0)
        {
            return null;
        }

        // Includes the closing tag, which is 15 characters long. Example: start 100 and end 500
        // give a substring of 415 characters.
        string datasets = xml.Substring(start, (end + "</xfa:datasets>".Length) - start);
        // A UTF-8 declaration is prepended because the text was decoded as UTF-8 and is re-encoded
        // as UTF-8 below.
        string wrapped = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + datasets;
        return Encoding.UTF8.GetBytes(wrapped);
    }

    // ------------------------------------------------------------------
    // Token resolution helpers
    // ------------------------------------------------------------------

    private static IToken? ResolveIndirect(PdfDocument document, IToken? token)
    {
        // Loops so that a chain of references resolves to the final object. A null token or a
        // direct token comes back unchanged.
        while (token is IndirectReferenceToken reference)
        {
            token = document.Structure.GetObject(reference.Data).Data;
        }

        return token;
    }

    private static bool TryResolve<T>(PdfDocument document, DictionaryToken dictionary, NameToken key, out T? value)
        where T : class, IToken
    {
        value = default;
        if (!dictionary.TryGet(key, out IToken? token) || token is null)
        {
            return false;
        }

        // A value that resolves to a different token type is treated as missing, so the method
        // returns false.
        value = ResolveIndirect(document, token) as T;
        return value is not null;
    }
}
