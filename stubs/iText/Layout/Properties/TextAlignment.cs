// Replacement for the iText 7 members that the report code calls: text alignment inside a
// paragraph or cell, drawn through iTextSharp.LGPLv2.Core.
namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
        CENTER,
        RIGHT
    }
}
