/*
 * Builds a grade report for a chosen set of inscriptions by combining local records with data read
 * from Moodle. The handler loads the inscriptions with their edition and course. For each one it
 * finds the person by user id, resolves their Moodle user id by DPI, reads the summary course
 * grade and then the detailed grade items, one step after another. Each Moodle step has its own
 * try/catch that only logs to the console, so a failing call leaves the defaults in place and the
 * row is still returned. An inscription whose person record is missing produces no row at all.
 */
using Application.Core;
using Application.ExternalServices;
using Application.Toolbox;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Inscriptions
{
    public class GetSelectedGrades
    {
        public class Query : IRequest<Result<List<StudentGradeDto>>> 
        { 
            /// <summary>
            /// Ids that match no inscription are ignored. A repeated id still yields a single row,
            /// because ids are matched with Contains.
            /// </summary>
            public List<int> InscriptionIds { get; set; }
        }

        public class StudentGradeDto
        {
            public int InscriptionId { get; set; }
            public string StudentDPI { get; set; }
            public string StudentName { get; set; }
            public string CourseName { get; set; }
            public string CourseCode { get; set; }
            public string Grade { get; set; }
            /// <summary>
            /// The "-" defaults mean no detailed grade was found for that category.
            /// </summary>
            public string NotaActividades { get; set; } = "-";
            public string NotaCertificacion { get; set; } = "-";
            /// <summary>
            /// Holds "Pendiente", "Aprobado" or "Reprobado", as set by the handler.
            /// </summary>
            public string Status { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<StudentGradeDto>>>
        {
            private readonly DataContext _context;
            private readonly Moodle _moodle;

            public Handler(DataContext context, Moodle moodle)
            {
                _context = context;
                _moodle = moodle;
            }

            public async Task<Result<List<StudentGradeDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var response = new List<StudentGradeDto>();
                var toolBox = new ToolBoxHelper();

                // An empty or null selection is the only input that returns a failure. Moodle
                // problems later on degrade to placeholder values instead.
                if (request.InscriptionIds == null || !request.InscriptionIds.Any())
                {
                    return Result<List<StudentGradeDto>>.Failure("No se han seleccionado inscripciones.");
                }

                // No ordering is applied, so the rows need not follow the order of InscriptionIds.
                var inscriptions = await _context.CATInscripciones
                    .Include(x => x.CATEdiciones)
                    .ThenInclude(e => e.CATCursos)
                    .Where(x => request.InscriptionIds.Contains(x.Id))
                    .ToListAsync(cancellationToken);

                foreach (var inscription in inscriptions)
                {
                    // This runs one query per inscription. When no person has the inscription's
                    // AppUserId, the whole inscription is skipped rather than reported.
                    var persona = await _context.SGPersona
                        .FirstOrDefaultAsync(p => p.AppUserId == inscription.AppUserId, cancellationToken);

                    if (persona != null)
                    {
                        // These defaults survive when Moodle has no user or no grade for the
                        // course: grade "N/A" and status "Pendiente".
                        string grade = "N/A";
                        string status = "Pendiente";
                        int moodleUserId = 0;

                        // 1. Obtener ID de Moodle
                        try
                        {
                            var moodleUserSearch = await _moodle.searchUserByDpi(persona.DPI);
                            // The length check rejects tiny replies such as an empty JSON array
                            // "[]". Only the id of the first match is used.
                            if (!string.IsNullOrEmpty(moodleUserSearch) && moodleUserSearch.Length > 2)
                            {
                                var jArray = JsonConvert.DeserializeObject(moodleUserSearch) as JArray;
                                if (jArray != null && jArray.Count > 0)
                                {
                                    moodleUserId = Convert.ToInt32(jArray[0]["id"]);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error buscando usuario {persona.DPI} en Moodle: {ex.Message}");
                        }

                        string notaActividades = "-";
                        string notaCertificacion = "-";

                        // Without a Moodle id, meaning 0 after a failed or empty search, both
                        // grade lookups are skipped.
                        if (moodleUserId > 0)
                        {
                            // Obtener nota resumen (fallback)
                            try
                            {
                                var gradesMoodleReply = await _moodle.searchGradesByStudentId(moodleUserId);
                                dynamic gradesMoodleJson = JsonConvert.DeserializeObject<JObject>(gradesMoodleReply);

                                if (gradesMoodleJson != null && gradesMoodleJson["grades"] != null)
                                {
                                    foreach (var courseGrade in gradesMoodleJson["grades"])
                                    {
                                        // The edition id is compared directly with Moodle's
                                        // courseid, and the detailed lookup below passes it the
                                        // same way. The match therefore relies on an edition's
                                        // local id being the same number as its Moodle course id.
                                        if ((int)courseGrade["courseid"] == inscription.CATEdicionesId)
                                        {
                                            // A null grade becomes "0", which parses and gives
                                            // Reprobado. Status changes only when the text parses
                                            // as a float in the current culture. Example: "75.5"
                                            // gives Aprobado, "59.9" gives Reprobado, and "-"
                                            // leaves status Pendiente while Grade shows "-".
                                            grade = courseGrade["grade"]?.ToString() ?? "0";
                                            if (float.TryParse(grade, out float gradeFloat))
                                            {
                                                status = gradeFloat >= 60 ? "Aprobado" : "Reprobado";
                                            }
                                            // Only the first course entry that matches is used.
                                            break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error resumen notas {persona.DPI}: {ex.Message}");
                            }

                            // Obtener notas detalladas (Actividades vs Certificación)
                            try
                            {
                                string detailedGradesReply = await _moodle.getDetailedGrades(moodleUserId, inscription.CATEdicionesId);
                                // A reply whose text contains "exception" is treated as a Moodle
                                // error and skipped, which leaves both detailed grades at "-".
                                if (!string.IsNullOrEmpty(detailedGradesReply) && !detailedGradesReply.Contains("exception"))
                                {
                                    var detailedJson = JsonConvert.DeserializeObject<JObject>(detailedGradesReply);
                                    if (detailedJson != null && detailedJson["usergrades"] != null && detailedJson["usergrades"].HasValues)
                                    {
                                        // Only the first user's grade items are read.
                                        var gradeItems = (JArray)detailedJson["usergrades"][0]["gradeitems"];
                                        // currentCategory carries over between iterations. An item
                                        // whose name matches a keyword sets it, and later category
                                        // rows without a matching name inherit it.
                                        string currentCategory = "";

                                        foreach (var item in gradeItems)
                                        {
                                            string itemName = ((string)item["itemname"] ?? (string)item["name"] ?? "").ToLower();
                                            string itemType = (string)item["itemtype"] ?? "";
                                            // The non-greedy pattern strips HTML tags from the
                                            // formatted grade; for example "<span>85,00</span>"
                                            // becomes "85,00".
                                            string gradeFormatted = Regex.Replace((string)item["gradeformatted"] ?? "", "<.*?>", "").Trim();

                                            // Activity keywords are tested first, so a name such
                                            // as "actividad final" is classed ACT. Matching is by
                                            // substring, so "m1" anywhere in the name counts.
                                            if (itemName.Contains("cuestionario") || itemName.Contains("tarea") || itemName.Contains("m1") || itemName.Contains("m2") || itemName.Contains("m3") || itemName.Contains("m4") || itemName.Contains("m5") || itemName.Contains("actividad"))
                                            {
                                                currentCategory = "ACT";
                                            }
                                            else if (itemName.Contains("certific") || itemName.Contains("evaluaci") || itemName.Contains("final"))
                                            {
                                                currentCategory = "CERT";
                                            }

                                            // Only category rows write a grade; plain items only
                                            // steer currentCategory.
                                            if (itemType == "category")
                                            {
                                                // On a category row "certific" is checked last, so a
                                                // name containing both words ends up as CERT.
                                                if (itemName.Contains("actividad")) currentCategory = "ACT";
                                                if (itemName.Contains("certific")) currentCategory = "CERT";

                                                // A value is taken only while the slot still holds
                                                // "-", "0" or empty. The first meaningful category
                                                // total therefore wins, but a later one can replace
                                                // a zero.
                                                if (currentCategory == "ACT" && (notaActividades == "-" || notaActividades == "0" || notaActividades == ""))
                                                {
                                                    notaActividades = gradeFormatted;
                                                }
                                                else if (currentCategory == "CERT" && (notaCertificacion == "-" || notaCertificacion == "0" || notaCertificacion == ""))
                                                {
                                                    notaCertificacion = gradeFormatted;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error detalle notas {persona.DPI}: {ex.Message}");
                            }
                        }

                        // A row is added whenever the person exists, whatever happened with
                        // Moodle. Course name and code are null when the edition or course did not
                        // load.
                        response.Add(new StudentGradeDto
                        {
                            InscriptionId = inscription.Id,
                            StudentDPI = persona.DPI,
                            StudentName = $"{persona.Nombres} {persona.Apellidos}",
                            CourseName = inscription.CATEdiciones?.CATCursos?.Nombre,
                            CourseCode = inscription.CATEdiciones?.CATCursos?.CodigoCurso,
                            Grade = grade,
                            NotaActividades = notaActividades,
                            NotaCertificacion = notaCertificacion,
                            Status = status,
                        });
                    }
                }

                return Result<List<StudentGradeDto>>.Success(response);
            }
        }
    }
}
