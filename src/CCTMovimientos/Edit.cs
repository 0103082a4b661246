/*
 * Updates an existing movement and rebalances its account so the balance reflects the new value in
 * place of the old one. The handler loads the account by its key, the transaction type for the
 * operation factor and the tracked movement. It removes the old value's effect, copies the request
 * onto the movement with AutoMapper and adds the new value's effect. One SaveChangesAsync stores
 * the account and the movement together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using FluentValidation;
using MediatR;
using Persistence;

namespace Application.CCTMovimientos
{
    public class Edit
    {
        public class Command : IRequest<Result<Unit>>
        {
             public CCTMovimiento CCTMovimiento {get;set;}
        }

        public class CommandValidator : AbstractValidator<Command>
        {
            public CommandValidator()
            {
                RuleFor(x => x.CCTMovimiento).SetValidator(new CCTMovimientoValidator());

            }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            private readonly AutoMapper.IMapper _mapper;
            public Handler(DataContext context, AutoMapper.IMapper mapper)
            {
                _mapper = mapper;
                _context = context;

            }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                 // FindAsync takes key values in key order, here IdCliente then Cuenta.
                 CCTCuenta AccountData = await _context.CCTCuenta.FindAsync(request.CCTMovimiento.IdCliente, request.CCTMovimiento.Cuenta);
                if (AccountData != null)
                {
                    CCTTiposDeTransaccion TransactionType = await _context.CCTTiposDeTransaccion.FindAsync(request.CCTMovimiento.CodigoTipoTransaccion);
                    if (TransactionType == null)
                    {
                        return Result<Unit>.Failure("No se ha encontrado el tipo de transacción indicado.");
                    }

                    // The factor comes from the request's CodigoTipoTransaccion, which is also
                    // part of the movement key used next, so it is the type of the movement being
                    // edited.
                    int Operation = Convert.ToInt32(TransactionType.Operacion);
                    var TransactionMov = await _context.CCTMovimiento.FindAsync(request.CCTMovimiento.IdCliente, request.CCTMovimiento.Cuenta,request.CCTMovimiento.CodigoTipoTransaccion, request.CCTMovimiento.NumeroTransaccion);

                    if (TransactionMov == null)
                    {
                        return null;
                    }

                    // Example: with Operation 1, old Valor 100 and new Valor 150, this line
                    // subtracts 100 and the line after the mapping adds 150, a net change of +50.
                    AccountData.SaldoActual += Operation * TransactionMov.Valor * -1;
                    AccountData.FechaUltimoMovimiento = DateTime.Now;


                    // Mapping onto the tracked instance lets EF Core detect the changed columns;
                    // the second adjustment must come after it so that it reads the new Valor.
                    _mapper.Map(request.CCTMovimiento,TransactionMov);
                    AccountData.SaldoActual += Operation * TransactionMov.Valor;

                    try
                    {
                        var result = await _context.SaveChangesAsync(CancellationToken.None);

                        return result <= 0 ? Result<Unit>.Failure("Error al actualizar datos del movimiento") : Result<Unit>.Success(Unit.Value);
                    }
                    catch (System.Exception err)
                    {
                        // The exception message is appended to the text returned to the caller.
                        return Result<Unit>.Failure("Ha ocurrido un error al realizar el cambio del movimiento. Por favor consulte con un administrador, lo siguiente: "+ err.Message);
                    }
                    
                }
                else
                {
                    return Result<Unit>.Failure("No se ha encontrado una cuenta relacionada al movimiento indicado.");
                }
            }
        }
    }
}
