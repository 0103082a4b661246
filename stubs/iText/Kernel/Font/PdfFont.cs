// Replacement for the iText 7 members that the report code calls: a font, which wraps an
// iTextSharp.LGPLv2.Core BaseFont.
using iTextSharp.text.pdf;

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal BaseFont BaseFont { get; }

        internal PdfFont(BaseFont baseFont)
        {
            BaseFont = baseFont;
        }
    }
}
