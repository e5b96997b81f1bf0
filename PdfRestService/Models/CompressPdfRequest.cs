/*
 * Carries a PDF compression request: a required uploaded file and compression level, plus an
 * optional output file name.
 */
using System.ComponentModel.DataAnnotations;

namespace PdfRestService.Models;

public class CompressPdfRequest
{
    [Required]
    public IFormFile File { get; set; } = null!;

    [Required]
    public required CompressionLevel CompressionLevel { get; set; }

    public string? OutputFileName { get; set; }
}
