/*
 * Validates uploaded payment spreadsheets against a fixed set of fourteen column names. For each
 * upload whose name ends in .xls or .xlsx, the first two bytes choose between the workbook reader
 * and the CSV reader, and the first sheet is loaded with its header as row 0. The header must hold
 * exactly the expected names in any order and case, with no duplicates. Fully empty columns and
 * rows are then dropped, and the remaining data rows are copied into a DataTable whose columns are
 * named by the header. Any failing file ends the whole request with Failure.
 */
using System;
using FluentValidation;
using MediatR;
using Application.Core;
using System.Threading;
using System.Threading.Tasks;
using Application.DTOs;
using AutoMapper;
using System.Collections.Generic;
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
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;

namespace Application.ImportData
{
    public class LoadPayments
    {

        /// <summary>
        /// Message holder that the handler returns in a list.
        /// </summary>
        public class Response
        {
            public string Information { get; set; }
        }
        public class Command : IRequest<Result<List<Response>>>
        {
            public IFormFileCollection Files { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<List<Response>>>
        {
            private readonly DataContext _context;
            private readonly TokenService _tokenService;
            private readonly IWebHostEnvironment _env;

            public Handler(DataContext context, TokenService tokenService, IWebHostEnvironment env)
            {
                _context = context;
                _tokenService = tokenService;
                _env = env;
            }

            /// <summary>
            /// Runs synchronously and wraps every outcome in Task.FromResult.
            /// </summary>
            public Task<Result<List<Response>>> Handle(Command request, CancellationToken cancellationToken)
            {
               
                List<Response> results = new List<Response>();
                string resultMessage = string.Empty;

                // A null or empty collection fails before any file is opened.
                if (request.Files == null || request.Files.Count == 0)
                {
                    return Task.FromResult(Result<List<Response>>.Failure("Debe seleccionar y enviar al menos un archivo para el procesamiento de pagos."));
                }

                for (int i = 0; i < request.Files.Count; i++)
                {
                    // The extension test ignores case, and uploads with other extensions are
                    // skipped without a message.
                    if (request.Files[i].FileName.EndsWith(".XLS", StringComparison.OrdinalIgnoreCase) || request.Files[i].FileName.EndsWith(".XLSX", StringComparison.OrdinalIgnoreCase))
                    {
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        using (var stream = request.Files[i].OpenReadStream())
                        {
                            // Un libro de Excel (binario D0 CF o comprimido 50 4B) se lee como libro; el texto separado por comas, como CSV
                            var firma = new byte[2];
                            // Passing false lets a file shorter than two bytes return without
                            // throwing. The unfilled bytes stay zero, so the CSV reader is chosen.
                            stream.ReadAtLeast(firma, 2, false);
                            // Rewinds so the chosen reader starts at the first byte.
                            stream.Position = 0;
                            using (var reader = (firma[0] == 0xD0 && firma[1] == 0xCF) || (firma[0] == 0x50 && firma[1] == 0x4B) ? ExcelReaderFactory.CreateReader(stream) : ExcelReaderFactory.CreateCsvReader(stream))
                            {

                                // UseHeaderRow = false keeps the header text as row 0 and leaves
                                // the DataTable columns with generated names.
                                var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration()
                                {
                                    ConfigureDataTable = (a) => new ExcelDataTableConfiguration { UseHeaderRow = false }
                                });

                                // Only the first sheet is examined.
                                var table = dataSet.Tables[0];

                                // Lista de columnas esperadas
                                string[] expectedColumnNames = { "descripcion", "agencia", "fecha",
                                "boleta", "codigo capacitacion", "nit estudiante", "dpi estudiante", "monto",
                                "nombre y apellido", "rec.electronico", "efectivo", "ch.propios", "ch.locales", "total"};

                                // Sorting does not affect the membership test below; it fixes the
                                // order the console lines use. Index 12 of the sorted expected
                                // list is "rec.electronico".
                                var sortedExpectedColumnNames = expectedColumnNames
                                                                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                                                                .ToArray();

                                // An empty sheet uses a blank new row instead of indexing Rows[0].
                                // Its empty names then fail the check below.
                                var headerRow = table.Rows.Count > 0 ? table.Rows[0] : table.NewRow();
                                string[] actualColumnNames = headerRow.ItemArray
                                                              .Select(s=> s.ToString())
                                                              .ToArray();
                              
                                var sortedActualColumnNames = actualColumnNames
                                                                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                                                                .ToArray();

                                Console.WriteLine(string.Format("Columna 5 fields: {0} {1}",sortedExpectedColumnNames[12], sortedExpectedColumnNames.Length));
                                // Guards the index when the sheet has 12 or fewer columns.
                                if (sortedActualColumnNames.Length > 12)
                                {
                                    Console.WriteLine(string.Format("Columna 5: {0} {1}",sortedActualColumnNames[12], sortedExpectedColumnNames.Length));
                                }
                                


                                // Example: the fourteen names in any order or case, even with
                                // spaces around them, pass, while a fifteenth column fails on
                                // length. A header with one name twice and another missing still
                                // passes here and is caught by the duplicate check.
                                if (sortedExpectedColumnNames.Length != sortedActualColumnNames.Length
                                    || sortedActualColumnNames.Any(s => !sortedExpectedColumnNames.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase)))
                                {
                                    return Task.FromResult(Result<List<Response>>.Failure("La estructura del archivo Excel no es la correcta."));
                                }

                              

                                // A column is dropped only when every row, header included, is
                                // null. Columns whose header passed the check above are therefore
                                // kept.
                                var columnsToRemove = table.Columns.Cast<DataColumn>()
                                                            .Where(col => table.AsEnumerable().All(row => row.IsNull(col)))
                                                        .ToList();

                                foreach (var column in columnsToRemove)
                                {
                                    table.Columns.Remove(column);
                                }

                                // The header row holds names, so it survives and stays at index 0
                                // for the copy loop below.
                                var rowsToRemove = table.AsEnumerable().Where(row => row.ItemArray.All(field => field == null || field == DBNull.Value)).ToList();

                                foreach (var row in rowsToRemove)
                                {
                                    table.Rows.Remove(row);
                                }


                                // Names are compared trimmed and ignoring case, so "Fecha" and "
                                // fecha " count as duplicates.
                                HashSet<string> columnNamesSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                                // headerRow still refers to table.Rows[0], so its ItemArray
                                // reflects the column removals above.
                                foreach (var field in headerRow.ItemArray)
                                {
                                    string columnName = field?.ToString()?.Trim();

                                    // Verifica si el nombre esta vacio
                                    if (string.IsNullOrWhiteSpace(columnName))
                                    {
                                        // A new Guid gives each blank name a unique value, so
                                        // blanks are never reported as duplicates.
                                        columnName = Guid.NewGuid().ToString();
                                    }

                                    // Controla que no existan columnas duplicadas
                                    if (!columnNamesSet.Add(columnName))
                                    {
                                        return Task.FromResult(Result<List<Response>>.
                                            Failure("Se encontro la columna: '" + columnName + "' duplicada, por favor verifique el archivo Excel a subir."));
                                    }

                                }

                                var dataTable = new DataTable();

                                foreach (var field in headerRow.ItemArray)
                                {
                                    string columnName = field?.ToString()?.Trim();
                                    // Uses the same naming as the duplicate check, so the names
                                    // are unique and Columns.Add does not reject one.
                                    dataTable.Columns.Add(string.IsNullOrWhiteSpace(columnName) ? Guid.NewGuid().ToString() : columnName);
                                }

                                // Starts at 1 to leave out the header. Each ItemArray matches
                                // dataTable's column count because both come from the same trimmed
                                // table.
                                for (int rowIndex = 1; rowIndex < table.Rows.Count; rowIndex++)
                                {

                                    var row = table.Rows[rowIndex];
                                    dataTable.Rows.Add(row.ItemArray);

                                }

                               
                            }
                        }
                    }
                }
               
                // One entry is added after the loop, whatever the number of files.
                results.Add(new Response
                {
                    Information = resultMessage
                });

                return Task.FromResult(Result<List<Response>>.Success(results));

            }
        }
    }
    class DataFrame
    {
    }

}
