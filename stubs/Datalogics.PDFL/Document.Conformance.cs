// Part of the stand-in for the Datalogics PDF Library (see README.md): PDF/A and PDF/X
// conversion. A plain stand-in: no served package converts a document to these standards, so
// nothing is converted (fonts, colours and transparency stay as they are). The document is only
// rewritten with the conformance it was asked for: the identification in its XMP metadata
// (pdfaid:part and pdfaid:conformance, or pdfxid:GTS_PDFXVersion), an output intent (GTS_PDFA1 or
// GTS_PDFX) naming its output condition, without an ICC profile, and the PDF version the standard
// is based on.

using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>Marks the document as PDF/A of the part, conformance level and colour model named by <paramref name="type"/>.</summary>
        public void ConvertToPdfA(PDFAConvertType type)
        {
            // The names read PDFA<part><level><RGB|CMYK>, PDF/A-4 without the A: PDFA2BRGB, PDF4ERGB.
            var name = Regex.Match(type.ToString(), "^PDFA?(?<part>[1-4])(?<level>[ABUEF]?)(?<model>RGB|CMYK)$");
            var part = int.Parse(name.Groups["part"].Value);
            var level = name.Groups["level"].Value;
            var identification = $"<pdfaid:part>{part}</pdfaid:part>"
                + (level.Length > 0 ? $"<pdfaid:conformance>{level}</pdfaid:conformance>" : string.Empty)
                + (part == 4 ? "<pdfaid:rev>2020</pdfaid:rev>" : string.Empty);
            var rgb = name.Groups["model"].Value == "RGB";
            SetConformance(part switch { 1 => 14, 4 => 20, _ => 17 }, "pdfaid", "http://www.aiim.org/pdfa/ns/id/", identification,
                "/GTS_PDFA1", rgb ? "sRGB IEC61966-2.1" : "FOGRA39", rgb ? "sRGB IEC61966-2.1" : "Coated FOGRA39 (ISO 12647-2:2004)");
        }

        /// <summary>Marks the document as PDF/X of the version <paramref name="type"/>, printed to the coated FOGRA39 condition.</summary>
        public void ConvertToPdfX(PDFXConvertType type)
        {
            var (version, pdfVersion) = type switch
            {
                PDFXConvertType.X1a => ("PDF/X-1a:2003", 14),
                PDFXConvertType.X3 => ("PDF/X-3:2003", 14),
                PDFXConvertType.X6 => ("PDF/X-6", 20),
                _ => ("PDF/X-4", 16)
            };
            // Readers of the older versions look for the version in the information dictionary.
            _pdf.Info.Elements.SetString("/GTS_PDFXVersion", version);
            _pdf.Info.Elements.SetName("/Trapped", "/False");
            SetConformance(pdfVersion, "pdfxid", "http://www.npes.org/pdfx/ns/id/", $"<pdfxid:GTS_PDFXVersion>{version}</pdfxid:GTS_PDFXVersion>",
                "/GTS_PDFX", "FOGRA39", "Coated FOGRA39 (ISO 12647-2:2004)");
        }

        /// <summary>
        /// Sets the PDF version, replaces the output intents with one of subtype
        /// <paramref name="intentSubtype"/>, and sets an XMP packet holding the document's title,
        /// author and producer and the identification <paramref name="identification"/> in the
        /// schema <paramref name="prefix"/>.
        /// </summary>
        private void SetConformance(int pdfVersion, string prefix, string schema, string identification,
            string intentSubtype, string outputCondition, string conditionInfo)
        {
            _pdf.Version = pdfVersion;
            var intent = new PdfDictionary(_pdf);
            intent.Elements.SetName("/Type", "/OutputIntent");
            intent.Elements.SetName("/S", intentSubtype);
            intent.Elements.SetString("/OutputConditionIdentifier", outputCondition);
            intent.Elements.SetString("/Info", conditionInfo);
            _pdf.Internals.Catalog.Elements["/OutputIntents"] = new PdfArray(_pdf, intent);

            var xmp = new StringBuilder("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>")
                .Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">")
                .Append($"<rdf:Description rdf:about=\"\" xmlns:{prefix}=\"{schema}\">{identification}</rdf:Description>")
                .Append("<rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">")
                .Append($"<pdf:Producer>{SecurityElement.Escape(_pdf.Info.Producer)}</pdf:Producer>");
            if (!string.IsNullOrEmpty(_pdf.Info.Title))
                xmp.Append($"<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">{SecurityElement.Escape(_pdf.Info.Title)}</rdf:li></rdf:Alt></dc:title>");
            if (!string.IsNullOrEmpty(_pdf.Info.Author))
                xmp.Append($"<dc:creator><rdf:Seq><rdf:li>{SecurityElement.Escape(_pdf.Info.Author)}</rdf:li></rdf:Seq></dc:creator>");
            xmp.Append("</rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>");
            XMPMetadata = xmp.ToString();
        }
    }
}
