// Part of the stand-in for the Datalogics PDF Library (see README.md): the document-wide work on
// page content: reading the pages with PdfPig for the text finder, applying redactions,
// converting colours and flattening transparency.

using PdfSharp.Pdf;
using UglyToad.PdfPig;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        // Redactions marked and not applied yet.
        private readonly List<Redaction> _redactions = new();

        /// <summary>
        /// Removes the text under every area marked for redaction, and fills the areas marked to be
        /// filled. A letter goes when the middle of its glyph lies in an area; the rest of its line
        /// stays where it was.
        /// </summary>
        public void ApplyRedactions()
        {
            if (_redactions.Count == 0)
                return;
            using (var pdf = OpenWithPdfPig())
            {
                foreach (var onPage in _redactions.GroupBy(r => r.Page.PdfPage, ReferenceEqualityComparer.Instance))
                {
                    var pdfPage = (PdfPage)onPage.Key!;
                    var index = PageIndex(pdfPage);
                    if (index < 0)
                        continue; // the page was deleted after it was marked
                    var letters = PageLetters.Read(pdf.GetPage(index + 1));
                    var quads = onPage.SelectMany(r => r.Quads).ToList();
                    var remove = Enumerable.Range(0, letters.Letters.Count)
                        .Where(i => quads.Any(q => PageLetters.Contains(q, letters.Centre(i))))
                        .ToHashSet();
                    if (remove.Count > 0)
                        TextRedactor.Apply(pdfPage, remove, letters.Letters.Count);
                    FillAreas(pdfPage, onPage.Where(r => r.Filled).ToList());
                }
            }
            _redactions.Clear();
            MarkChanged();
        }

        /// <summary>
        /// Converts the colours that the page content sets with colour operators (and the forms it
        /// draws), following the first rule that matches each colour's space; see <see cref="ColorConverter"/>.
        /// </summary>
        public void ColorConvertPages(ColorConvertParams parameters)
        {
            var converter = new ColorConverter(parameters.Actions);
            foreach (var page in _pdf.Pages)
                converter.ConvertPage(page);
            MarkChanged();
        }

        /// <summary>
        /// Leaves no transparency on any page: soft masks, constant opacity below 1, blend modes
        /// and transparency groups are removed, so everything is drawn opaque over what is below.
        /// </summary>
        public void FlattenTransparency()
        {
            foreach (var page in _pdf.Pages)
                Transparency.Visit(page, includeAnnotations: true, remove: true);
            MarkChanged();
        }

        /// <summary>A number that changes whenever the document does.</summary>
        internal int ChangeCount => _changeCount;

        /// <summary>Keeps <paramref name="redaction"/> until <see cref="ApplyRedactions"/>.</summary>
        internal void AddRedaction(Redaction redaction) => _redactions.Add(redaction);

        /// <summary>
        /// The document as it is now, opened with PdfPig for its letters. A changed document is
        /// saved first, as the page copies do (see <see cref="ImportCopy"/>).
        /// </summary>
        internal UglyToad.PdfPig.PdfDocument OpenWithPdfPig()
        {
            if (_openedBytes == null)
                SaveFull(Stream.Null);
            return UglyToad.PdfPig.PdfDocument.Open(_openedBytes!, new ParsingOptions { Password = _password ?? string.Empty });
        }

        /// <summary>The content operator that sets the gray, RGB or CMYK colour of <paramref name="components"/>.</summary>
        internal static string ColorOperator(IReadOnlyList<double> components, bool fill)
        {
            var op = components.Count switch
            {
                1 => "g",
                4 => "k",
                _ => "rg"
            };
            return string.Join(" ", components.Select(ContentOperand.Format)) + " " + (fill ? op : op.ToUpperInvariant());
        }

        private int PageIndex(PdfPage page)
        {
            for (var i = 0; i < _pdf.PageCount; i++)
            {
                if (ReferenceEquals(_pdf.Pages[i], page))
                    return i;
            }
            return -1;
        }

        /// <summary>Draws the areas of <paramref name="redactions"/> filled, above the page's content.</summary>
        private static void FillAreas(PdfPage page, List<Redaction> redactions)
        {
            if (redactions.Count == 0)
                return;
            // The page's own content is wrapped in q…Q, so that whatever state it leaves does not
            // move or hide the boxes drawn after it.
            var content = ContentOperations.ReadPage(page);
            var builder = new ContentBuilder(page);
            builder.Line("q");
            builder.Raw(content, 0, content.Length);
            builder.Line("Q");
            foreach (var redaction in redactions)
            {
                builder.Line("q");
                if (redaction.FillAlpha < 1)
                    builder.Line($"/{builder.OpacityResource(redaction.FillAlpha)} gs");
                builder.FillColor(redaction.FillColor);
                foreach (var quad in redaction.Quads)
                {
                    var corners = new[] { quad.BottomLeft, quad.BottomRight, quad.TopRight, quad.TopLeft };
                    for (var i = 0; i < corners.Length; i++)
                        builder.Line($"{ContentOperand.Format(corners[i].H)} {ContentOperand.Format(corners[i].V)} {(i == 0 ? "m" : "l")}");
                    builder.Line("h f");
                }
                builder.Line("Q");
            }
            builder.Commit();
        }
    }

    public partial class Page
    {
        /// <summary>
        /// Whether the page uses transparency: a soft mask, an opacity below 1 or a blend mode in
        /// its graphics states, an image with a soft mask, or a transparency group, in the page's
        /// resources, the forms and patterns they hold, and, when asked, its annotations.
        /// </summary>
        public bool HasTransparency(bool includeAnnotations) => Transparency.Visit(PdfPage, includeAnnotations, remove: false);
    }
}
