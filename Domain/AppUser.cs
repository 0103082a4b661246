/*
 * Extends the Identity user with a display name, DPI and name fields, and holds the user's photos
 * and role links.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Identity;

namespace Domain
{
    public class AppUser : IdentityUser
    {
        public string DisplayName { get; set; }
        public string DPI { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new user has no photos instead of a null collection.
        /// </summary>
        public ICollection<Foto> Fotos { get; set; } = new List<Foto>();
        /// <summary>
        /// DataContext ties these to the Identity user-role table through a required UserId.
        /// </summary>
        public ICollection<IdentityUserRole<string>> UserRoles { get; set; }
    }
}
