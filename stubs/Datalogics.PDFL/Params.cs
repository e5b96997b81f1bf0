// Part of the stand-in for the Datalogics PDF Library (see README.md): the parameter objects
// the engine fills in and hands to the library's operations.

namespace Datalogics.PDFL
{
    /// <summary>How a page is rendered by <see cref="Page.GetImage"/>.</summary>
    public class PageImageParams
    {
        /// <summary>Horizontal resolution in dots per inch.</summary>
        public double HorizontalResolution { get; set; } = 72;

        /// <summary>Vertical resolution in dots per inch.</summary>
        public double VerticalResolution { get; set; } = 72;

        /// <summary>What is drawn.</summary>
        public DrawFlags PageDrawFlags { get; set; }

        /// <summary>The colour space of the image.</summary>
        public ColorSpace ImageColorSpace { get; set; } = ColorSpace.DeviceRGB;
    }

    /// <summary>How an image is written by <see cref="Image.Save(string, ImageType, ImageSaveParams)"/>.</summary>
    public class ImageSaveParams
    {
        /// <summary>The compression.</summary>
        public CompressionCode Compression { get; set; }

        /// <summary>JPEG quality, 0 to 100.</summary>
        public int JPEGQuality { get; set; } = 75;
    }

    /// <summary>Text of a watermark.</summary>
    public class WatermarkTextParams
    {
        /// <summary>The text.</summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>The font.</summary>
        public Font Font { get; set; } = new("Helvetica");

        /// <summary>Font size in points.</summary>
        public float FontSize { get; set; } = 12;

        /// <summary>Alignment of the lines.</summary>
        public HorizontalAlignment TextAlign { get; set; } = HorizontalAlignment.Center;

        /// <summary>Text colour.</summary>
        public Color Color { get; set; } = new(0, 0, 0);
    }

    /// <summary>Placement and look of a watermark.</summary>
    public class WatermarkParams
    {
        /// <summary>Horizontal placement on the page.</summary>
        public HorizontalAlignment HorizAlign { get; set; } = HorizontalAlignment.Center;

        /// <summary>Vertical placement on the page.</summary>
        public VerticalAlignment VertAlign { get; set; } = VerticalAlignment.Center;

        /// <summary>Whether offsets and scale are fractions of the page.</summary>
        public bool PercentageVals { get; set; }

        /// <summary>Opacity, 0 to 1.</summary>
        public float Opacity { get; set; } = 1;

        /// <summary>Rotation in degrees, anticlockwise.</summary>
        public float Rotation { get; set; }

        /// <summary>Scale factor.</summary>
        public float Scale { get; set; } = 1;

        /// <summary>Whether the watermark is drawn above the page content.</summary>
        public bool ZOrderTop { get; set; } = true;

        /// <summary>Whether the watermark is printed.</summary>
        public bool ShowOnPrint { get; set; } = true;

        /// <summary>Whether the watermark is shown on screen.</summary>
        public bool ShowOnScreen { get; set; } = true;
    }

    /// <summary>One colour conversion rule.</summary>
    public class ColorConvertActions
    {
        /// <summary>Object attributes the rule matches.</summary>
        public ColorConvertObjAttrs MustMatchAnyAttrs { get; set; }

        /// <summary>Colour spaces the rule matches.</summary>
        public ColorConvertCSpaceType MustMatchAnyCSAttrs { get; set; }

        /// <summary>Rendering intent the rule matches.</summary>
        public RenderIntent IntentToMatch { get; set; }

        /// <summary>Rendering intent of the conversion.</summary>
        public RenderIntent ConvertIntent { get; set; }

        /// <summary>What the rule does.</summary>
        public ColorConvertActionType Action { get; set; }

        /// <summary>The profile converted to.</summary>
        public ColorProfile ConvertProfile { get; set; }
    }

    /// <summary>The rules of a colour conversion.</summary>
    public class ColorConvertParams
    {
        /// <summary>Creates the parameters from their rules, tried in order.</summary>
        public ColorConvertParams(IList<ColorConvertActions> actions)
        {
            Actions = actions.ToList();
        }

        /// <summary>The rules.</summary>
        internal IReadOnlyList<ColorConvertActions> Actions { get; }
    }

    /// <summary>Options of a PDF/A conversion.</summary>
    public class PDFAConvertParams
    {
        /// <summary>Stops when the document holds an XFA form.</summary>
        public bool AbortIfXFAIsPresent { get; set; }

        /// <summary>Goes on past font errors.</summary>
        public bool IgnoreFontErrors { get; set; }

        /// <summary>Reports no validation errors.</summary>
        public bool NoValidationErrors { get; set; }

        /// <summary>Checks the implementation limits of the document.</summary>
        public bool ValidateImplementationLimitsOfDocument { get; set; }
    }

    /// <summary>An OCR language and whether recognised text is verified.</summary>
    public class LanguageSetting
    {
        /// <summary>Creates the setting; tesseract's words are laid over the page as found, so <paramref name="verifyText"/> changes nothing.</summary>
        public LanguageSetting(Language language, bool verifyText)
        {
            Language = language;
        }

        /// <summary>The language.</summary>
        public Language Language { get; }
    }
}
