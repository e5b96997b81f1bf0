/*
 * Static in-app table of plain-language help text, keyed by operation id. For returns the text, or
 * null when an id has no entry, so callers must handle a missing description. Keys must match
 * PdfOperationDescriptor.Id exactly, because the dictionary uses the default case-sensitive
 * ordinal comparer, unlike the ignore-case TerminalOnlyIds set in WorkflowOps. The static
 * initializer fills the table before the first call to For.
 */
namespace TorlaDor.Local.Operations;

/// <summary>
/// Plain-language help shown in the operation screens. Keyed by operation id (the
/// <c>PdfOperationDescriptor.Id</c>).
/// Descriptions ship inside the app so they work offline and need no network call.
/// </summary>
public static class OperationHelp
{
    /// <summary>
    /// Ordinal, case-sensitive lookup: "merge" finds its text but "Merge" returns null. A null id
    /// throws from Dictionary.TryGetValue, not null.
    /// </summary>
    public static string? For(string id) => _help.TryGetValue(id, out var d) ? d : null;

    /// <summary>
    /// Entries are added with indexer assignment, so a repeated key silently replaces the earlier
    /// text instead of throwing. Texts are separate literals that quote option labels and input
    /// syntax, and nothing ties them to the code. One example is the split text's "1-3;4-6;7",
    /// which PageGroups reads as three groups of ranges. Another is extract-pages' "1,3,5-7", which
    /// Pages expands to 1, 3, 5, 6, 7. When a ParameterSpec label or parsing rule changes, the
    /// matching text here must be edited by hand.
    /// </summary>
    private static readonly Dictionary<string, string> _help = new()
    {
        ["text-to-pdf"]            = "Creates a new PDF from typed or pasted plain text. Paste your text, optionally set a document title, then Run. Handy for turning notes, logs or snippets into a shareable PDF.",
        ["office-to-pdf"]          = "Converts Word, Excel, PowerPoint, HTML, RTF or plain-text files to PDF. This uses LibreOffice under the hood, so LibreOffice must be installed and on your PATH. Add one file and Run.",
        ["image-to-pdf"]           = "Wraps a single image (JPG, PNG, TIFF, BMP, GIF) into a one-page PDF. Choose the page size, orientation and margin to control how the image sits on the page.",
        ["scan-to-pdf"]            = "Combines several images into one multi-page PDF — one page per image, in the order you add them. Tick ‘Apply OCR’ to also add a searchable text layer (the matching OCR language data must be installed).",
        ["pdf-to-word"]            = "Extracts the PDF's content into an editable Word (.docx) document. Works best on text-based PDFs; OCR a scanned/image PDF first for good results.",
        ["pdf-to-excel"]           = "Pulls tabular content from the PDF into an Excel (.xlsx) workbook. Accuracy depends on how cleanly the source lays its tables out.",
        ["pdf-to-powerpoint"]      = "Converts the PDF into a PowerPoint (.pptx) presentation, one slide per page.",
        ["pdf-to-html"]            = "Converts the PDF to HTML (or EPUB). ‘TextOnly’ gives lighter markup; ‘TextWithImage’ preserves layout using a page image. Tick ‘Export as EPUB’ for e-reader output.",
        ["pdf-to-images"]          = "Renders every page to an image and delivers them as a ZIP. Pick JPG or PNG and the quality.",
        ["convert-to-pdfa"]        = "Converts the PDF to PDF/A, the ISO archival format for long-term preservation. Choose the conformance level (PDF/A-1b, 2b or 3b).",
        ["convert-to-pdfx"]        = "Converts the PDF to PDF/X for print production. Choose the X standard (X-1a, X-3, X-4 or X-6) your printer requires.",
        ["convert-colors"]         = "Converts the document's colours to a target profile/space (for example sRGB for screen or CMYK for print).",
        ["xfa-to-acroform"]        = "Converts a dynamic XFA form into a standard AcroForm so it opens and fills in ordinary PDF viewers. Only meaningful for PDFs that contain XFA forms.",
        ["export-form-data"]       = "Exports the values of every AcroForm field in the PDF as an XFDF file — the standard interchange format that Acrobat can re-import into the blank form. Field hierarchy and radio/checkbox states are preserved. Works on any deployment; PDFs without form fields report that plainly.",
        ["export-xfa-data"]        = "Extracts the data packet from an XFA form (the XML-based form technology used by LiveCycle-era documents) as standalone XML. This is the same data Acrobat's own 'Export Data' produces for XFA forms. Only meaningful for PDFs that contain XFA.",
        ["urls-to-links"]          = "Scans the page text for web and email addresses and turns them into clickable links.",
        ["validate-signature"]     = "Verifies the digital signatures in one or more PDFs: who signed, when, whether each signature is cryptographically intact (content unchanged since signing), and whether the certificate chains to a root this machine trusts. Produces a branded validation report PDF — with each file's SHA-256 fingerprint — that you can keep or send to a counterparty. Everything runs locally; the documents never leave this machine. Add several PDFs to validate a whole batch into one consolidated report.",
        ["flatten-annotations"]    = "Merges comments, highlights and other annotations into the page content so they can no longer be edited or removed. Requires the APDFL Forms Extension.",
        ["flatten-transparencies"] = "Flattens transparent and overlapping elements into opaque content for reliable printing on older print systems.",
        ["merge"]                  = "Combines two or more PDFs into one, in the order listed. Add the files, Run, then choose where to save.",
        ["split"]                  = "Splits a PDF by page ranges. Separate each output file's ranges with ‘;’ — e.g. ‘1-3;4-6;7’ makes three files. Tick ‘Combine into one PDF’ to keep the selected pages in a single file instead.",
        ["extract-pages"]          = "Keeps only the pages you list (e.g. ‘1,3,5-7’) and discards the rest.",
        ["remove-pages"]           = "Deletes the pages you list (e.g. ‘2,4’) and keeps the rest.",
        ["remove-blank-pages"]     = "Automatically detects and removes blank pages. If none are found, the document is left unchanged.",
        ["page-manager"]            = "A visual editor: load a PDF to see page thumbnails, then reorder (◀ ▶), rotate (⟲ ⟳) or delete (✕) pages, and Apply to save the result.",
        ["reorganize"]             = "Rearranges pages into a new order you type, e.g. ‘3,1,2’. For drag-free thumbnail editing, use Page Manager instead.",
        ["rotate"]                 = "Rotates pages by 90, 180 or 270°. Leave the page list blank to rotate every page, or list specific pages.",
        ["resize"]                 = "Resizes pages to specific dimensions in points (1 inch = 72 pt). Set width, height and orientation; leave pages blank to apply to all.",
        ["clip"]                   = "Crops pages to a rectangular region. Give the X/Y position and width/height in points; apply to all pages or just one.",
        ["watermark"]              = "Stamps text across the pages. Set the text, font size, opacity (0–1), direction and colour.",
        ["page-numbers"]           = "Adds page numbers — or Bates numbering. Choose the position, placement (header/footer) and starting values. Set a Bates prefix (e.g. ‘DOC-’) and digit count to switch to Bates stamping.",
        ["headers-footers"]        = "Adds text to the six header/footer zones (left, centre, right). Fill at least one zone; adjust font and margins as needed.",
        ["embed-file"]             = "Attaches another file inside the PDF as an embedded attachment.",
        ["edit-metadata"]          = "Updates document properties — title, author, subject, keywords, creator, producer. Leave a field blank to leave it unchanged.",
        ["generate-toc"]           = "Builds a table-of-contents page from the PDF's bookmarks. The source PDF must already contain bookmarks/headings; set the title and options.",
        ["compress"]               = "Reduces file size. Choose Default, Light or Extreme — stronger compression trades more quality for smaller size.",
        ["repair"]                 = "Attempts to rebuild a damaged or corrupted PDF so it opens again.",
        ["linearize"]              = "Optimizes the PDF for fast web viewing (‘linearized’ / Fast Web View) so the first page shows before the whole file downloads.",
        ["sanitize"]               = "Removes hidden data — metadata, JavaScript, attachments and optional layers. Toggle which categories to strip.",
        ["ocr"]                    = "Adds a searchable, selectable text layer to a scanned/image PDF. List one or more languages (comma-separated, e.g. ‘English, French’); the matching language data must be installed.",
        ["protect"]                = "Encrypts the PDF with a password and sets permissions. The owner password controls restrictions; add a user (open) password to require one to open the file. Pick the encryption strength.",
        ["unlock"]                 = "Removes password protection — you must supply the current owner password (and the open password, if it has one).",
        ["redact"]                 = "Permanently blacks out sensitive content by pattern — credit-card numbers, phone numbers, emails — plus any custom regular expressions you add (one per line).",
        ["sign"]                   = "Adds a signature. Choose a signature image or draw one, then place it (page, position, width). For a cryptographic signature, switch mode to ‘digital’ and supply a PKCS#12 (.pfx/.p12) certificate and its password.",
        ["open-options"]           = "Sets how a viewer opens the document — initial view, page layout, and whether to hide the toolbar/menu bar or fit/centre the window.",
        ["tdm"]                    = "Adds a Text & Data Mining rights-reservation (TDMRep) to the PDF — optionally pointing at a policy URL — to signal that automated mining is reserved.",
        ["extract-text"]           = "Pulls all text out of the PDF and shows it on screen (and can be saved as .txt). Optionally limit to a page range.",
        ["extract-images"]         = "Saves the images embedded in the PDF as a ZIP. Optionally limit to a page range.",
        ["extract-attachments"]    = "Saves files embedded/attached inside the PDF as a ZIP.",
        ["analyze"]                = "Inspects the document and reports its structure and properties — page count, PDF version, fonts, security, forms, signatures, attachments and more.",
        ["compare"]                = "Compares one page of two PDFs and reports the differences (similarity %, text differences). Add two PDFs and choose the page number.",
    };
}
