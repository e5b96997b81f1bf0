// Part of the stand-in for the Datalogics PDF Library (see README.md): reading a content stream
// into elements. A small tokenizer keeps each operator's place in the bytes, and an interpreter
// follows the graphics state (transformation, colours, font) to make Text (a BT…ET block, a run
// per text-showing operator), Path (construction up to a painting operator), Image (an image
// XObject or an inline image), Form (a form XObject) and Group (a q…Q block of several
// elements; a q…Q block around a single element is that element, and one around the whole
// content leaves its elements at the top) elements.

using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    /// <summary>An operator of a content stream.</summary>
    internal readonly record struct ContentOperator(string Name);

    /// <summary>A name operand, without its slash.</summary>
    internal readonly record struct ContentName(string Value);

    /// <summary>Splits content stream bytes into operands and operators.</summary>
    internal sealed class ContentLexer
    {
        private readonly byte[] _data;
        private int _pos;

        internal ContentLexer(byte[] data)
        {
            _data = data;
        }

        /// <summary>Where the lexer stands: just after the last token read.</summary>
        internal int Position => _pos;

        /// <summary>Whether <paramref name="b"/> is PDF white space.</summary>
        internal static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

        private static bool IsDelimiter(byte b) => b is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'[' or (byte)']'
            or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';

        /// <summary>
        /// Reads the next token: a number (double), <see cref="ContentName"/>, string (byte[]),
        /// array (List&lt;object&gt;), dictionary or <see cref="ContentOperator"/>; false at the end.
        /// </summary>
        internal bool Next(out object token, out int start)
        {
            SkipWhite();
            start = _pos;
            token = null!;
            if (_pos >= _data.Length)
                return false;
            token = ReadObject();
            return true;
        }

        /// <summary>
        /// Reads an inline image after its BI operator: the dictionary up to ID, then the data up
        /// to an EI that stands between white spaces.
        /// </summary>
        internal (Dictionary<string, object> Dict, byte[] Data) ReadInlineImage()
        {
            var dict = new Dictionary<string, object>();
            while (true)
            {
                SkipWhite();
                if (_pos >= _data.Length)
                    return (dict, Array.Empty<byte>());
                var key = ReadObject();
                if (key is ContentOperator { Name: "ID" })
                    break;
                SkipWhite();
                if (key is ContentName name && _pos < _data.Length)
                    dict[name.Value] = ReadObject();
            }
            var dataStart = Math.Min(_pos + 1, _data.Length);
            var end = dataStart;
            while (end + 1 < _data.Length
                   && !(_data[end] == 'E' && _data[end + 1] == 'I' && IsWhite(_data[end - 1])
                        && (end + 2 == _data.Length || IsWhite(_data[end + 2]))))
                end++;
            var dataEnd = end + 1 < _data.Length ? end - 1 : _data.Length;
            _pos = Math.Min(end + 2, _data.Length);
            return (dict, _data[dataStart..Math.Max(dataStart, dataEnd)]);
        }

        private void SkipWhite()
        {
            while (_pos < _data.Length)
            {
                if (_data[_pos] == '%')
                {
                    while (_pos < _data.Length && _data[_pos] != '\n' && _data[_pos] != '\r')
                        _pos++;
                }
                else if (IsWhite(_data[_pos]))
                    _pos++;
                else
                    break;
            }
        }

        private object ReadObject()
        {
            var b = _data[_pos];
            switch (b)
            {
                case (byte)'/':
                    return ReadName();
                case (byte)'(':
                    return ReadLiteral();
                case (byte)'<' when _pos + 1 < _data.Length && _data[_pos + 1] == '<':
                    _pos += 2;
                    return ReadDictionary();
                case (byte)'<':
                    return ReadHex();
                case (byte)'[':
                    _pos++;
                    return ReadArray();
                case (byte)']' or (byte)'>' or (byte)')' or (byte)'{' or (byte)'}':
                    // A stray delimiter reads as an operator nothing knows, which drops its operands.
                    _pos++;
                    return new ContentOperator(((char)b).ToString());
            }
            var start = _pos;
            while (_pos < _data.Length && !IsWhite(_data[_pos]) && !IsDelimiter(_data[_pos]))
                _pos++;
            var word = Encoding.ASCII.GetString(_data, start, _pos - start);
            if (word.Length > 0 && (char.IsDigit(word[0]) || word[0] is '+' or '-' or '.')
                && double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return number;
            return new ContentOperator(word);
        }

        private ContentName ReadName()
        {
            _pos++;
            var bytes = new List<byte>();
            while (_pos < _data.Length && !IsWhite(_data[_pos]) && !IsDelimiter(_data[_pos]))
            {
                if (_data[_pos] == '#' && _pos + 2 < _data.Length
                    && byte.TryParse(Encoding.ASCII.GetString(_data, _pos + 1, 2), NumberStyles.HexNumber, null, out var code))
                {
                    bytes.Add(code);
                    _pos += 3;
                    continue;
                }
                bytes.Add(_data[_pos++]);
            }
            return new ContentName(Encoding.Latin1.GetString(bytes.ToArray()));
        }

        private byte[] ReadLiteral()
        {
            _pos++;
            var bytes = new List<byte>();
            var depth = 1;
            while (_pos < _data.Length)
            {
                var c = _data[_pos++];
                if (c == '\\' && _pos < _data.Length)
                {
                    var e = _data[_pos++];
                    switch (e)
                    {
                        case (byte)'n': bytes.Add(10); break;
                        case (byte)'r': bytes.Add(13); break;
                        case (byte)'t': bytes.Add(9); break;
                        case (byte)'b': bytes.Add(8); break;
                        case (byte)'f': bytes.Add(12); break;
                        case (byte)'\r':
                            if (_pos < _data.Length && _data[_pos] == '\n')
                                _pos++;
                            break;
                        case (byte)'\n':
                            break;
                        case >= (byte)'0' and <= (byte)'7':
                            var value = e - '0';
                            for (var i = 0; i < 2 && _pos < _data.Length && _data[_pos] is >= (byte)'0' and <= (byte)'7'; i++)
                                value = value * 8 + (_data[_pos++] - '0');
                            bytes.Add((byte)value);
                            break;
                        default:
                            bytes.Add(e);
                            break;
                    }
                    continue;
                }
                if (c == '(')
                    depth++;
                else if (c == ')' && --depth == 0)
                    break;
                bytes.Add(c);
            }
            return bytes.ToArray();
        }

        private byte[] ReadHex()
        {
            _pos++;
            var digits = new StringBuilder();
            while (_pos < _data.Length && _data[_pos] != '>')
            {
                var c = (char)_data[_pos++];
                if (Uri.IsHexDigit(c))
                    digits.Append(c);
            }
            _pos++;
            if (digits.Length % 2 == 1)
                digits.Append('0');
            return Convert.FromHexString(digits.ToString());
        }

        private List<object> ReadArray()
        {
            var items = new List<object>();
            while (true)
            {
                SkipWhite();
                if (_pos >= _data.Length)
                    return items;
                if (_data[_pos] == ']')
                {
                    _pos++;
                    return items;
                }
                items.Add(ReadObject());
            }
        }

        private Dictionary<string, object> ReadDictionary()
        {
            var dict = new Dictionary<string, object>();
            while (true)
            {
                SkipWhite();
                if (_pos >= _data.Length)
                    return dict;
                if (_data[_pos] == '>')
                {
                    _pos = Math.Min(_pos + 2, _data.Length);
                    return dict;
                }
                var key = ReadObject();
                SkipWhite();
                if (_pos < _data.Length && _data[_pos] != '>')
                {
                    var value = ReadObject();
                    if (key is ContentName name)
                        dict[name.Value] = value;
                }
            }
        }
    }

    /// <summary>Follows a content stream's operators and builds its elements.</summary>
    internal sealed class ContentParser
    {
        /// <summary>How deep forms may nest in forms before their content is left unread.</summary>
        internal const int MaxFormDepth = 12;

        private readonly ContentSource _source;
        private readonly PdfDictionary? _resources;
        private readonly int _depth;
        private readonly Stack<State> _states = new();
        private readonly Stack<Frame> _frames = new();
        private State _state;
        private int _pathStart = -1;
        private bool _clips;
        private Text? _text;
        private int _textStart;
        private Matrix _textCtm = new();
        private Matrix _tm = new();
        private Matrix _tlm = new();

        private ContentParser(ContentSource source, PdfDictionary? resources, Matrix ctm, int depth)
        {
            _source = source;
            _resources = resources;
            _depth = depth;
            _state = new State { Ctm = ctm };
            _frames.Push(new Frame(0, ctm));
        }

        /// <summary>
        /// Reads <paramref name="data"/>, whose names refer to <paramref name="resources"/>, drawn
        /// under <paramref name="ctm"/>, into a content. <paramref name="depth"/> counts the forms
        /// it lies in.
        /// </summary>
        internal static Content Parse(byte[] data, PdfDictionary? resources, Matrix ctm, int depth)
        {
            var parser = new ContentParser(new ContentSource(data), resources, ctm, depth);
            return parser.Run();
        }

        /// <summary>A stream's bytes with its filters undone.</summary>
        internal static byte[] StreamBytes(PdfDictionary stream)
        {
            try
            {
                return stream.Stream?.UnfilteredValue ?? Array.Empty<byte>();
            }
            catch (Exception ex) when (ex is not LibraryException)
            {
                throw new LibraryException($"A content stream cannot be decoded: {ex.Message}", LibraryException.CannotOpenFile, ex);
            }
        }

        /// <summary>The value of a PDF object, with an indirect reference followed.</summary>
        internal static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

        private Content Run()
        {
            var lexer = new ContentLexer(_source.Data);
            var operands = new List<object>();
            var operandStart = -1;
            while (lexer.Next(out var token, out var start))
            {
                if (token is not ContentOperator op)
                {
                    if (operandStart < 0)
                        operandStart = start;
                    operands.Add(token);
                    continue;
                }
                Execute(op.Name, operands, start, operandStart < 0 ? start : operandStart, lexer);
                operands.Clear();
                operandStart = -1;
            }
            var end = _source.Data.Length;
            if (_text != null)
                EndText(end);
            while (_frames.Count > 1)
            {
                _source.OpenSaves++;
                CloseFrame(end);
            }
            // A q…Q block around the whole content, as many writers put one, is no group: its
            // elements are the content's own.
            var root = _frames.Peek();
            if (root.Elements is [Group whole])
                return new Content(whole.Content.Elements, root.Clips.Concat(whole.Content.Clips).ToList(), _source);
            return new Content(root.Elements, root.Clips, _source);
        }

        private void Execute(string op, List<object> operands, int opStart, int start, ContentLexer lexer)
        {
            var end = lexer.Position;
            switch (op)
            {
                case "q":
                    _states.Push(_state.Clone());
                    _frames.Push(new Frame(opStart, _state.Ctm));
                    break;
                case "Q":
                    if (_frames.Count > 1)
                    {
                        _state = _states.Pop();
                        CloseFrame(end);
                    }
                    else
                        _source.UnmatchedRestores++;
                    break;
                case "cm":
                    if (Numbers(operands, 6) is { } m)
                        _state.Ctm = new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]).Concat(_state.Ctm);
                    break;
                case "g" or "G" or "rg" or "RG" or "k" or "K":
                    var space = op.ToLowerInvariant() switch { "g" => "DeviceGray", "rg" => "DeviceRGB", _ => "DeviceCMYK" };
                    SetColor(char.IsUpper(op[0]), Space(space), operands.OfType<double>().ToArray());
                    break;
                case "cs" or "CS":
                    if (operands.LastOrDefault() is ContentName csName)
                    {
                        var named = ResolveColorSpace(csName.Value);
                        SetColor(op == "CS", named, InitialComponents(named));
                    }
                    break;
                case "sc" or "scn" or "SC" or "SCN":
                    var stroke = char.IsUpper(op[0]);
                    SetColor(stroke, stroke ? _state.StrokeSpace : _state.FillSpace, operands.OfType<double>().ToArray());
                    break;
                case "BT":
                    _text = new Text();
                    _textStart = opStart;
                    _textCtm = _state.Ctm;
                    _tm = _tlm = new Matrix();
                    break;
                case "ET":
                    if (_text != null)
                        EndText(end);
                    break;
                case "Tf":
                    if (operands.Count >= 2 && operands[0] is ContentName fontName && operands[1] is double size)
                    {
                        _state.FontName = FontNameOf(fontName.Value);
                        _state.FontSize = size;
                    }
                    break;
                case "TL":
                    if (Numbers(operands, 1) is { } leading)
                        _state.Leading = leading[0];
                    break;
                case "Td" or "TD":
                    if (Numbers(operands, 2) is { } d)
                    {
                        if (op == "TD")
                            _state.Leading = -d[1];
                        MoveLine(d[0], d[1]);
                    }
                    break;
                case "Tm":
                    if (Numbers(operands, 6) is { } t)
                        _tm = _tlm = new Matrix(t[0], t[1], t[2], t[3], t[4], t[5]);
                    break;
                case "T*":
                    MoveLine(0, -_state.Leading);
                    break;
                case "Tj" or "TJ" or "'" or "\"":
                    if (op != "Tj" && op != "TJ")
                        MoveLine(0, -_state.Leading);
                    AddRun(operands);
                    break;
                case "m" or "l" or "c" or "v" or "y" or "h" or "re":
                    if (_pathStart < 0)
                        _pathStart = start;
                    break;
                case "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*":
                    if (_pathStart >= 0)
                    {
                        var path = new Path { GraphicState = new GraphicState { FillColor = _state.Fill, StrokeColor = _state.Stroke } };
                        AddElement(path, _pathStart, end, _state.Ctm);
                    }
                    _pathStart = -1;
                    _clips = false;
                    break;
                case "W" or "W*":
                    _clips = true;
                    break;
                case "n":
                    // A path that only clips is no element the caller sees; the content keeps it
                    // to move it with the elements it clips.
                    if (_pathStart >= 0 && _clips)
                    {
                        var clip = new ClipPath();
                        clip.SetSource(_source, _pathStart, end, _state.Ctm);
                        _frames.Peek().Clips.Add(clip);
                    }
                    _pathStart = -1;
                    _clips = false;
                    break;
                case "Do":
                    if (operands.LastOrDefault() is ContentName xobjectName)
                        DrawXObject(xobjectName.Value, start, end);
                    break;
                case "BI":
                    var (dict, data) = lexer.ReadInlineImage();
                    var image = Image.FromInline(dict, data, _state.Ctm, InlineColorSpace(dict));
                    AddElement(image, opStart, lexer.Position, _state.Ctm);
                    break;
            }
        }

        private void SetColor(bool stroke, ColorSpace space, double[] components)
        {
            var color = new Color(space, components);
            if (stroke)
            {
                _state.StrokeSpace = space;
                _state.Stroke = color;
            }
            else
            {
                _state.FillSpace = space;
                _state.Fill = color;
            }
        }

        private void MoveLine(double tx, double ty)
        {
            _tm = _tlm = new Matrix(1, 0, 0, 1, tx, ty).Concat(_tlm);
        }

        private void AddRun(List<object> operands)
        {
            if (_text == null)
                return;
            var bytes = new List<byte>();
            foreach (var operand in operands)
            {
                if (operand is byte[] s)
                    bytes.AddRange(s);
                else if (operand is List<object> array)
                    bytes.AddRange(array.OfType<byte[]>().SelectMany(part => part));
            }
            var matrix = new Matrix(_state.FontSize, 0, 0, _state.FontSize, 0, 0).Concat(_tm).Concat(_textCtm);
            var graphicState = new GraphicState { FillColor = _state.Fill, StrokeColor = _state.Stroke };
            _text.AddRun(new TextRun(Encoding.Latin1.GetString(bytes.ToArray()), new Font(_state.FontName), graphicState, new TextState(), matrix));
        }

        private void EndText(int end)
        {
            // An empty BT…ET block shows nothing and is no element.
            if (_text!.NumberOfRuns > 0)
                AddElement(_text, _textStart, end, _textCtm);
            _text = null;
        }

        private void DrawXObject(string name, int start, int end)
        {
            var xobject = Resolve(Subdictionary("/XObject")?.Elements["/" + name]) as PdfDictionary;
            if (xobject == null)
                return;
            var subtype = xobject.Elements.GetName("/Subtype");
            if (subtype == "/Image")
            {
                AddElement(Image.FromXObject(xobject, _state.Ctm, ImageColorSpace(xobject)), start, end, _state.Ctm);
            }
            else if (subtype == "/Form")
            {
                var placement = _state.Ctm;
                if (xobject.Elements.GetArray("/Matrix") is { Elements.Count: 6 } formMatrix)
                {
                    var t = Enumerable.Range(0, 6).Select(i => formMatrix.Elements.GetReal(i)).ToArray();
                    placement = new Matrix(t[0], t[1], t[2], t[3], t[4], t[5]).Concat(placement);
                }
                var resources = xobject.Elements.GetDictionary("/Resources") ?? _resources;
                AddElement(new Form(xobject, resources, placement, _depth + 1), start, end, _state.Ctm);
            }
        }

        private void AddElement(Element element, int start, int end, Matrix ctm)
        {
            element.SetSource(_source, start, end, ctm);
            _frames.Peek().Elements.Add(element);
        }

        /// <summary>
        /// Ends a q…Q block: one element inside it becomes that element, reaching over the whole
        /// block (its clips with it); several become a group; none leave only graphics state behind.
        /// </summary>
        private void CloseFrame(int end)
        {
            var frame = _frames.Pop();
            if (frame.Elements.Count == 1)
                AddElement(frame.Elements[0], frame.Start, end, frame.Ctm);
            else if (frame.Elements.Count > 1)
                AddElement(new Group(new Content(frame.Elements, frame.Clips, _source)), frame.Start, end, frame.Ctm);
        }

        private PdfDictionary? Subdictionary(string key) => _resources?.Elements.GetDictionary(key);

        private string FontNameOf(string resourceName)
        {
            var font = Resolve(Subdictionary("/Font")?.Elements["/" + resourceName]) as PdfDictionary;
            var baseFont = font?.Elements.GetName("/BaseFont").TrimStart('/') ?? string.Empty;
            // A subset font's name starts with six capitals and a plus sign.
            var plus = baseFont.IndexOf('+');
            return plus == 6 ? baseFont[7..] : baseFont.Length > 0 ? baseFont : resourceName;
        }

        private ColorSpace ResolveColorSpace(string name)
        {
            if (name is "DeviceGray" or "DeviceRGB" or "DeviceCMYK" or "Pattern")
                return Space(name);
            return FamilyOf(Resolve(Subdictionary("/ColorSpace")?.Elements["/" + name])) ?? Space(name);
        }

        /// <summary>The family of a colour space object: its name, or the name its array starts with.</summary>
        private static ColorSpace? FamilyOf(PdfItem? item) => Resolve(item) switch
        {
            PdfName name => Space(name.Value.TrimStart('/')),
            PdfArray { Elements.Count: > 0 } array when Resolve(array.Elements[0]) is PdfName family => Space(family.Value.TrimStart('/')),
            _ => null
        };

        private ColorSpace ImageColorSpace(PdfDictionary xobject)
        {
            // A stencil mask paints in the fill colour, so it is in the fill colour's space.
            if (xobject.Elements.GetBoolean("/ImageMask"))
                return _state.FillSpace;
            var item = Resolve(xobject.Elements["/ColorSpace"]);
            return item is PdfName name ? ResolveColorSpace(name.Value.TrimStart('/')) : FamilyOf(item) ?? Space("DeviceGray");
        }

        private ColorSpace InlineColorSpace(Dictionary<string, object> dict)
        {
            if (dict.TryGetValue("IM", out var mask) && mask is ContentOperator { Name: "true" })
                return _state.FillSpace;
            var value = dict.GetValueOrDefault("CS") ?? dict.GetValueOrDefault("ColorSpace");
            if (value is List<object> { Count: > 0 } array && array[0] is ContentName family)
                value = family;
            return value is ContentName name
                ? name.Value switch
                {
                    "G" => Space("DeviceGray"),
                    "RGB" => Space("DeviceRGB"),
                    "CMYK" => Space("DeviceCMYK"),
                    "I" => Space("Indexed"),
                    _ => ResolveColorSpace(name.Value)
                }
                : Space("DeviceGray");
        }

        /// <summary>The colour space named <paramref name="name"/>.</summary>
        internal static ColorSpace Space(string name) => name == "DeviceRGB" ? ColorSpace.DeviceRGB : new ColorSpace(name);

        /// <summary>The colour a space starts with when it is selected: black, or the first entry of an indexed space.</summary>
        private static double[] InitialComponents(ColorSpace space) => space.Name switch
        {
            "DeviceCMYK" => new double[] { 0, 0, 0, 1 },
            "DeviceRGB" or "CalRGB" or "Lab" => new double[] { 0, 0, 0 },
            _ => new double[] { 0 }
        };

        private static double[]? Numbers(List<object> operands, int count)
        {
            if (operands.Count < count)
                return null;
            var tail = operands.Skip(operands.Count - count).ToList();
            return tail.All(o => o is double) ? tail.Cast<double>().ToArray() : null;
        }

        /// <summary>The graphics state the parser follows.</summary>
        private sealed class State
        {
            public Matrix Ctm { get; set; } = new();
            public ColorSpace FillSpace { get; set; } = Space("DeviceGray");
            public ColorSpace StrokeSpace { get; set; } = Space("DeviceGray");
            public Color Fill { get; set; } = new(Space("DeviceGray"), 0);
            public Color Stroke { get; set; } = new(Space("DeviceGray"), 0);
            public string FontName { get; set; } = "Helvetica";
            public double FontSize { get; set; } = 1;
            public double Leading { get; set; }

            public State Clone() => (State)MemberwiseClone();
        }

        /// <summary>An open q…Q block: where it starts, the transformation there, and the elements and clips in it.</summary>
        private sealed record Frame(int Start, Matrix Ctm)
        {
            public List<Element> Elements { get; } = new();

            public List<Element> Clips { get; } = new();
        }
    }
}
