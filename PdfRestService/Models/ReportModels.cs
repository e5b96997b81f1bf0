namespace PdfRestService.Models;

/// <summary>The kinds of block a branded report is laid out from.</summary>
public enum ReportBlockKind
{
    Heading,
    SubHeading,
    Field,
    MonoField,
    SummaryRow,
    Paragraph,
    Note,
    Bullet,
    Rule,
    Spacer
}

/// <summary>
/// The tone of a field or summary value: Good and Warn are drawn in the bold face, in green or
/// orange; Neutral is the plain Default tone under the name the report builders use.
/// </summary>
public enum ReportTone
{
    Default = 0,
    Neutral = Default,
    Good,
    Warn
}

/// <summary>
/// One typed block of a branded report, made by the static factories and laid out by
/// GenerateReportPdfAsync.
/// </summary>
public class ReportBlock
{
    public ReportBlockKind Kind { get; private init; }
    /// <summary>
    /// The label of a field or summary row; null for other kinds.
    /// </summary>
    public string? Label { get; private init; }
    /// <summary>
    /// The heading, paragraph or note text, or the value of a field or summary row.
    /// </summary>
    public string? Text { get; private init; }
    public ReportTone Tone { get; private init; }
    /// <summary>
    /// Indent level; each level moves the block 14 points to the right.
    /// </summary>
    public int Indent { get; private init; }

    public static ReportBlock Heading(string text) => new() { Kind = ReportBlockKind.Heading, Text = text };

    public static ReportBlock SubHeading(string text) => new() { Kind = ReportBlockKind.SubHeading, Text = text };

    /// <summary>A label with its value beside it; a toned value is emphasised.</summary>
    public static ReportBlock Field(string label, string? value, ReportTone tone = ReportTone.Default) =>
        new() { Kind = ReportBlockKind.Field, Label = label, Text = value, Tone = tone };

    /// <summary>A field whose value is set in the monospaced face, e.g. a hash.</summary>
    public static ReportBlock MonoField(string label, string? value) =>
        new() { Kind = ReportBlockKind.MonoField, Label = label, Text = value };

    /// <summary>A label with its value right-aligned on the same line.</summary>
    public static ReportBlock SummaryRow(string label, string value, ReportTone tone) =>
        new() { Kind = ReportBlockKind.SummaryRow, Label = label, Text = value, Tone = tone };

    public static ReportBlock Paragraph(string? text) => new() { Kind = ReportBlockKind.Paragraph, Text = text };

    /// <summary>Small muted text at the given indent level.</summary>
    public static ReportBlock Note(string text, int indent) =>
        new() { Kind = ReportBlockKind.Note, Text = text, Indent = indent };

    public static ReportBlock Spacer() => new() { Kind = ReportBlockKind.Spacer };
}

/// <summary>
/// The page furniture of a branded report: title and subtitle lines at the top, optional logos,
/// and the line printed in every page's footer.
/// </summary>
public class ReportOptions
{
    public string Title { get; set; } = string.Empty;
    public IReadOnlyList<string> SubtitleLines { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Image drawn top-left on the first page. A missing file is skipped.
    /// </summary>
    public string? HeaderImagePath { get; set; }
    /// <summary>
    /// Image drawn bottom-right on the first page. A missing file is skipped.
    /// </summary>
    public string? FooterImagePath { get; set; }
    public string FooterLine { get; set; } = string.Empty;
}
