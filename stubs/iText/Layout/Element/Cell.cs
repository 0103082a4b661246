// Replacement for the iText 7 members that the report code calls: a table cell holding
// paragraphs, drawn as an iTextSharp.LGPLv2.Core PdfPCell.
using System.Collections.Generic;
using iText.Kernel.Colors;
using iText.Layout.Borders;
using iText.Layout.Properties;
using iTextSharp.text.pdf;
using SharpElement = iTextSharp.text.Element;

namespace iText.Layout.Element
{
    public class Cell
    {
        private readonly List<Paragraph> _paragraphs = new List<Paragraph>();
        private Color _backgroundColor;
        private HorizontalAlignment? _horizontalAlignment;
        private VerticalAlignment? _verticalAlignment;
        private TextAlignment? _textAlignment;
        private Border _border;
        private float _paddingTop = 2;
        private float _paddingRight = 2;
        private float _paddingBottom = 2;
        private float _paddingLeft = 2;

        public Cell Add(Paragraph paragraph)
        {
            _paragraphs.Add(paragraph);
            return this;
        }

        public Cell SetBackgroundColor(Color color)
        {
            _backgroundColor = color;
            return this;
        }

        public Cell SetHorizontalAlignment(HorizontalAlignment alignment)
        {
            _horizontalAlignment = alignment;
            return this;
        }

        public Cell SetVerticalAlignment(VerticalAlignment alignment)
        {
            _verticalAlignment = alignment;
            return this;
        }

        public Cell SetTextAlignment(TextAlignment alignment)
        {
            _textAlignment = alignment;
            return this;
        }

        public Cell SetBorder(Border border)
        {
            _border = border;
            return this;
        }

        public Cell SetPadding(float padding)
        {
            _paddingTop = padding;
            _paddingRight = padding;
            _paddingBottom = padding;
            _paddingLeft = padding;
            return this;
        }

        public Cell SetPaddingLeft(float padding)
        {
            _paddingLeft = padding;
            return this;
        }

        // The paragraphs take the cell's text alignment or, failing that, its horizontal
        // alignment.
        internal PdfPCell ToSharpCell()
        {
            PdfPCell cell = new PdfPCell();
            TextAlignment? alignment = _textAlignment;
            if (alignment == null && _horizontalAlignment == HorizontalAlignment.LEFT)
            {
                alignment = TextAlignment.LEFT;
            }
            else if (alignment == null && _horizontalAlignment == HorizontalAlignment.CENTER)
            {
                alignment = TextAlignment.CENTER;
            }
            else if (alignment == null && _horizontalAlignment == HorizontalAlignment.RIGHT)
            {
                alignment = TextAlignment.RIGHT;
            }
            foreach (Paragraph paragraph in _paragraphs)
            {
                cell.AddElement(paragraph.ToSharpParagraph(alignment));
            }
            if (_backgroundColor != null)
            {
                cell.BackgroundColor = _backgroundColor.ToBaseColor();
            }
            switch (_verticalAlignment ?? VerticalAlignment.TOP)
            {
                case VerticalAlignment.MIDDLE:
                    cell.VerticalAlignment = SharpElement.ALIGN_MIDDLE;
                    break;
                case VerticalAlignment.BOTTOM:
                    cell.VerticalAlignment = SharpElement.ALIGN_BOTTOM;
                    break;
                default:
                    cell.VerticalAlignment = SharpElement.ALIGN_TOP;
                    break;
            }
            // Only the border's width is passed on, to all four sides. A null border leaves the
            // PdfPCell's own default border, whereas iText 7 draws no border for null
            // (Border.NO_BORDER).
            if (_border != null)
            {
                cell.BorderWidth = _border.Width;
            }
            cell.PaddingTop = _paddingTop;
            cell.PaddingRight = _paddingRight;
            cell.PaddingBottom = _paddingBottom;
            cell.PaddingLeft = _paddingLeft;
            return cell;
        }
    }
}
