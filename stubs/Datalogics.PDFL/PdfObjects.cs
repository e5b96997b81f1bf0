// Part of the stand-in for the Datalogics PDF Library (see README.md): the PDF object model
// (dictionaries, arrays, streams and simple values), name trees and their enumeration callback.
// Each wrapper holds the PDFsharp item itself, so a change made through it is what PDFsharp saves.

using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    /// <summary>A PDF object; the subclasses are its kinds.</summary>
    public abstract class PDFObject
    {
        private protected PDFObject(PdfItem item, Document? document)
        {
            Item = item;
            Document = document;
        }

        /// <summary>The PDFsharp item this object stands for.</summary>
        internal PdfItem Item { get; }

        /// <summary>The document the object belongs to; null for an object made outside one (an action's dictionary).</summary>
        internal Document? Document { get; }

        /// <summary>What a container stores for this object: a reference to it when it is indirect (as a stream always is), else the item itself.</summary>
        internal PdfItem Stored => Item is PdfObject { IsIndirect: true } indirect ? indirect.Reference! : Item;

        /// <summary>
        /// Wraps a PDFsharp item, following an indirect reference; null for a missing or null
        /// object and for the kinds the callers never meet (such as a bare operator).
        /// </summary>
        internal static PDFObject? Wrap(PdfItem? item, Document? document)
        {
            if (item is PdfReference reference)
                item = reference.Value;
            return item switch
            {
                PdfDictionary { Stream: not null } stream => new PDFStream(stream, document),
                PdfDictionary dictionary => new PDFDict(dictionary, document),
                PdfArray array => new PDFArray(array, document),
                PdfName or PdfNameObject => new PDFName(item, document),
                PdfString or PdfStringObject => new PDFString(item, document),
                PdfInteger or PdfIntegerObject or PdfLongInteger or PdfLongIntegerObject => new PDFInteger(item, document),
                PdfReal or PdfRealObject => new PDFReal(item, document),
                PdfBoolean or PdfBooleanObject => new PDFBoolean(item, document),
                _ => null
            };
        }

        /// <summary>Makes <paramref name="item"/> an indirect object of <paramref name="document"/> when asked.</summary>
        private protected static T Register<T>(T item, Document document, bool indirect)
            where T : PdfObject
        {
            if (indirect)
                document.PdfDocument.Internals.AddObject(item);
            return item;
        }

        /// <summary>Records a change, so that the document's later page copies see it.</summary>
        private protected void Changed() => Document?.MarkChanged();
    }

    /// <summary>A PDF dictionary.</summary>
    public class PDFDict : PDFObject
    {
        /// <summary>Creates an empty dictionary in <paramref name="document"/>, as an indirect object when asked.</summary>
        public PDFDict(Document document, bool indirect)
            : this(Register(new PdfDictionary(document.PdfDocument), document, indirect), document)
        {
        }

        internal PDFDict(PdfDictionary dictionary, Document? document)
            : base(dictionary, document)
        {
        }

        /// <summary>The PDFsharp dictionary.</summary>
        internal PdfDictionary Dictionary => (PdfDictionary)Item;

        /// <summary>The keys, as names.</summary>
        public IEnumerable<PDFObject> Keys =>
            Dictionary.Elements.Keys.Select(key => new PDFName(new PdfName(key), Document)).ToList();

        /// <summary>The value under <paramref name="key"/> (without the slash), or null.</summary>
        public PDFObject? Get(string key) => Wrap(Dictionary.Elements[Slash(key)], Document);

        /// <summary>Whether the dictionary holds <paramref name="key"/>; an entry whose value is the null object counts as absent, as in PDF.</summary>
        public bool Contains(string key) =>
            Dictionary.Elements.ContainsKey(Slash(key)) && Document.Resolve(Dictionary.Elements[Slash(key)]) is not (PdfNull or PdfNullObject);

        /// <summary>Sets the value under <paramref name="key"/>; an indirect value is stored as a reference to it.</summary>
        public void Put(string key, PDFObject value)
        {
            Dictionary.Elements[Slash(key)] = value.Stored;
            Changed();
        }

        /// <summary>Removes <paramref name="key"/>.</summary>
        public void Remove(string key)
        {
            Dictionary.Elements.Remove(Slash(key));
            Changed();
        }

        /// <inheritdoc />
        public override string ToString() => Dictionary.ToString();

        private static string Slash(string key) => "/" + key;
    }

    /// <summary>A PDF array.</summary>
    public class PDFArray : PDFObject
    {
        /// <summary>Creates an empty array in <paramref name="document"/>, as an indirect object when asked.</summary>
        public PDFArray(Document document, bool indirect)
            : this(Register(new PdfArray(document.PdfDocument), document, indirect), document)
        {
        }

        internal PDFArray(PdfArray array, Document? document)
            : base(array, document)
        {
        }

        /// <summary>The PDFsharp array.</summary>
        internal PdfArray Array => (PdfArray)Item;

        /// <summary>Number of items.</summary>
        public int Length => Array.Elements.Count;

        /// <summary>The item at <paramref name="index"/>.</summary>
        public PDFObject Get(int index)
        {
            if (index < 0 || index >= Array.Elements.Count)
                throw new LibraryException($"Array index {index} is out of range (0..{Array.Elements.Count - 1}).", LibraryException.BadArrayIndex);
            return Wrap(Array.Elements[index], Document)!;
        }

        /// <summary>Appends <paramref name="value"/>; an indirect value is stored as a reference to it.</summary>
        public void Add(PDFObject value)
        {
            Array.Elements.Add(value.Stored);
            Changed();
        }

        /// <inheritdoc />
        public override string ToString() => Array.ToString();
    }

    /// <summary>A PDF stream: a dictionary with data.</summary>
    public class PDFStream : PDFObject
    {
        /// <summary>
        /// Creates a stream of <paramref name="data"/> in <paramref name="document"/>, always an
        /// indirect object as streams must be, with the entries of <paramref name="attributes"/> in
        /// its dictionary and <paramref name="decodeParams"/>, when it holds any, as its decode
        /// parameters. The data is read at once and kept as given, unencoded.
        /// </summary>
        public PDFStream(Stream data, Document document, PDFDict? attributes, PDFArray? decodeParams)
            : this(CreateStream(data, document, attributes, decodeParams), document)
        {
        }

        internal PDFStream(PdfDictionary stream, Document? document)
            : base(stream, document)
        {
        }

        /// <summary>The stream dictionary.</summary>
        public PDFDict Dict => new((PdfDictionary)Item, Document);

        /// <summary>The decoded data.</summary>
        public Stream GetFilteredStream() => new MemoryStream(((PdfDictionary)Item).Stream.UnfilteredValue, false);

        private static PdfDictionary CreateStream(Stream data, Document document, PDFDict? attributes, PDFArray? decodeParams)
        {
            var stream = new PdfDictionary(document.PdfDocument);
            if (attributes != null)
            {
                foreach (var (key, value) in attributes.Dictionary.Elements)
                    stream.Elements[key] = value;
            }
            if (decodeParams is { Length: > 0 })
                stream.Elements["/DecodeParms"] = decodeParams.Stored;
            using var bytes = new MemoryStream();
            data.CopyTo(bytes);
            stream.CreateStream(bytes.ToArray());
            return Register(stream, document, true);
        }
    }

    /// <summary>A PDF name.</summary>
    public class PDFName : PDFObject
    {
        /// <summary>Creates the name <paramref name="value"/> (without the slash); a name is always stored direct.</summary>
        public PDFName(string value, Document document, bool indirect)
            : this(new PdfName("/" + value), document)
        {
        }

        internal PDFName(PdfItem name, Document? document)
            : base(name, document)
        {
        }

        /// <summary>The name without the slash.</summary>
        public string Value => (Item is PdfNameObject named ? named.Value : ((PdfName)Item).Value)[1..];

        /// <inheritdoc />
        public override string ToString() => Value;
    }

    /// <summary>A PDF string.</summary>
    public class PDFString : PDFObject
    {
        /// <summary>
        /// Creates a string, in PDFDocEncoding when every character has a place there, else in
        /// UTF-16. PDFsharp chooses the literal or hex form itself when it writes the string, so
        /// <paramref name="hex"/> does not change the saved bytes' meaning, only their look.
        /// </summary>
        public PDFString(string value, Document document, bool indirect, bool hex)
            : this(new PdfString(value, value.All(c => c < 0x80 || c is >= '\u00A0' and <= '\u00FF') ? PdfStringEncoding.PDFDocEncoding : PdfStringEncoding.Unicode), document)
        {
        }

        internal PDFString(PdfItem text, Document? document)
            : base(text, document)
        {
        }

        /// <summary>The text of the string.</summary>
        public string Value => Item is PdfStringObject text ? text.Value : ((PdfString)Item).Value;

        /// <inheritdoc />
        public override string ToString() => Value;
    }

    /// <summary>A PDF integer.</summary>
    public class PDFInteger : PDFObject
    {
        internal PDFInteger(PdfItem number, Document? document)
            : base(number, document)
        {
        }

        /// <summary>The value.</summary>
        public int Value => Item switch
        {
            PdfInteger i => i.Value,
            PdfIntegerObject i => i.Value,
            PdfLongInteger l => (int)l.Value,
            _ => (int)((PdfLongIntegerObject)Item).Value
        };

        /// <inheritdoc />
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A PDF real number.</summary>
    public class PDFReal : PDFObject
    {
        internal PDFReal(PdfItem number, Document? document)
            : base(number, document)
        {
        }

        /// <summary>The value.</summary>
        public double Value => Item is PdfRealObject r ? r.Value : ((PdfReal)Item).Value;

        /// <inheritdoc />
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A PDF boolean.</summary>
    public class PDFBoolean : PDFObject
    {
        /// <summary>Creates a boolean; a boolean is always stored direct.</summary>
        public PDFBoolean(bool value, Document document, bool indirect)
            : this(new PdfBoolean(value), document)
        {
        }

        internal PDFBoolean(PdfItem value, Document? document)
            : base(value, document)
        {
        }

        /// <summary>The value.</summary>
        public bool Value => Item is PdfBooleanObject b ? b.Value : ((PdfBoolean)Item).Value;

        /// <inheritdoc />
        public override string ToString() => Value ? "true" : "false";
    }

    /// <summary>A name tree of the document's Names dictionary.</summary>
    public class NameTree
    {
        // Kids deeper than this are not followed, so a tree whose Kids loop back cannot recurse forever.
        private const int MaxDepth = 32;

        private readonly PdfDictionary _root;
        private readonly Document _document;

        internal NameTree(PdfDictionary root, Document document)
        {
            _root = root;
            _document = document;
        }

        /// <summary>Calls <paramref name="proc"/> with each key and value, in key order, until it returns false.</summary>
        public void EnumEntries(PDFObjectEnumProc proc) => Walk(_root, proc, 0);

        /// <summary>Walks one node: its own Names pairs, then its Kids in order. Returns false once the callback stops.</summary>
        private bool Walk(PdfDictionary node, PDFObjectEnumProc proc, int depth)
        {
            if (Document.Resolve(node.Elements["/Names"]) is PdfArray names)
            {
                for (var i = 0; i + 1 < names.Elements.Count; i += 2)
                {
                    var key = PDFObject.Wrap(names.Elements[i], _document);
                    var value = PDFObject.Wrap(names.Elements[i + 1], _document);
                    if (key != null && value != null && !proc.Call(key, value))
                        return false;
                }
            }
            if (depth < MaxDepth && Document.Resolve(node.Elements["/Kids"]) is PdfArray kids)
            {
                foreach (var kid in kids.Elements)
                {
                    if (Document.Resolve(kid) is PdfDictionary child && !Walk(child, proc, depth + 1))
                        return false;
                }
            }
            return true;
        }
    }

    /// <summary>A callback handed each entry of an enumeration; derived by the caller.</summary>
    public abstract class PDFObjectEnumProc
    {
        /// <summary>Handles one entry; returning false ends the enumeration.</summary>
        public abstract bool Call(PDFObject key, PDFObject value);
    }
}
