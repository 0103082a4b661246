/*
 * Imports payment rows from an uploaded Excel workbook and, in three passes over the same rows,
 * opens accounts, records movements and applies payments to balances. The upload is written beside
 * the application binaries, reopened for reading, checked for an exact nine-column header and then
 * read row by row from the first sheet. The first pass creates accounts for charge rows whose user
 * has no such account yet. The second pass inserts one movement per unused transaction number. The
 * third pass marks movements paid, updates the balance and, once a balance reaches zero,
 * re-enables the matching Moodle enrollment.
 */
using Application.Core;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Operaciones;
using Application.SetQuery;
using Application.Services;
using AutoMapper;
using Domain;
using ExcelDataReader;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Application.Toolbox;

namespace Application.ImportData
{
    /// <summary>
    /// MediatR request, response and handler for the bulk account and movement import.
    /// </summary>
    public class CreateAccountAndMovement
    {
        // viewBag de la aplicación
        public class Response {
            /// <summary>
            /// One message for the caller: a missing-user notice for a row, or the closing summary
            /// with the counts.
            /// </summary>
            public string Information { get; set; }
        }

        // Para métodos con [FROM FORM]
        public class Command : IRequest<Result<List<Response>>>
        {
            /// <summary>
            /// Uploaded workbook, bound from a form post; only .xls and .xlsx names pass
            /// validation.
            /// </summary>
            public IFormFile File { get; set; }
        }

        // lógica de la aplicación
        public class Handler : IRequestHandler<Command, Result<List<Response>>>
        {
            /// <summary>
            /// Queried and saved row by row during all three passes; pass 3 also leaves tracked
            /// changes that are flushed later.
            /// </summary>
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly UserManager<AppUser> _userManager;
            private readonly TokenService _tokenService;
            /// <summary>
            /// Moodle client used only in pass 3, to look up a user by DPI and resume a course
            /// enrollment.
            /// </summary>
            private readonly Moodle _moodle;
            public Handler(DataContext context, IUserAccessor userAccessor, TokenService tokenService, UserManager<AppUser> userManager, Moodle moodle)
            {
                _moodle = moodle;
                _userAccessor = userAccessor;
                _context = context;
                _tokenService = tokenService;
                _userManager = userManager;
            }

