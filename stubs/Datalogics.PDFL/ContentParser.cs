// Part of the stand-in for the Datalogics PDF Library (see README.md): reading a content stream
// into elements. The operations ContentOperations reads keep their place in the bytes, and an
// interpreter follows the graphics state (transformation, colours, font) to make Text (a BT…ET block, a run
// per text-showing operator), Path (construction up to a painting operator), Image (an image
// XObject or an inline image), Form (a form XObject) and Group (a q…Q block of several
// elements; a q…Q block around a single element is that element, and one around the whole
// content leaves its elements at the top) elements.

using System.Text;
using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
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
        private bool _pathClips;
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

        private Content Run()
        {
            foreach (var operation in ContentOperations.Parse(_source.Data))
                Execute(operation);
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

        private void Execute(ContentOperation operation)
        {
            var (op, operands, opStart, start, end) = (operation.Operator, operation.Operands, operation.OperatorStart, operation.Start, operation.End);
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
                    SetColor(char.IsUpper(op[0]), Space(space), NumbersOf(operands));
                    break;
                case "cs" or "CS":
                    if (operands.LastOrDefault() is { Kind: OperandKind.Name } csName)
                    {
                        var named = ResolveColorSpace(csName.Name);
                        SetColor(op == "CS", named, InitialComponents(named));
                    }
                    break;
                case "sc" or "scn" or "SC" or "SCN":
                    var stroke = char.IsUpper(op[0]);
                    SetColor(stroke, stroke ? _state.StrokeSpace : _state.FillSpace, NumbersOf(operands));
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
                    if (operands.Count >= 2 && operands[0] is { Kind: OperandKind.Name } fontName && operands[1] is { Kind: OperandKind.Number } size)
                    {
                        _state.FontName = FontNameOf(fontName.Name);
                        _state.FontSize = size.Number;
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
                    _pathClips = false;
                    break;
                case "W" or "W*":
                    _pathClips = true;
                    break;
                case "n":
                    // A path that only clips is no element the caller sees; the content keeps it
                    // to move it with the elements it clips.
                    if (_pathStart >= 0 && _pathClips)
                    {
                        var clip = new ClipPath();
                        clip.SetSource(_source, _pathStart, end, _state.Ctm);
                        _frames.Peek().Clips.Add(clip);
                    }
                    _pathStart = -1;
                    _pathClips = false;
                    break;
                case "Do":
                    if (operands.LastOrDefault() is { Kind: OperandKind.Name } xobjectName)
                        DrawXObject(xobjectName.Name, start, end);
                    break;
                case "BI":
                    var (dict, data) = operation.InlineImage();
                    var image = Image.FromInline(dict, data, _state.Ctm, InlineColorSpace(dict));
                    AddElement(image, opStart, end, _state.Ctm);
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

        private void AddRun(IReadOnlyList<ContentOperand> operands)
        {
            if (_text == null)
                return;
            var bytes = new List<byte>();
            foreach (var operand in operands)
            {
                if (operand.Kind == OperandKind.String)
                    bytes.AddRange(operand.Bytes);
                else if (operand.Kind == OperandKind.Array)
                    bytes.AddRange(operand.Items.Where(part => part.Kind == OperandKind.String).SelectMany(part => part.Bytes));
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
            var xobject = Document.Resolve(Subdictionary("/XObject")?.Elements["/" + name]) as PdfDictionary;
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
            var font = Document.Resolve(Subdictionary("/Font")?.Elements["/" + resourceName]) as PdfDictionary;
            var baseFont = font?.Elements.GetName("/BaseFont").TrimStart('/') ?? string.Empty;
            // A subset font's name starts with six capitals and a plus sign.
            var plus = baseFont.IndexOf('+');
            return plus == 6 ? baseFont[7..] : baseFont.Length > 0 ? baseFont : resourceName;
        }

        private ColorSpace ResolveColorSpace(string name)
        {
            if (name is "DeviceGray" or "DeviceRGB" or "DeviceCMYK" or "Pattern")
                return Space(name);
            return FamilyOf(Document.Resolve(Subdictionary("/ColorSpace")?.Elements["/" + name])) ?? Space(name);
        }

        /// <summary>The family of a colour space object: its name, or the name its array starts with.</summary>
        private static ColorSpace? FamilyOf(PdfItem? item) => Document.Resolve(item) switch
        {
            PdfName name => Space(name.Value.TrimStart('/')),
            PdfArray { Elements.Count: > 0 } array when Document.Resolve(array.Elements[0]) is PdfName family => Space(family.Value.TrimStart('/')),
            _ => null
        };

        private ColorSpace ImageColorSpace(PdfDictionary xobject)
        {
            // A stencil mask paints in the fill colour, so it is in the fill colour's space.
            if (xobject.Elements.GetBoolean("/ImageMask"))
                return _state.FillSpace;
            var item = Document.Resolve(xobject.Elements["/ColorSpace"]);
            return item is PdfName name ? ResolveColorSpace(name.Value.TrimStart('/')) : FamilyOf(item) ?? Space("DeviceGray");
        }

        private ColorSpace InlineColorSpace(Dictionary<string, ContentOperand> dict)
        {
            if (dict.TryGetValue("IM", out var mask) && mask.IsTrue)
                return _state.FillSpace;
            var value = dict.GetValueOrDefault("CS") ?? dict.GetValueOrDefault("ColorSpace");
            if (value is { Kind: OperandKind.Array, Items: [{ Kind: OperandKind.Name } family, ..] })
                value = family;
            return value is { Kind: OperandKind.Name } name
                ? name.Name switch
                {
                    "G" => Space("DeviceGray"),
                    "RGB" => Space("DeviceRGB"),
                    "CMYK" => Space("DeviceCMYK"),
                    "I" => Space("Indexed"),
                    _ => ResolveColorSpace(name.Name)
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

        private static double[]? Numbers(IReadOnlyList<ContentOperand> operands, int count)
        {
            if (operands.Count < count)
                return null;
            var tail = operands.Skip(operands.Count - count).ToList();
            return tail.All(o => o.Kind == OperandKind.Number) ? NumbersOf(tail) : null;
        }

        private static double[] NumbersOf(IEnumerable<ContentOperand> operands) =>
            operands.Where(o => o.Kind == OperandKind.Number).Select(o => o.Number).ToArray();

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
