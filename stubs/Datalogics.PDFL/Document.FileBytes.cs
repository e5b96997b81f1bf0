// Part of the stand-in for the Datalogics PDF Library (see README.md): the document as the bytes
// of a PDF file, for the libraries that read files rather than PDFsharp's objects (PdfPig for the
// words of a page, PDFtoImage for rendering).

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>
        /// The document as PDF file bytes: those it was opened from while nothing has changed it,
        /// else those of a fresh save, so that readers see the pages as they are now.
        /// </summary>
        internal byte[] FileBytesForReading()
        {
            if (_openedBytes == null)
                SaveFull(Stream.Null);
            return _openedBytes!;
        }

        /// <summary>The password the document was opened with, for the readers of its bytes; null when it had none.</summary>
        internal string? PasswordForReading => string.IsNullOrEmpty(_password) ? null : _password;
    }
}
