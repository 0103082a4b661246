/*
 * Registers payment of a client's agreement (convenio) as a movement that lowers the client's
 * account balance. The handler checks, in order, the signed-in user, the account, the agreement,
 * that the agreement is unpaid, that the value equals its amount and that the receipt number is
 * unused. It returns the first failure it finds. It then fills the movement's fixed fields,
 * subtracts the value from the balance and marks the agreement paid, committing all three with one
 * SaveChangesAsync.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using Application.Toolbox;
using Domain;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTMovimientos
{
    public class CreateMovementEntity
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CCTMovimiento CCTMovimiento { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;

            public Handler(IUserAccessor userAccessor, DataContext context)
            {
                _userAccessor = userAccessor;
                _context = context;
            }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                var helper = new ToolBoxHelper(); 

                var user = await _context.Users.FirstOrDefaultAsync(x =>
                    x.UserName == _userAccessor.GetUsername());
                if (user == null)
                {
                    return Result<Unit>.Failure("Debe tener una sesion activa para realizar esta accion");
                }

                var accountData = _context.CCTCuenta.Where(x => x.IdCliente == request.CCTMovimiento.IdCliente && x.Cuenta == request.CCTMovimiento.Cuenta).FirstOrDefault();
                if (accountData == null)
                {
                    return Result<Unit>.Failure("Cuenta no encontrada");
                }

                // The agreement is matched by the client id in SGTEntidadIdEntidad and by the
                // account number in CodigoInstitucional.
                var convenio = await _context.CATConvenios.Where(x => x.SGTEntidadIdEntidad == request.CCTMovimiento.IdCliente && x.CodigoInstitucional == request.CCTMovimiento.Cuenta).FirstOrDefaultAsync();
                if (convenio == null)
                {
                    return Result<Unit>.Failure("Convenio no encontrado");
                }

                if (convenio.Pagado == true)
                {
                    return Result<Unit>.Failure("El convenio ya se encuentra pagado");
                }

                // Equality is exact: Monto 500 with Valor 499.99 is rejected, so partial payments
                // are refused.
                if (convenio.Monto != request.CCTMovimiento.Valor)
                {
                    return Result<Unit>.Failure("El valor no coincide con el total del convenio");
                }

                // NumeroTransaccion is checked across all movements, not only this client's, so a
                // receipt number can be recorded once.
                var movimiento = await _context.CCTMovimiento.Where(x => x.NumeroTransaccion == request.CCTMovimiento.NumeroTransaccion).FirstOrDefaultAsync();
                

                if (movimiento != null)
                {
                    return Result<Unit>.Failure("Ya existe un registro para el numero de boleta");
                }

                request.CCTMovimiento.Fecha = helper.todayDate();
                request.CCTMovimiento.UsuarioRegistro = user.Id;
                request.CCTMovimiento.FechaRegistro = helper.todayDate();
                request.CCTMovimiento.EstatusMovimiento = "AC";
                request.CCTMovimiento.UsuarioAnulo = null;
                // Type 10 and status AC are set here whatever the request carried.
                request.CCTMovimiento.CodigoTipoTransaccion = 10;
                request.CCTMovimiento.FechaAnulado = null;
                request.CCTMovimiento.Pagado = true;

                // The value is subtracted directly rather than through a transaction type's
                // Operacion; a balance of 1200 paying 500 becomes 700.
                accountData.SaldoActual -= request.CCTMovimiento.Valor;
                accountData.FechaUltimoMovimiento = helper.todayDate();

                _context.CCTMovimiento.Add(request.CCTMovimiento);
                convenio.Pagado = true;
                // The receipt number becomes the agreement's accounting document, which ties the
                // agreement to this movement.
                convenio.DocumentoContable = request.CCTMovimiento.NumeroTransaccion;

                // The affected-row count is not checked, so Success follows any save that does not
                // throw.
                await _context.SaveChangesAsync();

                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
