/*
 * Builds an admin grade report for one course by combining stored grades with live Moodle data.
 * Handler reads the course's rows from the grades view sorted by name. For each student it looks
 * up the Moodle user by DPI, fetches that user's grade items for the course, and walks them in
 * order to pick an activities grade and a certification grade. Any failure in that lookup is
 * logged, and the student is still reported with the stored grade.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.ExternalServices;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Persistence;

namespace Application.CATCurso
{
    /// <summary>
    /// Generates a grade report for students in a course (Admin use) directly from Moodle.
    /// </summary>
    public class ListStudentsGrade
    {
        /// <summary>
        /// Query for listing students grade report.
        /// </summary>
        public class Query : IRequest<Result<List<StudentGradeReportDto>>>
        {
            public int CourseId { get; set; }
        }

        /// <summary>
        /// DTO for the student grade report.
        /// </summary>
        public class StudentGradeReportDto
        {
            public string FullName { get; set; }
            public string Dpi { get; set; }
            public int CourseId { get; set; }
            public string Grade { get; set; } // General Grade (already calculated in DB)
            /// <summary>
            /// Stays "-" when the student is not found in Moodle, the grade call fails, or no
            /// activities category is seen.
            /// </summary>
            public string NotaActividades { get; set; } = "-";
            public string NotaCertificacion { get; set; } = "-";
        }

        /// <summary>
        /// Handler for the list students grade report query.
        /// </summary>
        public class Handler : IRequestHandler<Query, Result<List<StudentGradeReportDto>>>
        {
            private readonly DataContext _context;
            private readonly Moodle _moodle;

            /// <summary>
            /// Initializes a new instance of the Handler class.
            /// </summary>
            /// <param name="context">The data context.</param>
            public Handler(DataContext context, Moodle moodle)
            {
                _context = context;
                _moodle = moodle;
            }
            /// <summary>
            /// Handles the list students grade request.
            /// </summary>
            /// <param name="request">The list students grade request.</param>
            /// <param name="cancellationToken">The cancellation token.</param>
            /// <returns>A task representing the asynchronous operation. The task result contains the result of the list students grade report.</returns>
            public async Task<Result<List<StudentGradeReportDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var grades = await _context.VStudentsGrades
                    .Where(x => x.CourseId == request.CourseId)
                    .OrderBy(o => o.FullName)
                    .ToListAsync(cancellationToken);

                var response = new List<StudentGradeReportDto>();

                foreach (var student in grades)
                {
                    // N2 formats the stored grade with two decimals in the current culture; for
                    // example, 85.5 becomes "85.50".
                    var dto = new StudentGradeReportDto
                    {
                        FullName = student.FullName,
                        Dpi = student.Dpi,
                        CourseId = student.CourseId,
                        Grade = student.Grade.ToString("N2")
                    };

                    // Moodle is called twice per student, one call after another, so report time
                    // grows with class size. The catch keeps one bad student from failing the
                    // whole report.
                    try
                    {
                        // 1. Consultar ID de usuario en Moodle por DPI
                        var searchUserStr = await _moodle.searchUserByDpi(student.Dpi);
                        // The length check skips an empty JSON array "[]" without parsing it. Only
                        // the first user returned for the DPI is used.
                        if (!string.IsNullOrEmpty(searchUserStr) && searchUserStr.Length > 2)
                        {
                            var partsArray = JsonConvert.DeserializeObject<JArray>(searchUserStr);
                            if (partsArray != null && partsArray.Count > 0)
                            {
                                int userId = (int)partsArray[0]["id"];

                                // 2. Consultar calificaciones del usuario en el curso
                                var detailedGrades = await _moodle.getDetailedGrades(userId, student.CourseId);
                                // A response containing the text "exception" is treated as a
                                // Moodle error and leaves both detailed grades at "-".
                                if (!string.IsNullOrEmpty(detailedGrades) && !detailedGrades.Contains("exception"))
                                {
                                    var gradesObj = JsonConvert.DeserializeObject<JObject>(detailedGrades);
                                    if (gradesObj != null && gradesObj["usergrades"] != null && gradesObj["usergrades"].HasValues)
                                    {
                                        // Only the first entry in usergrades is read.
                                        var gradeItems = (JArray)gradesObj["usergrades"][0]["gradeitems"];
                                        string actGrade = "-";
                                        string certGrade = "-";
                                        // currentCategory carries over between items, so an item
                                        // whose name matches no keyword inherits the category of
                                        // the last item that did match.
                                        string currentCategory = "";

                                        foreach (var item in gradeItems)
                                        {
                                            // Names are lowercased, so the keyword tests ignore
                                            // case. They are substring tests, so "m1" matches any
                                            // name containing those two characters. Activity
                                            // keywords are checked before certification ones.
                                            var itemName = ((string)item["itemname"] ?? (string)item["name"] ?? "").ToLower();
                                            var itemType = (string)item["itemtype"] ?? "";
                                            // The regex strips HTML tags from the formatted grade;
                                            // for example, "<span>78.50</span>" becomes "78.50".
                                            var formattedGrade = System.Text.RegularExpressions.Regex.Replace((string)item["gradeformatted"] ?? "", "<.*?>" , "").Trim();
                                            
                                            // Funciona también para los items tipo 'mod' heredando la categoría previa
                                            if (itemName.Contains("cuestionario") || itemName.Contains("tarea") || itemName.Contains("m1") || itemName.Contains("m2") || itemName.Contains("m3") || itemName.Contains("m4") || itemName.Contains("m5") || itemName.Contains("actividad"))
                                            {
                                                currentCategory = "ACT";
                                            }
                                            else if (itemName.Contains("certific") || itemName.Contains("evaluaci") || itemName.Contains("final"))
                                            {
                                                currentCategory = "CERT";
                                            }

                                            // Only category rows record a grade; module rows only
                                            // steer currentCategory. For a category name the
                                            // certification check runs last, so a name containing
                                            // both "actividad" and "certific" ends as CERT.
                                            if (itemType == "category")
                                            {
                                                if (itemName.Contains("actividad")) currentCategory = "ACT";
                                                if (itemName.Contains("certific")) currentCategory = "CERT";

                                                if (currentCategory == "ACT")
                                                {
                                                    // The first grade that is not empty, "-" or "0" is
                                                    // kept. For example, a category "Actividades"
                                                    // showing "0" followed by "Total actividades"
                                                    // showing "80.00" leaves "80.00".
                                                    if (actGrade == "-" || actGrade == "0" || actGrade == "") actGrade = formattedGrade;
                                                }
                                                else if (currentCategory == "CERT")
                                                {
                                                    if (certGrade == "-" || certGrade == "0" || certGrade == "") certGrade = formattedGrade;
                                                }
                                            }
                                        }
                                        dto.NotaActividades = actGrade;
                                        dto.NotaCertificacion = certGrade;
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Errors are written to the console only and are not carried in the
                        // Result.
                        System.Console.WriteLine($"[ADMIN REPORT ERROR] Error procesando notas para {student.Dpi}: {ex.Message}");
                    }

                    response.Add(dto);
                }

                // The only result returned here is Success, even when every Moodle lookup failed;
                // an unknown course id gives an empty list.
                return Result<List<StudentGradeReportDto>>.Success(response);
            }
        }
    }
}
