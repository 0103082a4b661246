/*
 * A user's certification request for a course, with institution code and request date, whose
 * Estado uses the nested constants.
 */
using System;

namespace Domain
{
    public class CATCertificacionSolicitud
    {
        /// <summary>
        /// States of a certification request.
        /// </summary>
        public static class Enum
        {
            public const int Pendiente = 0;
            public const int Aprobada = 1;
        }

        public int Id { get; set; }
        public string AppUserId { get; set; }
        public AppUser AppUser { get; set; }
        public int CATCursosId { get; set; }
        public CATCursos CATCursos { get; set; }
        public string CodigoInstitucional { get; set; }
        public DateTime FechaSolicitud { get; set; }
        /// <summary>
        /// Expected to hold one of the Enum constants, Pendiente (0) or Aprobada (1); the int type
        /// accepts any other value too.
        /// </summary>
        public int Estado { get; set; }
    }
}
