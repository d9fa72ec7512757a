/*
 * Adds footer text to PDF bytes; an optional callback maps margins and font size to the text's X
 * and Y position.
 */
namespace TELTATRO.DocumentApprover.Core.Services;

public interface IPDFService
{
    byte[] AddPDFFooter(byte[] pdfData, string text, Func<(float LeftMargin, float BottomMargin, float TemplateFontSize), (float X, float Y)>? getTextPositionWithinFooterBounds);
}
