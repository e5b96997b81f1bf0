// Part of the stand-in for the Datalogics PDF Library (see README.md): the library session and
// the exception every library failure is reported with. The stand-in needs no runtime set-up.

namespace Datalogics.PDFL
{
    /// <summary>A library session; documents are worked on while one is open.</summary>
    public class Library : IDisposable
    {
        /// <summary>
        /// Starts a session. The stand-in writes text in the standard 14 fonts only, which need no
        /// font file, so the font folders are not searched; no option changes what it does.
        /// </summary>
        public Library(IList<string> fontDirectories, LibraryFlags flags)
        {
        }

        /// <summary>Ends the session.</summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>A failure reported by the library, with its error code.</summary>
    public class LibraryException : Exception
    {
        /// <summary>The code used for a file that cannot be opened or read.</summary>
        internal const int CannotOpenFile = 1;

        /// <summary>The code used for a wrong or missing password.</summary>
        internal const int BadPassword = 2;

        /// <summary>The code used for a page index or range outside the document.</summary>
        internal const int BadPageIndex = 3;

        /// <summary>The code used for a document that cannot be written.</summary>
        internal const int CannotSave = 4;

        /// <summary>The code used for an index outside a PDF array.</summary>
        internal const int BadArrayIndex = 5;

        /// <summary>The code used for an annotation index outside the page's annotations, or an entry that is no annotation.</summary>
        internal const int BadAnnotation = 6;

        /// <summary>The code used for a document without a readable XFA form.</summary>
        internal const int NoXfaForm = 7;

        /// <summary>The code used for page content whose text cannot be redacted.</summary>
        internal const int CannotRedact = 8;

        /// <summary>The code used for a recognition that tesseract could not run.</summary>
        internal const int OcrFailed = 9;

        internal LibraryException(string message, int errorCode, Exception? inner = null)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        /// <summary>The error code of the failure.</summary>
        public int ErrorCode { get; }
    }
}
