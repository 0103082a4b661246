/*
 * Entity Framework Core context that adds the domain tables and the VStudentsGrades view to the
 * Identity schema for AppUser. CreateSchemaAsync runs first on a new database: it builds the
 * tables, then executes the embedded view script. ConfigureConventions gives every date a
 * zone-less timestamp column, and OnModelCreating sets the composite keys, the one-to-one profile
 * link and the keyless view that convention cannot infer.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Domain;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Persistence
{
    public class DataContext : IdentityDbContext<AppUser>
    {
        public DataContext(DbContextOptions options) : base(options)
        {
        }

        /// <summary>
        /// User and AppUser are two sets over the same entity, alongside the inherited Users set,
        /// so all three read one table.
        /// </summary>
        public DbSet<AppUser> User { get; set; }
        public DbSet<AppUser> AppUser { get; set; }
        public DbSet<Foto> Fotos { get; set; }
        public DbSet<SGPersona> SGPersona { get; set; }
        public DbSet<CATDelegacion> Delegaciones { get; set; }
        public DbSet<CCTCuenta> CCTCuenta { get; set; }
        public DbSet<CCTMovimiento> CCTMovimiento { get; set; }
        public DbSet<CCTTiposDeTransaccion> CCTTiposDeTransaccion { get; set; }
        public DbSet<CCTRecibo> CCTRecibo { get; set; }
        public DbSet<CCTPlanCuotas> CCTPlanCuotas { get; set; }
        public DbSet<CCTExoneraciones> CCTExoneraciones { get; set; }
        public DbSet<CCTExoneracionesTransXCursos> CCTExoneracionesTransXCursos { get; set; }
        public DbSet<CATTRansxCurso> CATTRansxCurso { get; set; }
        /// <summary>
        /// The set name RIBTInap differs from the entity name RITInap; by convention the table
        /// takes the set's name.
        /// </summary>
        public DbSet<RITInap> RIBTInap { get; set; }
        public DbSet<AreaFormacion> AreaFormaciones { get; set; }
        public DbSet<CATCursos> CATCursos { get; set; }
        public DbSet<CATEdiciones> CATEdiciones { get; set; }
        public DbSet<CATInscripciones> CATInscripciones { get; set; }
        public DbSet<CATCatedraticos> CATCatedraticos { get; set; }
        public DbSet<CATConvenios> CATConvenios { get; set; }
        public DbSet<CATCertificacionSolicitud> CATCertificacionSolicitudes { get; set; }
        public DbSet<CATPrerequisitos> CATPrerequisitos { get; set; }
        public DbSet<CATDocumentosXEstudiantes> CATDocumentosXEstudiantes { get; set; }
        /// <summary>
        /// By the same convention, Degree rows live in a table named Diplomas_back.
        /// </summary>
        public DbSet<Degree> Diplomas_back { get; set; }
        public DbSet<Cotizacion> Cotizaciones { get; set; }
        public DbSet<TblBioteRelProfessorCourse> TblBioteRelProfessorCourse { get; set; }
        public DbSet<Usuarios_certificacion> Usuarios_certificacion { get; set; }
        /// <summary>
        /// Keyless, so EF Core can query these rows but not track or save them.
        /// </summary>
        public DbSet<VStudentsGrades> VStudentsGrades { get; set; }

        /// <summary>
        /// Creates the tables when the database has none, then creates or replaces the
        /// VStudentsGrades view from the SQL that ships with this assembly.
        /// </summary>
        public async Task CreateSchemaAsync()
        {
            // Creates the whole schema only when the database has no tables, and never alters
            // existing ones; migrations are not applied.
            await Database.EnsureCreatedAsync();

            // The name must match exactly: an unknown name gives a null stream, and the
            // StreamReader constructor then throws ArgumentNullException.
            using var stream = typeof(DataContext).Assembly.GetManifestResourceStream("VStudentsGrades.sql");
            using var reader = new StreamReader(stream);
            // The script runs on every call, even when the tables already existed, so it has to
            // tolerate an existing view.
            await Database.ExecuteSqlRawAsync(await reader.ReadToEndAsync());
        }

        /// <summary>
        /// Applies to every DateTime property of every entity, unless a property is configured
        /// otherwise.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // The code writes DateTime.Now, a local time, so no column carries a time zone.
            configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
            configurationBuilder.Properties<DateTime?>().HaveColumnType("timestamp without time zone");
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            // Must run first: it builds the Identity entities and keys that the UserRoles mapping
            // below attaches to.
            base.OnModelCreating(builder);

            // Binds AppUser.UserRoles to the Identity user-role rows through UserId, as required,
            // so every role row belongs to a user.
            builder.Entity<AppUser>().HasMany(u => u.UserRoles).WithOne().HasForeignKey(r => r.UserId).IsRequired();
            // SGPersona is the dependent side; its AppUserId key doubles as the foreign key, so a
            // profile cannot exist without its user.
            builder.Entity<SGPersona>().HasOne(p => p.AppUser).WithOne().HasForeignKey<SGPersona>(p => p.AppUserId);
            builder.Entity<CATCatedraticos>().Property(c => c.Guid).ValueGeneratedOnAdd();
            // Composite key: an account number can repeat across clients, but each client and
            // account pair is unique.
            builder.Entity<CCTCuenta>().HasKey(c => new { c.IdCliente, c.Cuenta });
            // Two movements with the same client, account, type code and number collide on this
            // key.
            builder.Entity<CCTMovimiento>().HasKey(m => new { m.IdCliente, m.Cuenta, m.CodigoTipoTransaccion, m.NumeroTransaccion });
            // ToView maps the class to the existing view, so EnsureCreated builds no table for it.
            builder.Entity<VStudentsGrades>().HasNoKey().ToView("VStudentsGrades");
        }
    }
}
