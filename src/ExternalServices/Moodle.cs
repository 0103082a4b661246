/*
 * Wraps calls to a Moodle site's REST web service. Each method builds a server.php URL from
 * AppSettings.Current.SiteUrl, the token and a wsfunction name, POSTs form-encoded parameters (or
 * an empty form with everything in the query string) through the shared HttpClient, and returns
 * the raw JSON text. Exceptions inside the methods are caught and returned as text beginning with
 * "Error", so callers must inspect the returned string rather than catch anything. Only user
 * creation and update read the database, taking the account email and delegation name through the
 * DataContext. The password-less CreateMoodleUser overload builds on the two-argument one, and
 * setSuspendEnrollment combines the enrol and unenrol functions used by the other enrolment
 * methods.
 */
using System.Net.Http;
using System.Collections.Generic;
using Persistence;
using Domain;
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Application.Settings;
using System.Web;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace Application.ExternalServices
{
    /// <summary>
    /// Holds no state beyond the injected context and client; every call rebuilds its URL and
    /// parameters from scratch.
    /// </summary>
    public class Moodle
    {
        /// <summary>
        /// Read only by CreateMoodleUser and updateMoodleUser, to find the linked AppUser and the
        /// delegation name.
        /// </summary>
        private readonly DataContext _context;
        /// <summary>
        /// Used for every request; each URL starts with AppSettings.Current.SiteUrl rather than
        /// relying on a client base address.
        /// </summary>
        private readonly HttpClient _httpClient;

        public Moodle(DataContext context, HttpClient httpClient)
        {
            _context = context;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns Moodle's JSON reply on success; a missing AppUser, an unparseable birth date,
        /// more than one matching delegation row or a failed request all come back as "Error: "
        /// plus the exception message.
        /// </summary>
        public async Task<string> CreateMoodleUser(SGPersona persona, string password)
        {
            try
            {
                // The email sent to Moodle comes from the linked AppUser, not from the SGPersona.
                var userQuery = await _context.User.FirstOrDefaultAsync(x => x.Id == persona.AppUserId);
                if (userQuery == null)
                {
                    throw new Exception("AppUser no encontrado.");
                }

                // DateTime.Parse uses the current culture and throws on text it cannot read, which
                // ends in an error string. The parsed date feeds the "edad" field: the year
                // difference is taken, minus one when this year's birthday is still ahead; born in
                // month 8 and evaluated in month 3 of a year 24 later gives 24 − 1 = 23.
                DateTime birthday = DateTime.Parse(persona.FechaNacimiento);

                // SingleOrDefaultAsync yields null when no delegation matches, and the "dlgcn"
                // field then falls back to "Central" (as it does for an empty name); it throws if
                // more than one row matches.
                var delegacionName = await _context.Delegaciones
                .Where(w => w.Id == persona.CATDelegacionId)
                .Select(s => s.Delegacion)
                .SingleOrDefaultAsync();

                // Valores para los parámetros requeridos
                string username = persona.DPI; // Hasta 100 caracteres, debe ser único
                string userFirstname = persona.Nombres; // Hasta 100 caracteres
                string userLastname = persona.Apellidos; // Hasta 100 caracteres
                // Besides these, the form repeats the DPI as idnumber, takes institution from
                // LabEmpresa when LabActividadEconomica is "PRI" and from LabEntidad for any other
                // value including null, and stamps fecha_ini with today's date.
                string userEmail = userQuery.Email; // Hasta 100 caracteres, único en el sistema

                // Parámetros de los datos personalizados
                var parameters = new Dictionary<string, string>
                {
                    // Parámetros requeridos
                    { "users[0][username]", username },
                    { "users[0][password]", password },
                    { "users[0][firstname]", userFirstname },
                    { "users[0][lastname]", userLastname },
                    { "users[0][email]", userEmail },

                    // Datos personalizados
                    { "users[0][idnumber]", username },
                    { "users[0][institution]", persona.LabActividadEconomica == "PRI"? persona.LabEmpresa : persona.LabEntidad },
                    { "users[0][customfields][0][type]", "genero" },
                    { "users[0][customfields][0][value]", persona.Genero },
                    { "users[0][customfields][1][type]", "edad" },
                    { "users[0][customfields][1][value]", (DateTime.Now.Year - birthday.Year - (birthday.AddYears(DateTime.Now.Year - birthday.Year) > DateTime.Now ? 1 : 0)).ToString() },
                    { "users[0][customfields][2][type]", "comlin" },
                    { "users[0][customfields][2][value]", persona.ComunidadLinguistica },
                    { "users[0][customfields][3][type]", "identidad" },
                    { "users[0][customfields][3][value]", persona.IdentidadCultural },
                    { "users[0][customfields][4][type]", "fecha_ini" },
                    { "users[0][customfields][4][value]", DateTime.Now.ToString("yyyy-MM-dd") },
                    { "users[0][customfields][5][type]", "profile_field_ins" },
                    { "users[0][customfields][5][value]", "app" },
                    { "users[0][customfields][6][type]", "phone1" },
                    { "users[0][customfields][6][value]", persona.Celular },
                    { "users[0][customfields][7][type]", "dlgcn" },
                    { "users[0][customfields][7][value]", string.IsNullOrEmpty(delegacionName)?"Central": delegacionName },
                };

                // Construye el URL completo para crear el usuario
                var url = $"{AppSettings.Current.SiteUrl}/webservice/rest/server.php?wstoken={AppSettings.Current.TokenMoodle}&wsfunction=core_user_create_users&moodlewsrestformat=json";

                // Envía la solicitud POST
                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                // A non-success HTTP status throws here and becomes an "Error: ..." string. A 200
                // response can still carry a Moodle exception in its JSON body (a username or
                // email already taken); that body is returned after the same "Error: " prefix.
                response.EnsureSuccessStatusCode();
                
                // Wait for 1000ms before processing the response
                await Task.Delay(1000);

                // Lee la respuesta
                var responseContent = await response.Content.ReadAsStringAsync();
                // The body is already in hand by this point, so the one-second pause above only
                // lengthens the call. The check is a plain substring search for the quoted key, so
                // any reply containing that text is treated as a failure.
                if (responseContent.Contains("\"exception\""))
                {
                    return $"Error: {responseContent}";
                }
                // On success this is Moodle's JSON array for the created account, which carries
                // the Moodle id that the enrolment and update methods take.
                return responseContent;
            }
            catch (Exception ex)
            {
                // Lookup, parse and HTTP failures all land here, so callers can tell them apart
                // only by the message text.
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Looks up the Moodle account whose username equals the DPI, which is how CreateMoodleUser
        /// sets username. The DPI is URL-encoded into the query string and the body is an empty
        /// form; the JSON reply is returned as it is.
        /// </summary>
        public async Task<string> searchUserByDpi(string dpi)
        {
            try
            {
                // Codifica correctamente los parámetros
                string dpiUsername = HttpUtility.UrlEncode(dpi);


                // Construye el URL para la búsqueda de usuarios por campo
                var url = AppSettings.Current.SiteUrl + "/webservice/rest/server.php?wstoken=" + AppSettings.Current.TokenMoodle + "&wsfunction=core_user_get_users_by_field&field=username&values[0]=" + dpiUsername + "&moodlewsrestformat=json";

                // Envía la solicitud POST
                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>()));
                // Non-success statuses throw here and return as "Error: ..."; a Moodle exception
                // delivered with a success status is returned as ordinary content, since this
                // method does not scan the body.
                response.EnsureSuccessStatusCode();
                
                // Wait for 500ms before processing the response
                await Task.Delay(500);
                
                // Lee la respuesta
                var responseContent = await response.Content.ReadAsStringAsync();
                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }
        /// <summary>
        /// Enrols one user with the given role through enrol_manual_enrol_users; suspend maps to
        /// "1" or "0". The ids are passed on as strings untouched, so callers must supply Moodle
        /// ids, such as those in the replies of CreateMoodleUser or searchUserByDpi.
        /// </summary>
        public async Task<string> enrollStudentToCourse(string roleid, string userid, string courseid, bool suspend = false)
        {
            try
            {

                // Construye el URL para matricular usuarios
                var url = AppSettings.Current.SiteUrl + "/webservice/rest/server.php?wstoken=" + AppSettings.Current.TokenMoodle + "&wsfunction=enrol_manual_enrol_users&moodlewsrestformat=json";

                // Parámetros de los datos personalizados
                var parameters = new Dictionary<string, string>
                {
                    // Parámetros requeridos
                    { "enrolments[0][roleid]", roleid },
                    { "enrolments[0][userid]", userid },
                    { "enrolments[0][courseid]", courseid },
                    { "enrolments[0][suspend]", suspend ? "1" : "0" }
                };

                // Envía la solicitud POST
                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                response.EnsureSuccessStatusCode();
                
                // Wait for 500ms before processing the response
                await Task.Delay(500);
                
                // Lee la respuesta
                var responseContent = await response.Content.ReadAsStringAsync();
                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Sets a user's enrolment to suspended or active by re-sending enrol_manual_enrol_users
        /// with a fixed role id of "5", falling back to a full unenrol and re-enrol cycle. Unlike
        /// the other calls it never checks the HTTP status, so a reply body of any status is logged
        /// and returned; only transport failures reach the catch.
        /// </summary>
        public async Task<string> setSuspendEnrollment(string userid, string courseid, bool suspend)
        {
            try
            {
                // Each step writes a line to the console, including the raw Moodle replies, which
                // gives a trace of the path taken.
                Console.WriteLine($"[MOODLE] setSuspendEnrollment llamado - UserID: {userid}, CourseID: {courseid}, Suspend: {suspend}");
                
                // Intento 1: Actualización directa con enrol_manual_enrol_users
                Console.WriteLine($"[MOODLE] Intentando actualización directa (suspend={suspend})...");
                var updateUrl = AppSettings.Current.SiteUrl + "/webservice/rest/server.php?wstoken=" + AppSettings.Current.TokenMoodle + "&wsfunction=enrol_manual_enrol_users&moodlewsrestformat=json";
                var updateParams = new Dictionary<string, string>
                {
                    { "enrolments[0][userid]", userid },
                    { "enrolments[0][courseid]", courseid },
                    { "enrolments[0][roleid]", "5" },
                    { "enrolments[0][suspend]", suspend ? "1" : "0" }
                };
                
                // This same content object is posted again for the re-enrol step below.
                var updateData = new FormUrlEncodedContent(updateParams);
                var updateResponse = await (await _httpClient.PostAsync(updateUrl, updateData)).Content.ReadAsStringAsync();
                Console.WriteLine($"[MOODLE] Respuesta directa: {updateResponse}");
                
                // Si falla o necesitamos asegurar, hacer ciclo completo
                if (updateResponse.Contains("exception") || updateResponse.Contains("error") || !suspend)
                {
                    // Reached when the first reply contains "exception" or "error" (ordinal,
                    // case-sensitive checks) and always when reactivating. For example,
                    // suspend=true with a reply holding neither word returns straight away, while
                    // suspend=false always unenrols and re-enrols.
                    Console.WriteLine($"[MOODLE] ⚠️ Asegurando estado con ciclo Unenroll/Enroll...");
                    
                    // Unenroll
                    var unenrollUrl = AppSettings.Current.SiteUrl + "/webservice/rest/server.php?wstoken=" + AppSettings.Current.TokenMoodle + "&wsfunction=enrol_manual_unenrol_users&moodlewsrestformat=json";
                    var unenrollParams = new Dictionary<string, string>
                    {
                        { "enrolments[0][userid]", userid },
                        { "enrolments[0][courseid]", courseid }
                    };
                    // The unenrol reply is discarded; only the later re-enrol reply is returned.
                    await _httpClient.PostAsync(unenrollUrl, new FormUrlEncodedContent(unenrollParams));
                    await Task.Delay(1000);
                    
                    // Re-enroll con estado correcto
                    updateResponse = await (await _httpClient.PostAsync(updateUrl, updateData)).Content.ReadAsStringAsync();
                    Console.WriteLine($"[MOODLE] Resultado final: {updateResponse}");
                }
                
                // Either the first reply or, after the cycle, the re-enrol reply.
                return updateResponse;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MOODLE] ✗✗✗ ERROR en setSuspendEnrollment: {ex.Message}");
                Console.WriteLine($"[MOODLE] Tipo de excepción: {ex.GetType().Name}");
                Console.WriteLine($"[MOODLE] Stack trace: {ex.StackTrace}");
                // The same "Error: " shape as the other methods, after the exception details have
                // been written to the console.
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Fetches the course grade overview for one Moodle user id through
        /// gradereport_overview_get_course_grades; the id travels in the query string and the body
        /// is an empty form.
        /// </summary>
        public async Task<string> searchGradesByStudentId(int id)
        {
            try
            {
                // Construye el URL para la búsqueda de calificaciones por id
                var url = AppSettings.Current.SiteUrl + $"/webservice/rest/server.php?wstoken=" + AppSettings.Current.TokenMoodle + "&wsfunction=gradereport_overview_get_course_grades" +
                $"&userid={id}" + "&moodlewsrestformat=json";

                // Envía la solicitud POST
                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>()));
                // As in the other lookups, a failing status becomes an "Error: ..." string, while
                // a Moodle exception sent with a success status is returned unchanged.
                response.EnsureSuccessStatusCode();
                
                // Wait for 500ms before processing the response
                await Task.Delay(500);
                
                // Lee la respuesta
                var responseContent = await response.Content.ReadAsStringAsync();
                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Returns the per-item grade report for one user in one course; unlike the other lookups
        /// it returns as soon as the body is read, with no fixed pause.
        /// </summary>
        public async Task<string> getDetailedGrades(int userId, int courseId)
        {
            try
            {
                // Usar gradereport_user_get_grade_items para obtener detalles de cada tarea
                var url = AppSettings.Current.SiteUrl + $"/webservice/rest/server.php?wstoken=" + AppSettings.Current.TokenMoodle + "&wsfunction=gradereport_user_get_grade_items" +
                $"&userid={userId}" + $"&courseid={courseId}" + "&moodlewsrestformat=json";

                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>()));
                response.EnsureSuccessStatusCode();
                
                var responseContent = await response.Content.ReadAsStringAsync();
                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Creates one course in categoryId, with the name as fullname, shortname and summary, all
        /// carried in the query string under an empty form body. A rejection Moodle reports with a
        /// success status comes back inside the returned JSON, not as an "Error" string.
        /// </summary>
        public async Task<string> createCourses(string courseName, int categoryId)
        {
            try
            {
                // Encoded once here and reused for all three course parameters.
                string courseNames = HttpUtility.UrlEncode(courseName);

                // Codifica correctamente los parámetros en el URL
                var url = AppSettings.Current.SiteUrl + $"/webservice/rest/server.php?wstoken=" + 
                    AppSettings.Current.TokenMoodle + "&wsfunction=core_course_create_courses&courses[0][fullname]=" 
                    + courseNames + $"&courses[0][categoryid]={categoryId}&courses[0][shortname]=" + courseNames 
                    + "&courses[0][summary]=" + courseNames + "&moodlewsrestformat=json";

                // Envía la solicitud POST
                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(new Dictionary<string, string>()));
                response.EnsureSuccessStatusCode();
                
                // Wait for 500ms before processing the response
                await Task.Delay(500);
                
                // Lee la respuesta
                var responseContent = await response.Content.ReadAsStringAsync();
                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Rewrites the Moodle account IdUser with the same profile fields CreateMoodleUser sends,
        /// minus the password, so its username, email and profile follow the current SGPersona and
        /// AppUser. fecha_ini is sent as today's date here too, so each update replaces the earlier
        /// value.
        /// </summary>
        public async Task<string> updateMoodleUser(SGPersona persona, int IdUser)
        {
            try
            {
                // Same AppUser lookup as in creation; if it is absent the method returns an error
                // string and sends nothing.
                var userQuery = await _context.User.FirstOrDefaultAsync(x => x.Id == persona.AppUserId);
                if (userQuery == null)
                {
                    throw new Exception("AppUser no encontrado.");
                }

                // Same culture-dependent parse as CreateMoodleUser; the age is recomputed from it
                // on every update.
                DateTime birthday = DateTime.Parse(persona.FechaNacimiento);

                // A missing or empty delegation name is again sent as "Central"; several matching
                // rows make the call fail.
                var delegacionName = await _context.Delegaciones
                .Where(w => w.Id == persona.CATDelegacionId)
                .Select(s => s.Delegacion)
                .SingleOrDefaultAsync();

                // Valores para los parámetros requeridos
                string username = persona.DPI; // Hasta 100 caracteres, debe ser único
                string userFirstname = persona.Nombres; // Hasta 100 caracteres
                string userLastname = persona.Apellidos; // Hasta 100 caracteres
                string userEmail = userQuery.Email; // Hasta 100 caracteres, único en el sistema

                // Parámetros de los datos personalizados
                var parameters = new Dictionary<string, string>
                {
                    // Parámetros requeridos
                    { "users[0][id]", IdUser.ToString() },
                    { "users[0][username]", username },
                    { "users[0][firstname]", userFirstname },
                    { "users[0][lastname]", userLastname },
                    { "users[0][email]", userEmail },

                    // Datos personalizados
                    { "users[0][idnumber]", username },
                    { "users[0][institution]", persona.LabActividadEconomica == "PRI"? persona.LabEmpresa : persona.LabEntidad },
                    { "users[0][customfields][0][type]", "genero" },
                    { "users[0][customfields][0][value]", persona.Genero },
                    { "users[0][customfields][1][type]", "edad" },
                    { "users[0][customfields][1][value]", (DateTime.Now.Year - birthday.Year - (birthday.AddYears(DateTime.Now.Year - birthday.Year) > DateTime.Now ? 1 : 0)).ToString() },
                    { "users[0][customfields][2][type]", "comlin" },
                    { "users[0][customfields][2][value]", persona.ComunidadLinguistica },
                    { "users[0][customfields][3][type]", "identidad" },
                    { "users[0][customfields][3][value]", persona.IdentidadCultural },
                    { "users[0][customfields][4][type]", "fecha_ini" },
                    { "users[0][customfields][4][value]", DateTime.Now.ToString("yyyy-MM-dd") },
                    { "users[0][customfields][5][type]", "profile_field_ins" },
                    { "users[0][customfields][5][value]", "app" },
                    { "users[0][customfields][6][type]", "phone1" },
                    { "users[0][customfields][6][value]", persona.Celular },
                    { "users[0][customfields][7][type]", "dlgcn" },
                    { "users[0][customfields][7][value]", string.IsNullOrEmpty(delegacionName)?"Central": delegacionName },
                };

                // Construye el URL completo para actualizar el usuario
                var url = $"{AppSettings.Current.SiteUrl}/webservice/rest/server.php?wstoken={AppSettings.Current.TokenMoodle}&wsfunction=core_user_update_users&moodlewsrestformat=json";

                // Envía la solicitud POST
                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                response.EnsureSuccessStatusCode();
                
                // Wait for 1000ms before processing the response
                await Task.Delay(1000);

                // Lee la respuesta
                var responseContent = await response.Content.ReadAsStringAsync();
                // Unlike CreateMoodleUser, the reply is not scanned for an "exception" key, so a
                // rejection sent with a success status is returned as ordinary content.
                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Unenrols through enrol_manual_unenrol_users, as setSuspendEnrollment does; a user who is
        /// not enrolled is left as is.
        /// </summary>
        public async Task<string> unEnrollStudentToCourse(string roleid, string userid, string courseid)
        {
            try
            {

                // Construye el URL para desmatricular usuarios
                var url = AppSettings.Current.SiteUrl + "/webservice/rest/server.php?wstoken=" + AppSettings.Current.TokenMoodle + "&wsfunction=enrol_manual_unenrol_users&moodlewsrestformat=json";

                // Parámetros de los datos personalizados
                var parameters = new Dictionary<string, string>
                {
                    // Parámetros requeridos
                    { "enrolments[0][roleid]", roleid },
                    { "enrolments[0][userid]", userid },
                    { "enrolments[0][courseid]", courseid }
                };

                // Envía la solicitud POST
                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                response.EnsureSuccessStatusCode();
                
                // Wait for 500ms before processing the response
                await Task.Delay(500);
                
                // Lee la respuesta
                var responseContent = await response.Content.ReadAsStringAsync();
                // Returned without inspection, so callers must read Moodle's JSON to see whether
                // the unenrolment took effect.
                return responseContent;
            }
            catch (Exception ex)
            {
                return $"Error: {ex.Message}";
            }
        }
        // Método sin parámetro de contraseña, genera una contraseña aleatoria y la devuelve
        public async Task<string> CreateMoodleUser(SGPersona persona)
        {
            // Builds a 12-character password: for each of 12 copies of the 70-symbol set of
            // letters, digits and eight punctuation marks, RandomNumberGenerator picks one index
            // uniformly and independently.
            string password = new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*", 12)
                .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
            // Returns the generated password once the user is created, or the "Error: ..." text.
            var result = await CreateMoodleUser(persona, password);
            // Both failure shapes from the two-argument overload, an exception message or a Moodle
            // exception body, start with "Error", so only a success yields the password.
            return result.StartsWith("Error") ? result : password;
        }

        // Actualiza un campo personalizado del usuario (core_user_update_users)
        // fieldShortName: shortname del campo (ej: "empresa")
        public async Task<string> UpdateUserCustomField(string moodleUserId, string fieldShortName, string value)
        {
            try
            {
                // Sends only the id and one custom field, so no other profile data is part of this
                // request.
                var parameters = new Dictionary<string, string>
                {
                    { "users[0][id]", moodleUserId },
                    { "users[0][customfields][0][type]", fieldShortName },
                    { "users[0][customfields][0][value]", value }
                };

                var url = $"{AppSettings.Current.SiteUrl}/webservice/rest/server.php?wstoken={AppSettings.Current.TokenMoodle}&wsfunction=core_user_update_users&moodlewsrestformat=json";

                var response = await _httpClient.PostAsync(url, new FormUrlEncodedContent(parameters));
                // A failing status throws here and ends in the catch below; Moodle errors sent
                // with a success status stay in the returned body.
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
                return responseContent;
            }
            catch (Exception ex)
            {
                // Uses its own prefix, which still begins with "Error" like the other methods'
                // failure strings.
                return $"Error updating custom field: {ex.Message}";
            }
        }
    }
}
