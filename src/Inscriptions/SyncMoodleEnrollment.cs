/*
 * Activates one inscription in Moodle and locally, then emails the student. The handler first runs
 * local checks on the inscription, the logged-in user, the student account, the outstanding
 * balance and the personal record. It then makes sure a Moodle user exists, either creating it
 * with a generated password or refreshing its data, sets the codigocert custom field, and lifts
 * the enrollment suspension. Only after that does it mark the inscription active. A failed check
 * or a Moodle error returns a Failure, while mail errors are only logged and do not undo the
 * activation.
 */
using Application.Core;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Toolbox;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Persistence;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Inscriptions
{
    public class SyncMoodleEnrollment
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int InscriptionId { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            private readonly Moodle _moodle;
            /// <summary>
            /// Created here rather than injected; it pulls the Moodle user id out of the search
            /// reply.
            /// </summary>
            private readonly ToolBoxHelper _toolBox;
            private readonly IUserAccessor _userAccessor;
            private readonly IMailService _mailService;
            private readonly IWebHostEnvironment _env;

            public Handler(DataContext context, Moodle moodle, IUserAccessor userAccessor, IMailService mailService, IWebHostEnvironment env)
            {
                _context = context;
                _moodle = moodle;
                _userAccessor = userAccessor;
                _mailService = mailService;
                _env = env;
                _toolBox = new ToolBoxHelper();
            }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                // 1. Obtener datos y validaciones locales
                var inscription = await _context.CATInscripciones
                    .Include(x => x.CATEdiciones)
                    .ThenInclude(e => e.CATCursos)
                    .FirstOrDefaultAsync(x => x.Id == request.InscriptionId, cancellationToken);

                if (inscription == null) return Result<Unit>.Failure("Inscripción no encontrada");

                // The caller must be logged in; the user found is only checked for existence.
                var user = await _context.Users.FirstOrDefaultAsync(x => x.UserName == _userAccessor.GetUsername(), cancellationToken);
                if (user == null) return Result<Unit>.Failure("Sin sesión activa");

                var studentUser = await _context.Users.FirstOrDefaultAsync(x => x.Id == inscription.AppUserId, cancellationToken);
                if (studentUser == null) return Result<Unit>.Failure("Usuario de estudiante no encontrado");

                // Bloqueo preventivo si debe
                var account = await _context.CCTCuenta
                    .FirstOrDefaultAsync(x => x.IdCliente == inscription.AppUserId && x.Cuenta == inscription.CATEdiciones.CodigoCuenta, cancellationToken);

                // Any positive balance blocks activation. A zero or negative balance, or no
                // account for the edition's CodigoCuenta, lets it proceed.
                if (account != null && account.SaldoActual > 0)
                {
                    return Result<Unit>.Failure($"No se puede activar: El estudiante aún tiene un saldo pendiente de Q {account.SaldoActual:N2}");
                }

                var persona = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == inscription.AppUserId, cancellationToken);
                if (persona == null) return Result<Unit>.Failure("Ficha personal no encontrada");

                // 0. Búsqueda inicial de usuario
                string password = "N/A (Cta. existente)";
                // An existing account gets the update template and a placeholder text instead of a
                // password. Both are switched below when a new user is created.
                string templatePath = Path.Combine(_env.ContentRootPath, "Mailing", "updateCourse.htm");

                try
                {
                    var moodleUserSearch = await _moodle.searchUserByDpi(persona.DPI);
                    int moodleUserId = _toolBox.getIdUser(moodleUserSearch);

                    // 1. Asegurar existencia del usuario en Moodle
                    if (moodleUserId <= 0)
                    {
                        // A fresh password is generated only for a new Moodle user, and it is
                        // later sent in the email.
                        password = GenerateSimplePassword();
                        await _moodle.CreateMoodleUser(persona, password);
                        await Task.Delay(2500); // Esperar propagación Moodle DB

                        // Re-fetch para confirmar creación
                        moodleUserSearch = await _moodle.searchUserByDpi(persona.DPI);
                        // If the user still cannot be found after the pause, moodleUserId stays
                        // non-positive and the handler reaches the failure below. A created
                        // account is not removed from Moodle.
                        moodleUserId = _toolBox.getIdUser(moodleUserSearch);

                        templatePath = Path.Combine(_env.ContentRootPath, "Mailing", "newCourse.htm");
                    }
                    else
                    {
                        // An existing user has their Moodle profile data refreshed from the
                        // persona record.
                        await _moodle.updateMoodleUser(persona, moodleUserId);
                    }

                    if (moodleUserId > 0)
                    {
                        // 2. Asignar campo libre codigocert
                        bool isCert = await _context.CATCertificacionSolicitudes.AnyAsync(x =>
                            x.AppUserId == inscription.AppUserId &&
                            x.CATCursosId == inscription.CATEdiciones.CATCursosId &&
                            x.Estado == Domain.CATCertificacionSolicitud.Enum.Aprobada, cancellationToken);

                        // An approved certification request takes precedence over the agreement.
                        // Otherwise the field is set to "sc" only for an agreement without
                        // certification, and it is left unchanged in every other case.
                        if (isCert)
                        {
                            await _moodle.UpdateUserCustomField(moodleUserId.ToString(), "codigocert", "cc");
                        }
                        else if (!string.IsNullOrEmpty(inscription.CodigoInstitucional))
                        {
                            var convenio = await _context.CATConvenios
                                .FirstOrDefaultAsync(c => c.CATEdicionesId == inscription.CATEdicionesId && c.CodigoInstitucional == inscription.CodigoInstitucional, cancellationToken);

                            if (convenio != null && !convenio.Certificacion)
                            {
                                await _moodle.UpdateUserCustomField(moodleUserId.ToString(), "codigocert", "sc");
                            }
                        }

                        // 4. Finalmente desbloquear y matricular/activar
                        await _moodle.setSuspendEnrollment(moodleUserId.ToString(), inscription.CATEdicionesId.ToString(), false);

                        // 5. Actualizar estado local
                        inscription.Activo = true;
                        // Activo is saved only after Moodle has lifted the suspension, so a failed
                        // Moodle call leaves the local record inactive.
                        await _context.SaveChangesAsync(cancellationToken);

                        // 6. Notificar al estudiante
                        try
                        {
                            // A missing template skips the email silently, and the activation
                            // still counts as a success.
                            if (System.IO.File.Exists(templatePath))
                            {
                                string htmlBody = await System.IO.File.ReadAllTextAsync(templatePath, cancellationToken);
                                // Fills in the student's full name, the course name or "Curso",
                                // and either the new password or the existing-account text.
                                htmlBody = htmlBody.Replace("[NAME]", $"{persona.Nombres} {persona.Apellidos}")
                                                 .Replace("[COURSE]", inscription.CATEdiciones?.CATCursos?.Nombre ?? "Curso")
                                                 .Replace("[PASSWORD]", password);

                                await _mailService.SendEmailAsync(studentUser.Email, "Tu acceso al aula virtual ha sido activado", htmlBody);
                            }
                        }
                        catch (Exception mailEx)
                        {
                            Console.WriteLine($"Error enviando correo de sincronización: {mailEx.Message}");
                        }

                        return Result<Unit>.Success(Unit.Value);
                    }

                    return Result<Unit>.Failure("No se pudo sincronizar con Moodle: El usuario no pudo ser creado o encontrado.");
                }
                catch (Exception ex)
                {
                    // An exception from any Moodle call or from the save becomes a failure
                    // carrying the exception message. Moodle changes already made are not undone.
                    return Result<Unit>.Failure($"Error en la comunicación con Moodle: {ex.Message}");
                }
            }

            /// <summary>
            /// Draws 12 characters uniformly from a 38-symbol set of lowercase letters, digits, '*'
            /// and '$' using a cryptographic generator, which gives about 63 bits of entropy.
            /// </summary>
            private string GenerateSimplePassword()
            {
                var chars = "abcdefghijklmnopqrstuvwxyz0123456789*$";
                return new string(Enumerable.Repeat(chars, 12)
                    .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
            }
        }
    }
}
