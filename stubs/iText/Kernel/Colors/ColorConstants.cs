// Replacement for the iText 7 members that the report code calls: the named colours it uses,
// drawn through iTextSharp.LGPLv2.Core.
namespace iText.Kernel.Colors
{
    public static class ColorConstants
    {
        public static readonly Color GRAY = new DeviceRgb(128, 128, 128);
    }
}
