// Part of the stand-in for the Datalogics PDF Library (see README.md): a page content stream read
// into its operations and written back. Operands keep the bytes they were read from, so that every
// operation the caller leaves alone is written back exactly as it was (inline images included), and
// each operation keeps its place in those bytes (ContentParser reads a page into elements by it).

using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    /// <summary>The kinds of content stream operand.</summary>
    internal enum OperandKind
    {
        Number,
        Name,
        String,
        Array,
        Other
    }

    /// <summary>One operand of a content stream operation.</summary>
    internal sealed class ContentOperand
    {
        private ContentOperand(OperandKind kind, byte[] raw)
        {
            Kind = kind;
            Raw = raw;
        }

        /// <summary>What the operand is.</summary>
        public OperandKind Kind { get; }

        /// <summary>The operand as written in the stream.</summary>
        public byte[] Raw { get; }

        /// <summary>The value of a number.</summary>
        public double Number { get; private init; }

        /// <summary>The decoded bytes of a string.</summary>
        public byte[] Bytes { get; private init; } = [];

        /// <summary>A name without its slash.</summary>
        public string Name { get; private init; } = string.Empty;

        /// <summary>The items of an array.</summary>
        public IReadOnlyList<ContentOperand> Items { get; private init; } = [];

        /// <summary>A number operand, written with up to five decimals.</summary>
        public static ContentOperand FromNumber(double value) =>
            new(OperandKind.Number, Encoding.ASCII.GetBytes(Format(value))) { Number = value };

        /// <summary>A name operand.</summary>
        public static ContentOperand FromName(string name) =>
            new(OperandKind.Name, Encoding.ASCII.GetBytes("/" + name)) { Name = name };

        /// <summary>A string operand, written in hex so that any byte survives.</summary>
        public static ContentOperand FromBytes(byte[] bytes) =>
            new(OperandKind.String, Encoding.ASCII.GetBytes("<" + Convert.ToHexString(bytes) + ">")) { Bytes = bytes };

        /// <summary>An array operand of <paramref name="items"/>.</summary>
        public static ContentOperand FromItems(IReadOnlyList<ContentOperand> items)
        {
            var raw = new List<byte> { (byte)'[' };
            for (var i = 0; i < items.Count; i++)
            {
                if (i > 0)
                    raw.Add((byte)' ');
                raw.AddRange(items[i].Raw);
            }
            raw.Add((byte)']');
            return new ContentOperand(OperandKind.Array, raw.ToArray()) { Items = items };
        }

        /// <summary>Whether the operand is the keyword true.</summary>
        public bool IsTrue => Kind == OperandKind.Other && Raw.AsSpan().SequenceEqual("true"u8);

        /// <summary>Formats a number the way content streams write it.</summary>
        public static string Format(double value) => Math.Round(value, 5).ToString("0.#####", CultureInfo.InvariantCulture);

        /// <summary>Reads one operand from <paramref name="data"/> at <paramref name="pos"/>, which moves past it.</summary>
        internal static ContentOperand Read(byte[] data, ref int pos, byte first)
        {
            var start = pos;
            switch (first)
            {
                case (byte)'/':
                    pos++;
                    while (pos < data.Length && !ContentOperations.IsWhite(data[pos]) && !ContentOperations.IsDelimiter(data[pos]))
                        pos++;
                    return new ContentOperand(OperandKind.Name, data[start..pos]) { Name = DecodeName(data, start + 1, pos) };
                case (byte)'(':
                    var literal = ReadLiteral(data, ref pos);
                    return new ContentOperand(OperandKind.String, data[start..pos]) { Bytes = literal };
                case (byte)'<' when pos + 1 < data.Length && data[pos + 1] == '<':
                    SkipDictionary(data, ref pos);
                    return new ContentOperand(OperandKind.Other, data[start..pos]);
                case (byte)'<':
                    var hex = ReadHex(data, ref pos);
                    return new ContentOperand(OperandKind.String, data[start..pos]) { Bytes = hex };
                case (byte)'[':
                    pos++;
                    var items = new List<ContentOperand>();
                    while (ContentOperations.SkipWhite(data, ref pos) && data[pos] != ']')
                        items.Add(Read(data, ref pos, data[pos]));
                    pos = Math.Min(pos + 1, data.Length);
                    return new ContentOperand(OperandKind.Array, data[start..pos]) { Items = items };
                default:
                    while (pos < data.Length && !ContentOperations.IsWhite(data[pos]) && !ContentOperations.IsDelimiter(data[pos]))
                        pos++;
                    if (pos == start)
                        pos++; // a stray delimiter such as ')' is kept as it is rather than looping on it
                    var text = Encoding.Latin1.GetString(data, start, pos - start);
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                        ? new ContentOperand(OperandKind.Number, data[start..pos]) { Number = number }
                        : new ContentOperand(OperandKind.Other, data[start..pos]);
            }
        }

        private static string DecodeName(byte[] data, int start, int end)
        {
            var name = new StringBuilder();
            for (var i = start; i < end; i++)
            {
                if (data[i] == '#' && i + 2 < end && byte.TryParse(Encoding.ASCII.GetString(data, i + 1, 2), NumberStyles.HexNumber, null, out var b))
                {
                    name.Append((char)b);
                    i += 2;
                }
                else
                {
                    name.Append((char)data[i]);
                }
            }
            return name.ToString();
        }

        private static byte[] ReadLiteral(byte[] data, ref int pos)
        {
            var bytes = new List<byte>();
            var depth = 0;
            pos++;
            while (pos < data.Length)
            {
                var b = data[pos++];
                if (b == '\\' && pos < data.Length)
                {
                    var e = data[pos++];
                    switch (e)
                    {
                        case (byte)'n': bytes.Add((byte)'\n'); break;
                        case (byte)'r': bytes.Add((byte)'\r'); break;
                        case (byte)'t': bytes.Add((byte)'\t'); break;
                        case (byte)'b': bytes.Add((byte)'\b'); break;
                        case (byte)'f': bytes.Add((byte)'\f'); break;
                        case (byte)'\r':
                            if (pos < data.Length && data[pos] == '\n')
                                pos++;
                            break;
                        case (byte)'\n':
                            break;
                        case >= (byte)'0' and <= (byte)'7':
                            var value = e - '0';
                            for (var n = 0; n < 2 && pos < data.Length && data[pos] >= '0' && data[pos] <= '7'; n++)
                                value = value * 8 + data[pos++] - '0';
                            bytes.Add((byte)value);
                            break;
                        default:
                            bytes.Add(e);
                            break;
                    }
                    continue;
                }
                if (b == '(')
                    depth++;
                else if (b == ')' && depth-- == 0)
                    break;
                bytes.Add(b);
            }
            return bytes.ToArray();
        }

        private static byte[] ReadHex(byte[] data, ref int pos)
        {
            var digits = new StringBuilder();
            pos++;
            while (pos < data.Length && data[pos] != '>')
            {
                if (Uri.IsHexDigit((char)data[pos]))
                    digits.Append((char)data[pos]);
                pos++;
            }
            pos = Math.Min(pos + 1, data.Length);
            if (digits.Length % 2 == 1)
                digits.Append('0');
            return Convert.FromHexString(digits.ToString());
        }

        private static void SkipDictionary(byte[] data, ref int pos)
        {
            var depth = 0;
            while (pos < data.Length)
            {
                if (data[pos] == '(')
                {
                    ReadLiteral(data, ref pos);
                    continue;
                }
                if (data[pos] == '<' && pos + 1 < data.Length && data[pos + 1] == '<')
                {
                    depth++;
                    pos += 2;
                    continue;
                }
                if (data[pos] == '>' && pos + 1 < data.Length && data[pos + 1] == '>')
                {
                    pos += 2;
                    if (--depth == 0)
                        return;
                    continue;
                }
                pos++;
            }
        }
    }

    /// <summary>One operation of a content stream: its operands and operator.</summary>
    internal sealed class ContentOperation
    {
        /// <summary>Creates an operation.</summary>
        public ContentOperation(string op, IReadOnlyList<ContentOperand> operands, byte[]? raw = null)
        {
            Operator = op;
            Operands = operands;
            Raw = raw;
        }

        /// <summary>The operator, such as "Tj" or "rg".</summary>
        public string Operator { get; }

        /// <summary>The operands, in order.</summary>
        public IReadOnlyList<ContentOperand> Operands { get; }

        /// <summary>The whole operation as read, for an inline image (BI … ID … EI).</summary>
        public byte[]? Raw { get; }

        /// <summary>Where the operation was read from: its first operand, or its operator when it has none.</summary>
        public int Start { get; init; }

        /// <summary>Where its operator was read from.</summary>
        public int OperatorStart { get; init; }

        /// <summary>Just past its operator (past the EI of an inline image).</summary>
        public int End { get; init; }

        /// <summary>The numeric operands; a non-number counts as 0.</summary>
        public double[] Numbers => Operands.Select(o => o.Kind == OperandKind.Number ? o.Number : 0).ToArray();

        /// <summary>
        /// An inline image's dictionary (the entries up to ID) and data (the bytes from there up
        /// to an EI that stands between white spaces).
        /// </summary>
        public (Dictionary<string, ContentOperand> Dict, byte[] Data) InlineImage()
        {
            var raw = Raw ?? [];
            var dict = new Dictionary<string, ContentOperand>();
            var pos = Math.Min(2, raw.Length);
            while (true)
            {
                if (!ContentOperations.SkipWhite(raw, ref pos))
                    return (dict, []);
                var key = ContentOperand.Read(raw, ref pos, raw[pos]);
                if (key.Kind == OperandKind.Other && key.Raw is [(byte)'I', (byte)'D'])
                    break;
                if (key.Kind == OperandKind.Name && ContentOperations.SkipWhite(raw, ref pos))
                    dict[key.Name] = ContentOperand.Read(raw, ref pos, raw[pos]);
            }
            var dataStart = Math.Min(pos + 1, raw.Length);
            var end = ContentOperations.EndOfInlineData(raw, dataStart);
            var dataEnd = end < 0 ? raw.Length : end - 1;
            return (dict, raw[dataStart..Math.Max(dataStart, dataEnd)]);
        }
    }

    /// <summary>Reads and writes content streams as lists of <see cref="ContentOperation"/>.</summary>
    internal static class ContentOperations
    {
        /// <summary>Parses a decoded content stream.</summary>
        public static List<ContentOperation> Parse(byte[] data)
        {
            var operations = new List<ContentOperation>();
            var operands = new List<ContentOperand>();
            var pos = 0;
            var operandStart = 0;
            while (SkipWhite(data, ref pos))
            {
                var b = data[pos];
                var isOperand = b is (byte)'/' or (byte)'(' or (byte)'<' or (byte)'[' or (byte)'+' or (byte)'-' or (byte)'.' or (byte)')'
                    || (b >= '0' && b <= '9');
                if (operands.Count == 0)
                    operandStart = pos;
                if (isOperand)
                {
                    operands.Add(ContentOperand.Read(data, ref pos, b));
                    continue;
                }

                var start = pos;
                while (pos < data.Length && !IsWhite(data[pos]) && !IsDelimiter(data[pos]))
                    pos++;
                if (pos == start)
                    pos++;
                var op = Encoding.Latin1.GetString(data, start, pos - start);
                if (op is "true" or "false" or "null")
                {
                    operands.Add(ContentOperand.Read(data, ref start, b));
                    continue;
                }
                if (op == "BI")
                {
                    var end = InlineImageEnd(data, pos);
                    operations.Add(new ContentOperation(op, [], data[start..end]) { Start = operandStart, OperatorStart = start, End = end });
                    pos = end;
                }
                else
                {
                    operations.Add(new ContentOperation(op, operands.ToArray()) { Start = operandStart, OperatorStart = start, End = pos });
                }
                operands.Clear();
            }
            return operations;
        }

        /// <summary>Writes <paramref name="operations"/> as a content stream, one operation a line.</summary>
        public static byte[] Write(IEnumerable<ContentOperation> operations)
        {
            using var output = new MemoryStream();
            foreach (var operation in operations)
            {
                if (operation.Raw != null)
                {
                    output.Write(operation.Raw);
                }
                else
                {
                    foreach (var operand in operation.Operands)
                    {
                        output.Write(operand.Raw);
                        output.WriteByte((byte)' ');
                    }
                    output.Write(Encoding.Latin1.GetBytes(operation.Operator));
                }
                output.WriteByte((byte)'\n');
            }
            return output.ToArray();
        }

        /// <summary>The decoded content of <paramref name="page"/>: its content streams, filters undone, joined by line ends.</summary>
        public static byte[] ReadPage(PdfPage page)
        {
            var contents = Document.Resolve(page.Elements["/Contents"]);
            var streams = contents switch
            {
                PdfArray array => array.Elements.Select(item => Document.Resolve(item) as PdfDictionary),
                PdfDictionary stream => new[] { stream },
                _ => Enumerable.Empty<PdfDictionary?>()
            };
            using var joined = new MemoryStream();
            foreach (var stream in streams.OfType<PdfDictionary>())
            {
                joined.Write(ContentParser.StreamBytes(stream));
                joined.WriteByte((byte)'\n');
            }
            return joined.ToArray();
        }

        /// <summary>Replaces the content of <paramref name="page"/> with <paramref name="data"/>, in one stream.</summary>
        public static void WritePage(PdfPage page, byte[] data)
        {
            // The stream goes into the page's own Contents array, which PDFsharp keeps for the page.
            var content = new PdfContent(page.Owner);
            content.CreateStream(data);
            page.Owner.Internals.AddObject(content);
            page.Contents.Elements.Clear();
            page.Contents.Elements.Add(content.Reference!);
        }

        /// <summary>Replaces the data of a stream (a form's content), dropping the filters the old data had.</summary>
        public static void SetStreamData(PdfDictionary stream, byte[] data)
        {
            stream.Elements.Remove("/Filter");
            stream.Elements.Remove("/DecodeParms");
            if (stream.Stream == null)
                stream.CreateStream(data);
            else
                stream.Stream.Value = data;
        }

        /// <summary>Moves <paramref name="pos"/> past white space and comments; false at the end of the data.</summary>
        internal static bool SkipWhite(byte[] data, ref int pos)
        {
            while (pos < data.Length)
            {
                if (data[pos] == '%')
                {
                    while (pos < data.Length && data[pos] != '\n' && data[pos] != '\r')
                        pos++;
                }
                else if (IsWhite(data[pos]))
                {
                    pos++;
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

        internal static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
            or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

        /// <summary>The end of an inline image: just past the EI that follows its data.</summary>
        private static int InlineImageEnd(byte[] data, int pos)
        {
            // The image data starts after "ID" and one white-space byte, and may hold any byte:
            // the image ends at an "EI" with white space (or the end) on both sides.
            var id = IndexOf(data, "ID", pos);
            var end = EndOfInlineData(data, id < 0 ? pos : id + 3);
            return end < 0 ? data.Length : end + 2;
        }

        /// <summary>Where the EI that ends an inline image's data stands, searching from <paramref name="from"/>; -1 if none.</summary>
        internal static int EndOfInlineData(byte[] data, int from)
        {
            for (var i = from; i + 1 < data.Length; i++)
            {
                if (data[i] == 'E' && data[i + 1] == 'I' && IsWhite(data[i - 1]) && (i + 2 == data.Length || IsWhite(data[i + 2])))
                    return i;
            }
            return -1;
        }

        private static int IndexOf(byte[] data, string token, int from)
        {
            for (var i = from; i + token.Length <= data.Length; i++)
            {
                if (data[i] == token[0] && data[i + 1] == token[1]
                    && (i == 0 || IsWhite(data[i - 1]) || IsDelimiter(data[i - 1]))
                    && (i + 2 == data.Length || IsWhite(data[i + 2])))
                    return i;
            }
            return -1;
        }
    }
}
