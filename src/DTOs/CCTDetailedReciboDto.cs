namespace Application.DTOs
{
    public class CCTDetailedReciboDto
    {
        public int Id { get; set; }
        public int numeroRecibo { get; set; }
        public string CodigoCurso { get; set; }
        public string NombreCurso { get; set; }
        public string NumeroEdicion { get; set; }
        public string Alumno { get; set; }
        public string EmisionRecibo { get; set; }
        public decimal Monto { get; set; }
    }
}
