// Part of the stand-in for the Datalogics PDF Library (see README.md): optical character
// recognition, handed on to Debian's tesseract. Each page is rendered with PDFtoImage, tesseract
// finds its words and their boxes (TSV output), and the words are laid over the page as invisible
// text (text render mode 3) in the standard Helvetica font, so the page looks as before and its
// text can be searched and selected.

using System.Diagnostics;
using System.Globalization;
using System.Text;
using PDFtoImage;
using PdfSharp.Pdf;
using WinAnsiEncoding = UglyToad.PdfPig.Fonts.Encodings.WinAnsiEncoding;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>Resolution the pages are rendered at for recognition.</summary>
        private const int OcrDpi = 300;

        /// <summary>Resource name of the text layer's font, chosen not to clash with a page's own.</summary>
        private const string OcrFontName = "/OcrHelvetica";

        /// <summary>
        /// Recognises the text of every page in <paramref name="languages"/> (tesseract's codes,
        /// such as "eng") and lays the words over the page as invisible text. A missing language's
        /// data or a missing tesseract throws <see cref="LibraryException"/>.
        /// </summary>
        public void AddOcrTextLayer(IReadOnlyList<string> languages)
        {
            var bytes = FileBytesForReading();
            var folder = Directory.CreateTempSubdirectory("pdfl-ocr-");
            try
            {
                PdfDictionary? font = null;
                for (var i = 0; i < _pdf.PageCount; i++)
                {
                    var png = System.IO.Path.Combine(folder.FullName, $"page{i}.png");
                    Conversion.SavePng(png, bytes, i, PasswordForReading, new RenderOptions { Dpi = OcrDpi });
                    var words = RecognizeWords(png, languages);
                    if (words.Count == 0)
                        continue;
                    font ??= NewOcrFont();
                    AddInvisibleWords(_pdf.Pages[i], font, words, PngWidth(png));
                }
            }
            finally
            {
                folder.Delete(recursive: true);
            }
            MarkChanged();
        }

        /// <summary>A word tesseract found, its box in pixels from the image's top left, with the height of its line.</summary>
        private sealed record OcrWord(string Text, double Left, double Width, double LineBottom, double LineHeight);

        /// <summary>Runs tesseract on the image and reads the words of its TSV output.</summary>
        private static List<OcrWord> RecognizeWords(string png, IReadOnlyList<string> languages)
        {
            var startInfo = new ProcessStartInfo("tesseract")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var argument in new[] { png, "stdout", "-l", string.Join("+", languages), "--dpi", OcrDpi.ToString(CultureInfo.InvariantCulture), "tsv" })
                startInfo.ArgumentList.Add(argument);
            string tsv, errors;
            int exitCode;
            try
            {
                using var process = Process.Start(startInfo)!;
                var errorText = process.StandardError.ReadToEndAsync();
                tsv = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                errors = errorText.Result;
                exitCode = process.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new LibraryException($"The OCR engine (tesseract) could not be started: {ex.Message}", LibraryException.OcrFailed, ex);
            }
            if (exitCode != 0)
                throw new LibraryException($"OCR failed for language(s) {string.Join(", ", languages)}: {errors.Trim()}", LibraryException.OcrFailed);

            // Columns: level, page, block, paragraph, line, word, left, top, width, height, confidence, text.
            // A line (level 4) comes before its words (level 5).
            var words = new List<OcrWord>();
            double lineBottom = 0, lineHeight = 0;
            foreach (var row in tsv.Split('\n').Skip(1).Select(r => r.TrimEnd('\r').Split('\t')).Where(r => r.Length >= 12))
            {
                var box = row[6..10].Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                if (row[0] == "4")
                    (lineBottom, lineHeight) = (box[1] + box[3], box[3]);
                else if (row[0] == "5" && row[11].Trim().Length > 0)
                    words.Add(new OcrWord(row[11].Trim(), box[0], box[2], lineBottom, lineHeight));
            }
            return words;
        }

        /// <summary>Adds the standard Helvetica font, in WinAnsi encoding, as an object of the document.</summary>
        private PdfDictionary NewOcrFont()
        {
            var font = new PdfDictionary(_pdf);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/Helvetica");
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            _pdf.Internals.AddObject(font);
            return font;
        }

        /// <summary>
        /// Writes the words over the page, each on its line's baseline at the line's height and
        /// stretched (Tz) to its box. The image shows the crop box as displayed, turned by the
        /// page's rotation, so image points are mapped back into the page's own space.
        /// </summary>
        private static void AddInvisibleWords(PdfPage page, PdfDictionary font, List<OcrWord> words, int imageWidth)
        {
            var box = page.Elements.ContainsKey("/CropBox") ? page.Elements.GetRectangle("/CropBox") : page.MediaBox;
            var rotation = ((page.Rotate % 360) + 360) % 360;
            var displayWidth = rotation is 90 or 270 ? box.Height : box.Width;
            var scale = displayWidth / imageWidth;
            // (x, y) in points from the displayed page's top left → the page's user space.
            Func<double, double, (double X, double Y)> toPage = rotation switch
            {
                90 => (x, y) => (box.X1 + y, box.Y1 + x),
                180 => (x, y) => (box.X2 - x, box.Y1 + y),
                270 => (x, y) => (box.X2 - y, box.Y2 - x),
                _ => (x, y) => (box.X1 + x, box.Y2 - y)
            };
            var origin = toPage(0, 0);
            var right = toPage(1, 0);
            var up = toPage(0, -1);
            var (a, b, c, d) = (right.X - origin.X, right.Y - origin.Y, up.X - origin.X, up.Y - origin.Y);

            var metrics = Standard14.GetAdobeFontMetrics(Standard14Font.Helvetica).CharacterMetrics;
            var text = new StringBuilder("BT 3 Tr\n");
            foreach (var word in words)
            {
                var codes = WinAnsi.GetBytes(word.Text);
                var size = Math.Max(1, word.LineHeight * scale);
                var naturalWidth = codes.Sum(code => metrics.TryGetValue(WinAnsiEncoding.Instance.GetName(code), out var m) ? m.Width.X : 500) / 1000 * size;
                var stretch = naturalWidth > 0 ? word.Width * scale / naturalWidth * 100 : 100;
                var (e, f) = toPage(word.Left * scale, word.LineBottom * scale);
                text.Append(CultureInfo.InvariantCulture, $"{OcrFontName} {size:0.##} Tf {stretch:0.##} Tz {a:0.###} {b:0.###} {c:0.###} {d:0.###} {e:0.##} {f:0.##} Tm <{Convert.ToHexString(codes)}> Tj\n");
            }
            text.Append("ET\n");

            var fonts = page.Resources.Elements.GetDictionary("/Font");
            if (fonts == null)
            {
                fonts = new PdfDictionary(page.Owner);
                page.Resources.Elements["/Font"] = fonts;
            }
            fonts.Elements.SetReference(OcrFontName, font);
            // The page's own content is wrapped in q … Q, so a graphics state it leaves behind can't move the text.
            page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("Q\n" + text));
        }

        /// <summary>Windows-1252, the WinAnsi encoding of the text layer; characters outside it become '?'.</summary>
        private static readonly Encoding WinAnsi = CreateWinAnsi();

        private static Encoding CreateWinAnsi()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
        }

        /// <summary>The width in pixels written in a PNG file's header.</summary>
        private static int PngWidth(string png)
        {
            var header = new byte[24];
            using (var file = File.OpenRead(png))
                file.ReadExactly(header);
            return System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
        }
    }
}
