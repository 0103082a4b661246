/*
 * Records a manual movement on a client's current account and moves the account balance by the
 * movement's value times the transaction type's operation factor. The handler finds the signed-in
 * user, the account and the operation factor. It stamps audit fields onto the incoming entity and
 * adds it to the context. When the new balance lands exactly on zero, it tries to reactivate the
 * client's matching course enrollment through the Moodle service and only logs any failure there.
 * One SaveChangesAsync at the end commits the movement, the balance change and any inscription
 * change together.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Application.Interfaces;
using Application.ExternalServices;
using Application.Toolbox;
using System;

namespace Application.CCTMovimientos
{
    public class Create
    {
        public class Command : IRequest<Response<Unit>>
        {
            public CCTMovimiento CCTMovimiento { get; set; }
        }

        public class CommandValidator : AbstractValidator<Command>
        {
            public CommandValidator()
            {
                RuleFor(x => x.CCTMovimiento).SetValidator(new CCTMovimientoValidator());
            }
        }

        public class Handler : IRequestHandler<Command, Response<Unit>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly Moodle _moodle;

            public Handler(DataContext context, IUserAccessor userAccessor, Moodle moodle)
            {
                _userAccessor = userAccessor;
                _moodle = moodle;
                _context = context;
            }

            public async Task<Response<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                // The current user must exist in Users under the accessor's user name; its Id
                // becomes UsuarioRegistro, so no movement is recorded without a session.
                var Responsable = await _context.Users.FirstOrDefaultAsync(x =>
                    x.UserName == _userAccessor.GetUsername(), cancellationToken);

                if (Responsable == null)
                {
                    return Response<Unit>.Fail(Unit.Value,"Debe de tener una sesion activa para realizar esta accion");
                }

                // Operation is the multiplier applied to Valor, so its sign decides whether the
                // movement raises or lowers SaldoActual.
                int Operation = 0;
                // One timestamp is shared by FechaUltimoMovimiento and FechaRegistro, so the
                // account and the movement carry the same time.
                DateTime DateLocale = DateTime.Now;

                // The account is matched on both Cuenta and IdCliente; the same account number
                // under another client does not match.
                var AccountData = _context.CCTCuenta.Where(x => x.Cuenta == request.CCTMovimiento.Cuenta && x.IdCliente == request.CCTMovimiento.IdCliente ).FirstOrDefault();

                if (AccountData != null)
                {
                    try
                    {
                        // If no transaction type matches, FirstOrDefault yields null and reading
                        // Operacion throws, as does a failed conversion; either case lands in the
                        // catch below.
                        Operation = Convert.ToInt32(_context.CCTTiposDeTransaccion.Where(x => x.CodigoTipoTransaccion == request.CCTMovimiento.CodigoTipoTransaccion).FirstOrDefault().Operacion);
                    }
                    catch
                    {
                        //Appliying sql
                        var sql = "select \"Operacion\" as \"Value\" from \"CCTTiposDeTransaccion\" where \"CodigoTipoTransaccion\" = {0}";
                        // The fallback reads Operacion as a string; SqlQueryRaw turns the {0}
                        // placeholder into a parameter. A null result means no transaction type
                        // has that code, and the request fails.
                        var operacion = _context.Database.SqlQueryRaw<string>(sql, request.CCTMovimiento.CodigoTipoTransaccion).AsEnumerable().FirstOrDefault();
                        if (operacion == null)
                        {
                            return Response<Unit>.Fail(Unit.Value, "Tipo de transacción no encontrado");
                        }
                        Operation = Convert.ToInt32(operacion);
                    }
                    

                    // Example: with Operation 1 and Valor 250, SaldoActual rises by 250; with
                    // Operation -1 it falls by 250. The tracked account changes only in memory
                    // until the save below.
                    AccountData.SaldoActual += Operation * request.CCTMovimiento.Valor;
                    AccountData.FechaUltimoMovimiento = DateLocale;
                }
                else
                {
                    return Response<Unit>.Fail(Unit.Value, "Cuenta no encontrada");
                }

                request.CCTMovimiento.UsuarioRegistro = Responsable.Id;
                request.CCTMovimiento.FechaRegistro = DateLocale;
                request.CCTMovimiento.FechaAnulado = null;
                // FechaAnulado is cleared and an empty UsuarioAnulo is stored as null.
                request.CCTMovimiento.UsuarioAnulo = request.CCTMovimiento.UsuarioAnulo == "" ? null : request.CCTMovimiento.UsuarioAnulo;
                request.CCTMovimiento.Pagado = true;

                _context.CCTMovimiento.Add(request.CCTMovimiento);

                // --- INICIO: LÓGICA DE ACTIVACIÓN EN MOODLE AL SALDAR LA DEUDA ---
                try
                {
                    // SaldoActual already holds the new balance here, so reactivation runs only
                    // when this movement brings the account to exactly zero.
                    if (AccountData != null && AccountData.SaldoActual == 0m)
                    {
                        // Only the first inscription for this client in the Inscrito state, in an
                        // edition whose CodigoCuenta equals this account, is considered.
                        var inscription = await _context.CATInscripciones
                            .Include(x => x.CATEdiciones)
                            .FirstOrDefaultAsync(x => x.AppUserId == request.CCTMovimiento.IdCliente && 
                                                   x.CATEdiciones.CodigoCuenta == AccountData.Cuenta && 
                                                   x.Estado == (int)ToolBoxEnums.InscripcionesEnum.Inscrito);

                        if (inscription != null && !inscription.Activo)
                        {
                            var persona = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == request.CCTMovimiento.IdCliente);
                            if (persona != null)
                            {
                                var toolBox = new ToolBoxHelper();
                                // The Moodle user is searched by the person's DPI; an id of 0 or
                                // less skips activation and leaves the inscription inactive.
                                var moodleUserId = toolBox.getIdUser(await _moodle.searchUserByDpi(persona.DPI));
                                if (moodleUserId > 0)
                                {
                                    // Passing false lifts the suspension for the edition's id.
                                    // Activo is set only after the call returns, and that change
                                    // is saved with the movement.
                                    var suspRes = await _moodle.setSuspendEnrollment(moodleUserId.ToString(), inscription.CATEdicionesId.ToString(), false);
                                    Console.WriteLine("[MANUAL-ACTIVACIÓN] Moodle Response: " + suspRes);
                                    inscription.Activo = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception mEx)
                {
                    // Errors in the reactivation block are written to the console and swallowed,
                    // so the movement is still saved.
                    Console.WriteLine("[MANUAL-ACTIVACIÓN] Error al activar en Moodle: " + mEx.Message);
                }
                // --- FIN: LÓGICA DE ACTIVACIÓN ---

                try
                {
                    // Result is the count of affected rows; zero or fewer is reported as a
                    // failure, and any exception becomes a generic failure message.
                    var result = await _context.SaveChangesAsync(cancellationToken);

                    return result <= 0 ? Response<Unit>.Fail(Unit.Value,"Error al crear datos del movimiento") : Response<Unit>.Ok(Unit.Value,"Se agregó el movimiento a la cuenta designada.");
                }
                catch (System.Exception)
                {
                    return Response<Unit>.Fail(Unit.Value, "Ocurrio un error al enviar los datos del movimiento a la base de datos.");
                }

            }
        }
    }
}