            /// <summary>
            /// Returns Failure without touching data when there is no session user, no file, a
            /// wrong extension, a wrong column count or a wrong header. Otherwise returns Success
            /// with the missing-user messages followed by one summary line.
            /// </summary>
            public async Task<Result<List<Response>>> Handle(Command request, CancellationToken cancellationToken)
            {
                System.Console.WriteLine("========================================");
                System.Console.WriteLine("[EXCEL] INICIO DE CARGA DE PAGOS");
                System.Console.WriteLine($"[EXCEL] Archivo: {request.File?.FileName}");
                System.Console.WriteLine("========================================");

                IExcelDataReader excelReader = null;
                DataSet result = new DataSet();
                // Sized to the nine expected header cells so SequenceEqual can compare it with
                // comparingFirstRow one to one.
                string[] firstRow = new string[9];
                // Holds up to ten sheets, but only the first sheet is checked and imported.
                DataTable[] excelSheets = new DataTable[10];
                // One timestamp shared by every account and movement created in this run.
                var now = DateTime.Now;
                var response = new List<Response>();
                String userId = "null";
                string cuenta = "";
                int codigoTipoTransaccionSaldo = 0;
                SetQuerys setQuerys = new SetQuerys(_context);
                SetOperaciones setOperaciones = new SetOperaciones(_context, _userAccessor);
                // Starts at 1 for the header row and is incremented before each data row, so the
                // first data row is reported as row 2, matching the spreadsheet's numbering.
                int rowNumber = 1;
                // loadedAccounts counts accounts created in pass 1; loadedMovements counts
                // payments applied in pass 3, not movements inserted in pass 2.
                int loadedAccounts = 0, loadedMovements = 0;

                var userData = await _context.Users.FirstOrDefaultAsync(x => x.UserName == _userAccessor.GetUsername());
                if (userData == null) return Result<List<Response>>.Failure("Debe tener una sesion activa para realizar esta accion");
                // Expected header in column order. Header cells are uppercased before comparison,
                // so the file's casing does not matter, but order, spelling and the last cell must
                // match exactly.
                string[] comparingFirstRow = {
                    "USERNAME",                          // Usuario asociado a la cuenta
                    "CUENTA",                            // # de cuenta donde se aplicará el pago
                    "CODIGOTIPOCUENTA",
                    "CODIGOTIPOTRANSACCION",             // id del tipo de transacción
                    "NUMEROTRANSACCION",                 // #de transacción servirá de identificador
                    "FECHA",                             // Fecha de la transacción
                    "VALOR",                             // monto a pagar 
                    "ESTATUSMOVIMIENTO",                 // = nuevo para cuenta nueva sino vacio 
                    "63A",
                };

                if (request.File == null || request.File.Length < 1)
                {
                    return Result<List<Response>>.Failure("Debe de subir un archivo (en formato excel)");
                }

                // EndsWith here is case-sensitive, so a name ending in ".XLSX" is rejected.
                if (!(request.File.FileName.EndsWith(".xls")) && !(request.File.FileName.EndsWith(".xlsx")))
                {
                    return Result<List<Response>>.Failure("Formato de archivo incorrecto (Debe de ser un formato excel)");
                }

                var pathBuild = AppDomain.CurrentDomain.BaseDirectory;
                // Path.GetFileName keeps only the file-name part of the client-supplied name, so
                // the copy is written directly into the base directory.
                var finalPath = Path.Combine(pathBuild, Path.GetFileName(request.File.FileName));

                // FileMode.Create overwrites any earlier file of the same name. The stream is
                // closed before the file is reopened for reading.
                using (var stream = new FileStream(Path.Combine(pathBuild, Path.GetFileName(request.File.FileName)), FileMode.Create))
                {
                    await request.File.CopyToAsync(stream);
                }

                using FileStream readStream = new FileStream(finalPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.DeleteOnClose);

                // ExcelDataReader needs the code-pages encodings registered on .NET Core to decode
                // legacy .xls files.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                // The reader is chosen by extension: the binary reader for .xls, the Open XML
                // reader for .xlsx.
                if (request.File.FileName.EndsWith(".xls"))
                {
                    excelReader = ExcelReaderFactory.CreateBinaryReader(readStream);
                }

                if (request.File.FileName.EndsWith(".xlsx"))
                {
                    excelReader = ExcelReaderFactory.CreateOpenXmlReader(readStream);
                }
                // AsDataSet is called without configuration, so the header arrives as data row 0.
                // That is why the header is checked by hand and every pass starts at row 1.
                result = excelReader.AsDataSet();
                excelReader.Close();

                for (int i = 0; i < result.Tables.Count && i < excelSheets.Length; i++)
                {
                    excelSheets[i] = result.Tables[i];
                }

                // Any count other than exactly nine columns fails before any row is read.
                if (excelSheets[0].Columns.Count < 9 || excelSheets[0].Columns.Count > 9)
                {
                    File.Delete(finalPath);
                    return Result<List<Response>>.Failure("Estructura del archivo incorrecta");
                }

                for (int col = 0; col < excelSheets[0].Columns.Count; col++)
                {
                    // Empty or null cells become empty strings through Convert.ToString, so a
                    // blank header cell fails the comparison below.
                    firstRow[col] = Convert.ToString(excelSheets[0].Rows[0][col]).ToUpper();
                }

                if (!firstRow.SequenceEqual(comparingFirstRow))
                {
                    File.Delete(finalPath);
                    return Result<List<Response>>.Failure("Estructura del encabezado incorrecta");
                }
                // Si debe existir el nuevo usuario y la cuenta debe estar disponible
                // Crea la cuenta
                for (int i = 1; i < excelSheets[0].Rows.Count; i++)
                {
                    // Pass 1: column 1 is the account number and column 0 the user name.
                    cuenta = Convert.ToString(excelSheets[0].Rows[i][1]);
                    string userName = Convert.ToString(excelSheets[0].Rows[i][0]);

                    var user = _context.User.Where(x => x.UserName == userName).FirstOrDefault();

                    // An empty id makes the account lookup below match only accounts stored with
                    // an empty client id.
                    userId = user != null ? user.Id : "";

                    // Buscar cuenta del cliente
                    var getCuenta = _context.CCTCuenta.Where(x => x.IdCliente == userId).Where(x => x.Cuenta == cuenta).FirstOrDefault();
                    // An account is opened only for an existing user who lacks it, and only from a
                    // row whose transaction type in column 3 equals Cargo.
                    if (getCuenta == null && user != null)
                    {
                        if (Convert.ToInt32(excelSheets[0].Rows[i][3]) == (int)ToolBoxEnums.TipoMovimientoEnum.Cargo)
                        {
                            // The row's VALOR sets both the opening and the current balance. For
                            // example, a charge row of 1500 opens the account at 1500/1500.
                            var cuentaData = new CCTCuenta
                            {
                                IdCliente = user.Id,
                                Cuenta = cuenta,
                                CodigoTipoCuenta = Convert.ToInt16(excelSheets[0].Rows[i][2]),
                                FechaApertura = now,
                                SaldoInicial = Convert.ToDecimal(Convert.ToString(excelSheets[0].Rows[i][6])),
                                SaldoActual = Convert.ToDecimal(Convert.ToString(excelSheets[0].Rows[i][6])),
                                FechaUltimoMovimiento = now,
                                Descripcion = null,
                                LimiteDeCredito = 0,
                                diasPlazo = 0
                            };

                            _context.CCTCuenta.Add(cuentaData);
                            // Saved per row so a later row for the same user and account finds it
                            // in the lookup above and does not create it twice.
                            _context.SaveChanges();
                            loadedAccounts++;

                            // Detached so the context does not keep tracking the new account;
                            // later passes load it again from the database.
                            _context.Entry(cuentaData).State = EntityState.Detached;
                        }
                    }
                }

                // Insertar movimiento (datos) de la cuenta
                for (int i = 1; i < excelSheets[0].Rows.Count; i++)
                {
                    // Pass 2: one movement per row, identified by NUMEROTRANSACCION in column 4.
                    rowNumber = rowNumber + 1;
                    string userName = Convert.ToString(excelSheets[0].Rows[i][0]);

                    var user = _context.User.Where(x => x.UserName == userName).FirstOrDefault();
                    string accountData = Convert.ToString(excelSheets[0].Rows[i][1]);
                    string numeroTransaccion = Convert.ToString(excelSheets[0].Rows[i][4]);
                    codigoTipoTransaccionSaldo = Convert.ToInt32(excelSheets[0].Rows[i][3]);
                    // This account lookup matches on account number alone, not on the owning
                    // client.
                    var queryCuenta = _context.CCTCuenta.Where(x => x.Cuenta == accountData).FirstOrDefault();
                    // An existing movement with the same transaction number means the row is
                    // skipped, so re-importing a file does not insert duplicates.
                    var queryCCTMovimiento = _context.CCTMovimiento.Where(x => x.NumeroTransaccion == numeroTransaccion).FirstOrDefault();
                    if (user == null)
                    {
                        // The row is reported but not inserted, because the condition below also
                        // requires the user.
                        response.Add(new Response { Information = $"Usuario no encontrado {userName} en la fila {rowNumber}" });
                    }
                    if (user != null && queryCuenta != null && queryCCTMovimiento == null)
                    {
                        // The registering user is the session user. Fecha is parsed from the
                        // cell's text with the current culture. Column 8 must fit in a 16-bit
                        // integer.
                        var movimientoCuenta = new CCTMovimiento
                        {
                            IdCliente = user.Id,
                            Cuenta = queryCuenta.Cuenta,
                            CodigoTipoTransaccion = Convert.ToInt16(Convert.ToString(excelSheets[0].Rows[i][3])),
                            NumeroTransaccion = Convert.ToString(excelSheets[0].Rows[i][4]),
                            Fecha = Convert.ToDateTime(Convert.ToString(excelSheets[0].Rows[i][5])),
                            Valor = Convert.ToDecimal(Convert.ToString(excelSheets[0].Rows[i][6])),
                            EstatusMovimiento = Convert.ToString(excelSheets[0].Rows[i][7]),
                            FechaRegistro = now,
                            UsuarioRegistro = userData.Id,
                            NumeroDeDocumentoContable = Convert.ToInt16(Convert.ToString(excelSheets[0].Rows[i][8])),
                            TipoPago = 1
                        };
                        _context.CCTMovimiento.Add(movimientoCuenta);
                        // Saved per row so a repeated transaction number later in the same file is
                        // caught by the duplicate check above.
                        _context.SaveChanges();
                        _context.Entry(movimientoCuenta).State = EntityState.Detached;
                    }
                }

                // actualiza el saldo de las cuentas
                for (int i = 1; i < excelSheets[0].Rows.Count; i++)
                {
                    // Pass 3: the same rows again, now applying payments to balances.
                    string userName = Convert.ToString(excelSheets[0].Rows[i][0]);
                    string accountNumber = Convert.ToString(excelSheets[0].Rows[i][1]);
                    // Converted straight from the cell value, unlike the string round-trip used in
                    // the earlier passes.
                    decimal amount = Convert.ToDecimal(excelSheets[0].Rows[i][6]);
                    int numberTransaction = Convert.ToInt32(excelSheets[0].Rows[i][3]);
                    // "None" when the user is missing, so the account lookup below is filtered by
                    // that id and matches no real user's account.
                    var user = _context.User.Where(x => x.UserName == userName).FirstOrDefault(); userId = user == null ? "None" : user.Id;
                    var queryCuenta = _context.CCTCuenta.Where(x => x.Cuenta == accountNumber).Where(x => x.IdCliente == userId).FirstOrDefault();
                    string numeroTransaccion = Convert.ToString(excelSheets[0].Rows[i][4]);
                    var queryCCTMovimiento = _context.CCTMovimiento.Where(x => x.NumeroTransaccion == numeroTransaccion).FirstOrDefault();
                    //aqui se hace el movimiento
                    try
                    {
                        // A missing transaction type makes FirstOrDefault return null; the
                        // .Operacion access then throws and control moves to the raw-SQL fallback.
                        codigoTipoTransaccionSaldo = Convert.ToInt32(_context.CCTTiposDeTransaccion.Where(x => x.CodigoTipoTransaccion == numberTransaction).FirstOrDefault().Operacion);
                    }
                    catch
                    {
                        var query = "select \"Operacion\" as \"Value\" from \"CCTTiposDeTransaccion\" where \"CodigoTipoTransaccion\" = {0}";
                        // Parameterized raw query for the same value. A null result converts to 0
                        // through Convert.ToInt32.
                        codigoTipoTransaccionSaldo = Convert.ToInt32(_context.Database.SqlQueryRaw<string>(query, numberTransaction).AsEnumerable().FirstOrDefault());
                    }

                    // DEBUG: Log para verificar condiciones de pago
                    System.Console.WriteLine($"[EXCEL] Procesando fila {i}: User={userName}, Cuenta={accountNumber}, TipoTrans={numberTransaction}, Monto={amount}");
                    System.Console.WriteLine($"[EXCEL] accountData!=null: {queryCuenta != null}, numberTransaction!=1: {numberTransaction != 1}, queryCCTMovimiento!=null: {queryCCTMovimiento != null}");

                    // Payments apply only to the row owner's account, for non-Cargo rows, and to
                    // an existing movement not yet paid. Charge rows are left out here because
                    // pass 1 already used their amount as the opening balance.
                    if (queryCuenta != null && numberTransaction != (int)ToolBoxEnums.TipoMovimientoEnum.Cargo && queryCCTMovimiento != null && !queryCCTMovimiento.Pagado)
                    {
                        System.Console.WriteLine($"[EXCEL] ✓ Condiciones cumplidas, procesando pago...");
                        // The new balance comes from SetOperaciones using the operation code
                        // looked up above. The change stays tracked until the next save.
                        queryCuenta.SaldoActual = setOperaciones.CalculateCurrentBalance(queryCuenta.SaldoActual, codigoTipoTransaccionSaldo, amount);
                        // Marking the movement paid stops a later import of the same transaction
                        // number from applying it again.
                        queryCCTMovimiento.Pagado = true;
                        loadedMovements++;

                        // Lógica de activación de cuentas por saldo en plazos
                        try
                        {
                            System.Console.WriteLine($"[ACTIVACIÓN] Iniciando proceso para cuenta: {queryCuenta.Cuenta}");
                            System.Console.WriteLine($"[ACTIVACIÓN] Saldo actual de la cuenta: {queryCuenta.SaldoActual}");

                            // ACTIVACIÓN: Cuando el saldo llega a 0
                            if (queryCuenta.SaldoActual == 0 && numberTransaction != 24)
                            {
                                System.Console.WriteLine($"[ACTIVACIÓN] ✓ Saldo es 0, buscando inscripción...");
                                // Buscar inscripción por usuario y cuenta
                                var inscription = await _context.CATInscripciones
                                    .Include(x => x.CATEdiciones)
                                    .FirstOrDefaultAsync(x => x.AppUserId == user.Id
                                        && x.CATEdiciones.CodigoCuenta == queryCuenta.Cuenta
                                        && x.Estado == (int)ToolBoxEnums.InscripcionesEnum.Inscrito);

                                // Only an enrolled inscription whose edition uses this account
                                // code, and that is still inactive, is reactivated; an active one
                                // is left unchanged.
                                if (inscription != null && !inscription.Activo)
                                {
                                    System.Console.WriteLine($"[ACTIVACIÓN] ✓ Inscripción encontrada - ID: {inscription.Id}, EdiciónID: {inscription.CATEdicionesId}");

                                    // Buscar persona por AppUserId
                                    var persona = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == user.Id);

                                    // The DPI from SGPersona is the key used to find the user in
                                    // Moodle.
                                    if (persona != null)
                                    {
                                        System.Console.WriteLine($"[ACTIVACIÓN] ✓ Persona encontrada - DPI: {persona.DPI}");
                                        var toolBox = new Application.Toolbox.ToolBoxHelper();

                                        System.Console.WriteLine($"[ACTIVACIÓN] Buscando usuario en Moodle por DPI: {persona.DPI}");
                                        var searchUserByDpi = await _moodle.searchUserByDpi(persona.DPI);
                                        System.Console.WriteLine($"[ACTIVACIÓN] Resultado de búsqueda en Moodle: {searchUserByDpi}");

                                        // ToolBoxHelper extracts the Moodle user id from the
                                        // search result; a value of 0 or less means no match, and
                                        // nothing is changed.
                                        var idUser = toolBox.getIdUser(searchUserByDpi);
                                        System.Console.WriteLine($"[ACTIVACIÓN] ID de usuario en Moodle: {idUser}");

                                        if (idUser > 0)
                                        {
                                            System.Console.WriteLine($"[ACTIVACIÓN] ✓ Usuario encontrado en Moodle, procediendo a activar...");
                                            System.Console.WriteLine($"[ACTIVACIÓN] Parámetros: UserID={idUser}, CourseID={inscription.CATEdicionesId}, Suspend=false");

                                            // The local edition id is sent as the Moodle course
                                            // id, with suspend set to false.
                                            var activationResult = await _moodle.setSuspendEnrollment(idUser.ToString(), inscription.CATEdicionesId.ToString(), false);
                                            System.Console.WriteLine($"[ACTIVACIÓN] Resultado de activación: {activationResult}");

                                            // Activo is set only after the Moodle call returns.
                                            // This save also writes the pending balance and Pagado
                                            // changes for this row.
                                            inscription.Activo = true;
                                            await _context.SaveChangesAsync();
                                            System.Console.WriteLine($"[ACTIVACIÓN] ✓✓✓ Usuario {persona.DPI} activado en Moodle para el curso {inscription.CATEdicionesId}");
                                            System.Console.WriteLine($"[ACTIVACIÓN] ✓ Campo Activo actualizado a true en la base de datos local");
                                        }
                                        else
                                        {
                                            System.Console.WriteLine($"[ACTIVACIÓN] ✗ Usuario NO encontrado en Moodle (ID = 0)");
                                        }
                                    }
                                    else
                                    {
                                        System.Console.WriteLine($"[ACTIVACIÓN] ✗ Persona NO encontrada en SGPersona para UserID: {user.Id}");
                                    }
                                }
                                else
                                {
                                    System.Console.WriteLine($"[ACTIVACIÓN] ✗ Inscripción NO encontrada para UserID: {user.Id}, Cuenta: {queryCuenta.Cuenta}");
                                }
                            }
                            else
                            {
                                System.Console.WriteLine($"[ACTIVACIÓN] ✗ Saldo no es 0 (Saldo actual: {queryCuenta.SaldoActual}), no se activa");
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Any failure during activation is logged and swallowed, so the
                            // remaining rows still run and the payment changes remain pending for
                            // the final save.
                            System.Console.WriteLine($"[ACTIVACIÓN] ✗✗✗ ERROR al activar usuario en Moodle: {ex.Message}");
                            System.Console.WriteLine($"[ACTIVACIÓN] Stack trace: {ex.StackTrace}");
                        }
                    }
                }
                // Guardar los cambios pendientes
                await _context.SaveChangesAsync();

                // The final save before this line writes balance and Pagado updates for rows that
                // did not trigger an activation save. The summary is added after any missing-user
                // messages.
                response.Add(new Response { Information = $"Se cargaron {loadedAccounts} cuentas y se operacion {loadedMovements} movimientos" });
                // Removes the saved upload once all three passes have finished.
                File.Delete(finalPath);
                return Result<List<Response>>.Success(response);
            }
        }
    }
}
