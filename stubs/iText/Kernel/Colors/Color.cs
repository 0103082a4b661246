// Replacement for the iText 7 members that the report code calls: the base colour type, turned
// into an iTextSharp.LGPLv2.Core BaseColor when drawn.
using iTextSharp.text;

namespace iText.Kernel.Colors
{
    public abstract class Color
    {
        internal abstract BaseColor ToBaseColor();
    }
}
