// Part of the stand-in for the Datalogics PDF Library (see README.md): the standard 14 fonts.
// Any font name is mapped to the nearest of them, text is measured with their published
// (AFM) widths, which PdfPig ships, and encoded in WinAnsiEncoding, so no font file is needed.

using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.AdobeFontMetrics;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace Datalogics.PDFL
{
    /// <summary>Names, widths and encoding of the standard 14 fonts.</summary>
    internal static class StandardFonts
    {
        /// <summary>The code drawn for a character the font's encoding lacks: a question mark.</summary>
        private const byte Missing = (byte)'?';

        /// <summary>
        /// The standard font nearest to <paramref name="name"/>: its family from the name (fixed
        /// pitch, serif, symbol or else sans serif), its bold and italic faces from the name's
        /// weight and slant words. The 14 standard names map to themselves.
        /// </summary>
        internal static string BaseFontFor(string name)
        {
            var n = (name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("dingbat"))
                return "ZapfDingbats";
            if (n.Contains("symbol"))
                return "Symbol";
            var bold = n.Contains("bold") || n.Contains("black") || n.Contains("heavy") || n.Contains("demi") || n.Contains("semibold");
            var italic = n.Contains("italic") || n.Contains("oblique");
            if (n.Contains("courier") || n.Contains("mono") || n.Contains("consol"))
                return "Courier" + Face(bold, italic, "Oblique", string.Empty);
            var serif = (n.Contains("times") || n.Contains("serif") || n.Contains("roman") || n.Contains("georgia")
                || n.Contains("garamond") || n.Contains("song") || n.Contains("ming") || n.Contains("kozmin"))
                && !n.Contains("sans");
            return serif
                ? "Times" + Face(bold, italic, "Italic", "-Roman")
                : "Helvetica" + Face(bold, italic, "Oblique", string.Empty);
        }

        /// <summary>Whether the font uses its own built-in encoding rather than WinAnsiEncoding.</summary>
        internal static bool IsSymbolic(string baseFont) => baseFont is "Symbol" or "ZapfDingbats";

        /// <summary>Width of <paramref name="text"/> in <paramref name="baseFont"/> at <paramref name="fontSize"/>, in points.</summary>
        internal static double Measure(string baseFont, string text, double fontSize)
        {
            var metrics = Standard14.GetAdobeFontMetrics(baseFont);
            var symbolic = IsSymbolic(baseFont);
            double units = 0;
            foreach (var code in Encode(baseFont, text))
            {
                // The symbol fonts' codes are those of their own metrics; the others go through
                // WinAnsiEncoding's glyph names.
                var width = symbolic
                    ? metrics.CharacterMetrics.Values.FirstOrDefault(m => m.CharacterCode == code)?.Width.X
                    : metrics.CharacterMetrics.TryGetValue(WinAnsiEncoding.Instance.GetName(code), out var m) ? m.Width.X : null;
                units += width ?? 0;
            }
            return units * fontSize / 1000.0;
        }

        /// <summary>
        /// The bytes that show <paramref name="text"/> in <paramref name="baseFont"/>: WinAnsiEncoding
        /// codes, or the symbol fonts' own codes; a character the encoding lacks shows as '?'.
        /// </summary>
        internal static byte[] Encode(string baseFont, string text)
        {
            var symbolic = IsSymbolic(baseFont);
            AdobeFontMetrics? metrics = symbolic ? Standard14.GetAdobeFontMetrics(baseFont) : null;
            var bytes = new List<byte>(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                int codePoint = text[i];
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length)
                    codePoint = char.ConvertToUtf32(text[i], text[++i]);
                var glyph = GlyphList.AdobeGlyphList.UnicodeCodePointToName(codePoint);
                if (symbolic)
                {
                    var glyphList = baseFont == "ZapfDingbats" ? GlyphList.ZapfDingbats : GlyphList.AdobeGlyphList;
                    glyph = glyphList.UnicodeCodePointToName(codePoint);
                    bytes.Add(metrics!.CharacterMetrics.TryGetValue(glyph, out var m) && m.CharacterCode is > 0 and < 256
                        ? (byte)m.CharacterCode
                        : Missing);
                }
                else
                {
                    bytes.Add(WinAnsiEncoding.Instance.NameToCodeMap.TryGetValue(glyph, out var code) ? (byte)code : Missing);
                }
            }
            return bytes.ToArray();
        }

        private static string Face(bool bold, bool italic, string slant, string regular) =>
            bold && italic ? "-Bold" + slant : bold ? "-Bold" : italic ? "-" + slant : regular;
    }
}
