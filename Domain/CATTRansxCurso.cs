/*
 * Pairs a bank code with a transaction type id held as a plain integer.
 */
namespace Domain
{
    public class CATTRansxCurso
    {
        public int Id { get; set; }
        public string CodigoBancario { get; set; }
        public int CCTTiposDeTransaccionId { get; set; }
    }
}
