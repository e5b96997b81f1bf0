// Part of the stand-in for the Datalogics PDF Library (see README.md): the text of a page as PdfPig
// reads it, letter by letter in content order, with the place of each letter in the page's own
// coordinates, so that a match in the text can be turned back into the areas of the page it covers.

using System.Text;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Datalogics.PDFL
{
    /// <summary>The letters of one page, their text and the lines they sit on.</summary>
    internal sealed class PageLetters
    {
        private readonly int[] _charLetter;
        private readonly int[] _letterLine;

        private PageLetters(IReadOnlyList<Letter> letters, string text, int[] charLetter, int[] letterLine)
        {
            Letters = letters;
            Text = text;
            _charLetter = charLetter;
            _letterLine = letterLine;
        }

        /// <summary>The letters in the order the content draws them.</summary>
        public IReadOnlyList<Letter> Letters { get; }

        /// <summary>
        /// The page's text: the letters in content order, with a space where a gap parts two
        /// letters of a line and a line break between lines.
        /// </summary>
        public string Text { get; }

        /// <summary>Reads the letters of a PdfPig page.</summary>
        public static PageLetters Read(UglyToad.PdfPig.Content.Page page)
        {
            var letters = OnPage(page);
            var text = new StringBuilder();
            var charLetter = new List<int>();
            var letterLine = new int[letters.Count];
            var line = 0;
            for (var i = 0; i < letters.Count; i++)
            {
                if (i > 0)
                {
                    var separator = Separator(letters[i - 1], letters[i]);
                    if (separator == '\n')
                        line++;
                    if (separator != null)
                    {
                        text.Append(separator.Value);
                        charLetter.Add(-1);
                    }
                }
                letterLine[i] = line;
                foreach (var c in letters[i].Value)
                {
                    text.Append(c);
                    charLetter.Add(i);
                }
            }
            return new PageLetters(letters, text.ToString(), charLetter.ToArray(), letterLine);
        }

        /// <summary>
        /// The letters of a PdfPig page, in content order, placed in the page's own coordinates.
        /// PdfPig places them as the page is shown: moved so that the crop box's lower left corner
        /// is the origin, then turned by the page's /Rotate; that is undone here, so that a turned
        /// page reads, and its letters are found, as the unturned page.
        /// </summary>
        public static IReadOnlyList<Letter> OnPage(UglyToad.PdfPig.Content.Page page)
        {
            var crop = page.CropBox.Bounds;
            var (dx, dy) = page.Rotation.Value switch
            {
                90 => (0, crop.Width),
                180 => (crop.Width, crop.Height),
                270 => (crop.Height, 0),
                _ => (0.0, 0.0)
            };
            var shown = TransformationMatrix.GetTranslationMatrix(-crop.Left, -crop.Bottom)
                .Multiply(TransformationMatrix.GetRotationMatrix(-page.Rotation.Value))
                .Multiply(TransformationMatrix.GetTranslationMatrix(dx, dy));
            var own = shown.Inverse();
            return page.Letters.Select(l => new Letter(l.Value, own.Transform(l.BoundingBox), own.Transform(l.GlyphRectangleLoose),
                own.Transform(l.StartBaseLine), own.Transform(l.EndBaseLine), l.Width, l.FontSize, l.FontDetails,
                l.RenderingMode, l.StrokeColor, l.FillColor, l.PointSize, l.TextSequence)).ToList();
        }

        /// <summary>The letters that the characters from <paramref name="start"/> to start + length make up.</summary>
        public List<int> LettersOf(int start, int length) =>
            Enumerable.Range(start, length).Select(i => _charLetter[i]).Where(l => l >= 0).Distinct().ToList();

        /// <summary>One quad per line over the letters <paramref name="letterIndexes"/> (in content order).</summary>
        public List<Quad> QuadsOf(IReadOnlyList<int> letterIndexes) =>
            letterIndexes.GroupBy(l => _letterLine[l]).Select(run => QuadOf(run.ToList())).ToList();

        /// <summary>The point that stands for a letter when deciding whether an area holds it.</summary>
        public PdfPoint Centre(int letterIndex)
        {
            var letter = Letters[letterIndex];
            var box = letter.BoundingBox;
            if (box.Width > 0.01 && box.Height > 0.01)
                return box.Centroid;

            // A space has no visible glyph: it stands at the middle of its advance, a little above the baseline.
            var (_, normal) = Direction(letter);
            var size = Size(letter);
            return new PdfPoint(
                (letter.StartBaseLine.X + letter.EndBaseLine.X) / 2 + normal.X * 0.3 * size,
                (letter.StartBaseLine.Y + letter.EndBaseLine.Y) / 2 + normal.Y * 0.3 * size);
        }

        /// <summary>Whether <paramref name="point"/> lies inside <paramref name="quad"/>.</summary>
        public static bool Contains(Quad quad, PdfPoint point)
        {
            // The quad's corners in order round its edge; the point is inside when it lies on the
            // same side of every edge.
            var corners = new[] { quad.BottomLeft, quad.BottomRight, quad.TopRight, quad.TopLeft };
            var sign = 0;
            for (var i = 0; i < 4; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % 4];
                var cross = (b.H - a.H) * (point.Y - a.V) - (b.V - a.V) * (point.X - a.H);
                if (Math.Abs(cross) < 1e-9)
                    continue;
                var side = Math.Sign(cross);
                if (sign != 0 && side != sign)
                    return false;
                sign = side;
            }
            return true;
        }

        private Quad QuadOf(List<int> run)
        {
            var first = Letters[run[0]];
            var last = Letters[run[^1]];
            var (dir, normal) = Direction(first);
            var origin = first.StartBaseLine;
            var size = run.Max(l => Size(Letters[l]));

            // The quad runs along the baseline from the first letter's start to the last one's end,
            // and across it over the letters' glyphs, and at least over the usual ascent and descent.
            double top = 0.75 * size, bottom = -0.2 * size, start = 0, end = Along(last.EndBaseLine);
            foreach (var l in run)
            {
                var box = Letters[l].BoundingBox;
                foreach (var p in new[] { box.BottomLeft, box.BottomRight, box.TopLeft, box.TopRight })
                {
                    var across = (p.X - origin.X) * normal.X + (p.Y - origin.Y) * normal.Y;
                    top = Math.Max(top, across);
                    bottom = Math.Min(bottom, across);
                }
                start = Math.Min(start, Along(Letters[l].StartBaseLine));
                end = Math.Max(end, Along(Letters[l].EndBaseLine));
            }

            Point At(double along, double across) => new(
                origin.X + dir.X * along + normal.X * across,
                origin.Y + dir.Y * along + normal.Y * across);
            return new Quad(At(start, top), At(end, top), At(start, bottom), At(end, bottom));

            double Along(PdfPoint p) => (p.X - origin.X) * dir.X + (p.Y - origin.Y) * dir.Y;
        }

        /// <summary>What goes between two letters in the text: nothing, a space or a line break.</summary>
        private static char? Separator(Letter previous, Letter next)
        {
            var (dir, normal) = Direction(previous);
            var size = Math.Max(Size(previous), Size(next));
            var dx = next.StartBaseLine.X - previous.EndBaseLine.X;
            var dy = next.StartBaseLine.Y - previous.EndBaseLine.Y;
            var along = dx * dir.X + dy * dir.Y;
            var across = dx * normal.X + dy * normal.Y;
            if (Math.Abs(across) > 0.5 * size || along < -0.5 * size)
                return '\n';
            var spaced = previous.Value.EndsWith(' ') || next.Value.StartsWith(' ');
            return along > 0.2 * size && !spaced ? ' ' : null;
        }

        /// <summary>The unit vector along a letter's baseline and the one at right angles to it, pointing up.</summary>
        private static (PdfPoint Dir, PdfPoint Normal) Direction(Letter letter)
        {
            var dx = letter.EndBaseLine.X - letter.StartBaseLine.X;
            var dy = letter.EndBaseLine.Y - letter.StartBaseLine.Y;
            var length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-6)
            {
                // A letter with no advance gives no direction: its glyph box's rotation does.
                var angle = letter.BoundingBox.Rotation * Math.PI / 180;
                (dx, dy, length) = (Math.Cos(angle), Math.Sin(angle), 1);
            }
            return (new PdfPoint(dx / length, dy / length), new PdfPoint(-dy / length, dx / length));
        }

        private static double Size(Letter letter) => letter.PointSize > 0 ? letter.PointSize : Math.Max(letter.FontSize, 1);
    }
}
