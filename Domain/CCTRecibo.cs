/*
 * A receipt for a client account with issue date, amount, state and QR code text.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Domain
{
    public class CCTRecibo
    {
        /// <summary>
        /// Marked explicitly because Id_Recibo matches neither the Id nor the CCTReciboId key
        /// convention.
        /// </summary>
        [Key]
        public int Id_Recibo { get; set; }
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public DateTime FechaEmision { get; set; }
        public decimal Monto { get; set; }
        public int Estado { get; set; }
        public string CodigoQR { get; set; }
    }
}
