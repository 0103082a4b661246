/*
 * Deletes one of the signed-in user's photos by Id, as a MediatR command handler. The handler
 * loads the user with their photos and looks for the photo only in that collection. It refuses the
 * main photo and asks IFotoAccessor to remove the stored file. It then removes the Foto from both
 * the user's collection and DataContext and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Fotos
{
    public class Delete
    {
        public class Command : IRequest<Result<Unit>>
        {
            public Guid Id { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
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

            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                var user = await _context.Users.Include(p => p.Fotos)
                .FirstOrDefaultAsync(x => x.UserName == _userAccessor.GetUsername());

                if (user == null) return null;

                // Because only the user's own collection is searched, an Id that belongs to
                // another user is handled the same as a missing one.
                var foto = user.Fotos.FirstOrDefault(x => x.Id == request.Id);

                if (foto == null) return null;

                // The main photo is refused before storage is touched, so a refused delete changes
                // nothing.
                if (foto.IsMain) return Result<Unit>.Failure("No es posible borrar la foto principal");

                // Storage deletion runs before the database change. When it returns false, the row
                // is kept and the request fails.
                var result = _fotoAccessor.DeleteFoto(user.Id, foto.Url);

                if (result == false) return Result<Unit>.Failure("Error al borrar la foto en almacen");

                user.Fotos.Remove(foto);
                _context.Fotos.Remove(foto);

                var success = await _context.SaveChangesAsync() > 0;

                if (success) return Result<Unit>.Success(Unit.Value);

                return Result<Unit>.Failure("Error al borrar foto en API");


            }
        }
    }
}
