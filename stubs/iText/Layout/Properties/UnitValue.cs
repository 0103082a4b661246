// Replacement for the iText 7 members that the report code calls: a width given as a percentage,
// handed on to iTextSharp.LGPLv2.Core.
namespace iText.Layout.Properties
{
    public class UnitValue
    {
        internal float Percent { get; }

        private UnitValue(float percent)
        {
            Percent = percent;
        }

        public static UnitValue CreatePercentValue(float value)
        {
            return new UnitValue(value);
        }
    }
}
