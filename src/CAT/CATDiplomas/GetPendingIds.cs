/*
 * Returns the Id of every Diplomas_back row whose Imp is 1, filtered the same way as
 * CountPendingDiplomas, in the shape SendNotifications takes as DiplomaIds. The filters are
 * appended as Where clauses, and only the Id column is selected and loaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATDiplomas
{
    public class GetPendingIds
    {
        public class Query : IRequest<Result<List<int>>>
        {
            public string Dpi { get; set; }
            public string Name { get; set; }
            public string Codigo { get; set; }
            public string NameCur { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<int>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<List<int>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // Imp 1 marks a row not yet mailed: SendNotifications sets Imp to 2 after a
                // successful send, so that row drops out of this list.
                var query = _context.Diplomas_back
                    .Where(d => d.Imp == 1);

                // Aplicar filtros
                if (!string.IsNullOrEmpty(request.Dpi))
                {
                    // Each non-empty filter is a substring test run by the database; a query with
                    // every filter empty returns every pending Id.
                    query = query.Where(d => d.Dpi.Contains(request.Dpi));
                }

                if (!string.IsNullOrEmpty(request.Name))
                {
                    query = query.Where(d => d.Name.Contains(request.Name));
                }

                if (!string.IsNullOrEmpty(request.Codigo))
                {
                    query = query.Where(d => d.Codigo.Contains(request.Codigo));
                }

                if (!string.IsNullOrEmpty(request.NameCur))
                {
                    query = query.Where(d => d.NameCur.Contains(request.NameCur));
                }

                // No ordering is applied, so the ids come back in whatever order the database
                // chooses.
                var ids = await query
                    .Select(d => d.Id)
                    .ToListAsync(cancellationToken);

                return Result<List<int>>.Success(ids);
            }
        }
    }
}
