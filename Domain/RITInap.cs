/*
 * A payment slip: agency, date, slip number, training code, the student's NIT, DPI and full name,
 * amount, cash and cheque values with a total, and a log text with an error flag. DataContext
 * exposes it as the RIBTInap set.
 */
using System;

namespace Domain
{
    public class RITInap
    {
        public int Id { get; set; }
        public string Descripcion { get; set; }
        public string Agencia { get; set; }
        public DateTime Fecha { get; set; }
        public string Boleta { get; set; }
        public string CodigoCapacitacion { get; set; }
        public string NitEstudiante { get; set; }
        public string DpiEstudiante { get; set; }
        public decimal Monto { get; set; }
        public string NombreCompleto { get; set; }
        public string RecElectronico { get; set; }
        public decimal Efectivo { get; set; }
        public string ChequesPropios { get; set; }
        public string ChequesLocales { get; set; }
        public decimal Total { get; set; }
        public string Log { get; set; }
        public bool Error { get; set; }
    }
}
