using Microsoft.AspNetCore.Http;

namespace Application.DTOs
{
    public class CursosDto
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
        public int AreaFormacionId { get; set; }
        public IFormFile image { get; set; }
        public IFormFile banner { get; set; }
    }
}
