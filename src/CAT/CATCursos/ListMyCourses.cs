/*
 * Lists the courses linked to a student through Usuarios_certificacion, each projected to
 * LstCoursesDto, and then attaches one edition summary per course. The course query runs once. The
 * edition lookups then run synchronously inside ForEach, with one database query per course.
 */
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.CAT.CATCursos
{
    public class ListMyCourses
    {
        public class Query : IRequest<Result<List<LstCoursesDto>>>
        {
            public string Student { get; set; }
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
                // Student is compared with SGPersonaId, so it must carry the person's id. A
                // student with no links gets an empty list.
                var courses = await _context.Usuarios_certificacion
                    .Where(x => x.SGPersonaId == request.Student)
                    .Select(x => new LstCoursesDto{
                        Id = x.Curso.Id,
                        AprobadoPor = x.Curso.AprobadoPor,
                        Catedratico = x.Curso.Catedratico,
                        Certificacion = x.Curso.Certificacion,
                        Descripcion = x.Curso.Descripcion,
                        FechaFin = x.Curso.FechaFin,
                        FechaInicio = x.Curso.FechaInicio,
                        Horario = x.Curso.Horario,
                        Nombre = x.Curso.Nombre,
                        is_active = x.Curso.is_active,
                        CodigoCuenta = x.Curso.CodigoCuenta
                    }).ToListAsync();

                // This runs after the course list is materialized, so x.Nombre comes from the
                // in-memory DTO and is copied into each edition as NombreCurso.
                courses.ForEach(x => {
                    // FirstOrDefault with no ordering returns an arbitrary edition of the course,
                    // or null when the course has none. CodigoCurso is filled from the edition's
                    // account code and InCourse from its is_active flag, while Competencias and
                    // Contenido are always empty.
                    x.Editions = _context.CATEdiciones
                        .Where(a => a.CATCursosId == x.Id)
                        .Select(a => new LstCourseEditions{
                            Id = a.Id,
                            InCourse = a.is_active,
                            AprobadoPor = a.AprobadoPor,
                            CATCursosId = a.CATCursosId,
                            Catedratico = a.Catedratico,
                            Certificacion = a.CATCursos.Certificacion,
                            CodigoCuenta = a.CodigoCuenta,
                            CodigoCurso = a.CodigoCuenta,
                            Competencias = string.Empty,
                            Contacto = a.CATCursos.Contacto,
                            Contenido = string.Empty,
                            QtyEnrollments = a.CupoActual,
                            NombreCurso = x.Nombre,
                            Modalidad = a.CATCursos.Modalidad,
                            ImageUrl = a.CATCursos.imageUrl,
                            Nivel = a.CATCursos.Nivel
                        }).FirstOrDefault();
                });

                // Courses are returned even when their Editions value is null.
                return Result<List<LstCoursesDto>>.Success(courses);
            }
        }

    }

}
