namespace PdfRestService.Models;

/// <summary>
/// An RGB colour. Components may be given from 0 to 1 or from 0 to 255: when any component is
/// above 1, all three are read on the 0–255 scale.
/// </summary>
public class ColorModel
{
    public double R { get; set; }
    public double G { get; set; }
    public double B { get; set; }
}

/// <summary>
/// How the entries of one bookmark level are drawn in a generated table of contents. A level
/// without a style of its own is drawn with the defaults: 12-point black Helvetica, no indent,
/// 18 points per line.
/// </summary>
public class TocLevelStyle
{
    /// <summary>
    /// The bookmark depth this style applies to; 0 is the top level.
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Font name, e.g. "Helvetica" or "Times-Bold".
    /// </summary>
    public string FontName { get; set; } = "Helvetica";

    /// <summary>
    /// Font size in points.
    /// </summary>
    public double FontSize { get; set; } = 12;

    /// <summary>
    /// Extra left indent in points, added to the page's left margin.
    /// </summary>
    public double Indent { get; set; }

    /// <summary>
    /// Distance between entry baselines in points.
    /// </summary>
    public double LineSpacing { get; set; } = 18;

    /// <summary>
    /// Text colour. Defaults to black.
    /// </summary>
    public ColorModel FontColor { get; set; } = new ColorModel { R = 0, G = 0, B = 0 };
}

/// <summary>
/// A named, saved table-of-contents configuration, stored per owner as JSON under its name.
/// </summary>
public class TocConfiguration
{
    /// <summary>
    /// The name it is saved and found under. It must not be blank.
    /// </summary>
    public string Name { get; set; } = string.Empty;
}
