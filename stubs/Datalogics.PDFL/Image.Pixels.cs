// Part of the stand-in for the Datalogics PDF Library (see README.md): the pixels of an image
// read from a page, for saving it as a file. JPEG data (DCTDecode) is decoded by SkiaSharp; other
// data has its filters undone by PDFsharp and its samples turned into RGBA here, by colour space
// (grey, RGB, CMYK, indexed and the spaces built on those), with a soft mask as alpha.

using System.IO.Compression;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Filters;
using SkiaSharp;

namespace Datalogics.PDFL
{
    public partial class Image
    {
        /// <summary>
        /// Decodes the pixels of an image read from a page; null for an image made from a file or
        /// a rendered page. An image in a format the stand-in cannot decode (JPEG 2000, CCITT fax,
        /// JBIG2) throws <see cref="LibraryException"/>.
        /// </summary>
        private SKBitmap? DecodePixels()
        {
            if (_xobject != null)
                return Decode(new ImageDict(_xobject), _xobject);
            if (_inlineDict != null)
                return Decode(new ImageDict(_inlineDict, _inlineData ?? Array.Empty<byte>()), null);
            return null;
        }

        private static SKBitmap Decode(ImageDict dict, PdfDictionary? xobject)
        {
            var filters = dict.Filters;
            var last = filters.LastOrDefault();
            if (last is "DCTDecode" or "DCT")
            {
                return SKBitmap.Decode(dict.RawData) ?? throw new LibraryException("The image's JPEG data cannot be decoded.", LibraryException.CannotOpenFile);
            }
            // The stub throws for these three filters, while the Datalogics library decodes JPEG
            // 2000, CCITT fax and JBIG2 image data as it does other images.
            if (last is "JPXDecode" or "CCITTFaxDecode" or "CCF" or "JBIG2Decode")
                throw new LibraryException($"Images compressed with {last} cannot be decoded.", LibraryException.CannotOpenFile);

            int width = dict.Width, height = dict.Height;
            if (width <= 0 || height <= 0)
                throw new LibraryException("The image has no size.", LibraryException.CannotOpenFile);
            var samples = dict.Samples();
            var rgba = new byte[width * height * 4];
            if (dict.IsMask)
            {
                // A stencil mask: 1-bit samples, painted (black) where the sample is 0, or 1 with Decode [1 0].
                var paint = dict.DecodeInverted ? 1 : 0;
                var bits = new SampleReader(samples, width, 1, 1);
                for (var i = 0; i < width * height; i++)
                    rgba[i * 4 + 3] = (byte)(bits.SampleAt(i) == paint ? 255 : 0);
            }
            else
            {
                var space = dict.Space;
                var reader = new SampleReader(samples, width, space.Components, dict.BitsPerComponent);
                var max = (1 << Math.Min(dict.BitsPerComponent, 8)) - 1;
                var values = new int[space.Components];
                for (var i = 0; i < width * height; i++)
                {
                    for (var c = 0; c < values.Length; c++)
                        values[c] = reader.SampleAt(i * values.Length + c);
                    space.ToRgb(values, max, rgba.AsSpan(i * 4, 3));
                    rgba[i * 4 + 3] = 255;
                }
            }
            if (xobject?.Elements.GetDictionary("/SMask") is { } smask)
                ApplyAlpha(rgba, width, height, new ImageDict(smask));

            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            Marshal.Copy(rgba, 0, bitmap.GetPixels(), rgba.Length);
            return bitmap;
        }

