// Part of the stand-in for the Datalogics PDF Library (see README.md): a PDF document, handed on
// to a PDFsharp PdfDocument opened for modification. This file holds opening, pages, page
// copying, the information dictionary and saving; later parts of the class sit in other files.

using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Datalogics.PDFL
{
    /// <summary>A PDF document, opened from a file or a stream, or created empty.</summary>
    public partial class Document : IDisposable
    {
        /// <summary>Page count that <see cref="InsertPages"/> reads as "every page from the start page on".</summary>
        private const int AllPages = -3;

        /// <summary>Page index that <see cref="CreatePage"/> and <see cref="InsertPages"/> read as "after the last page".</summary>
        private const int AfterLastPage = -2;

        /// <summary>Page index that <see cref="CreatePage"/> and <see cref="InsertPages"/> read as "before the first page".</summary>
        private const int BeforeFirstPage = -1;

        // Page handles given out, re-pointed at the new PdfPages when a save re-reads the document.
        private readonly List<WeakReference<Page>> _pageHandles = new();
        private PdfDocument _pdf;
        private string? _password;
        // The bytes the document was opened from, while nothing has changed it: pages are copied
        // out of a re-read of them instead of a fresh save.
        private byte[]? _openedBytes;
        private int _changeCount;
        private PdfDocument? _importCopy;
        private int _importCopyChangeCount;

        /// <summary>Creates an empty document with no pages.</summary>
        public Document()
        {
            _pdf = new PdfDocument();
            PrepareForPdfSharp(_pdf);
        }

        /// <summary>Opens the PDF file at <paramref name="path"/>.</summary>
        public Document(string path)
            : this(ReadFile(path), null, false)
        {
        }

        /// <summary>Opens a PDF read from <paramref name="stream"/> (from its current position).</summary>
        public Document(Stream stream)
            : this(ReadStream(stream), null, false)
        {
        }

        /// <summary>
        /// Opens a protected PDF file with <paramref name="password"/>, asking for the permission
        /// <paramref name="operation"/>; a wrong password throws <see cref="LibraryException"/>.
        /// </summary>
        public Document(string path, string password, PermissionRequestOperation operation, bool resultOnly)
            : this(ReadFile(path), password ?? string.Empty, operation == PermissionRequestOperation.Modify)
        {
        }

        private Document(byte[] bytes, string? password, bool modify)
        {
            Load(bytes, password, modify);
        }

        /// <summary>The PDFsharp document this one hands its work on to.</summary>
        internal PdfDocument PdfDocument => _pdf;

        /// <summary>Number of pages.</summary>
        public int NumPages => _pdf.PageCount;

        /// <summary>The document title from the information dictionary.</summary>
        public string Title
        {
            get => _pdf.Info.Title;
            set => SetInfo("/Title", value);
        }

        /// <summary>The author from the information dictionary.</summary>
        public string Author
        {
            get => _pdf.Info.Author;
            set => SetInfo("/Author", value);
        }

        /// <summary>The subject from the information dictionary.</summary>
        public string Subject
        {
            get => _pdf.Info.Subject;
            set => SetInfo("/Subject", value);
        }

        /// <summary>The keywords from the information dictionary.</summary>
        public string Keywords
        {
            get => _pdf.Info.Keywords;
            set => SetInfo("/Keywords", value);
        }

        /// <summary>The creating application from the information dictionary.</summary>
        public string Creator
        {
            get => _pdf.Info.Creator;
            set => SetInfo("/Creator", value);
        }

        /// <summary>The producing application from the information dictionary.</summary>
        public string Producer
        {
            get => _pdf.Info.Producer;
            set => SetInfo("/Producer", value);
        }

        /// <summary>Returns the page at the 0-based <paramref name="pageIndex"/>.</summary>
        public Page GetPage(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= _pdf.PageCount)
                throw new LibraryException($"Page index {pageIndex} is out of range (0..{_pdf.PageCount - 1}).", LibraryException.BadPageIndex);
            return new Page(this, _pdf.Pages[pageIndex]);
        }

        /// <summary>
        /// Creates an empty page of size <paramref name="mediaBox"/> after the page at
        /// <paramref name="afterPageIndex"/>: -1 puts it first, -2 after the last page.
        /// </summary>
        public Page CreatePage(int afterPageIndex, Rect mediaBox)
        {
            var index = InsertionIndex(afterPageIndex);
            var pdfPage = _pdf.Pages.Insert(index, new PdfPage(_pdf));
            var page = new Page(this, pdfPage) { MediaBox = mediaBox };
            MarkChanged();
            return page;
        }

        /// <summary>
        /// Copies <paramref name="pageCount"/> pages (-3: all from <paramref name="startPage"/> on)
        /// of <paramref name="source"/> after the page at <paramref name="afterPageIndex"/> (-1: first,
        /// -2: after the last page). With <see cref="PageInsertFlags.Bookmarks"/> the source's bookmarks
        /// that point at the copied pages come along.
        /// </summary>
        public void InsertPages(int afterPageIndex, Document source, int startPage, int pageCount, PageInsertFlags flags)
        {
            var count = pageCount == AllPages ? source.NumPages - startPage : pageCount;
            if (startPage < 0 || count < 0 || startPage + count > source.NumPages)
                throw new LibraryException($"Pages {startPage}..{startPage + count - 1} are not in the source document ({source.NumPages} pages).", LibraryException.BadPageIndex);
            var index = InsertionIndex(afterPageIndex);

            // PDFsharp copies pages only out of a document opened in Import mode.
            var importSource = source.ImportCopy();
            var copies = new Dictionary<PdfObjectID, PdfPage>();
            for (var i = 0; i < count; i++)
            {
                var sourcePage = importSource.Pages[startPage + i];
                copies[sourcePage.Internals.ObjectID] = _pdf.Pages.Insert(index + i, sourcePage);
            }

            if ((flags & PageInsertFlags.Bookmarks) != 0)
                CopyOutlines(importSource.Outlines, _pdf.Outlines, copies);
            MarkChanged();
        }

        /// <summary>Deletes the pages from <paramref name="firstPage"/> to <paramref name="lastPage"/>, both included, 0-based.</summary>
        public void DeletePages(int firstPage, int lastPage)
        {
            if (firstPage < 0 || lastPage < firstPage || lastPage >= _pdf.PageCount)
                throw new LibraryException($"Pages {firstPage}..{lastPage} are not in the document ({_pdf.PageCount} pages).", LibraryException.BadPageIndex);
            for (var i = lastPage; i >= firstPage; i--)
                _pdf.Pages.RemoveAt(i);
            MarkChanged();
        }

        /// <summary>Writes the document to <paramref name="stream"/> as <paramref name="flags"/> ask (see Document.Saving.cs).</summary>
        public void Save(SaveFlags flags, Stream stream)
        {
            SaveWithFlags(flags, stream);
        }

        /// <summary>Closes the document; it is not used afterwards.</summary>
        public void Close()
        {
            Dispose();
        }

        /// <summary>Releases the document.</summary>
        public void Dispose()
        {
            _importCopy?.Dispose();
            _importCopy = null;
            _openedBytes = null;
            _pdf.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Records that the document changed, so the next page copy out of it re-reads it. Every
        /// member that changes the document or one of its pages calls this.
        /// </summary>
        internal void MarkChanged()
        {
            _changeCount++;
            _openedBytes = null;
        }

        /// <summary>
        /// Writes the whole document with PDFsharp, reporting a failure as <see cref="LibraryException"/>.
        /// PDFsharp saves a document only once and then refuses any change, so the document is read
        /// again from the bytes written, and the page handles given out are pointed at its pages.
        /// </summary>
        internal void SaveFull(Stream stream)
        {
            var oldPages = new Dictionary<PdfPage, int>(ReferenceEqualityComparer.Instance);
            for (var i = 0; i < _pdf.PageCount; i++)
                oldPages[_pdf.Pages[i]] = i;
            // PDFsharp writes its own name as Producer (and as Creator when there is none): the
            // document's own entries are put back by an update appended to the file.
            // (PDFsharp's DictionaryElements cannot CopyTo, so ToList goes through Select.)
            var info = _pdf.Info.Elements.Select(entry => entry).ToList();
            byte[] bytes;
            _metadataBeforeSave = HeldMetadata();
            try
            {
                using var buffer = new MemoryStream();
                _pdf.Save(buffer, false);
                bytes = buffer.ToArray();
            }
            catch (Exception ex) when (ex is InvalidOperationException or PdfSharpException)
            {
                throw new LibraryException($"The document cannot be saved: {ex.Message}", LibraryException.CannotSave, ex);
            }
            if (!SavedFileUpdate.IsEncrypted(bytes))
            {
                var replacements = new Dictionary<int, string>();
                var infoNumber = SavedFileUpdate.InfoObjectNumber(bytes);
                if (infoNumber > 0)
                    replacements[infoNumber] = SavedFileUpdate.DictionaryText(info);
                CollectSavedObjectReplacements(bytes, replacements);
                bytes = SavedFileUpdate.Append(bytes, replacements);
            }
            stream.Write(bytes);

            var saved = _pdf;
            _pdf = Open(bytes, _password, PdfDocumentOpenMode.Modify);
            saved.Dispose();
            _pageHandles.RemoveAll(handle => !handle.TryGetTarget(out _));
            foreach (var handle in _pageHandles)
            {
                if (handle.TryGetTarget(out var page) && oldPages.TryGetValue(page.PdfPage, out var index))
                    page.PdfPage = _pdf.Pages[index];
            }
            _changeCount++;
            _openedBytes = bytes;
        }

        /// <summary>
        /// Lets another part of the class replace objects of a file PDFsharp has just written
        /// (object number to object text), through the update appended by <see cref="SaveFull"/>.
        /// </summary>
        partial void CollectSavedObjectReplacements(byte[] saved, Dictionary<int, string> replacements);

        /// <summary>Records a page handle, so that a save can point it at the re-read page.</summary>
        internal void TrackPage(Page page) => _pageHandles.Add(new WeakReference<Page>(page));

        /// <summary>
        /// This document opened again in PDFsharp's Import mode, which page copies need: from the
        /// bytes it was opened from while it is unchanged, else from a fresh save. It is kept
        /// until the document changes, so that repeated copies share the resources they import.
        /// </summary>
        private PdfDocument ImportCopy()
        {
            if (_importCopy != null && _importCopyChangeCount == _changeCount)
                return _importCopy;
            _importCopy?.Dispose();
            _importCopy = Open(FileBytesForReading(), _password, PdfDocumentOpenMode.Import);
            _importCopyChangeCount = _changeCount;
            return _importCopy;
        }

        /// <summary>Turns an "after page" index (-1 first, -2 after the last) into PDFsharp's insertion index.</summary>
        private int InsertionIndex(int afterPageIndex)
        {
            if (afterPageIndex == AfterLastPage)
                return _pdf.PageCount;
            if (afterPageIndex < BeforeFirstPage || afterPageIndex >= _pdf.PageCount)
                throw new LibraryException($"Page index {afterPageIndex} is out of range (-1..{_pdf.PageCount - 1}).", LibraryException.BadPageIndex);
            return afterPageIndex + 1;
        }

        /// <summary>
        /// Copies the outlines that point at copied pages, keeping their nesting; an outline
        /// whose page was not copied is left out and its children move up a level.
        /// </summary>
        private static void CopyOutlines(PdfOutlineCollection from, PdfOutlineCollection to, Dictionary<PdfObjectID, PdfPage> copies)
        {
            foreach (var outline in from)
            {
                var target = to;
                if (outline.DestinationPage != null && copies.TryGetValue(outline.DestinationPage.Internals.ObjectID, out var page))
                {
                    var copy = to.Add(outline.Title, page, outline.Opened);
                    copy.TextColor = outline.TextColor;
                    copy.Style = outline.Style;
                    target = copy.Outlines;
                }
                if (outline.HasChildren)
                    CopyOutlines(outline.Outlines, target, copies);
            }
        }

        private void SetInfo(string key, string? value)
        {
            if (string.IsNullOrEmpty(value))
                _pdf.Info.Elements.Remove(key);
            else
                _pdf.Info.Elements.SetString(key, value);
            MarkChanged();
        }

        /// <summary>
        /// Stops PDFsharp from adding a transparency group to every page it writes, which would
        /// make every saved page look as if it used transparency.
        /// </summary>
        private static PdfDocument PrepareForPdfSharp(PdfDocument pdf)
        {
            pdf.Options.ColorMode = PdfColorMode.Undefined;
            return pdf;
        }

        private static PdfDocument Open(byte[] bytes, string? password, PdfDocumentOpenMode mode) => Open(bytes, password, mode, null)!;

        /// <summary>Opens <paramref name="bytes"/> in PDFsharp; null when <paramref name="passwordProvider"/> aborts the opening.</summary>
        private static PdfDocument? Open(byte[] bytes, string? password, PdfDocumentOpenMode mode, PdfPasswordProvider? passwordProvider)
        {
            try
            {
                using var stream = new MemoryStream(bytes, false);
                var pdf = password == null && passwordProvider == null
                    ? PdfReader.Open(stream, mode)
                    : PdfReader.Open(stream, password, mode, passwordProvider);
                return pdf == null ? null : PrepareForPdfSharp(pdf);
            }
            catch (PdfReaderException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                throw new LibraryException($"The document cannot be opened: {ex.Message}", LibraryException.BadPassword, ex);
            }
            catch (Exception ex) when (ex is PdfSharpException or InvalidOperationException or FormatException or IndexOutOfRangeException or ArgumentException or NullReferenceException or InvalidCastException)
            {
                throw new LibraryException($"The document cannot be opened: {ex.Message}", LibraryException.CannotOpenFile, ex);
            }
        }

        private static byte[] ReadFile(string path)
        {
            try
            {
                return File.ReadAllBytes(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new LibraryException($"The file '{path}' cannot be read: {ex.Message}", LibraryException.CannotOpenFile, ex);
            }
        }

        private static byte[] ReadStream(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
