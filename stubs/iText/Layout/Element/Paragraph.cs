// Replacement for the iText 7 members that the report code calls: a paragraph of text in one
// font, size, colour and alignment, drawn as an iTextSharp.LGPLv2.Core Paragraph.
using iText.IO.Font.Constants;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Layout.Properties;
using SharpElement = iTextSharp.text.Element;
using SharpFont = iTextSharp.text.Font;
using SharpParagraph = iTextSharp.text.Paragraph;

namespace iText.Layout.Element
{
    public class Paragraph
    {
        private readonly string _text;
        private PdfFont _font;
        private float _fontSize = 12;
        private Color _fontColor = DeviceRgb.BLACK;
        private TextAlignment? _textAlignment;

        public Paragraph(string text)
        {
            _text = text;
        }

        public Paragraph SetFont(PdfFont font)
        {
            _font = font;
            return this;
        }

        public Paragraph SetFontSize(float fontSize)
        {
            _fontSize = fontSize;
            return this;
        }

        public Paragraph SetFontColor(Color fontColor)
        {
            _fontColor = fontColor;
            return this;
        }

        public Paragraph SetTextAlignment(TextAlignment alignment)
        {
            _textAlignment = alignment;
            return this;
        }

        // The paragraph's own alignment wins over the one it inherits from its cell.
        internal SharpParagraph ToSharpParagraph(TextAlignment? inheritedAlignment)
        {
            PdfFont font = _font ?? PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
            SharpFont sharpFont = new SharpFont(font.BaseFont, _fontSize, SharpFont.NORMAL, _fontColor.ToBaseColor());
            SharpParagraph paragraph = new SharpParagraph(_text, sharpFont);
            switch (_textAlignment ?? inheritedAlignment ?? TextAlignment.LEFT)
            {
                case TextAlignment.CENTER:
                    paragraph.Alignment = SharpElement.ALIGN_CENTER;
                    break;
                case TextAlignment.RIGHT:
                    paragraph.Alignment = SharpElement.ALIGN_RIGHT;
                    break;
                default:
                    paragraph.Alignment = SharpElement.ALIGN_LEFT;
                    break;
            }
            return paragraph;
        }
    }
}
