/*
 * Exercises the diploma handlers end to end. Each test seeds rows through the fixture F, sends a
 * MediatR request with F.Send, then checks the result and what ended up in the database, the
 * static files folder or the mail folder. SeedDiplomas provides two pending diplomas (Imp 1) and
 * one already notified (Imp 2), which the listing, counting and id queries filter. The
 * notification tests read the .eml files written under F.ContentRoot/mail. The import tests build
 * a zip and an .xlsx list in memory with Data and the Columns and Row layout.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    public class DiplomasTests : BackendTest
    {
        public DiplomasTests(BackendFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// The 26 header cells of a diploma list, in the order the import reads them; dropping one
        /// is how the column-count check is exercised.
        /// </summary>
        private static readonly string[] Columns = { "dpi", "name", "date", "codigo", "namecur", "nota", "cuc", "acta", "link_qr", "diploma", "duracion", "horas", "mail",
            "dip_registro", "tipo_pago", "status_pago", "portafolio", "obser", "tipo", "cod_generar", "estado", "link_archivo", "ver", "statuss", "imp", "age" };

        /// <summary>
        /// Imp defaults to 1, the pending state the counting and id tests look for; the file link
        /// follows the registro, as Degrees/D-1.pdf for D-1.
        /// </summary>
        private static Degree Diploma(string dpi, string name, string codigo, string course, string registro, string mail = null, int imp = 1)
        {
            return new Degree { Dpi = dpi, Name = name, Codigo = codigo, NameCur = course, Dip_registro = registro, Mail = mail, Imp = imp, Nota = 90, Date = "2026-01-10", Link_archivo = "Degrees/" + registro + ".pdf" };
        }

        /// <summary>
        /// Ana's Excel diploma pending, Luis's Word diploma pending, Ana's notified Word diploma.
        /// </summary>
        private async Task<(Degree AnaExcel, Degree LuisWord, Degree AnaWord)> SeedDiplomas()
        {
            // Seeded in this order, so ids ascend AnaExcel, LuisWord, AnaWord; the newest-first
            // listing test relies on that.
            var anaExcel = Diploma("1111", "Ana Lopez", "11-01-01-26", "Excel", "D-1");
            var luisWord = Diploma("2222", "Luis Perez", "11-02-01-26", "Word", "D-2");
            // AnaWord has Imp 2, so it is listed but never counted or returned as pending.
            var anaWord = Diploma("1111", "Ana Lopez", "11-02-01-26", "Word", "D-3", imp: 2);
            await F.Seed(anaExcel, luisWord, anaWord);
            return (anaExcel, luisWord, anaWord);
        }

        private static object[] Row(string dpi, string registro, object nota)
        {
            // Values follow Columns one to one: nota is the sixth cell, horas the twelfth (40),
            // dip_registro the fourteenth and age the last (30); nota is an object so a row can
            // carry text where a number is expected.
            return new object[] { dpi, "Ana Lopez", "2026-01-10", "11-01-01-26", "Excel", nota, "CUC", "A-1", "qr", "dip", "40h", 40, "ana@example.org",
                registro, 1, 1, "", "", "V", "G", 1, "Degrees/" + registro + ".pdf", 0, "OK", 1, 30 };
        }

        [Fact]
        public async Task ListDiplomas_pages_every_diploma_newest_first_with_filters()
        {
            var d = await SeedDiplomas();

            // With 3 diplomas and a page size of 2, the first page holds the two newest and
            // TotalPages is 2.
            var page = await F.Send(new Application.CAT.CATDiplomas.ListDiplomas.Query { PageSize = 2 });
            // Dpi 11 matches Ana's 1111 but not Luis's 2222, and NameCur Word then leaves only
            // AnaWord, whose Imp 2 shows the listing does not filter on the pending state.
            var filtered = await F.Send(new Application.CAT.CATDiplomas.ListDiplomas.Query { Dpi = "11", NameCur = "Word" });

            Assert.Equal((3, 2), (page.Value.TotalRecords, page.Value.TotalPages));
            Assert.Equal(new[] { d.AnaWord.Id, d.LuisWord.Id }, page.Value.Records.Select(x => x.Id));
            var only = Assert.Single(filtered.Value.Records);
            Assert.Equal((d.AnaWord.Id, 2), (only.Id, only.Imp));
        }

        [Fact]
        public async Task CountPendingDiplomas_counts_the_filtered_diplomas_with_Imp_1()
        {
            await SeedDiplomas();

            // Expected counts: both pending diplomas, then only AnaExcel because AnaWord is not
            // pending, then none for a code no diploma has.
            var all = await F.Send(new Application.CAT.CATDiplomas.CountPendingDiplomas.Query());
            var ana = await F.Send(new Application.CAT.CATDiplomas.CountPendingDiplomas.Query { Name = "Ana" });
            var none = await F.Send(new Application.CAT.CATDiplomas.CountPendingDiplomas.Query { Codigo = "99" });

            Assert.Equal((2, 1, 0), (all.Value, ana.Value, none.Value));
        }

        [Fact]
        public async Task GetPendingIds_returns_the_ids_of_the_filtered_pending_diplomas()
        {
            var d = await SeedDiplomas();

            var all = await F.Send(new Application.CAT.CATDiplomas.GetPendingIds.Query());
            var word = await F.Send(new Application.CAT.CATDiplomas.GetPendingIds.Query { NameCur = "Word" });

            // Sorted before comparing, because only the set of ids is checked, not the order the
            // handler returns them in.
            Assert.Equal(new[] { d.AnaExcel.Id, d.LuisWord.Id }, all.Value.OrderBy(x => x));
            Assert.Equal(new[] { d.LuisWord.Id }, word.Value);
        }

        [Fact]
        public async Task SendNotifications_mails_the_selected_diplomas_and_counts_one_without_address_as_failed()
        {
            // A unique address lets the test pick its own mail among .eml files that other tests
            // leave in the same folder.
            var address = "ana-" + Guid.NewGuid().ToString("N") + "@example.org";
            var noMail = Diploma("1111", "Sin Correo", "11-01-01-26", "Excel", "D-9");
            var mailed = Diploma("1111", "Ana Lopez", "11-01-01-26", "Excel", "D-10", address);
            var other = Diploma("2222", "Luis Perez", "11-02-01-26", "Word", "D-11", "luis@example.org");
            await F.Seed(noMail, mailed, other);

            // Only noMail and mailed are selected, so other must keep Imp 1.
            var result = await F.Send(new Application.CAT.CATDiplomas.SendNotifications.Command { DiplomaIds = new() { noMail.Id, mailed.Id } });
            // Resends the diploma the first command has just notified; the test expects this
            // second send not to succeed.
            var nothing = await F.Send(new Application.CAT.CATDiplomas.SendNotifications.Command { DiplomaIds = new() { mailed.Id } });

            // noMail has no address and counts as failed with an Email no disponible error, while
            // mailed goes out; by id the Imp values become 1, 2, 1, so only the sent diploma moves
            // to 2.
            Assert.Equal((1, 1), (result.Value.TotalSent, result.Value.TotalFailed));
            Assert.Contains("Email no disponible", Assert.Single(result.Value.Errors));
            var imps = await F.Query(db => db.Diplomas_back.OrderBy(x => x.Id).Select(x => x.Imp).ToListAsync());
            Assert.Equal(new[] { 1, 2, 1 }, imps);
            var mail = Directory.GetFiles(Path.Combine(F.ContentRoot, "mail"), "*.eml").Select(File.ReadAllText).Single(m => m.Contains(address));
            // The text after the first blank line is the message body, base64 of UTF-8, and it
            // holds the greeting with the name and the registro.
            var body = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\r\n\r\n")).Trim()));
            Assert.Contains("Estimado/a Ana Lopez", body);
            Assert.Contains("Número de registro: D-10", body);
            Assert.False(nothing.IsSuccess);
        }

        [Fact]
        public async Task SendNotifications_stops_when_cancelled_and_keeps_the_mails_already_sent()
        {
            await F.Seed(Diploma("1111", "Ana Lopez", "11-01-01-26", "Excel", "D-10", "ana@example.org"), Diploma("2222", "Luis Perez", "11-02-01-26", "Word", "D-11", "luis@example.org"));
            // The mediator is taken from a new scope so the test can hand Send its own
            // cancellation token.
            using var scope = F.Provider.CreateScope();
            // The token fires after 1500 ms; the asserts expect exactly one of the two mails to go
            // out before then.
            using var cancel = new CancellationTokenSource(1500);

            var result = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(new Application.CAT.CATDiplomas.SendNotifications.Command { SendToAll = true }, cancel.Token);

            // The mail already sent is kept: one diploma is at Imp 2, the other stays pending at
            // 1, and nothing is counted as failed.
            Assert.Equal((1, 0), (result.Value.TotalSent, result.Value.TotalFailed));
            Assert.Equal(new[] { 1, 2 }, await F.Query(db => db.Diplomas_back.Select(x => x.Imp).OrderBy(x => x).ToListAsync()));
        }

        [Fact]
        public async Task DegreesByUser_flags_which_diplomas_can_be_downloaded()
        {
            var dpi = Data.NextDpi();
            var user = Data.User("ana", dpi);
            var area = new AreaFormacion { Nombre = "Finanzas" };
            var edition = Data.Edicion(Data.Curso("101", "Excel", area), "11-01-01-26");
            // Ana has accounts for 11-01-01-26 with 0 owed and 11-02-01-26 with 50 owed, and none
            // for 11-03-01-26; D-4 belongs to another DPI and must not be returned.
            await F.Seed(user, Data.Persona(user, dpi), edition, Data.Cuenta(user.Id, "11-01-01-26", 0m), Data.Cuenta(user.Id, "11-02-01-26", 50m),
                Diploma(dpi, "Ana", "11-01-01-26", "Excel", "D-1"), Diploma(dpi, "Ana", "11-02-01-26", "Word", "D-2"), Diploma(dpi, "Ana", "11-03-01-26", "Access", "D-3"),
                Diploma("2222", "Luis", "11-03-01-26", "Access", "D-4"));
            // The inscription ties Ana to the 11-01-01-26 edition under agreement CONV-1, the only
            // seeded difference between D-1 and D-3.
            await F.Seed(new CATInscripciones { AppUserId = user.Id, CATEdicionesId = edition.Id, CodigoInstitucional = "CONV-1" },
                new CATConvenios { CodigoInstitucional = "CONV-1", CATEdicionesId = edition.Id, EstadoConvenio = 1, SGTEntidad = new SGTEntidad { IdEntidad = "7" } });

            // CUI carries the user's id, not the DPI.
            var result = await F.Send(new Application.CAT.CATDocumentos.DegreesByUser.Query { CUI = user.Id });
            var unknown = await F.Send(new Application.CAT.CATDocumentos.DegreesByUser.Query { CUI = "nobody" });

            var flags = result.Value.OrderBy(x => x.Dip_registro).Select(x => (x.Dip_registro, x.SaldoPendiente, x.PuedeDescargar));
            // D-1 owes nothing yet cannot be downloaded, D-2 is blocked with 50 owed, and D-3,
            // with no account, is reported as 0 owed and downloadable.
            Assert.Equal(new[] { ("D-1", 0m, false), ("D-2", 50m, false), ("D-3", 0m, true) }, flags);
            Assert.False(unknown.IsSuccess);
        }

        [Fact]
        public async Task CertificationRequest_Create_charges_the_account_and_List_returns_it()
        {
            var user = Data.User("ana");
            var area = new AreaFormacion { Nombre = "Finanzas" };
            // The 186 edition's account already exists with 10 owed; the 102 edition has none, so
            // Create must open one.
            var special = Data.Edicion(Data.Curso("186", "Excel", area), "11-86-01-26");
            var regular = Data.Edicion(Data.Curso("102", "Word", area), "11-02-01-26");
            // Type 23 is the transaction code both expected charges carry.
            await F.Seed(user, special, regular, Data.Cuenta(user.Id, "11-86-01-26", 10m), new CCTTiposDeTransaccion { CodigoTipoTransaccion = 23, Operacion = "1" });

            // Sent before SignIn, so it runs without a session and must fail.
            var none = await F.Send(new Application.CAT.CATCertificacionSolicitud.Create.Command { EdicionId = special.Id });
            F.SignIn("ana");
            var first = await F.Send(new Application.CAT.CATCertificacionSolicitud.Create.Command { EdicionId = special.Id, CodigoInstitucional = "CONV-1" });
            var second = await F.Send(new Application.CAT.CATCertificacionSolicitud.Create.Command { EdicionId = regular.Id });
            // A second request for the same edition is refused.
            var repeat = await F.Send(new Application.CAT.CATCertificacionSolicitud.Create.Command { EdicionId = special.Id, CodigoInstitucional = "CONV-1" });
            var unknown = await F.Send(new Application.CAT.CATCertificacionSolicitud.Create.Command { EdicionId = 999 });
            var list = await F.Send(new Application.CAT.CATCertificacionSolicitud.List.Query());

            Assert.False(none.IsSuccess);
            Assert.True(first.IsSuccess);
            Assert.True(second.IsSuccess);
            Assert.False(repeat.IsSuccess);
            Assert.False(unknown.IsSuccess);
            var balances = await F.Query(db => db.CCTCuenta.OrderBy(c => c.Cuenta).Select(c => c.SaldoActual).ToListAsync());
            // Ordered by account code, 11-02-01-26 comes first: the new account holds its 200
            // charge, and the existing one grows from 10 by 100 to 110.
            Assert.Equal(new[] { 200m, 110m }, balances);
            var charges = await F.Query(db => db.CCTMovimiento.OrderBy(m => m.Valor).ToListAsync());
            Assert.Equal(new[] { (23, 100m, "11-86-01-26"), (23, 200m, "11-02-01-26") }, charges.Select(m => (m.CodigoTipoTransaccion, m.Valor, m.Cuenta)));
            // List returns both requests with their course and user loaded.
            Assert.Equal(new[] { ("Excel", "ana"), ("Word", "ana") }, list.Value.OrderBy(x => x.CATCursos.Nombre).Select(x => (x.CATCursos.Nombre, x.AppUser.UserName)));
        }

        [Fact]
        public async Task AttachDegrees_unpacks_the_zip_and_stores_the_new_rows()
        {
            await F.Seed(Diploma("1111", "Ana Lopez", "11-01-01-26", "Excel", "D-1"));
            using var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing
            // completes the zip before ToArray reads it.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var entry = archive.CreateEntry("lote1/D-2.pdf").Open()) entry.Write(new byte[] { 7, 7 });
                // An entry whose path climbs above the archive root; the test checks that nothing
                // lands at staticfiles/fuera.pdf.
                using (var entry = archive.CreateEntry("../fuera.pdf").Open()) entry.Write(new byte[] { 1 });
            }
            // D-1 repeats the seeded diploma, D-2 is new and D-3 has a non-numeric nota; only D-2
            // is expected to be added.
            var list = Data.Xlsx(Columns, Row("1111", "D-1", 90), Row("3333", "D-2", 85), Row("4444", "D-3", "no numerica"));

            var result = await F.Send(new Application.ImportData.AttachDegrees.Command { Files = Data.File(zip.ToArray(), "lote.zip"), ListFiles = Data.File(list, "lista.xlsx") });

            Assert.True(result.IsSuccess);
            var degrees = Path.Combine(F.ContentRoot, "staticfiles", "Degrees");
            // Entries keep their folders under staticfiles/Degrees, so lote1/D-2.pdf lands in a
            // lote1 subfolder with its two bytes.
            Assert.Equal(new byte[] { 7, 7 }, File.ReadAllBytes(Path.Combine(degrees, "lote1", "D-2.pdf")));
            Assert.False(File.Exists(Path.Combine(F.ContentRoot, "staticfiles", "fuera.pdf")));
            var stored = await F.Query(db => db.Diplomas_back.OrderBy(x => x.Id).ToListAsync());
            Assert.Equal(new[] { "D-1", "D-2" }, stored.Select(x => x.Dip_registro));
            // The stored row takes dpi, nota, horas, link_archivo and age from the list row built
            // by Row.
            Assert.Equal(("3333", 85, 40, "Degrees/D-2.pdf", 30), (stored[1].Dpi, stored[1].Nota, stored[1].Horas, stored[1].Link_archivo, stored[1].Age));
        }

        [Fact]
        public async Task AttachDegrees_refuses_missing_files_wrong_formats_and_a_wrong_column_count()
        {
            // One byte under a .zip name, paired with a .csv list in the wrong-format case.
            var zip = Data.File(new byte[] { 1 }, "lote.zip");
            var list = Data.File(Data.Xlsx(Columns, Row("1111", "D-1", 90)), "lista.xlsx");
            // Drops the first header cell and the first value, leaving 25 columns.
            var shortList = Data.File(Data.Xlsx(Columns.Skip(1).ToArray(), Row("1111", "D-1", 90).Skip(1).ToArray()), "lista.xlsx");
            var emptyZip = new MemoryStream();
            // Creating and disposing an archive writes an empty but well-formed zip, so in that
            // case the column count is what fails.
            new ZipArchive(emptyZip, ZipArchiveMode.Create, true).Dispose();

            // No zip is given at all.
            var missing = await F.Send(new Application.ImportData.AttachDegrees.Command { ListFiles = list });
            var wrongFormat = await F.Send(new Application.ImportData.AttachDegrees.Command { Files = zip, ListFiles = Data.File(new byte[] { 1 }, "lista.csv") });
            var wrongColumns = await F.Send(new Application.ImportData.AttachDegrees.Command { Files = Data.File(emptyZip.ToArray(), "lote.zip"), ListFiles = shortList });

            Assert.False(missing.IsSuccess);
            Assert.False(wrongFormat.IsSuccess);
            Assert.False(wrongColumns.IsSuccess);
            // None of the refused calls stores a diploma.
            Assert.Equal(0, await F.Query(db => db.Diplomas_back.CountAsync()));
        }
    }
}
