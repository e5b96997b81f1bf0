using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace PdfRestService.Models;

/// <summary>
/// Request model for keeping only some pages of a PDF.
/// </summary>
public class ExtractPagesRequest
{
    /// <summary>
    /// The PDF to take the pages from.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// 1-based numbers of the pages to keep, in output order. An empty list fails the request.
    /// </summary>
    public List<int> PagesToExtract { get; set; } = new();

    /// <summary>
    /// The name of the output file (e.g., "pages.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for deleting pages from a PDF.
/// </summary>
public class RemovePagesRequest
{
    /// <summary>
    /// The PDF to remove pages from.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// 1-based numbers of the pages to delete.
    /// </summary>
    public List<int> PagesToRemove { get; set; } = new();

    /// <summary>
    /// The name of the output file (e.g., "removed.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for deleting the pages that show nothing.
/// </summary>
public class RemoveBlankPagesRequest
{
    /// <summary>
    /// The PDF to clean.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// The name of the output file (e.g., "no-blanks.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for cropping pages to a rectangle. The rectangle is in PDF points (bottom-left
/// origin) when CoordinatesInPdfSpace is set, else in pixels of a canvas of CanvasWidth by
/// CanvasHeight with a top-left origin.
/// </summary>
public class ClipPdfRequest
{
    /// <summary>
    /// The PDF to crop.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    /// <summary>
    /// Whether every page is cropped, rather than PageNumber alone.
    /// </summary>
    public bool ApplyToAllPages { get; set; }

    /// <summary>
    /// 1-based page to crop when ApplyToAllPages is false.
    /// </summary>
    public int PageNumber { get; set; } = 1;

    /// <summary>
    /// Left edge of the rectangle.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Top (canvas) or bottom (PDF space) edge of the rectangle.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Width of the rectangle; zero or less is rejected.
    /// </summary>
    public double Width { get; set; }

    /// <summary>
    /// Height of the rectangle; zero or less is rejected.
    /// </summary>
    public double Height { get; set; }

    /// <summary>
    /// Whether X, Y, Width and Height are already PDF points.
    /// </summary>
    public bool CoordinatesInPdfSpace { get; set; }

    /// <summary>
    /// Width of the canvas the rectangle was drawn on; zero means the page width.
    /// </summary>
    public double CanvasWidth { get; set; }

    /// <summary>
    /// Height of the canvas the rectangle was drawn on; zero means the page height.
    /// </summary>
    public double CanvasHeight { get; set; }

    /// <summary>
    /// The name of the output file (e.g., "clipped.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}

/// <summary>
/// Request model for stamping header and footer text on pages. Each of the six slots is a
/// template in which {filename}, {date}, {page} and {total} are replaced; an empty slot is left
/// out, and a slot set to null reads back empty. Margins are in points from the page edges.
/// </summary>
public class AddHeadersFootersRequest
{
    /// <summary>
    /// The PDF to stamp.
    /// </summary>
    [Required]
    public IFormFile? File { get; set; }

    [AllowNull] public string HeaderLeft { get; set => field = value ?? string.Empty; } = string.Empty;
    [AllowNull] public string HeaderCenter { get; set => field = value ?? string.Empty; } = string.Empty;
    [AllowNull] public string HeaderRight { get; set => field = value ?? string.Empty; } = string.Empty;
    [AllowNull] public string FooterLeft { get; set => field = value ?? string.Empty; } = string.Empty;
    [AllowNull] public string FooterCenter { get; set => field = value ?? string.Empty; } = string.Empty;
    [AllowNull] public string FooterRight { get; set => field = value ?? string.Empty; } = string.Empty;

    /// <summary>
    /// Font of the text. Null or blank means Helvetica.
    /// </summary>
    public string? FontName { get; set; }

    /// <summary>
    /// Font size in points; zero or less means 10.
    /// </summary>
    public double FontSize { get; set; } = 10;

    /// <summary>
    /// Distance of the header baseline below the top edge.
    /// </summary>
    public double MarginTop { get; set; } = 36;

    /// <summary>
    /// Distance of the footer baseline above the bottom edge.
    /// </summary>
    public double MarginBottom { get; set; } = 36;

    /// <summary>
    /// Distance of left-aligned text from the left edge.
    /// </summary>
    public double MarginLeft { get; set; } = 36;

    /// <summary>
    /// Distance of right-aligned text from the right edge.
    /// </summary>
    public double MarginRight { get; set; } = 36;

    /// <summary>
    /// 1-based first page that gets the text; {page} still counts from the first page.
    /// </summary>
    public int StartPage { get; set; } = 1;

    /// <summary>
    /// The name of the output file (e.g., "stamped.pdf").
    /// </summary>
    public string? OutputFileName { get; set; }
}
