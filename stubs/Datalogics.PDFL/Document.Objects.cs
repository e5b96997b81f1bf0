// Part of the stand-in for the Datalogics PDF Library (see README.md): the document's catalog
// and information dictionary as PDF objects, the catalog's name trees, bookmark root, base URI
// and XMP metadata stream.

using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        private const string MetadataKey = "/Metadata";

        // The decoded metadata packet the catalog held when the last save began (PDFsharp replaces it while saving).
        private byte[]? _metadataBeforeSave;

        /// <summary>The document catalog.</summary>
        public PDFDict Root => new(_pdf.Internals.Catalog, this);

        /// <summary>
        /// The document information dictionary (the trailer's /Info). PDFsharp stamps the time of
        /// opening as /ModDate in the document it edits, so an unchanged document's entries are
        /// read from an Import-mode copy of the file, which keeps the file's own.
        /// </summary>
        public PDFDict InfoDict => new(_openedBytes != null ? ImportCopy().Info : _pdf.Info, this);

        /// <summary>The root of the bookmark tree (it has no title of its own); a document without outlines gets an empty root.</summary>
        public Bookmark BookmarkRoot => new(Resolve(_pdf.Internals.Catalog.Elements["/Outlines"]) as PdfDictionary, this, true);

        /// <summary>The base URI of the document's links (the catalog's URI dictionary), or an empty string.</summary>
        public string BaseURI =>
            Resolve(_pdf.Internals.Catalog.Elements["/URI"]) is PdfDictionary uri ? uri.Elements.GetString("/Base") : string.Empty;

        /// <summary>The XMP metadata packet of the catalog's metadata stream, or an empty string; setting an empty packet removes the stream.</summary>
        public string XMPMetadata
        {
            get
            {
                var packet = HeldMetadata();
                return packet == null ? string.Empty : Encoding.UTF8.GetString(packet).TrimStart('\uFEFF');
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _pdf.Internals.Catalog.Elements.Remove(MetadataKey);
                }
                else
                {
                    var metadata = new PdfDictionary(_pdf);
                    metadata.Elements.SetName("/Type", "/Metadata");
                    metadata.Elements.SetName("/Subtype", "/XML");
                    metadata.CreateStream(Encoding.UTF8.GetBytes(value));
                    _pdf.Internals.AddObject(metadata);
                    _pdf.Internals.Catalog.Elements.SetReference(MetadataKey, metadata);
                }
                MarkChanged();
            }
        }

        /// <summary>Returns the name tree <paramref name="name"/> of the catalog's Names dictionary, or null.</summary>
        public NameTree? GetNameTree(string name) =>
            Resolve(_pdf.Internals.Catalog.Elements["/Names"]) is PdfDictionary names
            && Resolve(names.Elements["/" + name]) is PdfDictionary tree
                ? new NameTree(tree, this)
                : null;

        /// <summary>The decoded bytes of the catalog's metadata stream, or null when it has none.</summary>
        private byte[]? HeldMetadata() =>
            Resolve(_pdf.Internals.Catalog.Elements[MetadataKey]) is PdfDictionary { Stream: not null } metadata
                ? metadata.Stream.UnfilteredValue
                : null;

        /// <summary>
        /// PDFsharp replaces the catalog's metadata stream with one it generates on every save.
        /// This puts back, in the update appended to the saved file, the packet the document held
        /// before the save (<see cref="_metadataBeforeSave"/>), or a null object where it held none.
        /// </summary>
        partial void CollectSavedObjectReplacements(byte[] saved, Dictionary<int, string> replacements)
        {
            var number = _pdf.Internals.Catalog.Elements.GetReference(MetadataKey)?.ObjectNumber ?? 0;
            if (number == 0)
                return;
            var held = _metadataBeforeSave;
            replacements[number] = held == null
                ? "null"
                : $"<</Type/Metadata/Subtype/XML/Length {held.Length}>>\nstream\n{Encoding.Latin1.GetString(held)}\nendstream";
        }

        /// <summary>Follows an indirect reference to its object.</summary>
        internal static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
    }
}
