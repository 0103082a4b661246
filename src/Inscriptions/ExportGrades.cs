/*
 * Turns the grade rows supplied in the request into a single-sheet Excel workbook and returns its
 * bytes. The handler needs no dependencies. It rejects an empty list, writes a styled header row
 * and one row per grade, sizes the columns, then saves the workbook to memory and returns the
 * bytes.
 */
using Application.Core;
using ClosedXML.Excel;
using MediatR;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Inscriptions
{
    public class ExportGrades
    {
        // Este es el objeto que recibimos desde el Controller
        public class Command : IRequest<Result<byte[]>>
        {
            // Reutilizamos el DTO definido en GetSelectedGrades
            public List<GetSelectedGrades.StudentGradeDto> Grades { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<byte[]>>
        {
            public async Task<Result<byte[]>> Handle(Command request, CancellationToken cancellationToken)
            {
                // Validación simple
                if (request.Grades == null || request.Grades.Count == 0)
                {
                    // A null list and an empty list both fail, so a workbook is only produced when
                    // there is at least one data row.
                    return Result<byte[]>.Failure("No hay datos para exportar.");
                }

                // The workbook is disposed when this block ends, after its bytes have been copied
                // out.
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Notas_RealTime");

                    // --- CABECERA ---
                    worksheet.Cell(1, 1).Value = "DPI";
                    worksheet.Cell(1, 2).Value = "Estudiante";
                    worksheet.Cell(1, 3).Value = "Curso";
                    worksheet.Cell(1, 4).Value = "Código";
                    worksheet.Cell(1, 5).Value = "Nota Actividades";
                    worksheet.Cell(1, 6).Value = "Nota Certificación";
                    worksheet.Cell(1, 7).Value = "Nota Final";
                    worksheet.Cell(1, 8).Value = "Estado";
                    worksheet.Cell(1, 9).Value = "Fecha de Consulta";

                    // Estilo encabezado (Azul institucional)
                    var headerRange = worksheet.Range(1, 1, 1, 9);
                    // The styled range spans columns 1 to 9 of row 1, matching the nine titles
                    // above, so adding a column means widening it too.
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#084597");
                    headerRange.Style.Font.FontColor = XLColor.White;

                    // --- CUERPO (usamos los datos del objeto) ---
                    for (int i = 0; i < request.Grades.Count; i++)
                    {
                        var item = request.Grades[i];
                        // Data starts below the header, so the first grade (i = 0) goes to row 2
                        // and the tenth to row 11.
                        int row = i + 2;

                        worksheet.Cell(row, 1).Value = item.StudentDPI;
                        worksheet.Cell(row, 2).Value = item.StudentName;
                        worksheet.Cell(row, 3).Value = item.CourseName;
                        worksheet.Cell(row, 4).Value = item.CourseCode;
                        
                        // Insertamos las notas calculadas dinámicamente
                        worksheet.Cell(row, 5).Value = item.NotaActividades;
                        worksheet.Cell(row, 6).Value = item.NotaCertificacion;
                        worksheet.Cell(row, 7).Value = item.Grade; // Nota Final
                        
                        worksheet.Cell(row, 8).Value = item.Status;
                        // DateTime.Now is read again for each row, so rows written across a minute
                        // boundary can show different times, and the value is stored as formatted
                        // text rather than a date.
                        worksheet.Cell(row, 9).Value = DateTime.Now.ToString("dd/MM/yyyy HH:mm"); // Fecha actual
                    }

                    // Runs after every row is written, so each width fits the longest value in its
                    // column, header included.
                    worksheet.Columns().AdjustToContents();

                    using (var stream = new MemoryStream())
                    {
                        workbook.SaveAs(stream);
                        // ToArray copies the whole stream regardless of its position, so no rewind
                        // is needed after SaveAs.
                        return Result<byte[]>.Success(stream.ToArray());
                    }
                }
            }
        }
    }
}
