/*
 * Fetches the accounts of one client whose IdCliente equals AppUserId, keeping only those with a
 * positive SaldoActual. The query runs without change tracking, so the returned entities are not
 * tracked by the DataContext. The list is wrapped in a Core.Result.
 */
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.CCTCuentas
{
    public class ListAccountsByUser
    {
        public class Query : IRequest<Core.Result<List<Domain.CCTCuenta>>>
        {
            public string AppUserId { get; set; }
        }

        public class Handler : IRequestHandler<Query, Core.Result<List<Domain.CCTCuenta>>>
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Core.Result<List<Domain.CCTCuenta>>> Handle(Query request, CancellationToken cancellationToken)
            {

                // Both Where clauses are combined into a single database query. AsNoTracking means
                // edits to these objects are not saved by a later SaveChanges on this context.
                var getAccounts = await _context.CCTCuenta.AsNoTracking().Where(x => x.IdCliente == request.AppUserId).Where(x => x.SaldoActual > 0).ToListAsync();


                if (getAccounts == null)
                    return Core.Result<List<Domain.CCTCuenta>>.Failure("No se encontraron cuentas asociadas al usuario");

                // When no account matches, ToListAsync yields an empty list, and that list is
                // returned here as success.
                return Core.Result<List<Domain.CCTCuenta>>.Success(getAccounts);


            }
        }
    }
}
