using Datalogics.PDFL;

namespace PdfRestService.Services;

/// <summary>
/// The parameter-list forms of the <see cref="ReportBuildState"/> report helpers, as
/// GenerateReportPdfAsync calls them: the page, the y position and the page list travel as
/// separate arguments and are handed back through the refs.
/// </summary>
public partial class DatalogicsPdfService
{
    /// <summary>
    /// Flows onto a new page, added to <paramref name="pages"/>, when <paramref name="needed"/>
    /// points no longer fit above the bottom margin.
    /// </summary>
    private static void EnsureSpace(double needed, ref double y, ref Page page, List<Page> pages, Document document)
    {
        var state = new ReportBuildState { page = page, document = document, pages = pages, y = y };
        EnsureFreeSpace(needed, ref state);
        page = state.page;
        y = state.y;
    }

    /// <summary>Draws one text run at (x, baseline) on <paramref name="page"/>; never breaks the page.</summary>
    private static void DrawText(string text, Font font, double size, double x, double baseline, Color color,
        ref double y, Page page, Document document)
    {
        var state = new ReportBuildState { page = page, document = document, y = y };
        AddReportText(text, font, size, x, baseline, color, ref state);
    }

    /// <summary>Draws a rule whose top edge is at <paramref name="atY"/>, <paramref name="weight"/> points thick.</summary>
    private static void DrawLine(double atY, double fromX, double toX, Color color, double weight,
        ref double y, Page page, Document document)
    {
        var state = new ReportBuildState { page = page, document = document, y = y };
        AddReportRule(atY, fromX, toX, color, weight, ref state);
    }
}
