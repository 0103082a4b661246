/*
 * Tests the enrollment handlers and the agreement listings on a shared seed. That seed is two
 * students, each enrolled in one of two courses in the same area, with an account balance for one
 * of them. Each test first calls `SeedEnrollments` (directly or through `SeedAgreements`), then
 * sends queries or commands through `F.Send`. It checks either the returned lists, the rows read
 * back from the database with `F.Query`, or the cells of the exported workbooks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Domain;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    public class InscriptionsTests : BackendTest
    {
        public InscriptionsTests(BackendFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Keeps the seeded personas, editions and enrollments so tests can compare ids, DPIs and
        /// names.
        /// </summary>
        private record Seeded(SGPersona Ana, SGPersona Luis, CATEdiciones Excel, CATEdiciones Word, CATInscripciones AnaExcel, CATInscripciones LuisWord);

        /// <summary>
        /// Ana enrolled in Excel (institutional code CONV-1, balance 150) in January, Luis in Word
        /// in March.
        /// </summary>
        private async Task<Seeded> SeedEnrollments()
        {
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var excel = Data.Edicion(Data.Curso("101", "Excel", area), "11-01-01-26");
            var word = Data.Edicion(Data.Curso("102", "Word", area), "11-02-01-26");
            var anaDpi = Data.NextDpi();
            var luisDpi = Data.NextDpi();
            var ana = Data.User("ana", anaDpi);
            var luis = Data.User("luis", luisDpi);
            var anaPersona = Data.Persona(ana, anaDpi);
            var luisPersona = Data.Persona(luis, luisDpi);
            // Luis's given name is changed so that the two students can be told apart by the name
            // filter.
            luisPersona.Nombres = "Luis";
            // Editions and users are saved first, so that the account and the enrollments built
            // next carry their ids.
            await F.Seed(excel, word, ana, luis, anaPersona, luisPersona);
            var account = Data.Cuenta(ana.Id, "11-01-01-26", 150m);
            // Ties Ana's account to the Excel course. The balance of 150 is what `ListEnrollments`
            // and the export report for her enrollment.
            account.CodigoTipoCuenta = excel.CATCursosId;
            // Ana's enrollment carries the code "CONV-1", institution "7" and a total of 80. These
            // drive the institutional-code filter, the by-entity listing and its "Aprobado" grade
            // text.
            var anaExcel = new CATInscripciones { AppUserId = ana.Id, CATEdicionesId = excel.Id, Activo = true, Estado = 1, CodigoInstitucional = "CONV-1", Institucion = "7", FechaInscripcion = new DateTime(2026, 1, 10), FechaCreacion = new DateTime(2026, 1, 10), CalificacionTotal = 80m };
            // Luis's enrollment has no institutional code or institution and is dated in March,
            // after Ana's January enrollment.
            var luisWord = new CATInscripciones { AppUserId = luis.Id, CATEdicionesId = word.Id, Estado = 1, FechaInscripcion = new DateTime(2026, 3, 5), FechaCreacion = new DateTime(2026, 3, 5) };
            await F.Seed(account, anaExcel, luisWord);
            return new Seeded(anaPersona, luisPersona, excel, word, anaExcel, luisWord);
        }

        [Fact]
        public async Task UpdateInstitutionalCode_sets_and_clears_the_code_and_fails_for_an_unknown_enrollment()
        {
            var s = await SeedEnrollments();

            var set = await F.Send(new Application.Inscriptions.UpdateInstitutionalCode.Command { InscriptionId = s.LuisWord.Id, InstitutionalCode = "CONV-9", Institution = "Ministerio" });
            // A blank code and an empty institution are meant to clear both fields.
            var cleared = await F.Send(new Application.Inscriptions.UpdateInstitutionalCode.Command { InscriptionId = s.AnaExcel.Id, InstitutionalCode = " ", Institution = "" });
            var unknown = await F.Send(new Application.Inscriptions.UpdateInstitutionalCode.Command { InscriptionId = 999, InstitutionalCode = "X" });

            Assert.True(set.IsSuccess);
            Assert.True(cleared.IsSuccess);
            Assert.False(unknown.IsSuccess);
            // Ordered by id, Ana's enrollment comes first, since it was saved before Luis's in the
            // same `Seed` call.
            var rows = await F.Query(db => db.CATInscripciones.OrderBy(i => i.Id).ToListAsync());
            // Both fields end up null, not blank strings.
            Assert.Equal((null, null), (rows[0].CodigoInstitucional, rows[0].Institucion));
            Assert.Equal(("CONV-9", "Ministerio"), (rows[1].CodigoInstitucional, rows[1].Institucion));
        }

        [Fact]
        public async Task ListEnrollments_applies_each_filter_and_reads_the_balance()
        {
            var s = await SeedEnrollments();

            async Task<int[]> Ids(Application.Inscriptions.ListEnrollments.Query query)
            {
                var result = await F.Send(query);
                // Reads `Value` without checking `IsSuccess`, so a failed query would throw here.
                return result.Value.List.Select(e => e.Id).ToArray();
            }

            var all = await F.Send(new Application.Inscriptions.ListEnrollments.Query());
            // With no filters, both enrollments come back, with Luis's later and newer enrollment
            // first.
            Assert.Equal(new[] { s.LuisWord.Id, s.AnaExcel.Id }, all.Value.List.Select(e => e.Id));
            var anaRow = all.Value.List.Single(e => e.Id == s.AnaExcel.Id);
            // `Balance` is the 150 from Ana's account, and her status reads "Activo".
            Assert.Equal((s.Ana.DPI, "Ana ana", 150m, "Activo"), (anaRow.StudentDPI, anaRow.StudentName, anaRow.Balance, anaRow.StatusText));
            // The first nine digits of the DPI are enough to match, so the DPI filter matches on
            // part of the number.
            Assert.Equal(new[] { s.AnaExcel.Id }, await Ids(new() { DPI = s.Ana.DPI.Substring(0, 9) }));
            // "LUIS" matches "Luis", so the name filter ignores case.
            Assert.Equal(new[] { s.LuisWord.Id }, await Ids(new() { Name = "LUIS" }));
            Assert.Equal(new[] { s.LuisWord.Id }, await Ids(new() { CourseId = s.Word.Id }));
            Assert.Equal(new[] { s.AnaExcel.Id }, await Ids(new() { CourseCode = "101" }));
            Assert.Equal(new[] { s.LuisWord.Id }, await Ids(new() { CourseName = "word" }));
            // "CONV" matches "CONV-1" as a partial code.
            Assert.Equal(new[] { s.AnaExcel.Id }, await Ids(new() { InstitutionalCode = "CONV" }));
            // A start date of March 5 keeps only Luis, whose enrollment falls on that exact day.
            Assert.Equal(new[] { s.LuisWord.Id }, await Ids(new() { StartDate = new DateTime(2026, 3, 5) }));
            // An end date of January 10 still keeps Ana's enrollment made that same day, so the
            // end date is inclusive.
            Assert.Equal(new[] { s.AnaExcel.Id }, await Ids(new() { EndDate = new DateTime(2026, 1, 10) }));
            Assert.Empty(await Ids(new() { DPI = "none" }));
        }

        [Fact]
        public async Task GetCoursesEnrolled_lists_the_signed_in_user_courses_and_fails_without_a_session()
        {
            await SeedEnrollments();

            // Without a session, the command fails.
            var none = await F.Send(new Application.Inscriptions.GetCoursesEnrolled.Command());
            F.SignIn("luis");
            var result = await F.Send(new Application.Inscriptions.GetCoursesEnrolled.Command());

            Assert.False(none.IsSuccess);
            // Only Luis's own course is listed after he signs in.
            Assert.Equal("Word", Assert.Single(result.Value).Nombre);
        }

        [Fact]
        public async Task ExportEnrollments_writes_the_filtered_or_selected_rows_to_xlsx()
        {
            var s = await SeedEnrollments();

            // The export takes the same filters as the listing. Here the lowercase course name
            // keeps only Ana's Excel enrollment.
            var filtered = await F.Send(new Application.Inscriptions.ExportEnrollments.Query { CourseName = "excel" });
            var selected = await F.Send(new Application.Inscriptions.ExportEnrollments.Query { SelectedIds = new() { s.LuisWord.Id } });
            var empty = await F.Send(new Application.Inscriptions.ExportEnrollments.Query { DPI = "none" });

            using (var book = new XLWorkbook(new MemoryStream(filtered.Value)))
            {
                var sheet = book.Worksheet("Inscripciones");
                Assert.Equal("DPI", sheet.Cell(1, 1).GetString());
                Assert.Equal(s.Ana.DPI, sheet.Cell(2, 1).GetString());
                Assert.Equal("Excel", sheet.Cell(2, 3).GetString());
                Assert.Equal("CONV-1", sheet.Cell(2, 8).GetString());
                // Column 11 is written as a number, so the balance reads back as the decimal 150.
                Assert.Equal(150m, sheet.Cell(2, 11).GetValue<decimal>());
                // The header plus one row: the filter left a single enrollment.
                Assert.Equal(2, sheet.LastRowUsed().RowNumber());
            }
            using (var book = new XLWorkbook(new MemoryStream(selected.Value)))
            {
                var sheet = book.Worksheet("Inscripciones");
                Assert.Equal(s.Luis.DPI, sheet.Cell(2, 1).GetString());
                // `SelectedIds` alone limits the export to Luis's enrollment.
                Assert.Equal(2, sheet.LastRowUsed().RowNumber());
            }
            using (var book = new XLWorkbook(new MemoryStream(empty.Value)))
            {
                // When no rows match, the sheet still holds its header row.
                Assert.Equal(1, book.Worksheet("Inscripciones").LastRowUsed().RowNumber());
            }
        }

        private async Task SeedAgreements()
        {
            var s = await SeedEnrollments();
            // The first two agreements create entities "7" and "8" through their navigation
            // property, in January and February.
            await F.Seed(new CATConvenios { Fecha = new DateTime(2026, 1, 1), CodigoInstitucional = "CONV-1", SGTEntidad = new SGTEntidad { IdEntidad = "7", Entidad = "Ministerio" }, CATEdicionesId = s.Excel.Id },
                new CATConvenios { Fecha = new DateTime(2026, 2, 1), CodigoInstitucional = "CONV-2", SGTEntidad = new SGTEntidad { IdEntidad = "8", Entidad = "Municipio" }, CATEdicionesId = s.Word.Id });
            // The March agreement is saved in a separate call and points at the already-saved
            // entity "7" by key.
            await F.Seed(new CATConvenios { Fecha = new DateTime(2026, 3, 1), CodigoInstitucional = "CONV-3", SGTEntidadIdEntidad = "7", CATEdicionesId = s.Word.Id });
        }

        [Fact]
        public async Task Convenios_List_pages_the_agreements_newest_first()
        {
            await SeedAgreements();

            var page = await F.Send(new Application.CAT_Convenios.List.Query { Page = 1, Size = 2 });

            // Three agreements in pages of two give 2 pages.
            Assert.Equal(2, page.Value.TotalPages);
            // The page is sorted by `Fecha`, newest first: March's CONV-3, then February's CONV-2.
            Assert.Equal(new[] { "CONV-3", "CONV-2" }, page.Value.Records.Select(c => c.CodigoInstitucional));
            // The edition and its course are loaded with each record.
            Assert.Equal("Word", page.Value.Records[0].CATEdiciones.CATCursos.Nombre);
        }

        [Fact]
        public async Task Convenios_ListByEntity_pages_the_entity_agreements_and_is_empty_for_another()
        {
            await SeedAgreements();

            var byEntity = await F.Send(new Application.CAT_Convenios.ListByEntity.Query { Id = 7 });
            var noEntity = await F.Send(new Application.CAT_Convenios.ListByEntity.Query { Id = 9 });

            // Entity 7 owns CONV-1 and CONV-3, again newest first.
            Assert.Equal(new[] { "CONV-3", "CONV-1" }, byEntity.Value.Records.Select(c => c.CodigoInstitucional));
            // CONV-1's entity navigation is loaded and shows the name seeded with it.
            Assert.Equal("Ministerio", byEntity.Value.Records[1].SGTEntidad.Entidad);
            Assert.Empty(noEntity.Value.Records);
            // An entity with no agreements gives an empty page and 0 total pages, not a failure.
            Assert.Equal(0, noEntity.Value.TotalPages);
        }

        [Fact]
        public async Task Convenios_ListEnrollByEntity_lists_the_entity_students_still_in_course()
        {
            var s = await SeedEnrollments();

            // No agreements are seeded here. Entity 7 matches Ana's enrollment through its
            // institution "7", and Luis's enrollment has no institution.
            var result = await F.Send(new Application.CAT_Convenios.ListEnrollByEntity.Query { Id = 7 });
            var other = await F.Send(new Application.CAT_Convenios.ListEnrollByEntity.Query { Id = 8 });

            var row = Assert.Single(result.Value.Records);
            // Ana's total of 80 is shown as "Aprobado". The account column comes from her account
            // code and the username from her user.
            Assert.Equal((s.Ana.DPI, "Excel", "Aprobado", "CONV-1", "11-01-01-26", "ana"), (row.dpi, row.curso, row.nota, row.codigoInstitucional, row.cuenta, row.username));
            Assert.Empty(other.Value.Records);

            // Setting every enrollment's `Estado` to 2 removes Ana from the by-entity list that
            // follows.
            await F.Query(db => db.CATInscripciones.ExecuteUpdateAsync(u => u.SetProperty(i => i.Estado, 2)));
            var passed = await F.Send(new Application.CAT_Convenios.ListEnrollByEntity.Query { Id = 7 });
            Assert.Empty(passed.Value.Records);
        }
    }
}
