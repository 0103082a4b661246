/*
 * Tests the Moodle client service against the fixture's Moodle stub (F.Moodle), which keeps users,
 * enrolments, courses and grade items so each test can read back what the client sent. Each test
 * resolves the client, seeds an AppUser and persona in the backend store, calls the client, then
 * compares the returned text with the stub's state. The client reports failures as strings, not
 * exceptions: either an "Error: " prefix or a Moodle error code inside the body. The last test
 * changes the shared AppSettings token and restores it in a finally block, so other tests keep the
 * real token.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Application.Settings;
using Domain;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests
{
    public class MoodleTests : BackendTest
    {
        public MoodleTests(BackendFixture fixture) : base(fixture)
        {
        }

        /// <summary>
        /// Each call opens a new DI scope and resolves the Moodle service from it.
        /// </summary>
        private Application.ExternalServices.Moodle Client()
        {
            return F.Provider.CreateScope().ServiceProvider.GetRequiredService<Application.ExternalServices.Moodle>();
        }

        /// <summary>
        /// User and persona share one fresh DPI from Data.NextDpi, so the stub, which is looked up
        /// by DPI, can tell the personas apart. Both must be seeded, because the client refuses a
        /// persona whose AppUser is not in the store (see the stranger case below).
        /// </summary>
        private async Task<SGPersona> SeedPersona(string userName)
        {
            var dpi = Data.NextDpi();
            var user = Data.User(userName, dpi);
            var persona = Data.Persona(user, dpi);
            await F.Seed(user, persona);
            return persona;
        }

        /// <summary>
        /// Creates the Moodle user with a fixed password and returns the id the stub gave it, found
        /// by the persona's DPI.
        /// </summary>
        private async Task<int> CreateMoodleUser(Application.ExternalServices.Moodle moodle, string userName)
        {
            var persona = await SeedPersona(userName);
            await moodle.CreateMoodleUser(persona, "Clave.1234");
            return F.Moodle.GetUser(persona.DPI).Id;
        }

        [Fact]
        public async Task User_calls_create_find_and_update_Moodle_users()
        {
            var moodle = Client();
            var ana = await SeedPersona("ana");
            var luis = await SeedPersona("luis");

            // The reply is a JSON array with one element per created user, and its id must match
            // the stub's record.
            var created = JsonNode.Parse(await moodle.CreateMoodleUser(ana, "Clave.1234"));
            // Without a password the client returns the one it generated. It is checked below as
            // 12 characters long and equal to what the stub stored.
            var luisPassword = await moodle.CreateMoodleUser(luis);

            var user = F.Moodle.GetUser(ana.DPI);
            Assert.Equal((int)created[0]["id"], user.Id);
            Assert.Equal("Clave.1234", user.Password);
            // Email, institution and the genero/dlgcn custom fields are the values Data builds for
            // "ana", passed through by the client.
            Assert.Equal("ana@example.org", user.Email);
            Assert.Equal("Ministerio", user.Institution);
            Assert.Equal("F", user.CustomFields["genero"]);
            Assert.Equal("Central", user.CustomFields["dlgcn"]);
            // Both facts are checked in one tuple: the password length is 12, and the stub stored
            // the same password that was returned.
            Assert.Equal((12, luisPassword), (luisPassword.Length, F.Moodle.GetUser(luis.DPI).Password));
            // Creating the same persona twice does not throw. The client returns "Error: "
            // followed by Moodle's JSON exception body.
            Assert.StartsWith("Error: {\"exception\"", await moodle.CreateMoodleUser(ana, "Clave.1234"));
            // The overload without a password reports the duplicate the same way, with Moodle's
            // usernameexists code in the text.
            Assert.Contains("usernameexists", await moodle.CreateMoodleUser(luis));

            // Single() also asserts that exactly one Moodle user matches the DPI.
            var found = JsonNode.Parse(await moodle.searchUserByDpi(ana.DPI)).AsArray();
            Assert.Equal(user.Id, (int)found.Single()["id"]);
            // An unknown DPI gives the literal empty array text.
            Assert.Equal("[]", await moodle.searchUserByDpi(Data.NextDpi()));

            // Only the in-memory persona changes; updateMoodleUser sends the new first name to the
            // stub.
            ana.Nombres = "Ana María";
            Assert.DoesNotContain("exception", await moodle.updateMoodleUser(ana, user.Id));
            Assert.DoesNotContain("exception", await moodle.UpdateUserCustomField(user.Id.ToString(), "codigocert", "cc"));
            user = F.Moodle.GetUser(ana.DPI);
            Assert.Equal("Ana María", user.FirstName);
            // The update leaves the stored password as it was.
            Assert.Equal("Clave.1234", user.Password);
            Assert.Equal("cc", user.CustomFields["codigocert"]);

            // This persona is never seeded, so the client stops at the AppUser lookup and the stub
            // gets no user.
            var stranger = Data.Persona(Data.User("nadie"), Data.NextDpi());
            Assert.Equal("Error: AppUser no encontrado.", await moodle.CreateMoodleUser(stranger, "Clave.1234"));
            Assert.Null(F.Moodle.GetUser(stranger.DPI));
        }

        [Fact]
        public async Task Enrolment_calls_enrol_suspend_reactivate_and_unenrol()
        {
            var moodle = Client();
            var userId = await CreateMoodleUser(moodle, "ana");
            // A local function re-reads the stub on each call so it reflects the latest state.
            // SingleOrDefault returns null once the enrolment is gone and fails if there are
            // duplicates.
            MoodleStub.MoodleEnrolment Enrolment() => F.Moodle.GetEnrolments().SingleOrDefault(e => e.UserId == userId && e.CourseId == 901);

            // Role, user and course ids are all passed as strings; role 5 is checked back as
            // RoleId 5.
            await moodle.enrollStudentToCourse("5", userId.ToString(), "901");
            var enrolled = Enrolment();
            Assert.Equal(5, enrolled.RoleId);
            Assert.False(enrolled.Suspended);

            await moodle.setSuspendEnrollment(userId.ToString(), "901", true);
            Assert.True(Enrolment().Suspended);
            // Suspending keeps the same enrolment record.
            Assert.Equal(enrolled.Id, Enrolment().Id);

            // Reactivating unenrols and enrols again, so the enrolment is a new one.
            await moodle.setSuspendEnrollment(userId.ToString(), "901", false);
            Assert.False(Enrolment().Suspended);
            Assert.NotEqual(enrolled.Id, Enrolment().Id);

            // A successful unenrol returns the literal body "null".
            Assert.Equal("null", await moodle.unEnrollStudentToCourse("5", userId.ToString(), "901"));
            Assert.Null(Enrolment());
        }

        [Fact]
        public async Task CreateCourses_creates_a_course_and_a_repeated_short_name_is_refused_in_the_body()
        {
            var moodle = Client();
            // The Guid suffix keeps the name unique across tests that share the stub. The name is
            // also used as the course short name.
            var name = "Curso de prueba " + Guid.NewGuid().ToString("N");

            var reply = JsonNode.Parse(await moodle.createCourses(name, 3));

            var course = F.Moodle.GetCourses().Single(c => c.ShortName == name);
            Assert.Equal((int)reply[0]["id"], course.Id);
            Assert.Equal(name, course.FullName);
            Assert.Equal(3, course.CategoryId);
            // A repeated short name is refused in the reply body with shortnametaken, and the
            // count below shows no second course was made.
            Assert.Contains("shortnametaken", await moodle.createCourses(name, 3));
            Assert.Single(F.Moodle.GetCourses(), c => c.ShortName == name);
        }

        [Fact]
        public async Task Grade_reports_give_the_course_overview_and_the_detailed_items()
        {
            var moodle = Client();
            var persona = await SeedPersona("ana");
            await moodle.CreateMoodleUser(persona, "Clave.1234");
            var userId = F.Moodle.GetUser(persona.DPI).Id;
            // Gives the persona two grade items in course 902: a category item with a
            // comma-formatted grade, and a course-total item with a null name and raw grade 85.
            F.Moodle.SetGradeItems(persona.DPI, 902, JsonNode.Parse(
                "[{\"itemname\":\"Actividades\",\"itemtype\":\"category\",\"gradeformatted\":\"80,00\"}," +
                "{\"itemname\":null,\"itemtype\":\"course\",\"gradeformatted\":\"85.00\",\"graderaw\":85}]").AsArray());

            // The overview report lists one entry per course, and its grade is the course-total
            // item's "85.00".
            var overview = JsonNode.Parse(await moodle.searchGradesByStudentId(userId))["grades"].AsArray();
            // The detailed report nests items under usergrades[0].gradeitems, in the order they
            // were set.
            var detail = JsonNode.Parse(await moodle.getDetailedGrades(userId, 902))["usergrades"][0]["gradeitems"].AsArray();

            Assert.Equal(902, (int)overview.Single()["courseid"]);
            Assert.Equal("85.00", (string)overview.Single()["grade"]);
            // The null item name survives as null, so the course-total row keeps its place.
            Assert.Equal(new[] { "Actividades", null }, detail.Select(i => (string)i["itemname"]));
            Assert.Equal("80,00", (string)detail[0]["gradeformatted"]);
        }

        [Fact]
        public async Task A_wrong_token_comes_back_as_the_error_text()
        {
            var moodle = Client();
            // AppSettings.Current is shared by every client instance, so the real token is saved
            // and put back in the finally block.
            var token = AppSettings.Current.TokenMoodle;
            try
            {
                AppSettings.Current.TokenMoodle = "wrong-token";

                // The bad token is reported for both a read call and a write call as error text
                // containing invalidtoken.
                Assert.Contains("invalidtoken", await moodle.searchUserByDpi(Data.NextDpi()));
                Assert.Contains("invalidtoken", await moodle.createCourses("Curso " + Guid.NewGuid().ToString("N"), 3));
            }
            finally
            {
                AppSettings.Current.TokenMoodle = token;
            }
        }
    }
}
