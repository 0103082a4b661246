/*
 * Builds course summaries for one training area and one delegation, each with its active editions
 * nested inside. The handler loads the matching courses with their training area asynchronously.
 * For each course it then runs synchronous queries on the same DataContext: one for its active
 * editions and, per edition, one for a lecturer and one for the enrollment count. Results are
 * copied into LstCoursesDto and LstCourseEditions objects, so entities are not returned directly.
 * An area with no matching courses yields an empty success list.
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
    public class ListByAreaFormacion
    {
        public class Query : IRequest<Result<List<LstCoursesDto>>>
        {
            public int AreaFormacionId { get; set; }
            /// <summary>
            /// Compared against the course's Certificacion column; it defaults to 1 when the caller
            /// does not set it.
            /// </summary>
            public int Delegacion { get; set; } = 1;
        }

        public class Handler : IRequestHandler<Query, Result<List<LstCoursesDto>>>
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<List<LstCoursesDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var lstCourses = new List<LstCoursesDto>();

                // The training area is included so its Nombre can be copied below, where the
                // null-conditional leaves AreaFormacion null if no area is linked.
                var course = await _context.CATCursos.Include(x => x.AreaFormacion).Where(
                  x => x.AreaFormacionId == request.AreaFormacionId && x.Certificacion == request.Delegacion
                ).ToListAsync();

                course.ForEach(x =>
                {
                    LstCoursesDto temp = new()
                    {
                        Id = x.Id,
                        CodigoCurso = x.CodigoCurso,
                        Nombre = x.Nombre,
                        Modalidad = x.Modalidad,
                        Contacto = x.Contacto,
                        ImageUrl = x.imageUrl,
                        Nivel = x.Nivel,
                        Delegacion = x.Certificacion,
                        AreaFormacionId = x.AreaFormacionId,
                        AreaFormacion = x.AreaFormacion?.Nombre,
                    };

                    // Only editions flagged is_active are kept; this query runs once per course,
                    // so N courses cost N extra round trips.
                    List<CATEdiciones> Editions = _context.CATEdiciones.Where(w => w.CATCursosId == x.Id && w.is_active == true).ToList();
                    List<LstCourseEditions> lcEditions = new();
                    Editions.ForEach(y =>
                    {
                        // Lecturers are matched to people where SGPersonaId equals AppUserId; the
                        // query is deferred until FirstOrDefault runs it.
                        var Catedraticos = from a in _context.CATCatedraticos
                                           join b in _context.SGPersona on a.SGPersonaId equals b.AppUserId
                                           where a.CATEdicionesId == y.Id
                                           select b;
                        // With no ordering, an edition with several lecturers may return any one
                        // of them; with none, Catedratico becomes an empty string.
                        var catedratico = Catedraticos.FirstOrDefault<SGPersona>();

                        // InCourse stays true until the end date has passed local time now, and
                        // QtyEnrollments counts every enrollment row tied to this edition.
                        LstCourseEditions Obj = new()
                        {
                            Id = y.Id,
                            NumeroEdicion = y.NumeroEdicion,
                            CodigoCuenta = y.CodigoCuenta,
                            FechaDeInicioInscripcion = y.FechaDeInicioInscripcion,
                            FechaDeInicioDuracion = y.FechaDeInicioDuracion,
                            FechaDeFinalizacionInscripcion = y.FechaDeFinalizacionInscripcion,
                            FechaDeFinalizacionDuracion = y.FechaDeFinalizacionDuracion,
                            LimiteCupo = y.LimiteCupo,
                            CupoActual = y.CupoActual,
                            EdicionEspecial = y.EdicionEspecial,
                            PreInscripcion = y.PreInscripcion,
                            AprobadoPor = y.AprobadoPor,
                            CATCursosId = y.CATCursosId,
                            Year = y.Year,
                            is_active = y.is_active,
                            QtyEnrollments = _context.CATInscripciones.Where(w => w.CATEdicionesId == y.Id).Count(),
                            InCourse = y.FechaDeFinalizacionDuracion >= DateTime.Now ? true : false,
                            Catedratico = catedratico == null ? String.Empty : $"{catedratico.Nombres} {catedratico.Apellidos}"
                        };
                        lcEditions.Add(Obj);
                    });

                    // A course with no active editions still appears, with an empty Editions list.
                    temp.Editions = lcEditions;
                    lstCourses.Add(temp);
                });


                return Result<List<LstCoursesDto>>.Success(lstCourses);
            }
        }
    }
}
