using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Application.ImportData;
using Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    public class ImportTests : BackendTest
    {
        /// <summary>
        /// Fourteen columns in this order. Thirteen columns fail the count check, and the reversed
        /// order fails the header check.
        /// </summary>
        private static readonly object[] BankHeader = { "DESCRIPCION", "AGENCIA", "FECHA", "BOLETA", "CODIGO", "NIT", "DPI", "MONTO", "NOMBRE Y APELLIDO", "REC.ELECTRONICO", "EFECTIVO", "CH.PROPIOS", "CH.LOCALES", "TOTAL" };

        /// <summary>
        /// 42 columns. UserRow fills them by index, with EMAIL at index 41.
        /// </summary>
        private static readonly string[] UserHeader = { "USERNAME", "DPI", "NOMBRES", "APELLIDOS", "FECHANACIMIENTO", "ESTADOCIVIL", "GENERO", "IDENTIDADCULTURAL", "COMUNIDADLINGUISTICA", "NIT", "NACIONALIDAD", "NUMEROPASAPORTE", "FECHAEMISIONPASAPORTE", "PAISPASAPORTE", "RECALLEAVENIDA", "REAPTOSIMILAR", "RENUMEROCASA", "REZONA", "RECOLONIABARRIOALDEA", "REDEPARTAMENTO", "REMUNICIPIO", "REAPARTADOPOSTAL", "TELEFONOCASA", "COMPANIACELULAR", "CELULAR", "PROGRADOACADEMICO", "PROPROFESIONUOFICIO", "PROCOLEGIOPROFESIONAL", "PRONUMEROCOLEGIADO", "LABACTIVIDADECONOMICA", "LABENTIDAD", "LABDEPENDENCIA", "LABPUESTONOMINAL", "LABPUESTOFUNCIONAL", "LABRENGLON", "LABEMPRESA", "LABFECHAINGRESO", "LOGESTATUSREGISTRO", "LOGFECHAREGISTRO", "LOGFECHAACTUALIZACION", "LOGFECHAELIMINACION", "EMAIL" };

        /// <summary>
        /// A lower-case, comma-separated header, written as text into files named .XLS.
        /// </summary>
        private const string PaymentsHeader = "descripcion,agencia,fecha,boleta,codigo capacitacion,nit estudiante,dpi estudiante,monto,nombre y apellido,rec.electronico,efectivo,ch.propios,ch.locales,total";

        public ImportTests(BackendFixture fixture) : base(fixture)
        {
        }

        // A person with a balance of 300 on account CAP01; the bank code CAP01 pays with transaction type 2, which lowers the balance.
        private async Task<SGPersona> BankPayer()
        {
            var dpi = Data.NextDpi();
            var user = Data.User("ana", dpi);
            var persona = Data.Persona(user, dpi);
            await F.Seed(user, persona, Data.Cuenta(user.Id, "CAP01", 300m), new CATTRansxCurso { CodigoBancario = "CAP01", CCTTiposDeTransaccionId = 2 },
                new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2, Operacion = "-1" });
            return persona;
        }

        [Fact]
        public async Task Bank_Load_records_the_slips_applies_the_good_row_and_reports_the_bad_one()
        {
            var persona = await BankPayer();
            var dpi = persona.DPI;
            // The second row's DPI "1234" fails. Rows are counted with the header as row 1, so it
            // is reported as row 3. Both slips are still stored in RIBTInap, the bad one with
            // Error set.
            var file = Data.Xlsx(BankHeader,
                new object[] { "Pago", "Central", "15/03/2025", "1001", "CAP01", persona.NIT, dpi, 300, "Ana Lopez", 77, 300, "0", "0", 300 },
                new object[] { "Pago", "Central", "16/03/2025", "1002", "CAP01", persona.NIT, "1234", 100, "Luis Perez", 78, 100, "0", "0", 100 });

            var result = await F.Send(new Application.Bank.Load.Command { File = Data.File(file, "banco.xlsx") });

            var info = result.Value.Select(r => r.Information).ToList();
            Assert.Contains("Ocurrio un error con el numero de dpi 1234 en la fila 3", info);
            Assert.Contains("No se encontro informacion asociada a la persona Luis Perez", info);
            Assert.Equal("Se operaron 1 movimientos", info.Last());
            Assert.Equal(0m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
            var movimiento = await F.Query(db => db.CCTMovimiento.SingleAsync());
            // The movement takes the slip number as NumeroTransaccion and REC.ELECTRONICO (77) as
            // NumeroDeDocumentoContable.
            Assert.Equal(("1001", 2, 300m, 77), (movimiento.NumeroTransaccion, movimiento.CodigoTipoTransaccion, movimiento.Valor, movimiento.NumeroDeDocumentoContable));
            var slips = await F.Query(db => db.RIBTInap.OrderBy(r => r.Boleta).ToListAsync());
            Assert.Equal(new[] { ("1001", false, new DateTime(2025, 3, 15)), ("1002", true, new DateTime(2025, 3, 16)) }, slips.Select(s => (s.Boleta, s.Error, s.Fecha)));
        }

        [Fact]
        public async Task Bank_Load_reports_slips_already_loaded_even_when_written_with_hyphens()
        {
            var persona = await BankPayer();
            var dpi = persona.DPI;
            // The first load books both rows and stores "B-1001" as "B1001", leaving 300 - 100 -
            // 100 = 100. Reloading the same file finds both rows already loaded, so hyphens are
            // dropped before the comparison.
            var file = Data.File(Data.Xlsx(BankHeader,
                new object[] { "Pago", "Central", "15/03/2025", "B-1001", "CAP01", persona.NIT, dpi, 100, "Ana Lopez", 77, 100, "0", "0", 100 },
                new object[] { "Pago", "Central", "16/03/2025", "B1002", "CAP01", persona.NIT, dpi, 100, "Ana Lopez", 78, 100, "0", "0", 100 }), "banco.xlsx");
            await F.Send(new Application.Bank.Load.Command { File = file });

            var info = (await F.Send(new Application.Bank.Load.Command { File = file })).Value.Select(r => r.Information).ToList();

            Assert.Contains("Ya se encuentra un movimiento cargado para la persona Ana Lopez en la fila 2", info);
            Assert.Contains("Ya se encuentra un movimiento cargado para la persona Ana Lopez en la fila 3", info);
            Assert.Equal("Se operaron 0 movimientos", info.Last());
            Assert.Equal(100m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
            Assert.Equal(new[] { "B1001", "B1002" }, await F.Query(db => db.CCTMovimiento.OrderBy(m => m.NumeroTransaccion).Select(m => m.NumeroTransaccion).ToListAsync()));
        }

        [Fact]
        public async Task Bank_Load_refuses_a_missing_file_another_format_a_wrong_column_count_and_a_wrong_header()
        {
            var narrow = Data.Xlsx(BankHeader.Take(13).ToArray());
            var wrongHeader = Data.Xlsx(BankHeader.Reverse().ToArray());

            // The checks run in this order: no file, extension, column count, header. The .csv
            // file holds the same 13 columns as the next case but is refused on its name.
            Assert.Equal("Debe de subir un archivo (en formato excel", (await F.Send(new Application.Bank.Load.Command())).Error);
            Assert.Equal("Formato de archivo incorrecto (Debe de ser un formato excel)", (await F.Send(new Application.Bank.Load.Command { File = Data.File(narrow, "banco.csv") })).Error);
            Assert.Equal("Estructura del archivo incorrecta", (await F.Send(new Application.Bank.Load.Command { File = Data.File(narrow, "banco.xlsx") })).Error);
            Assert.Equal("Estructura del encabezado incorrecta", (await F.Send(new Application.Bank.Load.Command { File = Data.File(wrongHeader, "banco.xlsx") })).Error);
        }

        [Fact]
        public async Task Bank_Load_books_only_rows_without_errors_each_with_its_own_transaction_type_and_reads_day_first_dates_and_blank_cash_as_zero()
        {
            var persona = await BankPayer();
            await F.Seed(Data.Cuenta(persona.AppUserId, "CAP02", 80m));
            // Varies only the date, slip, bank code and EFECTIVO cell; MONTO stays 100.
            object[] Row(string fecha, string boleta, string codigo, object efectivo) =>
                new object[] { "Pago", "Central", fecha, boleta, codigo, persona.NIT, persona.DPI, 100, "Ana Lopez", 77, efectivo, "0", "0", 100 };
            // 1001 books 100 from EFECTIVO. 1002 has day 32 and is rejected. 1003 is on CAP02,
            // which has no CATTRansxCurso entry, and is not booked. 1004 has a blank EFECTIVO and
            // is booked as 0. CAP01 ends at 300 - 100 - 0 = 200, and CAP02 stays at 80.
            var file = Data.Xlsx(BankHeader, Row("05/03/2025", "1001", "CAP01", 100), Row("32/03/2025", "1002", "CAP01", 100),
                Row("17/03/2025", "1003", "CAP02", 50), Row("18/03/2025", "1004", "CAP01", null));

            var result = await F.Send(new Application.Bank.Load.Command { File = Data.File(file, "banco.xlsx") });

            Assert.Equal("Se operaron 2 movimientos", result.Value.Last().Information);
            Assert.Equal(new[] { 200m, 80m }, await F.Query(db => db.CCTCuenta.OrderBy(c => c.Cuenta).Select(c => c.SaldoActual).ToListAsync()));
            var movimientos = await F.Query(db => db.CCTMovimiento.OrderBy(m => m.NumeroTransaccion).ToListAsync());
            Assert.Equal(new[] { ("1001", "CAP01", 2, 100m), ("1004", "CAP01", 2, 0m) }, movimientos.Select(m => (m.NumeroTransaccion, m.Cuenta, m.CodigoTipoTransaccion, m.Valor)));
            var slips = await F.Query(db => db.RIBTInap.OrderBy(r => r.Boleta).ToListAsync());
            // "05/03/2025" is read day first as 5 March. slips[3] is 1004, whose blank cash is
            // stored as 0. All four slips are stored, the rejected date included.
            Assert.Equal((new DateTime(2025, 3, 5), 0m), (slips[0].Fecha, slips[3].Efectivo));
        }

        [Fact]
        public async Task CreateAccountAndMovement_opens_accounts_records_movements_and_reports_unknown_users()
        {
            await F.Seed(Data.User("admin"), Data.User("ana"), new CCTTiposDeTransaccion { CodigoTipoTransaccion = 1, Operacion = "1" }, new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2, Operacion = "-1" });
            F.SignIn("admin");
            // The first row for an account opens it with SaldoInicial 500 and is not paid. The
            // second, type 2 with operation "-1", lowers it to 500 - 200 = 300 and is the one
            // movement counted in the reply. The unknown "ghost" is reported at row 4.
            var file = Data.Xlsx(new object[] { "USERNAME", "CUENTA", "CODIGOTIPOCUENTA", "CODIGOTIPOTRANSACCION", "NUMEROTRANSACCION", "FECHA", "VALOR", "ESTATUSMOVIMIENTO", "63A" },
                new object[] { "ana", "C-1", 3, 1, "T-1", "2025-03-15", 500, "AC", 1 },
                new object[] { "ana", "C-1", 3, 2, "T-2", "2025-03-16", 200, "AC", 2 },
                new object[] { "ghost", "C-9", 3, 1, "T-3", "2025-03-16", 100, "AC", 3 });

            var result = await F.Send(new CreateAccountAndMovement.Command { File = Data.File(file, "cuentas.xlsx") });

            Assert.Equal(new[] { "Usuario no encontrado ghost en la fila 4", "Se cargaron 1 cuentas y se operacion 1 movimientos" }, result.Value.Select(r => r.Information));
            var cuenta = await F.Query(db => db.CCTCuenta.SingleAsync());
            Assert.Equal(("C-1", 3, 500m, 300m), (cuenta.Cuenta, cuenta.CodigoTipoCuenta, cuenta.SaldoInicial, cuenta.SaldoActual));
            var movimientos = await F.Query(db => db.CCTMovimiento.OrderBy(m => m.NumeroTransaccion).ToListAsync());
            Assert.Equal(new[] { ("T-1", 500m, false), ("T-2", 200m, true) }, movimientos.Select(m => (m.NumeroTransaccion, m.Valor, m.Pagado)));
        }

        [Fact]
        public async Task CreateAccountAndMovement_refuses_no_session_and_a_wrong_column_count()
        {
            await F.Seed(Data.User("admin"));
            var narrow = Data.File(Data.Xlsx(new object[] { "USERNAME", "CUENTA" }), "cuentas.xlsx");

            // Without a session the command is refused before the file's structure is checked.
            var noSession = await F.Send(new CreateAccountAndMovement.Command { File = narrow });
            F.SignIn("admin");
            var wrong = await F.Send(new CreateAccountAndMovement.Command { File = narrow });

            Assert.Equal("Debe tener una sesion activa para realizar esta accion", noSession.Error);
            Assert.Equal("Estructura del archivo incorrecta", wrong.Error);
        }

        [Fact]
        public async Task CreateAccountAndMovement_applies_a_payment_once_an_unknown_type_with_no_sign_and_refuses_a_wrong_header()
        {
            await F.Seed(Data.User("admin"), Data.User("ana"), new CCTTiposDeTransaccion { CodigoTipoTransaccion = 1, Operacion = "1" }, new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2, Operacion = "-1" });
            F.SignIn("admin");
            var header = new object[] { "USERNAME", "CUENTA", "CODIGOTIPOCUENTA", "CODIGOTIPOTRANSACCION", "NUMEROTRANSACCION", "FECHA", "VALOR", "ESTATUSMOVIMIENTO", "63A" };
            // Type 7 has no CCTTiposDeTransaccion row and leaves the balance alone, so it stays at
            // 500 - 200 = 300.
            var file = Data.File(Data.Xlsx(header,
                new object[] { "ana", "C-1", 3, 1, "T-1", "2025-03-15", 500, "AC", 1 },
                new object[] { "ana", "C-1", 3, 2, "T-2", "2025-03-16", 200, "AC", 2 },
                new object[] { "ana", "C-1", 3, 7, "T-3", "2025-03-17", 50, "AC", 3 }), "cuentas.xlsx");
            // The file above is already built, so the rename only affects the header-only file
            // sent third.
            header[0] = "USUARIO";

            await F.Send(new CreateAccountAndMovement.Command { File = file });
            // The same file again opens no account and books nothing, so the balance stays 300.
            var again = await F.Send(new CreateAccountAndMovement.Command { File = file });
            var wrong = await F.Send(new CreateAccountAndMovement.Command { File = Data.File(Data.Xlsx(header), "cuentas.xlsx") });

            Assert.Equal("Se cargaron 0 cuentas y se operacion 0 movimientos", Assert.Single(again.Value).Information);
            Assert.Equal(300m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
            Assert.Equal("Estructura del encabezado incorrecta", wrong.Error);
        }

        [Fact]
        public async Task CreateUser_creates_the_users_and_persons_of_good_rows_and_reports_a_bad_dpi()
        {
            var dpi = Data.NextDpi();
            // The good row's NIT is built from the first seven characters of its DPI. The second
            // row's DPI "1234" fails and is reported as row 3.
            var file = Data.Xlsx(UserHeader, UserRow("nuevo1", dpi, Data.NitOf(dpi.Substring(0, 7))), UserRow("nuevo2", "1234", Data.NitOf("1234567")));

            var result = await F.Send(new CreateUser.Command { File = Data.File(file, "usuarios.xlsx") });

            Assert.True(result.IsSuccess);
            Assert.Contains("Ocurrio un error con el numero de 1234 en la fila 3 fila ignorada", result.Message);
            Assert.EndsWith("registros guardados 1", result.Message);
            var user = await F.Query(db => db.Users.SingleAsync());
            Assert.Equal(("nuevo1", "nuevo1@example.org"), (user.UserName, user.Email));
            var persona = await F.Query(db => db.SGPersona.SingleAsync());
            Assert.Equal((user.Id, dpi, "Lopez", true), (persona.AppUserId, persona.DPI, persona.Apellidos, persona.isMigratedUser));
            using var scope = F.Provider.CreateScope();
            // The imported user must accept the initial password the import sets.
            Assert.True(await scope.ServiceProvider.GetRequiredService<UserManager<AppUser>>().CheckPasswordAsync(user, "<DEFAULT_PASSWORD>"));
        }

        [Fact]
        public async Task CreateUser_refuses_a_wrong_column_count_and_a_wrong_header()
        {
            // Forty-one columns and a renamed first header both end in the same text, which
            // arrives in Message rather than Error, and no user is created.
            var narrow = Data.Xlsx(UserHeader.Take(41).ToArray<object>());
            var renamed = UserHeader.ToArray<object>();
            renamed[0] = "USUARIO";

            var wrongCount = await F.Send(new CreateUser.Command { File = Data.File(narrow, "usuarios.xlsx") });
            var wrongHeader = await F.Send(new CreateUser.Command { File = Data.File(Data.Xlsx(renamed), "usuarios.xlsx") });

            Assert.Equal("Estructura del archivo incorrecta", wrongCount.Message);
            Assert.Equal("Estructura del archivo incorrecta", wrongHeader.Message);
            Assert.Equal(0, await F.Query(db => db.Users.CountAsync()));
        }

        [Fact]
        public async Task CreateUser_ignores_a_row_whose_user_is_refused_and_stores_the_home_phone()
        {
            string dpi1 = Data.NextDpi(), dpi2 = Data.NextDpi();
            var good = UserRow("nuevo2", dpi2, Data.NitOf(dpi2.Substring(0, 7)));
            // Index 22 is TELEFONOCASA and index 37 is LOGESTATUSREGISTRO. The home phone must
            // land in Telefono, not LabTelefono.
            good[22] = "22223333";
            good[37] = "ACTIVO";
            // The "muñoz" row is refused at user creation and reported as row 2. Only the second
            // row is saved.
            var file = Data.Xlsx(UserHeader, UserRow("muñoz", dpi1, Data.NitOf(dpi1.Substring(0, 7))), good);

            var result = await F.Send(new CreateUser.Command { File = Data.File(file, "usuarios.xlsx") });

            Assert.StartsWith("Ocurrio un error al crear el usuario muñoz en la fila 2 fila ignorada", result.Message);
            Assert.EndsWith("registros guardados 1", result.Message);
            var persona = await F.Query(db => db.SGPersona.Include(p => p.AppUser).SingleAsync());
            Assert.Equal(("nuevo2", "22223333", null), (persona.AppUser.UserName, persona.Telefono, persona.LabTelefono));
        }

        [Fact]
        public async Task LoadPayments_checks_the_header_of_upper_case_XLS_files_and_returns_a_reply()
        {
            // A valid file gets one reply with empty Information, and no slip is stored.
            var good = Csv(PaymentsHeader + "\nPago,Central,15/03/2025,1001,CAP01,1234567K,1234567890101,300,Ana Lopez,77,300,0,0,300\n");
            // The same kind of text under a lower-case ".xls" name is refused as a wrong
            // structure.
            var lowerCase = new FormFileCollection { Data.File(Encoding.UTF8.GetBytes("a,b\n"), "pagos.xls") };

            var result = await F.Send(new LoadPayments.Command { Files = Files(good) });
            var lower = await F.Send(new LoadPayments.Command { Files = lowerCase });
            var none = await F.Send(new LoadPayments.Command { Files = new FormFileCollection() });
            var narrow = await F.Send(new LoadPayments.Command { Files = Files(Csv(PaymentsHeader.Substring(0, PaymentsHeader.LastIndexOf(',')) + "\n")) });
            // Dropping the last column fails the count. Turning "total" into "monto" is reported
            // as a duplicated column instead.
            var duplicated = await F.Send(new LoadPayments.Command { Files = Files(Csv(PaymentsHeader.Replace("total", "monto") + "\n")) });

            Assert.True(result.IsSuccess);
            Assert.Equal("", Assert.Single(result.Value).Information);
            Assert.Equal("La estructura del archivo Excel no es la correcta.", lower.Error);
            Assert.Equal("Debe seleccionar y enviar al menos un archivo para el procesamiento de pagos.", none.Error);
            Assert.Equal("La estructura del archivo Excel no es la correcta.", narrow.Error);
            Assert.Equal("Se encontro la columna: 'monto' duplicada, por favor verifique el archivo Excel a subir.", duplicated.Error);
            Assert.Equal(0, await F.Query(db => db.RIBTInap.CountAsync()));
        }

        [Fact]
        public async Task LoadPayments_reads_workbooks_of_either_extension_and_compares_the_column_names()
        {
            // The same header as workbook cells. A workbook named ".XLS" is read, while one column
            // short or "boleta" renamed to "recibo" is refused.
            var header = PaymentsHeader.Split(',').ToArray<object>();
            var workbook = Data.Xlsx(header, new object[] { "Pago", "Central", "15/03/2025", "1001", "CAP01", "1234567K", "1234567890101", 300, "Ana Lopez", 77, 300, 0, 0, 300 });

            var xls = await F.Send(new LoadPayments.Command { Files = Files(Data.File(workbook, "pagos.XLS")) });
            var narrow = await F.Send(new LoadPayments.Command { Files = Files(Data.File(Data.Xlsx(header.Skip(1).ToArray()), "pagos.xlsx")) });
            var renamed = await F.Send(new LoadPayments.Command { Files = Files(Csv(PaymentsHeader.Replace("boleta", "recibo") + "\n")) });

            Assert.True(xls.IsSuccess);
            Assert.Equal("La estructura del archivo Excel no es la correcta.", narrow.Error);
            Assert.Equal("La estructura del archivo Excel no es la correcta.", renamed.Error);
        }

        private static object[] UserRow(string userName, string dpi, string nit)
        {
            // Unset cells carry the text "NULL". Only the user name, DPI, names, birth date,
            // gender, NIT and email are filled.
            var row = Enumerable.Repeat<object>("NULL", UserHeader.Length).ToArray();
            row[0] = userName;
            row[1] = dpi;
            row[2] = "Ana";
            row[3] = "Lopez";
            row[4] = "1990-05-01";
            row[6] = "F";
            row[9] = nit;
            row[41] = userName + "@example.org";
            return row;
        }

        private static IFormFile Csv(string text)
        {
            // Named with an upper-case .XLS extension whatever the content.
            return Data.File(Encoding.UTF8.GetBytes(text), "pagos.XLS");
        }

        private static FormFileCollection Files(IFormFile file)
        {
            return new FormFileCollection { file };
        }
    }
}
