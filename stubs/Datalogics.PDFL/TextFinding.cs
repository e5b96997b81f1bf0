// Part of the stand-in for the Datalogics PDF Library (see README.md): finding words and text on
// pages, and marking found text for redaction.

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
        /// <summary>Creates a text finder for <paramref name="document"/>.</summary>
        public DocTextFinder(Document document, WordFinderConfig config) =>
            throw new NotSupportedException("DocTextFinder..ctor: issue 5");

        /// <summary>The matches of <paramref name="regex"/> on the pages <paramref name="firstPage"/> to <paramref name="lastPage"/> (0-based).</summary>
        public IList<DocTextFinderMatch> GetMatchList(int firstPage, int lastPage, string regex) =>
            throw new NotSupportedException("DocTextFinder.GetMatchList: issue 5");

        /// <summary>Releases the finder.</summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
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
        /// <summary>Marks <paramref name="quads"/> on <paramref name="page"/> for redaction.</summary>
        public Redaction(Page page, IList<Quad> quads, Color color) => throw new NotSupportedException("Redaction..ctor: issue 5");

        /// <summary>Whether the area is filled once redacted.</summary>
        public bool FillNormal
        {
            set => throw new NotSupportedException("Redaction.FillNormal: issue 5");
        }

        /// <summary>Sets the colour and opacity the area is filled with.</summary>
        public void SetFillColor(Color color, double alpha) => throw new NotSupportedException("Redaction.SetFillColor: issue 5");
    }
}
