// Replacement for the iText 7 members that the report code calls: a solid border of the given
// width in points, drawn through iTextSharp.LGPLv2.Core.
namespace iText.Layout.Borders
{
    public class SolidBorder : Border
    {
        public SolidBorder(float width)
            : base(width)
        {
        }
    }
}
