// Part of the stand-in for the Datalogics PDF Library (see README.md): appends an incremental
// update to a file PDFsharp has written, replacing some of its objects. PDFsharp rewrites parts
// of every file it saves (its own name as Producer and Creator); the stand-in puts back what the
// document held through this update.

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    /// <summary>Writes incremental updates to PDFsharp's output.</summary>
    internal static class SavedFileUpdate
    {
        /// <summary>
        /// Returns <paramref name="saved"/> with an update appended that replaces each object number
        /// of <paramref name="replacements"/> with the given object text (dictionary, or dictionary and
        /// stream). The file must be unencrypted and end in a classic cross-reference table, as PDFsharp
        /// writes it.
        /// </summary>
        internal static byte[] Append(byte[] saved, IReadOnlyDictionary<int, string> replacements)
        {
            var trailer = LastTrailer(saved);
            var prev = Regex.Match(trailer, @"startxref\s+(\d+)\s+%%EOF\s*$").Groups[1].Value;
            var size = Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value;
            var root = Regex.Match(trailer, @"/Root\s+(\d+\s+\d+\s+R)").Groups[1].Value;
            var info = Regex.Match(trailer, @"/Info\s+(\d+\s+\d+\s+R)").Groups[1].Value;
            var id = Regex.Match(trailer, @"/ID\s*(\[[^\]]*\])").Groups[1].Value;

            using var output = new MemoryStream();
            output.Write(saved);
            var offsets = new SortedDictionary<int, long>();
            foreach (var (number, body) in replacements)
            {
                Write(output, "\n");
                offsets[number] = output.Position;
                Write(output, $"{number} 0 obj\n{body}\nendobj\n");
            }

            var xref = output.Position;
            var text = new StringBuilder("xref\n");
            foreach (var (number, offset) in offsets)
                text.Append(CultureInfo.InvariantCulture, $"{number} 1\n{offset:D10} 00000 n\r\n");
            text.Append(CultureInfo.InvariantCulture, $"trailer\n<</Size {size}/Root {root}");
            if (info.Length > 0)
                text.Append(CultureInfo.InvariantCulture, $"/Info {info}");
            if (id.Length > 0)
                text.Append(CultureInfo.InvariantCulture, $"/ID{id}");
            text.Append(CultureInfo.InvariantCulture, $"/Prev {prev}>>\nstartxref\n{xref}\n%%EOF\n");
            Write(output, text.ToString());
            return output.ToArray();
        }

        /// <summary>The object number of the information dictionary in the trailer of <paramref name="saved"/>, or 0.</summary>
        internal static int InfoObjectNumber(byte[] saved)
        {
            var match = Regex.Match(LastTrailer(saved), @"/Info\s+(\d+)\s+\d+\s+R");
            return match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>Whether the trailer of <paramref name="saved"/> names an encryption dictionary.</summary>
        internal static bool IsEncrypted(byte[] saved) => LastTrailer(saved).Contains("/Encrypt", StringComparison.Ordinal);

        /// <summary>The text of the last trailer of <paramref name="saved"/> (within its last 4096 bytes) up to the end of the file.</summary>
        private static string LastTrailer(byte[] saved)
        {
            var tail = Encoding.Latin1.GetString(saved, Math.Max(0, saved.Length - 4096), Math.Min(4096, saved.Length));
            return tail[tail.LastIndexOf("trailer", StringComparison.Ordinal)..];
        }

        /// <summary>
        /// Writes the simple entries of a dictionary (strings, dates, names, numbers, booleans) as
        /// PDF text; other entries are left out.
        /// </summary>
        internal static string DictionaryText(IEnumerable<KeyValuePair<string, PdfItem?>> entries)
        {
            var text = new StringBuilder("<<");
            foreach (var (key, item) in entries)
            {
                var value = (item is PdfReference reference ? reference.Value : item) switch
                {
                    PdfString s => StringText(s.Value),
                    PdfDate d => StringText(d.ToString()),
                    PdfName n => n.Value,
                    PdfInteger i => i.Value.ToString(CultureInfo.InvariantCulture),
                    PdfReal r => r.Value.ToString(CultureInfo.InvariantCulture),
                    PdfBoolean b => b.Value ? "true" : "false",
                    _ => null
                };
                if (value != null)
                    text.Append(key).Append(' ').Append(value);
            }
            return text.Append(">>").ToString();
        }

        /// <summary>A PDF string: a literal for printable ASCII, else UTF-16BE hex with a byte order mark.</summary>
        internal static string StringText(string value)
        {
            if (value.All(c => c >= ' ' && c < 127))
                return "(" + value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
            return "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(value)) + ">";
        }

        private static void Write(Stream stream, string text) => stream.Write(Encoding.Latin1.GetBytes(text));
    }
}
