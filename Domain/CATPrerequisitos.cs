/*
 * Records that an edition's course requires another course, naming both by account code and name
 * as plain text rather than by foreign keys.
 */
using System;

namespace Domain
{
    public class CATPrerequisitos
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public string CodigoCuentaEdicion { get; set; }
        public string NombreCurso { get; set; }
        public string PrerequisitoCodigoCuenta { get; set; }
        public string NombrePrerequisito { get; set; }
        public DateTime FechaCreacion { get; set; }
    }
}
