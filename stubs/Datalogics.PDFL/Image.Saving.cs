// Part of the stand-in for the Datalogics PDF Library (see README.md): the pixels of an image and
// writing them to a file. SkiaSharp (which comes with PDFtoImage) encodes PNG and JPEG; it cannot
// encode BMP or TIFF, so those two simple formats are written here, uncompressed.

using System.Buffers.Binary;
using SkiaSharp;

namespace Datalogics.PDFL
{
    public partial class Image
    {
        /// <summary>Wraps a page rendered by <see cref="Page.GetImage"/>; the image owns the bitmap.</summary>
        internal Image(SKBitmap bitmap)
        {
            Bitmap = bitmap;
        }

        /// <summary>
        /// The image's pixels, which Width, Height and Save read: a rendered page's, or an image
        /// element's decoded when first asked (extract-images). The image disposes of them with itself.
        /// </summary>
        private SKBitmap? Bitmap { get; set; }

        /// <summary>The pixels (an image read from a page decodes them when first asked), or a failure when the image has none.</summary>
        private SKBitmap RequireBitmap() =>
            Bitmap ??= DecodePixels() ?? throw new LibraryException("The image has no pixels to read.", LibraryException.CannotSave);

        /// <summary>Writes the pixels to <paramref name="path"/> as <paramref name="type"/>; JPEG takes its quality from <paramref name="parameters"/> (75 without them).</summary>
        private void SaveBitmap(string path, ImageType type, ImageSaveParams? parameters)
        {
            var bitmap = RequireBitmap();
            byte[] bytes;
            switch (type)
            {
                case ImageType.PNG:
                case ImageType.JPEG:
                    var format = type == ImageType.PNG ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg;
                    using (var data = bitmap.Encode(format, type == ImageType.PNG ? 100 : Math.Clamp(parameters?.JPEGQuality ?? 75, 0, 100)))
                        bytes = data?.ToArray() ?? throw new LibraryException($"The image cannot be encoded as {type}.", LibraryException.CannotSave);
                    break;
                case ImageType.BMP:
                    bytes = EncodeBmp(bitmap);
                    break;
                default:
                    bytes = EncodeTiff(bitmap);
                    break;
            }
            try
            {
                File.WriteAllBytes(path, bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                throw new LibraryException($"The image cannot be written to '{path}': {ex.Message}", LibraryException.CannotSave, ex);
            }
        }

        /// <summary>The pixels as rows of 8-bit R, G, B, A, top row first, with no padding.</summary>
        private static byte[] RgbaRows(SKBitmap bitmap)
        {
            using var rgba = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            if (!bitmap.CopyTo(rgba, SKColorType.Rgba8888))
                throw new LibraryException("The image's pixels cannot be read.", LibraryException.CannotSave);
            return rgba.GetPixelSpan().ToArray();
        }

        /// <summary>A 24-bit Windows bitmap: a file and an info header, then rows bottom up, padded to 4 bytes.</summary>
        private static byte[] EncodeBmp(SKBitmap bitmap)
        {
            int width = bitmap.Width, height = bitmap.Height;
            var rowSize = (width * 3 + 3) & ~3;
            var file = new byte[54 + rowSize * height];
            var span = file.AsSpan();
            file[0] = (byte)'B';
            file[1] = (byte)'M';
            BinaryPrimitives.WriteInt32LittleEndian(span[2..], file.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span[10..], 54);
            BinaryPrimitives.WriteInt32LittleEndian(span[14..], 40);
            BinaryPrimitives.WriteInt32LittleEndian(span[18..], width);
            BinaryPrimitives.WriteInt32LittleEndian(span[22..], height);
            BinaryPrimitives.WriteInt16LittleEndian(span[26..], 1);
            BinaryPrimitives.WriteInt16LittleEndian(span[28..], 24);
            BinaryPrimitives.WriteInt32LittleEndian(span[34..], rowSize * height);
            var pixels = RgbaRows(bitmap);
            for (var y = 0; y < height; y++)
            {
                var row = 54 + (height - 1 - y) * rowSize;
                for (var x = 0; x < width; x++)
                {
                    var from = (y * width + x) * 4;
                    file[row + x * 3] = pixels[from + 2];
                    file[row + x * 3 + 1] = pixels[from + 1];
                    file[row + x * 3 + 2] = pixels[from];
                }
            }
            return file;
        }

        /// <summary>
        /// A baseline RGB TIFF: little-endian header, the pixels as one uncompressed strip, then
        /// the image file directory with its out-of-line values (bits per sample, resolutions).
        /// </summary>
        private static byte[] EncodeTiff(SKBitmap bitmap)
        {
            int width = bitmap.Width, height = bitmap.Height;
            var pixels = RgbaRows(bitmap);
            var stripLength = width * height * 3;
            const int StripOffset = 8;
            var extraOffset = StripOffset + stripLength + (stripLength & 1);
            // Bits per sample (3 shorts, padded to 8 bytes), then two resolutions (2 longs each).
            var ifdOffset = extraOffset + 8 + 16;
            (ushort Tag, ushort Type, int Count, int Value)[] entries =
            {
                (256, 4, 1, width), (257, 4, 1, height), (258, 3, 3, extraOffset), (259, 3, 1, 1),
                (262, 3, 1, 2), (273, 4, 1, StripOffset), (277, 3, 1, 3), (278, 4, 1, height),
                (279, 4, 1, stripLength), (282, 5, 1, extraOffset + 8), (283, 5, 1, extraOffset + 16),
                (296, 3, 1, 2)
            };
            var file = new byte[ifdOffset + 2 + entries.Length * 12 + 4];
            var span = file.AsSpan();
            file[0] = file[1] = (byte)'I';
            BinaryPrimitives.WriteUInt16LittleEndian(span[2..], 42);
            BinaryPrimitives.WriteInt32LittleEndian(span[4..], ifdOffset);
            for (int i = 0, to = StripOffset; i < width * height; i++, to += 3)
            {
                file[to] = pixels[i * 4];
                file[to + 1] = pixels[i * 4 + 1];
                file[to + 2] = pixels[i * 4 + 2];
            }
            for (var i = 0; i < 3; i++)
                BinaryPrimitives.WriteUInt16LittleEndian(span[(extraOffset + i * 2)..], 8);
            // 72 pixels per inch, as the image carries no resolution of its own.
            foreach (var at in new[] { extraOffset + 8, extraOffset + 16 })
            {
                BinaryPrimitives.WriteInt32LittleEndian(span[at..], 72);
                BinaryPrimitives.WriteInt32LittleEndian(span[(at + 4)..], 1);
            }
            BinaryPrimitives.WriteUInt16LittleEndian(span[ifdOffset..], (ushort)entries.Length);
            for (var i = 0; i < entries.Length; i++)
            {
                var at = ifdOffset + 2 + i * 12;
                BinaryPrimitives.WriteUInt16LittleEndian(span[at..], entries[i].Tag);
                BinaryPrimitives.WriteUInt16LittleEndian(span[(at + 2)..], entries[i].Type);
                BinaryPrimitives.WriteInt32LittleEndian(span[(at + 4)..], entries[i].Count);
                // A SHORT value sits in the first two bytes of the field, as little-endian puts it anyway.
                BinaryPrimitives.WriteInt32LittleEndian(span[(at + 8)..], entries[i].Value);
            }
            return file;
        }
    }
}
