/*
 * Sets or clears the institutional code and institution name on one inscription. Blank or
 * whitespace-only values are stored as null and other values are stored as sent. The result
 * depends on whether the save wrote any rows.
 */
using Application.Core;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Inscriptions
{
    public class UpdateInstitutionalCode
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int InscriptionId { get; set; }
            public string InstitutionalCode { get; set; }
            public string Institution { get; set; }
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
                var inscription = await _context.CATInscripciones
                    .FirstOrDefaultAsync(x => x.Id == request.InscriptionId, cancellationToken);

                if (inscription == null)
                    return Result<Unit>.Failure("Inscripción no encontrada");

                // A null code also keeps the inscription out of the agreement lookup in
                // SyncMoodleEnrollment, which runs only for a non-empty code.
                inscription.CodigoInstitucional = string.IsNullOrWhiteSpace(request.InstitutionalCode) ? null : request.InstitutionalCode;
                inscription.Institucion = string.IsNullOrWhiteSpace(request.Institution) ? null : request.Institution;

                // If both values equal what is stored, change tracking finds nothing to write, the
                // count is 0 and the failure message is returned.
                var success = await _context.SaveChangesAsync(cancellationToken) > 0;

                if (success) return Result<Unit>.Success(Unit.Value);

                return Result<Unit>.Failure("Error al actualizar el código institucional");
            }
        }
    }
}
