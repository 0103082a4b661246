/*
 * Lookup of transaction types keyed by a code that the application sets, because the database
 * generates none.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Domain
{
    public class CCTTiposDeTransaccion
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int CodigoTipoTransaccion { get; set; }
        public string Operacion { get; set; }
    }
}
