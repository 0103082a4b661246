/*
 * A diploma record, stored in DataContext as the Diplomas_back set: holder DPI, name and email,
 * course code and name, grade, hours, payment type and status, QR and file links, and several
 * status fields.
 */
namespace Domain
{
    public class Degree
    {
        public int Id { get; set; }
        public string Dpi { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Kept as a string, not a DateTime, so DataContext's timestamp column convention does not
        /// apply to it.
        /// </summary>
        public string Date { get; set; }
        public string Codigo { get; set; }
        public string NameCur { get; set; }
        public int Nota { get; set; }
        public string Cuc { get; set; }
        public string Acta { get; set; }
        public string Link_qr { get; set; }
        public string Diploma { get; set; }
        public string Duracion { get; set; }
        public int Horas { get; set; }
        public string Mail { get; set; }
        /// <summary>
        /// Stored as text, as are most fields here except the integer grade, hours, payment and
        /// state fields.
        /// </summary>
        public string Dip_registro { get; set; }
        public int Tipo_pago { get; set; }
        public int Status_pago { get; set; }
        public string Portafolio { get; set; }
        public string Obser { get; set; }
        public string Tipo { get; set; }
        public string Cod_generar { get; set; }
        public int Estado { get; set; }
        public string Link_archivo { get; set; }
        public int Ver { get; set; }
        public string Statuss { get; set; }
        public int Imp { get; set; }
        public int Age { get; set; }
    }
}
