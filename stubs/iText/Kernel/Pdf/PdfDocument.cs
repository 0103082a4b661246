// Replacement for the iText 7 members that the report code calls: PdfDocument only carries the
// writer; the drawing goes through iTextSharp.LGPLv2.Core.
namespace iText.Kernel.Pdf
{
    public class PdfDocument
    {
        internal PdfWriter Writer { get; }

        public PdfDocument(PdfWriter writer)
        {
            Writer = writer;
        }
    }
}
