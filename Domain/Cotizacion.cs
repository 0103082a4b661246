/*
 * A quotation letter: correlative, dependency, recipient, greeting, body and notes, signer name
 * and post, attached file, and timestamps.
 */
using System;

namespace Domain
{
    public class Cotizacion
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
        /// <summary>
        /// UpdatedAt, StartedAt and EndedAt are nullable, so only CreatedAt must be set.
        /// </summary>
        public DateTime? UpdatedAt { get; set; }
        /// <summary>
        /// Plain integer with no navigation, so no foreign key is created.
        /// </summary>
        public int Convenio { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
    }
}
