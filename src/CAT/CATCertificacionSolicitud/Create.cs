/*
 * Creates a pending certification request for the current user on the course of a given edition,
 * and in the same save charges the user's current account for it. The new request, an account
 * opened on demand, a type-23 movement and the balance update are all tracked first. The single
 * SaveChangesAsync at the end then commits them together. Errors while building the charge are
 * only logged, so the request can still be saved without its charge.
 */
using Application.Core;
using Application.Interfaces;
using MediatR;
using Persistence;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System;

namespace Application.CAT.CATCertificacionSolicitud
{
    public class Create
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int EdicionId { get; set; }
            public string CodigoInstitucional { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            public Handler(DataContext context, IUserAccessor userAccessor)
            {
                _context = context;
                _userAccessor = userAccessor;
            }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                // The requester is the logged-in user, found by username, because the command
                // carries no user id.
                var username = _userAccessor.GetUsername();
                var user = await _context.Users.FirstOrDefaultAsync(x => x.UserName == username);
                if (user == null) return Result<Unit>.Failure("Usuario no encontrado");

                var edicion = await _context.CATEdiciones.FindAsync(request.EdicionId);
                if (edicion == null) return Result<Unit>.Failure("Edición no encontrada");

                // Duplicates are judged by user, the edition's course and CodigoInstitucional, so
                // the same course under a different institutional code is accepted.
                var exists = await _context.CATCertificacionSolicitudes.AnyAsync(x => x.AppUserId == user.Id && x.CATCursosId == edicion.CATCursosId && x.CodigoInstitucional == request.CodigoInstitucional, cancellationToken);
                if (exists) return Result<Unit>.Failure("Ya existe una solicitud de certificación para este curso.");

                var solicitud = new Domain.CATCertificacionSolicitud
                {
                    AppUserId = user.Id,
                    CATCursosId = edicion.CATCursosId,
                    CodigoInstitucional = request.CodigoInstitucional,
                    FechaSolicitud = DateTime.Now,
                    Estado = Domain.CATCertificacionSolicitud.Enum.Pendiente
                };

                _context.CATCertificacionSolicitudes.Add(solicitud);

                try
                {
                    // ========================================================
                    // CARGO A CUENTA CORRIENTE POR CERTIFICACION (TIPO 23)
                    // ========================================================
                    var queryCuenta = await _context.CCTCuenta
                        .FirstOrDefaultAsync(x => x.IdCliente == user.Id && x.Cuenta == edicion.CodigoCuenta, cancellationToken);

                    // When no account exists for this client and the edition's account code, one
                    // is opened with zero balances so the charge below has a balance to update.
                    if (queryCuenta == null)
                    {
                        queryCuenta = new Domain.CCTCuenta
                        {
                            IdCliente = user.Id,
                            Cuenta = edicion.CodigoCuenta,
                            CodigoTipoCuenta = 1,
                            FechaApertura = DateTime.Now,
                            SaldoInicial = 0,
                            SaldoActual = 0,
                            FechaUltimoMovimiento = DateTime.Now,
                            Descripcion = "Cuenta automática - Certificación",
                            LimiteDeCredito = 0,
                            diasPlazo = 0
                        };
                        _context.CCTCuenta.Add(queryCuenta);
                    }

                    // Editions whose account code is "11-86-01-26" are charged 100.00, and every
                    // other code is charged 200.00.
                    decimal montoCert = edicion.CodigoCuenta == "11-86-01-26" ? 100.00m : 200.00m;
                    int operacionSuma = 1; // Por defecto: Suma (cargo)
                    
                    var tipoTx = await _context.CCTTiposDeTransaccion.FirstOrDefaultAsync(x => x.CodigoTipoTransaccion == 23, cancellationToken);
                    // The Operacion text of transaction type 23 sets the sign of the charge. If
                    // parsing fails, TryParse leaves operacionSuma at 0 and the balance does not
                    // change.
                    if (tipoTx != null && !string.IsNullOrEmpty(tipoTx.Operacion))
                    {
                        int.TryParse(tipoTx.Operacion, out operacionSuma);
                    }

                    // This builds a reference such as CERT-3F2A9C1B from the first eight
                    // characters of an uppercased GUID.
                    var numeroTransaccion = "CERT-" + Guid.NewGuid().ToString().ToUpper().Substring(0, 8);

                    var mov = new Domain.CCTMovimiento
                    {
                        IdCliente = user.Id,
                        Cuenta = edicion.CodigoCuenta,
                        CodigoTipoTransaccion = 23,
                        NumeroTransaccion = numeroTransaccion,
                        Fecha = DateTime.Now,
                        Valor = montoCert,
                        EstatusMovimiento = "AC",
                        UsuarioRegistro = user.Id,
                        FechaRegistro = DateTime.Now,
                        NumeroDeDocumentoContable = 0,
                        TipoPago = 0,
                        Pagado = false,
                        Justificacion = "Cargo automático por solicitud de certificación"
                    };
                    _context.CCTMovimiento.Add(mov);

                    // Example: a 200.00 charge with Operacion "1" raises SaldoActual by 200.00,
                    // while "-1" lowers it by 200.00.
                    queryCuenta.SaldoActual += (montoCert * operacionSuma);
                    queryCuenta.FechaUltimoMovimiento = DateTime.Now;
                }
                catch (Exception ex)
                {
                    // Entities added before the exception stay tracked, so they are still saved
                    // together with the request below.
                    Console.WriteLine("CRITICAL: Error al generar cargo financiero de certificación: " + ex.Message);
                }

                var result = await _context.SaveChangesAsync(cancellationToken) > 0;
                if (!result)
                    return Result<Unit>.Failure("Error al crear la solicitud de certificación");
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
