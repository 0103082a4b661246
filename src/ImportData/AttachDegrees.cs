/*
 * Imports a batch of degree certificates from two uploads: a zip of files, extracted into
 * staticfiles/Degrees under the content root, and an xlsx sheet whose rows become Degree records
 * in Diplomas_back. Handle works in a fixed order: it checks that both uploads are present with
 * the right extensions, extracts the archive, checks the sheet's header row against 26 expected
 * column names, then removes duplicate rows and rows already stored. The remaining rows are saved
 * inside one transaction. Files are extracted before the sheet is validated, so a rejected sheet
 * still leaves the extracted files on disk. A validation failure returns a Failure result;
 * otherwise one Response carries every progress message.
 */
using System;
using System.IO;
using MediatR;
using System.Linq;
using System.Data;
using System.Text;
using Persistence;
using Domain;
using ClosedXML.Excel;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Microsoft.AspNetCore.Http;
using Application.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using ExcelDataReader;
using System.Collections.Generic;
using System.IO.Compression;
using System.Transactions;

namespace Application.ImportData
{
    /// <summary>
    /// Holds the MediatR request, response and handler types for the degree import.
    /// </summary>
    public class AttachDegrees
    {
        public AttachDegrees()
        {
        }

        public class Response
        {
            public string Information { get; set; }
        }

        /// <summary>
        /// Files must be the .zip of certificate files and ListFiles the .xlsx data sheet; Handle
        /// rejects the request if either is null or has the wrong extension.
        /// </summary>
        public class Command : IRequest<Result<List<Response>>>
        {
            public IFormFile Files { get; set; }

            public IFormFile ListFiles { get; set; }
        }

        /// <summary>
        /// Handles Command by extracting the certificate files and inserting the new rows through
        /// the shared DataContext.
        /// </summary>
        public class Handler : IRequestHandler<Command, Result<List<Response>>>
        {
            private readonly DataContext _context;
            private readonly TokenService _tokenService;
            /// <summary>
            /// Supplies ContentRootPath, the root of the extraction folder.
            /// </summary>
            private readonly IWebHostEnvironment _env;

            public Handler(DataContext context, TokenService tokenService, IWebHostEnvironment env)
            {
                _context = context;
                _tokenService = tokenService;
                _env = env;

            }

