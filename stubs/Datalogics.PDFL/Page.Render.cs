// Part of the stand-in for the Datalogics PDF Library (see README.md): rendering a page to an
// image, handed on to PDFtoImage (PDFium drawing into a SkiaSharp bitmap).

using PDFtoImage;
using SkiaSharp;

namespace Datalogics.PDFL
{
    public partial class Page
    {
        /// <summary>
        /// Renders the <paramref name="area"/> of the page (in page space, usually its crop box) to
        /// an image at the asked horizontal and vertical resolutions, turned by the page's rotation
        /// as a viewer shows it. Annotations are drawn when the draw flags ask for them (Annotations
        /// or UseAnnotFaces); a DeviceGray colour space renders in grey. The image is always erased
        /// to white first: it is a fresh bitmap, so DoLazyErase has nothing to leave in place.
        /// </summary>
        public Image GetImage(Rect area, PageImageParams parameters)
        {
            var bytes = _document.FileBytesForReading();
            // Read the index after the bytes: a save they may need re-points this page's handle.
            var pageIndex = IndexInDocument();
            var crop = CropBox;
            var quarterTurned = Rotation is PageRotation.Rotate90 or PageRotation.Rotate270;
            var xScale = parameters.HorizontalResolution / 72.0;
            var yScale = parameters.VerticalResolution / 72.0;
            var options = new RenderOptions
            {
                Dpi = (int)Math.Round(Math.Max(parameters.HorizontalResolution, parameters.VerticalResolution)),
                Width = Math.Max(1, (int)Math.Round((quarterTurned ? crop.Height : crop.Width) * xScale)),
                Height = Math.Max(1, (int)Math.Round((quarterTurned ? crop.Width : crop.Height) * yScale)),
                WithAspectRatio = false,
                WithAnnotations = (parameters.PageDrawFlags & (DrawFlags.Annotations | DrawFlags.UseAnnotFaces)) != 0,
                Grayscale = parameters.ImageColorSpace?.Name == "DeviceGray",
                BackgroundColor = SKColors.White
            };

            SKBitmap rendered;
            try
            {
                rendered = Conversion.ToImage(bytes, pageIndex, _document.PasswordForReading, options);
            }
            catch (Exception ex) when (ex is not LibraryException)
            {
                throw new LibraryException($"Page {pageIndex + 1} cannot be rendered: {ex.Message}", LibraryException.CannotOpenFile, ex);
            }

            var pixels = AreaInPixels(area, crop, xScale, yScale, rendered.Width, rendered.Height);
            if (pixels.Left == 0 && pixels.Top == 0 && pixels.Width == rendered.Width && pixels.Height == rendered.Height)
                return new Image(rendered);
            var part = new SKBitmap();
            if (!rendered.ExtractSubset(part, pixels))
                throw new LibraryException($"The area {area} does not lie on page {pageIndex + 1}.", LibraryException.BadPageIndex);
            var copy = part.Copy();
            part.Dispose();
            rendered.Dispose();
            return new Image(copy);
        }

        /// <summary>The page's 0-based index in its document.</summary>
        private int IndexInDocument()
        {
            var pages = _document.PdfDocument.Pages;
            for (var i = 0; i < pages.Count; i++)
            {
                if (ReferenceEquals(pages[i], PdfPage))
                    return i;
            }
            throw new LibraryException("The page is no longer in its document.", LibraryException.BadPageIndex);
        }

        /// <summary>
        /// Where <paramref name="area"/> (page space, y up) lies in the image of the whole crop box
        /// (pixels, y down, turned clockwise by the page's rotation), clipped to the image.
        /// </summary>
        private SKRectI AreaInPixels(Rect area, Rect crop, double xScale, double yScale, int width, int height)
        {
            // Corners in the unturned crop box, measured from its top left corner.
            double u1 = area.Left - crop.Left, u2 = area.Right - crop.Left;
            double v1 = crop.Top - area.Top, v2 = crop.Top - area.Bottom;
            (double X1, double Y1, double X2, double Y2) turned = Rotation switch
            {
                PageRotation.Rotate90 => (crop.Height - v2, u1, crop.Height - v1, u2),
                PageRotation.Rotate180 => (crop.Width - u2, crop.Height - v2, crop.Width - u1, crop.Height - v1),
                PageRotation.Rotate270 => (v1, crop.Width - u2, v2, crop.Width - u1),
                _ => (u1, v1, u2, v2)
            };
            var left = Math.Clamp((int)Math.Round(turned.X1 * xScale), 0, width);
            var top = Math.Clamp((int)Math.Round(turned.Y1 * yScale), 0, height);
            var right = Math.Clamp((int)Math.Round(turned.X2 * xScale), left, width);
            var bottom = Math.Clamp((int)Math.Round(turned.Y2 * yScale), top, height);
            if (right == left || bottom == top)
                throw new LibraryException($"The area {area} does not lie on the page.", LibraryException.BadPageIndex);
            return new SKRectI(left, top, right, bottom);
        }
    }
}
