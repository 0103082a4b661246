/*
 * Assembles a detailed receipt view from three lookups in sequence: the receipt by id, then the
 * enrollment whose course edition uses the receipt's account code for the same client, then that
 * client's person record. Fields from all three are merged into one DTO, and each missing step
 * ends with its own Failure message.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using AutoMapper;
using Domain;
using MediatR;
using Persistence;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Application.DTOs;

namespace Application.CCTRecibos
{
    public class DetailsQR
    {
        public class Query : IRequest<Result<CCTDetailedReciboDto>>
        {
            public int id { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<CCTDetailedReciboDto>>
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<CCTDetailedReciboDto>> Handle(Query request, CancellationToken cancellationToken)
            {
                var recibo = await _context.CCTRecibo.Where(x => x.Id_Recibo == request.id).FirstOrDefaultAsync();

                if (recibo == null)
                {
                    return Result<CCTDetailedReciboDto>.Failure("Recibo no encontrado");
                }

                // The edition must be loaded together with its course because the DTO reads course
                // code, course name and edition number from it; when several enrollments match,
                // only the first is used.
                var inscripciones = await _context.CATInscripciones
                .Include(x => x.CATEdiciones.CATCursos)
                .Include(x => x.AppUser)
                .Where(x => x.CATEdiciones.CodigoCuenta == recibo.Cuenta && x.AppUserId == recibo.IdCliente)
                .FirstOrDefaultAsync();

                if (inscripciones == null)
                {
                    return Result<CCTDetailedReciboDto>.Failure("No se encontro informacion para ser mostrada");
                }

                // The student is found by AppUserId rather than by primary key, taking the first
                // match.
                var student = await _context.SGPersona.Where(x => x.AppUserId == inscripciones.AppUserId).FirstOrDefaultAsync();
                if (student == null)
                {
                    return Result<CCTDetailedReciboDto>.Failure("Informacion de estudiante no encontrada");
                }

                // The date uses month first, then day, then a four-digit year, all zero-padded;
                // the "/" in the pattern becomes the current culture's date separator.
                return Result<CCTDetailedReciboDto>.Success(new CCTDetailedReciboDto{
                    Id = recibo.Id_Recibo,
                    CodigoCurso = inscripciones.CATEdiciones.CATCursos.CodigoCurso,
                    NombreCurso = inscripciones.CATEdiciones.CATCursos.Nombre,
                    Alumno = string.Format("{0} {1}", student.Nombres, student.Apellidos),
                    EmisionRecibo = recibo.FechaEmision.ToString("MM/dd/yyyy"),
                    NumeroEdicion = inscripciones.CATEdiciones.NumeroEdicion.ToString(),
                    Monto = recibo.Monto,
                    numeroRecibo = recibo.Id_Recibo
                });
            }
        }
    }
}