        /// <summary>Takes the alpha channel from a soft mask's grey samples, stretched to the image's size.</summary>
        private static void ApplyAlpha(byte[] rgba, int width, int height, ImageDict mask)
        {
            if (mask.Width <= 0 || mask.Height <= 0)
                return;
            var reader = new SampleReader(mask.Samples(), mask.Width, 1, mask.BitsPerComponent);
            var max = (1 << Math.Min(mask.BitsPerComponent, 8)) - 1;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var index = y * mask.Height / height * mask.Width + x * mask.Width / width;
                    rgba[(y * width + x) * 4 + 3] = (byte)(reader.SampleAt(index) * 255 / max);
                }
            }
        }

        /// <summary>The entries of an image dictionary, from an XObject or an inline image (which may abbreviate them).</summary>
        private sealed class ImageDict
        {
            private readonly PdfDictionary? _xobject;
            private readonly Dictionary<string, ContentOperand>? _inline;
            private readonly byte[]? _inlineData;

            internal ImageDict(PdfDictionary xobject)
            {
                _xobject = xobject;
            }

            internal ImageDict(Dictionary<string, ContentOperand> inline, byte[] data)
            {
                _inline = inline;
                _inlineData = data;
            }

            internal int Width => (int)Number("Width", "W");

            internal int Height => (int)Number("Height", "H");

            internal int BitsPerComponent => IsMask ? 1 : Math.Max(1, (int)Number("BitsPerComponent", "BPC", 8));

            internal bool IsMask => _xobject?.Elements.GetBoolean("/ImageMask")
                ?? _inline!.GetValueOrDefault("IM", _inline.GetValueOrDefault("ImageMask")) is { IsTrue: true };

            internal bool DecodeInverted => _xobject != null
                ? _xobject.Elements.GetArray("/Decode") is { Elements.Count: > 0 } decode && decode.Elements.GetReal(0) == 1
                : _inline!.GetValueOrDefault("D", _inline.GetValueOrDefault("Decode")) is { Kind: OperandKind.Array, Items: [{ Kind: OperandKind.Number, Number: 1 }, ..] };

            internal byte[] RawData => _xobject?.Stream?.Value ?? _inlineData ?? Array.Empty<byte>();

            internal List<string> Filters
            {
                get
                {
                    if (_xobject != null)
                    {
                        return Document.Resolve(_xobject.Elements["/Filter"]) switch
                        {
                            PdfName name => new List<string> { name.Value.TrimStart('/') },
                            PdfArray array => array.Elements.Select(e => (Document.Resolve(e) as PdfName)?.Value.TrimStart('/') ?? string.Empty).ToList(),
                            _ => new List<string>()
                        };
                    }
                    return _inline!.GetValueOrDefault("F", _inline.GetValueOrDefault("Filter")) switch
                    {
                        { Kind: OperandKind.Name } name => new List<string> { name.Name },
                        { Kind: OperandKind.Array } array => array.Items.Where(n => n.Kind == OperandKind.Name).Select(n => n.Name).ToList(),
                        _ => new List<string>()
                    };
                }
            }

            /// <summary>The samples with the filters undone.</summary>
            internal byte[] Samples()
            {
                if (_xobject != null)
                {
                    var filter = _xobject.Elements["/Filter"];
                    return filter == null
                        ? RawData
                        : Filtering.Decode(RawData, filter, _xobject.Elements["/DecodeParms"])
                          ?? throw new LibraryException("The image's data cannot be decoded.", LibraryException.CannotOpenFile);
                }
                var data = RawData;
                foreach (var filter in Filters)
                {
                    // Inline data is decoded here only for Flate, ASCIIHex and ASCII85 (JPEG is
                    // handled earlier, in Decode). LZW and RunLength throw in this stub, though
                    // the Datalogics library decodes those filters too.
                    data = filter switch
                    {
                        "Fl" or "FlateDecode" => Inflate(data),
                        "AHx" or "ASCIIHexDecode" => Filtering.Decode(data, "/ASCIIHexDecode"),
                        "A85" or "ASCII85Decode" => Filtering.Decode(data, "/ASCII85Decode"),
                        _ => throw new LibraryException($"Inline images compressed with {filter} cannot be decoded.", LibraryException.CannotOpenFile)
                    };
                }
                return data;
            }

            /// <summary>The colour space the samples are in.</summary>
            internal SampleSpace Space
            {
                get
                {
                    if (_xobject != null)
                        return SampleSpace.Of(Document.Resolve(_xobject.Elements["/ColorSpace"]));
                    var value = _inline!.GetValueOrDefault("CS", _inline.GetValueOrDefault("ColorSpace"));
                    return value is { Kind: OperandKind.Name } name
                        ? SampleSpace.Named(name.Name switch { "G" => "DeviceGray", "RGB" => "DeviceRGB", "CMYK" => "DeviceCMYK", _ => name.Name })
                        : SampleSpace.Named("DeviceGray");
                }
            }

            private double Number(string key, string abbreviation, double fallback = 0)
            {
                if (_xobject != null)
                    return _xobject.Elements.ContainsKey("/" + key) ? _xobject.Elements.GetReal("/" + key) : fallback;
                return _inline!.GetValueOrDefault(abbreviation, _inline.GetValueOrDefault(key)) is { Kind: OperandKind.Number } d ? d.Number : fallback;
            }

            private static byte[] Inflate(byte[] data)
            {
                using var output = new MemoryStream();
                using (var zlib = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
                    zlib.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>A colour space as the samples need it: how many components, and how they become RGB.</summary>
        private sealed class SampleSpace
        {
            private readonly string _family;
            private readonly byte[]? _palette;
            private readonly SampleSpace? _base;

            private SampleSpace(string family, int components, SampleSpace? baseSpace = null, byte[]? palette = null)
            {
                _family = family;
                Components = components;
                _base = baseSpace;
                _palette = palette;
            }

            internal int Components { get; }

            /// <summary>
            /// CalRGB and Lab samples are read here as device RGB, and an unknown name as grey,
            /// with no colour conversion. The Datalogics library converts these spaces by their
            /// definitions.
            /// </summary>
            internal static SampleSpace Named(string name) => name switch
            {
                "DeviceRGB" or "CalRGB" or "Lab" => new SampleSpace("RGB", 3),
                "DeviceCMYK" => new SampleSpace("CMYK", 4),
                _ => new SampleSpace("Gray", 1)
            };

            internal static SampleSpace Of(PdfItem? item)
            {
                if (item is PdfName name)
                    return Named(name.Value.TrimStart('/'));
                if (item is not PdfArray { Elements.Count: > 0 } array || Document.Resolve(array.Elements[0]) is not PdfName family)
                    return Named("DeviceGray");
                switch (family.Value.TrimStart('/'))
                {
                    case "ICCBased":
                        // Only the profile's component count is used, and the profile itself is
                        // ignored, where the Datalogics library applies ICC profiles.
                        var n = (Document.Resolve(array.Elements[1]) as PdfDictionary)?.Elements.GetInteger("/N") ?? 3;
                        return Named(n switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" });
                    case "Indexed" when array.Elements.Count >= 4:
                        var baseSpace = Of(Document.Resolve(array.Elements[1]));
                        var lookup = Document.Resolve(array.Elements[3]) switch
                        {
                            PdfString s => s.Value.Select(ch => (byte)ch).ToArray(),
                            PdfDictionary stream => stream.Stream?.UnfilteredValue ?? Array.Empty<byte>(),
                            _ => Array.Empty<byte>()
                        };
                        return new SampleSpace("Indexed", 1, baseSpace, lookup);
                    case "Separation":
                        // One colourant: a full tint is dark.
                        return new SampleSpace("Tint", 1);
                    case "DeviceN" when array.Elements.Count > 1 && Document.Resolve(array.Elements[1]) is PdfArray names:
                        return names.Elements.Count == 4 ? new SampleSpace("CMYK", 4) : new SampleSpace("Tint", names.Elements.Count);
                    default:
                        return Named(family.Value.TrimStart('/'));
                }
            }

            /// <summary>Writes the RGB of <paramref name="values"/> (each 0..<paramref name="max"/>) into <paramref name="rgb"/>.</summary>
            internal void ToRgb(int[] values, int max, Span<byte> rgb)
            {
                byte Scale(int v) => (byte)(v * 255 / max);
                switch (_family)
                {
                    case "RGB":
                        rgb[0] = Scale(values[0]);
                        rgb[1] = Scale(values[1]);
                        rgb[2] = Scale(values[2]);
                        break;
                    case "CMYK":
                        var k = values[3];
                        rgb[0] = (byte)(255 - Math.Min(255, Scale(values[0]) + Scale(k)));
                        rgb[1] = (byte)(255 - Math.Min(255, Scale(values[1]) + Scale(k)));
                        rgb[2] = (byte)(255 - Math.Min(255, Scale(values[2]) + Scale(k)));
                        break;
                    case "Indexed":
                        var entry = new int[_base!.Components];
                        for (var c = 0; c < entry.Length; c++)
                        {
                            var at = values[0] * entry.Length + c;
                            entry[c] = at < _palette!.Length ? _palette[at] : 0;
                        }
                        _base.ToRgb(entry, 255, rgb);
                        break;
                    case "Tint":
                        rgb[0] = rgb[1] = rgb[2] = (byte)(255 - Scale(values[0]));
                        break;
                    default:
                        rgb[0] = rgb[1] = rgb[2] = Scale(values[0]);
                        break;
                }
            }
        }

        /// <summary>Reads packed samples of 1, 2, 4, 8 or 16 bits; each row starts on a byte.</summary>
        private sealed class SampleReader
        {
            private readonly byte[] _data;
            private readonly int _perRow;
            private readonly int _bits;
            private readonly int _rowBytes;

            internal SampleReader(byte[] data, int width, int components, int bits)
            {
                _data = data;
                _perRow = width * components;
                _bits = bits;
                _rowBytes = (_perRow * bits + 7) / 8;
            }

            /// <summary>The sample at <paramref name="index"/> (counted across rows), 0 past the data; 16-bit samples keep their high byte.</summary>
            internal int SampleAt(int index)
            {
                var row = index / _perRow;
                var bit = (index % _perRow) * _bits;
                var at = row * _rowBytes + bit / 8;
                if (at >= _data.Length)
                    return 0;
                if (_bits >= 8)
                    return _data[at];
                return (_data[at] >> (8 - _bits - bit % 8)) & ((1 << _bits) - 1);
            }
        }
    }
}
