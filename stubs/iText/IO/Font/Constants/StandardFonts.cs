// Replacement for the iText 7 members that the report code calls: names of the standard PDF
// fonts, as iTextSharp.LGPLv2.Core knows them.
namespace iText.IO.Font.Constants
{
    public static class StandardFonts
    {
        public const string HELVETICA = "Helvetica";

        public const string HELVETICA_BOLD = "Helvetica-Bold";
    }
}
