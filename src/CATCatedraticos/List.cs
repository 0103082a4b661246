/*
 * Searches active instructor assignments for the person whose DPI equals the CUI in the query, and
 * returns them with their total. The role whose name contains "FACILITADOR" is read first. Both
 * the count and the record query then apply the same filters: active course, active edition, a
 * user holding that role, a matching DPI and a non-null SGPersonaId.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using MediatR;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CATCatedraticos
{
    /// <summary>
    /// Each instance is one instructor row for display, and Location carries the person's
    /// CodigoPais value.
    /// </summary>
    public class CATCatedraticosLst
    {        
        public string Guid { get; set; }
        public string Curso { get; set; }
        public string FullName { get; set; }
        public string DPI { get; set; }
        public string Telephone { get; set; }
        public string Location { get; set; }        
        public string URLImage { get; set; }
    }

    /// <summary>
    /// RecordsTotal comes from a separate count over the same filters as Records.
    /// </summary>
    public class CATCatedraticosRes
    {
        public int RecordsTotal { get; set; }
        public List<CATCatedraticosLst> Records { get; set; }
    }

    public class List
    {
        public class Query:IRequest<Result<CATCatedraticosRes>>
        {
            public int Page { get; set; } = 1;
            public int Size { get; set; } = 12;
            public string CUI { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<CATCatedraticosRes>>
        {            
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<CATCatedraticosRes>> Handle(Query request,
                CancellationToken cancellationToken)
            {                
                // This takes the first role whose name contains "FACILITADOR". If several roles
                // match, which one is used depends on database order.
                var RoleProfessor = await _context.Roles.Where(x => x.Name.Contains("FACILITADOR")).FirstOrDefaultAsync();                                

                // The role test passes only when the user has a role row with that role id; with
                // no such row the compared value is null and the row is excluded. The count has no
                // paging, so RecordsTotal matches the rows returned unless data changes between
                // the two queries.
                int getCountData = await (from a in _context.CATCatedraticos
                .Where(x => x.CATEdiciones.CATCursos.IsActive == true)
                .Where(x => x.SGPersona.AppUser.UserRoles.Where(s => s.RoleId == RoleProfessor.Id).FirstOrDefault().RoleId == RoleProfessor.Id)
                .Where(x => x.CATEdiciones.is_active == true)
                .Where(x => x.SGPersona.DPI == request.CUI)
                where a.SGPersonaId != null
                select a).CountAsync();

                // Each match becomes a CATCatedraticosLst, with the course name read through the
                // edition's course.
                var getQueryData = await (from a in _context.CATCatedraticos
                .Where(x => x.CATEdiciones.CATCursos.IsActive == true)
                .Where(x => x.SGPersona.AppUser.UserRoles.Where(s => s.RoleId == RoleProfessor.Id).FirstOrDefault().RoleId == RoleProfessor.Id)
                .Where(x => x.CATEdiciones.is_active == true)
                .Where(x => x.SGPersona.DPI == request.CUI)
                where a.SGPersonaId != null
                select new CATCatedraticosLst
                {
                    Guid = a.Guid,
                    Curso = a.CATEdiciones.CATCursos.Nombre,
                    FullName = a.SGPersona.NombreCompleto,
                    DPI = a.SGPersona.DPI,
                    Telephone = a.SGPersona.Telefono,
                    Location = a.SGPersona.CodigoPais,
                    URLImage = a.SGPersona.ImageUrl
                }).ToListAsync();

                CATCatedraticosRes queryResult = new CATCatedraticosRes
                {
                    Records = getQueryData,
                    RecordsTotal = getCountData
                };

                return Result<CATCatedraticosRes>.Success(queryResult);

            }
        }
    }
}
