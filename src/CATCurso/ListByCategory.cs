/*
 * Lists every course whose Nivel column equals the given CodigoDireccion converted to text,
 * through a MediatR query and handler. For example, CodigoDireccion 3 matches Nivel "3" but not
 * "03". Related entities are not loaded, and no match yields an empty success list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATCurso
{
    public class ListByCategory
    {
        public class Query : IRequest<Result<List<CATCursos>>>
        {
            public int CodigoDireccion { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<CATCursos>>>
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<List<CATCursos>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var lstCourse = await _context.CATCursos.Where(x => x.Nivel == request.CodigoDireccion.ToString())
                    .ToListAsync();

                return Result<List<CATCursos>>.Success(lstCourse);
            }
        }
    }
}
