/*
 * A client account with opening and current balances, last movement date, credit limit and term in
 * days.
 */
using System;

namespace Domain
{
    public class CCTCuenta
    {
        /// <summary>
        /// There is no Id property; DataContext makes IdCliente plus Cuenta the key.
        /// </summary>
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public int CodigoTipoCuenta { get; set; }
        public string IdTipoDeCuenta { get; set; }
        public DateTime FechaApertura { get; set; }
        public decimal SaldoInicial { get; set; }
        public decimal SaldoActual { get; set; }
        public DateTime FechaUltimoMovimiento { get; set; }
        public string Descripcion { get; set; }
        public decimal LimiteDeCredito { get; set; }
        public int diasPlazo { get; set; }
    }
}
