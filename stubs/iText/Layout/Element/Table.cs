// Replacement for the iText 7 members that the report code calls: a table with relative column
// widths and header cells that repeat on each page, drawn as an iTextSharp.LGPLv2.Core PdfPTable.
using System.Collections.Generic;
using iText.Layout.Properties;
using iTextSharp.text.pdf;

namespace iText.Layout.Element
{
    public class Table
    {
        private readonly float[] _columnWidths;
        private readonly List<Cell> _headerCells = new List<Cell>();
        private readonly List<Cell> _cells = new List<Cell>();
        private UnitValue _width;

        public Table(float[] columnWidths)
        {
            _columnWidths = columnWidths;
        }

        public Table SetWidth(UnitValue width)
        {
            _width = width;
            return this;
        }

        // PdfPTable always keeps the columns in the given proportions, so there is nothing to set.
        public Table SetFixedLayout()
        {
            return this;
        }

        public Table AddHeaderCell(Cell cell)
        {
            _headerCells.Add(cell);
            return this;
        }

        public Table AddCell(Cell cell)
        {
            _cells.Add(cell);
            return this;
        }

        internal PdfPTable ToSharpTable()
        {
            PdfPTable table = new PdfPTable(_columnWidths);
            if (_width != null)
            {
                table.WidthPercentage = _width.Percent;
            }
            int columns = _columnWidths.Length;
            table.HeaderRows = (_headerCells.Count + columns - 1) / columns;
            foreach (Cell cell in _headerCells)
            {
                table.AddCell(cell.ToSharpCell());
            }
            foreach (Cell cell in _cells)
            {
                table.AddCell(cell.ToSharpCell());
            }
            return table;
        }
    }
}
