/*
 * Records a card payment against a client's account. It first validates the account and card data,
 * then charges the card through the payment generator, and only after approval stores a receipt,
 * attaches a QR code image and logs a discharge movement. A single DataContext serves all of this,
 * so the balance reduction made on the tracked account entity is written by the first
 * SaveChangesAsync together with the new receipt. When the payment brings the balance to exactly
 * zero, it looks up the client's inscribed but inactive enrollment and lifts the suspension
 * through the Moodle client. Exceptions in that last step are only logged and never change the
 * returned result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using Application.DTOs;
using Application.ExternalServices;
using Application.Toolbox;
using AutoMapper;
using Domain;
using FluentValidation;
using GeneradorCybersource;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Persistence;

namespace Application.CCTRecibos
{
    public class Create
    {
        /// <summary>
        /// Carries the payment request DTO; every client, account, card and amount value the
        /// handler reads comes from it.
        /// </summary>
        public class Command : IRequest<Result<CCTRecibo>>
        {
            public DtoCCTRecibos DtoCCTRecibos { get; set; }
        }

        public class Handler : IRequestHandler<Command, Result<CCTRecibo>>
        {
            private readonly DataContext _context;

            /// <summary>
            /// Supplies the gateway credentials, version value and endpoint read when the charge is
            /// built and sent.
            /// </summary>
            private readonly IOptions<AppConfiguration> appConfiguration;

            /// <summary>
            /// Used only after a payment leaves the account balance at exactly zero.
            /// </summary>
            private readonly Moodle _moodle;

            public Handler(DataContext context, IOptions<AppConfiguration> appConfiguration, Moodle moodle)
            {
                _context = context;
                _moodle = moodle;
                this.appConfiguration = appConfiguration;
            }

            public async Task<Result<CCTRecibo>> Handle(Command request, CancellationToken cancellationToken)
            {
                ToolBoxHelper helper = new ToolBoxHelper();
                // Accepts exactly three or four digits, e.g. "123" or "1234"; "12" or "12a" are
                // rejected before any charge is attempted.
                Regex rx = new Regex("^[0-9]{3,4}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

                // Both filters must match, so an account number is accepted only when it belongs
                // to the requesting client; no match gives null.
                var cuenta = await _context.CCTCuenta.Where(x => x.Cuenta == request.DtoCCTRecibos.Cuenta).Where(x => x.IdCliente == request.DtoCCTRecibos.IdCliente).FirstOrDefaultAsync();

                if (cuenta == null)
                {
                    return Result<CCTRecibo>.Failure("Información de cuenta no encontrada");
                }

                // A negative balance passes this check, but it stays negative after the
                // subtraction below and is rejected there.
                if (cuenta.SaldoActual == 0)
                {
                    return Result<CCTRecibo>.Failure("La cuenta tiene un saldo actual de 0 por lo cual no se puede generar el recibo");
                }

                // Spaces are stripped only for the Luhn check; the card-type detection and the
                // gateway later receive the number as it was sent.
                if (!helper.checkLuhn(request.DtoCCTRecibos.NumeroTargeta.Replace(" ", "")))
                {
                    return Result<CCTRecibo>.Failure("Número de tarjeta inválido");
                }

                if (!rx.IsMatch(request.DtoCCTRecibos.CCV))
                {
                    return Result<CCTRecibo>.Failure("CCV inválido");
                }

                if (!helper.IsValidDateCC(request.DtoCCTRecibos.MesCC, request.DtoCCTRecibos.AñoCC)) 
                {
                    return Result<CCTRecibo>.Failure("La tarjeta se encuentra expirada");
                }

                // The amount is subtracted on the tracked entity before the overpayment test, e.g.
                // balance 500 and payment 600 give -100 and the request is rejected, while 500 and
                // 500 give 0, which later triggers the enrollment activation. Rejection returns
                // before any SaveChangesAsync call in this handler.
                cuenta.SaldoActual -= request.DtoCCTRecibos.Monto;            
                cuenta.FechaUltimoMovimiento = DateTime.Now;


                if (cuenta.SaldoActual < 0)
                {
                    return Result<CCTRecibo>.Failure("El monto de pago supera el saldo actual de la cuenta, el pago ha sido rechazado");
                }

                // The client id is the key for both lookups; persona may be null and is handled by
                // the DPI fallback and the null check further down, while the user supplies the
                // billing email.
                var persona = _context.SGPersona.Find(request.DtoCCTRecibos.IdCliente);
                var user = _context.User.Find(request.DtoCCTRecibos.IdCliente);

                Generador generador = new Generador();

                generador.configuracion.Currency = "GTQ";

                // N2 gives two decimals with group separators for the current culture, e.g. 1234.5
                // becomes "1,234.50" under an English culture.
                generador.configuracion.Amount = request.DtoCCTRecibos.Monto.ToString("N2");
                generador.configuracion.Password = appConfiguration.Value.ApiSecretPG;
                generador.configuracion.PaySubscriptionCreateService = "true";
                generador.configuracion.RecurringSubscriptionInfo = "on-demand";
                // A new GUID per request; the movement later stores the reply's
                // MerchantReferenceCode, not this local value.
                generador.configuracion.ReferenceCode = Guid.NewGuid().ToString();
                generador.configuracion.Username = appConfiguration.Value.TokenPG;
                generador.configuracion.Version = appConfiguration.Value.ApiPublicPG;

                // Cardholder names come from the request and the email from the user record; the
                // remaining address fields are fixed literals rather than client data.
                generador.billTo.FirstName = request.DtoCCTRecibos.NombreTarjeta;
                generador.billTo.LastName = request.DtoCCTRecibos.ApellidoTarjeta;
                generador.billTo.Email = user.Email;
                generador.billTo.City = "Mountain View";
                generador.billTo.Country = "US";
                generador.billTo.State = "CA";
                generador.billTo.PostalCode = "94043";
                generador.billTo.Street = "1295 Charleston Road";


                generador.item.Id = 0;
                generador.item.Quantity = 1;
                generador.item.Price = request.DtoCCTRecibos.Monto;

                generador.card.AccountNumber = request.DtoCCTRecibos.NumeroTargeta;
                // Safe to convert because the regex allowed only digits; a leading zero is
                // dropped, e.g. "012" becomes 12.
                generador.card.CCVNumber = Convert.ToInt32(request.DtoCCTRecibos.CCV);
                generador.card.ExpirationMonth = request.DtoCCTRecibos.MesCC;
                generador.card.ExpirationYear = request.DtoCCTRecibos.AñoCC;
                generador.card.CardType = Generador.getCardType(request.DtoCCTRecibos.NumeroTargeta);
                generador.configuracion.FingerPrint = request.DtoCCTRecibos.DeviceFingerPrintID;

                // Builds the outgoing payload from the generator state, so every configuration,
                // billing, item and card field must be assigned before this call.
                string DataSend = generador.GeneraCargo();

                // Posts the payload to the configured endpoint and deserializes the reply into an
                // Envelope, passing an empty string as the third argument.
                Envelope responseTc = Generador.SendAsXML<Envelope>(appConfiguration.Value.CyberSourceAPI, DataSend, "");

                // A missing level anywhere in the reply counts as a decline just like Aprobada
                // false; the message then appends the authorization code, which is empty when the
                // reply is null.
                if (!(responseTc?.Body?.ReplyMessage?.CcAuthReply?.Aprobada ?? false))
                {
                    return Result<CCTRecibo>.Failure("Ocurrio un error al hacer el cargo en su tarjeta. Error: " + responseTc?.Body?.ReplyMessage?.CcAuthReply?.AuthorizationCode);
                   
                }


                // Entity returns the tracked instance, whose Id_Recibo is read after saving; at
                // this point CodigoQR is still the caller's value and is replaced below.
                var nuevoRecibo = _context.CCTRecibo.Add(new CCTRecibo { IdCliente = request.DtoCCTRecibos.IdCliente, Cuenta = request.DtoCCTRecibos.Cuenta, FechaEmision = helper.todayDate(), Monto = request.DtoCCTRecibos.Monto, Estado = request.DtoCCTRecibos.Estado, CodigoQR = request.DtoCCTRecibos.CodigoQR }).Entity;


                // This save also writes the reduced SaldoActual and FechaUltimoMovimiento of the
                // tracked account. By now the card has already been charged.
                var success = await _context.SaveChangesAsync() > 0;
                if (!success) return Result<CCTRecibo>.Failure("Error al crear datos del tipo de cuenta");


                // Read only after the save, because both the QR file path and the movement's
                // accounting document number need the receipt id.
                int idRecibo = nuevoRecibo.Id_Recibo;

                // The path is built from the person's DPI, falling back to the user's DPI when no
                // SGPersona row exists, then the account and the receipt id as the file name.
                var url = String.Format("https://files.example/files/{0}/{1}/{2}.pdf", persona?.DPI ?? user.DPI, request.DtoCCTRecibos.Cuenta,  idRecibo);
                // generateQRCode returns a file path; the image bytes are read back and
                // Base64-encoded so the QR code can be stored as text on the receipt.
                var path = helper.generateQRCode(url);
                var imageArray = System.IO.File.ReadAllBytes(path);
                var result = Convert.ToBase64String(imageArray);

                request.DtoCCTRecibos.CodigoQR = result;
                // The tracked receipt is changed after its first save, so this value is persisted
                // by the next SaveChangesAsync together with the movement.
                nuevoRecibo.CodigoQR = request.DtoCCTRecibos.CodigoQR;


                // The movement links to the receipt through NumeroDeDocumentoContable and to the
                // gateway reply through NumeroTransaccion; the paying client is recorded as the
                // registering user.
                CCTMovimiento MiMov = new CCTMovimiento
                {
                    IdCliente = request.DtoCCTRecibos.IdCliente,
                    Cuenta = request.DtoCCTRecibos.Cuenta,
                    CodigoTipoTransaccion =(int)ToolBoxEnums.TipoMovimientoEnum.Descargo,
                    NumeroTransaccion = responseTc?.Body?.ReplyMessage?.MerchantReferenceCode,
                    Fecha = DateTime.Now,
                    Valor = request.DtoCCTRecibos.Monto,
                    EstatusMovimiento ="AC",
                    UsuarioRegistro= request.DtoCCTRecibos.IdCliente,
                    FechaRegistro= DateTime.Now,
                    NumeroDeDocumentoContable = idRecibo,
                    Pagado =true,
                    TipoPago = 2
                };

                _context.CCTMovimiento.Add(MiMov);

                // Writes both the new movement and the receipt's QR code; its row count is not
                // checked.
                await _context.SaveChangesAsync();

                // Activar usuario en Moodle si el saldo llega a 0
                try
                {
                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] Procesando pago para cuenta: {request.DtoCCTRecibos.Cuenta}");
                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] Saldo actual después del pago: {cuenta.SaldoActual}");
                    
                    // Verificar si el saldo llegó a 0 (pagó el 100%)
                    if (cuenta.SaldoActual == 0)
                    {
                        Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✓ Saldo es 0, buscando inscripción...");
                        
                        // Buscar la inscripción del usuario
                        var inscription = await _context.CATInscripciones
                            .Include(x => x.CATEdiciones)
                            .Where(x => x.AppUserId == request.DtoCCTRecibos.IdCliente && x.CATEdiciones.CodigoCuenta == request.DtoCCTRecibos.Cuenta && x.Estado == (int)ToolBoxEnums.InscripcionesEnum.Inscrito)                            
                            .FirstOrDefaultAsync();

                        // Only an inscribed enrollment that is still inactive is changed, so an
                        // enrollment already marked active is left alone and Moodle is not called
                        // again.
                        if (inscription != null && !inscription.Activo)
                        {
                            Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✓ Inscripción encontrada - ID: {inscription.Id}, EdiciónID: {inscription.CATEdicionesId}");

                            // Obtener el DPI del usuario
                            if (persona != null)
                            {
                                Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✓ Persona encontrada - DPI: {persona.DPI}");
                                
                                var toolBox = new ToolBoxHelper();

                                // Buscar usuario en Moodle
                                Console.WriteLine($"[TARJETA-ACTIVACIÓN] Buscando usuario en Moodle por DPI: {persona.DPI}");
                                // The raw search response is parsed by getIdUser, and any id above
                                // zero counts as a found Moodle user.
                                var userResp = await _moodle.searchUserByDpi(persona.DPI);
                                Console.WriteLine($"[TARJETA-ACTIVACIÓN] Resultado de búsqueda en Moodle: {userResp}");
                                
                                var userId = toolBox.getIdUser(userResp);
                                Console.WriteLine($"[TARJETA-ACTIVACIÓN] ID de usuario en Moodle: {userId}");

                                if (userId > 0)
                                {
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✓ Usuario encontrado en Moodle, procediendo a activar...");
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] Parámetros: UserID={userId}, CourseID={inscription.CATEdicionesId}, Suspend=false");
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] NOTA: El campo Activo en la inscripción es: {inscription.Activo}");
                                    
                                    // Activar acceso en Moodle (suspend = false)
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] Activando acceso en Moodle...");
                                    // The edition id is sent as the course id, and false lifts the
                                    // suspension; the response is only logged before Activo is
                                    // set.
                                    var responseMoodle = await _moodle.setSuspendEnrollment(userId.ToString(), inscription.CATEdicionesId.ToString(), false);
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] Resultado de activación: {responseMoodle}");
                                    
                                    // Marcar como activo en la BD
                                    inscription.Activo = true;
                                    // Activo is saved only after the Moodle call returns, so an
                                    // exception there leaves the enrollment inactive in the
                                    // database.
                                    await _context.SaveChangesAsync();
                                    
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✓✓✓ Usuario {persona.DPI} activado en Moodle para el curso {inscription.CATEdicionesId}");
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✓ Campo Activo actualizado a true en la base de datos");
                                }
                                else
                                {
                                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✗ Usuario NO encontrado en Moodle (ID = 0)");
                                }
                            }
                            else
                            {
                                Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✗ Persona NO encontrada en SGPersona para UserID: {request.DtoCCTRecibos.IdCliente}");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✗ Inscripción NO encontrada para UserID: {request.DtoCCTRecibos.IdCliente}, Cuenta: {request.DtoCCTRecibos.Cuenta}");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✗ Saldo no es 0 (Saldo actual: {cuenta.SaldoActual}), no se activa");
                    }
                }
                catch (Exception ex)
                {
                    // Logging del error pero no fallar el pago
                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] ✗✗✗ ERROR al activar usuario en Moodle: {ex.Message}");
                    Console.WriteLine($"[TARJETA-ACTIVACIÓN] Stack trace: {ex.StackTrace}");
                }

                // The returned receipt already carries the generated QR code, and the movement has
                // been saved.
                return Result<CCTRecibo>.Success(nuevoRecibo);
            }
        }
    }
}
