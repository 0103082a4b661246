using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using Persistence;
using Domain;
using Application.Core;
using Application.Interfaces;
using Application.Operaciones;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Application.Toolbox;
using ExcelDataReader;
using Application.SetQuery;
using System.Net.Http;

namespace Application.Bank
{
    /// <summary>
    /// Imports an Excel sheet of bank deposit slips in two passes. The first pass validates every
    /// row and stores it in RIBTInap with its error flag. The second pass posts account movements
    /// only for rows that passed, then activates paid-up enrolments in Moodle.
    /// </summary>
    public class Load
    {
        public class Response
        {
            public string Information { get; set; }
        }
        public class Command : IRequest<Result<List<Response>>>
        {
            public IFormFile File { get; set; }
        }



        public class Handler : IRequestHandler<Command, Result<List<Response>>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly Application.ExternalServices.Moodle _moodle;

            public Handler(DataContext context, IUserAccessor userAccessor, Application.ExternalServices.Moodle moodle)
            {
                _moodle = moodle;
                _context = context;
                _userAccessor = userAccessor;
            }

            /// <summary>
            /// True when the same person (NIT and DPI) already has a stored slip on this date under
            /// a different slip number.
            /// </summary>
            public bool sameUserSameDate(DateTime _date, string _nit, string _dpi, string _boleta){
                return _context.RIBTInap.Where(x=>  x.Fecha == _date )
                                        .Where(x=>  x.NitEstudiante == _nit)
                                        .Where(x=>  x.DpiEstudiante == _dpi)
                                        .Where(x=>  x.Boleta != _boleta).FirstOrDefault() != null;
            }
            public async Task<Result<List<Response>>> Handle(Command request, CancellationToken cancellationToken)
            {
                
                IExcelDataReader? reader = null;
                var res = new DataSet();
                // Sized to the 14 expected headers. The exact column-count check below keeps the
                // header loop inside this array.
                var headers = new string[14];
                // Holds at most the first two sheets; only sheet 0 is read.
                var excelSheets = new DataTable[2];
                var fechaString = "";
                DateTime fechaBoleta;
                string _boleta = "";
                var boletasGuardadas = 0;
                var filaActual = 0;
                var otraFila = 0;
                var correct = true;
                var currentDateTime = DateTime.Now;
                var montoConverted = 0.0M;
                var errorLog = "";
                var error = false;
                var codCapacitacion = "";
                var filasConError = new List<int>();
                var monto = 0.0M;
                var listaRst = new List<Response>();
                var setOperaciones = new SetOperaciones(_context, _userAccessor);
                var setQuerys = new SetQuerys(_context);
                var codigoTrans = 0;
                var countMov = 0;

                var encabezadoExcel = new string[]{
                    "DESCRIPCION",
                    "AGENCIA",
                    "FECHA",
                    "BOLETA",
                    "CODIGO",
                    "NIT",
                    "DPI",
                    "MONTO",
                    "NOMBRE Y APELLIDO",
                    "REC.ELECTRONICO",
                    "EFECTIVO",
                    "CH.PROPIOS",
                    "CH.LOCALES",
                    "TOTAL"
                };
                var toolBox = new ToolBoxHelper();
                if (request.File == null || request.File.Length < 1)
                {
                    return Result<List<Response>>.Failure("Debe de subir un archivo (en formato excel");
                }

                // EndsWith is case-sensitive here, so a name ending in ".XLSX" is rejected.
                if (!request.File.FileName.EndsWith(".xls") && !request.File.FileName.EndsWith(".xlsx"))
                {
                    return Result<List<Response>>.Failure("Formato de archivo incorrecto (Debe de ser un formato excel)");
                }

                var _path = AppDomain.CurrentDomain.BaseDirectory;

                // Path.GetFileName drops any directory part of the client-supplied name, so the
                // copy is written into the application base directory.
                var filePath = Path.Combine(
                    _path,
                    Path.GetFileName(request.File.FileName)
                );

                // The write stream must be closed before the same path is reopened for reading
                // below.
                using (var stream =
                    new FileStream(filePath, FileMode.Create))
                {
                    await request.File.CopyToAsync(stream);




                }

                var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                // ExcelDataReader needs the code-page encodings to read legacy .xls files on .NET
                // Core.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                try
                {
                    if (request.File.FileName.EndsWith(".xls"))
                        reader = ExcelReaderFactory.CreateBinaryReader(fs);
                    if (request.File.FileName.EndsWith(".xlsx"))
                        reader = ExcelReaderFactory.CreateOpenXmlReader(fs);

                }
                catch
                {
                    fs.Close();
                    File.Delete(filePath);
                    return Result<List<Response>>.Failure("Ocurrio un error al abrir el archivo asegurate que sea un formato excel valido");
                }

                // AsDataSet without configuration treats no row as a header. Row 0 holds the
                // column titles, which is why the data loops start at index 1.
                res = reader.AsDataSet();
                reader.Close();
                int s;

                for (s = 0; s < res.Tables.Count && s < excelSheets.Length; s++)
                {
                    excelSheets[s] = res.Tables[s];
                }
                if (excelSheets[0].Columns.Count < 14 || excelSheets[0].Columns.Count > 14)
                {
                    File.Delete(filePath);
                    return Result<List<Response>>.Failure("Estructura del archivo incorrecta");
                }

                for (int j = 0; j < excelSheets[0].Columns.Count; j++)
                {
                    // Upper-casing makes the title match case-insensitive. Column order still has
                    // to match exactly for SequenceEqual.
                    headers[j] = Convert.ToString(excelSheets[0].Rows[0][j]).ToUpper();
                }

                if (!encabezadoExcel.SequenceEqual(headers))
                {
                    File.Delete(filePath);
                    return Result<List<Response>>.Failure("Estructura del encabezado incorrecta");
                }


                for (int i = 1; i < excelSheets[0].Rows.Count; i++)
                {
                    // 1-based spreadsheet row shown to the user. Data index 1 is sheet row 2,
                    // because row 1 holds the titles.
                    filaActual = i + 1;
                    fechaString = Convert.ToString(excelSheets[0].Rows[i][2]);
                    var nit = Convert.ToString(excelSheets[0].Rows[i][5]);
                    var dpi = Convert.ToString(excelSheets[0].Rows[i][6]);
                    var boleta = Convert.ToString(excelSheets[0].Rows[i][3]);
                    correct = decimal.TryParse(Convert.ToString(excelSheets[0].Rows[i][7]), out monto);
                    // Hyphens are removed before comparing, matching how Boleta is stored below.
                    // "12-34" and "1234" count as the same slip.
                    var validBoleta = _context.RIBTInap.FirstOrDefault(x => x.Boleta == boleta.Replace("-", ""));

                    // Tries the strict dd/MM/yyyy form first. The culture-dependent fallback
                    // covers cells the reader returns as dates, whose string form follows the
                    // current culture.
                    var validDate = DateTime.TryParseExact(
                        fechaString,
                        "dd/MM/yyyy",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out fechaBoleta
                    );
                    if (!validDate)
                    {
                        validDate = DateTime.TryParse(fechaString, out fechaBoleta);
                    }


                    // When both NIT and DPI are invalid, the row gets this combined message plus
                    // the two individual ones below.
                    if (!toolBox.NitValidator(nit) && !toolBox.DpiValidator(dpi))
                    {
                        filasConError.Add(filaActual);
                        error = true;
                        errorLog = $"Ocurrio un error con el numero de nit {nit} y dpi {dpi} en la fila {filaActual}";
                        listaRst.Add(new Response
                        {
                            Information = errorLog
                        });
                    }
                    if (!validDate)
                    {
                        filasConError.Add(filaActual);
                        error = true;
                        errorLog = $"Ocurrio un error con fecha {fechaString} en la fila el formato debe de ser dd/MM/yyyy {filaActual}";
                        listaRst.Add(new Response
                        {
                            Information = errorLog
                        });
                    }
                    if (!toolBox.NitValidator(nit))
                    {
                        filasConError.Add(filaActual);
                        error = true;
                        errorLog = $"Ocurrio un error con el numero de nit {nit} en la fila {filaActual}";
                        listaRst.Add(new Response
                        {
                            Information = errorLog
                        });
                    }
                    if (!toolBox.DpiValidator(dpi))
                    {
                        filasConError.Add(filaActual);
                        error = true;
                        errorLog = $"Ocurrio un error con el numero de dpi {dpi} en la fila {filaActual}";
                        listaRst.Add(new Response
                        {
                            Information = errorLog
                        });
                    }
                    if (!correct)
                    {
                        filasConError.Add(filaActual);
                        error = true;
                        errorLog = $"Ocurrio un error con el monto {Convert.ToString(excelSheets[0].Rows[i][7])} en la fila {filaActual}";
                        listaRst.Add(new Response
                        {
                            Information = errorLog
                        });
                    }
                    if (!setQuerys.findUser(nit, dpi))
                    {
                        filasConError.Add(filaActual);
                        error = true;
                        errorLog = $"No se encontro informacion asociada a la persona {Convert.ToString(excelSheets[0].Rows[i][8])}";
                        listaRst.Add(new Response
                        {
                            Information = errorLog
                        });
                    }
                    if(validBoleta != null){
                        filasConError.Add(filaActual);
                        error = true;
                        errorLog = $"Ya se encuentra un movimiento cargado para la persona {Convert.ToString(excelSheets[0].Rows[i][8])} en la fila {filaActual}";
                        listaRst.Add(new Response
                        {
                            Information = errorLog
                        });
                    }



                    // Starts at index filaActual (i + 1), so only later rows are compared. Only
                    // the current, earlier row is flagged. For example, i = 1 (sheet row 2) scans
                    // from index 2 (sheet row 3). otraFila is the later row's sheet number.
                    for (int j = filaActual; j < excelSheets[0].Rows.Count; j++)
                    {
                        otraFila = j + 1;
                        if (nit == Convert.ToString(excelSheets[0].Rows[j][5]) && dpi == Convert.ToString(excelSheets[0].Rows[j][6]) && fechaString == Convert.ToString(excelSheets[0].Rows[j][2]) && boleta != Convert.ToString(excelSheets[0].Rows[j][3]))
                        {
                            filasConError.Add(filaActual);
                            error = true;
                            errorLog = $"La persona {Convert.ToString(excelSheets[0].Rows[i][8])} esta realizando dos pagos el mismo dia en la fila {otraFila}";
                            listaRst.Add(new Response
                            {
                                Information = errorLog
                            });
                        }
                    }

                    // Every row is stored, including failed ones. Log keeps only the last message
                    // for the row, because errorLog is overwritten by each check.
                    var newBill = new RITInap
                    {

                        Descripcion = Convert.ToString(excelSheets[0].Rows[i][0]),
                        Agencia = Convert.ToString(excelSheets[0].Rows[i][1]),
                        Fecha = fechaBoleta,
                        Boleta = boleta.Replace("-", ""),
                        CodigoCapacitacion = Convert.ToString(excelSheets[0].Rows[i][4]),
                        NitEstudiante = nit,
                        DpiEstudiante = dpi,
                        Monto = monto,
                        NombreCompleto = Convert.ToString(excelSheets[0].Rows[i][8]),
                        RecElectronico = Convert.ToString(excelSheets[0].Rows[i][9]),
                        Efectivo = excelSheets[0].Rows[i].IsNull(10) ? 0 : Convert.ToDecimal(excelSheets[0].Rows[i][10]),
                        ChequesPropios = Convert.ToString(excelSheets[0].Rows[i][11]),
                        ChequesLocales = Convert.ToString(excelSheets[0].Rows[i][12]),
                        Total = excelSheets[0].Rows[i].IsNull(13) ? 0 : Convert.ToDecimal(excelSheets[0].Rows[i][13]),
                        Log = errorLog != "" ? errorLog : null,
                        Error = error

                    };
                    _context.RIBTInap.Add(newBill);

                    // Saved one row at a time. error and errorLog are reset only after a
                    // successful save, so every row starts clean.
                    try
                    {
                        if (await _context.SaveChangesAsync() > 0)
                        {
                            boletasGuardadas++;
                        }
                        error = false;
                        errorLog = "";
                    }
                    catch
                    {

                        listaRst.Add(new Response
                        {
                            Information = $"Ocurrio un error al guardar la informacion revisa que el formato de los datos sea el correcto el ultimo registro fue en la fila {filaActual}"
                        });
                       // Returns early as Success so the caller still receives the collected
                       // messages. Rows saved so far remain stored, and the posting pass does not
                       // run for any row.
                       return Result<List<Response>>.Success(listaRst);
                    }


                }

                foreach (var item in filasConError.Distinct())
                {
                    Console.WriteLine($"\n\n\n\n\n\n\n\n\n\n\n {item} {excelSheets[0].Rows.Count}");
                }

                // Same row numbering as the first pass: index i is sheet row i + 1, which is the
                // number stored in filasConError.
                for (int i = 1; i < excelSheets[0].Rows.Count; i++)
                {
                    if (filasConError.Contains(i + 1))
                        continue;
                    var nit = Convert.ToString(excelSheets[0].Rows[i][5]);
                    var dpi = Convert.ToString(excelSheets[0].Rows[i][6]);
                    // The movement amount comes from EFECTIVO (column 10), not from MONTO. An
                    // empty cell posts 0.
                    montoConverted = excelSheets[0].Rows[i].IsNull(10) ? 0 : Convert.ToDecimal(excelSheets[0].Rows[i][10]);
                    _boleta = Convert.ToString(excelSheets[0].Rows[i][3]);
                    codCapacitacion = Convert.ToString(excelSheets[0].Rows[i][4]);
                    // Hyphens are removed to match CodigoBancario.
                    codCapacitacion = codCapacitacion.Replace("-", ""); 
                    try
                    {
                        var transXCurso = await _context.CATTRansxCurso
                            .Where(transXCurso => transXCurso.CodigoBancario == codCapacitacion)
                            .Select(transXCurso => new
                            {
                                transaccion = transXCurso.CCTTiposDeTransaccionId
                            }).ToListAsync();

                        // Reset for each row. If several mappings exist, the last one wins. A
                        // value of 0 means no mapping, and then no movement is created.
                        codigoTrans = 0;
                        foreach (var item in transXCurso)
                        {
                            codigoTrans = item.transaccion;
                        }

                        var tipoDeTransaccion = await _context.CCTTiposDeTransaccion.Where(x => x.CodigoTipoTransaccion == codigoTrans).ToListAsync();
                        
                        
                        var querySGPersona = await _context.SGPersona.Where(x => x.NIT == nit).Where(x => x.DPI == dpi).ToListAsync();
                        // If no person matches, indexing [0] throws, and the outer catch reports
                        // the row.
                        var rstCCTCuenta = await _context.CCTCuenta.Where(x => x.IdCliente == querySGPersona[0].AppUserId && x.Cuenta == excelSheets[0].Rows[i][4].ToString()).ToListAsync();
                    
                    
                            
                        foreach (var item in rstCCTCuenta)
                        {
                            // A movement already recorded with this slip number blocks a second
                            // posting, so re-uploading a slip does not charge twice.
                            var rstMovimiento = await _context.CCTMovimiento.Where(x => x.NumeroTransaccion == _boleta.Replace("-", "")).FirstOrDefaultAsync();
                          
                            if (rstMovimiento == null && codigoTrans != 0)
                            {
                               // Column 9 (REC.ELECTRONICO) must convert to Int32. Otherwise the
                               // exception sends the row to the outer catch.
                               if(setOperaciones.CreateMovement(item.IdCliente, item.Cuenta, codigoTrans, montoConverted, $"{_boleta.Replace("-", "")}", Convert.ToInt32(excelSheets[0].Rows[i][9])))
                               {
                                // The balance changes only in memory here. It is persisted by the
                                // activation save or by the final save at the end.
                                item.SaldoActual = setOperaciones.CalculateCurrentBalance(item.SaldoActual, Convert.ToInt32(tipoDeTransaccion[0].Operacion), montoConverted);
                                countMov++;
                                item.FechaUltimoMovimiento = DateTime.Now;

                              
                               try
                               {
                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] Procesando pago para cuenta: {item.Cuenta}");
                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] Saldo actual después del pago: {item.SaldoActual}");
                                    
                                    // Activation happens only when this payment leaves the balance
                                    // at exactly zero. Transaction type 24 never triggers it.
                                    if(item.SaldoActual == 0.0M && codigoTrans != 24){
                                        Console.WriteLine($"[BANCO-ACTIVACIÓN] ✓ Saldo es 0, buscando inscripción...");
                                        var infoRst = await _context.CATInscripciones.Include(x => x.CATEdiciones)
                                                            .FirstOrDefaultAsync(x => x.AppUserId == item.IdCliente 
                                                                && x.CATEdiciones.CodigoCuenta == item.Cuenta 
                                                                && x.Estado == (int)ToolBoxEnums.InscripcionesEnum.Inscrito);
                                        
                                        // Only an enrolment in the Inscrito state that is not yet
                                        // active is activated, so a fully paid account is not
                                        // re-activated on later uploads.
                                        if(infoRst != null && !infoRst.Activo){
                                            Console.WriteLine($"[BANCO-ACTIVACIÓN] ✓ Inscripción encontrada - ID: {infoRst.Id}, EdiciónID: {infoRst.CATEdicionesId}");
                                            var rstPerson = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == item.IdCliente);
                                            
                                            if(rstPerson != null){
                                                Console.WriteLine($"[BANCO-ACTIVACIÓN] ✓ Persona encontrada - DPI: {rstPerson.DPI}");
                                                
                                                Console.WriteLine($"[BANCO-ACTIVACIÓN] Buscando usuario en Moodle por DPI: {rstPerson.DPI}");
                                                var searchUsr = await _moodle.searchUserByDpi(rstPerson.DPI);
                                                Console.WriteLine($"[BANCO-ACTIVACIÓN] Resultado de búsqueda en Moodle: {searchUsr}");
                                                // A value of 0 or less means no Moodle user matched
                                                // the DPI.
                                                int infoUser = toolBox.getIdUser(searchUsr);
                                                Console.WriteLine($"[BANCO-ACTIVACIÓN] ID de usuario en Moodle: {infoUser}");
                                                if(infoUser > 0){
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] ✓ Usuario encontrado en Moodle, procediendo a activar...");
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] Parámetros: UserID={infoUser}, CourseID={infoRst.CATEdicionesId}, Suspend=false");
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] NOTA: El campo Activo en la inscripción es: {infoRst.Activo}");
                                                    
                                                    // ACTIVAR USUARIO EN MOODLE
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] Activando acceso en Moodle...");
                                                    // CATEdicionesId is passed as the Moodle course id.
                                                    // The result is logged but not checked before Activo
                                                    // is set.
                                                    var resultadoActivacion = await _moodle.setSuspendEnrollment(infoUser.ToString(), infoRst.CATEdicionesId.ToString(), false);
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] Resultado de activación: {resultadoActivacion}");
                                                    
                                                    // ACTUALIZAR EL CAMPO ACTIVO EN LA BASE DE DATOS
                                                    infoRst.Activo = true;
                                                    // This save also flushes the pending balance and
                                                    // FechaUltimoMovimiento changes tracked so far.
                                                    await _context.SaveChangesAsync();
                                                    
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] ✓✓✓ Usuario {rstPerson.DPI} activado en Moodle para el curso {infoRst.CATEdicionesId}");
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] ✓ Campo Activo actualizado a true en la base de datos");
                                                    
                                                }
                                                else{
                                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] ✗ Usuario NO encontrado en Moodle (ID = 0)");
                                                }
                                            }
                                            else{
                                                Console.WriteLine($"[BANCO-ACTIVACIÓN] ✗ Persona NO encontrada en SGPersona para UserID: {item.IdCliente}");
                                            }
                                        }
                                        else{
                                            Console.WriteLine($"[BANCO-ACTIVACIÓN] ✗ Inscripción NO encontrada para UserID: {item.IdCliente}, Cuenta: {item.Cuenta}");
                                        }
                                    }
                                    else{
                                        Console.WriteLine($"[BANCO-ACTIVACIÓN] ✗ Saldo no es 0 (Saldo actual: {item.SaldoActual}), no se activa");
                                    }
                               }
                               catch(Exception ex)
                               {
                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] ✗✗✗ ERROR al activar usuario en Moodle: {ex.Message}");
                                    Console.WriteLine($"[BANCO-ACTIVACIÓN] Stack trace: {ex.StackTrace}");
                                    // Continuar con el proceso aunque falle la activación
                               }
                               }
                            }
                            
                        }
                    }
                    catch{
                        // A failure while posting one row adds a message, and processing continues
                        // with the next row.
                        listaRst.Add(new Response
                        {
                            Information = $"Ocurrio un error al operar el movimiento de la fila {i + 1}"
                        });
                    }

                    
                }
                
                // Persists the balance and last-movement updates that the activation step did not
                // already save.
                await _context.SaveChangesAsync();
                File.Delete(filePath);
                listaRst.Add(new Response
                {
                    Information = $"Se operaron {countMov} movimientos"
                });
                return Result<List<Response>>.Success(listaRst);
            }
        }
    }
}
