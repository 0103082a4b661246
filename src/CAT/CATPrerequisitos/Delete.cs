using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using MediatR;
using Persistence;

namespace Application.CAT.CATPrerequisitos
{
    public class Delete
    {
        public class Command : IRequest<Result<Unit>>
        {
            public int Id { get; set; }
        }

        /// <summary>
        /// Handles the CATPrerequisitos Delete command.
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
            /// Handles the CATPrerequisitos Delete command.
            /// </summary>
            /// <param name="request">The command.</param>
            /// <param name="cancellationToken">The cancellation token.</param>
            /// <returns>A task representing the asynchronous operation. The task result contains the result of the CATPrerequisitos Delete command.</returns>
            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                // FindAsync looks in the tracked entities first and queries the database only if
                // none matches.
                var prerequisito = await _context.CATPrerequisitos.FindAsync(request.Id);

                // An unknown Id returns null rather than a failure Result, so callers must check
                // for null.
                if (prerequisito == null)
                    return null;

                _context.CATPrerequisitos.Remove(prerequisito);

                // Zero affected rows, for example after a concurrent delete, is reported as a
                // failure.
                var success = await _context.SaveChangesAsync() > 0;

                if (!success)
                {
                    return Result<Unit>.Failure("Fallo al eliminar el prerrequisito");
                }

                return Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
