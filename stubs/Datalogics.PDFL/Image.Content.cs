// Part of the stand-in for the Datalogics PDF Library (see README.md): images as content
// elements, made from a PNG or JPEG file (embedded through PDFsharp) or read from a page (an image
// XObject or an inline image), with their placement and colour space.

using System.Runtime.InteropServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    public partial class Image
    {
        private Matrix _placement = new();
        private ColorSpace _colorSpace = ColorSpace.DeviceRGB;
        // An image made from a file: its bytes, and the XObject made of them for one document.
        private byte[]? _file;
        private PdfDocument? _embeddedIn;
        private PdfImage? _embedded;
        // An image read from a page: its XObject, or an inline image's dictionary and data.
        private PdfDictionary? _xobject;
        private Dictionary<string, ContentOperand>? _inlineDict;
        private byte[]? _inlineData;

        /// <summary>An image XObject drawn by a page under <paramref name="ctm"/>.</summary>
        internal static Image FromXObject(PdfDictionary xobject, Matrix ctm, ColorSpace colorSpace) =>
            new(ctm, colorSpace) { _xobject = xobject };

        /// <summary>An inline image drawn by a page under <paramref name="ctm"/>.</summary>
        internal static Image FromInline(Dictionary<string, ContentOperand> dict, byte[] data, Matrix ctm, ColorSpace colorSpace) =>
            new(ctm, colorSpace) { _inlineDict = dict, _inlineData = data };

        private Image(Matrix placement, ColorSpace colorSpace)
        {
            _placement = placement;
            _colorSpace = colorSpace;
        }

        /// <summary>
        /// Reads the image file: one pixel becomes one point, so the image starts at the origin
        /// in its own size. PDFsharp embeds PNG, JPEG and BMP files; the other formats the desktop
        /// offers (TIFF, GIF) are turned into PNG through System.Drawing first, a multi-page TIFF
        /// by its first page. A file that is no readable image throws <see cref="LibraryException"/>.
        /// </summary>
        private void LoadFile(string path)
        {
            try
            {
                _file = File.ReadAllBytes(path);
                XImage image;
                try
                {
                    image = XImage.FromStream(new MemoryStream(_file, false));
                }
                catch (Exception) when (AsPng(_file) is { } png)
                {
                    _file = png;
                    image = XImage.FromStream(new MemoryStream(_file, false));
                }
                using (image)
                    _placement = new Matrix(image.PixelWidth, 0, 0, image.PixelHeight, 0, 0);
            }
            catch (Exception ex) when (ex is not LibraryException)
            {
                throw new LibraryException($"The image '{path}' cannot be read: {ex.Message}", LibraryException.CannotOpenFile, ex);
            }
            _colorSpace = ContentParser.Space(FileComponents(_file) switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" });
        }

        private protected override void WriteBody(ContentBuilder builder)
        {
            if (_file == null)
                return;
            if (_embedded == null || !ReferenceEquals(_embeddedIn, builder.Document))
            {
                // The XImage stays open with the PdfImage, which may read it until the document is saved.
                var image = XImage.FromStream(new MemoryStream(_file, false));
                _embedded = new PdfImage(builder.Document, image);
                builder.Document.Internals.AddObject(_embedded);
                _embeddedIn = builder.Document;
            }
            builder.Cm(_placement);
            builder.Line($"/{builder.ImageResource(_embedded)} Do");
        }

        /// <summary>The image file as PNG, or null when System.Drawing cannot read it either.</summary>
        private static byte[]? AsPng(byte[] file)
        {
            try
            {
                using var image = System.Drawing.Image.FromStream(new MemoryStream(file, false));
                using var png = new MemoryStream();
                image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                return png.ToArray();
            }
            catch (Exception ex) when (ex is ArgumentException or ExternalException or TypeInitializationException or PlatformNotSupportedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Colour components of a JPEG (from its frame header) or PNG (from its colour type) file;
        /// 3 for anything else.
        /// </summary>
        private static int FileComponents(byte[] file)
        {
            if (file.Length > 25 && file[0] == 0x89 && file[1] == 'P' && file[2] == 'N' && file[3] == 'G')
                return file[25] is 0 or 4 ? 1 : 3;
            for (var i = 2; i + 9 < file.Length && file[i] == 0xFF;)
            {
                var marker = file[i + 1];
                // Start-of-frame markers C0–CF, except C4 (Huffman), C8 and CC (arithmetic tables).
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return file[i + 9];
                i += 2 + (file[i + 2] << 8 | file[i + 3]);
            }
            return 3;
        }
    }
}
