// Replacement for the iText 7 members that the report code calls: the base border type; only
// its width is drawn, through iTextSharp.LGPLv2.Core.
namespace iText.Layout.Borders
{
    public abstract class Border
    {
        internal float Width { get; }

        internal Border(float width)
        {
            Width = width;
        }
    }
}
