namespace Application.DTOs
{
    /// <summary>
    /// A card payment to an account: the account, the amount and the card's data.
    /// </summary>
    public class DtoCCTRecibos
    {
        public string IdCliente { get; set; }
        public string Cuenta { get; set; }
        public decimal Monto { get; set; }
        public int Estado { get; set; }
        public string CodigoQR { get; set; }
        public string NumeroTargeta { get; set; }
        public string CCV { get; set; }
        public string MesCC { get; set; }
        public string AñoCC { get; set; }
        public string NombreTarjeta { get; set; }
        public string ApellidoTarjeta { get; set; }
        public string DeviceFingerPrintID { get; set; }
    }
}
