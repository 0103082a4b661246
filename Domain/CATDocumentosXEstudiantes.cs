/*
 * Records a document URL for a user and an edition, by plain ids with no navigations.
 */
namespace Domain
{
    public class CATDocumentosXEstudiantes
    {
        public int Id { get; set; }
        public string AppUserId { get; set; }
        public int CATEdicionesId { get; set; }
        public string UrlDoc { get; set; }
    }
}
