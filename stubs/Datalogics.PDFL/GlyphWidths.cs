// Part of the stand-in for the Datalogics PDF Library (see README.md): how a font of a page splits
// a shown string into character codes, and how far each code advances, read from the font
// dictionary (Widths, W) or, for a standard 14 font written without widths, from PdfPig's copy of
// the font's published metrics.

using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace Datalogics.PDFL
{
    /// <summary>The codes and advance widths of one font dictionary.</summary>
    internal sealed class GlyphWidths
    {
        private readonly Dictionary<int, double> _widths = new();
        private readonly double _defaultWidth;
        private readonly double _scale = 1;

        /// <summary>Reads the font <paramref name="font"/>; null (an unknown font) gives one-byte codes of no width.</summary>
        public GlyphWidths(PdfDictionary? font)
        {
            if (font == null)
                return;
            if (font.Elements.GetName("/Subtype") == "/Type0")
            {
                // Composite fonts are read with two-byte codes, as Identity-H and most CMaps give them.
                CodeLength = 2;
                var descendant = Document.Resolve(font.Elements.GetArray("/DescendantFonts")?.Elements.FirstOrDefault()) as PdfDictionary;
                _defaultWidth = descendant?.Elements.ContainsKey("/DW") == true ? descendant.Elements.GetReal("/DW") : 1000;
                ReadCidWidths(Document.Resolve(descendant?.Elements["/W"]) as PdfArray);
                return;
            }

            if (font.Elements.GetName("/Subtype") == "/Type3" && Document.Resolve(font.Elements["/FontMatrix"]) is PdfArray matrix && matrix.Elements.Count > 0)
                _scale = Number(matrix.Elements[0]) * 1000;
            _defaultWidth = (Document.Resolve(font.Elements["/FontDescriptor"]) as PdfDictionary)?.Elements.GetReal("/MissingWidth") ?? 0;
            if (Document.Resolve(font.Elements["/Widths"]) is PdfArray widths)
            {
                var firstChar = font.Elements.GetInteger("/FirstChar");
                for (var i = 0; i < widths.Elements.Count; i++)
                    _widths[firstChar + i] = Number(widths.Elements[i]);
            }
            else
            {
                ReadStandard14Widths(font);
            }
        }

        /// <summary>Bytes per character code.</summary>
        public int CodeLength { get; } = 1;

        /// <summary>The advance of <paramref name="code"/> in thousandths of text space.</summary>
        public double Width(int code) => (_widths.TryGetValue(code, out var width) ? width : _defaultWidth) * _scale;

        /// <summary>The codes of <paramref name="bytes"/>: each with the bytes it takes.</summary>
        public IEnumerable<(int Code, byte[] Bytes)> Codes(byte[] bytes)
        {
            for (var i = 0; i < bytes.Length; i += CodeLength)
            {
                var code = bytes.Skip(i).Take(CodeLength).Aggregate(0, (c, b) => (c << 8) | b);
                yield return (code, bytes[i..Math.Min(i + CodeLength, bytes.Length)]);
            }
        }

        private void ReadCidWidths(PdfArray? w)
        {
            // W holds runs "c [w1 w2 ...]" (widths from c on) and "cFirst cLast w" (one width for the range).
            var items = w?.Elements.Select(Document.Resolve).ToList() ?? [];
            for (var i = 0; i + 1 < items.Count;)
            {
                var first = (int)Number(items[i]);
                if (items[i + 1] is PdfArray run)
                {
                    for (var j = 0; j < run.Elements.Count; j++)
                        _widths[first + j] = Number(run.Elements[j]);
                    i += 2;
                }
                else if (i + 2 < items.Count)
                {
                    for (var c = first; c <= (int)Number(items[i + 1]) && c - first < 65536; c++)
                        _widths[c] = Number(items[i + 2]);
                    i += 3;
                }
                else
                {
                    break;
                }
            }
        }

        private void ReadStandard14Widths(PdfDictionary font)
        {
            var baseFont = font.Elements.GetName("/BaseFont").TrimStart('/');
            baseFont = baseFont[(baseFont.IndexOf('+') + 1)..];
            var metrics = Standard14.GetAdobeFontMetrics(baseFont);
            if (metrics == null)
                return;

            var names = new Dictionary<int, string>();
            var encodingItem = Document.Resolve(font.Elements["/Encoding"]);
            var baseEncoding = encodingItem is PdfDictionary encodingDict ? encodingDict.Elements.GetName("/BaseEncoding") : (encodingItem as PdfName)?.Value;
            Encoding? encoding = baseEncoding switch
            {
                "/WinAnsiEncoding" => WinAnsiEncoding.Instance,
                "/MacRomanEncoding" => MacRomanEncoding.Instance,
                "/StandardEncoding" => StandardEncoding.Instance,
                _ => null
            };
            if (encoding != null)
            {
                for (var code = 0; code < 256; code++)
                    names[code] = encoding.GetName(code);
            }
            if (encodingItem is PdfDictionary withDifferences && Document.Resolve(withDifferences.Elements["/Differences"]) is PdfArray differences)
            {
                var code = 0;
                foreach (var item in differences.Elements.Select(Document.Resolve))
                {
                    if (item is PdfName name)
                        names[code++] = name.Value.TrimStart('/');
                    else
                        code = (int)Number(item);
                }
            }

            // A code with no name in the encoding takes the font's built-in code (Symbol and
            // ZapfDingbats have only that, and the others use StandardEncoding).
            foreach (var metric in metrics.CharacterMetrics.Values)
            {
                if (metric.CharacterCode >= 0 && !names.ContainsKey(metric.CharacterCode))
                    names[metric.CharacterCode] = metric.Name;
            }
            foreach (var (code, name) in names)
            {
                if (metrics.CharacterMetrics.TryGetValue(name, out var metric))
                    _widths[code] = metric.Width.X;
            }
        }

        private static double Number(PdfItem? item) => Document.Resolve(item) switch
        {
            PdfInteger i => i.Value,
            PdfReal r => r.Value,
            PdfLongInteger l => l.Value,
            _ => 0
        };
    }
}
