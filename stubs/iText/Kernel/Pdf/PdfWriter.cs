// Replacement for the iText 7 members that the report code calls: PdfWriter only carries the
// output stream; the drawing goes through iTextSharp.LGPLv2.Core.
using System.IO;

namespace iText.Kernel.Pdf
{
    public class PdfWriter
    {
        internal Stream Stream { get; }

        public PdfWriter(Stream stream)
        {
            Stream = stream;
        }
    }
}
