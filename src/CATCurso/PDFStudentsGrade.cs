/*
 * Renders a letter-size PDF grade report for one course and returns its bytes. Handler first
 * checks that the grades view has a row for the course, then loads all its student rows by name.
 * It writes a centered title block and builds a five-column table with one row per student,
 * shading alternate rows. For each row it asks Moodle for the student's detailed grades, using the
 * same category walk as ListStudentsGrade. It closes the document before copying the stream so the
 * bytes are complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Settings;
using Domain;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Kernel.Geom;
using iText.Layout.Element;
using iText.Layout.Borders;
using iText.Kernel.Colors;
using iText.Layout.Properties;
using iText.Kernel.Font;
using iText.IO.Font.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Persistence;
using Application.ExternalServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Application.CATCurso
{
    public class PDFStudentsGrade
    {
        public class Query : IRequest<Result<byte[]>>
        {
            public int CourseId { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<byte[]>>
        {
            private readonly DataContext _context;
            private readonly DocsSettings _docsSettings;
            private readonly Moodle _moodle;

            public Handler(DataContext context, IOptions<DocsSettings> docsettings, Moodle moodle)
            {
                _context = context;
                _docsSettings = docsettings.Value;
                _moodle = moodle;
            }

            public async Task<Result<byte[]>> Handle(Query request, CancellationToken cancellationToken)
            {
                var courseInfo = await _context.VStudentsGrades
                    .Where(x => x.CourseId == request.CourseId)
                    .Select(s => new 
                    { 
                        s.CourseName, 
                        s.EditionNumber, 
                        s.AreaName,
                        s.CourseImage,
                        s.StartDate,
                        s.EndDate,
                        s.AllGrades
                    })
                    .FirstOrDefaultAsync(cancellationToken);

                // A course with no rows in the view returns null rather than a Result, so nothing
                // below runs with a null courseInfo.
                if (courseInfo == null) return null;

                // A second query on the same filter fetches the full student rows. Sorting by
                // FullName sets the order of the table rows.
                var grades = await _context.VStudentsGrades
                    .Where(x => x.CourseId == request.CourseId)
                    .OrderBy(o => o.FullName)
                    .ToListAsync(cancellationToken);

                //variables de estilo
                PdfFont plain = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
                PdfFont bold = PdfFontFactory.CreateFont(StandardFonts.HELVETICA_BOLD);
                Color headerColor = new DeviceRgb(25, 75, 150);
                Color zebraColor = new DeviceRgb(245, 245, 245);

                using MemoryStream ms = new MemoryStream();
                PdfWriter pw_pdf = new PdfWriter(ms);
                PdfDocument pdf_doc = new PdfDocument(pw_pdf);
                // The false argument turns off immediate flushing, so content is kept in memory
                // until Close.
                Document documento = new Document(pdf_doc, PageSize.LETTER, false);
                // SetMargins takes top, right, bottom and left in points, so the bottom margin is
                // the larger one here.
                documento.SetMargins(53, 53, 71, 53); // Parámetros planos PT muy consistentes en iText 7

                #region "Cabecera"

                // --- Reporte Administrativo Nativo ---

                documento.Add(new Paragraph("REPORTE ADMINISTRATIVO DE CALIFICACIONES COMPLETAS MOODLE").SetFont(bold).SetFontSize(16).SetFontColor(headerColor).SetTextAlignment(TextAlignment.CENTER));
                documento.Add(new Paragraph(courseInfo.CourseName).SetFont(bold).SetFontSize(12).SetFontColor(DeviceRgb.BLACK).SetTextAlignment(TextAlignment.CENTER));
                documento.Add(new Paragraph($"Área: {courseInfo.AreaName} | Edición: {courseInfo.EditionNumber}").SetFont(plain).SetFontSize(10).SetTextAlignment(TextAlignment.CENTER));
                documento.Add(new Paragraph("\n"));

                #endregion

                #region "Calculo de Notas"

                // Las notas generales se traen de la DB. Las detalladas se buscarán por request a Moodle
                #endregion

                #region "Tabla de Notas"

                // Define table columns: [Nombre, DPI, Actividades, Certificación, General]
                Table datos = new Table(new float[] { 28, 14, 14, 14, 14 }).SetWidth(UnitValue.CreatePercentValue(100)).SetFixedLayout();

                // Headers
                var headers = new[] { "Nombre Completo", "DPI", "Act.", "Cert.", "Final" };
                // Header cells are added in the same order as the five relative column widths 28,
                // 14, 14, 14, 14. The name column therefore takes 28/84, a third of the table
                // width, and each other column a sixth. iText repeats header cells on each new
                // page when the table spans pages.
                foreach (var h in headers)
                {
                    Cell cell = new Cell().Add(new Paragraph(h).SetFont(bold).SetFontSize(7).SetFontColor(DeviceRgb.WHITE))
                        .SetBackgroundColor(headerColor)
                        .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                        .SetVerticalAlignment(VerticalAlignment.MIDDLE)
                        .SetBorder(new iText.Layout.Borders.SolidBorder(0.5f))
                        .SetPadding(2);
                    datos.AddHeaderCell(cell);
                }

                // zebra flips after each row is colored, so the first student row is white and
                // every second row uses zebraColor.
                bool zebra = false;
                foreach (var s in grades)
                {
                    Color rowColor = zebra ? zebraColor : DeviceRgb.WHITE;
                    zebra = !zebra;

                    #region Consultando en Moodle...
                    // These start empty, so a student with no Moodle match shows blank Act. and
                    // Cert. cells, unlike the "-" default in ListStudentsGrade.
                    string actividadesNota = "";
                    string certificacionNota = "";

                    // Two Moodle calls per student run in sequence while the PDF is built, so
                    // generation time grows with class size. A failure leaves that student's
                    // detailed grades as they were set so far.
                    try 
                    {
                        var searchUserStr = await _moodle.searchUserByDpi(s.Dpi);
                        if (!string.IsNullOrEmpty(searchUserStr) && searchUserStr.Length > 2) // Evitar "[]" vacio
                        {
                            var partsArray = JsonConvert.DeserializeObject<JArray>(searchUserStr);
                            if (partsArray != null && partsArray.Count > 0)
                            {
                                // Only the first user matched by the DPI is used.
                                int userId = (int)partsArray[0]["id"];
                                
                                var detailedGrades = await _moodle.getDetailedGrades(userId, request.CourseId);
                                
                                // A body containing "exception" is treated as a Moodle error and
                                // skipped.
                                if (!string.IsNullOrEmpty(detailedGrades) && !detailedGrades.Contains("exception"))
                                {
                                    var gradesObj = JsonConvert.DeserializeObject<JObject>(detailedGrades);
                                    if (gradesObj != null && gradesObj["usergrades"] != null && gradesObj["usergrades"].HasValues)
                                    {
                                        var gradeItems = (JArray)gradesObj["usergrades"][0]["gradeitems"];

                                        // currentCategory carries between items, so module rows
                                        // inherit the last category named; only category rows
                                        // record a grade.
                                        string currentCategory = "";
                                        foreach (var item in gradeItems)
                                        {
                                            var itemName = ((string)item["itemname"] ?? (string)item["name"] ?? "").ToLower();
                                            
                                            // These are lowercased substring tests, and activity
                                            // keywords win when a name matches both groups; for
                                            // example, "tarea final" becomes ACT.
                                            if (itemName.Contains("cuestionario") || itemName.Contains("tarea") || itemName.Contains("m1") || itemName.Contains("m2") || itemName.Contains("m3") || itemName.Contains("m4") || itemName.Contains("m5") || itemName.Contains("actividad"))
                                            {
                                                currentCategory = "ACT";
                                            }
                                            else if (itemName.Contains("certific") || itemName.Contains("evaluaci") || itemName.Contains("final"))
                                            {
                                                currentCategory = "CERT";
                                            }

                                            var itemType = (string)item["itemtype"] ?? "";

                                            if (itemType == "category")
                                            {
                                                if (itemName.Contains("actividad")) currentCategory = "ACT";
                                                // This runs after the "actividad" check, so a
                                                // category naming both ends as CERT.
                                                if (itemName.Contains("certific")) currentCategory = "CERT";

                                                // Strips HTML tags; for example,
                                                // "<span>78.50</span>" gives "78.50".
                                                var formattedGrade = System.Text.RegularExpressions.Regex.Replace((string)item["gradeformatted"] ?? "", "<.*?>" , "").Trim();

                                                if (currentCategory == "ACT")
                                                {
                                                    // The first grade that is not empty, "-" or "0" is
                                                    // kept. For example, a "0" activities category
                                                    // followed by one showing "80.00" leaves "80.00".
                                                    if (actividadesNota == "" || actividadesNota == "-" || actividadesNota == "0") actividadesNota = formattedGrade;
                                                }
                                                else if (currentCategory == "CERT")
                                                {
                                                    if (certificacionNota == "" || certificacionNota == "-" || certificacionNota == "0") certificacionNota = formattedGrade;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    } 
                    catch (System.Exception ex)
                    {
                        // Errors go to the console only; the row is still written below.
                        System.Console.WriteLine($"[ADMIN PDF ERROR] No se pudo obtener nota detallada para {s.Dpi}: {ex.Message}");
                    }
                    #endregion

                    // Helper sub-method inline to save code space
                    void AddCell(string val, TextAlignment align, bool FirstColumn = false) {
                        // AddCell is declared inside the loop and captures rowColor, so each call
                        // uses the current row's shade. Each call appends one cell, and five calls
                        // per student fill exactly one table row, so the call order must match the
                        // headers.
                        Cell c = new Cell().Add(new Paragraph(val).SetFont(plain).SetFontSize(7.5f))
                            .SetTextAlignment(align)
                            .SetVerticalAlignment(VerticalAlignment.MIDDLE)
                            .SetBackgroundColor(rowColor)
                            .SetBorder(new iText.Layout.Borders.SolidBorder(0.5f))
                            .SetPadding(2);
                        if(FirstColumn) c.SetPaddingLeft(4);
                        datos.AddCell(c);
                    }
                    
                    AddCell(s.FullName ?? "", TextAlignment.LEFT, true);
                    AddCell(s.Dpi ?? "", TextAlignment.CENTER);
                    AddCell(actividadesNota, TextAlignment.CENTER);
                    AddCell(certificacionNota, TextAlignment.CENTER);
                    AddCell(Convert.ToDouble(s.Grade).ToString("N2"), TextAlignment.CENTER);
                }

                documento.Add(datos);
                #endregion

                #region "Pie de Página"

                // The footer is added after the table, so it prints once after the last row, not
                // on every page.
                documento.Add(new Paragraph("Documento generado por el Sistema CAT").SetFont(plain).SetFontSize(8).SetFontColor(ColorConstants.GRAY).SetTextAlignment(TextAlignment.RIGHT));
                
                #endregion

                // Close writes the end of the PDF and closes the stream. ToArray still works on a
                // closed MemoryStream, but reading it before Close would give incomplete bytes.
                documento.Close();
                return Result<byte[]>.Success(ms.ToArray());
            }
        }
    }
}
