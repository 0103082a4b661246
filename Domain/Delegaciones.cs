/*
 * Two lookup tables, of delegations and of sede names, each an Id with a name.
 */
namespace Domain
{
    public class CATDelegacion
    {
        public int Id { get; set; }
        public string Delegacion { get; set; }
    }

    public class SGDelegacion
    {
        public int Id { get; set; }
        public string NombreSede { get; set; }
    }
}
