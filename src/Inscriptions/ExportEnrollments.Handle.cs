using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using ClosedXML.Excel;

namespace Application.Inscriptions
{
    public partial class ExportEnrollments
    {
        public partial class Handler
        {
            /// <summary>
            /// Exports, as an .xlsx sheet, the enrolments that ListEnrollments finds with the same
            /// filters, all on one page, narrowed to SelectedIds when any are given.
            /// </summary>
            public async Task<Result<byte[]>> Handle(Query request, CancellationToken cancellationToken)
            {
                var listed = await new ListEnrollments.Handler(_context).Handle(new ListEnrollments.Query
                {
                    DPI = request.DPI,
                    Name = request.Name,
                    CourseId = request.CourseId,
                    CourseCode = request.CourseCode,
                    CourseName = request.CourseName,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                    InstitutionalCode = request.InstitutionalCode,
                    Page = 1,
                    Size = 0
                }, cancellationToken);

                var rows = listed.Value.List.AsEnumerable();
                if (request.SelectedIds != null && request.SelectedIds.Any())
                {
                    rows = rows.Where(x => request.SelectedIds.Contains(x.Id));
                }

                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Inscripciones");
                var headers = new[] { "DPI", "Estudiante", "Curso", "Código", "Edición", "Fecha de Inscripción", "Estado", "Código Institucional", "Institución", "Cuenta", "Saldo" };
                for (int c = 0; c < headers.Length; c++)
                {
                    worksheet.Cell(1, c + 1).Value = headers[c];
                }
                worksheet.Range(1, 1, 1, headers.Length).Style.Font.Bold = true;

                int row = 2;
                foreach (var item in rows)
                {
                    worksheet.Cell(row, 1).Value = item.StudentDPI;
                    worksheet.Cell(row, 2).Value = item.StudentName;
                    worksheet.Cell(row, 3).Value = item.CourseName;
                    worksheet.Cell(row, 4).Value = item.CourseCode;
                    worksheet.Cell(row, 5).Value = item.EditionName;
                    worksheet.Cell(row, 6).Value = item.EnrollmentDate;
                    worksheet.Cell(row, 7).Value = item.StatusText;
                    worksheet.Cell(row, 8).Value = item.InstitutionalCode;
                    worksheet.Cell(row, 9).Value = item.Institution;
                    worksheet.Cell(row, 10).Value = item.AccountNumber;
                    worksheet.Cell(row, 11).Value = item.Balance;
                    row++;
                }
                worksheet.Columns().AdjustToContents();

                using var stream = new MemoryStream();
                workbook.SaveAs(stream);
                return Result<byte[]>.Success(stream.ToArray());
            }
        }
    }
}
