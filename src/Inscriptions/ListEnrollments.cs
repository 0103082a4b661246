/*
 * Returns a filtered, paged list of enrollments. The handler projects each inscription into
 * EnrollmentDto, filling student data, a derived status and the matching account's balance through
 * correlated subqueries. It then filters on the projected fields, sorts by enrollment date with
 * the newest first, and pages the result. Every filter is optional and they are combined with AND;
 * a null or empty value leaves that filter off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.Inscriptions
{
    public class ListEnrollments
    {
        public class Query : IRequest<Result<PaginationDto<EnrollmentDto>>> 
        { 
            public string DPI { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// CourseId is matched against EditionId, the inscription's edition, not against a
            /// course id.
            /// </summary>
            public int? CourseId { get; set; }
            public string CourseCode { get; set; }
            public string CourseName { get; set; }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string InstitutionalCode { get; set; }
            /// <summary>
            /// Page and Size are passed to ToPagedListAsync; the defaults give the first ten rows.
            /// </summary>
            public int Page { get; set; } = 1;
            public int Size { get; set; } = 10;
        }

        public class EnrollmentDto
        {
            public int Id { get; set; }
            public string StudentDPI { get; set; }
            public string StudentName { get; set; }
            public string CourseName { get; set; }
            public string CourseCode { get; set; }
            public int EditionId { get; set; }
            public string EditionName { get; set; }
            public DateTime EnrollmentDate { get; set; }
            /// <summary>
            /// Precedence works as follows. A course or edition whose Estado is not 1 gives 5
            /// regardless of the inscription; otherwise an active inscription gives 0; otherwise an
            /// edition whose FechaFin has passed gives 4; anything else gives 1. Example: inactive,
            /// FechaFin yesterday, both Estado 1 gives 4. StatusText follows the same order, and
            /// only 0, 1, 4 and 5 are produced.
            /// </summary>
            public int Status { get; set; }
            public string StatusText { get; set; }
            public string InstitutionalCode { get; set; }
            public string Institution { get; set; }
            /// <summary>
            /// Holds the SaldoActual of the first account for this student whose Cuenta equals the
            /// edition's CodigoCuenta.
            /// </summary>
            public decimal Balance { get; set; }
            public string AccountNumber { get; set; }
            /// <summary>
            /// Mirrors the inscription's Activo flag, which SyncMoodleEnrollment sets after lifting
            /// the Moodle suspension.
            /// </summary>
            public bool MoodleActive { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<PaginationDto<EnrollmentDto>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<PaginationDto<EnrollmentDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                // The filter runs after Select, so it tests DTO fields, including those computed
                // from SGPersona. Name, course and institution text is lowercased on both sides to
                // match without case, while DPI and institutional code use plain Contains.
                // InstitutionalCode also matches the institution name, and CourseName also matches
                // the edition name. The date bounds compare only the date part and are inclusive,
                // so equal StartDate and EndDate keep that day's enrollments.
                var pagedList = await _context.CATInscripciones
                    .Include(x => x.CATEdiciones)
                        .ThenInclude(e => e.CATCursos)
                    .Select(x => new EnrollmentDto
                    {
                        Id = x.Id,
                        StudentDPI = _context.SGPersona.Where(p => p.AppUserId == x.AppUserId).Select(p => p.DPI).FirstOrDefault(),
                        StudentName = _context.SGPersona.Where(p => p.AppUserId == x.AppUserId).Select(p => p.Nombres + " " + p.Apellidos).FirstOrDefault(),
                        CourseName = x.CATEdiciones.CATCursos.Nombre,
                        CourseCode = x.CATEdiciones.CATCursos.CodigoCurso,
                        EditionId = x.CATEdicionesId,
                        EditionName = x.CATEdiciones.Nombre,
                        EnrollmentDate = x.FechaInscripcion,
                        Status = (x.CATEdiciones.CATCursos.Estado != 1 || x.CATEdiciones.Estado != 1) ? 5 : x.Activo ? 0 : (x.CATEdiciones.FechaFin.HasValue && x.CATEdiciones.FechaFin.Value < DateTime.Now) ? 4 : 1, // 0: Activo, 1: Inactivo, 2: Vencido por Saldo, 3: Espera, 4: Vencido por Tiempo, 5: Suspendido
                        StatusText = (x.CATEdiciones.CATCursos.Estado != 1 || x.CATEdiciones.Estado != 1) ? "Suspendido por Curso" : x.Activo ? "Activo" : (x.CATEdiciones.FechaFin.HasValue && x.CATEdiciones.FechaFin.Value < DateTime.Now) ? "Vencido (Tiempo)" : "Espera/Deshabilitado",
                        InstitutionalCode = x.CodigoInstitucional,
                        Institution = x.Institucion,
                        Balance = _context.CCTCuenta
                            .Where(c => c.IdCliente == x.AppUserId && c.Cuenta == x.CATEdiciones.CodigoCuenta)
                            .Select(c => c.SaldoActual)
                            .FirstOrDefault(),
                        AccountNumber = x.CATEdiciones.CodigoCuenta,
                        MoodleActive = x.Activo
                    })
                    .Where(x =>
                        (string.IsNullOrEmpty(request.DPI) || (x.StudentDPI != null && x.StudentDPI.Contains(request.DPI))) &&
                        (string.IsNullOrEmpty(request.Name) || (x.StudentName != null && x.StudentName.ToLower().Contains(request.Name.ToLower()))) &&
                        (string.IsNullOrEmpty(request.InstitutionalCode) || (x.InstitutionalCode != null && x.InstitutionalCode.Contains(request.InstitutionalCode)) || (x.Institution != null && x.Institution.ToLower().Contains(request.InstitutionalCode.ToLower()))) &&
                        (!request.CourseId.HasValue || x.EditionId == request.CourseId.Value) &&
                        (string.IsNullOrEmpty(request.CourseName) || (x.CourseName != null && x.CourseName.ToLower().Contains(request.CourseName.ToLower())) || (x.EditionName != null && x.EditionName.ToLower().Contains(request.CourseName.ToLower()))) &&
                        (string.IsNullOrEmpty(request.CourseCode) || (x.CourseCode != null && x.CourseCode.ToLower().Contains(request.CourseCode.ToLower()))) &&
                        (!request.StartDate.HasValue || x.EnrollmentDate.Date >= request.StartDate.Value.Date) &&
                        (!request.EndDate.HasValue || x.EnrollmentDate.Date <= request.EndDate.Value.Date)
                    )
                    .OrderByDescending(x => x.EnrollmentDate)
                    .ToPagedListAsync(request.Page, request.Size);

                // The paging metadata is copied into an anonymous object for PaginationDto.Pages.
                var pages = new
                {
                    CurrentPage = pagedList.CurrentPage,
                    TotalPages = pagedList.TotalPages,
                    PageSize = pagedList.PageSize,
                    TotalCount = pagedList.TotalCount
                };

                var response = new PaginationDto<EnrollmentDto>
                {
                    List = pagedList,
                    Pages = pages
                };

                return Result<PaginationDto<EnrollmentDto>>.Success(response);
            }
        }
    }
}
