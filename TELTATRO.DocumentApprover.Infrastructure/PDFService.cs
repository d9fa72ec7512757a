/*
 * Stamps a footer on every page of a PDF and returns the new PDF as bytes. The input is loaded and
 * checked for pages, then appended into a fresh document whose bottom template is applied to all
 * of its pages. The footer is sized from the first page's width and the bottom margin. It holds
 * the caller's text drawn in blue 12-point Helvetica. The caller's callback receives the left
 * margin, the bottom margin and the font size, and returns the point where the text is drawn
 * inside the footer.
 */
using TELTATRO.DocumentApprover.Core.Services;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using System;
using System.IO;

namespace TELTATRO.DocumentApprover.Infrastructure
{
    internal sealed class PDFService : IPDFService
    {
        public byte[] AddPDFFooter(byte[] pdfData, string text, Func<(float LeftMargin, float BottomMargin, float TemplateFontSize), (float X, float Y)> getTextPositionWithinFooterBounds)
        {
            using (PdfLoadedDocument loadedDocument = new PdfLoadedDocument(pdfData))
            {
                // A PDF with no pages throws a plain Exception, since the footer width below is
                // read from page 0.
                if (loadedDocument.PageCount == 0)
                {
                    throw new Exception("PDF does not have any page");
                }

                // The pages are copied into a new document so that a single document-level bottom
                // template can stamp the same footer on every appended page.
                using (PdfDocument doc = new PdfDocument())
                {
                    //Append the existing PDF file
                    doc.Append(loadedDocument);

                    //Get margins of the page
                    PdfMargins margins = doc.PageSettings.Margins;

                    //Get client size of the page to draw the header and footer
                    SizeF clientSize = doc.Pages[0].GetClientSize();

                    //Create a new Template element with the footer bounds
                    PdfPageTemplateElement footerTemplate = new PdfPageTemplateElement(new RectangleF(0f, 0f, clientSize.Width, margins.Bottom));

                    var footerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12);
                    var footerBrush = new PdfSolidBrush(Syncfusion.Drawing.Color.Blue);

                    // The composite field is given the caller's text and sized to the whole footer
                    // rectangle.
                    PdfCompositeField compositeField = new PdfCompositeField(footerFont, footerBrush, text)
                    {
                        //Set the bounds for page number field
                        Bounds = footerTemplate.Bounds
                    };

                    //Draw the field in footer graphics of page
                    var (leftMargin, bottomMargin, templateFontSize) = (margins.Left, margins.Bottom, 12f);
                    // For example, a callback that returns (LeftMargin, BottomMargin -
                    // TemplateFontSize * 2) places the text two font heights above the bottom of
                    // the footer.
                    var (x, y) = getTextPositionWithinFooterBounds((leftMargin, bottomMargin, templateFontSize));
                    var textPosition = new PointF(x: x, y: y);
                    compositeField.Draw(footerTemplate.Graphics, textPosition);

                    //Add the footer template at the bottom of the page
                    doc.Template.Bottom = footerTemplate;

                    // The stream is copied to an array before the using blocks dispose the stream
                    // and both documents, so the returned bytes stay valid.
                    using (MemoryStream outputStream = new MemoryStream())
                    {
                        //Save and close the PDF Document
                        doc.Save(outputStream);
                        return outputStream.ToArray();
                    }
                }
            }
        }
    }
}
