/*
 * One course row of a student's grade report: ids and code of the edition, course name, total,
 * activity and certification grades as text, certification value, institution code, whether
 * certification was requested and a document URL.
 */
namespace Application.CATCurso
{
    /// <summary>
    /// One course of the student's grade report.
    /// </summary>
    public class GradesJson
    {
        public int Id { get; set; }
        public int EdicionId { get; set; }
        public string CodigoEdicion { get; set; }
        public string Nombre { get; set; }
        public string Nota { get; set; }
        public string NotaActividades { get; set; }
        public string NotaCertificacion { get; set; }
        public int Certificacion { get; set; }
        public string CodigoInstitucional { get; set; }
        public bool Solicitado { get; set; }
        public string urlDoc { get; set; }
    }
}
