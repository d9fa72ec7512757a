/*
 * Copies every page of an input PDF into a new Syncfusion document and attaches a bottom page
 * template that carries the given text in blue 12-point Helvetica. It then returns the saved
 * bytes. The caller chooses where the text sits inside the footer by mapping the left margin, the
 * bottom margin and the font size to an x,y point.
 */
using TELTATRO.DocumentApprover.Core.Services;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class PDFService : IPDFService
    {
        public byte[] AddPDFFooter(byte[] pdfData, string text, Func<(float leftMargin, float bottomMargin, float fontSize), (float x, float y)> getTextPositionWithinFooterBounds)
        {
            using (PdfLoadedDocument document = new(pdfData))
            {
                // An empty document is rejected because the footer width is taken from the first
                // page.
                if (document.PageCount == 0)
                    throw new Exception("PDF does not have any page");

                using PdfDocument finalDoc = new PdfDocument();
                // The pages are appended into a new document so that the bottom template set below
                // belongs to that document.
                finalDoc.Append(document);

                PdfMargins? margins = finalDoc.PageSettings.Margins;
                SizeF size = finalDoc.Pages[0]!.GetClientSize();
                // The footer spans the full client width and is as tall as the bottom margin of
                // the new document's page settings, not the source PDF's.
                RectangleF footerBounds = new RectangleF(0, 0, size.Width, margins.Bottom);
                PdfPageTemplateElement footer = new PdfPageTemplateElement(footerBounds);
                var standarFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12);
                var brush = new PdfSolidBrush(Color.Blue);

                PdfPageNumberField number = new PdfPageNumberField(standarFont, brush);
                PdfPageCountField count = new PdfPageCountField(standarFont, brush);
                PdfCompositeField compositeField = new PdfCompositeField(standarFont, brush, text)
                {
                    Bounds = footer.Bounds
                };

                // The font size is passed as 12, matching the font built above; the callback's
                // point is used unchanged as the draw position.
                var textPosition = getTextPositionWithinFooterBounds((margins.Left, margins.Bottom, 12));
                compositeField.Draw(footer.Graphics, new PointF(textPosition.x, textPosition.y));

                // The text is already drawn onto the footer graphics before the footer becomes the
                // bottom template.
                finalDoc.Template.Bottom = footer;

                using (var ms = new MemoryStream())
                {
                    finalDoc.Save(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
