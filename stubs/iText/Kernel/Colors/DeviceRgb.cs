// Replacement for the iText 7 members that the report code calls: an RGB colour (0-255 each),
// drawn as an iTextSharp.LGPLv2.Core BaseColor.
using iTextSharp.text;

namespace iText.Kernel.Colors
{
    public class DeviceRgb : Color
    {
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);

        public static readonly Color WHITE = new DeviceRgb(255, 255, 255);

        private readonly int _red;
        private readonly int _green;
        private readonly int _blue;

        public DeviceRgb(int r, int g, int b)
        {
            _red = r;
            _green = g;
            _blue = b;
        }

        internal override BaseColor ToBaseColor()
        {
            return new BaseColor(_red, _green, _blue);
        }
    }
}
