// Part of the stand-in for the Datalogics PDF Library (see README.md): how content elements are
// held and written back. An element read from a content stream keeps the place of its operators
// in it, so that writing the page again keeps every byte of the page and only wraps an element
// that was moved or scaled in a transformation; an element the caller adds is written from its
// values (runs, segments, image placement).

using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    /// <summary>The bytes a content was read from, and how its q and Q operators balance.</summary>
    internal sealed class ContentSource
    {
        internal ContentSource(byte[] data)
        {
            Data = data;
        }

        /// <summary>The content stream's bytes (a page's streams joined).</summary>
        internal byte[] Data { get; }

        /// <summary>Q operators with no q before them.</summary>
        internal int UnmatchedRestores { get; set; }

        /// <summary>q operators still open at the end.</summary>
        internal int OpenSaves { get; set; }
    }

    public partial class Content
    {
        private readonly List<Element> _elements;
        private readonly List<Element> _clips;
        private readonly List<Element> _underlays = new();
        private readonly ContentSource? _source;

        internal Content(List<Element> elements, List<Element> clips, ContentSource? source)
        {
            _elements = elements;
            _clips = clips;
            _source = source;
        }

        /// <summary>The elements, in drawing order.</summary>
        internal List<Element> Elements => _elements;

        /// <summary>The paths read that only clip: kept out of the elements, written back in place.</summary>
        internal List<Element> Clips => _clips;

        /// <summary>Adds an element drawn before everything else, such as a watermark behind the page.</summary>
        internal void AddUnderlay(Element element) => _underlays.Add(element);

        /// <summary>
        /// Writes the content: the underlays, then the bytes it was read from, inside q/Q so that
        /// what they leave in the graphics state does not reach the elements added after them,
        /// then those added elements.
        /// </summary>
        internal void Write(ContentBuilder builder)
        {
            foreach (var element in _underlays)
                element.WriteAdded(builder);
            if (_source != null && _source.Data.Any(b => !ContentOperations.IsWhite(b)))
            {
                // Extra q's for the stream's own unmatched Q's, extra Q's for its open q's.
                builder.Repeat("q", 1 + _source.UnmatchedRestores);
                Splice(builder, 0, _source.Data.Length);
                builder.Repeat("Q", 1 + _source.OpenSaves);
            }
            foreach (var element in _elements)
            {
                if (element.Source == null)
                    element.WriteAdded(builder);
            }
        }

        /// <summary>
        /// Copies the source bytes from <paramref name="from"/> to <paramref name="to"/>, wrapping
        /// each read element that was scaled or moved in a transformation and its inverse. The
        /// inverse (rather than q/Q) keeps any colour or font the element's operators set for
        /// the operators after it.
        /// </summary>
        private void Splice(ContentBuilder builder, int from, int to)
        {
            var data = _source!.Data;
            var read = _elements.Where(e => e.Source == _source).ToList();
            // A clip moves with the elements it clips when they all moved alike (a page resized).
            var shared = read.Count > 0 && read.All(e => SameMatrix(e.Transform, read[0].Transform)) ? read[0].Transform : null;
            var cursor = from;
            foreach (var element in read.Concat(_clips).OrderBy(e => e.SourceStart))
            {
                builder.Raw(data, cursor, element.SourceStart - cursor);
                var transform = element is ClipPath ? shared ?? new Matrix() : element.Transform;
                // In page space the element must end up drawn with SourceCtm × Transform; a
                // cm of SourceCtm × Transform × SourceCtm⁻¹ placed before it does that.
                // (A CTM with no inverse draws nothing, so its elements need no change.)
                var inverse = ContentBuilder.Invert(element.SourceCtm);
                var change = inverse != null && !ContentBuilder.IsIdentity(transform)
                    ? element.SourceCtm.Concat(transform).Concat(inverse)
                    : null;
                var undo = change == null ? null : ContentBuilder.Invert(change);
                if (change != null)
                {
                    if (undo == null)
                        builder.Line("q");
                    builder.Cm(change);
                }
                if (element is Group group)
                    group.Content.Splice(builder, element.SourceStart, element.SourceEnd);
                else
                    builder.Raw(data, element.SourceStart, element.SourceEnd - element.SourceStart);
                if (change != null)
                {
                    builder.Line(string.Empty);
                    if (undo == null)
                        builder.Line("Q");
                    else
                        builder.Cm(undo);
                }
                cursor = element.SourceEnd;
            }
            builder.Raw(data, cursor, to - cursor);
        }

        private static bool SameMatrix(Matrix a, Matrix b) =>
            Math.Abs(a.A - b.A) + Math.Abs(a.B - b.B) + Math.Abs(a.C - b.C) + Math.Abs(a.D - b.D) + Math.Abs(a.H - b.H) + Math.Abs(a.V - b.V) < 1e-9;
    }

    /// <summary>A path read from a content stream that only sets the clip (W n).</summary>
    internal sealed class ClipPath : Element
    {
    }

    public abstract partial class Element
    {
        /// <summary>The scaling and moving applied in page space since the element was read or made.</summary>
        internal Matrix Transform { get; private set; } = new();

        /// <summary>The content stream the element was read from; null for an element made by the caller.</summary>
        internal ContentSource? Source { get; private set; }

        /// <summary>Where the element's operators start in <see cref="Source"/>.</summary>
        internal int SourceStart { get; private set; }

        /// <summary>Where the element's operators end in <see cref="Source"/>.</summary>
        internal int SourceEnd { get; private set; }

        /// <summary>The transformation in force where the element's operators start.</summary>
        internal Matrix SourceCtm { get; private set; } = new();

        /// <summary>Records where the element was read from.</summary>
        internal void SetSource(ContentSource source, int start, int end, Matrix ctm)
        {
            Source = source;
            SourceStart = start;
            SourceEnd = end;
            SourceCtm = ctm;
        }

        /// <summary>Writes an element the caller added, in its own q/Q, under its page-space transform.</summary>
        internal void WriteAdded(ContentBuilder builder)
        {
            builder.Line("q");
            if (!ContentBuilder.IsIdentity(Transform))
                builder.Cm(Transform);
            WriteBody(builder);
            builder.Line("Q");
        }

        /// <summary>Writes the element's operators; an element with nothing of its own to draw writes none.</summary>
        private protected virtual void WriteBody(ContentBuilder builder)
        {
        }
    }

    public partial class Text
    {
        private protected override void WriteBody(ContentBuilder builder)
        {
            builder.Line("BT");
            foreach (var run in _runs)
            {
                builder.FillColor(run.GraphicState.FillColor);
                builder.StrokeColor(run.GraphicState.StrokeColor);
                // Size 1 in Tf: the run's matrix holds the font size as its scale.
                builder.Line($"/{builder.FontResource(run.Font.BaseFont)} 1 Tf");
                builder.Matrix(run.Matrix, "Tm");
                builder.ShowText(StandardFonts.Encode(run.Font.BaseFont, run.Text));
            }
            builder.Line("ET");
        }
    }

    public partial class Path
    {
        private protected override void WriteBody(ContentBuilder builder)
        {
            builder.FillColor(GraphicState.FillColor);
            builder.StrokeColor(GraphicState.StrokeColor);
            foreach (var (op, point) in _segments)
            {
                builder.Line(point == null ? op.ToString() : $"{ContentOperand.Format(point.H)} {ContentOperand.Format(point.V)} {op}");
            }
            builder.Line((PaintOp & PathPaintOpFlags.Fill) != 0 ? "f" : "n");
        }
    }

    public partial class Group
    {
        private readonly Content _content;

        /// <summary>A q…Q block read from a content stream, holding <paramref name="content"/>.</summary>
        internal Group(Content content)
        {
            _content = content;
        }
    }

    public partial class Form
    {
        private readonly PdfDictionary _stream;
        private readonly PdfDictionary? _resources;
        private readonly Matrix _placement;
        private readonly int _depth;
        private Content? _content;

        /// <summary>
        /// A form XObject drawn by a content stream: its <paramref name="stream"/>, the
        /// <paramref name="resources"/> its content names, and where it is drawn on the page.
        /// </summary>
        internal Form(PdfDictionary stream, PdfDictionary? resources, Matrix placement, int depth)
        {
            _stream = stream;
            _resources = resources;
            _placement = placement;
            _depth = depth;
        }

        /// <summary>
        /// Reads the form's own content; a form nested too deep (one that draws itself) has none.
        /// </summary>
        private Content ParseContent() =>
            _depth > ContentParser.MaxFormDepth
                ? new Content(new List<Element>(), new List<Element>(), null)
                : ContentParser.Parse(ContentParser.StreamBytes(_stream), _resources, _placement, _depth);
    }
}
