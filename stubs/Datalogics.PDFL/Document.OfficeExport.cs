// Part of the stand-in for the Datalogics PDF Library (see README.md): the document written as a
// Word, Excel or PowerPoint file. The text of each page is read with PdfPig and grouped into
// lines; the files are written with DocumentFormat.OpenXml.

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Util;
using PigDocument = UglyToad.PdfPig.PdfDocument;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Datalogics.PDFL
{
    public partial class Document
    {
        /// <summary>Slide width and height of a 4:3 presentation, in English Metric Units.</summary>
        private const int SlideWidth = 9144000, SlideHeight = 6858000;

        /// <summary>Writes a Word document holding each page's lines as paragraphs, a page break between pages.</summary>
        public void SaveAsWord(string path)
        {
            using var word = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
            var body = new W.Body();
            var pages = PageLines();
            for (var i = 0; i < pages.Count; i++)
            {
                if (i > 0)
                    body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
                foreach (var line in pages[i])
                    body.Append(new W.Paragraph(new W.Run(new W.Text(line) { Space = SpaceProcessingModeValues.Preserve })));
            }
            word.AddMainDocumentPart().Document = new W.Document(body);
        }

        /// <summary>Writes an Excel workbook with a sheet per page ("Page 1", …), each line of the page a row.</summary>
        public void SaveAsExcel(string path)
        {
            using var excel = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
            var workbook = excel.AddWorkbookPart();
            var sheets = new S.Sheets();
            workbook.Workbook = new S.Workbook(sheets);
            var pages = PageLines();
            for (var i = 0; i < pages.Count; i++)
            {
                var rows = pages[i].Select((line, r) => new S.Row(new S.Cell(new S.InlineString(new S.Text(line)))
                {
                    CellReference = $"A{r + 1}",
                    DataType = S.CellValues.InlineString
                }) { RowIndex = (uint)(r + 1) });
                var sheetPart = workbook.AddNewPart<WorksheetPart>();
                sheetPart.Worksheet = new S.Worksheet(new S.SheetData(rows));
                sheets.Append(new S.Sheet { Id = workbook.GetIdOfPart(sheetPart), SheetId = (uint)(i + 1), Name = $"Page {i + 1}" });
            }
        }

        /// <summary>Writes a PowerPoint presentation with a slide per page, holding the page's lines in one text box.</summary>
        public void SaveAsPowerPoint(string path)
        {
            using var pptx = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
            var presentationPart = pptx.AddPresentationPart();

            // A presentation opens only with a slide master, a layout and a theme behind its slides.
            var masterPart = presentationPart.AddNewPart<SlideMasterPart>("rId1");
            var layoutPart = masterPart.AddNewPart<SlideLayoutPart>("rId1");
            layoutPart.SlideLayout = new P.SlideLayout(new P.CommonSlideData(EmptyShapeTree()));
            layoutPart.AddPart(masterPart, "rId1");
            FeedXml(masterPart.AddNewPart<ThemePart>("rId2"), ThemeXml);
            presentationPart.AddPart(masterPart.ThemePart!, "rId2");
            masterPart.SlideMaster = new P.SlideMaster(
                new P.CommonSlideData(EmptyShapeTree()),
                new P.ColorMap
                {
                    Background1 = A.ColorSchemeIndexValues.Light1, Text1 = A.ColorSchemeIndexValues.Dark1,
                    Background2 = A.ColorSchemeIndexValues.Light2, Text2 = A.ColorSchemeIndexValues.Dark2,
                    Accent1 = A.ColorSchemeIndexValues.Accent1, Accent2 = A.ColorSchemeIndexValues.Accent2,
                    Accent3 = A.ColorSchemeIndexValues.Accent3, Accent4 = A.ColorSchemeIndexValues.Accent4,
                    Accent5 = A.ColorSchemeIndexValues.Accent5, Accent6 = A.ColorSchemeIndexValues.Accent6,
                    Hyperlink = A.ColorSchemeIndexValues.Hyperlink, FollowedHyperlink = A.ColorSchemeIndexValues.FollowedHyperlink
                },
                new P.SlideLayoutIdList(new P.SlideLayoutId { Id = 2147483649U, RelationshipId = "rId1" }));

            var slideIds = new P.SlideIdList();
            var pages = PageLines();
            for (var i = 0; i < pages.Count; i++)
            {
                var slidePart = presentationPart.AddNewPart<SlidePart>($"rId{i + 3}");
                slidePart.AddPart(layoutPart, "rId1");
                var tree = EmptyShapeTree();
                // A text body holds at least one paragraph, even for a page without text.
                var text = new P.TextBody(new A.BodyProperties(new A.NormalAutoFit()), new A.ListStyle());
                text.Append(pages[i].Count == 0 ? new[] { new A.Paragraph() }
                    : pages[i].Select(line => new A.Paragraph(new A.Run(new A.RunProperties { Language = "en-US" }, new A.Text(line)))));
                tree.Append(new P.Shape(
                    new P.NonVisualShapeProperties(
                        new P.NonVisualDrawingProperties { Id = 2U, Name = $"Page {i + 1}" },
                        new P.NonVisualShapeDrawingProperties(new A.ShapeLocks { NoGrouping = true }),
                        new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(new A.Transform2D(
                        new A.Offset { X = 457200, Y = 457200 },
                        new A.Extents { Cx = SlideWidth - 914400, Cy = SlideHeight - 914400 })),
                    text));
                slidePart.Slide = new P.Slide(new P.CommonSlideData(tree));
                slideIds.Append(new P.SlideId { Id = (uint)(256 + i), RelationshipId = $"rId{i + 3}" });
            }

            presentationPart.Presentation = new P.Presentation(
                new P.SlideMasterIdList(new P.SlideMasterId { Id = 2147483648U, RelationshipId = "rId1" }),
                slideIds,
                new P.SlideSize { Cx = SlideWidth, Cy = SlideHeight },
                new P.NotesSize { Cx = SlideHeight, Cy = SlideWidth },
                new P.DefaultTextStyle());
        }

        /// <summary>
        /// The text of each page as lines, top to bottom: PdfPig's words, grouped by baseline
        /// (a word whose baseline lies within half its height of the line's joins it), each line
        /// read left to right.
        /// </summary>
        private List<List<string>> PageLines()
        {
            using var pdf = PigDocument.Open(FileBytesForReading(), new ParsingOptions { Password = PasswordForReading ?? string.Empty });
            var pages = new List<List<string>>();
            foreach (var page in pdf.GetPages())
            {
                var lines = new List<List<UglyToad.PdfPig.Content.Word>>();
                foreach (var word in DefaultWordExtractor.Instance.GetWords(PageLetters.OnPage(page)).OrderByDescending(w => w.BoundingBox.Bottom))
                {
                    var line = lines.LastOrDefault();
                    if (line != null && Math.Abs(line[0].BoundingBox.Bottom - word.BoundingBox.Bottom) <= Math.Max(1, word.BoundingBox.Height / 2))
                        line.Add(word);
                    else
                        lines.Add(new List<UglyToad.PdfPig.Content.Word> { word });
                }
                pages.Add(lines.Select(l => string.Join(" ", l.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))).ToList());
            }
            return pages;
        }

        /// <summary>The shape tree every slide, layout and master starts from: its group's own properties only.</summary>
        private static P.ShapeTree EmptyShapeTree() => new(
            new P.NonVisualGroupShapeProperties(
                new P.NonVisualDrawingProperties { Id = 1U, Name = string.Empty },
                new P.NonVisualGroupShapeDrawingProperties(),
                new P.ApplicationNonVisualDrawingProperties()),
            new P.GroupShapeProperties(new A.TransformGroup()));

        private static void FeedXml(OpenXmlPart part, string xml)
        {
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml));
            part.FeedData(stream);
        }

        /// <summary>The smallest theme a presentation needs: twelve colours, two fonts, three of each style.</summary>
        private const string ThemeXml =
            "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Office\"><a:themeElements>" +
            "<a:clrScheme name=\"Office\"><a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1>" +
            "<a:dk2><a:srgbClr val=\"1F497D\"/></a:dk2><a:lt2><a:srgbClr val=\"EEECE1\"/></a:lt2><a:accent1><a:srgbClr val=\"4F81BD\"/></a:accent1>" +
            "<a:accent2><a:srgbClr val=\"C0504D\"/></a:accent2><a:accent3><a:srgbClr val=\"9BBB59\"/></a:accent3><a:accent4><a:srgbClr val=\"8064A2\"/></a:accent4>" +
            "<a:accent5><a:srgbClr val=\"4BACC6\"/></a:accent5><a:accent6><a:srgbClr val=\"F79646\"/></a:accent6><a:hlink><a:srgbClr val=\"0000FF\"/></a:hlink>" +
            "<a:folHlink><a:srgbClr val=\"800080\"/></a:folHlink></a:clrScheme>" +
            "<a:fontScheme name=\"Office\"><a:majorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont>" +
            "<a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme>" +
            "<a:fmtScheme name=\"Office\"><a:fillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>" +
            "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:fillStyleLst><a:lnStyleLst><a:ln w=\"9525\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>" +
            "<a:ln w=\"25400\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln><a:ln w=\"38100\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln></a:lnStyleLst>" +
            "<a:effectStyleLst><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle></a:effectStyleLst>" +
            "<a:bgFillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>" +
            "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
    }
}