            /// <summary>
            /// Returns Failure for a missing upload, a wrong extension, a wrong header set or a
            /// duplicated header. Any exception outside the per-row conversion propagates to the
            /// caller instead of becoming a Failure.
            /// </summary>
            public async Task<Result<List<Response>>> Handle(Command request, CancellationToken cancellationToken)
            {

                var response = new List<Response>();
                // Collects the messages from both stages, in order, with no separator between
                // them.
                string information = string.Empty;

                try
                {

                    if (request.Files == null || request.ListFiles == null)
                        return Result<List<Response>>.Failure("Debe de subir el archivo que contiene los diplomas y el archivo que contiene la información que se guardará en la base de datos.");

                    // Valida que los archivos sean del formato correcto
                    if (!request.Files.FileName.EndsWith(".zip") || !request.ListFiles.FileName.EndsWith(".xlsx"))
                        return Result<List<Response>>.Failure("Formato de archivo incorrecto (Debe de ser un formato con compresión y extensión zip)");

                    //Carga los diplomuas dentro del archivo comprimido  
                    if (request.Files.FileName.EndsWith(".zip"))
                    {
                        // The target folder is ContentRootPath/staticfiles/Degrees; entries keep
                        // their relative paths beneath it.
                        var folderZIp = Path.Combine(this._env.ContentRootPath, "staticfiles", "Degrees");

                        // Verifica si el directorio existe, si no existe lo crea.
                        if (!Directory.Exists(folderZIp))
                        {
                            Directory.CreateDirectory(folderZIp);
                        }

                        // The full path ends with a separator so that the prefix check below
                        // rejects sibling folders: without it, a base of ".../Degrees" would also
                        // match ".../Degrees2/x.pdf".
                        var basePath = Path.GetFullPath(folderZIp);
                        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            basePath += Path.DirectorySeparatorChar;
                        }

                        using var zipStream = request.Files.OpenReadStream();
                        using var archive = new ZipArchive(zipStream);

                        // Path.GetFullPath resolves ".." segments in each entry name, so an entry
                        // such as "../a.pdf" resolves outside basePath and is skipped.
                        foreach (var entry in archive.Entries)
                        {
                            // Determine local path, and extract directories
                            string localpath = Path.GetFullPath(Path.Combine(folderZIp, entry.FullName));

                            if (!localpath.StartsWith(basePath, StringComparison.Ordinal))
                            {
                                continue;
                            }

                            // Creates the entry's parent folders first, so nested entries like
                            // "2023/a.pdf" can be written.
                            var folderName = Path.GetDirectoryName(localpath);

                            if (!string.IsNullOrEmpty(folderName))
                            {
                                Directory.CreateDirectory(folderName);
                            }

                            // Directory entries in a zip have an empty Name; their folder already
                            // exists at this point, so there is nothing to write.
                            if (string.IsNullOrWhiteSpace(entry.Name))
                            {
                                continue;
                            }

                            // Extract files
                            using var fileStreamReader = entry.Open();
                            // File.Create overwrites an existing file of the same name, so
                            // re-uploading an archive replaces earlier certificates.
                            using var outputFileStream = File.Create(localpath);

                            await fileStreamReader.CopyToAsync(outputFileStream, cancellationToken);
                        }

                        information += "Se cargaron los diplomas del archivo " + request.Files.FileName + " al servidor";
                    }

                    //Carga la base de datos con el nuevo formato.
                    if (request.ListFiles.FileName.EndsWith(".xlsx"))
                    {

                        // Cargando el listado
                        DataTable table = new DataTable();

                        // Suscribe a encoding del lenguaje
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                        using (var excelStream = request.ListFiles.OpenReadStream())
                        {
                            using (var reader = ExcelReaderFactory.CreateReader(excelStream))
                            {
                                // With UseHeaderRow off, the header row stays as row 0 of the
                                // table, so the names can be compared by hand below.
                                var conf = new ExcelDataSetConfiguration
                                {
                                    ConfigureDataTable = _ => new ExcelDataTableConfiguration
                                    {
                                        UseHeaderRow = false
                                    }
                                };

                                var dataSet = reader.AsDataSet(conf);
                                // Only the workbook's first sheet is read; any other sheets are
                                // ignored.
                                table = dataSet.Tables[0];

                                // Obtiene los array de los encabezados de las tablas 

                                // De la base de datos
                                var arrEncabezados = new string[] { "dpi", "name", "date", "codigo", "namecur", "nota",
                                "cuc", "acta", "link_qr", "diploma", "duracion", "horas", "mail", "dip_registro",
                                "tipo_pago", "status_pago", "portafolio", "obser", "tipo", "cod_generar", "estado",
                                "link_archivo", "ver", "statuss", "imp", "age" }.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();

                                // De la tabla cargada.
                                var encabezados = table.Rows[0];

                                // Both header lists are sorted case-insensitively, so column order
                                // in the sheet does not matter. Below, the counts are compared and
                                // each name must be an expected one, so there must be exactly 26.
                                var arrExcelEncabezados = encabezados.ItemArray.Select(s => s.ToString()).ToArray().OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();

                                // Diagnostic output only: it writes the 13th sorted expected name
                                // and the expected count. The guard on the next line keeps the
                                // sheet-side index in range.
                                Console.WriteLine($"Columna 5 fields: {arrEncabezados[12]} {arrEncabezados.Length}");
                                if (arrExcelEncabezados.Length > 12)
                                    Console.WriteLine($"Columna 5: {arrExcelEncabezados[12]} {arrEncabezados.Length}");


                                // Verifica que la tabla referente a la estructura de la tabla diploma
                                if (arrEncabezados.Length != arrExcelEncabezados.Length || arrExcelEncabezados.Any(s => !arrEncabezados.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase)))
                                {
                                    // Reached when the sheet has a different number of columns
                                    // from the 26 expected, or any header that, once trimmed, is
                                    // not one of them, whatever its case.
                                    return Result<List<Response>>.Failure($"La estructura del archivo Excel no es la correcta.");
                                }

                                // Valida los encabezados duplicados en el archivo cargado.
                                var duplicatedEncabezados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                // The check above allows repeats: a sheet with "dpi" twice and no
                                // "age" still has 26 names, each of them expected. This loop
                                // catches such cases, because the second "dpi" fails HashSet.Add
                                // under the case-insensitive comparer.
                                foreach (var field in encabezados.ItemArray)
                                {
                                    var name = field?.ToString()?.Trim();

                                    if (string.IsNullOrWhiteSpace(name))
                                    {
                                        // Replaces blank header cells with a GUID, so that two
                                        // blank cells are not reported as a duplicate.
                                        name = Guid.NewGuid().ToString();
                                    }

                                    if (!duplicatedEncabezados.Add(name))
                                    {
                                        return Result<List<Response>>.Failure("Se encontro la columna: '" + name + "' duplicada, por favor verifique el archivo Excel a subir.");
                                    }
                                }

                                // Elimina las columnas vacias.
                                foreach (var cc in table.Columns.Cast<DataColumn>().Where(col => table.AsEnumerable().All(row => row.IsNull(col))).ToList())
                                    table.Columns.Remove(cc);

                                // Elimina las filas vacias
                                foreach (var rr in table.AsEnumerable().Where(row => row.ItemArray.All(field => field == null || field == System.DBNull.Value)).ToList())
                                    table.Rows.Remove(rr);

                                // Carga la en un datatable con los encabezados del archivo para validar la data.
                                var dataTable = new DataTable();

                                // Columns and rows that are entirely empty have already been
                                // removed from table. This copies the remaining data under the
                                // trimmed header names, using a GUID for any blank name to keep
                                // column names unique.
                                foreach (var field in encabezados.ItemArray)
                                {
                                    var name = field?.ToString()?.Trim();

                                    dataTable.Columns.Add((string.IsNullOrWhiteSpace(name)) ? Guid.NewGuid().ToString() : name);
                                }

                                // Starts at 1 because row 0 holds the headers.
                                for (int i = 1; i < table.Rows.Count; i++)
                                {
                                    var row = table.Rows[i];
                                    dataTable.Rows.Add(row.ItemArray);
                                }

                                // Convierte el datatable en un listado para poder ser iterado.
                                var listTabobj = new List<Dictionary<string, object>>();

                                foreach (DataRow dr in dataTable.Rows)
                                {
                                    var dict = new Dictionary<string, object>();

                                    foreach (DataColumn col in dataTable.Columns)
                                    {
                                        // Keys are lowercased, so later lookups such as row["dpi"]
                                        // work whatever the header's case, e.g. "DPI" or "Dpi".
                                        dict[col.ColumnName.ToLower()] = dr[col];
                                    }

                                    listTabobj.Add(dict);
                                }

                                // Quita los duplicados
                                var distinctListTabobj = listTabobj.GroupBy(r => $"{r["dpi"]}-{r["dip_registro"]}").Select(g => g.First()).ToList();

                                // Rows were grouped on "dpi-dip_registro" and the first of each
                                // group kept. For example, two rows with dpi 123 and dip_registro
                                // A1 become one. This line gathers the dip_registro values for the
                                // database lookup.
                                var dataIncoming = distinctListTabobj.AsEnumerable().Select(x => x["dip_registro"]).ToList();

                                if (dataIncoming.Count > 10)
                                    Console.WriteLine($"Filtrados ${dataIncoming[10]}");
                             
                                // Loads the stored records whose Dip_registro matches an incoming
                                // value, so that existing entries are not inserted again.
                                var data = _context.Diplomas_back.Where(w => dataIncoming.Contains(w.Dip_registro)).ToList();

                                if (data.Count > 10)
                                    Console.WriteLine($"Objecto 10: "+data[10].Dip_registro);

                                Console.WriteLine($"Datos existentes en base de datos {data.Count}");
                                // When matches exist, the next step keeps only the rows whose
                                // dip_registro, as a string, is not among the stored Dip_registro
                                // values.
                                var newlistTabobj = distinctListTabobj;

                                // Solamente busca y graba los datos que no existen en la base de datos.
                                if (data.Count > 0)
                                    newlistTabobj = distinctListTabobj.AsEnumerable().Where(w => !data.Select(d => d.Dip_registro).Contains(w["dip_registro"]?.ToString())).ToList();

                                
                                Console.WriteLine("Iniciando transaccion");

                                // With async flow enabled, the ambient transaction follows the
                                // awaits below. Leaving the block without Complete rolls the
                                // insert back.
                                using (var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                                {
                                    Console.WriteLine("Scope creado");
                                    // Starts at 1, so after the loop it equals the number of rows
                                    // added plus one: three added rows leave count at 4.
                                    int count = 1;
                                    // Busca fila a fila para ser insertada
                                    foreach (var row in newlistTabobj)
                                    {
                                        // A row that fails conversion is logged and skipped, and
                                        // count is not advanced. Convert.ToInt32 throws on text
                                        // such as "abc" and on an empty (DBNull) cell, while
                                        // ToString turns an empty cell into an empty string.
                                        try
                                        {
                                            var data_diploma = new Degree
                                            {
                                                Dpi = row["dpi"].ToString(),
                                                Name = row["name"].ToString(),
                                                Date = row["date"].ToString(),
                                                Codigo = row["codigo"].ToString(),
                                                NameCur = row["namecur"].ToString(),
                                                Nota = Convert.ToInt32(row["nota"]),
                                                Cuc = row["cuc"].ToString(),
                                                Acta = row["acta"].ToString(),
                                                Link_qr = row["link_qr"].ToString(),
                                                Diploma = row["diploma"].ToString(),
                                                Duracion = row["duracion"].ToString(),
                                                Horas = Convert.ToInt32(row["horas"]),
                                                Mail = row["mail"].ToString(),
                                                Dip_registro = row["dip_registro"].ToString(),
                                                Tipo_pago = Convert.ToInt32(row["tipo_pago"]),
                                                Status_pago = Convert.ToInt32(row["status_pago"]),
                                                Portafolio = row["portafolio"].ToString(),
                                                Obser = row["obser"].ToString(),
                                                Tipo = row["tipo"].ToString(),
                                                Cod_generar = row["cod_generar"].ToString(),
                                                Estado = Convert.ToInt32(row["estado"]),
                                                Link_archivo = row["link_archivo"].ToString(),
                                                Ver = (row.ContainsKey("ver")) ? Convert.ToInt32(row["ver"]) : 0,
                                                Statuss = row["statuss"].ToString(),
                                                Imp = Convert.ToInt32(row["imp"]),
                                                Age = Convert.ToInt32(row["age"])
                                            };
                                            // Only tracks the entity; nothing reaches the database
                                            // until SaveChangesAsync.
                                            await _context.Diplomas_back.AddRangeAsync(data_diploma);
                                            // Adds one message per inserted row, naming the file,
                                            // the running row number and the row's dpi.
                                            information += $"Se cargaron los datos del archivo {request.ListFiles.FileName} al servidor Fila {count}: {row["dpi"]}";
                                            count++;
                                        }
                                        catch (Exception e)
                                        {
                                            Console.WriteLine($"Error en la matrix: ${e.Message}");
                                        }

                                    }
                                    Console.WriteLine($"Grabando {count} datos");
                                    // Writes all tracked rows in a single save inside the
                                    // transaction scope.
                                    await _context.SaveChangesAsync(cancellationToken);
                                    Console.WriteLine("Cerrando Transaccion");
                                    // Marks the scope to commit when it is disposed at the end of
                                    // the using block.
                                    transactionScope.Complete();
                                }

                            }
                        }
                    }

                    // All messages go into a single Response, so the list always has one element
                    // on success.
                    response.Add(new Response { Information = information });

                    return Result<List<Response>>.Success(response);

                }
                catch (Exception e)
                {
                    // Rethrows, so the caller's pipeline receives the exception rather than a
                    // Failure result.
                    throw e;
                }
            }
        }
    }
}
