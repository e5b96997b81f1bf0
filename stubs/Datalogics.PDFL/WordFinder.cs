// Part of the stand-in for the Datalogics PDF Library (see README.md): the words of a page, read
// by PdfPig from the document's bytes.

using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Util;
using PigDocument = UglyToad.PdfPig.PdfDocument;
using PigWord = UglyToad.PdfPig.Content.Word;

namespace Datalogics.PDFL
{
    /// <summary>Finds the words of a document's pages.</summary>
    public class WordFinder : IDisposable
    {
        private readonly PigDocument _pdf;
        private readonly WordFinderConfig _config;

        /// <summary>Creates a word finder for <paramref name="document"/>.</summary>
        public WordFinder(Document document, WordFinderVersion version, WordFinderConfig config)
        {
            _config = config;
            try
            {
                _pdf = PigDocument.Open(document.FileBytesForReading(), new ParsingOptions { Password = document.PasswordForReading ?? string.Empty });
            }
            catch (Exception ex) when (ex is not LibraryException)
            {
                throw new LibraryException($"The document's text cannot be read: {ex.Message}", LibraryException.CannotOpenFile, ex);
            }
        }

        /// <summary>
        /// The words of the page at the 0-based <paramref name="pageIndex"/>, in reading order: line
        /// by line from the top, each line from the left. PdfPig splits words at spaces and gaps and
        /// reads no annotation text (so <see cref="WordFinderConfig.NoAnnots"/> holds either way), and
        /// joins no hyphenated words; ligatures are expanded unless <see cref="WordFinderConfig.NoLigatureExp"/>.
        /// </summary>
        public IList<Word> GetWordList(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= _pdf.NumberOfPages)
                throw new LibraryException($"Page index {pageIndex} is out of range (0..{_pdf.NumberOfPages - 1}).", LibraryException.BadPageIndex);
            var words = DefaultWordExtractor.Instance.GetWords(PageLetters.OnPage(_pdf.GetPage(pageIndex + 1))).Where(w => !string.IsNullOrWhiteSpace(w.Text));
            return InReadingOrder(words).Select(w => new Word(_config.NoLigatureExp ? w.Text : ExpandLigatures(w.Text))).ToList();
        }

        /// <summary>Releases the finder.</summary>
        public void Dispose()
        {
            _pdf.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Orders words top to bottom, then left to right within a line; a word joins the line
        /// above when its baseline lies within half its height of that line's.
        /// </summary>
        private static IEnumerable<PigWord> InReadingOrder(IEnumerable<PigWord> words)
        {
            var lines = new List<(double Baseline, List<PigWord> Words)>();
            foreach (var word in words.OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
            {
                if (lines.Count > 0 && lines[^1].Baseline - word.BoundingBox.Bottom <= word.BoundingBox.Height / 2)
                    lines[^1].Words.Add(word);
                else
                    lines.Add((word.BoundingBox.Bottom, new List<PigWord> { word }));
            }
            return lines.SelectMany(line => line.Words.OrderBy(w => w.BoundingBox.Left));
        }

        /// <summary>Spells the Latin ligature characters (U+FB00 to U+FB06, such as "ﬁ") as their letters.</summary>
        private static string ExpandLigatures(string text)
        {
            if (!text.Any(c => c >= '\uFB00' && c <= '\uFB06'))
                return text;
            var expanded = new StringBuilder();
            foreach (var c in text)
                expanded.Append(c >= '\uFB00' && c <= '\uFB06' ? c.ToString().Normalize(NormalizationForm.FormKC) : c.ToString());
            return expanded.ToString();
        }
    }

    /// <summary>A word found on a page.</summary>
    public class Word : IDisposable
    {
        internal Word(string text)
        {
            Text = text;
        }

        /// <summary>The word's text.</summary>
        public string Text { get; }

        /// <summary>Releases the word.</summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
