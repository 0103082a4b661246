using System;
using System.Collections.Generic;

namespace Application.DTOs
{
    public class CourseProfessorDto
    {
        public int Id { get; set; }
        public string CodigoCurso { get; set; }
        public List<EdicionesCurso> Ediciones { get; set; }
    }

    public class EdicionesCurso
    {
        public int Id { get; set; }
        public int Numero { get; set; }
        public bool Current { get; set; }
        public DateTime StartDate { get; set; }
    }
}
