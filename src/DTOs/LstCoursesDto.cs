using System;

namespace Application.DTOs
{
    public class LstCoursesDto
    {
        public int Id { get; set; }
        public string CodigoCurso { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public string Modalidad { get; set; }
        public string Contacto { get; set; }
        public string ImageUrl { get; set; }
        public string Nivel { get; set; }
        public int Delegacion { get; set; }
        public int AreaFormacionId { get; set; }
        public string AreaFormacion { get; set; }
        public string AprobadoPor { get; set; }
        public string Catedratico { get; set; }
        public int Certificacion { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFin { get; set; }
        public string Horario { get; set; }
        public bool is_active { get; set; }
        public string CodigoCuenta { get; set; }
        /// <summary>
        /// One LstCourseEditions where a handler picks one edition of the course, or a
        /// List of LstCourseEditions where it lists them all.
        /// </summary>
        public object Editions { get; set; }
    }
}
