// Replacement for the iText 7 members that the report code calls: horizontal alignment of a
// cell's content, drawn through iTextSharp.LGPLv2.Core.
namespace iText.Layout.Properties
{
    public enum HorizontalAlignment
    {
        LEFT,
        CENTER,
        RIGHT
    }
}
