/*
 * Returns every receipt in the table, projected through the AutoMapper configuration, with no
 * filtering, ordering or paging.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain;
using MediatR;
using Persistence;
using Microsoft.EntityFrameworkCore;
using System;

namespace Application.CCTRecibos
{
    public class List
    {
        public class Query : IRequest<Result<List<CCTRecibo>>>
        {
        }

        public class Handler : IRequestHandler<Query, Result<List<CCTRecibo>>>
        {
            private readonly DataContext _context;
            private readonly IMapper _mapper;

            public Handler(DataContext context, IMapper mapper)
            {
                _mapper = mapper;
                _context = context;
            }

            /// <summary>
            /// The cancellation token reaches ToListAsync so a cancelled request stops the query;
            /// an empty table still yields Success with an empty list.
            /// </summary>
            public async Task<Result<List<CCTRecibo>>> Handle(Query request, CancellationToken cancellationToken)
            {
                return Result<List<CCTRecibo>>.Success(
                    await _context.CCTRecibo
                    .ProjectTo<CCTRecibo>(_mapper.ConfigurationProvider)
                    .ToListAsync(cancellationToken)
                );
            }
        }
    }
}
