/*
 * Pairs a photo Id with the name of its stored image.
 */
using System;

namespace Application.Fotos
{
    public class FotoUploadResult
    {
        public Guid Id { get; set; }

        public string ImageName { get; set; }
    }
}
