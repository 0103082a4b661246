/*
 * A user's enrollment in a course edition, with state and active flag, institution code and name,
 * creation and enrollment dates, and the total grade as a decimal.
 */
using System;

namespace Domain
{
    public class CATInscripciones
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public AppUser AppUser { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public int Estado { get; set; }
        public bool Activo { get; set; }
        public string CodigoInstitucional { get; set; }
        public string Institucion { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime FechaInscripcion { get; set; }
        public decimal CalificacionTotal { get; set; }
    }
}
