/*
 * Imports user accounts from an uploaded Excel workbook. The handler checks the upload's
 * extension, writes it under the application base directory and reads it back with ExcelDataReader
 * into a DataSet. The first sheet must have exactly 42 columns whose first-row names match
 * comparingFirstRow in order. Each later row has its DPI and NIT checked through ToolBoxHelper.
 * When neither an AppUser with that username nor an SGPersona for it exists, the row creates an
 * account through UserManager with the configured default password, then an SGPersona holding the
 * row's personal data. Row problems are appended to one message returned with Response.Ok.
 */
using System;
using System.ComponentModel;
using FluentValidation;
using MediatR;
using Application.Core;
using System.Threading;
using System.Threading.Tasks;
using Application.DTOs;
using AutoMapper;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;
using System.Data;
using ExcelDataReader;
using Application.Services;
using Persistence;
using Microsoft.AspNetCore.Identity;
using Domain;
using Application.Interfaces;
using Application.Toolbox;
using Application.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Application.ImportData
{
    public class CreateUser
    {

        public class Command : IRequest<Response<Unit>>
        {
        
            public IFormFile File { get; set; }
           

            
        }
        public class Handler : IRequestHandler<Command, Response<Unit>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly UserManager<AppUser> _userManager;
            private readonly TokenService _tokenService;

            public Handler(DataContext context,IUserAccessor userAccessor ,TokenService tokenService, UserManager<AppUser> userManager)
            {
                _userAccessor = userAccessor;
                _context = context;
                _tokenService = tokenService;
                _userManager = userManager;
            }
            public async Task<Response<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                string userName;

                IExcelDataReader reader = null;
                DataSet dataSet = new DataSet();
                // Holds the uppercased header cells. Its length of 42 must equal that of
                // comparingFirstRow for SequenceEqual to pass.
                string[] firstRow = new string[42];

                // Up to ten sheets are copied in, but only sheet 0 is ever read.
                DataTable[] excelSheets = new DataTable[10];

                // The text "null" is the AppUserId looked up when the username has no account. It
                // is set again on every row.
                string userId = "null";
                string response = "";

                // row is the 1-based spreadsheet row shown in messages. recordsCounter counts rows
                // whose persona save did not throw.
                int row = 0;
                int recordsCounter = 0;
                ToolBoxHelper toolBox = new ToolBoxHelper();


                // Expected header: 42 names in column order. Index 0 is the username, 1 the DPI, 9
                // the NIT and 41 the email read below.
                string[] comparingFirstRow =new  string [] {"USERNAME", "DPI", "NOMBRES", "APELLIDOS", "FECHANACIMIENTO", "ESTADOCIVIL", "GENERO", "IDENTIDADCULTURAL", "COMUNIDADLINGUISTICA", "NIT", "NACIONALIDAD", "NUMEROPASAPORTE", "FECHAEMISIONPASAPORTE", "PAISPASAPORTE", "RECALLEAVENIDA", "REAPTOSIMILAR", "RENUMEROCASA", "REZONA", "RECOLONIABARRIOALDEA", "REDEPARTAMENTO", "REMUNICIPIO", "REAPARTADOPOSTAL", "TELEFONOCASA", "COMPANIACELULAR", "CELULAR", "PROGRADOACADEMICO", "PROPROFESIONUOFICIO", "PROCOLEGIOPROFESIONAL", "PRONUMEROCOLEGIADO", "LABACTIVIDADECONOMICA", "LABENTIDAD", "LABDEPENDENCIA", "LABPUESTONOMINAL", "LABPUESTOFUNCIONAL", "LABRENGLON", "LABEMPRESA", "LABFECHAINGRESO", "LOGESTATUSREGISTRO", "LOGFECHAREGISTRO", "LOGFECHAACTUALIZACION", "LOGFECHAELIMINACION", "EMAIL" }; ;
              
                //Validate file is not null and not empty
                if(request.File == null || request.File.Length < 1)
                {
                    return Response<Unit>.Fail(Unit.Value,"Debe de subir un archivo (en formato excel)");
                }
                //Validate format of the file
                if (!(request.File.FileName.EndsWith(".xls") || request.File.FileName.EndsWith(".xlsx") ))
                {
                    return Response<Unit>.Fail(Unit.Value,"Formato de archivo incorrecto (Debe de ser un formato excel)");
                }

                //Generated uploaded path
                var path = AppDomain.CurrentDomain.BaseDirectory ;
                // Path.GetFileName drops any directory part of the uploaded name. FileMode.Create
                // then overwrites any same-named file in the base directory.
                var fileName = Path.GetFileName(request.File.FileName);
                var finalPath = Path.Combine(path, fileName);

                //Upload file
                using (var stream = new FileStream(finalPath, FileMode.Create))
                {
                    await request.File.CopyToAsync(stream);
                }
           
                //Read file
                
               
                using FileStream readStream = new FileStream(finalPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.DeleteOnClose);


                // Registers code-page encodings, which ExcelDataReader needs to read the binary
                // .xls format on .NET Core.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);


                // The extension picks the reader: .xls uses the binary reader and .xlsx the Open
                // XML reader. A name passing the check above ends in exactly one of them, so
                // reader is set.
                if (request.File.FileName.EndsWith(".xls"))
                {
                    reader = ExcelReaderFactory.CreateBinaryReader(readStream);
                }

                if (request.File.FileName.EndsWith(".xlsx"))
                {
                    reader = ExcelReaderFactory.CreateOpenXmlReader(readStream);
                }


                    
                // AsDataSet without a configuration keeps the header as ordinary row 0, which the
                // checks below rely on.
                dataSet = reader.AsDataSet();
                reader.Close();


                for (int i = 0; i < dataSet.Tables.Count && i < excelSheets.Length; i++)
                {
                    excelSheets[i] = dataSet.Tables[i];
                }

            
                // Any column count other than 42 fails before the header is read, so the loop
                // cannot run past the end of firstRow.
                if(excelSheets[0].Columns.Count < 42 || excelSheets[0].Columns.Count > 42)
                {
                    // Both structure failures delete the written copy before returning.
                    File.Delete(finalPath);
                    return Response<Unit>.Fail(Unit.Value,"Estructura del archivo incorrecta");
                }
                for (int i = 0; i < excelSheets[0].Columns.Count; i++)
                {
                  // Example: a header cell "Username" becomes "USERNAME" and matches. " DPI" with
                  // a leading space does not match, since nothing is trimmed.
                  firstRow[i] = Convert.ToString(excelSheets[0].Rows[0][i]).ToUpper();
                }

                // SequenceEqual compares position by position, so the right names in another order
                // also fail.
                if(!firstRow.SequenceEqual(comparingFirstRow))
                {
                    File.Delete(finalPath);
                    return Response<Unit>.Fail(Unit.Value,"Estructura del archivo incorrecta");
                }

                // Starts at 1 to skip the header row. Data row i=1 is spreadsheet row 2, hence row
                // = i + 1.
                for (int i = 1; i < excelSheets[0].Rows.Count; i++)
                {
                    row = i + 1;

                   userName = Convert.ToString(excelSheets[0].Rows[i][0]);


                    var dpi = Convert.ToString(excelSheets[0].Rows[i][1]);
                    var nit = Convert.ToString(excelSheets[0].Rows[i][9]);
                    string nombres = Convert.ToString(excelSheets[0].Rows[i][2]);
                    string apellidos = Convert.ToString(excelSheets[0].Rows[i][3]);

                    // The TryParse result only decides whether the birth-date cell text is kept
                    // below. The parsed DateTime itself is not stored.
                    bool validfechaNacimiento = DateTime.TryParse(Convert.ToString(excelSheets[0].Rows[i][4]), out var fechaNacimiento);

                    

                    //Busca que exista el usuario en la tabla AspNetUsers
                    var user = _context.Users.Where(w=> w.UserName == userName).FirstOrDefault();

                    // An existing account supplies its Id, so the persona lookup below checks
                    // whether that account already has personal data.
                    if (user != null)
                    {
                        userId = user.Id;
                    }
                    else
                    {
                        userId = "null";
                    }

                    //Busca la persona del usuario en la tabla de personas
                    var persona = _context.SGPersona.Where(w=>w.AppUserId == userId).FirstOrDefault();

                    // Both numbers are tested together first, so a row with both invalid gets one
                    // combined message. The two checks after it each report a single bad number.
                    // Any failure skips the row.
                    if (!toolBox.DpiValidator(dpi) && !toolBox.NitValidator(nit))
                    {
                        response += string.Format("Ocurrio un error con el numero de nit {0} y dpi {1} en la fila {2} fila ignorada \n", nit, dpi, row);
                        continue;
                    }

                    if (!toolBox.DpiValidator(dpi))
                    {
                        response += string.Format("Ocurrio un error con el numero de {0} en la fila {1} fila ignorada \n", dpi, row);
                        continue;
                    }

                    if (!toolBox.NitValidator(nit))
                    {
                        response += string.Format("Ocurrio un error con el numero de {0} en la fila {1} fila ignorada\n", nit, row);
                        continue;
                    }

                    // Only rows with neither an account nor a persona are imported. Any other row
                    // is skipped without adding to the message.
                    if( user == null && persona == null)
                    {
                   
                        var newUser = new AppUser
                        {
                            DisplayName = nombres + " " + apellidos,
                            UserName = userName,
                            Email = Convert.ToString(excelSheets[0].Rows[i][41])                    
                        };
                        // The Id is read before CreateAsync and becomes the persona's AppUserId,
                        // which links the two records.
                        var createdUserId = newUser.Id;

                        // If creation fails, the row is reported and skipped without attempting a
                        // persona.
                        var result = await _userManager.CreateAsync(newUser, AppSettings.Current.DefaultPassword);

                        if (result.Succeeded)
                        {
                            CreateUserObject(newUser);
                        }
                        else
                        {
                            response += string.Format("Ocurrio un error al crear el usuario {0} en la fila {1} fila ignorada\n", userName, row);
                            continue;
                        }

                        try
                        {
                            // Cells holding exactly the text NULL become null, while any other
                            // text, including lowercase null, is stored as it is. Some checked
                            // header columns, such as ESTADOCIVIL and the LOG columns, are not
                            // copied.
                            var newPersona = new SGPersona
                            {
                                AppUserId = createdUserId,
                                DPI = dpi,
                                Nombres = nombres,
                                Apellidos = apellidos,
                                FechaNacimiento = validfechaNacimiento == true ? Convert.ToString(excelSheets[0].Rows[i][4]) : null,
                                Genero = Convert.ToString(excelSheets[0].Rows[i][6]),
                                IdentidadCultural = Convert.ToString(excelSheets[0].Rows[i][7]),
                                ComunidadLinguistica = Convert.ToString(excelSheets[0].Rows[i][8]),
                                NIT = nit,
                                Nacionalidad = Convert.ToString(excelSheets[0].Rows[i][10]),
                                NumeroPasaporte = Convert.ToString(excelSheets[0].Rows[i][11]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][11]),
                                ReDepartamento = Convert.ToString(excelSheets[0].Rows[i][19]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][19]),
                                ReMunicipio = Convert.ToString(excelSheets[0].Rows[i][20]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][20]),
                                Celular = Convert.ToString(excelSheets[0].Rows[i][24]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][24]),
                                ProGradoAcademico = Convert.ToString(excelSheets[0].Rows[i][25]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][25]),
                                ProProfesionUOficio = Convert.ToString(excelSheets[0].Rows[i][26]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][26]),
                                ProColegioProfesional = Convert.ToString(excelSheets[0].Rows[i][27]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][27]),
                                ProNumeroColegiado = Convert.ToString(excelSheets[0].Rows[i][28]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][28]),
                                LabActividadEconomica = Convert.ToString(excelSheets[0].Rows[i][29]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][29]),
                                LabEntidad = Convert.ToString(excelSheets[0].Rows[i][30]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][30]),
                                LabDependencia = Convert.ToString(excelSheets[0].Rows[i][31]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][31]),
                                LabPuestoFuncional = Convert.ToString(excelSheets[0].Rows[i][33]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][33]),
                                LabRenglon = Convert.ToString(excelSheets[0].Rows[i][34]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][34]),
                                LabEmpresa = Convert.ToString(excelSheets[0].Rows[i][35]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][35]),
                                Telefono = Convert.ToString(excelSheets[0].Rows[i][22]) == "NULL" ? null : Convert.ToString(excelSheets[0].Rows[i][22]),
                                isMigratedUser = true
                            };

                            _context.SGPersona.Add(newPersona);
                            // Each persona is saved on its own, so a failure affects only this
                            // row. The account was already written by UserManager.CreateAsync
                            // above.
                            var results = _context.SaveChanges() > 0;
                            // Detaching keeps the change tracker from growing across a large
                            // import.
                            _context.Entry(newPersona).State = EntityState.Detached;
                            if (!results)
                            {
                                response += string.Format("Error al crear datos de cuenta en la fila {0}", row);
                            }

                            // This runs even when SaveChanges reports no rows, so the total counts
                            // every row that got here without an exception.
                            recordsCounter++;

                        }
                        catch
                        {
                            // Clearing the tracker discards the failed Added persona, so the next
                            // row's SaveChanges does not try to write it again.
                            _context.ChangeTracker.Clear();
                            response += string.Format("Ocurrio un error al guardar los datos revisa que el formato este bien ultima fila guardada {0}", row);
                        }
                    
                        }
                    
                }


                // Removes the copy in the base directory. The read stream was opened with
                // FileShare.Delete, which permits this while it is still open.
                File.Delete(finalPath);
                response += string.Format("Informacion cargada correctamente registros guardados {0}", recordsCounter);
                return Response<Unit>.Ok(Unit.Value,response);
                
            }
            /// <summary>
            /// Builds a UserDto with a new token from TokenService. Image is the Url of the main
            /// photo, or null when Fotos is null or has no photo marked main.
            /// </summary>
            private UserDto CreateUserObject(AppUser user)
            {
                return new UserDto
                {
                    Id= user.Id,
                    DisplayName = user.DisplayName,
                    Image = user.Fotos?.FirstOrDefault(x => x.IsMain)?.Url,
                    Token = _tokenService.CreateToken(user),
                    UserName = user.UserName         
                };
            }
        }
    }
}
