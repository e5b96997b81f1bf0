using PdfRestService.Models;

namespace PdfRestService.Services;

/// <summary>
/// Reads the data out of a PDF's forms: AcroForm field values and XFA datasets.
/// </summary>
public interface IFormDataService
{
    /// <summary>
    /// Exports the AcroForm field values as XFDF, CSV or JSON. Throws
    /// <see cref="NoFormDataException"/> when the PDF has no fields.
    /// </summary>
    byte[] ExportAcroFormData(byte[] pdfBytes, FormExportFormat format, string? sourceFileName = null);

    /// <summary>
    /// Exports the XFA form's datasets packet as XML, or the whole XDP when it holds none.
    /// Throws <see cref="NoFormDataException"/> when the PDF has no XFA form.
    /// </summary>
    byte[] ExportXfaData(byte[] pdfBytes);

    /// <summary>
    /// True when the PDF carries an XFA form; <paramref name="isDynamic"/> tells whether it is a
    /// dynamic one.
    /// </summary>
    bool TryDescribeXfa(byte[] pdfBytes, out bool isDynamic);
}
