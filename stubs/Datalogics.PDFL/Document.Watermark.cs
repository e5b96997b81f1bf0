// Part of the stand-in for the Datalogics PDF Library (see README.md): text watermarks drawn on
// every page, and font embedding, which the standard fonts the stand-in writes do not need.

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>
        /// Adds a text watermark to every page: the text in its font, size (times the scale) and
        /// colour, centred on the crop box, turned anticlockwise by the rotation as the page is
        /// viewed, at the opacity asked for, above the page content or, without ZOrderTop, below it.
        /// </summary>
        public void Watermark(WatermarkTextParams textParams, WatermarkParams watermarkParams)
        {
            for (var i = 0; i < NumPages; i++)
            {
                using var page = GetPage(i);
                var mark = new WatermarkElement(textParams, watermarkParams, page.CropBox, (int)page.Rotation);
                if (watermarkParams.ZOrderTop)
                    page.Content.AddElement(mark);
                else
                    page.Content.AddUnderlay(mark);
                page.UpdateContent();
            }
        }

        /// <summary>
        /// Embeds the fonts the document uses. The stand-in writes only the standard 14 fonts,
        /// which every PDF reader has and which carry no font program, so there is nothing to embed.
        /// </summary>
        public void EmbedFonts()
        {
        }
    }

    /// <summary>A watermark's text, drawn as a pagination artifact.</summary>
    internal sealed class WatermarkElement : Element
    {
        private readonly WatermarkTextParams _text;
        private readonly WatermarkParams _layout;
        private readonly Rect _box;
        private readonly int _pageRotation;

        internal WatermarkElement(WatermarkTextParams text, WatermarkParams layout, Rect box, int pageRotation)
        {
            _text = text;
            _layout = layout;
            _box = box;
            _pageRotation = pageRotation;
        }

        private protected override void WriteBody(ContentBuilder builder)
        {
            var size = _text.FontSize * (_layout.Scale > 0 ? _layout.Scale : 1);
            var baseFont = _text.Font.BaseFont;
            var lines = _text.Text.Replace("\r", string.Empty).Split('\n');
            var leading = size * 1.2;
            var height = size + (lines.Length - 1) * leading;
            // A page shown turned clockwise needs the text turned back as much to look as asked.
            var angle = (_layout.Rotation + _pageRotation) * Math.PI / 180;
            var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
            var centreX = _box.Left + _box.Width / 2;
            var centreY = _box.Bottom + _box.Height / 2;

            if (_layout.Opacity < 1)
                builder.Line($"/{builder.OpacityResource(Math.Clamp(_layout.Opacity, 0, 1))} gs");
            builder.Line("/Artifact <</Type /Pagination /Subtype /Watermark>> BDC");
            builder.Cm(new Matrix(cos, sin, -sin, cos, centreX, centreY));
            builder.Line("BT");
            builder.FillColor(_text.Color);
            builder.Line($"/{builder.FontResource(baseFont)} {ContentOperand.Format(size)} Tf");
            for (var i = 0; i < lines.Length; i++)
            {
                // Each line centred on the block, the block centred on the page; 0.86 of the size
                // below the block's top puts the capitals of a single line on the centre.
                var width = StandardFonts.Measure(baseFont, lines[i], size);
                builder.Matrix(new Matrix(1, 0, 0, 1, -width / 2, height / 2 - 0.86 * size - i * leading), "Tm");
                builder.ShowText(StandardFonts.Encode(baseFont, lines[i]));
            }
            builder.Line("ET");
            builder.Line("EMC");
        }
    }
}
