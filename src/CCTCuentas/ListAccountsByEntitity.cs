/*
 * Lists one client's accounts that have a positive current balance, optionally narrowed to a
 * single account number. The handler composes an IQueryable on CCTCuenta and adds the account
 * filter only when Query.Account is non-empty. It runs the query once with ToListAsync and returns
 * success even when the list is empty.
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

    public class ListAccountsByEntitity
    {
        public class Query : IRequest<Core.Result<List<Domain.CCTCuenta>>>
        {
            public string Id { get; set; }
            public string Account { get; set; }
        }
        
        public class Handler : IRequestHandler<Query, Core.Result<List<Domain.CCTCuenta>> >
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Core.Result<List<Domain.CCTCuenta>>> Handle(Query request, CancellationToken cancellationToken)
            {


                // IdCliente must equal Query.Id exactly, and a balance of zero or less excludes
                // the row. Nothing reaches the database until ToListAsync below.
                var accounts = _context.CCTCuenta.Where(x => x.IdCliente == request.Id && x.SaldoActual > 0 ); 
               
                // A null or empty Account skips this filter, so every positive-balance account of
                // the client comes back.
                if (!string.IsNullOrEmpty(request.Account))
                {
                    accounts = accounts.Where(x => x.Cuenta == request.Account);
                }

                return Core.Result<List<Domain.CCTCuenta>>.Success(await accounts.ToListAsync(cancellationToken));
            }
        }
    }
}
