using System.Threading.Tasks;
using Application.Fotos;
using Microsoft.AspNetCore.Http;

namespace Application.Interfaces
{
    public interface IFotoAccessor
    {
        /// <summary>
        /// Stores a user's photo.
        /// </summary>
        Task<FotoUploadResult> AddFoto(IFormFile file, string userId);

        /// <summary>
        /// Deletes a stored photo of the user; false when it could not be deleted.
        /// </summary>
        bool DeleteFoto(string userId, string url);

        /// <summary>
        /// Stores a course's image (isImage true) or banner; null when no file is given.
        /// </summary>
        Task<FotoUploadResult> AddPhoto(IFormFile file, string codigoCurso, bool isImage);
    }
}
