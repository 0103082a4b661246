/*
 * Deletes one receipt by its key and reports whether the removal was written to the database.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using AutoMapper;
using Domain;
using MediatR;
using Persistence;

namespace Application.CCTRecibos
{
    public class Delete
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int Id_Recibo{ get; set; }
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
                // FindAsync checks the context's tracked entities first and then the database.
                CCTRecibo CCTRecibo = await _context.CCTRecibo.FindAsync(request.Id_Recibo);

                // A missing receipt yields null rather than a Result object.
                if (CCTRecibo == null) return null;

                _context.Remove(CCTRecibo);
                // SaveChangesAsync returns the number of rows affected; zero is reported as a
                // failure.
                var result = await _context.SaveChangesAsync() > 0;
                if (!result) return Result<Unit>.Failure("Fallo al eliminar los datos del tipo de cuenta");

                return Result<Unit>.Success(Unit.Value);
            }
        }


    }
}
