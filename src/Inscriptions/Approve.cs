/*
 * Handles the decision on a pending pre-inscription. It first checks the session, the _moodle
 * configuration, the requested Estado, and that the current user is the edition's AprobadoPor, and
 * then approves or rejects. Approval computes an opening charge, which an active exoneration may
 * reduce, and adds a CCTCuenta and a charge movement. It then finds or creates the person's
 * _moodle user and enrols them with retries. Rejection marks the inscription and decrements the
 * edition's CupoActual. Tracked changes are saved by one SaveChangesAsync at the end, so any
 * earlier Failure return or thrown exception means this handler does not save them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Operaciones;
using Application.Toolbox;
using AutoMapper;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Inscriptions
{
    public class Approve
    {
        /// <summary>
        /// Only Dto.Id and Dto.Estado are read by the handler, with Estado 1 meaning approve and -1
        /// meaning reject.
        /// </summary>
        public class Command : IRequest<Result<Unit>>
        {
            public ApproveDto Dto { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly Moodle _moodle;
            private readonly ToolBoxHelper _toolBox;

            public Handler(IUserAccessor userAccessor, DataContext context, Moodle moodle)
            {
                _userAccessor = userAccessor;
                _context = context;
                _moodle = moodle;
                _toolBox = new ToolBoxHelper();
            }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                // Validaciones 
                var currentUser = await _context.Users.FirstOrDefaultAsync(x => x.UserName == _userAccessor.GetUsername(), cancellationToken);
                // The user is found by matching UserName to the accessor's username, and no match
                // is treated as having no active session.
                if (currentUser == null)
                    return Result<Unit>.Failure("Debe de tener una sesión activa para realizar esta acción");

                // now is read once, so the account's opening and last-movement dates and the
                // current-year filters on exonerations and fees all agree.
                var now = DateTime.Now;
                // Becomes true only when the exoneration's transaction list names the
                // account-opening entry, and it decides whether the discount is subtracted.
                var applyToInscription = false;
                // Holds the id returned by getIdUser, where a value above zero is treated as an
                // existing _moodle user.
                int userId = 0;

                // Checked before the inscription is loaded, so a bad _moodle configuration stops
                // the request before any changes are tracked.
                if (!_toolBox.CheckConfMoodle())
                    return Result<Unit>.Failure("Se encontró un error con la configuración de Moodle, contacta al administrador");

                // Only 1 and -1 pass, and any other value, including 0, fails here.
                if (request.Dto.Estado != 1 && request.Dto.Estado != -1)
                    return Result<Unit>.Failure("Valor de solicitud no válido");

                // CATEdiciones is included because its course id, approver, account code and id
                // are all read below.
                var inscription = await _context.CATInscripciones.Where(x => x.Id == request.Dto.Id)
                    .Include(x => x.CATEdiciones).FirstOrDefaultAsync(cancellationToken);
                if (inscription == null)
                    return Result<Unit>.Failure("Preinscripción no encontrada");

                var course =
                    await _context.CATCursos.FirstOrDefaultAsync(x => x.Id == inscription.CATEdiciones.CATCursosId,
                        cancellationToken);
                if (course == null)
                    return Result<Unit>.Failure("Curso no encontrado");
                // A null AprobadoPor fails before the equality check, so nobody can decide
                // inscriptions of an edition with no approver.
                if (inscription.CATEdiciones.AprobadoPor == null)
                    return Result<Unit>.Failure(
                        "Esta edición no cuenta con un usuario asignado para modificar solicitudes de preinscripción");
                if (inscription.CATEdiciones.AprobadoPor != currentUser.Id)
                    return Result<Unit>.Failure("No cuenta con autorización para realizar esta acción");

                // Only inscriptions whose Estado is neither 1 nor -1 get past these two checks, so
                // a decision can't be repeated or reversed.
                if (inscription.Estado == 1)
                    return Result<Unit>.Failure("Esta solicitud ya fue aprobada");

                if (inscription.Estado == -1)
                    return Result<Unit>.Failure("Esta solicitud ya fue rechazada");

                // Stays zero only until the approval path overwrites it with either the discounted
                // or the full fee.
                decimal amount = 0;
                
                // Se aprobó la solicitud
                if (request.Dto.Estado == 1)
                {
                    // Obtiene la exoneración para apertura de cuenta
                    var hasExoneration = await _context.CCTExoneraciones.Where(x =>
                            x.UserAlumnoId == inscription.AppUserId &&
                            x.CATEdiciones.CATCursosId == inscription.CATEdiciones.CATCursosId &&
                            x.CATEdiciones.Year == now.Year && x.Estado == 1)
                        .FirstOrDefaultAsync(cancellationToken);

                    // The exoneration above is matched by student, course and current calendar
                    // year rather than by this edition, and the first active one (Estado 1) is
                    // used.
                    if (hasExoneration != null)
                    {
                        // hasExoneration.Transacciones is the id of a CCTExoneracionesTransXCursos
                        // row, whose own Transacciones text is a semicolon-separated list.
                        var exonerationTrans =
                            await _context.CCTExoneracionesTransXCursos.Where(x => x.Id == hasExoneration.Transacciones)
                                .FirstOrDefaultAsync(cancellationToken);
                        if (exonerationTrans != null && !string.IsNullOrEmpty(exonerationTrans.Transacciones))
                        {
                            // Entries are compared exactly, so a difference in case or extra
                            // spaces prevents a match; for example "X;APERTURA DE CUENTA" splits
                            // into two entries and sets the flag.
                            var transThatNotApply = exonerationTrans.Transacciones.Split(";");
                            for (var i = 0; i < transThatNotApply.Length; i++)
                                if (transThatNotApply[i] == "APERTURA DE CUENTA")
                                {
                                    applyToInscription = true;
                                    break;
                                }
                        }

                        // obtener precio de apertura de cuenta
                        var price = await _context.CCTPlanCuotas.Where(x =>
                                x.CATEdiciones.CATCursosId == inscription.CATEdiciones.CATCursosId &&
                                x.CodigoTipoTransaccion == (int)ToolBoxEnums.TipoMovimientoEnum.Cargo && x.CATEdiciones.Year == now.Year)
                            .FirstOrDefaultAsync(cancellationToken);
                        // This fee is looked up by course and current year among Cargo entries,
                        // whereas the branch without an exoneration requires this exact edition.
                        if (price == null)
                            return Result<Unit>.Failure("No se encontraron cuotas configuradas para inscripción");

                        // The result is truncated to int after rounding, e.g.
                        // porcentaje_de_solicitud 50 and Monto 200 give 200*50/100 = 100, and then
                        // amount = 200 - 100 = 100.
                        var round = (decimal)(int)Math.Round((double)price.Monto *
                                                             (double)hasExoneration.porcentaje_de_solicitud /
                                                             100);
                        // When the list doesn't name the entry, the full Monto is charged and the
                        // computed round is ignored.
                        amount = applyToInscription ? price.Monto - round : price.Monto;
                    }
                    else
                    {
                        // Without an exoneration, the Cargo fee must belong to this exact edition,
                        // and the first match returned is used.
                        var exists = await _context.CCTPlanCuotas.Where(x =>
                                x.CATEdiciones.Id == inscription.CATEdiciones.Id && x.CodigoTipoTransaccion == (int)ToolBoxEnums.TipoMovimientoEnum.Cargo)
                            .FirstOrDefaultAsync(cancellationToken);
                        if (exists == null)
                            return Result<Unit>.Failure(
                                "Esta edición no cuenta con cuotas configuradas para inscripción");

                        amount = exists.Monto;
                    }

                    // The new state is only tracked here and is saved only if every later approval
                    // step succeeds.
                    inscription.Estado = request.Dto.Estado;

                    // CodigoTipoCuenta is the first character of CodigoCurso as a number, so "3AB"
                    // gives 3; a non-digit first character makes Convert.ToInt32 throw, and an
                    // empty code makes Substring throw. Opening and current balance both start at
                    // amount.
                    var accountCuenta = new CCTCuenta
                    {
                        IdCliente = inscription.AppUserId,
                        Cuenta = inscription.CATEdiciones.CodigoCuenta,
                        CodigoTipoCuenta = Convert.ToInt32(course.CodigoCurso.Substring(0, 1)),
                        FechaApertura = now,
                        SaldoInicial = amount,
                        SaldoActual = amount,
                        FechaUltimoMovimiento = now,
                        Descripcion = course.Nombre,
                        LimiteDeCredito = 0,
                        diasPlazo = 0
                    };
                    _context.CCTCuenta.Add(accountCuenta);


                    // The movement uses the same amount and the account number just assigned, so
                    // the new balance and its first Cargo agree.
                    var operacionMovimiento = new SetOperaciones(_context, _userAccessor);
                    operacionMovimiento.CreateMovement(inscription.AppUserId, accountCuenta.Cuenta, (int)ToolBoxEnums.TipoMovimientoEnum.Cargo, amount,
                        course.CodigoCurso, 0, 0);
                    
                    
                    // Esto es para el usuario en moodle
                    var person = await _context.SGPersona.Where(x => x.AppUserId == inscription.AppUserId)
                        .FirstOrDefaultAsync(cancellationToken);
                    // Returning here skips SaveChangesAsync, so the account, the movement and the
                    // state change tracked above are not saved by this handler.
                    if (person == null)
                        return Result<Unit>.Failure("No se encontró la información de la persona asociada");
                    
                    // The person's DPI is the key used to find the matching user on the _moodle
                    // side.
                    var moodleUser = await _moodle.searchUserByDpi(person.DPI);
                    userId = _toolBox.getIdUser(moodleUser);
                    if (userId > 0)  // Si encontró un usuario existente
                    {
                        // For an existing user, their _moodle data is refreshed from person before
                        // enrolling.
                        await _moodle.updateMoodleUser(person, userId);
                        var enrolled = false;
                        var attempts = 0;
                        var maxAttempts = 3;
                        // Up to three attempts are made, and a reply starting with "Error" or
                        // containing "exception" counts as a failure just like a thrown exception.
                        // After each of the first two failures it waits 2000 ms, and the third
                        // failure throws, wrapping the last error.
                        while (!enrolled && attempts < maxAttempts)
                        {
                            try
                            {
                                // The edition id, not the course id, is passed as the course
                                // argument.
                                var enrollResult = await _moodle.enrollStudentToCourse("5",
                                    Convert.ToString(userId), inscription.CATEdicionesId.ToString());
                                if (enrollResult.StartsWith("Error") || enrollResult.Contains("exception"))
                                    throw new Exception(enrollResult);
                                enrolled = true;
                            }
                            catch (Exception e)
                            {
                                attempts += 1;
                                if (attempts < maxAttempts)
                                    await Task.Delay(2000);
                                else
                                    throw new Exception("La matriculación falló tras el máximo de intentos", e);
                            }
                        }
                    
                    }
                    else
                    {
                     // After creating the user, it waits 2500 ms and searches again by DPI; if the
                     // user still isn't found, an exception is thrown instead of a Failure result.
                     await _moodle.CreateMoodleUser(person);
                     await Task.Delay(2500);
                     userId = _toolBox.getIdUser(await _moodle.searchUserByDpi(person.DPI));
                     if (userId > 0)
                         {
                        var enrolled = false;
                        var attempts = 0;
                        var maxAttempts = 3;
                        // The retry rule is the same as for an existing user, but with 2500 ms
                        // between attempts.
                        while (!enrolled && attempts < maxAttempts)
                        {
                            try
                            {
                                var enrollResult = await _moodle.enrollStudentToCourse("5",
                                    Convert.ToString(userId), inscription.CATEdicionesId.ToString());
                                if (enrollResult.StartsWith("Error") || enrollResult.Contains("exception"))
                                    throw new Exception(enrollResult);
                                enrolled = true;
                            }
                            catch (Exception e)
                            {
                                attempts += 1;
                                if (attempts < maxAttempts)
                                    await Task.Delay(2500);
                                else
                                    throw new Exception("La matriculación falló tras el máximo de intentos", e);
                            }
                        }
                        }
                     else
                     {
                         throw new Exception("No se pudo recuperar el usuario de Moodle tras su creación.");
                     }
                     
                    }
                } 
                else
                {
                    inscription.Estado = request.Dto.Estado;
                    // The edition is queried again by id, and if that returns nothing, only the
                    // inscription's state changes.
                    var edition = await _context.CATEdiciones.Where(x => x.Id == inscription.CATEdiciones.Id)
                        .FirstOrDefaultAsync(cancellationToken);
                    if (edition != null)
                        edition.CupoActual -= 1;
                }

                // This is reached only when no step returned or threw, and the tracked changes of
                // either branch are saved together.
                await _context.SaveChangesAsync(cancellationToken);
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
