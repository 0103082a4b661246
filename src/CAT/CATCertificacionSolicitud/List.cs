/*
 * Returns every certification request with its user and course loaded, without filtering or
 * paging; an empty table yields a successful empty list.
 */
using Application.Core;
using MediatR;
using Persistence;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Application.CAT.CATCertificacionSolicitud
{
    public class List
    {
        public class Query : IRequest<Result<List<Domain.CATCertificacionSolicitud>>> { }
        public class Handler : IRequestHandler<Query, Result<List<Domain.CATCertificacionSolicitud>>>
        {
            private readonly DataContext _context;
            public Handler(DataContext context) { _context = context; }
            public async Task<Result<List<Domain.CATCertificacionSolicitud>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // The Include calls load AppUser and CATCursos in the same query, so every
                // returned request has them filled.
                var lst = await _context.CATCertificacionSolicitudes
                    .Include(x => x.AppUser)
                    .Include(x => x.CATCursos)
                    .ToListAsync(cancellationToken);
                return Result<List<Domain.CATCertificacionSolicitud>>.Success(lst);
            }
        }
    }
}
