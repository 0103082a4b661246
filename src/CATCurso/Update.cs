/*
 * Applies an edited course from a CursosDto to the stored course. Handler loads the course by id
 * and returns a failure if it is missing. Otherwise it overwrites the text fields and area,
 * uploads the image and banner through the photo accessor, then saves and maps the entity back for
 * the response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.Fotos;
using Application.Interfaces;
using AutoMapper;
using Domain;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATCurso
{
    public class Update
    {
        public class Command : IRequest<Result<CATCursos>>
        {
            public CursosDto cursos { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<CATCursos>>
        {
            private readonly DataContext _context;
            private readonly IFotoAccessor _fotoAccessor;
            private readonly IMapper _mapper;

            public Handler(IFotoAccessor fotoAccessor, DataContext context, IMapper mapper)
            {
                _fotoAccessor = fotoAccessor;
                _context = context;
                _mapper = mapper;

            }

            public async Task<Result<CATCursos>> Handle(Command request, CancellationToken cancellationToken)
            {
                // request.cursos must be non-null; its Id selects the row to change.
                var checkCourse = await _context.CATCursos
                    .Where(x => x.Id == request.cursos.Id).FirstOrDefaultAsync();

                if (checkCourse == null)
                {
                    return Result<CATCursos>.Failure("Informacion no encontrada");
                }

                // Every listed field is replaced, so a null or empty DTO value overwrites what was
                // stored.
                checkCourse.CodigoCurso = request.cursos.CodigoCurso;
                checkCourse.Nombre = request.cursos.Nombre;
                checkCourse.Objetivos = request.cursos.Objetivos;
                checkCourse.Modalidad = request.cursos.Modalidad;
                checkCourse.Contacto = request.cursos.Contacto;
                checkCourse.Competencias = request.cursos.Competencias;
                checkCourse.Perfil = request.cursos.Perfil;
                checkCourse.Metodologia = request.cursos.Metodologia;
                checkCourse.Contenido = request.cursos.Contenido;
                checkCourse.Nivel = request.cursos.Nivel;
                checkCourse.Certificacion = request.cursos.Certificacion;
                checkCourse.Phone = request.cursos.Phone;
                checkCourse.AreaFormacionId = request.cursos.AreaFormacionId;

                // The uploads run after CodigoCurso is reassigned, so both files are passed the
                // new code. A null upload result keeps the existing URL.
                FotoUploadResult imageCourse = await _fotoAccessor.AddPhoto(request.cursos.image, checkCourse.CodigoCurso, true);

                FotoUploadResult banner = await _fotoAccessor.AddPhoto(request.cursos.banner, checkCourse.CodigoCurso, false);

                if (imageCourse != null)
                {
                    checkCourse.imageUrl = imageCourse.ImageName;
                }

                if (banner != null)
                {
                    checkCourse.bannerUrl = banner.ImageName;
                }

                // Success is returned whatever SaveChangesAsync reports, including zero changed
                // rows. The mapper maps the tracked entity to the returned CATCursos.
                await _context.SaveChangesAsync();
                return Result<CATCursos>.Success(_mapper.Map<CATCursos>(checkCourse));
            }
        }
    }
}
