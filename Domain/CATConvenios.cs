/*
 * An agreement between an entity and a course edition, with amount, discount, participant count
 * and payment and certification flags, optionally tied to a request record. The file also declares
 * the two small entities it points to: the request, which has only an Id, and the entity, keyed by
 * its string IdEntidad.
 */
using System;

namespace Domain
{
    public class CATConvenios
    {
        public int Id { get; set; }
        public DateTime Fecha { get; set; }
        public string CodigoInstitucional { get; set; }
        public string SGTEntidadIdEntidad { get; set; }
        public SGTEntidad SGTEntidad { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        /// <summary>
        /// Nullable, so an agreement can be stored with no request behind it.
        /// </summary>
        public int? CATSolicitudConveniosId { get; set; }
        public CATSolicitudConvenios CATSolicitudConvenios { get; set; }
        public decimal Monto { get; set; }
        public decimal Descuento { get; set; }
        public int Participantes { get; set; }
        public int PagoExoneracion { get; set; }
        public bool Certificacion { get; set; }
        public bool Pagado { get; set; }
        public string DocumentoContable { get; set; }
        public int EstadoConvenio { get; set; }
    }

    public class CATSolicitudConvenios
    {
        public int Id { get; set; }
    }

    public class SGTEntidad
    {
        [System.ComponentModel.DataAnnotations.Key]
        public string IdEntidad { get; set; }
        public string Entidad { get; set; }
    }
}
