/*
 * A user's uploaded image with URL, main flag and owner id, keyed by a Guid.
 */
using System;

namespace Domain
{
    public class Foto
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
        public bool IsMain { get; set; }
        public string AppUserId { get; set; }
    }
}
