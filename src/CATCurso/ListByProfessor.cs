/*
 * Lists the courses assigned to a professor, each with its editions. Handler joins the
 * professor-course relation to courses by matching BioteCode to CodigoCurso, filtered on the
 * professor's Guid. It then runs one more edition query per course and attaches the result to that
 * course's DTO.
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
    public class ListByProfessor
    {
        public class Query : IRequest<Result<List<CourseProfessorDto>>>
        {
            public Guid Professor { get; set; }
        }

        /// <summary>
        /// Handles the request to list courses by professor.
        /// </summary>
        public class Handler : IRequestHandler<Query, Result<List<CourseProfessorDto>>>
        {
            public readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            /// <summary>
            /// Handles the request to list courses by professor.
            /// </summary>
            /// <param name="request">The request to list courses by professor.</param>
            /// <param name="cancellationToken">The cancellation token.</param>
            /// <returns>A list of courses by professor.</returns>
            public async Task<Result<List<CourseProfessorDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // A professor with no matching rows yields an empty list that is still returned as
                // Success. A relation row whose code matches several courses yields one DTO per
                // matched course.
                var result = await (
                        from a in _context.TblBioteRelProfessorCourse
                        join b in _context.CATCursos
                        on a.BioteCode equals b.CodigoCurso
                        where a.ProfesorId == request.Professor
                        select new CourseProfessorDto
                        {
                            Id = b.Id,
                            CodigoCurso = b.CodigoCurso,
                        }).ToListAsync();

                foreach (var i in result)
                {
                    // ToList runs synchronously, one database round trip per course. Sorting
                    // descending on Current == true puts active editions first because true orders
                    // after false. For example, editions 1 inactive, 2 active and 3 inactive give
                    // 2 first, with 1 and 3 in no guaranteed order.
                    i.Ediciones = _context.CATEdiciones
                    .Where(w => w.CATCursosId == i.Id)
                    .Select(s => new EdicionesCurso
                    {
                        Id = s.Id,
                        Numero = s.NumeroEdicion,
                        Current = s.is_active,
                        StartDate = s.FechaDeInicioDuracion,
                    })
                    .OrderByDescending(o => o.Current == true).ToList();
                }
                return Result<List<CourseProfessorDto>>.Success(result);
            }
        }
    }
}
