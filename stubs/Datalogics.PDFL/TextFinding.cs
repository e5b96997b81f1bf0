// Part of the stand-in for the Datalogics PDF Library (see README.md): finding words and text on
// pages, and marking found text for redaction.

using System.Text.RegularExpressions;

namespace Datalogics.PDFL
{
    /// <summary>Options of the word finders.</summary>
    public class WordFinderConfig
    {
        /// <summary>Joins letters across gaps into one word.</summary>
        public bool IgnoreCharGaps { get; set; }

        /// <summary>Leaves out text in annotations.</summary>
        public bool NoAnnots { get; set; }

        /// <summary>Does not guess the encoding of fonts without one.</summary>
        public bool NoEncodingGuess { get; set; }

        /// <summary>Does not join words split by a hyphen at a line end.</summary>
        public bool NoHyphenDetection { get; set; }

        /// <summary>Does not expand ligatures into their letters.</summary>
        public bool NoLigatureExp { get; set; }

        /// <summary>Leaves out style information.</summary>
        public bool NoStyleInfo { get; set; }

        /// <summary>Keeps spaces as they are in the text.</summary>
        public bool PreserveSpaces { get; set; }
    }

    /// <summary>Finds text matching a regular expression across a document's pages.</summary>
    public class DocTextFinder : IDisposable
    {
        private readonly Document _document;
        // The document as PdfPig read it, and the pages' letters read so far, while the document is unchanged.
        private UglyToad.PdfPig.PdfDocument? _pdf;
        private int _pdfChangeCount;
        private readonly Dictionary<int, PageLetters> _pages = new();

        /// <summary>Creates a text finder for <paramref name="document"/>.</summary>
        public DocTextFinder(Document document, WordFinderConfig config)
        {
            // The options change nothing here: the text keeps its spaces and ligatures as the
            // content draws them, and words split by a hyphen are not joined.
            _document = document;
        }

        /// <summary>
        /// The matches of <paramref name="regex"/> on the pages <paramref name="firstPage"/> to
        /// <paramref name="lastPage"/> (0-based), in page and text order. The text of each page is
        /// its letters as PdfPig reads them (see <see cref="PageLetters"/>); a match stays within
        /// one page, and gets one quad for each line it covers.
        /// </summary>
        public IList<DocTextFinderMatch> GetMatchList(int firstPage, int lastPage, string regex)
        {
            if (firstPage < 0 || lastPage < firstPage || lastPage >= _document.NumPages)
                throw new LibraryException($"Pages {firstPage}..{lastPage} are not in the document ({_document.NumPages} pages).", LibraryException.BadPageIndex);
            var expression = new Regex(regex, RegexOptions.None, TimeSpan.FromSeconds(10));
            var matches = new List<DocTextFinderMatch>();
            for (var pageIndex = firstPage; pageIndex <= lastPage; pageIndex++)
            {
                var page = Letters(pageIndex);
                foreach (Match match in expression.Matches(page.Text))
                {
                    var letters = page.LettersOf(match.Index, match.Length);
                    if (letters.Count > 0)
                        matches.Add(new DocTextFinderMatch(match.Value, [new DocTextFinderQuadInfo(pageIndex, page.QuadsOf(letters))]));
                }
            }
            return matches;
        }

        /// <summary>Releases the finder.</summary>
        public void Dispose()
        {
            _pdf?.Dispose();
            _pdf = null;
            GC.SuppressFinalize(this);
        }

        private PageLetters Letters(int pageIndex)
        {
            if (_pdf == null || _pdfChangeCount != _document.ChangeCount)
            {
                _pdf?.Dispose();
                _pdf = _document.OpenWithPdfPig();
                _pdfChangeCount = _document.ChangeCount;
                _pages.Clear();
            }
            if (!_pages.TryGetValue(pageIndex, out var page))
                _pages[pageIndex] = page = PageLetters.Read(_pdf.GetPage(pageIndex + 1));
            return page;
        }
    }

    /// <summary>One match of a <see cref="DocTextFinder"/>.</summary>
    public class DocTextFinderMatch
    {
        internal DocTextFinderMatch(string matchString, IList<DocTextFinderQuadInfo> quadInfo)
        {
            MatchString = matchString;
            QuadInfo = quadInfo;
        }

        /// <summary>The matched text.</summary>
        public string MatchString { get; }

        /// <summary>Where the match lies, per page.</summary>
        public IList<DocTextFinderQuadInfo> QuadInfo { get; }
    }

    /// <summary>The part of a match on one page.</summary>
    public class DocTextFinderQuadInfo
    {
        internal DocTextFinderQuadInfo(int pageNum, IList<Quad> quads)
        {
            PageNum = pageNum;
            Quads = quads;
        }

        /// <summary>The 0-based page number.</summary>
        public int PageNum { get; }

        /// <summary>The areas the matched text covers.</summary>
        public IList<Quad> Quads { get; }
    }

    /// <summary>An area of a page marked for redaction; <see cref="Document.ApplyRedactions"/> removes what lies under it.</summary>
    public class Redaction
    {
        /// <summary>Marks <paramref name="quads"/> on <paramref name="page"/> for redaction, outlined in <paramref name="color"/>.</summary>
        public Redaction(Page page, IList<Quad> quads, Color color)
        {
            Page = page;
            Quads = quads.ToList();
            FillColor = color;
            page.Document.AddRedaction(this);
        }

        /// <summary>Whether the area is filled once redacted.</summary>
        public bool FillNormal
        {
            set => Filled = value;
        }

        /// <summary>The page the area is on.</summary>
        internal Page Page { get; }

        /// <summary>The area.</summary>
        internal IReadOnlyList<Quad> Quads { get; }

        /// <summary>Whether <see cref="Document.ApplyRedactions"/> fills the area.</summary>
        internal bool Filled { get; private set; }

        /// <summary>The colour the area is filled with: the marking colour until another is set.</summary>
        internal Color FillColor { get; private set; }

        /// <summary>The opacity of the fill.</summary>
        internal double FillAlpha { get; private set; } = 1;

        /// <summary>Sets the colour and opacity the area is filled with.</summary>
        public void SetFillColor(Color color, double alpha)
        {
            FillColor = color;
            FillAlpha = Math.Clamp(alpha, 0, 1);
        }
    }
}
