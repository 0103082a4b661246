/*
 * Enrolls a person, by SGPersonaId, in a certification course; the course holds schedule, teacher,
 * approver, account code, optional dates and an active flag.
 */
using System;

namespace Domain
{
    public class Usuarios_certificacion
    {
        public int Id { get; set; }
        public string SGPersonaId { get; set; }
        /// <summary>
        /// The foreign key for Curso by EF Core's navigation-name-plus-Id convention.
        /// </summary>
        public int CursoId { get; set; }
        public Cursos_certificacion Curso { get; set; }
    }

    public class Cursos_certificacion
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public string Horario { get; set; }
        public string Catedratico { get; set; }
        public string AprobadoPor { get; set; }
        public int Certificacion { get; set; }
        public string CodigoCuenta { get; set; }
        /// <summary>
        /// Both dates are nullable, so a course can be stored without them.
        /// </summary>
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFin { get; set; }
        public bool is_active { get; set; }
    }
}
