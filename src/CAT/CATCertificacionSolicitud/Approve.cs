/*
 * Approves a pending certification request. It loads the request, rejects it if it is missing or
 * no longer pending, marks it approved, and then tries to set the custom field "codigocert" to
 * "cc" on the Moodle user found by the person's DPI. Moodle is updated before SaveChangesAsync, so
 * it may already hold the change if the save then fails. Any Moodle error is only logged and does
 * not block the approval.
 */
using Application.Core;
using Application.Interfaces;
using MediatR;
using Persistence;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Application.CAT.CATCertificacionSolicitud
{
    public class Approve
    {
        public class Command : IRequest<Result<Unit>> { public int Id { get; set; } }
        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            private readonly ExternalServices.Moodle _moodle;
            private readonly Toolbox.ToolBoxHelper _toolBox;

            public Handler(DataContext context, ExternalServices.Moodle moodle)
            {
                _context = context;
                _moodle = moodle;
                _toolBox = new Toolbox.ToolBoxHelper();
            }

            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                var solicitud = await _context.CATCertificacionSolicitudes.Include(x => x.AppUser).FirstOrDefaultAsync(x => x.Id == request.Id, cancellationToken);
                if (solicitud == null) return Result<Unit>.Failure("Solicitud no encontrada");
                // Only Pendiente requests can be approved, so a second approval of the same
                // request fails here.
                if (solicitud.Estado != Domain.CATCertificacionSolicitud.Enum.Pendiente) return Result<Unit>.Failure("La solicitud ya no está en estado pendiente");
                
                solicitud.Estado = Domain.CATCertificacionSolicitud.Enum.Aprobada;
                
                try
                {
                    // The Moodle lookup needs the SGPersona profile of the request's user; without
                    // a profile the whole Moodle step is skipped.
                    var profile = await _context.SGPersona.FirstOrDefaultAsync(x => x.AppUserId == solicitud.AppUserId, cancellationToken);
                    if (profile != null)
                    {
                        var userInMoodle = await _moodle.searchUserByDpi(profile.DPI);
                        // The helper's id is treated as "no Moodle account" when it is zero or
                        // negative, and the field update is then skipped.
                        int moodleUserId = _toolBox.getIdUser(userInMoodle);
                        if (moodleUserId > 0)
                        {
                            await _moodle.UpdateUserCustomField(moodleUserId.ToString(), "codigocert", "cc");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error actualizando Moodle en aprobación: " + ex.Message);
                }

                // This persists the Estado change, and a count of zero is reported as a failure.
                var result = await _context.SaveChangesAsync(cancellationToken) > 0;
                if (!result) return Result<Unit>.Failure("Error al actualizar la solicitud en la base de datos");
                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
