using System;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATPrerequisitos
{
    public class Create
    {
        public class Command : IRequest<Result<Unit>>
        {
            public Domain.CATPrerequisitos Prerequisito { get; set; }
        }

        /// <summary>
        /// Both ids are required before the handler runs its database lookups.
        /// </summary>
        public class CommandValidator : AbstractValidator<Command>
        {
            public CommandValidator()
            {
                RuleFor(x => x.Prerequisito.CATEdicionesId).NotEmpty();
                RuleFor(x => x.Prerequisito.PrerequisitoCodigoCuenta).NotEmpty();
            }
        }
        /// <summary>
        /// Handles the CATPrerequisitos Create command.
        /// </summary>
        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;

            /// <summary>
            /// Initializes a new instance of the Handler class.
            /// </summary>
            /// <param name="context">The data context.</param>
            public Handler(DataContext context)
            {
                _context = context;
            }
            /// <summary>
            /// Handles the CATPrerequisitos Create command.
            /// </summary>
            /// <param name="request">The command.</param>
            /// <param name="cancellationToken">The cancellation token.</param>
            /// <returns>A task representing the asynchronous operation. The task result contains the result of the CATPrerequisitos Create command.</returns>
            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                //Validar que el Curso Prerrequisito exista (Usando Código de Cuenta)
                var edicionPrereq = await _context.CATEdiciones.Include(x => x.CATCursos)
                                    .FirstOrDefaultAsync(x => x.CodigoCuenta == request.Prerequisito.PrerequisitoCodigoCuenta);
                
                if (edicionPrereq == null)
                {
                    return Result<Unit>.Failure("El código de edición prerrequisito no existe");
                }

                var edicionDestino = await _context.CATEdiciones.Include(x => x.CATCursos)
                                    .FirstOrDefaultAsync(x => x.Id == request.Prerequisito.CATEdicionesId);
                
                if (edicionDestino == null)
                {
                    return Result<Unit>.Failure("La edición destino no existe");
                }

                // Stores copies of names and codes, so later renames do not reach prerequisites
                // already saved.
                request.Prerequisito.NombrePrerequisito = edicionPrereq.CATCursos.Nombre + " - Edición " + edicionPrereq.NumeroEdicion;
                request.Prerequisito.CodigoCuentaEdicion = edicionDestino.CodigoCuenta;
                request.Prerequisito.NombreCurso = edicionDestino.CATCursos.Nombre;
                // Local server time, which also sets the order used by List.
                request.Prerequisito.FechaCreacion = DateTime.Now;

                _context.CATPrerequisitos.Add(request.Prerequisito);
                // A save that changes no rows is reported as a failure.
                var success = await _context.SaveChangesAsync() > 0;

                if (!success)
                {
                    return Result<Unit>.Failure("Fallo al crear el prerrequisito");
                }

                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
