/*
 * Lists every Diplomas_back row belonging to a user and flags whether each one may be downloaded.
 * The handler resolves the request's CUI to an SGPersona through AppUserId and matches diplomas on
 * that person's DPI exactly. For each diploma it checks the CCTCuenta balance for the diploma's
 * Codigo and the same CUI. Only when that balance is zero does it follow the edition, the user's
 * enrollment and the institutional agreement, which can still block the download. Each diploma
 * costs between one and four sequential queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Persistence;

namespace Application.CAT.CATDocumentos
{
    public class DegreesByUser
    {
        /// <summary>
        /// CUI is compared with SGPersona.AppUserId, CCTCuenta.IdCliente and
        /// CATInscripciones.AppUserId, so it must hold the user's id in the form those tables store
        /// it.
        /// </summary>
        public class Query : IRequest<Result<List<DegreeDto>>>
        {
            public string CUI { get; set; }
        }

        /// <summary>
        /// Carries the entity's fields unchanged, plus SaldoPendiente and PuedeDescargar, which the
        /// handler computes for each diploma.
        /// </summary>
        public class DegreeDto
        {
            public int Id { get; set; }
            public string Dpi { get; set; }
            public string Name { get; set; }
            public string Date { get; set; }
            public string Codigo { get; set; }
            public string NameCur { get; set; }
            public int Nota { get; set; }
            public string Cuc { get; set; }
            public string Acta { get; set; }
            public string Link_qr { get; set; }
            public string Diploma { get; set; }
            public string Duracion { get; set; }
            public int Horas { get; set; }
            public string Mail { get; set; }
            public string Dip_registro { get; set; }
            public int Tipo_pago { get; set; }
            public int Status_pago { get; set; }
            public string Portafolio { get; set; }
            public string Obser { get; set; }
            public string Tipo { get; set; }
            public string Cod_generar { get; set; }
            public int Estado { get; set; }
            public string Link_archivo { get; set; }
            public int Ver { get; set; }
            public string Statuss { get; set; }
            public int Imp { get; set; }
            public int Age { get; set; }
            public decimal SaldoPendiente { get; set; }
            public bool PuedeDescargar { get; set; }
        }

        public class Handler : IRequestHandler<Query, Result<List<DegreeDto>>>
        {
            public readonly DataContext _context;
            
            public Handler(DataContext context)
            {
                _context = context;
            }

            public async Task<Result<List<DegreeDto>>> Handle(Query request, CancellationToken cancellationToken)
            {
                var listDegrees = new List<DegreeDto>();
                
                // Buscar persona por CUI
                var persona = await _context.SGPersona
                    .Where(w => w.AppUserId == request.CUI)
                    .FirstOrDefaultAsync(cancellationToken);
                    
                // A missing person is the only Failure; a person with no diplomas gets Success
                // with an empty list. If several rows share the AppUserId, whichever row the
                // database returns first is used.
                if (persona == null)
                {
                    return Result<List<DegreeDto>>.Failure("No se encontró información del usuario");
                }

                // Buscar diplomas usando el DPI de la persona
                var diplomas = await _context.Diplomas_back
                    .Where(w => w.Dpi == persona.DPI)
                    .ToListAsync(cancellationToken);

                // Procesar cada diploma para determinar si puede descargarlo
                foreach (var degree in diplomas)
                {
                    // 1. Verificar saldo pendiente en la tabla principal
                    var cuentaSaldo = await _context.CCTCuenta
                        .Where(c => c.Cuenta == degree.Codigo && c.IdCliente == request.CUI)
                        .FirstOrDefaultAsync(cancellationToken);

                    // No matching account counts as a zero balance. For example, SaldoActual
                    // 150.00 gives SaldoPendiente 150.00 and PuedeDescargar false, and any nonzero
                    // value, negative included, blocks the download.
                    var saldoPendiente = cuentaSaldo?.SaldoActual ?? 0m;
                    var puedeDescargar = saldoPendiente == 0m;

                    // 2. Si el saldo es 0, verificar también el convenio de la edición
                    if (puedeDescargar)
                    {
                        // A nonzero balance skips these lookups, so the agreement check can only
                        // turn a true result into false, never the reverse.
                        try
                        {
                            // Buscar en CATEdiciones por código de cuenta
                            var edition = await _context.CATEdiciones
                                .FirstOrDefaultAsync(e => e.CodigoCuenta == degree.Codigo, cancellationToken);

                            // A missing edition, enrollment, institutional code or agreement
                            // leaves the diploma downloadable, as does any exception, which the
                            // catch discards with puedeDescargar left unchanged.
                            if (edition != null)
                            {
                                // Buscar inscripción del usuario
                                var enrollment = await _context.CATInscripciones
                                    .FirstOrDefaultAsync(i => i.AppUserId == request.CUI && 
                                                            i.CATEdicionesId == edition.Id, cancellationToken);

                                // The enrollment is matched on this user and this edition; without
                                // an institutional code, no agreement is looked up.
                                if (enrollment != null && !string.IsNullOrEmpty(enrollment.CodigoInstitucional))
                                {
                                    var convenio = await _context.CATConvenios
                                        .FirstOrDefaultAsync(c => c.CodigoInstitucional == enrollment.CodigoInstitucional && 
                                                                c.CATEdicionesId == edition.Id, cancellationToken);

                                    // An agreement for the user's institution and this edition
                                    // blocks the download unless its EstadoConvenio is 5; for
                                    // example, a state of 3 sets puedeDescargar to false even with
                                    // a zero balance.
                                    if (convenio != null && convenio.EstadoConvenio != 5)
                                    {
                                        puedeDescargar = false;
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Si hay error, continuar con la lógica normal
                        }
                    }

                    // Agregar todos los diplomas, pero indicar cuáles están bloqueados

                    listDegrees.Add(new DegreeDto
                    {
                        Id = degree.Id,
                        Dpi = degree.Dpi,
                        Name = degree.Name,
                        Date = degree.Date,
                        Codigo = degree.Codigo,
                        NameCur = degree.NameCur,
                        Nota = degree.Nota,
                        Cuc = degree.Cuc,
                        Acta = degree.Acta,
                        Link_qr = degree.Link_qr,
                        Diploma = degree.Diploma,
                        Duracion = degree.Duracion,
                        Horas = degree.Horas,
                        Mail = degree.Mail,
                        Dip_registro = degree.Dip_registro,
                        Tipo_pago = degree.Tipo_pago,
                        Status_pago = degree.Status_pago,
                        Portafolio = degree.Portafolio,
                        Obser = degree.Obser,
                        Tipo = degree.Tipo,
                        Cod_generar = degree.Cod_generar,
                        Estado = degree.Estado,
                        Link_archivo = degree.Link_archivo,
                        Ver = degree.Ver,
                        Statuss = degree.Statuss,
                        Imp = degree.Imp,
                        Age = degree.Age,
                        SaldoPendiente = saldoPendiente,
                        PuedeDescargar = puedeDescargar
                    });
                }

                // Diplomas come back in the order the database returned them, blocked ones
                // included. A zero SaldoPendiente with PuedeDescargar false means the agreement
                // check, not the balance, blocked the download.
                return Result<List<DegreeDto>>.Success(listDegrees);
            }
        }
    }
}
