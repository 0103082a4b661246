/*
 * Runs the back end in-process for tests. One fixture per test run starts a Moodle server on a
 * free loopback port, copies the mail templates into a temporary content root, and builds the back
 * end's service provider on a PostgreSQL database named after the process, then creates the
 * schema. Tests reach the back end only through Send, Seed and Query. Each call opens a new DI
 * scope, so it gets its own DataContext and sees only what earlier calls saved. BackendTest
 * empties the database and signs out before each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Application.ExternalServices;
using Domain;
using Example;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MoodleStub;
using Persistence;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds one BackendFixture for all classes in this collection and does not run them in
    /// parallel, which the shared database and sign-in state require.
    /// </summary>
    [CollectionDefinition("backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture>
    {
    }

    /// <summary>
    /// The back end as the example wires it, on a database of its own and with the Moodle
    /// stand-in running in-process; one for the whole test run.
    /// </summary>
    public class BackendFixture : IAsyncLifetime
    {
        public const string MoodleToken = "test-token";

        private WebApplication _moodleApp;

        public ServiceProvider Provider { get; private set; }
        public MoodleState Moodle { get; private set; }
        public string ContentRoot { get; private set; }
        public string MoodleUrl { get; private set; }

        public async Task InitializeAsync()
        {
            // Binding port 0 lets the OS choose a free port. The listener is stopped at once so
            // that the Moodle server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            MoodleUrl = $"http://127.0.0.1:{port}";
            _moodleApp = MoodleServer.Build(new[] { "--urls", MoodleUrl, "--token", MoodleToken });
            await _moodleApp.StartAsync();
            // The server's MoodleState lets tests read the users and enrolments the server holds.
            Moodle = _moodleApp.Services.GetRequiredService<MoodleState>();

            // Each run gets its own temporary folder. Course files uploaded by tests land under
            // it, and it is deleted on dispose.
            ContentRoot = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(ContentRoot, "Mailing"));
            foreach (var template in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Mailing")))
            {
                File.Copy(template, Path.Combine(ContentRoot, "Mailing", Path.GetFileName(template)));
            }

            // Later configuration sources override earlier ones, so the in-memory values replace
            // the connection string, Moodle address, token and content root from appsettings.json.
            // The database name includes the process id so that concurrent runs do not share a
            // database.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
                .AddInMemoryCollection(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("ConnectionStrings:DefaultConnection",
                        $"Host=127.0.0.1;Port=5432;Database=capacitacion_tests_{Environment.ProcessId};Username=postgres;Password=postgres;Include Error Detail=true"),
                    new System.Collections.Generic.KeyValuePair<string, string>("AppSettings:SiteUrl", MoodleUrl),
                    new System.Collections.Generic.KeyValuePair<string, string>("AppSettings:TokenMoodle", MoodleToken),
                    new System.Collections.Generic.KeyValuePair<string, string>("ContentRoot", ContentRoot)
                })
                .Build();
            Provider = Wiring.AddBackend(new ServiceCollection(), configuration).BuildServiceProvider();

            using var scope = Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DataContext>();
            // Drops any database left behind under the same name before the schema is created.
            await db.Database.EnsureDeletedAsync();
            await db.CreateSchemaAsync();
        }

        public async Task DisposeAsync()
        {
            using (var scope = Provider.CreateScope())
            {
                // The database is dropped while the provider still exists, because the DataContext
                // comes from it.
                await scope.ServiceProvider.GetRequiredService<DataContext>().Database.EnsureDeletedAsync();
            }
            await Provider.DisposeAsync();
            await _moodleApp.StopAsync();
            Directory.Delete(ContentRoot, true);
        }

        /// <summary>
        /// Empties every table and signs the user out.
        /// </summary>
        public async Task ResetAsync()
        {
            // Signs out first, so no user carries over from one test to the next.
            SignIn(null);
            using var scope = Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DataContext>();
            // EF Core maps a scalar raw query to a column named Value, which is why the alias is
            // needed.
            var tables = await db.Database.SqlQueryRaw<string>("SELECT tablename AS \"Value\" FROM pg_tables WHERE schemaname = 'public'").ToListAsync();
            // One statement truncates all public tables. CASCADE lets it cross foreign keys, and
            // RESTART IDENTITY resets generated ids to their start.
            await db.Database.ExecuteSqlRawAsync("TRUNCATE " + string.Join(", ", tables.Select(t => $"\"{t}\"")) + " RESTART IDENTITY CASCADE");
        }

        public void SignIn(string userName)
        {
            // The name is set on the service resolved from the root provider. The account tests
            // show that later requests, each in a new scope, pick it up.
            Provider.GetRequiredService<UserAccessor>().UserName = userName;
        }

        /// <summary>
        /// Sends a request through IMediator in a scope of its own, as a caller's request would.
        /// </summary>
        public async Task<T> Send<T>(IRequest<T> request)
        {
            using var scope = Provider.CreateScope();
            // A fresh scope per request gives the handler its own DataContext, so nothing tracked
            // by an earlier call carries over.
            return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
        }

        public async Task Seed(params object[] entities)
        {
            using var scope = Provider.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<DataContext>();
            // Entities of any mix of types, along with their related objects, are saved in one
            // SaveChanges. Generated ids are written back to the passed objects, and later seeds
            // use them.
            db.AddRange(entities);
            await db.SaveChangesAsync();
        }

        public async Task<T> Query<T>(Func<DataContext, Task<T>> query)
        {
            using var scope = Provider.CreateScope();
            // The query is awaited inside the scope, so it must finish its database work before
            // the DataContext is disposed.
            return await query(scope.ServiceProvider.GetRequiredService<DataContext>());
        }
    }

    /// <summary>
    /// A test class of the backend collection: each test starts on empty tables.
    /// </summary>
    [Collection("backend")]
    public abstract class BackendTest : IAsyncLifetime
    {
        protected BackendTest(BackendFixture fixture)
        {
            F = fixture;
        }

        protected BackendFixture F { get; }

        /// <summary>
        /// xUnit creates a new test class instance for each test and calls this first, so every
        /// test starts on empty tables.
        /// </summary>
        public Task InitializeAsync() => F.ResetAsync();

        public Task DisposeAsync() => Task.CompletedTask;

        /// <summary>
        /// A student enrolled in an edition whose account is the given one, known to the Moodle
        /// stand-in and enrolled there suspended, as before paying.
        /// </summary>
        protected async Task<(AppUser User, CATInscripciones Inscripcion, int MoodleId)> SeedSuspendedEnrolment(string cuenta, decimal saldo)
        {
            var dpi = Data.NextDpi();
            // The DPI completes the user name and is also the key used to find the user on the
            // Moodle server.
            var user = Data.User("est" + dpi, dpi);
            var persona = Data.Persona(user, dpi);
            var edicion = Data.Edicion(Data.Curso("C-" + dpi, "Contabilidad", new AreaFormacion { Nombre = "Finanzas" }), cuenta);
            var inscripcion = new CATInscripciones { AppUser = user, CATEdiciones = edicion, Estado = 1, FechaCreacion = DateTime.Now, FechaInscripcion = DateTime.Now };
            // The account uses the user's id as IdCliente and the edition's account code as
            // Cuenta.
            await F.Seed(user, persona, inscripcion, Data.Cuenta(user.Id, cuenta, saldo));

            using var scope = F.Provider.CreateScope();
            var moodle = scope.ServiceProvider.GetRequiredService<Moodle>();
            // Creates the user on the Moodle server through the back end's own Moodle service,
            // then reads back the id the server assigned.
            await moodle.CreateMoodleUser(persona, "Pass-1234");
            var moodleId = F.Moodle.GetUser(dpi).Id;
            await moodle.enrollStudentToCourse("5", moodleId.ToString(), edicion.Id.ToString(), true);
            // This is the precondition for the payment tests: the enrolment starts suspended, and
            // the edition's id serves as the Moodle course id.
            Assert.True(F.Moodle.GetEnrolments().Single(e => e.UserId == moodleId && e.CourseId == edicion.Id).Suspended);
            return (user, inscripcion, moodleId);
        }
    }
}
