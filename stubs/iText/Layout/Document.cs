// Replacement for the iText 7 members that the report code calls: the document that paragraphs
// and tables are added to, drawn through an iTextSharp.LGPLv2.Core Document and PdfWriter.
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout.Element;
using SharpDocument = iTextSharp.text.Document;
using SharpPdfWriter = iTextSharp.text.pdf.PdfWriter;
using SharpRectangle = iTextSharp.text.Rectangle;

namespace iText.Layout
{
    public class Document
    {
        private readonly SharpDocument _document;

        // immediateFlush has no effect: iTextSharp writes each page once it is full.
        public Document(PdfDocument pdfDoc, PageSize pageSize, bool immediateFlush)
        {
            _document = new SharpDocument(new SharpRectangle(pageSize.Width, pageSize.Height));
            SharpPdfWriter.GetInstance(_document, pdfDoc.Writer.Stream);
        }

        // Points, in iText 7's order; iTextSharp takes them as left, right, top, bottom.
        public void SetMargins(float top, float right, float bottom, float left)
        {
            _document.SetMargins(left, right, top, bottom);
        }

        public Document Add(Paragraph paragraph)
        {
            Open();
            _document.Add(paragraph.ToSharpParagraph(null));
            return this;
        }

        public Document Add(Table table)
        {
            Open();
            _document.Add(table.ToSharpTable());
            return this;
        }

        // Writes the rest of the PDF and closes the stream.
        public void Close()
        {
            Open();
            _document.Close();
        }

        // The document is opened on first use, so that margins set before then apply to page 1.
        private void Open()
        {
            if (!_document.IsOpen())
            {
                _document.Open();
            }
        }
    }
}
