/*
 * Removes one movement and undoes its effect on the owning account's balance. The handler loads
 * the account, then the transaction type's operation factor, then the movement by its four-part
 * key. It removes the movement and subtracts Operation times Valor from SaldoActual, saving both
 * in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTMovimientos
{
    public class Delete
    {
        public class Command : IRequest<Result<Unit>>
        {
            public string IdCliente { get; set; }

            public string Cuenta { get; set; }

            public int CodigoTipoTransaccion { get; set; }

            public string NumeroTransaccion { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;

            }
            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                // The account lookup and the save use CancellationToken.None, so cancelling the
                // request does not interrupt them; only the movement lookup honours the request
                // token.
                CCTCuenta AccountData = await _context.CCTCuenta.Where(x => x.Cuenta == request.Cuenta  && x.IdCliente == request.IdCliente ).FirstOrDefaultAsync(CancellationToken.None);

                if (AccountData != null)
                {
                    CCTTiposDeTransaccion TransactionType = await _context.CCTTiposDeTransaccion.FirstOrDefaultAsync(x => x.CodigoTipoTransaccion == request.CodigoTipoTransaccion, CancellationToken.None);
                    if (TransactionType == null)
                    {
                        return Result<Unit>.Failure("No se encontro el tipo de transacción del movimiento solicitado.");
                    }

                    int Operation = Convert.ToInt32(TransactionType.Operacion);
                    // Key values go in the order IdCliente, Cuenta, CodigoTipoTransaccion,
                    // NumeroTransaccion, which FindAsync matches positionally against the entity's
                    // key.
                    var movimiento = await _context.CCTMovimiento.FindAsync(new object[] { request.IdCliente, request.Cuenta, request.CodigoTipoTransaccion, request.NumeroTransaccion }, cancellationToken);

                    if (movimiento == null)
                    {
                        return null;
                    }

                    _context.Remove(movimiento);

                    

                    // This reverses the original posting: with Operation 1 and Valor 100 the
                    // balance drops by 100; with Operation -1 it rises by 100.
                    AccountData.SaldoActual += Operation * movimiento.Valor * -1;
                    AccountData.FechaUltimoMovimiento = DateTime.Now;

                    var result = await _context.SaveChangesAsync(CancellationToken.None);

                    // Zero affected rows is treated as a failure.
                    return result <= 0 ? Result<Unit>.Failure("Fallo al eliminar los datos del movimiento") : Result<Unit>.Success(Unit.Value);
                }
                else
                {
                    return Result<Unit>.Failure("No se encontro la cuenta asociada al movimiento solicitado.");
                }
            }
        }
    }
}
