/*
 * Fetches one receipt by id, projected through the AutoMapper configuration onto the same
 * CCTRecibo type.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain;
using MediatR;
using Persistence;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Application.CCTRecibos
{
    public class Details
    {
        public class Query : IRequest<Result<CCTRecibo>>
        {
            public int Id_Recibo{ get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<CCTRecibo>>
        {
            private readonly DataContext _context;
            private readonly IMapper _mapper;
            public Handler(DataContext context, IMapper mapper)
            {
                _mapper = mapper;
                _context = context;
            }

            public async Task<Result<CCTRecibo>> Handle(Query request, CancellationToken cancellationToken)
            {
                // FirstOrDefaultAsync yields null when no id matches, and that null is still
                // wrapped as Success, whereas DetailsQR returns Failure for a missing receipt.
                return Result<CCTRecibo>.Success(await _context.CCTRecibo.ProjectTo<CCTRecibo>(_mapper.ConfigurationProvider).FirstOrDefaultAsync(x => x.Id_Recibo == request.Id_Recibo));
            }
        }
    }
}
