// Replacement for the iText 7 members that the report code calls: makes a standard (not
// embedded) font through iTextSharp.LGPLv2.Core.
using iTextSharp.text.pdf;

namespace iText.Kernel.Font
{
    public static class PdfFontFactory
    {
        public static PdfFont CreateFont(string fontName)
        {
            return new PdfFont(BaseFont.CreateFont(fontName, BaseFont.CP1252, BaseFont.NOT_EMBEDDED));
        }
    }
}
