namespace TELTATRO.DocumentApprover.Core.Services;

public interface IPDFService
{
    byte[] AddPDFFooter(byte[] pdfData, string text, Func<(float, float, float),(float, float)>? getTextPositionWithinFooterBounds);
}
