/*
 * Emails each selected diploma holder an HTML notice built from a template file, and marks each
 * mailed Diplomas_back row by moving its Imp from 1 to 2. The handler loads the pending rows,
 * reads the template once, then loops over the rows. A row without a mail address, or whose send
 * throws, is counted as failed and keeps Imp 1, so a later call retries it. Sends are spaced by a
 * delay, and one save after the loop writes all Imp changes before the counts and messages return
 * in NotificationResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.Interfaces;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Persistence;

namespace Application.CAT.CATDiplomas
{
    public class SendNotifications
    {
        public class Command : IRequest<Result<NotificationResult>>
        {
            /// <summary>
            /// Ids chosen by the caller. They are ignored when SendToAll is true, and a null or
            /// empty list also reaches every pending row.
            /// </summary>
            public List<int> DiplomaIds { get; set; }
            public bool SendToAll { get; set; } = false;
        }

        /// <summary>
        /// TotalSent plus TotalFailed is the number of rows processed, which can be smaller than
        /// the rows loaded after a cancellation; Errors holds one message per failure, prefixed
        /// with the diploma's Id and Name.
        /// </summary>
        public class NotificationResult
        {
            public int TotalSent { get; set; }
            public int TotalFailed { get; set; }
            public List<string> Errors { get; set; } = new List<string>();
        }

        public class Handler : IRequestHandler<Command, Result<NotificationResult>>
        {
            private readonly DataContext _context;
            private readonly IMailService _mailService;
            private readonly IWebHostEnvironment _env;

            public Handler(DataContext context, IMailService mailService, IWebHostEnvironment env)
            {
                _context = context;
                _mailService = mailService;
                _env = env;
            }

            /// <summary>
            /// Changes are saved once at the end, also when the request is cancelled partway, so
            /// the mails already sent keep Imp 2; an error at save loses those Imp updates.
            /// </summary>
            public async Task<Result<NotificationResult>> Handle(Command request, CancellationToken cancellationToken)
            {
                var result = new NotificationResult
                {
                    TotalSent = 0,
                    TotalFailed = 0,
                    Errors = new List<string>()
                };

                // Obtener diplomas con Imp=1
                var query = _context.Diplomas_back.Where(d => d.Imp == 1);

                // Si no es "Enviar a todos" y hay IDs específicos, filtrar
                if (!request.SendToAll && request.DiplomaIds != null && request.DiplomaIds.Any())
                {
                    // Ids that do not exist or whose Imp is not 1 are dropped here without an
                    // error, and a duplicated id still selects its row once.
                    query = query.Where(d => request.DiplomaIds.Contains(d.Id));
                }

                var diplomas = await query.ToListAsync(cancellationToken);

                // Returning Failure here, or for a missing template, means no mail is sent and
                // nothing is saved.
                if (!diplomas.Any())
                {
                    return Result<NotificationResult>.Failure("No se encontraron diplomas pendientes de notificación");
                }

                // Leer plantilla HTML
                var templatePath = Path.Combine(_env.ContentRootPath, "Mailing", "diplomaNotification.htm");
                if (!System.IO.File.Exists(templatePath))
                {
                    return Result<NotificationResult>.Failure("No se encontró la plantilla de correo");
                }

                // The template is read once and reused for every row; each body is a new string
                // from Replace, so the template stays intact between rows.
                var templateBuffer = await System.IO.File.ReadAllTextAsync(templatePath, cancellationToken);

                // Procesar cada diploma
                for (int i = 0; i < diplomas.Count; i++)
                {
                    var diploma = diplomas[i];
                    
                    // Any exception from building the body or from SendEmailAsync lands in the
                    // general catch below, so one failed row does not stop the loop; null fields
                    // fall back in the body, e.g. a missing Link_archivo becomes "#".
                    try
                    {
                        // A row without an address skips both the send and the delay, and keeps
                        // Imp 1.
                        if (string.IsNullOrEmpty(diploma.Mail))
                        {
                            result.Errors.Add($"Diploma ID {diploma.Id} ({diploma.Name}): Email no disponible");
                            result.TotalFailed++;
                            continue;
                        }

                        // Reemplazar placeholders
                        var body = templateBuffer
                            .Replace("[NAME]", diploma.Name ?? "Estimado/a")
                            .Replace("[COURSE]", diploma.NameCur ?? "N/A")
                            .Replace("[CODE]", diploma.Codigo ?? "N/A")
                            .Replace("[DIPLOMA_CODE]", diploma.Dip_registro ?? "N/A")
                            .Replace("[LINK]", diploma.Link_archivo ?? "#");

                        // Enviar email
                        await _mailService.SendEmailAsync(
                            diploma.Mail,
                            "Tu Diploma está Disponible - GALRONEX",
                            body
                        );

                        // Actualizar Imp a 2 (notificado)
                        diploma.Imp = 2;
                        // Imp is changed on the loaded entity only after SendEmailAsync returns,
                        // so a throwing send leaves the row at 1 and skips the delay below.
                        result.TotalSent++;

                        // Delay de 5 segundos entre envíos (excepto el último)
                        if (i < diplomas.Count - 1)
                        {
                            // Each send except the last waits five seconds, so 10 diplomas take
                            // about 45 seconds. A cancelled delay ends the loop; the diplomas
                            // already mailed are saved below.
                            await Task.Delay(5000, cancellationToken);
                        }
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // The filter routes only cancellations of this request's token here; an
                        // OperationCanceledException raised while the token is not cancelled is
                        // recorded as an ordinary failure.
                        break;
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add($"Diploma ID {diploma.Id} ({diploma.Name}): {ex.Message}");
                        result.TotalFailed++;
                    }
                }

                // Guardar cambios
                await _context.SaveChangesAsync(CancellationToken.None);

                // Success is returned even when every row failed, so callers must read TotalSent
                // and TotalFailed.
                return Result<NotificationResult>.Success(result);
            }
        }
    }
}
