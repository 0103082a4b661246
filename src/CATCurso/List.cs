/*
 * Returns one page of courses, each loaded with its edition and training area, through a MediatR
 * query and handler. The handler builds a query on the CATCursos set and narrows it by modality
 * when one is given. It then pages the query with ToPagedListAsync and wraps the page and its
 * counts in a PaginationDto inside a success Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.Interfaces;
using Application.Paginación;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATCurso
{
    public class List
    {
        public class Query : IRequest<Result<PaginationDto<CATCursos>>>
        {
            public int Size { get; set; }
            public int PageNumber { get; set; } = 1;
            public string TypeMod { get; set; } = string.Empty;
        }

        public class Handler : IRequestHandler<Query, Result<PaginationDto<CATCursos>>>
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<PaginationDto<CATCursos>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var cursos = _context.CATCursos
                .Include(x => x.Edicion)
                .Include(x => x.AreaFormacion)
                .AsQueryable();

                // An empty or null TypeMod, which is the default, leaves the filter off so courses
                // of every modality are listed.
                if (!String.IsNullOrEmpty(request.TypeMod))
                {
                    cursos = cursos.Where(c => c.Modalidad == request.TypeMod);
                }

                PagedList<CATCursos> data = await cursos.ToPagedListAsync(request.PageNumber, request.Size, cancellationToken);

                PaginationDto<CATCursos> paginate = new()
                {
                    TotalPages = data.TotalPages > 0 ? data.TotalPages : 0,
                    TotalRecords = data.TotalItems,
                    Records = data
                };

                return Result<PaginationDto<CATCursos>>.Success(paginate);
            }
        }
    }
}
