/*
 * Links a person to a course edition; DataContext marks the string Guid key as generated on add.
 */
using System.ComponentModel.DataAnnotations;

namespace Domain
{
    public class CATCatedraticos
    {
        [Key]
        public string Guid { get; set; }
        public int CATEdicionesId { get; set; }
        public CATEdiciones CATEdiciones { get; set; }
        public string SGPersonaId { get; set; }
        public SGPersona SGPersona { get; set; }
    }
}
