/*
 * Sets the amount an edition charges for one transaction type code.
 */
namespace Domain
{
    public class CCTPlanCuotas
    {
        public int Id { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public int CodigoTipoTransaccion { get; set; }
        public decimal Monto { get; set; }
    }
}
