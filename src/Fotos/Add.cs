/*
 * Uploads one photo for the signed-in user and records it, as a MediatR command handler. The
 * handler loads the user with their photos by the name IUserAccessor gives. It passes the file to
 * IFotoAccessor.AddFoto and builds a Foto from the returned Id and ImageName. It marks that Foto
 * main when the user has no main photo, then saves it through DataContext.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using Domain;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Fotos
{
    public class Add
    {
        public class Command : IRequest<Result<Foto>>
        {
            public IFormFile File { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<Foto>>
        {

            private readonly DataContext _context;
            private readonly IFotoAccessor _fotoAccessor;
            private readonly IUserAccessor _userAccessor;

            public Handler(DataContext context, IFotoAccessor fotoAccessor, IUserAccessor userAccessor)
            {
                _context = context;
                _fotoAccessor = fotoAccessor;
                _userAccessor = userAccessor;
            }

            public async Task<Result<Foto>> Handle(Command request, CancellationToken cancellationToken)
            {
                // Fotos is included so that the main-photo test below sees the user's existing
                // photos.
                var user = await _context.Users.Include(p => p.Fotos)
                .FirstOrDefaultAsync(x => x.UserName == _userAccessor.GetUsername());




                if (user == null) return null;

                if (request.File == null) return null;

                // Storage happens first, and the database row is only written after this call
                // returns.
                var photoUploadResult = await _fotoAccessor.AddFoto(request.File, user.Id);

                var foto = new Foto
                {
                    Id = photoUploadResult.Id,
                    Url = photoUploadResult.ImageName,
                    AppUserId = user.Id
                };

                // Example: a user with no photos gets this one as main, and so does a user with
                // three photos that all have IsMain false. A user with one existing main photo
                // leaves it false.
                if (!user.Fotos.Any(x => x.IsMain))
                {
                    foto.IsMain = true;
                }

                _context.Fotos.Add(foto);
                user.Fotos.Add(foto);

                // SaveChangesAsync returns the number of rows written, and zero is treated as
                // failure.
                if (await _context.SaveChangesAsync() > 0)
                {
                    return Result<Foto>.Success(foto);
                }

                return Result<Foto>.Failure("Error al agregar foto");
            }
        }
    }
}
