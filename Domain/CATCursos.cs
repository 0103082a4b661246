/*
 * A course with its descriptive texts, image and banner URLs, level and status. It belongs to a
 * required training area and an optional course type, and lists its editions through Edicion.
 * AreaFormacion and CATTiposCursos are the two lookup tables, each an Id with a name.
 */
using System.Collections.Generic;

namespace Domain
{
    public class CATCursos
    {
        public int Id { get; set; }
        public string CodigoCurso { get; set; }
        public string Nombre { get; set; }
        public string Objetivos { get; set; }
        public string Modalidad { get; set; }
        public string Contacto { get; set; }
        public string Competencias { get; set; }
        public string Perfil { get; set; }
        public string Metodologia { get; set; }
        public string Contenido { get; set; }
        public string Nivel { get; set; }
        public int Certificacion { get; set; }
        public string Phone { get; set; }
        public string imageUrl { get; set; }
        public string bannerUrl { get; set; }
        /// <summary>
        /// Nullable, so it has three states (true, false, unset), held apart from the integer
        /// Estado.
        /// </summary>
        public bool? IsActive { get; set; }
        public int Estado { get; set; }
        public int AreaFormacionId { get; set; }
        public AreaFormacion AreaFormacion { get; set; }
        /// <summary>
        /// Nullable, so a course can exist without a type.
        /// </summary>
        public int? CATTiposCursosId { get; set; }
        public CATTiposCursos CATTiposCursos { get; set; }
        public ICollection<CATEdiciones> Edicion { get; set; }
    }

    public class AreaFormacion
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
    }

    public class CATTiposCursos
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
    }
}
