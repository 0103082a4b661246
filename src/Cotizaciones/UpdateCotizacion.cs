/*
 * Applies a partial update to one stored cotizacion found by Id. The handler loads the tracked
 * entity and overwrites each text field only when the command supplies a non-null value. It always
 * overwrites Convenio and UpdatedAt, and sets StartedAt and EndedAt only when they have values. It
 * then saves and maps the outcome to a Core.Result, returning a failure both when the row is
 * missing and when nothing was written.
 */
using MediatR;
using Persistence;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Domain;

namespace Application.Cotizaciones
{

    public class UpdateCotizacion
    {
        public UpdateCotizacion() { }

        /// <summary>
        /// A null string or date keeps the stored value, so this command cannot clear a field to
        /// null.
        /// </summary>
        public class Command : IRequest<Core.Result<Unit>>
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
            public int Convenio { get; set; }
            public DateTime? StartedAt { get; set; }
            public DateTime? EndedAt { get; set; }
        }

        public class Handler : IRequestHandler<Command, Core.Result<Unit>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Core.Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                // The entity is loaded with tracking, so SaveChangesAsync detects the assignments
                // below without an explicit Update call.
                var cotizacion = await _context.Cotizaciones
                    .FirstOrDefaultAsync(c => c.Id == request.Id, cancellationToken);

                if (cotizacion == null)
                {
                    return Core.Result<Unit>.Failure("Cotización no encontrada");
                }

                // An empty string is not null, so it does replace the stored text.
                cotizacion.Correlativo = request.Correlativo ?? cotizacion.Correlativo;
                cotizacion.Dependencia = request.Dependencia ?? cotizacion.Dependencia;
                cotizacion.Destinatario = request.Destinatario ?? cotizacion.Destinatario;
                cotizacion.Saludo = request.Saludo ?? cotizacion.Saludo;
                cotizacion.Descripcion = request.Descripcion ?? cotizacion.Descripcion;
                cotizacion.Notas = request.Notas ?? cotizacion.Notas;
                cotizacion.Nombre = request.Nombre ?? cotizacion.Nombre;
                cotizacion.Puesto = request.Puesto ?? cotizacion.Puesto;
                cotizacion.Archivo = request.Archivo ?? cotizacion.Archivo;
                // Convenio is a plain int with no null case, so it is always written. Example: a
                // stored 5 and a command that leaves Convenio unset becomes 0 after the save.
                cotizacion.Convenio = request.Convenio;
                // Because UpdatedAt gets the server's local time on each call, the save below
                // normally has a row to write even when every other field is unchanged.
                cotizacion.UpdatedAt = DateTime.Now;

                if (request.StartedAt.HasValue)
                {
                    cotizacion.StartedAt = request.StartedAt.Value;
                }

                if (request.EndedAt.HasValue)
                {
                    cotizacion.EndedAt = request.EndedAt.Value;
                }

                // SaveChangesAsync returns the number of rows written, and zero becomes a failure
                // result. A database error is thrown as an exception rather than returned.
                var success = await _context.SaveChangesAsync(cancellationToken) > 0;

                if (!success)
                    return Core.Result<Unit>.Failure("Error al actualizar la cotización");

                return Core.Result<Unit>.Success(Unit.Value);
            }
        }
    }
}
