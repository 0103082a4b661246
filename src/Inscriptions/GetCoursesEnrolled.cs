/*
 * Returns the courses of the current user's inscriptions, sorted by course Id. It loads the
 * inscriptions for the user id given by SetOperaciones.userHasActiveSession, then for each one
 * loads the edition and that edition's course. One course is added per inscription, and
 * inscriptions of every Estado count.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using Application.Operaciones;
using AutoMapper;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System.Collections.Generic;

namespace Application.Inscriptions
{
    public class GetCoursesEnrolled
    {
        public class Command : IRequest<Result<List<CATCursos>>>
        {
        }

        public class Handler : IRequestHandler<Command, Result<List<CATCursos>>>
        {
            private readonly DataContext _context;
            private readonly IUserAccessor _userAccessor;
            private readonly IMapper _mapper;

            public Handler(IUserAccessor userAccessor, DataContext context, IMapper mapper)
            {
                _userAccessor = userAccessor;
                _context = context;
                _mapper = mapper;
            }

            public async Task<Result<List<CATCursos>>> Handle(Command request, CancellationToken cancellationToken)
            {
                var operaciones = new SetOperaciones(_context, _userAccessor);
                // When userHasActiveSession returns null, the filter compares AppUserId with the
                // literal text "null" instead of a user id.
                var inscriptions = await _context.CATInscripciones
                    .Where(x => x.AppUserId == (operaciones.userHasActiveSession() != null
                        ? operaciones.userHasActiveSession().Id
                        : "null" )).ToListAsync();
                List<CATCursos> courses = new List<CATCursos>();
                var course = new CATCursos();
                var edition = new CATEdiciones();
                // Having no inscriptions is a Failure rather than an empty success list.
                if (inscriptions.Count() == 0)
                {
                    return Result<List<CATCursos>>.Failure("No se encontrar cursos en donde el estudiante este inscrito");
                }

                foreach (var item in inscriptions)
                {
                    // One pair of queries runs per enrolment; if the edition is missing, edition
                    // is null and reading CATCursosId throws.
                    edition = await _context.CATEdiciones.Where(x => x.Id == item.CATEdicionesId)
                        .FirstOrDefaultAsync();
                    
                    course = await _context.CATCursos.Where(x => x.Id == edition.CATCursosId)
                        .FirstOrDefaultAsync();
                    
                    // Courses aren't de-duplicated, so two editions of the same course add it
                    // twice, and a missing course adds null.
                    courses.Add(course);
                }

                // The result follows course Id, not the order of the inscriptions.
                courses = courses.OrderBy(x => x.Id).ToList();
                return Result<List<CATCursos>>.Success(courses);
            }
        }
    }
}
