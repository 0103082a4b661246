/*
 * Fetches a single movement by its client, account, transaction type, transaction number and date.
 * The entity set is projected through AutoMapper before filtering, and the first match is wrapped
 * in a success result.
 */
using System;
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
    public class Details
    {
        public class Query : IRequest<Result<CCTMovimiento>>
        {
            public string IdCliente { get; set; }

            public string Cuenta { get; set; }

            public int CodigoTipoTransaccion { get; set; }

            public string NumeroTransaccion { get; set; }

            public DateTime Fecha { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<CCTMovimiento>>
        {
            private readonly DataContext _context;
            private readonly IMapper _mapper;
            public Handler(DataContext context,IMapper mapper)
            {
                _mapper = mapper;
                _context = context;
            }
            public async Task<Result<CCTMovimiento>> Handle(Query request, CancellationToken cancellationToken)
            {

                // Fecha must equal the stored value exactly, time of day included; when nothing
                // matches, Success is still returned carrying null.
                return Result<CCTMovimiento>.Success(await _context.CCTMovimiento.ProjectTo<CCTMovimiento>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(x => x.IdCliente == request.IdCliente && x.Cuenta == request.Cuenta && x.CodigoTipoTransaccion == request.CodigoTipoTransaccion && x.NumeroTransaccion == request.NumeroTransaccion && x.Fecha == request.Fecha));
            }
        }
    }
}
