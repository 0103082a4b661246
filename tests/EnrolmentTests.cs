/*
 * Covers the enrolment flow up to Moodle: approving or rejecting a pre-inscription, opening the
 * fee account and its movement, syncing an approved inscription to Moodle and mailing the student.
 * It also covers approving certification requests and importing an agreement's Excel list of
 * people. Helpers seed an edition with course 12, account code 26-12-01 and five seats taken, a
 * signed-in staff user, and students with new DPIs. Results are checked in the database, in the
 * Moodle state exposed by F.Moodle, and in the .eml files under F.ContentRoot/mail, which NewMail
 * compares against a list taken before the call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Application.DTOs;
using Domain;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    public class EnrolmentTests : BackendTest
    {
        public EnrolmentTests(BackendFixture fixture) : base(fixture)
        {
        }

        private async Task<CATEdiciones> Edition(string aprobadoPor = null)
        {
            // Course code 12 and account code 26-12-01 are the values the account and movement
            // asserts expect back.
            var edition = Data.Edicion(Data.Curso("12", "Gestión Pública", new AreaFormacion { Nombre = "Administración" }), "26-12-01");
            edition.AprobadoPor = aprobadoPor;
            // CupoActual starts at 5 so the tests can see it drop to 4 on a rejection and rise to
            // 6 on an import.
            edition.CupoActual = 5;
            await F.Seed(edition);
            return edition;
        }

        // A signed-in staff user.
        private async Task<AppUser> Staff(string userName)
        {
            var user = Data.User(userName);
            await F.Seed(user);
            // Later calls run as this user until a test calls F.SignIn(null) or signs in someone
            // else.
            F.SignIn(userName);
            return user;
        }

        private async Task<(AppUser User, SGPersona Persona)> Student(string userName)
        {
            // A new DPI keeps the Moodle lookups by DPI apart from other tests' students.
            var dpi = Data.NextDpi();
            var user = Data.User(userName, dpi);
            var persona = Data.Persona(user, dpi);
            await F.Seed(user, persona);
            return (user, persona);
        }

        private async Task<CATInscripciones> Inscription(AppUser user, CATEdiciones edition, int estado)
        {
            // The approve tests start from estado 0 and the sync tests from 1.
            var inscription = new CATInscripciones { AppUserId = user.Id, CATEdicionesId = edition.Id, Estado = estado, FechaCreacion = DateTime.Now };
            await F.Seed(inscription);
            return inscription;
        }

        private Application.ExternalServices.Moodle Moodle()
        {
            // Resolves the Moodle service directly so a test can change or create Moodle state
            // without going through a handler.
            return F.Provider.CreateScope().ServiceProvider.GetRequiredService<Application.ExternalServices.Moodle>();
        }

        private string[] MailFiles()
        {
            var folder = Path.Combine(F.ContentRoot, "mail");
            // An empty list when no mail has been written yet, so a list can be taken before the
            // first mail.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.eml") : new string[0];
        }

        // The body of the one mail dropped since the files listed before (sent as UTF-8 in base64).
        private string NewMail(string[] before)
        {
            // Assert.Single fails unless exactly one mail appeared since the earlier list.
            var raw = File.ReadAllText(Assert.Single(MailFiles().Except(before)));
            Assert.Contains("Content-Transfer-Encoding: base64", raw);
            // Adding 4 skips the CRLF CRLF that ends the headers; the line breaks inside the
            // base64 body are removed before decoding.
            var body = raw.Substring(raw.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4);
            return Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", "")));
        }

        [Fact]
        public async Task Approve_opens_the_account_and_enrols_the_student_in_Moodle()
        {
            var approver = await Staff("aprobador");
            var edition = await Edition(approver.Id);
            var ana = await Student("ana");
            var inscription = await Inscription(ana.User, edition, 0);
            // A fee plan line of type 1 for 350 is what the approval charges when it opens the
            // account.
            await F.Seed(new CCTPlanCuotas { CATEdicionesId = edition.Id, CodigoTipoTransaccion = 1, Monto = 350m });

            var result = await F.Send(new Application.Inscriptions.Approve.Command { Dto = new ApproveDto { Id = inscription.Id, Estado = 1 } });

            Assert.True(result.IsSuccess, result.Error);
            Assert.Equal(1, await F.Query(db => db.CATInscripciones.Where(i => i.Id == inscription.Id).Select(i => i.Estado).SingleAsync()));
            var account = await F.Query(db => db.CCTCuenta.SingleAsync());
            // The account is keyed by the student's id and the edition's account code, with type 1
            // and both balances at the 350 fee.
            Assert.Equal((ana.User.Id, "26-12-01", 1, 350m, 350m), (account.IdCliente, account.Cuenta, account.CodigoTipoCuenta, account.SaldoInicial, account.SaldoActual));
            var movement = await F.Query(db => db.CCTMovimiento.SingleAsync());
            // NumeroTransaccion carries 12, the course code, and UsuarioRegistro the signed-in
            // approver.
            Assert.Equal((ana.User.Id, "26-12-01", 1, 350m, "12", approver.Id), (movement.IdCliente, movement.Cuenta, movement.CodigoTipoTransaccion, movement.Valor, movement.NumeroTransaccion, movement.UsuarioRegistro));
            var moodleUser = F.Moodle.GetUser(ana.Persona.DPI);
            var enrolment = Assert.Single(F.Moodle.GetEnrolments(), e => e.UserId == moodleUser.Id);
            // The Moodle course id equals the edition id; the enrolment uses role 5 and is not
            // suspended.
            Assert.Equal((edition.Id, 5, false), (enrolment.CourseId, enrolment.RoleId, enrolment.Suspended));
        }

        [Fact]
        public async Task Approve_takes_the_exemption_percentage_off_the_opening_fee()
        {
            var approver = await Staff("aprobador");
            var edition = await Edition(approver.Id);
            var ana = await Student("ana");
            var inscription = await Inscription(ana.User, edition, 0);
            // The exemption names the transactions it covers through this record, whose text is
            // the account-opening charge.
            var transacciones = new CCTExoneracionesTransXCursos { Transacciones = "APERTURA DE CUENTA" };
            await F.Seed(transacciones, new CCTPlanCuotas { CATEdicionesId = edition.Id, CodigoTipoTransaccion = 1, Monto = 350m });
            // A 50 percent exemption in Estado 1 for this student and edition: 350 * 50 / 100 =
            // 175 is both the opening balance and the movement.
            await F.Seed(new CCTExoneraciones { UserAlumnoId = ana.User.Id, CATEdicionesId = edition.Id, Estado = 1, Transacciones = transacciones.Id, porcentaje_de_solicitud = 50m });

            var result = await F.Send(new Application.Inscriptions.Approve.Command { Dto = new ApproveDto { Id = inscription.Id, Estado = 1 } });

            Assert.True(result.IsSuccess, result.Error);
            var account = await F.Query(db => db.CCTCuenta.SingleAsync());
            Assert.Equal((175m, 175m), (account.SaldoInicial, account.SaldoActual));
            Assert.Equal(175m, await F.Query(db => db.CCTMovimiento.Select(m => m.Valor).SingleAsync()));
        }

        [Fact]
        public async Task Approve_rejection_frees_the_seat_and_mistakes_are_refused()
        {
            var approver = await Staff("aprobador");
            var edition = await Edition(approver.Id);
            var luis = await Student("luis");
            var inscription = await Inscription(luis.User, edition, 0);

            // Estado -1 rejects the pre-inscription.
            var result = await F.Send(new Application.Inscriptions.Approve.Command { Dto = new ApproveDto { Id = inscription.Id, Estado = -1 } });

            Assert.True(result.IsSuccess, result.Error);
            Assert.Equal(-1, await F.Query(db => db.CATInscripciones.Where(i => i.Id == inscription.Id).Select(i => i.Estado).SingleAsync()));
            // Rejecting gives back a seat: CupoActual goes from 5 to 4.
            Assert.Equal(4, await F.Query(db => db.CATEdiciones.Select(e => e.CupoActual).SingleAsync()));
            Assert.Equal("Preinscripción no encontrada", (await F.Send(new Application.Inscriptions.Approve.Command { Dto = new ApproveDto { Id = inscription.Id + 1, Estado = 1 } })).Error);
            F.SignIn(null);
            // Signed out, approving the same inscription fails.
            Assert.False((await F.Send(new Application.Inscriptions.Approve.Command { Dto = new ApproveDto { Id = inscription.Id, Estado = 1 } })).IsSuccess);
            // Neither the rejection nor the failed call created a Moodle user for luis.
            Assert.Null(F.Moodle.GetUser(luis.Persona.DPI));
        }

        [Fact]
        public async Task SyncMoodleEnrollment_activates_the_enrolment_and_mails_the_student()
        {
            await Staff("admin");
            var edition = await Edition();
            var ana = await Student("ana");
            var inscription = await Inscription(ana.User, edition, 1);
            // An account with nothing owed, as the sync requires.
            await F.Seed(Data.Cuenta(ana.User.Id, "26-12-01", 0m));
            var before = MailFiles();

            var result = await F.Send(new Application.Inscriptions.SyncMoodleEnrollment.Command { InscriptionId = inscription.Id });

            Assert.True(result.IsSuccess, result.Error);
            // The sync sets Activo and leaves the edition's Moodle enrolment unsuspended.
            Assert.True(await F.Query(db => db.CATInscripciones.Where(i => i.Id == inscription.Id).Select(i => i.Activo).SingleAsync()));
            var moodleUser = F.Moodle.GetUser(ana.Persona.DPI);
            Assert.False(Assert.Single(F.Moodle.GetEnrolments(), e => e.UserId == moodleUser.Id && e.CourseId == edition.Id).Suspended);
            var mail = NewMail(before);
            Assert.Contains("Gestión Pública", mail);
            Assert.Contains("Le recomendamos cambiar la contraseña", mail);
            // A newly created Moodle user gets a mail with its password and a suggestion to change
            // it.
            Assert.Contains(moodleUser.Password, mail);

            // An existing Moodle user is updated, unsuspended and gets the other mail.
            await Moodle().setSuspendEnrollment(moodleUser.Id.ToString(), edition.Id.ToString(), true);
            // The enrolment was suspended just above; a new file list isolates the second mail.
            before = MailFiles();
            Assert.True((await F.Send(new Application.Inscriptions.SyncMoodleEnrollment.Command { InscriptionId = inscription.Id })).IsSuccess);
            Assert.False(Assert.Single(F.Moodle.GetEnrolments(), e => e.UserId == moodleUser.Id && e.CourseId == edition.Id).Suspended);
            // The second mail shows N/A (Cta. existente) in place of a password.
            Assert.Contains("N/A (Cta. existente)", NewMail(before));
        }

        [Fact]
        public async Task SyncMoodleEnrollment_is_refused_while_a_balance_is_owed_or_without_session()
        {
            await Staff("admin");
            var edition = await Edition();
            var luis = await Student("luis");
            var inscription = await Inscription(luis.User, edition, 1);
            // 100 still owed on the edition's account blocks the sync.
            await F.Seed(Data.Cuenta(luis.User.Id, "26-12-01", 100m));

            var result = await F.Send(new Application.Inscriptions.SyncMoodleEnrollment.Command { InscriptionId = inscription.Id });

            Assert.False(result.IsSuccess);
            Assert.Contains("saldo pendiente", result.Error);
            Assert.Equal("Inscripción no encontrada", (await F.Send(new Application.Inscriptions.SyncMoodleEnrollment.Command { InscriptionId = inscription.Id + 1 })).Error);
            F.SignIn(null);
            // The same inscription, signed out, fails for lack of a session.
            Assert.Equal("Sin sesión activa", (await F.Send(new Application.Inscriptions.SyncMoodleEnrollment.Command { InscriptionId = inscription.Id })).Error);
            // None of the refused calls activated the inscription or created a Moodle user.
            Assert.False(await F.Query(db => db.CATInscripciones.Select(i => i.Activo).SingleAsync()));
            Assert.Null(F.Moodle.GetUser(luis.Persona.DPI));
        }

        [Fact]
        public async Task CertificacionSolicitud_Approve_approves_a_pending_request_and_flags_Moodle()
        {
            var edition = await Edition();
            var ana = await Student("ana");
            // The student already has a Moodle user, whose custom field the approval sets.
            await Moodle().CreateMoodleUser(ana.Persona, "Clave.1234");
            var solicitud = new CATCertificacionSolicitud { AppUserId = ana.User.Id, CATCursosId = edition.CATCursosId, FechaSolicitud = DateTime.Now };
            await F.Seed(solicitud);

            var result = await F.Send(new Application.CAT.CATCertificacionSolicitud.Approve.Command { Id = solicitud.Id });

            Assert.True(result.IsSuccess, result.Error);
            Assert.Equal(CATCertificacionSolicitud.Enum.Aprobada, await F.Query(db => db.CATCertificacionSolicitudes.Select(s => s.Estado).SingleAsync()));
            // Approval sets codigocert to cc, while the agreement import below sets sc.
            Assert.Equal("cc", F.Moodle.GetUser(ana.Persona.DPI).CustomFields["codigocert"]);
            // A second approval gets the no-longer-pending message, and an unknown id gets not
            // found.
            Assert.Equal("La solicitud ya no está en estado pendiente", (await F.Send(new Application.CAT.CATCertificacionSolicitud.Approve.Command { Id = solicitud.Id })).Error);
            Assert.Equal("Solicitud no encontrada", (await F.Send(new Application.CAT.CATCertificacionSolicitud.Approve.Command { Id = solicitud.Id + 1 })).Error);
        }

        /// <summary>
        /// 26 columns in the order the agreement import reads them.
        /// </summary>
        private static readonly object[] AgreementHeader = { "USERNAME", "DPI", "NOMBRES", "APELLIDOS", "FECHANACIMIENTO", "GENERO", "IDENTIDADCULTURAL", "COMUNIDADLINGUISTICA", "NIT", "NACIONALIDAD", "REDEPARTAMENTO", "REMUNICIPIO", "CELULAR", "PROGRADOACADEMICO", "PROPROFESIONUOFICIO", "LABACTIVIDADECONOMICA", "LABENTIDAD", "LABDEPENDENCIA", "LABPUESTOFUNCIONAL", "LABRENGLON", "LABEMPRESA", "LOGFECHAREGISTRO", "EMAIL", "CODIGOCUENTAEDICION", "CODIGOINSTITUCIONAL", "DELEGACION" };

        /// <summary>
        /// NIT is the valid 12345679; CODIGOCUENTAEDICION 26-12-01 and CODIGOINSTITUCIONAL CI-9
        /// match the edition and agreement that Agreement seeds, and the e-mail follows the user
        /// name.
        /// </summary>
        private static object[] AgreementRow(string userName, string rowDpi) => new object[] { userName, rowDpi, "Ana", "Pérez", "1990-05-01", "F", "Ladina", "Español", Data.NitOf("1234567"), "GT", "01", "01", "55550000", "Licenciatura", "Abogada", "PUB", "Ministerio", "", "", "", "", "", userName + "@example.org", "26-12-01", "CI-9", "" };

        // A signed-in staff user and an edition with an agreement "CI-9" and its fee plan.
        private async Task<CATEdiciones> Agreement(int participantes)
        {
            await Staff("admin");
            var edition = await Edition();
            // Participantes is the cap the last test checks against the number of rows; the 300
            // fee plan line is what the opened account ends up holding.
            await F.Seed(
                new CATConvenios { CodigoInstitucional = "CI-9", SGTEntidad = new SGTEntidad { IdEntidad = "E1", Entidad = "Ministerio de Salud" }, CATEdicionesId = edition.Id, Monto = 500m, Descuento = 20m, Participantes = participantes, PagoExoneracion = 1, Certificacion = false },
                new CCTPlanCuotas { CATEdicionesId = edition.Id, CodigoTipoTransaccion = 1, Monto = 300m });
            return edition;
        }

        [Fact]
        public async Task Convenios_ImportData_creates_people_enrolments_accounts_and_Moodle_enrolments()
        {
            var edition = await Agreement(10);
            var dpi = Data.NextDpi();
            // Row 2 is valid, and row 3 carries a DPI the import rejects.
            var file = Data.File(Data.Xlsx(AgreementHeader, AgreementRow("ana.perez", dpi), AgreementRow("mal.dpi", "1234567890123")), "convenio.xlsx");

            var result = await F.Send(new Application.CAT_Convenios.ImportData.Command { File = file });

            Assert.True(result.IsSuccess, result.Error);
            var replies = result.Value.Select(r => r.Information).ToList();
            // Rows count the header as 1, so the bad DPI is reported in row 3.
            Assert.Contains(replies, r => r.StartsWith("Error: Problema con DPI 1234567890123 en la fila 3"));
            Assert.Contains("Información cargada correctamente. Se crearon 1 cuentas.", replies);
            Assert.Contains("Se guardaron 1 inscripciones", replies);

            using var scope = F.Provider.CreateScope();
            var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>();
            var user = await userManager.FindByNameAsync("ana.perez");
            // A created user can sign in with the import's default password.
            Assert.True(await userManager.CheckPasswordAsync(user, "<DEFAULT_PASSWORD>"));
            Assert.Null(await userManager.FindByNameAsync("mal.dpi"));
            var persona = await F.Query(db => db.SGPersona.SingleAsync());
            // The persona takes its data from the row and is marked as a migrated user.
            Assert.Equal((user.Id, dpi, "Pérez", "1990-05-01", true), (persona.AppUserId, persona.DPI, persona.Apellidos, persona.FechaNacimiento, persona.isMigratedUser));
            var inscription = await F.Query(db => db.CATInscripciones.SingleAsync());
            // The inscription is approved under CI-9, and Institucion takes the name of the
            // agreement's entity.
            Assert.Equal((user.Id, edition.Id, 1, "CI-9", "Ministerio de Salud"), (inscription.AppUserId, inscription.CATEdicionesId, inscription.Estado, inscription.CodigoInstitucional, inscription.Institucion));
            // Each enrolment takes a seat: CupoActual goes from 5 to 6.
            Assert.Equal(6, await F.Query(db => db.CATEdiciones.Select(e => e.CupoActual).SingleAsync()));
            var account = await F.Query(db => db.CCTCuenta.SingleAsync());
            // The account is opened with type 12 and a balance of 300, the fee plan amount, while
            // the one movement is recorded under type 1 for 40.
            Assert.Equal((user.Id, "26-12-01", 12, 300m), (account.IdCliente, account.Cuenta, account.CodigoTipoCuenta, account.SaldoActual));
            var movement = await F.Query(db => db.CCTMovimiento.SingleAsync());
            Assert.Equal((1, 40m), (movement.CodigoTipoTransaccion, movement.Valor));
            var moodleUser = F.Moodle.GetUser(dpi);
            Assert.Equal("sc", moodleUser.CustomFields["codigocert"]);
            Assert.Single(F.Moodle.GetEnrolments(), e => e.UserId == moodleUser.Id && e.CourseId == edition.Id);

            F.SignIn(null);
            // Signed out, the same file is refused.
            Assert.False((await F.Send(new Application.CAT_Convenios.ImportData.Command { File = file })).IsSuccess);
        }

        [Fact]
        public async Task Convenios_ImportData_enrols_a_repeated_row_once_and_reports_whom_Moodle_did_not_take()
        {
            await Agreement(10);
            var row = AgreementRow("ana.perez", Data.NextDpi());
            var file = Data.File(Data.Xlsx(AgreementHeader, row, row), "convenio.xlsx");
            // AppSettings.Current is shared static state, so the real token is kept here and
            // restored in finally even if an assert fails.
            var token = Application.Settings.AppSettings.Current.TokenMoodle;
            // A wrong token makes the Moodle calls fail during the import.
            Application.Settings.AppSettings.Current.TokenMoodle = "wrong-token";
            try
            {
                var replies = (await F.Send(new Application.CAT_Convenios.ImportData.Command { File = file })).Value.Select(r => r.Information).ToList();

                Assert.Contains("Error: No se encontró ni se pudo crear el usuario de Moodle de la persona en la fila 2", replies);
                Assert.Contains("La persona en la fila 3 ya se encuentra inscrita en esta edición", replies);
                // The first row stays enrolled with its account although Moodle did not take it,
                // and the repeated row adds nothing.
                Assert.Equal((1, 1), (await F.Query(db => db.CATInscripciones.CountAsync()), await F.Query(db => db.CCTCuenta.CountAsync())));
            }
            finally
            {
                Application.Settings.AppSettings.Current.TokenMoodle = token;
            }
        }

        [Fact]
        public async Task Convenios_ImportData_takes_as_many_people_as_the_agreement_allows_and_refuses_one_more()
        {
            // The agreement allows a single participant.
            await Agreement(1);
            var one = Data.File(Data.Xlsx(AgreementHeader, AgreementRow("ana.perez", Data.NextDpi())), "convenio.xlsx");
            var two = Data.File(Data.Xlsx(AgreementHeader, AgreementRow("luis.gomez", Data.NextDpi()), AgreementRow("eva.ruiz", Data.NextDpi())), "convenio.xlsx");

            Assert.Contains("Se guardaron 1 inscripciones", (await F.Send(new Application.CAT_Convenios.ImportData.Command { File = one })).Value.Select(r => r.Information));
            // The second file's two rows exceed the cap of 1 and are refused, so only the first
            // import's enrolment remains.
            Assert.Contains("La cantidad de participantes permitida (1) es menor a la enviada en el archivo excel (2).", (await F.Send(new Application.CAT_Convenios.ImportData.Command { File = two })).Value.Select(r => r.Information));
            Assert.Equal(1, await F.Query(db => db.CATInscripciones.CountAsync()));
        }
    }
}
