// Part of the stand-in for the Datalogics PDF Library (see README.md): page content as a list of
// elements (text, paths, images, forms and groups) and the values they are drawn with.

namespace Datalogics.PDFL
{
    /// <summary>The elements of a page, form or group, in drawing order.</summary>
    public partial class Content
    {
        /// <summary>Number of elements.</summary>
        public int NumElements => _elements.Count;

        /// <summary>The element at <paramref name="index"/>.</summary>
        public Element GetElement(int index) => _elements[index];

        /// <summary>Appends <paramref name="element"/>; it is drawn last.</summary>
        public void AddElement(Element element) => _elements.Add(element);
    }

    /// <summary>A drawable element of page content.</summary>
    public abstract partial class Element
    {
        private protected Element()
        {
        }

        /// <summary>Scales the element in page space (its position included).</summary>
        public void Scale(double sx, double sy) => Transform = Transform.Concat(new Matrix(sx, 0, 0, sy, 0, 0));

        /// <summary>Moves the element by h, v in page space.</summary>
        public void Translate(double h, double v) => Transform = Transform.Concat(new Matrix(1, 0, 0, 1, h, v));
    }

    /// <summary>A text element made of runs.</summary>
    public partial class Text : Element
    {
        private readonly List<TextRun> _runs = new();

        /// <summary>Creates an empty text element.</summary>
        public Text()
        {
        }

        /// <summary>Number of runs.</summary>
        public int NumberOfRuns => _runs.Count;

        /// <summary>The run at <paramref name="index"/>.</summary>
        public TextRun GetRun(int index) => _runs[index];

        /// <summary>Appends a run.</summary>
        public void AddRun(TextRun run) => _runs.Add(run);
    }

    /// <summary>A run of text in one font, colour and position.</summary>
    public class TextRun
    {
        /// <summary>Creates a run: <paramref name="matrix"/> places it and holds the font size as its scale.</summary>
        public TextRun(string text, Font font, GraphicState graphicState, TextState textState, Matrix matrix)
        {
            Text = text;
            Font = font;
            GraphicState = graphicState;
            TextState = textState;
            Matrix = matrix;
        }

        /// <summary>The colours the run is drawn with.</summary>
        public GraphicState GraphicState { get; }

        /// <summary>The run's text.</summary>
        internal string Text { get; }

        /// <summary>The run's font.</summary>
        internal Font Font { get; }

        /// <summary>The run's text state.</summary>
        internal TextState TextState { get; }

        /// <summary>The run's text matrix.</summary>
        internal Matrix Matrix { get; }
    }

    /// <summary>Text settings of a run (spacing, rise, rendering mode); the defaults are used.</summary>
    public class TextState
    {
        /// <summary>Creates the default text state.</summary>
        public TextState()
        {
        }
    }

    /// <summary>The colours an element is drawn with.</summary>
    public class GraphicState
    {
        /// <summary>Creates a state that fills and strokes in black.</summary>
        public GraphicState()
        {
        }

        /// <summary>The fill colour.</summary>
        public Color FillColor { get; set; } = new(0, 0, 0);

        /// <summary>The stroke colour.</summary>
        public Color StrokeColor { get; internal set; } = new(0, 0, 0);
    }

    /// <summary>A font, known by name.</summary>
    public class Font
    {
        /// <summary>Creates the font <paramref name="name"/>.</summary>
        public Font(string name)
            : this(name, 0)
        {
        }

        /// <summary>Creates the font <paramref name="name"/>; the creation options change nothing for a standard font.</summary>
        public Font(string name, FontCreateFlags flags)
        {
            Name = name;
        }

        /// <summary>The name the font was created with.</summary>
        internal string Name { get; }

        /// <summary>The standard font the name maps to, such as Helvetica-Bold.</summary>
        internal string BaseFont => StandardFonts.BaseFontFor(Name);

        /// <summary>Width of <paramref name="text"/> at <paramref name="fontSize"/>, in points.</summary>
        public double MeasureTextWidth(string text, double fontSize) => StandardFonts.Measure(BaseFont, text ?? string.Empty, fontSize);
    }

    /// <summary>A path element: segments, and how they are painted.</summary>
    public partial class Path : Element
    {
        private readonly List<(char Op, Point? Point)> _segments = new();

        /// <summary>Creates an empty path.</summary>
        public Path()
        {
        }

        /// <summary>The colours the path is painted with.</summary>
        public GraphicState GraphicState { get; set; } = new();

        /// <summary>How the path is painted.</summary>
        public PathPaintOpFlags PaintOp { internal get; set; }

        /// <summary>Starts a new subpath at <paramref name="point"/>.</summary>
        public void MoveTo(Point point) => _segments.Add(('m', point));

        /// <summary>Adds a line to <paramref name="point"/>.</summary>
        public void AddLine(Point point) => _segments.Add(('l', point));

        /// <summary>Closes the current subpath.</summary>
        public void ClosePath() => _segments.Add(('h', null));
    }

    /// <summary>A form XObject placed on the page.</summary>
    public partial class Form : Element
    {
        /// <summary>The form's own content.</summary>
        public Content Content => _content ??= ParseContent();
    }

    /// <summary>A group of elements.</summary>
    public partial class Group : Element
    {
        /// <summary>The group's content.</summary>
        public Content Content => _content;
    }

    /// <summary>An image: an image element of page content, or a rendered page.</summary>
    public partial class Image : Element, IDisposable
    {
        /// <summary>Loads the image file at <paramref name="path"/> for use in <paramref name="document"/>, placed at the origin in its own size.</summary>
        public Image(string path, Document document) => LoadFile(path);

        /// <summary>The image's colour space.</summary>
        public ColorSpace ColorSpace => _colorSpace;

        /// <summary>Where the image is placed: A and D are its width and height on the page.</summary>
        public Matrix Matrix => _placement.Concat(Transform);

        /// <summary>Width in pixels.</summary>
        public int Width => RequireBitmap().Width;

        /// <summary>Height in pixels.</summary>
        public int Height => RequireBitmap().Height;

        /// <summary>Writes the image to <paramref name="path"/> as <paramref name="type"/>.</summary>
        public void Save(string path, ImageType type) => SaveBitmap(path, type, null);

        /// <summary>Writes the image to <paramref name="path"/> as <paramref name="type"/> with the given compression.</summary>
        public void Save(string path, ImageType type, ImageSaveParams parameters) => SaveBitmap(path, type, parameters);

        /// <summary>Releases the image.</summary>
        public void Dispose()
        {
            Bitmap?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
