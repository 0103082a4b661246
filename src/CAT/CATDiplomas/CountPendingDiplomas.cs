/*
 * Counts the Diplomas_back rows whose Imp is 1, the value SendNotifications mails and then changes
 * to 2, narrowed by up to four optional substring filters. The handler builds one query, adds a
 * Where for each non-empty filter, and runs a single count in the database, so no rows are loaded.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATDiplomas
{
    public class CountPendingDiplomas
    {
        public class Query : IRequest<Result<int>>
        {
            public string Dpi { get; set; }
            public string Name { get; set; }
            public string Codigo { get; set; }
            public string NameCur { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<int>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<int>> Handle(Query request, CancellationToken cancellationToken)
            {
                // Given the same filters at the same moment, this count equals the length of the
                // list GetPendingIds returns, because both build the identical query.
                var query = _context.Diplomas_back
                    .Where(d => d.Imp == 1);

                // Aplicar filtros
                if (!string.IsNullOrEmpty(request.Dpi))
                {
                    // Null or empty filters are skipped and set filters combine with AND, so Dpi
                    // "12" with Name "Ana" counts only rows that match both.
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

                var count = await query.CountAsync(cancellationToken);

                return Result<int>.Success(count);
            }
        }
    }
}
