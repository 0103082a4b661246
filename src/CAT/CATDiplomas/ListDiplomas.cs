/*
 * Returns one page of Diplomas_back rows as DiplomaDto records, together with the total page and
 * record counts. Unlike the pending queries, it applies no Imp filter, so it lists mailed and
 * unmailed rows alike. Optional substring filters are chained onto the query. The rows are then
 * projected to the DTO in the database, ordered by descending Id and handed to ToPagedListAsync,
 * whose page and totals fill a PaginationDto.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATDiplomas
{
    public class ListDiplomas
    {
        public class Query : IRequest<Result<PaginationDto<DiplomaDto>>>
        {
            public string Dpi { get; set; }
            public string Name { get; set; }
            public string Codigo { get; set; }
            public string NameCur { get; set; }
            /// <summary>
            /// Paging defaults to 1 and 10 when the caller leaves it unset; any other values go to
            /// ToPagedListAsync unchanged.
            /// </summary>
            public int PageNumber { get; set; } = 1;
            public int PageSize { get; set; } = 10;
        }

        /// <summary>
        /// Flat copy of the entity's display fields. Imp is included so callers can tell rows still
        /// at 1 from those SendNotifications moved to 2.
        /// </summary>
        public class DiplomaDto
        {
            public int Id { get; set; }
            public string Dpi { get; set; }
            public string Name { get; set; }
            public string Codigo { get; set; }
            public string NameCur { get; set; }
            public int Nota { get; set; }
            public string Mail { get; set; }
            public string Dip_registro { get; set; }
            public int Imp { get; set; }
            public string Link_archivo { get; set; }
            public string Date { get; set; }
            public string Cuc { get; set; }
            public string Acta { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<PaginationDto<DiplomaDto>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<PaginationDto<DiplomaDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // AsQueryable gives a base that the Where calls below can replace while the query
                // is still unexecuted.
                var query = _context.Diplomas_back.AsQueryable();

                // Aplicar filtros
                if (!string.IsNullOrEmpty(request.Dpi))
                {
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

                // Projecting before paging limits the SQL to these thirteen columns, and the
                // projection runs in the database rather than in memory.
                var diplomasQuery = query.Select(d => new DiplomaDto
                {
                    Id = d.Id,
                    Dpi = d.Dpi,
                    Name = d.Name,
                    Codigo = d.Codigo,
                    NameCur = d.NameCur,
                    Nota = d.Nota,
                    Mail = d.Mail,
                    Dip_registro = d.Dip_registro,
                    Imp = d.Imp,
                    Link_archivo = d.Link_archivo,
                    Date = d.Date,
                    Cuc = d.Cuc,
                    Acta = d.Acta
                });

                // Ordering comes before paging so every page is cut from one fixed sequence,
                // highest Id first; without it the database could return rows in any order from
                // page to page.
                var diplomas = await diplomasQuery
                    .OrderByDescending(d => d.Id)
                    .ToPagedListAsync(request.PageNumber, request.PageSize, cancellationToken);

                var paginationResult = new PaginationDto<DiplomaDto>
                {
                    TotalPages = diplomas.TotalPages,
                    TotalRecords = diplomas.TotalItems,
                    Records = diplomas
                };

                return Result<PaginationDto<DiplomaDto>>.Success(paginationResult);
            }
        }
    }
}
