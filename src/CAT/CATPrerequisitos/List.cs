using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATPrerequisitos
{
    public class List
    {
        public class Query : IRequest<Result<List<Domain.CATPrerequisitos>>>
        {
            // Filter by edition
            public int CATEdicionesId { get; set; }
        }
        /// <summary>
        /// Handles the CATPrerequisitos List query.
        /// </summary>
        public class Handler : IRequestHandler<Query, Result<List<Domain.CATPrerequisitos>>>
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
            /// Handles the CATPrerequisitos List query.
            /// </summary>
            /// <param name="request">The query.</param>
            /// <param name="cancellationToken">The cancellation token.</param>
            /// <returns>A task representing the asynchronous operation. The task result contains the result of the CATPrerequisitos List query.</returns>
            public async Task<Result<List<Domain.CATPrerequisitos>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // Newest first, by FechaCreacion set in Create; an edition with no prerequisites
                // gives an empty list, not a failure.
                var list = await _context.CATPrerequisitos
                    .Where(x => x.CATEdicionesId == request.CATEdicionesId)
                    .OrderByDescending(x => x.FechaCreacion)
                    .ToListAsync();

                return Result<List<Domain.CATPrerequisitos>>.Success(list);
            }
        }
    }
}
