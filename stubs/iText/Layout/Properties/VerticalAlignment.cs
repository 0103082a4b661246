// Replacement for the iText 7 members that the report code calls: vertical alignment of a
// cell's content, drawn through iTextSharp.LGPLv2.Core.
namespace iText.Layout.Properties
{
    public enum VerticalAlignment
    {
        TOP,
        MIDDLE,
        BOTTOM
    }
}
