/*
 * Lists, one page at a time, the enrollments of one institution whose Estado is neither Aprobado
 * nor Reprobado. Each enrollment is joined to the person's data and to the account opened for that
 * edition, and carries a pass or fail label computed from its total grade.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.Interfaces;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using static Application.Toolbox.ToolBoxEnums;

namespace Application.CAT_Convenios
{
    public class ListEnrollByEntity
    {
        public ListEnrollByEntity()
        {
        }
        public class Query : IRequest<Result<PaginationDto<NotasEstudiante>>>
        {
            /// <summary>
            /// Id is matched as text against the enrollment's Institucion; Page and Size default to
            /// 1 and 15.
            /// </summary>
            public int Id { get; set; }
            public int Page { get; set; } = 1;
            public int Size { get; set; } = 15;
        }

        public class Handler : IRequestHandler<Query, Result<PaginationDto<NotasEstudiante>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                this._context = context;
            }
            public async Task<Result<PaginationDto<NotasEstudiante>>> Handle(Query request, CancellationToken cancellationToken)
            {
                int attended = (int)InscripcionesEnum.Aprobado;
                int failed = (int)InscripcionesEnum.Reprobado;
                // Evaluates to 60, the total grade needed for the label "Aprobado"; e.g. a total
                // of 60 is labelled Aprobado and 59.9 Reprobado.
                decimal qualificationToPass = (60m / 100) * 100;
                // An account joins only when its Cuenta equals the edition's CodigoCuenta and its
                // CodigoTipoCuenta equals the course Id; a person with several matching accounts
                // yields one row per account. Institucion is compared as text, so Id 7 matches
                // "7".
                var filteredRecordsList = await
                (
                    from result in _context.CATInscripciones
                    join user in _context.SGPersona
                        on result.AppUserId equals user.AppUserId
                    join cuenta in _context.CCTCuenta
                        on user.AppUserId equals cuenta.IdCliente
                    where result.Institucion == request.Id.ToString() && result.CATEdiciones.CATCursos.Id == cuenta.CodigoTipoCuenta && result.CATEdiciones.CodigoCuenta == cuenta.Cuenta
                    where result.Estado != attended && result.Estado != failed
                    select new NotasEstudiante
                    {
                        // Course, type, username and delegation names come through navigation
                        // properties inside the same paged query, not through separate lookups.
                        nombre = user.Nombres,
                        apellidos = user.Apellidos,
                        dpi = user.DPI,
                        califTotal = result.CalificacionTotal,
                        nota = result.CalificacionTotal >= qualificationToPass ? "Aprobado" : "Reprobado",
                        curso = result.CATEdiciones.CATCursos.Nombre,
                        tipoCurso = result.CATEdiciones.CATCursos.CATTiposCursos.Nombre,
                        codigoCurso = result.CATEdiciones.CATCursos.CodigoCurso,
                        id = result.AppUserId,
                        fechaIn = result.FechaCreacion,
                        institucion = result.Institucion,
                        codigoInstitucional = result.CodigoInstitucional,
                        edicion = result.CATEdiciones.CodigoCuenta,
                        username = result.AppUser.UserName,
                        cuenta = cuenta.Cuenta,
                        delegacion = user.SGDelegacion.NombreSede
                    }).ToPagedListAsync(request.Page, request.Size, cancellationToken);



                // TotalPages is clamped so that a value below 1 is reported as 0.
                PaginationDto<NotasEstudiante> resultData = new PaginationDto<NotasEstudiante>
                {
                    TotalPages = filteredRecordsList.TotalPages > 0 ? filteredRecordsList.TotalPages : 0,
                    Records = filteredRecordsList
                };

                return Result<PaginationDto<NotasEstudiante>>.Success(resultData);

            }
        }
    }
}
