/*
 * Loads one cotizacion by its numeric Id and returns it as a flat CotizacionDto wrapped in a
 * Core.Result. The handler projects straight from the Cotizaciones set, so only the DTO's columns
 * are read and no entity is tracked. A missing row is turned into a failure result with a message
 * rather than an exception.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Cotizaciones
{
    public class GetCotizacion
    {
        public GetCotizacion() { }

        public class Query : IRequest<Core.Result<CotizacionDto>>
        {
            public int Id { get; set; }
        }

        /// <summary>
        /// Mirrors the stored columns plus CodigoInstitucional, which this handler always sets to
        /// null. It is declared separately from the same-named DTO in ListCotizaciones, so a change
        /// to one does not reach the other.
        /// </summary>
        public class CotizacionDto
        {
            public int Id { get; set; }
            public string Correlativo { get; set; }
            public string Dependencia { get; set; }
            public string Destinatario { get; set; }
            public string Saludo { get; set; }
            public string Descripcion { get; set; }
            public string Notas { get; set; }
            public string Nombre { get; set; }
            public string Puesto { get; set; }
            public string Archivo { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime? UpdatedAt { get; set; }
            public int Convenio { get; set; }
            public string CodigoInstitucional { get; set; }
            public DateTime? EndedAt { get; set; }
            public DateTime? StartedAt { get; set; }
        }

        public class Handler : IRequestHandler<Query, Core.Result<CotizacionDto>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Core.Result<CotizacionDto>> Handle(Query request, CancellationToken cancellationToken)
            {
                // The Where clause and FirstOrDefaultAsync yield at most one DTO, built in the
                // database query itself. No ordering is applied, so if several rows shared an Id,
                // the first one the database returned would be used.
                var cotizacion = await _context.Cotizaciones
                    .Where(c => c.Id == request.Id)
                    .Select(c => new CotizacionDto
                    {
                        Id = c.Id,
                        Correlativo = c.Correlativo,
                        Dependencia = c.Dependencia,
                        Destinatario = c.Destinatario,
                        Saludo = c.Saludo,
                        Descripcion = c.Descripcion,
                        Notas = c.Notas,
                        Nombre = c.Nombre,
                        Puesto = c.Puesto,
                        Archivo = c.Archivo,
                        CreatedAt = c.CreatedAt,
                        UpdatedAt = c.UpdatedAt,
                        Convenio = c.Convenio,
                        CodigoInstitucional = null,
                        EndedAt = c.EndedAt,
                        StartedAt = c.StartedAt
                    })
                    .FirstOrDefaultAsync(cancellationToken);

                // Null means no row has the requested Id; the caller gets a failure carrying this
                // message instead of an exception.
                if (cotizacion == null)
                {
                    return Core.Result<CotizacionDto>.Failure("Cotización no encontrada");
                }

                return Core.Result<CotizacionDto>.Success(cotizacion);
            }
        }
    }
}
