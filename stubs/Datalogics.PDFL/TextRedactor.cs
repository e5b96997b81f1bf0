// Part of the stand-in for the Datalogics PDF Library (see README.md): removes chosen glyphs from
// a page's content. The glyphs are counted in the order the content shows them, the order PdfPig
// lists a page's letters in, so letter n of PdfPig is glyph n here. A removed glyph is replaced by
// a TJ adjustment of its advance, so that the text around it stays where it was.

using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    /// <summary>Removes glyphs, given by their PdfPig letter index, from the content of one page.</summary>
    internal sealed class TextRedactor
    {
        private readonly HashSet<int> _remove;
        private readonly Dictionary<PdfDictionary, GlyphWidths> _fonts = new(ReferenceEqualityComparer.Instance);
        // The streams walked, with their operations and the show operations that lose glyphs: a
        // form under its dictionary, the page's own content under a key object of its own.
        private readonly Dictionary<object, StreamPlan> _streams = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<PdfDictionary> _formsOpen = new(ReferenceEqualityComparer.Instance);
        private int _glyphCount;

        private TextRedactor(HashSet<int> remove)
        {
            _remove = remove;
        }

        /// <summary>
        /// Removes the glyphs <paramref name="remove"/> from <paramref name="page"/> and the forms it
        /// draws. <paramref name="letterCount"/> is the number of letters PdfPig read from the page: the
        /// content is left alone, and a <see cref="LibraryException"/> thrown, if its glyphs do not
        /// count the same, since the indexes would then point at other glyphs.
        /// </summary>
        public static void Apply(PdfPage page, HashSet<int> remove, int letterCount)
        {
            var redactor = new TextRedactor(remove);
            var pageKey = new object();
            var operations = ContentOperations.Parse(ContentOperations.ReadPage(page));
            redactor.Walk(pageKey, operations, page.Elements.GetDictionary("/Resources"), new TextState());
            if (redactor._glyphCount != letterCount)
                throw new LibraryException($"The page's text cannot be redacted: {redactor._glyphCount} glyphs were found where {letterCount} letters were read.", LibraryException.CannotRedact);

            foreach (var (key, plan) in redactor._streams)
            {
                if (plan.Shows.Values.All(show => !show.Removed.Any(r => r)))
                    continue;
                var data = ContentOperations.Write(plan.Rewrite());
                if (key is PdfDictionary form)
                    ContentOperations.SetStreamData(form, data);
                else
                    ContentOperations.WritePage(page, data);
            }
        }

        private void Walk(object key, List<ContentOperation> operations, PdfDictionary? resources, TextState state)
        {
            if (!_streams.TryGetValue(key, out var plan))
                _streams[key] = plan = new StreamPlan(operations);
            var saved = new Stack<TextState>();
            for (var index = 0; index < operations.Count; index++)
            {
                var operation = operations[index];
                var numbers = operation.Numbers;
                switch (operation.Operator)
                {
                    case "q":
                        saved.Push(state);
                        break;
                    case "Q" when saved.Count > 0:
                        state = saved.Pop();
                        break;
                    case "Tf" when operation.Operands.Count == 2:
                        state = state with { FontName = operation.Operands[0].Name, FontSize = numbers[1] };
                        break;
                    case "Tc" when numbers.Length == 1:
                        state = state with { CharSpacing = numbers[0] };
                        break;
                    case "Tw" when numbers.Length == 1:
                        state = state with { WordSpacing = numbers[0] };
                        break;
                    case "\"" when numbers.Length == 3:
                        state = state with { WordSpacing = numbers[0], CharSpacing = numbers[1] };
                        Show(plan, index, operation.Operands.Skip(2).ToList(), state, resources);
                        break;
                    case "Tj" or "'" or "TJ" when operation.Operands.Count == 1:
                        Show(plan, index, operation.Operands[0].Kind == OperandKind.Array ? operation.Operands[0].Items : operation.Operands, state, resources);
                        break;
                    case "Do" when operation.Operands.Count == 1:
                        DrawForm(operation.Operands[0].Name, resources, state);
                        break;
                }
            }
        }

        /// <summary>Counts the glyphs of one show operation and notes which of them go.</summary>
        private void Show(StreamPlan plan, int index, IReadOnlyList<ContentOperand> items, TextState state, PdfDictionary? resources)
        {
            var widths = Font(resources, state.FontName);
            var glyphs = new List<Glyph>();
            foreach (var item in items)
            {
                if (item.Kind == OperandKind.Number)
                {
                    glyphs.Add(new Glyph(null, item.Number));
                    continue;
                }
                foreach (var (code, bytes) in widths.Codes(item.Bytes))
                {
                    // Word spacing applies to the single-byte code 32 only.
                    var spacing = state.CharSpacing + (bytes.Length == 1 && code == 32 ? state.WordSpacing : 0);
                    var advance = widths.Width(code) + (state.FontSize != 0 ? spacing * 1000 / state.FontSize : 0);
                    glyphs.Add(new Glyph(bytes, -advance, _remove.Contains(_glyphCount++)));
                }
            }

            if (!plan.Shows.TryGetValue(index, out var show))
            {
                plan.Shows[index] = new ShowPlan(glyphs);
                return;
            }
            // A form drawn twice: a glyph goes if either drawing of it is redacted.
            for (var i = 0; i < show.Removed.Length && i < glyphs.Count; i++)
                show.Removed[i] |= glyphs[i].Removed;
        }

        private void DrawForm(string name, PdfDictionary? resources, TextState state)
        {
            var xObjects = Document.Resolve(resources?.Elements["/XObject"]) as PdfDictionary;
            if (Document.Resolve(xObjects?.Elements["/" + name]) is not PdfDictionary form
                || form.Elements.GetName("/Subtype") != "/Form" || form.Stream == null || !_formsOpen.Add(form))
                return;
            var operations = _streams.TryGetValue(form, out var plan)
                ? plan.Operations
                : ContentOperations.Parse(ContentParser.StreamBytes(form));
            Walk(form, operations, Document.Resolve(form.Elements["/Resources"]) as PdfDictionary ?? resources, state);
            _formsOpen.Remove(form);
        }

        private GlyphWidths Font(PdfDictionary? resources, string name)
        {
            var fonts = Document.Resolve(resources?.Elements["/Font"]) as PdfDictionary;
            if (Document.Resolve(fonts?.Elements["/" + name]) is not PdfDictionary font)
                return new GlyphWidths(null);
            if (!_fonts.TryGetValue(font, out var widths))
                _fonts[font] = widths = new GlyphWidths(font);
            return widths;
        }

        /// <summary>The text state that the glyph advances depend on.</summary>
        private sealed record TextState(string FontName = "", double FontSize = 0, double CharSpacing = 0, double WordSpacing = 0);

        /// <summary>A glyph (its code bytes) or a TJ adjustment (no bytes), with the TJ number standing for its advance.</summary>
        private sealed record Glyph(byte[]? Bytes, double Adjustment, bool Removed = false);

        private sealed class ShowPlan
        {
            public ShowPlan(List<Glyph> glyphs)
            {
                Glyphs = glyphs;
                Removed = glyphs.Select(g => g.Removed).ToArray();
            }

            public List<Glyph> Glyphs { get; }

            public bool[] Removed { get; }

            /// <summary>The TJ array left: kept glyphs in strings, removed ones and adjustments as numbers.</summary>
            public ContentOperand ToTJOperand()
            {
                var items = new List<ContentOperand>();
                var text = new List<byte>();
                double? number = null;
                for (var i = 0; i < Glyphs.Count; i++)
                {
                    if (Glyphs[i].Bytes is { } bytes && !Removed[i])
                    {
                        if (number is { } n)
                            items.Add(ContentOperand.FromNumber(n));
                        number = null;
                        text.AddRange(bytes);
                        continue;
                    }
                    if (text.Count > 0)
                        items.Add(ContentOperand.FromBytes(text.ToArray()));
                    text.Clear();
                    number = (number ?? 0) + Glyphs[i].Adjustment;
                }
                if (text.Count > 0)
                    items.Add(ContentOperand.FromBytes(text.ToArray()));
                if (number is { } last)
                    items.Add(ContentOperand.FromNumber(last));
                return ContentOperand.FromItems(items);
            }
        }

        private sealed class StreamPlan
        {
            public StreamPlan(List<ContentOperation> operations)
            {
                Operations = operations;
            }

            public List<ContentOperation> Operations { get; }

            public Dictionary<int, ShowPlan> Shows { get; } = new();

            /// <summary>The operations with every show operation that lost glyphs written as TJ.</summary>
            public IEnumerable<ContentOperation> Rewrite()
            {
                for (var index = 0; index < Operations.Count; index++)
                {
                    var operation = Operations[index];
                    if (!Shows.TryGetValue(index, out var show) || !show.Removed.Any(r => r))
                    {
                        yield return operation;
                        continue;
                    }
                    // ' and " move to the next line (and " sets the spacings) before they show.
                    if (operation.Operator == "\"")
                    {
                        yield return new ContentOperation("Tw", [operation.Operands[0]]);
                        yield return new ContentOperation("Tc", [operation.Operands[1]]);
                    }
                    if (operation.Operator is "'" or "\"")
                        yield return new ContentOperation("T*", []);
                    yield return new ContentOperation("TJ", [show.ToTJOperand()]);
                }
            }
        }
    }
}
