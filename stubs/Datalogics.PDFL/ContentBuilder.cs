// Part of the stand-in for the Datalogics PDF Library (see README.md): writing a page's content
// stream, and the resources (standard fonts, images, opacity states) its operators name.

using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Datalogics.PDFL
{
    /// <summary>Collects the operators of a page's new content and registers what they name in its resources.</summary>
    internal sealed class ContentBuilder
    {
        // Font and opacity objects made once per PDFsharp document and shared by its pages.
        private static readonly ConditionalWeakTable<PdfDocument, Dictionary<string, PdfDictionary>> s_shared = new();

        private readonly MemoryStream _bytes = new();
        private readonly PdfPage _page;

        internal ContentBuilder(PdfPage page)
        {
            _page = page;
        }

        /// <summary>The document the page belongs to.</summary>
        internal PdfDocument Document => _page.Owner;

        /// <summary>Whether <paramref name="m"/> is the identity.</summary>
        internal static bool IsIdentity(Matrix m) => m.A == 1 && m.B == 0 && m.C == 0 && m.D == 1 && m.H == 0 && m.V == 0;

        /// <summary>The inverse of <paramref name="m"/>, or null when it has none.</summary>
        internal static Matrix? Invert(Matrix m)
        {
            var det = m.A * m.D - m.B * m.C;
            if (Math.Abs(det) < 1e-12)
                return null;
            return new Matrix(m.D / det, -m.B / det, -m.C / det, m.A / det, (m.C * m.V - m.D * m.H) / det, (m.B * m.H - m.A * m.V) / det);
        }

        /// <summary>Writes <paramref name="text"/> and a line end.</summary>
        internal void Line(string text)
        {
            _bytes.Write(Encoding.ASCII.GetBytes(text));
            _bytes.WriteByte((byte)'\n');
        }

        /// <summary>Copies <paramref name="count"/> bytes of <paramref name="data"/> from <paramref name="start"/>.</summary>
        internal void Raw(byte[] data, int start, int count)
        {
            if (count > 0)
                _bytes.Write(data, start, count);
        }

        /// <summary>Writes the operator <paramref name="op"/> <paramref name="times"/> times.</summary>
        internal void Repeat(string op, int times)
        {
            for (var i = 0; i < times; i++)
                Line(op);
        }

        /// <summary>
        /// Writes <paramref name="m"/> with the operator <paramref name="op"/> (cm or Tm), to ten
        /// places, so that a page of many elements each moved and moved back does not drift.
        /// </summary>
        internal void Matrix(Matrix m, string op)
        {
            static string Precise(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);
            Line($"{Precise(m.A)} {Precise(m.B)} {Precise(m.C)} {Precise(m.D)} {Precise(m.H)} {Precise(m.V)} {op}");
        }

        /// <summary>Concatenates <paramref name="m"/> to the transformation.</summary>
        internal void Cm(Matrix m) => Matrix(m, "cm");

        /// <summary>Sets the fill colour.</summary>
        internal void FillColor(Color color) => SetColor(color, false);

        /// <summary>Sets the stroke colour.</summary>
        internal void StrokeColor(Color color) => SetColor(color, true);

        /// <summary>Shows the encoded text.</summary>
        internal void ShowText(byte[] codes) => Line($"<{Convert.ToHexString(codes)}> Tj");

        /// <summary>The resource name of the standard Type 1 font <paramref name="baseFont"/> (no font file).</summary>
        internal string FontResource(string baseFont) => AddResource("/Font", "F", Shared("font:" + baseFont, font =>
        {
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/" + baseFont);
            if (!StandardFonts.IsSymbolic(baseFont))
                font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        }));

        /// <summary>The resource name of a graphics state that fills and strokes at <paramref name="opacity"/>.</summary>
        internal string OpacityResource(double opacity) => AddResource("/ExtGState", "GS", Shared("gs:" + ContentOperand.Format(opacity), state =>
        {
            state.Elements.SetName("/Type", "/ExtGState");
            state.Elements.SetReal("/ca", opacity);
            state.Elements.SetReal("/CA", opacity);
        }));

        /// <summary>The resource name of the image XObject <paramref name="xobject"/>.</summary>
        internal string ImageResource(PdfDictionary xobject) => AddResource("/XObject", "Im", xobject);

        /// <summary>Replaces the page's content streams with one holding what was written, Flate-compressed.</summary>
        internal void Commit()
        {
            using var packed = new MemoryStream();
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                zlib.Write(_bytes.GetBuffer(), 0, (int)_bytes.Length);
            var stream = new PdfDictionary(Document);
            stream.CreateStream(packed.ToArray());
            stream.Elements.SetName("/Filter", "/FlateDecode");
            Document.Internals.AddObject(stream);
            _page.Elements.SetReference("/Contents", stream);
        }

        private void SetColor(Color color, bool stroke) => Line(PDFL.Document.ColorOperator(color.Components, !stroke));

        /// <summary>The object <paramref name="key"/> of the document, made by <paramref name="fill"/> the first time.</summary>
        private PdfDictionary Shared(string key, Action<PdfDictionary> fill)
        {
            var objects = s_shared.GetOrCreateValue(Document);
            if (!objects.TryGetValue(key, out var obj))
            {
                obj = new PdfDictionary(Document);
                fill(obj);
                Document.Internals.AddObject(obj);
                objects[key] = obj;
            }
            return obj;
        }

        /// <summary>
        /// The name under which the page's resources hold <paramref name="obj"/> in
        /// <paramref name="category"/>, adding it under a free name when they do not yet.
        /// </summary>
        private string AddResource(string category, string prefix, PdfDictionary obj)
        {
            var resources = _page.Resources;
            var entries = resources.Elements.GetDictionary(category);
            if (entries == null)
            {
                entries = new PdfDictionary(Document);
                resources.Elements[category] = entries;
            }
            foreach (var key in entries.Elements.Keys)
            {
                if (ReferenceEquals(PDFL.Document.Resolve(entries.Elements[key]), obj))
                    return key.TrimStart('/');
            }
            var n = 1;
            while (entries.Elements.ContainsKey($"/{prefix}{n}"))
                n++;
            entries.Elements.SetReference($"/{prefix}{n}", obj);
            return prefix + n;
        }
    }
}
