/*
 * Tests the grade queries and exports against seeded editions, students and a fake Moodle service
 * reached through `F.Moodle`. `Edition` and `Student` seed the shared data. `Student` can also
 * register a Moodle user and give it the three grade items in `Items`. Tests that need a session
 * call `F.SignIn` before `F.Send`. `PdfText` pulls the shown strings out of a rendered PDF so the
 * PDF test can search them as plain text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Application.CATCurso;
using Application.Inscriptions;
using ClosedXML.Excel;
using Domain;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    public class GradesTests : BackendTest
    {
        /// <summary>
        /// Two category items and the course total, each with its own formatted grade text. The
        /// category grades use a comma and the course grade uses a dot, so the assertions show that
        /// each handler copies `gradeformatted` through unchanged rather than reformatting it.
        /// </summary>
        private const string Items =
            "[{\"itemname\":\"Actividades\",\"itemtype\":\"category\",\"gradeformatted\":\"80,00\"}," +
            "{\"itemname\":\"Evaluación de certificación\",\"itemtype\":\"category\",\"gradeformatted\":\"90,00\"}," +
            "{\"itemname\":null,\"itemtype\":\"course\",\"gradeformatted\":\"85.00\",\"graderaw\":85}]";

        public GradesTests(BackendFixture fixture) : base(fixture)
        {
        }

        private async Task<CATEdiciones> Edition()
        {
            // The edition code "26-12-01" and the trailing 3 come back in the assertions as
            // `CodigoEdicion` and as "Edición: 3" in the PDF header.
            var edition = Data.Edicion(Data.Curso("12", "Gestión Pública", new AreaFormacion { Nombre = "Administración" }), "26-12-01", 3);
            await F.Seed(edition);
            return edition;
        }

        // A student enrolled in the edition; with grades, also a Moodle user holding these grade items.
        private async Task<(AppUser User, SGPersona Persona, CATInscripciones Inscripcion)> Student(string userName, CATEdiciones edition, decimal total, bool withGrades, int estado = 1)
        {
            // Each student gets a fresh DPI, which ties together the user, the persona and the
            // Moodle grade items.
            var dpi = Data.NextDpi();
            var user = Data.User(userName, dpi);
            var persona = Data.Persona(user, dpi);
            // The enrollment's `CalificacionTotal` is the stored total that the view-based
            // handlers format. `estado` lets a test seed an enrollment the listings should skip.
            var inscripcion = new CATInscripciones { AppUserId = user.Id, CATEdicionesId = edition.Id, Estado = estado, CalificacionTotal = total, CodigoInstitucional = "CI-1" };
            await F.Seed(user, persona, inscripcion);
            if (withGrades)
            {
                // The Moodle user is created through the application's own Moodle service, so the
                // handlers can find it for this persona. Students seeded without grades have no
                // Moodle user at all.
                var moodle = F.Provider.CreateScope().ServiceProvider.GetRequiredService<Application.ExternalServices.Moodle>();
                await moodle.CreateMoodleUser(persona, "Clave.1234");
                // The grade items are registered under this DPI and edition id, so only this
                // student's report in this edition returns them.
                F.Moodle.SetGradeItems(dpi, edition.Id, JsonNode.Parse(Items).AsArray());
            }
            return (user, persona, inscripcion);
        }

        [Fact]
        public async Task Grades_lists_the_signed_in_students_totals_certification_request_and_diploma()
        {
            var edition = await Edition();
            var ana = await Student("ana", edition, 85m, true);
            // The agreement, the certification request and the diploma all share code "CI-1" and
            // this edition or its course. That match is what the handler needs to fill
            // `Certificacion`, `Solicitado` and `urlDoc` for Ana.
            await F.Seed(
                new CATConvenios { CodigoInstitucional = "CI-1", CATEdicionesId = edition.Id, Certificacion = false, Participantes = 10 },
                new CATCertificacionSolicitud { AppUserId = ana.User.Id, CATCursosId = edition.CATCursosId, CodigoInstitucional = "CI-1" },
                new CATDocumentosXEstudiantes { AppUserId = ana.User.Id, CATEdicionesId = edition.Id, UrlDoc = "diplomas/ana.pdf" });
            F.SignIn("ana");

            var result = await F.Send(new Grades.Query());

            Assert.True(result.IsSuccess, result.Error);
            var grade = Assert.Single(result.Value);
            Assert.Equal(edition.Id, grade.EdicionId);
            Assert.Equal("26-12-01", grade.CodigoEdicion);
            Assert.Equal("Gestión Pública", grade.Nombre);
            // "85.00" is the course item's `gradeformatted` text, copied as is.
            Assert.Equal("85.00", grade.Nota);
            Assert.Equal("80,00", grade.NotaActividades);
            Assert.Equal("90,00", grade.NotaCertificacion);
            // The seeded agreement has `Certificacion = false`, which the result reports as 0.
            Assert.Equal(0, grade.Certificacion);
            Assert.Equal("CI-1", grade.CodigoInstitucional);
            Assert.True(grade.Solicitado);
            Assert.Equal("diplomas/ana.pdf", grade.urlDoc);
        }

        [Fact]
        public async Task Grades_keeps_a_course_whose_detailed_report_mentions_an_error()
        {
            var edition = await Edition();
            var ana = await Student("ana", edition, 85m, true);
            // The replacement inserts an extra "mod" item, whose name contains the word "errores",
            // at the front of the array. The grade items are set again for the same DPI and
            // edition, replacing the ones `Student` registered.
            F.Moodle.SetGradeItems(ana.Persona.DPI, edition.Id, JsonNode.Parse(Items.Replace("[{", "[{\"itemname\":\"Corrección de errores\",\"itemtype\":\"mod\",\"gradeformatted\":\"65,00\"},{")).AsArray());
            F.SignIn("ana");

            var result = await F.Send(new Grades.Query());

            Assert.True(result.IsSuccess, result.Error);
            var grade = Assert.Single(result.Value);
            // The extra item changes none of the three grades, and the course is still listed.
            Assert.Equal((edition.Id, "85.00", "80,00", "90,00"), (grade.EdicionId, grade.Nota, grade.NotaActividades, grade.NotaCertificacion));
        }

        [Fact]
        public async Task Grades_is_refused_without_session_or_Moodle_user()
        {
            // Luis is enrolled but has no Moodle user.
            await Student("luis", await Edition(), 0m, false);

            // With no one signed in, the query fails before any Moodle lookup.
            Assert.False((await F.Send(new Grades.Query())).IsSuccess);
            F.SignIn("luis");
            var result = await F.Send(new Grades.Query());

            Assert.False(result.IsSuccess);
            Assert.Equal("Usuario no encontrado en Moodle", result.Error);
        }

        [Fact]
        public async Task ListStudentsGrade_reads_the_view_and_the_Moodle_totals()
        {
            var edition = await Edition();
            var ana = await Student("ana", edition, 85.5m, true);
            var luis = await Student("luis", edition, 70m, false);
            // Pedro's enrollment has `Estado` 0 and is left out of the list below, which holds
            // only Ana and Luis.
            await Student("pedro", edition, 99m, false, 0);

            var result = await F.Send(new ListStudentsGrade.Query { CourseId = edition.Id });

            Assert.True(result.IsSuccess);
            Assert.Equal(new[] { ana.Persona.DPI, luis.Persona.DPI }, result.Value.Select(s => s.Dpi));
            var first = result.Value[0];
            Assert.Equal("Ana ana", first.FullName);
            Assert.Equal(edition.Id, first.CourseId);
            // The expected text is built with `ToString("N2")` in the current culture, so the test
            // does not depend on which decimal separator the machine uses.
            Assert.Equal(85.5m.ToString("N2"), first.Grade);
            Assert.Equal(("80,00", "90,00"), (first.NotaActividades, first.NotaCertificacion));
            // A student unknown to Moodle keeps "-".
            Assert.Equal((70m.ToString("N2"), "-", "-"), (result.Value[1].Grade, result.Value[1].NotaActividades, result.Value[1].NotaCertificacion));
        }

        [Fact]
        public async Task PDFStudentsGrade_renders_the_course_students_and_grades()
        {
            var edition = await Edition();
            var ana = await Student("ana", edition, 85.5m, true);
            var luis = await Student("luis", edition, 70m, false);

            var result = await F.Send(new PDFStudentsGrade.Query { CourseId = edition.Id });

            Assert.True(result.IsSuccess);
            // The handler returns PDF bytes. `PdfText` turns them into searchable text.
            var text = PdfText(result.Value);
            Assert.Contains("Gestión Pública", text);
            Assert.Contains("Área: Administración | Edición: 3", text);
            Assert.Contains("Ana ana", text);
            Assert.Contains("Ana luis", text);
            Assert.Contains(ana.Persona.DPI, text);
            Assert.Contains(luis.Persona.DPI, text);
            Assert.Contains("80,00", text);
            Assert.Contains("90,00", text);
            Assert.Contains(85.5.ToString("N2"), text);
            Assert.Contains(70.0.ToString("N2"), text);
            // For an edition id with no rows, the handler returns null rather than a failed
            // result.
            Assert.Null(await F.Send(new PDFStudentsGrade.Query { CourseId = edition.Id + 1 }));
        }

        [Fact]
        public async Task GetSelectedGrades_reads_the_Moodle_grades_of_the_selection()
        {
            var edition = await Edition();
            var ana = await Student("ana", edition, 0m, true);
            var luis = await Student("luis", edition, 0m, false);

            var result = await F.Send(new GetSelectedGrades.Query { InscriptionIds = new List<int> { ana.Inscripcion.Id, luis.Inscripcion.Id } });

            Assert.True(result.IsSuccess);
            var first = result.Value.Single(g => g.InscriptionId == ana.Inscripcion.Id);
            Assert.Equal((ana.Persona.DPI, "Ana ana", "Gestión Pública", "12"), (first.StudentDPI, first.StudentName, first.CourseName, first.CourseCode));
            // Ana's grade "85.00" comes with status "Aprobado", and her category grades come from
            // the Moodle items.
            Assert.Equal(("85.00", "Aprobado", "80,00", "90,00"), (first.Grade, first.Status, first.NotaActividades, first.NotaCertificacion));
            var unknown = result.Value.Single(g => g.InscriptionId == luis.Inscripcion.Id);
            // Luis, who is unknown to Moodle, gets "N/A", "Pendiente" and "-" instead of failing
            // the whole selection.
            Assert.Equal(("N/A", "Pendiente", "-"), (unknown.Grade, unknown.Status, unknown.NotaActividades));
            // An empty selection is refused.
            Assert.False((await F.Send(new GetSelectedGrades.Query { InscriptionIds = new List<int>() })).IsSuccess);
        }

        [Fact]
        public async Task ExportGrades_writes_the_rows_to_an_xlsx()
        {
            var grades = new List<GetSelectedGrades.StudentGradeDto>
            {
                new GetSelectedGrades.StudentGradeDto { StudentDPI = "1234567890101", StudentName = "Ana Pérez", CourseName = "Gestión Pública", CourseCode = "12", NotaActividades = "80,00", NotaCertificacion = "90,00", Grade = "85.00", Status = "Aprobado" },
                new GetSelectedGrades.StudentGradeDto { StudentDPI = "2234567890101", StudentName = "Luis Gómez", CourseName = "Gestión Pública", CourseCode = "12", Grade = "N/A", Status = "Pendiente" }
            };

            var result = await F.Send(new ExportGrades.Command { Grades = grades });

            Assert.True(result.IsSuccess);
            using var workbook = new XLWorkbook(new MemoryStream(result.Value));
            var sheet = workbook.Worksheet("Notas_RealTime");
            // Reads the first eight cells of row r as strings, one per exported column.
            string[] Row(int r) => Enumerable.Range(1, 8).Select(c => sheet.Cell(r, c).GetString()).ToArray();
            Assert.Equal(new[] { "DPI", "Estudiante", "Curso", "Código", "Nota Actividades", "Nota Certificación", "Nota Final", "Estado" }, Row(1));
            Assert.Equal(new[] { "1234567890101", "Ana Pérez", "Gestión Pública", "12", "80,00", "90,00", "85.00", "Aprobado" }, Row(2));
            // Luis's DTO leaves both category grades unset, and the sheet writes "-" for them.
            Assert.Equal(new[] { "2234567890101", "Luis Gómez", "Gestión Pública", "12", "-", "-", "N/A", "Pendiente" }, Row(3));
            // Row 4 is empty, so only the header and the two given rows were written.
            Assert.True(sheet.Cell(4, 1).IsEmpty());
            Assert.False((await F.Send(new ExportGrades.Command { Grades = new List<GetSelectedGrades.StudentGradeDto>() })).IsSuccess);
        }

        // The text shown by the pages' Tj and TJ operators, one line per operator.
        private static string PdfText(byte[] pdf)
        {
            // Reads the PDF from memory and walks its pages one at a time.
            var reader = new iTextSharp.text.pdf.PdfReader(pdf);
            var text = new StringBuilder();
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                var parser = new iTextSharp.text.pdf.PdfContentParser(new iTextSharp.text.pdf.PrTokeniser(reader.GetPageContent(page)));
                var operands = new List<iTextSharp.text.pdf.PdfObject>();
                // `Parse` fills the list with one operator's operands followed by the operator
                // itself. It returns an empty list once the page content ends.
                while (parser.Parse(operands).Count > 0)
                {
                    // The operator is always the last element. For Tj, ' and " the string shown is
                    // the operand just before it; " also takes two spacing numbers first, so
                    // Count-2 still points at the string. For TJ, the only operand is an array of
                    // strings mixed with kerning numbers.
                    var shown = operands[operands.Count - 1].ToString() switch
                    {
                        "Tj" or "'" or "\"" => new[] { operands[operands.Count - 2] },
                        "TJ" => ((iTextSharp.text.pdf.PdfArray)operands[0]).ArrayList.ToArray(),
                        _ => new iTextSharp.text.pdf.PdfObject[0]
                    };
                    // `OfType` drops the kerning numbers and any other non-string operand.
                    foreach (var part in shown.OfType<iTextSharp.text.pdf.PdfString>())
                    {
                        // The raw string bytes are decoded as Latin-1. Accented text such as
                        // "Gestión" is matched only when the page fonts write one byte per
                        // character in that encoding.
                        text.Append(Encoding.Latin1.GetString(part.GetOriginalBytes()));
                    }
                    // A line break follows every operator, including ones that draw no text. An
                    // asserted phrase therefore has to come from a single operator's strings.
                    text.AppendLine();
                }
            }
            reader.Close();
            return text.ToString();
        }
    }
}
