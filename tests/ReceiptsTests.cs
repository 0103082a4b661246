/*
 * Tests the CCTRecibos handlers. Create checks the card and the account balance, then charges
 * through Generador, which declines unless PayApproved sets the static AprobarCargos flag for that
 * one call. An approved charge saves a receipt with a base64 PNG QR code and a movement, and
 * lowers the account balance. When the balance reaches zero, the enrolment is activated and
 * unsuspended in Moodle. List, Details, DetailsQR, Edit and Delete are tested on seeded receipts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Application.CCTRecibos;
using Application.DTOs;
using Domain;
using GeneradorCybersource;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    public class ReceiptsTests : BackendTest
    {
        public ReceiptsTests(BackendFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task Create_charges_the_card_saves_the_receipt_and_movement_and_a_zero_balance_activates_the_enrolment()
        {
            // A payment equal to the seeded 250 brings the balance to 0, the case that activates
            // the enrolment.
            var (user, inscripcion, moodleId) = await SeedSuspendedEnrolment("CUR-01", 250m);

            var result = await PayApproved(Payment(user.Id, "CUR-01", 250m));

            Assert.True(result.IsSuccess, result.Error);
            var recibo = await F.Query(db => db.CCTRecibo.SingleAsync());
            Assert.Equal(250m, recibo.Monto);
            // The first four bytes of the decoded QR are the PNG signature, so the QR is stored as
            // a base64 PNG image.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, Convert.FromBase64String(recibo.CodigoQR).Take(4));
            var movimiento = await F.Query(db => db.CCTMovimiento.SingleAsync());
            // The movement records transaction type 2, the paid amount, the new receipt's id as
            // its document number, and payment type 2.
            Assert.Equal((2, 250m, recibo.Id_Recibo, 2), (movimiento.CodigoTipoTransaccion, movimiento.Valor, movimiento.NumeroDeDocumentoContable, movimiento.TipoPago));
            Assert.Equal(0m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
            Assert.True(await F.Query(db => db.CATInscripciones.Select(i => i.Activo).SingleAsync()));
            Assert.False(F.Moodle.GetEnrolments().Single(e => e.UserId == moodleId && e.CourseId == inscripcion.CATEdicionesId).Suspended);
        }

        [Fact]
        public async Task Create_gives_the_QR_and_movement_to_its_own_receipt_also_for_a_client_without_a_person_record()
        {
            // No persona is seeded for this user, and Create must still succeed.
            var user = Data.User("ana", Data.NextDpi());
            // A receipt already exists with id 1000 and an empty QR. The assertions below show the
            // new QR and movement go to the new receipt, not to this one.
            var other = Receipt("user-2", "A-2", 20m);
            other.Id_Recibo = 1000;
            await F.Seed(user, Data.Cuenta(user.Id, "A-1", 100m), other);

            var result = await PayApproved(Payment(user.Id, "A-1", 40m));

            Assert.True(result.IsSuccess, result.Error);
            var recibo = await F.Query(db => db.CCTRecibo.SingleAsync(r => r.IdCliente == user.Id));
            Assert.Equal(recibo.Id_Recibo, result.Value.Id_Recibo);
            Assert.NotEmpty(recibo.CodigoQR);
            Assert.Equal("", await F.Query(db => db.CCTRecibo.Where(r => r.Id_Recibo == 1000).Select(r => r.CodigoQR).SingleAsync()));
            Assert.Equal(recibo.Id_Recibo, (await F.Query(db => db.CCTMovimiento.SingleAsync())).NumeroDeDocumentoContable);
            // 100 - 40 = 60 left on the account.
            Assert.Equal(60m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
        }

        [Fact]
        public async Task Create_refuses_bad_cards_a_settled_account_and_a_declined_charge()
        {
            var dpi = Data.NextDpi();
            var user = Data.User("ana", dpi);
            await F.Seed(user, Data.Persona(user, dpi), Data.Cuenta(user.Id, "A-1", 100m), Data.Cuenta(user.Id, "A-0", 0m));

            // Account A-0 has balance 0, so Create refuses before any card check.
            var settled = await F.Send(new Create.Command { DtoCCTRecibos = Payment(user.Id, "A-0", 10m) });
            var badCard = Payment(user.Id, "A-1", 10m);
            badCard.NumeroTargeta = "4111 1111 1111 1112";
            var badCcv = Payment(user.Id, "A-1", 10m);
            badCcv.CCV = "12a";
            var expired = Payment(user.Id, "A-1", 10m);
            expired.AñoCC = "2020";

            Assert.Equal("La cuenta tiene un saldo actual de 0 por lo cual no se puede generar el recibo", settled.Error);
            Assert.Equal("Número de tarjeta inválido", (await F.Send(new Create.Command { DtoCCTRecibos = badCard })).Error);
            Assert.Equal("CCV inválido", (await F.Send(new Create.Command { DtoCCTRecibos = badCcv })).Error);
            Assert.Equal("La tarjeta se encuentra expirada", (await F.Send(new Create.Command { DtoCCTRecibos = expired })).Error);
            // This call bypasses PayApproved, so AprobarCargos is false and the charge comes back
            // declined.
            var declined = await F.Send(new Create.Command { DtoCCTRecibos = Payment(user.Id, "A-1", 10m) });
            Assert.Contains("DECLINED", declined.Error);
            // None of the refused payments left a receipt or a movement, or changed the A-1
            // balance.
            Assert.Equal(0, await F.Query(db => db.CCTRecibo.CountAsync()));
            Assert.Equal(0, await F.Query(db => db.CCTMovimiento.CountAsync()));
            Assert.Equal(100m, await F.Query(db => db.CCTCuenta.Where(c => c.Cuenta == "A-1").Select(c => c.SaldoActual).SingleAsync()));
        }

        [Fact]
        public async Task List_returns_the_seeded_receipts()
        {
            await F.Seed(Receipt("user-1", "A-1", 10m), Receipt("user-2", "A-2", 20m));

            var result = await F.Send(new List.Query());

            Assert.Equal(new[] { 10m, 20m }, result.Value.Select(r => r.Monto).OrderBy(m => m));
        }

        [Fact]
        public async Task Details_returns_the_receipt_by_id()
        {
            var recibo = Receipt("user-1", "A-1", 10m);
            await F.Seed(recibo, Receipt("user-2", "A-2", 20m));

            var result = await F.Send(new Details.Query { Id_Recibo = recibo.Id_Recibo });
            // An unknown id yields a null Value, not an error message.
            var missing = await F.Send(new Details.Query { Id_Recibo = 999 });

            Assert.Equal("user-1", result.Value.IdCliente);
            Assert.Null(missing.Value);
        }

        [Fact]
        public async Task DetailsQR_describes_the_receipt_with_its_course_and_student()
        {
            var dpi = Data.NextDpi();
            var user = Data.User("ana", dpi);
            var edicion = Data.Edicion(Data.Curso("CUR-7", "Contabilidad", new AreaFormacion { Nombre = "Finanzas" }), "CTA-7", 3);
            var recibo = Receipt(user.Id, "CTA-7", 150m);
            await F.Seed(user, Data.Persona(user, dpi), new CATInscripciones { AppUser = user, CATEdiciones = edicion, Estado = 1 }, recibo);

            var result = await F.Send(new DetailsQR.Query { id = recibo.Id_Recibo });
            var missing = await F.Send(new DetailsQR.Query { id = 999 });

            // Alumno is built from the seeded persona and user names, and the edition number comes
            // back as the string "3".
            Assert.Equal(("CUR-7", "Contabilidad", "Ana ana", "3", 150m), (result.Value.CodigoCurso, result.Value.NombreCurso, result.Value.Alumno, result.Value.NumeroEdicion, result.Value.Monto));
            Assert.Equal("Recibo no encontrado", missing.Error);
        }

        [Fact]
        public async Task Edit_updates_the_receipt_and_its_validator_rejects_an_incomplete_one()
        {
            var recibo = Receipt("user-1", "A-1", 10m);
            await F.Seed(recibo);
            var changed = Receipt("user-1", "A-1", 35m);
            changed.Id_Recibo = recibo.Id_Recibo;
            changed.Estado = 2;

            var result = await F.Send(new Edit.Command { CCTRecibo = changed });
            // This receipt was never saved, so its Id_Recibo matches no row and the handler
            // returns null.
            var missing = await F.Send(new Edit.Command { CCTRecibo = Receipt("user-1", "A-1", 35m) });

            Assert.True(result.IsSuccess);
            Assert.Null(missing);
            var saved = await F.Query(db => db.CCTRecibo.SingleAsync());
            Assert.Equal((35m, 2), (saved.Monto, saved.Estado));
            // An empty Cuenta and a zero Monto each give one error, in this order, with names
            // prefixed by CCTRecibo.
            Assert.Equal(new[] { "CCTRecibo.Cuenta", "CCTRecibo.Monto" }, new Edit.CommandValidator().Validate(new Edit.Command { CCTRecibo = Receipt("user-1", "", 0m) }).Errors.Select(e => e.PropertyName));
        }

        [Fact]
        public async Task Delete_removes_the_receipt()
        {
            var recibo = Receipt("user-1", "A-1", 10m);
            await F.Seed(recibo);

            var result = await F.Send(new Delete.Command { Id_Recibo = recibo.Id_Recibo });
            // Deleting the same id a second time returns null.
            var missing = await F.Send(new Delete.Command { Id_Recibo = recibo.Id_Recibo });

            Assert.True(result.IsSuccess);
            Assert.Null(missing);
            Assert.Equal(0, await F.Query(db => db.CCTRecibo.CountAsync()));
        }

        /// <summary>
        /// Turns charge approval on for a single Create and turns it off in finally. The flag is
        /// static, so leaving it on would approve charges in every later test.
        /// </summary>
        private async Task<Application.Core.Result<CCTRecibo>> PayApproved(DtoCCTRecibos pago)
        {
            Generador.AprobarCargos = true;
            try
            {
                return await F.Send(new Create.Command { DtoCCTRecibos = pago });
            }
            finally
            {
                Generador.AprobarCargos = false;
            }
        }

        private static CCTRecibo Receipt(string idCliente, string cuenta, decimal monto)
        {
            return new CCTRecibo { IdCliente = idCliente, Cuenta = cuenta, Monto = monto, Estado = 1, FechaEmision = DateTime.Now, CodigoQR = "" };
        }

        /// <summary>
        /// A card that passes the checks, with an expiry two years ahead so it stays unexpired
        /// whatever today's date is.
        /// </summary>
        private static DtoCCTRecibos Payment(string idCliente, string cuenta, decimal monto)
        {
            return new DtoCCTRecibos
            {
                IdCliente = idCliente,
                Cuenta = cuenta,
                Monto = monto,
                Estado = 1,
                NumeroTargeta = "4111 1111 1111 1111",
                CCV = "123",
                MesCC = "12",
                AñoCC = (DateTime.Now.Year + 2).ToString(),
                NombreTarjeta = "Ana",
                ApellidoTarjeta = "Lopez",
                DeviceFingerPrintID = "device-1"
            };
        }
    }
}
