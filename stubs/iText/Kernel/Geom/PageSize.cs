// Replacement for the iText 7 members that the report code calls: the page size, in points, that
// is handed on to iTextSharp.LGPLv2.Core.
namespace iText.Kernel.Geom
{
    public class PageSize
    {
        public static readonly PageSize LETTER = new PageSize(612, 792);

        internal float Width { get; }

        internal float Height { get; }

        private PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }
}
