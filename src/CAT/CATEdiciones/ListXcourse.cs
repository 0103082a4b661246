/*
 * Lists every edition of one course as flat Response objects. A Query carries the course id.
 * Handler loads all editions for that course with their course entity attached and fails when none
 * exist. Otherwise it copies each edition field by field into a Response, in whatever order the
 * database returns them, since no sort is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using AutoMapper;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATEdiciones
{
    /// <summary>
    /// Flat copy of an edition row. CATCursos holds the loaded course entity itself, so callers
    /// receive the whole course alongside each edition.
    /// </summary>
    public class Response
    {
        public int Id { get; set; }
        public int NumeroEdicion { get; set; }
        public string CodigoCuenta { get; set; }
        public DateTime FechaDeInicioInscripcion { get; set; }
        public DateTime FechaDeFinalizacionInscripcion { get; set; }
        public DateTime FechaDeInicioDuracion { get; set; }
        public DateTime FechaDeFinalizacionDuracion { get; set; }
        public int LimiteCupo { get; set; }
        public int CupoActual { get; set; }
        public bool EdicionEspecial { get; set; }
        public bool PreInscripcion { get; set; }
        public string AprobadoPor { get; set; }
        public int CATCursosId { get; set; }
        public Domain.CATCursos CATCursos { get; set; }
        public int Year { get; set; }
    }

    public class ListXcourse
    {
        public class Query : IRequest<Result<List<Response>>>
        {
            public int CATCursosId { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<Response>>>
        {
            private readonly DataContext _context;

            public Handler(DataContext context)
            {
                _context = context;

            }

            public async Task<Result<List<Response>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var response = new List<Response>();

                // Include is needed because Response.CATCursos is copied from this navigation
                // property; without it that property would stay null in every Response.
                var validationExist = await _context.CATEdiciones
                    .Include(x => x.CATCursos)
                    .Where(x => x.CATCursosId == request.CATCursosId)
                    .ToListAsync();

                // An unknown course id and a course with no editions both produce this same
                // failure, so callers cannot tell them apart from the message.
                if (validationExist.Count() == 0)
                {
                    return Result<List<Response>>.Failure("Edicion no encontrada");
                }

                // One Response is built per edition; for example, three editions of course 7 give
                // a list of three, each with CATCursosId 7.
                foreach (var i in validationExist)
                {
                    response.Add(new Response
                    {
                        Id = i.Id,
                        NumeroEdicion = i.NumeroEdicion,
                        CodigoCuenta = i.CodigoCuenta,
                        FechaDeInicioInscripcion = i.FechaDeInicioInscripcion,
                        FechaDeFinalizacionInscripcion = i.FechaDeFinalizacionInscripcion,
                        FechaDeInicioDuracion = i.FechaDeInicioDuracion,
                        FechaDeFinalizacionDuracion = i.FechaDeFinalizacionDuracion,
                        LimiteCupo = i.LimiteCupo,
                        CupoActual = i.CupoActual,
                        EdicionEspecial = i.EdicionEspecial,
                        PreInscripcion = i.PreInscripcion,
                        AprobadoPor = i.AprobadoPor,
                        CATCursosId = i.CATCursosId,
                        CATCursos = i.CATCursos,
                        Year = i.Year,
                    });
                }

                return Result<List<Response>>.Success(response);
            }
        }
    }
}
