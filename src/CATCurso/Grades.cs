/*
 * Builds the grade list for the user of the active session by combining Moodle course grades with
 * local edition, enrollment, agreement, document and certification-request data. Handle first
 * checks the session, the Moodle configuration, the local person record and the Moodle user found
 * through that person's DPI, and returns a failure message at the first check that does not pass.
 * It then fetches the course grades from Moodle, loads all related local rows in a few queries and
 * matches them in memory for each course. For every matched course it makes a further Moodle call
 * for itemised grades to pick out the activities and certification sub-totals; an error there only
 * leaves those two values as "-".
 */
using Application.Core;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Operaciones;
using Application.Toolbox;
using Domain;
using FluentValidation;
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

namespace Application.CATCurso
{
    /// <summary>
    /// Groups the MediatR request and its handler; holds no state of its own.
    /// </summary>
    public class Grades
    {
        /// <summary>
        /// Carries no parameters, because Handle takes the student only from the active session.
        /// </summary>
        public class Query : IRequest<Result<List<GradesJson>>>
        {

        }
        /// <summary>
        /// Answers Query with one GradesJson per Moodle course grade whose course id matches a
        /// local edition.
        /// </summary>
        public class Handler : IRequestHandler<Query, Result<List<GradesJson>>>
        {

            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            /// <summary>
            /// Used for the Moodle user lookup, the course-grade list and the itemised grades of
            /// each course.
            /// </summary>
            private readonly Moodle _moodle;
            public Handler(DataContext context, IUserAccessor userAccessor, Moodle moodle)
            {
                _context = context;
                _userAccessor = userAccessor;
                _moodle = moodle;

            }
            /// <summary>
            /// Runs the checks in order so that later steps can rely on a session, a person record
            /// and a non-zero Moodle user id; only the steps after these checks are wrapped in the
            /// outer try.
            /// </summary>
            public async Task<Result<List<GradesJson>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var setOperaciones = new SetOperaciones(_context, _userAccessor);
                var helper = new ToolBoxHelper();
                var jsonResponse = new List<GradesJson>();
                // Numbers the entries from 1 in processing order, and only editions found locally
                // take a value; for example, three matched courses get Ids 1, 2 and 3 and the
                // final sort returns them as 3, 2, 1.
                int counter = 1;

                AppUser activeSession = setOperaciones.userHasActiveSession();
                if (activeSession == null)
                {
                    return Result<List<GradesJson>>.Failure("Debe de tener una sesión activa para realizar esta acción");
                }

                // Validar que la configuración de Moodle esté completa
                if (!helper.CheckConfMoodle())
                {
                    return Result<List<GradesJson>>.Failure("Se encontró un error con la configuración de Moodle, contacta al administrador");
                }

                // The person record supplies the DPI, which is the key used to find the same user
                // in Moodle.
                var user = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == activeSession.Id, cancellationToken);
                if (user == null)
                {
                    return Result<List<GradesJson>>.Failure("Usuario no encontrado en la plataforma");
                }

                var resUser = await _moodle.searchUserByDpi(user.DPI);
                // A result of 0 means no Moodle user could be read from the lookup response, which
                // the next check treats as not found.
                int userId = helper.getIdUser(resUser);

                if (userId == 0)
                {
                    return Result<List<GradesJson>>.Failure("Usuario no encontrado en Moodle");
                }

