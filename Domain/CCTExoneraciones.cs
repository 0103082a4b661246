/*
 * Holds, per user and edition, a state, an integer Transacciones and a requested percentage; the
 * second class keeps Transacciones as a string.
 */
namespace Domain
{
    public class CCTExoneraciones
    {
        public int Id { get; set; }
        public string UserAlumnoId { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public int Estado { get; set; }
        public int Transacciones { get; set; }
        public decimal porcentaje_de_solicitud { get; set; }
    }

    public class CCTExoneracionesTransXCursos
    {
        public int Id { get; set; }
        public string Transacciones { get; set; }
    }
}
