// Part of the stand-in for the Datalogics PDF Library (see README.md): saving a document with the
// flags its callers pass. PDFsharp writes the whole document; qpdf then compresses, linearizes and
// encrypts it as asked, and an incremental save appends the rewritten document to the file opened.

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        // The file as opened or last written, which an incremental save appends to, and the
        // document's change count at that moment.
        private byte[]? _baseBytes;
        private int _baseChangeCount;

        /// <summary>The flags that qpdf carries out on the saved file.</summary>
        private const SaveFlags QpdfFlags = SaveFlags.Compressed | SaveFlags.AddFlate | SaveFlags.ReplaceLZW
            | SaveFlags.RemoveASCIIFilters | SaveFlags.Linearized;

        /// <summary>
        /// Writes the document with <paramref name="flags"/>. PDFsharp drops the objects nothing
        /// refers to whenever it opens or writes a document, so every save collects garbage.
        /// Compressed writes object streams; AddFlate compresses unfiltered streams; ReplaceLZW
        /// and RemoveASCIIFilters decode those filters so that the streams are written with
        /// Flate instead; Linearized writes a linearized file. The Optimize flags, which merge
        /// duplicate resources, have no counterpart here and change nothing.
        /// </summary>
        private void SaveWithFlags(SaveFlags flags, Stream stream)
        {
            // An encrypted file takes no update written in the clear: it is written whole.
            var incremental = (flags & SaveFlags.Full) == 0 && _encryptArguments == null && !_openedEncrypted && _baseBytes != null;
            if (incremental && _changeCount == _baseChangeCount)
            {
                // Unchanged since it was opened or written: an incremental save appends nothing.
                stream.Write(_baseBytes);
                return;
            }

            using var buffer = new MemoryStream();
            SaveFull(buffer);
            var bytes = buffer.ToArray();
            if (incremental)
                bytes = IncrementalUpdate(_baseBytes!, bytes);
            else
                bytes = QpdfPass(flags, bytes);
            _baseBytes = bytes;
            _baseChangeCount = _changeCount;
            stream.Write(bytes);
        }

        /// <summary>Hands <paramref name="bytes"/> to qpdf for the flags it carries out and the encryption, if any.</summary>
        private byte[] QpdfPass(SaveFlags flags, byte[] bytes)
        {
            var encrypted = _encryptArguments != null || _keptEncryption != null;
            if ((flags & QpdfFlags) == 0 && !encrypted)
                return bytes;
            var arguments = new List<string>();
            if ((flags & SaveFlags.Compressed) != 0)
                arguments.Add("--object-streams=generate");
            arguments.Add("--compress-streams=" + ((flags & SaveFlags.AddFlate) != 0 ? "y" : "n"));
            arguments.Add("--decode-level=" + ((flags & (SaveFlags.ReplaceLZW | SaveFlags.RemoveASCIIFilters)) != 0 ? "generalized" : "none"));
            if ((flags & SaveFlags.Linearized) != 0)
                arguments.Add("--linearize");
            if (_encryptArguments != null)
                arguments.AddRange(_encryptArguments);
            else if (_keptEncryption != null)
                arguments.AddRange(new[] { "--encryption-file-password=" + _keptEncryptionPassword, "--allow-weak-crypto" });
            return Qpdf.Run(bytes, arguments, LibraryException.CannotSave, _encryptArguments == null ? _keptEncryption : null);
        }

        /// <summary>
        /// Appends <paramref name="rewritten"/>, a whole document as PDFsharp writes it (classic
        /// cross-reference tables, objects written in the clear), to <paramref name="original"/> as
        /// an incremental update: its objects are numbered on from the original's, so the
        /// original revision stays in the file untouched and the new trailer points at the new
        /// catalog. An original that cannot take an update (no trailer found) gets the rewrite.
        /// </summary>
        private static byte[] IncrementalUpdate(byte[] original, byte[] rewritten)
        {
            var tail = Encoding.Latin1.GetString(original, Math.Max(0, original.Length - 1024), Math.Min(1024, original.Length));
            var prevMatch = Regex.Match(tail, @"startxref\s+(\d+)\s+%%EOF\s*$");
            if (!prevMatch.Success || !long.TryParse(prevMatch.Groups[1].Value, out var prev) || prev >= original.Length)
                return rewritten;
            // The /Size of the original's last trailer or cross-reference stream dictionary.
            var atXref = Encoding.Latin1.GetString(original, (int)prev, (int)Math.Min(4096, original.Length - prev));
            var sizeMatch = Regex.Match(atXref, @"/Size\s+(\d+)");
            if (!sizeMatch.Success)
                return rewritten;
            var shift = int.Parse(sizeMatch.Groups[1].Value, CultureInfo.InvariantCulture) - 1;

            // The newest offset of each object of the rewrite, through its chain of
            // cross-reference tables (the update that keeps the information dictionary among
            // them); an object runs up to the next object or table.
            var text = Encoding.Latin1.GetString(rewritten);
            var newest = new SortedDictionary<int, int>();
            var bounds = new SortedSet<int> { text.Length };
            var lastTrailer = string.Empty;
            var at = int.Parse(Regex.Match(text, @"startxref\s+(\d+)\s+%%EOF\s*$").Groups[1].Value, CultureInfo.InvariantCulture);
            while (at > 0 && bounds.Add(at))
            {
                var trailerAt = text.IndexOf("trailer", at, StringComparison.Ordinal);
                var number = 0;
                foreach (Match entry in Regex.Matches(text[(at + 4)..trailerAt], @"(\d{10}) \d{5} ([nf])|(\d+) \d+"))
                {
                    if (entry.Groups[3].Success)
                    {
                        number = int.Parse(entry.Groups[3].Value, CultureInfo.InvariantCulture);
                        continue;
                    }
                    var offset = int.Parse(entry.Groups[1].Value, CultureInfo.InvariantCulture);
                    if (entry.Groups[2].Value == "n")
                    {
                        bounds.Add(offset);
                        newest.TryAdd(number, offset);
                    }
                    number++;
                }
                var trailerText = text[trailerAt..text.IndexOf("startxref", trailerAt, StringComparison.Ordinal)];
                if (lastTrailer.Length == 0)
                    lastTrailer = trailerText;
                var prevInRewrite = Regex.Match(trailerText, @"/Prev\s+(\d+)");
                at = prevInRewrite.Success ? int.Parse(prevInRewrite.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            }

            using var output = new MemoryStream();
            output.Write(original);
            if (original[^1] != '\n')
                output.WriteByte((byte)'\n');
            var table = new StringBuilder("xref\n");
            foreach (var (number, offset) in newest)
            {
                table.Append(CultureInfo.InvariantCulture, $"{number + shift} 1\n{output.Position:D10} 00000 n\r\n");
                WriteShifted(output, rewritten, offset, bounds.GetViewBetween(offset + 1, text.Length).Min, shift);
            }

            var startXref = output.Position;
            var trailerDict = lastTrailer[lastTrailer.IndexOf("<<", StringComparison.Ordinal)..(lastTrailer.LastIndexOf(">>", StringComparison.Ordinal) + 2)];
            trailerDict = ShiftReferences(Regex.Replace(trailerDict, @"/(Size|Prev)\s+\d+", ""), shift);
            var size = shift + 1 + (newest.Count == 0 ? 0 : newest.Keys.Max());
            table.Append("trailer\n").Append(trailerDict[..^2]).Append(CultureInfo.InvariantCulture,
                $"/Size {size}/Prev {prev}>>\nstartxref\n{startXref}\n%%EOF\n");
            output.Write(Encoding.Latin1.GetBytes(table.ToString()));
            return output.ToArray();
        }

        /// <summary>
        /// Writes the object at <paramref name="start"/>..<paramref name="end"/> of
        /// <paramref name="file"/> with its number and the references in its dictionary moved up
        /// by <paramref name="shift"/>; stream data is copied as it is.
        /// </summary>
        private static void WriteShifted(Stream output, byte[] file, int start, int end, int shift)
        {
            var text = Encoding.Latin1.GetString(file, start, end - start);
            var dataStart = FindOutsideStrings(text, "stream");
            var head = dataStart < 0 ? text : text[..dataStart];
            head = Regex.Replace(head, @"^(\d+)(\s+\d+\s+obj)", m =>
                (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + shift).ToString(CultureInfo.InvariantCulture) + m.Groups[2].Value);
            output.Write(Encoding.Latin1.GetBytes(ShiftReferences(head, shift)));
            if (dataStart >= 0)
                output.Write(file, start + dataStart, end - start - dataStart);
        }

        /// <summary>Moves every "n g R" reference outside string literals of <paramref name="text"/> up by <paramref name="shift"/>.</summary>
        private static string ShiftReferences(string text, int shift)
        {
            var result = new StringBuilder();
            var from = 0;
            foreach (var (start, end) in StringSpans(text))
            {
                result.Append(ShiftPlain(text[from..start], shift)).Append(text, start, end - start);
                from = end;
            }
            return result.Append(ShiftPlain(text[from..], shift)).ToString();
        }

        private static string ShiftPlain(string text, int shift) =>
            Regex.Replace(text, @"(?<![\w.])(\d+)(\s+\d+\s+R)\b", m =>
                (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + shift).ToString(CultureInfo.InvariantCulture) + m.Groups[2].Value);

        /// <summary>Where <paramref name="keyword"/> first stands outside string literals, or -1.</summary>
        private static int FindOutsideStrings(string text, string keyword)
        {
            var from = 0;
            foreach (var (start, end) in StringSpans(text).Append((text.Length, text.Length)))
            {
                var index = text.IndexOf(keyword, from, start - from, StringComparison.Ordinal);
                if (index >= 0)
                    return index;
                from = end;
            }
            return -1;
        }

        /// <summary>The spans of the literal "( )" and hexadecimal "&lt; &gt;" strings in <paramref name="text"/>.</summary>
        private static IEnumerable<(int Start, int End)> StringSpans(string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '(')
                {
                    var start = i;
                    var depth = 0;
                    for (; i < text.Length; i++)
                    {
                        if (text[i] == '\\') i++;
                        else if (text[i] == '(') depth++;
                        else if (text[i] == ')' && --depth == 0) break;
                    }
                    yield return (start, Math.Min(i + 1, text.Length));
                }
                else if (text[i] == '<' && i + 1 < text.Length && text[i + 1] != '<')
                {
                    var start = i;
                    i = text.IndexOf('>', i);
                    if (i < 0) i = text.Length - 1;
                    yield return (start, i + 1);
                }
                else if (text[i] == '<')
                {
                    i++;
                }
            }
        }
    }
}