                try
                {
                    var responseMoodle = await _moodle.searchGradesByStudentId(userId);
                    // The response is parsed dynamically, and a missing grades property leaves
                    // jarr null, which the next check handles.
                    dynamic jsonResponseMoodle = JsonConvert.DeserializeObject(responseMoodle);
                    JArray jarr = jsonResponseMoodle.grades;

                    if (jarr == null || jarr.Count == 0)
                    {
                        // A user with no grades gets a successful empty list, not a failure.
                        return Result<List<GradesJson>>.Success(jsonResponse);
                    }
                    // Moodle course ids are used directly as CATEdiciones ids in every query
                    // below; a grade without a courseid makes the cast throw, and the outer catch
                    // handles it.
                    var courseIds = jarr.Select(g => (int)g["courseid"]).ToList();

                    // PRE-FETCHING: Traer todos los datos locales necesarios de una sola vez
                    var ediciones = await _context.CATEdiciones.Include(x => x.CATCursos)
                        .Where(x => courseIds.Contains(x.Id)).ToListAsync(cancellationToken);

                    // Only this user's enrollments in the graded editions are loaded, so the loop
                    // can look them up in memory.
                    var inscripciones = await _context.CATInscripciones
                        .Where(x => x.AppUserId == activeSession.Id && courseIds.Contains(x.CATEdicionesId))
                        .ToListAsync(cancellationToken);

                    var documentos = await _context.CATDocumentosXEstudiantes
                        .Where(x => x.AppUserId == activeSession.Id && courseIds.Contains(x.CATEdicionesId))
                        .ToListAsync(cancellationToken);

                    // Requests are not filtered by course here; the loop matches them by course
                    // and institutional code.
                    var solicitudes = await _context.CATCertificacionSolicitudes
                        .Where(x => x.AppUserId == activeSession.Id)
                        .ToListAsync(cancellationToken);

                    // Editions and codes are filtered separately, so the convenios query can
                    // return pairs that don't belong together; the loop picks the exact edition
                    // and code pair.
                    var codigosInst = inscripciones.Where(i => !string.IsNullOrEmpty(i.CodigoInstitucional))
                        .Select(i => i.CodigoInstitucional).Distinct().ToList();

                    var convenios = await _context.CATConvenios
                        .Where(x => courseIds.Contains(x.CATEdicionesId) && codigosInst.Contains(x.CodigoInstitucional))
                        .ToListAsync(cancellationToken);

                    foreach (var gradeItem in jarr)
                    {
                        int courseId = (int)gradeItem["courseid"];
                        var edicion = ediciones.FirstOrDefault(x => x.Id == courseId);
                        // Grades for courses with no local edition are skipped and do not use up a
                        // counter value.
                        if (edicion == null) continue;

                        // If several enrollments or documents exist for one edition, only the
                        // first returned is used.
                        var inscripcion = inscripciones.FirstOrDefault(x => x.CATEdicionesId == edicion.Id);
                        var doc = documentos.FirstOrDefault(x => x.CATEdicionesId == edicion.Id);
                        
                        // Without an enrollment the code compared is null, so only requests with a
                        // null institutional code count as already requested.
                        bool yaSolicitado = solicitudes.Any(s =>
                            s.CATCursosId == edicion.CATCursosId &&
                            s.CodigoInstitucional == inscripcion?.CodigoInstitucional);

                        // 1. Obtener datos de Certificación desde la INSCRIPCIÓN
                        int certStatus = 1; // Default a 1 (Certificado) por seguridad
                        string codInst = "";
                        if (inscripcion != null && !string.IsNullOrEmpty(inscripcion.CodigoInstitucional))
                        {
                            codInst = inscripcion.CodigoInstitucional;
                            var convenio = convenios.FirstOrDefault(x => x.CATEdicionesId == edicion.Id && x.CodigoInstitucional == codInst);
                            if (convenio != null)
                            {
                                // Any value other than false gives 1; with no agreement or no
                                // institutional code, certStatus stays at 1.
                                certStatus = convenio.Certificacion != false ? 1 : 0;
                            }
                        }

                        // 2. Obtener Notas Detalladas
                        string notaActividades = "-";
                        string notaCertificacion = "-";
                        // A failure inside this block affects only the current course, which keeps
                        // "-" for both detailed grades.
                        try {
                            string detailResponse = await _moodle.getDetailedGrades(userId, courseId);
                            // This check only logs, and parsing still runs on the same response.
                            if (detailResponse.Contains("exception") || detailResponse.Contains("error"))
                            {
                                Console.WriteLine($"[MOODLE WARNING] Error en detalle curso {courseId}: {detailResponse}");
                            }

                            dynamic detail = JsonConvert.DeserializeObject(detailResponse);
                            // Only the first usergrades entry is read.
                            if (detail.usergrades != null && detail.usergrades.Count > 0)
                            {
                                JArray gradeItems = detail.usergrades[0].gradeitems;
                                // The section carries over between items, so an item whose name
                                // matches no keyword inherits the section of the item before it.
                                string section = "";
                                foreach (var item in gradeItems)
                                {
                                    string itemName = (string)item["itemname"] ?? (string)item["name"] ?? "";
                                    string itemType = (string)item["itemtype"] ?? "";
                                    // Takes the first value present in this order, so a formatted
                                    // grade wins over the raw one.
                                    string value = (string)item["gradeformatted"] ?? (string)item["gradedisplay"] ?? (string)item["grade"] ?? item["graderaw"]?.ToString() ?? "-";

                                    if (value != "-" && value.Contains("<"))
                                    {
                                        // Removes HTML tags from formatted grades, for example
                                        // "<b>85</b>" becomes "85".
                                        value = Regex.Replace(value, "<.*?>", string.Empty).Trim();
                                    }

                                    // Items with no name are processed only when they are category
                                    // or course items.
                                    if (!string.IsNullOrEmpty(itemName) || itemType == "category" || itemType == "course")
                                    {
                                        string lowerName = itemName.ToLower();

                                        // Activity keywords are tested first, so a name such as
                                        // "Tarea final" is placed in ACT and not CERT.
                                        if (lowerName.Contains("cuestionario") || lowerName.Contains("tarea") || lowerName.Contains("foro") || lowerName.Contains("zona") || lowerName.Contains("trabajo") || lowerName.Contains("actividad"))
                                        {
                                            section = "ACT";
                                        }
                                        else if (lowerName.Contains("certific") || lowerName.Contains("evaluaci") || lowerName.Contains("final"))
                                        {
                                            section = "CERT";
                                        }

                                        if (itemType == "mod")
                                        {
                                            // Module items fill each section only once, so the
                                            // first graded module of a section is kept.
                                            if (section == "ACT" && notaActividades == "-")
                                            {
                                                notaActividades = value;
                                            }
                                            if (section == "CERT" && notaCertificacion == "-")
                                            {
                                                notaCertificacion = value;
                                            }
                                        }

                                        // A category name containing both keywords ends up in
                                        // CERT, because the certification test runs second.
                                        if (itemType == "category")
                                        {
                                            if (lowerName.Contains("actividad"))
                                            {
                                                section = "ACT";
                                            }
                                            if (lowerName.Contains("certific"))
                                            {
                                                section = "CERT";
                                            }

                                            // Category totals overwrite any earlier module value,
                                            // but a "-" never replaces a value that was already
                                            // found.
                                            if (section == "ACT")
                                            {
                                                if (value != "-")
                                                {
                                                    notaActividades = value;
                                                }
                                                Console.WriteLine("[VER_NOTAS_V4] Total Actividades detectado: " + value + " (Item: " + itemName + ")");
                                            }
                                            else if (section == "CERT")
                                            {
                                                if (value != "-")
                                                {
                                                    notaCertificacion = value;
                                                }
                                                Console.WriteLine("[VER_NOTAS_V4] Total Certificación detectado: " + value + " (Item: " + itemName + ")");
                                            }
                                        }

                                        // Names such as "Total de actividades" set the value
                                        // whatever the item type; items read later can still
                                        // overwrite it.
                                        if (lowerName.Contains("total actividades") || lowerName.Contains("total de actividades"))
                                        {
                                            if (value != "-")
                                            {
                                                notaActividades = value;
                                            }
                                        }

                                        if (lowerName.Contains("total certificaci") || lowerName.Contains("total de certificaci"))
                                        {
                                            if (value != "-")
                                            {
                                                notaCertificacion = value;
                                            }
                                        }

                                        Console.WriteLine("[VER_NOTAS_V4] Sec:" + section + " | Tipo:" + itemType + " | Item:'" + itemName + "' | Valor:" + value);
                                    }
                                }

                                // Logged once per course after all items, with the values that the
                                // entry will carry.
                                Console.WriteLine($"[RESULT FINAL {courseId}] ACT: {notaActividades} | CERT: {notaCertificacion}");
                            }
                        }
                        catch (Exception ex) {
                        
                            // The entry for this course is still added, with both detailed grades
                            // left at "-".
                            Console.WriteLine($"[MOODLE ERROR] Curso {courseId}: {ex.Message}");
                        }

                        // Nota is the summary grade from the first Moodle call and is null when
                        // that item has no "grade".
                        jsonResponse.Add(new GradesJson
                        {
                            Id = counter++,
                            CodigoEdicion = edicion.CodigoCuenta,
                            Nombre = edicion.CATCursos?.Nombre,
                            Nota = (string)gradeItem["grade"],
                            EdicionId = edicion.Id,
                            // Datos de certificación
                            Certificacion = certStatus,
                            CodigoInstitucional = codInst,
                            urlDoc = doc?.UrlDoc,
                            Solicitado = yaSolicitado,
                            // Datos de Actividades y Certificación finales
                            NotaActividades = notaActividades,
                            NotaCertificacion = notaCertificacion
                        });
                    }

                    // Sorting by descending Id puts the last processed Moodle grade first.
                    return Result<List<GradesJson>>.Success(jsonResponse.OrderByDescending(x => x.Id).ToList());
                }
                catch (Exception ex)
                {

                    Console.WriteLine(ex.Message);
                    // Any other exception, from the Moodle calls, parsing or the queries, drops
                    // the entries built so far and returns this generic failure.
                    return Result<List<GradesJson>>.Failure("No se pudieron cargar las calificaciones correctamente.");
                }
            }
        }
    }
}
