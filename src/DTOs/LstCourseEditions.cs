using System;

namespace Application.DTOs
{
    public class LstCourseEditions
    {
        public int Id { get; set; }
        public int NumeroEdicion { get; set; }
        public string CodigoCuenta { get; set; }
        public DateTime FechaDeInicioInscripcion { get; set; }
        public DateTime FechaDeFinalizacionInscripcion { get; set; }
        public DateTime FechaDeInicioDuracion { get; set; }
        public DateTime FechaDeFinalizacionDuracion { get; set; }
        public int LimiteCupo { get; set; }
        public int CupoActual { get; set; }
        public bool EdicionEspecial { get; set; }
        public bool PreInscripcion { get; set; }
        public string AprobadoPor { get; set; }
        public int CATCursosId { get; set; }
        public int Year { get; set; }
        public bool is_active { get; set; }
        public int QtyEnrollments { get; set; }
        public bool InCourse { get; set; }
        public string Catedratico { get; set; }
        public int Certificacion { get; set; }
        public string CodigoCurso { get; set; }
        public string NombreCurso { get; set; }
        public string Competencias { get; set; }
        public string Contenido { get; set; }
        public string Contacto { get; set; }
        public string Modalidad { get; set; }
        public string ImageUrl { get; set; }
        public string Nivel { get; set; }
        public int CourseId { get; set; }
        public string CourseCode { get; set; }
        public string Name { get; set; }
        public string ImageName { get; set; }
        public string BannerUrl { get; set; }
        public string Objectives { get; set; }
        public int AreaId { get; set; }
        public string AreaName { get; set; }
        public string Cod_curso { get; set; }
    }
}
