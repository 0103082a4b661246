/*
 * Imports people from an uploaded Excel sheet in two passes over the same parsed table. The
 * handler first checks the caller's session, the Moodle configuration and the file's presence and
 * extension. It then writes the upload to a uniquely named file beside the application and reads
 * it into a DataSet; the first sheet's header row must match 26 expected column names in order.
 * The first pass creates an Identity user and an SGPersona for each valid row whose username is
 * new, saving each persona at once. The second pass enrolls each row's user in the edition named
 * by its account code, opening an account with charge movements and enrolling the user in Moodle,
 * and saves all of that in one call at the end; per-row outcomes come back as messages in the
 * returned list.
 */
using System;
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using Persistence;
using AutoMapper;
using Application.Interfaces;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Domain;
using Microsoft.AspNetCore.Identity;
using Application.DTOs;
using Application.ExternalServices;
using static Application.Toolbox.ToolBoxEnums;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using ExcelDataReader;
using System.Linq;
using Application.Operaciones;
using Application.Core;
using Application.Toolbox;
using Application.Settings;

namespace Application.CAT_Convenios
{
    public class ImportData
    {
        public ImportData()
        {

        }


        /// <summary>
        /// MediatR request carrying the uploaded spreadsheet; a null or zero-length file is
        /// rejected by the handler before anything is written to disk.
        /// </summary>
        public class Command : IRequest<Result<List<ResponseDto>>>
        {
            public IFormFile File { get; set; }
        }

        /// <summary>
        /// Runs the whole import within one request on one DataContext, so entities tracked during
        /// the second pass accumulate until its final SaveChangesAsync.
        /// </summary>
        public class Handler : IRequestHandler<Command, Result<List<ResponseDto>>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly UserManager<AppUser> _userManager;
            private readonly Moodle _moodle;
            /// <summary>
            /// The helper is constructed here rather than injected; its validators, date helper,
            /// Moodle configuration check and Moodle id parser are used throughout Handle.
            /// </summary>
            private readonly ToolBoxHelper _toolBox;

            public Handler(IUserAccessor userAccessor, DataContext context, UserManager<AppUser> userManager, Moodle moodle)
            {
                _userAccessor = userAccessor;
                _context = context;
                _userManager = userManager;
                _moodle = moodle;
                _toolBox = new ToolBoxHelper();
            }

