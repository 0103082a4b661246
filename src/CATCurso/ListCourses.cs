using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using Application.Core;
using Application.DTOs;
using Domain;

namespace Application.CATCurso
{
    /// <summary>
    /// Class representing the operation to list courses.
    /// </summary>
    public class ListCourses
    {
        /// <summary>
        /// Request class for listing courses.
        /// </summary>
        public class Query : IRequest<Result<List<LstCourseEditions>>>
        {
            public string Professor { get; set; }
            public string Search { get; set; }
            public int Code { get; set; }
        }
        /// <summary>
        /// Handler class for the ListCourses operation.
        /// </summary>
        public class Handler : IRequestHandler<Query, Result<List<LstCourseEditions>>>
        {
            private readonly DataContext _context;

            /// <summary>
            /// Initializes a new instance of the <see cref="Handler"/> class.
            /// </summary>
            /// <param name="context">The data context.</param>
            public Handler(DataContext context)
            {
                _context = context;
            }
            /// <summary>
            /// Handles the request to list courses.
            /// </summary>
            /// <param name="request">The request to list courses.</param>
            /// <param name="cancellationToken">The cancellation token.</param>
            /// <returns>A task representing the asynchronous operation. The task result contains the result of the list courses request.</returns>
            public async Task<Result<List<LstCourseEditions>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // An empty or null Search becomes Contains(""), which matches every name, and Code
                // 0 turns the code filter off, so an empty query returns the first 15 courses by
                // name.
                var result = await (
                    from a in _context.CATCursos
                    where (
                        a.Nombre.Contains(request.Search ?? "") ||
                        a.AreaFormacion.Nombre.Contains(request.Search ?? "")
                    )
                    && ((request.Code == 0) || (a.CodigoCurso == request.Code.ToString()))
                    join b in _context.AreaFormaciones
                    on a.AreaFormacionId equals b.Id
                    select new LstCourseEditions
                    {
                        CourseId = a.Id,
                        CourseCode = a.CodigoCurso,
                        ImageName = a.imageUrl,
                        BannerUrl = a.bannerUrl,
                        Objectives = a.Objetivos,
                        Name = a.Nombre,
                        AreaId = b.Id,
                        AreaName = b.Nombre,
                    }).OrderBy(o => o.Name).Take(15).ToListAsync();
                foreach (var i in result)
                {
                    // Picks any one pre-registration edition with no ordering; if there is none,
                    // Cod_curso keeps its default value.
                    var edicion = _context.CATEdiciones
                    .Where(w => w.CATCursosId == i.CourseId && w.PreInscripcion == true).FirstOrDefault();
                    if (edicion != null)
                    {
                        i.Cod_curso = edicion.CodigoCuenta;
                    }
                }

                return Result<List<LstCourseEditions>>.Success(result);
            }
        }
    }
}
