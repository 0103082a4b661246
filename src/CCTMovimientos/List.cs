/*
 * Returns every movement, projected through AutoMapper and loaded into a list in one query with no
 * filter, ordering or paging; an empty table yields a successful empty list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CCTMovimientos
{
    public class List
    {
        public class Query : IRequest<Result<List<CCTMovimiento>>>
        {
        }

        public class Handler : IRequestHandler<Query, Result<List<CCTMovimiento>>>
        {
            private readonly DataContext _context;
            private readonly IMapper _mapper;

            public Handler(DataContext context,IMapper mapper)
            {
                _mapper = mapper;
                _context = context;
            }

            //TASK tiene el objetivo de establecer el tipo de cosa que regresará el método asincrono
            public async Task<Result<List<CCTMovimiento>>> Handle(Query request, CancellationToken cancellationToken)
            {


                // ToListAsync receives the request token, so cancelling the request stops the
                // query.
                return Result<List<CCTMovimiento>>.Success(await _context.CCTMovimiento.ProjectTo<CCTMovimiento>(_mapper.ConfigurationProvider).ToListAsync(cancellationToken));
            }
        }
    }
}
