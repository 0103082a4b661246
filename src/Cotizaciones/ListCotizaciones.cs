/*
 * Returns one page of cotizaciones, newest first, optionally filtered by substrings of Correlativo
 * and Destinatario. The handler composes an IQueryable step by step and adds each filter only when
 * its text is non-empty. It then orders by CreatedAt descending, projects to CotizacionDto and
 * pages with ToPagedListAsync, so filtering, ordering and paging all run in one database query.
 * The result is an anonymous object holding totalPages and the page's items as data, returned as a
 * successful Core.Result<object>.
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
    public class ListCotizaciones
    {
        public ListCotizaciones() { }

        /// <summary>
        /// Page and Size are passed to ToPagedListAsync exactly as received. Null or empty
        /// Correlativo and Destinatario mean no filtering on those fields.
        /// </summary>
        public class Query : IRequest<Core.Result<object>>
        {
            public int Page { get; set; }
            public int Size { get; set; }
            public string Correlativo { get; set; }
            public string Destinatario { get; set; }
        }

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

        public class Handler : IRequestHandler<Query, Core.Result<object>>
        {
            private readonly DataContext _context;
            private readonly IMapper _mapper;

            public Handler(DataContext context, IMapper mapper)
            {
                _context = context;
                _mapper = mapper;
            }

            public async Task<Core.Result<object>> Handle(Query request, CancellationToken cancellationToken)
            {
                var q = _context.Cotizaciones.AsQueryable();

                // Contains becomes a substring match in the database, so a search for "A-1"
                // matches any Correlativo holding that text anywhere. Whether letter case matters
                // depends on the database collation.
                if (!string.IsNullOrEmpty(request.Correlativo))
                {
                    q = q.Where(c => c.Correlativo.Contains(request.Correlativo));
                }

                // When both texts are given, the two filters combine with AND.
                if (!string.IsNullOrEmpty(request.Destinatario))
                {
                    q = q.Where(c => c.Destinatario.Contains(request.Destinatario));
                }

                // Ordering has to come before paging so each page is a slice of one sequence. Rows
                // with equal CreatedAt have no defined order between them.
                q = q.OrderByDescending(c => c.CreatedAt);

                // CodigoInstitucional is set to null here, as it is in GetCotizacion.
                var result = await q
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
                    .ToPagedListAsync(request.Page, request.Size, cancellationToken);

                // An anonymous object is returned, so callers see the property names totalPages
                // and data exactly as written here. result.ToList copies the page's items into a
                // plain list.
                return Core.Result<object>.Success(new
                {
                    totalPages = result.TotalPages,
                    data = result.ToList()
                });
            }
        }
    }
}
