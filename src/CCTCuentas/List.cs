/*
 * Returns every CCTCuenta row as a list through a MediatR query that takes no parameters. The
 * handler projects the DataContext set with the injected AutoMapper configuration and wraps the
 * list in a successful Core.Result. No filter or paging is applied, so the whole table is read in
 * one call.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.CCTCuentas
{
    public class List
    {
        public class Query : IRequest<Core.Result<List<Domain.CCTCuenta>>>
        {
        }

        public class Handler : IRequestHandler<Query, Core.Result<List<Domain.CCTCuenta>>>
        {
            private readonly DataContext _context;
            private readonly IMapper _mapper;
            public Handler(DataContext context, IMapper mapper)
            {
                _mapper = mapper;
                _context = context;
            }

            public async Task<Core.Result<List<Domain.CCTCuenta>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // ProjectTo builds the select from the mapper configuration, so it relies on a
                // configured map for this type. An empty table gives an empty list, which is still
                // returned as success.
                var accounts = await _context.CCTCuenta
                    .ProjectTo<Domain.CCTCuenta>(_mapper.ConfigurationProvider)
                    .ToListAsync(cancellationToken);

                return Core.Result<List<Domain.CCTCuenta>>.Success(accounts);
            }
        }
    }
}
