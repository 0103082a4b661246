using System;

namespace Application.DTOs
{
    public class NotasEstudiante
    {
        public string id { get; set; }
        public string username { get; set; }
        public string nombre { get; set; }
        public string apellidos { get; set; }
        public string dpi { get; set; }
        public decimal califTotal { get; set; }
        public string nota { get; set; }
        public string curso { get; set; }
        public string tipoCurso { get; set; }
        public string codigoCurso { get; set; }
        public DateTime fechaIn { get; set; }
        public string institucion { get; set; }
        public string codigoInstitucional { get; set; }
        public string edicion { get; set; }
        public string cuenta { get; set; }
        public string delegacion { get; set; }
    }
}
