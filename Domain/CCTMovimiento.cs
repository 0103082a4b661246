/*
 * One transaction on a client account: type, number, date and value, who registered it and when,
 * an optional cancellation user and date, and payment details.
 */
using System;

namespace Domain
{
    public class CCTMovimiento
    {
        /// <summary>
        /// DataContext keys it by client, account, type code and transaction number together.
        /// </summary>
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public string NumeroTransaccion { get; set; }
        public DateTime Fecha { get; set; }
        public decimal Valor { get; set; }
        public string EstatusMovimiento { get; set; }
        public string UsuarioRegistro { get; set; }
        public DateTime FechaRegistro { get; set; }
        public string UsuarioAnulo { get; set; }
        /// <summary>
        /// Nullable, so it stays empty until a cancellation is recorded.
        /// </summary>
        public DateTime? FechaAnulado { get; set; }
        public int NumeroDeDocumentoContable { get; set; }
        public int TipoPago { get; set; }
        public bool Pagado { get; set; }
        public string Justificacion { get; set; }
    }
}
