/*
 * Answers a MediatR query for courses whose level and certification match the request, pairing
 * each course with one of its active editions. The handler makes two database round trips. It
 * first loads the matching courses together with their training area. It then loads the active
 * editions for just those course ids, computing the enrollment count, an in-progress flag and the
 * first instructor's full name inside the same query. The two lists are joined in memory, so a
 * course with no active edition is still returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATCurso
{
    public class ListByCategoryFilter
    {
        /// <summary>
        /// Input for the handler; both values are matched exactly against course columns.
        /// </summary>
        public class Query : IRequest<Result<List<LstCoursesDto>>>
        {
            /// <summary>
            /// Compared as text against Nivel, so 12 matches a Nivel of "12" but not "012".
            /// </summary>
            public int CodigoDireccion { get; set; }
            /// <summary>
            /// Matched against Certificacion; when left unset, only courses with Certificacion 1
            /// are returned.
            /// </summary>
            public int Delegacion { get; set; } = 1; // Valor por defecto true en esta consulta 
        }

        public class Handler : IRequestHandler<Query, Result<List<LstCoursesDto>>>
        {
            private readonly DataContext _context;
            /// <summary>
            /// The context is used for both queries in Handle and for the correlated counts inside
            /// the edition projection.
            /// </summary>
            public Handler(DataContext context)
            {
                _context = context;
            }
            /// <summary>
            /// Courses are read first so that the edition query can be limited to their ids. The
            /// final mapping relies on the AreaFormacion data loaded by Include.
            /// </summary>
            public async Task<Result<List<LstCoursesDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // Consulta paso 1: Obtener cursos froma sencilla
                var courses = await _context.CATCursos
                  .Include(x=> x.AreaFormacion)
                  .Where(x => x.Nivel == request.CodigoDireccion.ToString() && x.Certificacion == request.Delegacion)
                  .ToListAsync(cancellationToken);

                // Verificar si courses viene vacío y retornar de inmediato
                if (!courses.Any())
                {
                    // With no matching courses there is nothing to look up editions for, so
                    // callers get an empty list rather than null.
                    return Result<List<LstCoursesDto>>.Success(new List<LstCoursesDto>());
                }
                // Extraer los Id de los cursos para filtrar las ediciones
                var courseIds = courses.Select(x => x.Id).ToList();
                // Consulta paso 2: Traer las ediciones activas de esos cursos
                var editions = await _context.CATEdiciones
                    .Where(e => courseIds.Contains(e.CATCursosId) && e.is_active)
                    .Select(y => new LstCourseEditions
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
                        QtyEnrollments = _context.CATInscripciones.Count(i => i.CATEdicionesId == y.Id),// Contar Inscripciones
                        InCourse = y.FechaDeFinalizacionDuracion >= DateTime.Now,
                        Catedratico = _context.CATCatedraticos.Where(a => a.CATEdicionesId == y.Id).Select(a => a.SGPersona.Nombres + " " + a.SGPersona.Apellidos).FirstOrDefault() ?? string.Empty
                    }).ToListAsync(cancellationToken);

                // Preparar la respuesta final usando un Map
                var lstCursos = courses.Select(x => new LstCoursesDto
                {
                    Id = x.Id,
                    CodigoCurso = x.CodigoCurso,
                    Nombre = x.Nombre,
                    Modalidad = x.Modalidad,
                    Contacto = x.Contacto,
                    ImageUrl = x.imageUrl,
                    Nivel = x.Nivel, // Codigo Direccion generador
                    Delegacion = x.Certificacion,
                    AreaFormacionId = x.AreaFormacionId,
                    AreaFormacion = x.AreaFormacion?.Nombre,
                    Editions = editions.FirstOrDefault(e => e.CATCursosId == x.Id) // Un dato extra para pasar 
                }).ToList();

                // Each course's Editions holds at most one edition: the first active match in the
                // order the edition query returned them, or null when the course has none active.
                return Result<List<LstCoursesDto>>.Success(lstCursos);
            }
        }

    }
}
