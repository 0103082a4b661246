/*
 * Assigns a person as instructor by adding a CATCatedraticos row, and refuses a pair that already
 * exists.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATCatedraticos
{
    public class Create
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int CATCursoId { get; set; }
            public string SGPersonaId { get; set; }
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
                // The request's CATCursoId is compared with CATEdicionesId and later stored there,
                // so callers must pass an edition id despite the name.
                var getExist = await _context.CATCatedraticos
                .Where(x => x.CATEdicionesId == request.CATCursoId)
                .Where(x => x.SGPersonaId == request.SGPersonaId)
                .FirstOrDefaultAsync();

                // A matching edition and person pair means the assignment already exists, so
                // nothing is written and a failure is returned.
                if (getExist != null)
                {
                    return Result<Unit>.Failure("Ya existe un registro con estos datos");
                }

                var newreg = new Domain.CATCatedraticos
                {
                    CATEdicionesId = request.CATCursoId,
                    SGPersonaId = request.SGPersonaId
                };

                _context.CATCatedraticos.Add(newreg);

                // The save count is not checked, so success is returned after any save that does
                // not throw.
                await _context.SaveChangesAsync();
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