            /// <summary>
            /// Checks that fail before the file is copied return Failure, and so does a header that
            /// does not match; after the header check, a problem in a row never aborts the loop, it
            /// only adds a message and skips that row.
            /// </summary>
            public async Task<Result<List<ResponseDto>>> Handle(Command request, CancellationToken cancellationToken)
            {
                List<ResponseDto> response = new List<ResponseDto>();

                // recordsCounter counts personas saved in the first pass; inscripciones counts
                // enrollments queued in the second pass, whether or not the Moodle steps for that
                // row succeed.
                int recordsCounter = 0;
                int inscripciones = 0;

                // One SetOperaciones instance serves both the session check here and the
                // CreateMovement calls of the second pass; a null result from userHasActiveSession
                // means there is no session.
                SetOperaciones operaciones = new SetOperaciones(_context, _userAccessor);
                if (operaciones.userHasActiveSession() == null)
                {
                    return Result<List<ResponseDto>>.Failure("Debe tener una sesión activa para realizar esta acción");
                }

                if(_toolBox.CheckConfMoodle() == false)
                {
                    return Result<List<ResponseDto>>.Failure("Se encontró un error con la configuración de Moodle. Contacta al administrador");
                }

                if (request.File == null || request.File.Length < 1)
                {
                    return Result<List<ResponseDto>>.Failure("Debe de subir un archivo (en formato excel)");

                }

                // The extension test is case-sensitive, so a name ending in .XLSX is rejected; a
                // name ending in .xlsx does not end with .xls, so each accepted name matches
                // exactly one reader branch below.
                if (!request.File.FileName.EndsWith(".xls") && !request.File.FileName.EndsWith(".xlsx"))
                {
                    return Result<List<ResponseDto>>.Failure("Formato de archivo incorrecto (Debe de ser un formato excel)");
                }

                var path = AppDomain.CurrentDomain.BaseDirectory;
                var extension = request.File.FileName.EndsWith(".xlsx") ? ".xlsx" : ".xls";
                // A GUID in N format (32 hex digits, no hyphens) gives each upload its own file
                // name in the application base directory, so concurrent imports do not overwrite
                // each other.
                var finalPath = Path.Combine(path, Guid.NewGuid().ToString("N") + extension);


                // The using block closes the write stream before the file is reopened for reading.
                using (var stream = new FileStream(finalPath, FileMode.Create))
                {
                    await request.File.CopyToAsync(stream, cancellationToken);
                }

                // This read stream is disposed in the finally block, which also deletes the
                // temporary file on every exit from the try.
                var fs = new FileStream(finalPath, FileMode.Open, FileAccess.Read);

                try
                {
                    // ExcelDataReader needs the code-page encodings registered on .NET Core to
                    // decode legacy .xls files.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    IExcelDataReader reader = null;

                    if (request.File.FileName.EndsWith(".xls"))
                    {
                        reader = ExcelReaderFactory.CreateBinaryReader(fs);
                    }
                    else if (request.File.FileName.EndsWith(".xlsx"))
                    {
                        reader = ExcelReaderFactory.CreateOpenXmlReader(fs);
                    }




                    if (reader != null)
                    {
                        // With default settings AsDataSet keeps the header as an ordinary first
                        // row, so the header is read from Rows[0] and data rows start at index 1;
                        // only the first sheet is used.
                        var result = reader.AsDataSet();
                        reader.Close();

                        var excelSheet = result.Tables[0];
               

                        // Exactly 26 columns are required; a sheet with more or fewer columns is
                        // rejected before any names are compared.
                        if (excelSheet.Columns.Count != 26)
                        {
                            File.Delete(finalPath);
                            return Result<List<ResponseDto>>.Failure("Estructura del archivo incorrecta");
                        }

                        var columnNames = new string[] {"USERNAME","DPI","NOMBRES","APELLIDOS","FECHANACIMIENTO","GENERO","IDENTIDADCULTURAL","COMUNIDADLINGUISTICA","NIT","NACIONALIDAD","REDEPARTAMENTO","REMUNICIPIO","CELULAR","PROGRADOACADEMICO","PROPROFESIONUOFICIO","LABACTIVIDADECONOMICA","LABENTIDAD","LABDEPENDENCIA","LABPUESTOFUNCIONAL","LABRENGLON","LABEMPRESA","LOGFECHAREGISTRO","EMAIL","CODIGOCUENTAEDICION","CODIGOINSTITUCIONAL","DELEGACION"};

                        var excelColumns = new string[excelSheet.Columns.Count];

                        for (int i = 0; i < excelSheet.Columns.Count; i++)
                        {
                            // Header cells are upper-cased, so 'dpi' and 'Dpi' both match, but the
                            // order must still match exactly because SequenceEqual compares
                            // position by position.
                            excelColumns[i] = Convert.ToString(excelSheet.Rows[0][i]).ToUpper();
                        }

                        if (!excelColumns.SequenceEqual(columnNames))
                        {
                            File.Delete(finalPath);
                            return Result<List<ResponseDto>>.Failure("Estructura del archivo incorrecta");

                        }

                        // First pass: create accounts for new usernames, starting at the first
                        // data row.
                        int rowIndex = 1;


                        for (; rowIndex < excelSheet.Rows.Count; rowIndex++)
                        {
                            // currentRow is the row number a user sees in the spreadsheet: data
                            // index 1 is sheet row 2 because of the header.
                            int currentRow = rowIndex + 1;
                            string userName = Convert.ToString(excelSheet.Rows[rowIndex][0]);
                            string dpi = Convert.ToString(excelSheet.Rows[rowIndex][1]);
                            string nombres = Convert.ToString(excelSheet.Rows[rowIndex][2]);
                            string apellidos = Convert.ToString(excelSheet.Rows[rowIndex][3]);
                            string fechaString = Convert.ToString(excelSheet.Rows[rowIndex][4]);
                            // An unparseable birth date does not reject the row; the persona then
                            // gets a null FechaNacimiento.
                            bool validFechaNacimiento = DateTime.TryParse(fechaString, out DateTime fechaNacimiento);
                            string nit = Convert.ToString(excelSheet.Rows[rowIndex][8]);
                            string email =Convert.ToString(excelSheet.Rows[rowIndex][22]);
                            // Rows skipped in this pass are still visited by the second pass,
                            // which may report them again.
                            if (string.IsNullOrWhiteSpace(userName))
                            {
                                response.Add(new ResponseDto { Information = $"Error: Usuario no encontrado en la fila {currentRow}" });
                                continue;
                            }
                            // The order of these checks decides the message. If both values are
                            // invalid, one combined message is added; otherwise DPI is checked
                            // before NIT. For example, a valid DPI with an invalid NIT reaches the
                            // third check and reports only the NIT.
                            if (!_toolBox.DpiValidator(dpi) && !_toolBox.NitValidator(nit))
                            {
                                response.Add(new ResponseDto { Information = $"Error: Problema con NIT {nit} y DPI {dpi} en la fila {currentRow} - fila ignorada." });
                                continue;
                            }
                            if (!_toolBox.DpiValidator(dpi))
                            {
                                response.Add(new ResponseDto { Information = $"Error: Problema con DPI {dpi} en la fila {currentRow} - fila ignorada." });
                                continue;
                            }

                            if (!_toolBox.NitValidator(nit))
                            {
                                response.Add(new ResponseDto { Information = $"Error: Problema con NIT {nit} en la fila {currentRow} - fila ignorada." });
                                continue;
                            }


                            // An existing username is neither updated nor reported here; the row
                            // just falls through to enrollment in the second pass.
                            var existingUser = await _context.Users.FirstOrDefaultAsync(w => w.UserName == userName, cancellationToken);
                            // When there is no user, the id becomes the text "null", so the
                            // persona lookup still runs and only matches an SGPersona whose
                            // AppUserId equals that text.
                            string existingUserId = existingUser != null ? existingUser.Id : "null";
                            var existingUserData = await _context.SGPersona.FirstOrDefaultAsync(w => w.AppUserId == existingUserId, cancellationToken);


                            // An SGPersona is only created together with a new Identity user; when
                            // the user already exists this block is skipped whatever the persona
                            // lookup returned.
                            if (existingUser == null && existingUserData == null)
                            {
                      
                                var newUser = new AppUser { DisplayName = nombres + " " + apellidos };
                                newUser.UserName = userName;
                                newUser.Email = email;

                                // UserManager.CreateAsync persists the user with the shared
                                // default password from settings; if it fails, for example because
                                // a password or username rule rejects the value, no persona is
                                // created for this row.
                                var userCreated = await _userManager.CreateAsync(newUser, AppSettings.Current.DefaultPassword);

                                if (!userCreated.Succeeded)
                                {
                                    response.Add(new ResponseDto { Information = $"Error al crear usuario en la fila {currentRow}" });
                                    continue;
                                }
                                string newId = newUser.Id;
                                try
                                {
                                    // The delegation comes from column 25 and falls back to 0 when
                                    // the cell is not an integer, e.g. "7" gives 7 and "Sede"
                                    // gives 0.
                                    int delegacionId;
                                    var newPersona = new SGPersona
                                    {
                                        AppUserId = newId,
                                        DPI = dpi,
                                        Nombres = nombres,
                                        Apellidos = apellidos,
                                        FechaNacimiento = validFechaNacimiento ? fechaNacimiento.ToString("yyyy-MM-dd") : null, // Use the parsed date here
                                        Genero = Convert.ToString(excelSheet.Rows[rowIndex][5]),
                                        IdentidadCultural = Convert.ToString(excelSheet.Rows[rowIndex][6]),
                                        ComunidadLinguistica = Convert.ToString(excelSheet.Rows[rowIndex][7]),
                                        NIT = nit,
                                        Nacionalidad = Convert.ToString(excelSheet.Rows[rowIndex][9]),
                                        ReDepartamento = Convert.ToString(excelSheet.Rows[rowIndex][10]),
                                        ReMunicipio = Convert.ToString(excelSheet.Rows[rowIndex][11]),
                                        Celular = Convert.ToString(excelSheet.Rows[rowIndex][12]),
                                        ProGradoAcademico = Convert.ToString(excelSheet.Rows[rowIndex][13]),
                                        ProProfesionUOficio = Convert.ToString(excelSheet.Rows[rowIndex][14]),
                                        isMigratedUser = true,
                                        CATDelegacionId = int.TryParse(Convert.ToString(excelSheet.Rows[rowIndex][25]), out delegacionId) ? delegacionId : 0
                                    };

                                    _context.SGPersona.Add(newPersona);

                                    // Saving per row commits each persona on its own, so a failure
                                    // on a later row does not undo earlier ones, and an exception
                                    // here only skips this row; the Identity user created above is
                                    // kept either way.
                                    var personaCreated = await _context.SaveChangesAsync(cancellationToken) > 0;
                                    // Detaching stops the context from tracking the saved persona,
                                    // so the SaveChangesAsync at the end of the second pass does
                                    // not include it.
                                    _context.Entry(newPersona).State = EntityState.Detached;

                                    if (!personaCreated)
                                    {
                                        response.Add(new ResponseDto { Information = $"Error al crear datos de cuenta en la fila {currentRow}" });
                                        continue;
                                    }
                                    else
                                    {
                                        recordsCounter++;
                                    }
                                }
                                catch (Exception e)
                                {
                                    response.Add(new ResponseDto { Information = $"Error al guardar datos en la fila {currentRow}: {e.Message}" });
                                    continue;
                                }
                                
                            }

                        }

                        // The sheet is already held in the DataSet, so the file is not read again
                        // after this point.
                        File.Delete(finalPath);
                        // The count covers only new accounts; rows with an existing username are
                        // not included.
                        response.Add(new ResponseDto { Information = $"Información cargada correctamente. Se crearon {recordsCounter} cuentas." });

                        // Second pass: enroll each data row, including rows whose username existed
                        // before the import.
                        rowIndex = 1;

                        for (; rowIndex < excelSheet.Rows.Count; rowIndex++)
                        {


                            var currentRow = rowIndex + 1;
                            string userName = Convert.ToString(excelSheet.Rows[rowIndex][0]);
                            string codigoCuenta = Convert.ToString(excelSheet.Rows[rowIndex][23]);
                            string codigoInstitucional = Convert.ToString(excelSheet.Rows[rowIndex][24]);

                            // All lookups run before the checks below, and the check order
                            // (edition, convenio, payment plan, user, existing enrollment) decides
                            // which message a row gets; a missing edition gives edicionId 0, and
                            // the convenio and quota lookups then search by 0.
                            var edicion = await _context.CATEdiciones.Include(x => x.CATCursos).
                                        FirstOrDefaultAsync(x => x.CodigoCuenta == codigoCuenta, cancellationToken);



                            var userQuery = await _context.Users.FirstOrDefaultAsync(x => x.UserName == userName, cancellationToken);
                            int edicionId = edicion != null ? edicion.Id : 0;
                            var convenio = await _context.CATConvenios.Include(x => x.SGTEntidad).
                                FirstOrDefaultAsync(x => x.CATEdicionesId == edicionId && x.CodigoInstitucional == codigoInstitucional, cancellationToken);

                            // Only the first payment plan row found for the edition is used; its
                            // Monto becomes the account's opening balance.
                            var cuota = await _context.CCTPlanCuotas.FirstOrDefaultAsync(x => x.CATEdicionesId == edicionId, cancellationToken);

                            // When there is no user, the id becomes the text "none", so both
                            // enrollment lookups still run and only match that exact text.
                            var userId = userQuery != null ? userQuery.Id : "none";
                            // Las inscripciones de filas anteriores del archivo aún no están guardadas.
                            var inscripcionExistente = _context.CATInscripciones.Local.FirstOrDefault(x => x.AppUserId == userId && x.CATEdicionesId == edicionId)
                                ?? await _context.CATInscripciones.FirstOrDefaultAsync(x => x.AppUserId == userId && x.CATEdicionesId == edicionId, cancellationToken);

                            if (edicion == null)
                            {
                                response.Add(new ResponseDto { Information = $"No se encontró una edición asociada al código de cuenta {codigoCuenta}" });
                                continue;
                            }

                            if (convenio == null)
                            {
                                response.Add(new ResponseDto { Information = $"No se encontró ningún convenio asociado al código de cuenta de la edición" });
                                continue;
                            }

                            if (cuota == null)
                            {
                                response.Add(new ResponseDto { Information = $"No se encontraron cuotas asociadas a la edición {codigoCuenta}" });
                                continue;
                            }
                            if (userQuery == null)
                            {
                                response.Add(new ResponseDto { Information = $"Error: Usuario no encontrado en la fila {currentRow}" });
                                continue;
                            }
                            if (inscripcionExistente != null)
                            {
                                response.Add(new ResponseDto() { Information = $"La persona en la fila {currentRow} ya se encuentra inscrita en esta edición" });
                                continue;
                            }



                            // The limit is compared with the number of data rows in the whole
                            // file, not with enrollments made so far; with 30 data rows and
                            // Participantes 25, every row tied to that convenio is rejected.
                            // Passing this check means Participantes is at least 1, because the
                            // loop only runs when there is at least one data row, so the division
                            // below never divides by zero.
                            if (convenio.Participantes < excelSheet.Rows.Count - 1)
                            {
                                response.Add(new ResponseDto() { Information = $"La cantidad de participantes permitida ({convenio.Participantes}) es menor a la enviada en el archivo excel ({excelSheet.Rows.Count - 1})." });
                                continue;
                            }




                            // Worked example: Monto 1000 and Descuento 20 give a discount of 200,
                            // leaving 800; split over 40 participants, montoExoneracion is 20. The
                            // calculation is done in double and converted to decimal only when the
                            // charge is created.
                            double montoDescuento = (double)convenio.Monto * ((double)convenio.Descuento / 100);
                            double montoExoneracion = ((double)convenio.Monto - montoDescuento) / convenio.Participantes;

                            CATInscripciones newInscripcion = new CATInscripciones
                            {
                                AppUserId = userQuery.Id,
                                CATEdicionesId = edicion.Id,
                                FechaCreacion = _toolBox.todayDate(),
                                CodigoInstitucional = convenio.CodigoInstitucional,
                                Estado = (int)InscripcionesEnum.Inscrito,
                                Institucion = convenio.SGTEntidad.Entidad
                            };

                            // CupoActual is raised on the tracked edition and saved with the
                            // enrollment at the end; later lookups of the same edition return this
                            // already tracked instance, so each enrolled row of that edition adds
                            // one.
                            edicion.CupoActual += 1;
                            _context.CATInscripciones.Add(newInscripcion);

                            // CodigoTipoCuenta is the first two characters of the course code,
                            // e.g. "12ABC" gives 12. A code shorter than two characters, or one
                            // not starting with two digits, throws here; this loop has no catch,
                            // so the exception leaves Handle after the finally block.
                            var account = new CCTCuenta
                            {
                                IdCliente = userQuery.Id,
                                Cuenta = edicion.CodigoCuenta,
                                CodigoTipoCuenta = Convert.ToInt32(edicion.CATCursos.CodigoCurso.Substring(0, 2)),
                                FechaApertura = DateTime.Now,
                                SaldoInicial = cuota.Monto,
                                SaldoActual = cuota.Monto,
                                FechaUltimoMovimiento = DateTime.Now,
                                Descripcion = edicion.CATCursos.Nombre,
                                LimiteDeCredito = 0,
                                diasPlazo = 0
                            };

                            _context.CCTCuenta.Add(account);

                            // When PagoExoneracion is 1, only this participant's share computed
                            // above is charged. Any other value charges the full convenio Monto,
                            // offsets it at once with a discharge of the same amount, and sets the
                            // balance to 0, while SaldoInicial keeps the plan amount.
                            if (convenio.PagoExoneracion == 1)
                            {
                                operaciones.CreateMovement(userQuery.Id, account.Cuenta, (int)TipoMovimientoEnum.Cargo, (decimal)montoExoneracion, edicion.CATCursos.CodigoCurso, 0, 0);
                            }
                            else
                            {
                                operaciones.CreateMovement(userQuery.Id, account.Cuenta, (int)TipoMovimientoEnum.Cargo, convenio.Monto, edicion.CATCursos.CodigoCurso, 0, 0);
                                operaciones.CreateMovement(userQuery.Id, account.Cuenta, (int)TipoMovimientoEnum.Descargo, convenio.Monto, edicion.CATCursos.CodigoCurso, 0, 0);
                                account.SaldoActual = 0;
                            }

                            // The counter rises as soon as the enrollment and account are queued,
                            // before Moodle is contacted, so a row whose Moodle steps fail is
                            // still counted and saved.
                            inscripciones++;



                            // When the user has no persona, the Moodle steps are skipped and no
                            // message is added.
                            var userData =  await _context.SGPersona.
                                FirstOrDefaultAsync(x => x.AppUserId == userQuery.Id, cancellationToken);
                            if (userData != null)
                            {
                                // A getIdUser result of 0 or less means the DPI was not found in
                                // Moodle; the user is then created and searched again after a 2.5
                                // second pause.
                                int moodleUserId = _toolBox.getIdUser(await _moodle.searchUserByDpi(userData.DPI));
                                if (moodleUserId <= 0)
                                {
                                    await _moodle.CreateMoodleUser(userData);
                                    await Task.Delay(2500);
                                    moodleUserId = _toolBox.getIdUser(await _moodle.searchUserByDpi(userData.DPI));

                                }
                                if (moodleUserId > 0)
                                {
                                    bool enrolled = false;
                                    int attempts = 0;
                                    int maxAttempts = 3;
                                    // Up to three attempts, with a 2.5 second pause between
                                    // attempts but none after the last; any exception in the try,
                                    // including one from a custom-field update, repeats the whole
                                    // enrollment call.
                                    while (!enrolled && attempts < maxAttempts)
                                    {
                                        try
                                        {
                                            var enrollResult = await _moodle.enrollStudentToCourse("5", moodleUserId.ToString(), edicion.Id.ToString(), false);
                                            // The reply is text, so one starting with "Error" or
                                            // containing "exception" is turned into an exception
                                            // to reach the retry path.
                                            if (enrollResult.StartsWith("Error") || enrollResult.Contains("exception"))
                                            {
                                                throw new Exception(enrollResult);
                                            }

                                            // If this user has an approved certification request
                                            // for the course, codigocert is set to "cc"; otherwise
                                            // it is set to "sc" only when the convenio has no
                                            // certification, and left unchanged when it has.
                                            if(await _context.CATCertificacionSolicitudes.AnyAsync(x => x.AppUserId == userQuery.Id && x.CATCursosId == edicion.CATCursosId && x.Estado == Domain.CATCertificacionSolicitud.Enum.Aprobada))
                                            {
                                                await _moodle.UpdateUserCustomField(moodleUserId.ToString(), "codigocert", "cc");
                                            }
                                            else
                                            {
                                                if (!convenio.Certificacion)
                                                {
                                                    await _moodle.UpdateUserCustomField(moodleUserId.ToString(), "codigocert", "sc");

                                                }
                                            }
                                            
                                            enrolled = true;
                                        }
                                        catch (Exception)
                                        {
                                            attempts++;
                                            if (attempts < maxAttempts)
                                            {
                                                await Task.Delay(2500);
                                            }
                                        }
                                    }
                                    // A failed Moodle enrollment only adds a message; the
                                    // enrollment and account stay queued for the save below.
                                    if (!enrolled)
                                    {
                                        response.Add(new ResponseDto { Information = $"Error: No se pudo matricular en Moodle a la persona de la fila {currentRow}" });
                                    }
                                }
                                else
                                {
                                    response.Add(new ResponseDto { Information = $"Error: No se encontró ni se pudo crear el usuario de Moodle de la persona en la fila {currentRow}" });
                                }
                            }

                        }

                        // One save commits every enrollment, account and CupoActual change queued
                        // in this pass; Moodle changes made during the loop are not undone if this
                        // save throws.
                        await _context.SaveChangesAsync(cancellationToken);
                        response.Add(new ResponseDto { Information = $"Se guardaron {inscripciones} inscripciones" });

                        return Result<List<ResponseDto>>.Success(response);
                    }

                    // Reached only when no reader was created for the file.
                    File.Delete(finalPath);
                    return Result<List<ResponseDto>>.Failure("No se pudo leer el archivo excel");

                }
                finally
                {
                    // Runs on every return and on exceptions, disposing the read stream and
                    // deleting the temporary file; File.Delete does not throw when the file is
                    // already gone.
                    if(fs != null)
                    {
                        fs.Dispose();
                    }
                    File.Delete(finalPath);
                }
                    


            }


        }
    }
}
