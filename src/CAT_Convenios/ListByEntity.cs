/*
 * Returns one page of the convenios that belong to a single entity, newest Fecha first, with their
 * requests, entity and edition course loaded.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT_Convenios
{
    public class ListByEntity
    {
        public ListByEntity()
        {
        }
        /// <summary>
        /// Id selects the entity; Page and Size default to 1 and 15 when the caller leaves them
        /// unset.
        /// </summary>
        public class Query : IRequest<Result<PaginationDto<CATConvenios>>>
        {
            public int Id { get; set; }
            public int Page { get; set; } = 1;
            public int Size { get; set; } = 15;
        }

        public class Handler : IRequestHandler<Query, Result<PaginationDto<CATConvenios>>>
        {
            private readonly DataContext _context;
            

            public Handler(DataContext context)
            {
                this._context = context;
            }
            public async Task<Result<PaginationDto<CATConvenios>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // The entity key is compared as text, so Id is converted to a string first: Id 42
                // matches SGTEntidadIdEntidad "42" but not "042". Filtering happens before
                // ordering and paging, so page counts refer to this entity only.
                var totalRecords = await _context.CATConvenios
                    .Include(x => x.CATSolicitudConvenios)
                    .Include(x => x.SGTEntidad)
                    .Include(x => x.CATEdiciones.CATCursos)
                    .Where(w => w.SGTEntidadIdEntidad == request.Id.ToString())
                    .OrderByDescending(o => o.Fecha)
                    .ToPagedListAsync(request.Page, request.Size);

                // TotalPages is clamped so that a value below 1 is reported as 0.
                PaginationDto<CATConvenios> resultData = new PaginationDto<CATConvenios>
                {
                    TotalPages = totalRecords.TotalPages > 0 ? totalRecords.TotalPages : 0,
                    Records = totalRecords
                };

                return Result<PaginationDto<CATConvenios>>.Success(resultData);
            }
        }
    }
}
