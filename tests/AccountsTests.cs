/*
 * Runs the account and movement handlers end to end. Each test seeds rows through the fixture,
 * sends a query or command through the mediator as a fresh request, then reads the database or the
 * Moodle server state back. Balances are checked as plain arithmetic on SaldoActual: once
 * SeedTransactionTypes has run, type 1 adds a movement's Valor and type 2 subtracts it. The
 * fixture empties every table before each test, so each test builds exactly the rows it asserts
 * on.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Application.CCTCuentas;
using Application.CCTMovimientos;
using Domain;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    public class AccountsTests : BackendTest
    {
        public AccountsTests(BackendFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task ListAccountsByEntitity_returns_the_entity_accounts_with_a_balance_and_filters_by_account()
        {
            // Only A-1 and A-2 of ENT-1 have a positive balance. ENT-2 also owns an A-1, so the
            // handler must filter on the entity id as well as on the account.
            await F.Seed(Data.Cuenta("ENT-1", "A-1", 100m), Data.Cuenta("ENT-1", "A-2", 50m), Data.Cuenta("ENT-1", "A-3", 0m), Data.Cuenta("ENT-2", "A-1", 10m));

            var all = await F.Send(new ListAccountsByEntitity.Query { Id = "ENT-1" });
            var one = await F.Send(new ListAccountsByEntitity.Query { Id = "ENT-1", Account = "A-2" });

            // The zero-balance A-3 and the ENT-2 account must be left out. Sorting makes the check
            // independent of the handler's order.
            Assert.Equal(new[] { "A-1", "A-2" }, all.Value.Select(c => c.Cuenta).OrderBy(c => c));
            // With Account set, only A-2 should come back, with its seeded 50.
            Assert.Equal(50m, Assert.Single(one.Value).SaldoActual);
        }

        [Fact]
        public async Task ListAccountsByUser_returns_the_user_accounts_with_a_balance()
        {
            // user-1's A-2 has a zero balance and A-3 belongs to user-2, so A-1 is the only
            // account expected.
            await F.Seed(Data.Cuenta("user-1", "A-1", 100m), Data.Cuenta("user-1", "A-2", 0m), Data.Cuenta("user-2", "A-3", 70m));

            var result = await F.Send(new ListAccountsByUser.Query { AppUserId = "user-1" });

            Assert.True(result.IsSuccess);
            Assert.Equal("A-1", Assert.Single(result.Value).Cuenta);
        }

        [Fact]
        public async Task ReportBalance_counts_and_lists_the_positive_accounts_of_users_by_type()
        {
            // Accounts are tied to users here through the DPI used as IdCliente, so each user gets
            // a fresh DPI.
            var dpi1 = Data.NextDpi();
            var dpi2 = Data.NextDpi();
            // The seed includes the accounts the report must skip: C-3 has a zero balance, and C-4
            // belongs to an IdCliente that matches no user.
            await F.Seed(Data.User("ana", dpi1), Data.User("luis", dpi2),
                Typed(Data.Cuenta(dpi1, "C-1", 100m), "CHEQ.MONET"), Typed(Data.Cuenta(dpi2, "C-2", 40m), "CHEQ.MONET"),
                Typed(Data.Cuenta(dpi2, "C-3", 0m), "CHEQ.MONET"), Typed(Data.Cuenta(dpi1, "P-1", 900m), "PRTPR"),
                Typed(Data.Cuenta(dpi2, "S-1", 60m), "AHORRO.COL"), Typed(Data.Cuenta("nobody", "C-4", 80m), "CHEQ.MONET"));

            var result = await F.Send(new ReportBalance.Query());

            Assert.True(result.IsSuccess);
            // The report gives one row per account type in a fixed order. For cheques, C-1 at 100
            // and C-2 at 40 count while C-3 and C-4 do not, which gives 2. The last two types have
            // no accounts and give 0.
            Assert.Equal(new[] { 2, 1, 1, 0, 0 }, result.Value.Select(r => r.NumeroDeRegistros));
            // Each row is flattened to its group names, each followed by the Debito of every
            // listed account cut to an integer. So "Cheque Monetario 100 40" is one group holding
            // the two positive balances, and a type without accounts still shows its name with no
            // amounts.
            Assert.Equal(new[] { "Cheque Monetario 100 40", "Cuenta de Ahorro 60", "Préstamo Personal 900", "Préstamo de Consumo", "Préstamo de Vehículo" },
                result.Value.Select(r => string.Join(" ", r.BalancesByType.SelectMany(g => g.balanceDetalle.Select(d => ((int)d.Debito).ToString()).Prepend(g.TipoDeCuenta)))));
        }

        [Fact]
        public async Task Movement_Create_moves_the_balance_and_a_zero_balance_activates_the_enrolment()
        {
            // Type 2 has Operacion "-1", so the 300 payment below takes the 300 balance down to 0.
            await SeedTransactionTypes();
            var cajero = Data.User("cajero");
            await F.Seed(cajero);
            F.SignIn("cajero");
            // The test starts from an enrolment that is suspended on the Moodle server, with
            // account CUR-01 at a balance of 300.
            var (user, inscripcion, moodleId) = await SeedSuspendedEnrolment("CUR-01", 300m);

            var result = await F.Send(new Create.Command { CCTMovimiento = Movement(user.Id, "CUR-01", 2, "M-1", 300m) });

            Assert.True(result.IsSuccess, result.Message);
            // 300 + (-1 × 300) = 0. Reaching zero is what the test expects to trigger the
            // activation checked below.
            Assert.Equal(0m, await F.Query(db => db.CCTCuenta.Where(c => c.IdCliente == user.Id).Select(c => c.SaldoActual).SingleAsync()));
            var saved = await F.Query(db => db.CCTMovimiento.SingleAsync());
            // The movement records the signed-in user's id, which is why "cajero" signs in before
            // the command is sent.
            Assert.Equal(cajero.Id, saved.UsuarioRegistro);
            Assert.True(saved.Pagado);
            // The zero balance must make the enrolment active in the database and lift the
            // suspension on the Moodle server, read here from the server's state.
            Assert.True(await F.Query(db => db.CATInscripciones.Where(i => i.Id == inscripcion.Id).Select(i => i.Activo).SingleAsync()));
            Assert.False(F.Moodle.GetEnrolments().Single(e => e.UserId == moodleId && e.CourseId == inscripcion.CATEdicionesId).Suspended);
        }

        [Fact]
        public async Task Movement_Create_refuses_no_session_an_unknown_account_or_transaction_type_and_validators_reject_incomplete_movements()
        {
            await SeedTransactionTypes();
            await F.Seed(Data.User("cajero"), Data.Cuenta("user-1", "A-1", 100m));

            // This command is sent before SignIn, so no user is signed in; ResetAsync has already
            // signed out any earlier user.
            var noSession = await F.Send(new Create.Command { CCTMovimiento = Movement("user-1", "A-1", 2, "M-1", 10m) });
            F.SignIn("cajero");
            // A-9 does not exist and 9 is not a seeded transaction type. Both failures are read
            // from Message, while the CreateMovementEntity tests read Error.
            var unknown = await F.Send(new Create.Command { CCTMovimiento = Movement("user-1", "A-9", 2, "M-1", 10m) });
            var unknownType = await F.Send(new Create.Command { CCTMovimiento = Movement("user-1", "A-1", 9, "M-1", 10m) });
            // An empty IdCliente and a zero Valor are the two values the validators should reject.
            var incomplete = Movement("", "A-1", 2, "M-1", 0m);

            Assert.False(noSession.IsSuccess);
            Assert.Equal("Cuenta no encontrada", unknown.Message);
            Assert.Equal("Tipo de transacción no encontrado", unknownType.Message);
            // None of the refused commands may leave a movement behind or change the balance of
            // 100.
            Assert.Equal(0, await F.Query(db => db.CCTMovimiento.CountAsync()));
            Assert.Equal(100m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
            // Errors are expected on exactly these two properties, in this order; the filled
            // Cuenta, type and number raise none.
            Assert.Equal(new[] { "CCTMovimiento.IdCliente", "CCTMovimiento.Valor" }, new Create.CommandValidator().Validate(new Create.Command { CCTMovimiento = incomplete }).Errors.Select(e => e.PropertyName));
            // The Edit validator must reject the same movement with the same number of errors.
            Assert.Equal(2, new Edit.CommandValidator().Validate(new Edit.Command { CCTMovimiento = incomplete }).Errors.Count);
            Assert.True(new Create.CommandValidator().Validate(new Create.Command { CCTMovimiento = Movement("user-1", "A-1", 2, "M-1", 10m) }).IsValid);
        }

        [Fact]
        public async Task Movement_CreateMovementEntity_pays_the_agreement()
        {
            await SeedAgreements();
            F.SignIn("cajero");

            // This is an entity payment of agreement CONV-1. The slip B-100 goes in
            // NumeroTransaccion and the amount equals the agreement's Monto of 1000. The type
            // passed is 0, and no transaction types are seeded.
            var result = await F.Send(new CreateMovementEntity.Command { CCTMovimiento = Movement("ENT-1", "CONV-1", 0, "B-100", 1000m) });

            Assert.True(result.IsSuccess, result.Error);
            var convenio = await F.Query(db => db.CATConvenios.SingleAsync(c => c.CodigoInstitucional == "CONV-1"));
            Assert.True(convenio.Pagado);
            Assert.Equal("B-100", convenio.DocumentoContable);
            // The CONV-1 balance must go from 1000 to 0, and the stored movement must have type
            // 10, whatever type the command carried.
            Assert.Equal(0m, await F.Query(db => db.CCTCuenta.Where(c => c.Cuenta == "CONV-1").Select(c => c.SaldoActual).SingleAsync()));
            Assert.Equal(10, (await F.Query(db => db.CCTMovimiento.SingleAsync())).CodigoTipoTransaccion);
        }

        [Fact]
        public async Task Movement_CreateMovementEntity_refuses_a_paid_agreement_a_wrong_amount_and_a_repeated_slip()
        {
            await SeedAgreements();
            F.SignIn("cajero");
            // CONV-1 is paid with slip B-100 first, so the next three commands meet an agreement
            // that is already paid and a slip that is already used.
            await F.Send(new CreateMovementEntity.Command { CCTMovimiento = Movement("ENT-1", "CONV-1", 0, "B-100", 1000m) });

            var paid = await F.Send(new CreateMovementEntity.Command { CCTMovimiento = Movement("ENT-1", "CONV-1", 0, "B-101", 1000m) });
            var wrongAmount = await F.Send(new CreateMovementEntity.Command { CCTMovimiento = Movement("ENT-1", "CONV-2", 0, "B-102", 10m) });
            // The amount 500 matches CONV-2's Monto, so only the reused slip B-100 can cause this
            // refusal.
            var repeated = await F.Send(new CreateMovementEntity.Command { CCTMovimiento = Movement("ENT-1", "CONV-2", 0, "B-100", 500m) });

            Assert.Equal("El convenio ya se encuentra pagado", paid.Error);
            Assert.Equal("El valor no coincide con el total del convenio", wrongAmount.Error);
            Assert.Equal("Ya existe un registro para el numero de boleta", repeated.Error);
            // None of the refusals may mark CONV-2 as paid.
            Assert.False(await F.Query(db => db.CATConvenios.Where(c => c.CodigoInstitucional == "CONV-2").Select(c => c.Pagado).SingleAsync()));
        }

        [Fact]
        public async Task Movement_Edit_replaces_the_movement_and_its_effect_on_the_balance()
        {
            await SeedTransactionTypes();
            // The movement is seeded directly, so the 700 balance does not include it. Edit still
            // reverses its -300 before applying the new value.
            await F.Seed(Data.Cuenta("user-1", "A-1", 700m), Movement("user-1", "A-1", 2, "M-1", 300m));

            var edited = Movement("user-1", "A-1", 2, "M-1", 400m);
            var result = await F.Send(new Edit.Command { CCTMovimiento = edited });
            // No movement M-9 exists. Edit must return null here rather than a failed result.
            var unknown = await F.Send(new Edit.Command { CCTMovimiento = Movement("user-1", "A-1", 2, "M-9", 1m) });

            Assert.True(result.IsSuccess, result.Error);
            Assert.Null(unknown);
            Assert.Equal(400m, (await F.Query(db => db.CCTMovimiento.SingleAsync())).Valor);
            // 700 + 300 reverses the old type-2 movement, and subtracting the edited 400 gives
            // 600.
            Assert.Equal(600m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
        }

        [Fact]
        public async Task Movement_Delete_removes_the_movement_and_restores_the_balance()
        {
            await SeedTransactionTypes();
            await F.Seed(Data.Cuenta("user-1", "A-1", 700m), Movement("user-1", "A-1", 2, "M-1", 300m));

            // Delete identifies a movement by client, account, type and number.
            var result = await F.Send(new Delete.Command { IdCliente = "user-1", Cuenta = "A-1", CodigoTipoTransaccion = 2, NumeroTransaccion = "M-1" });
            var unknown = await F.Send(new Delete.Command { IdCliente = "user-1", Cuenta = "A-9", CodigoTipoTransaccion = 2, NumeroTransaccion = "M-1" });

            Assert.True(result.IsSuccess);
            // An unknown account gives a failed result here, while Edit gave null.
            Assert.False(unknown.IsSuccess);
            Assert.Equal(0, await F.Query(db => db.CCTMovimiento.CountAsync()));
            // Removing the type-2 movement of 300 reverses its effect: 700 + 300 = 1000.
            Assert.Equal(1000m, await F.Query(db => db.CCTCuenta.Select(c => c.SaldoActual).SingleAsync()));
        }

        [Fact]
        public async Task Movement_Details_and_List_read_the_seeded_movements()
        {
            var movement = Movement("user-1", "A-1", 2, "M-1", 300m);
            await F.Seed(movement, Movement("user-1", "A-1", 1, "M-2", 20m));

            // Details also takes the movement's Fecha as part of its key, which only matches
            // because Movement rounds it to whole seconds.
            var details = await F.Send(new Details.Query { IdCliente = "user-1", Cuenta = "A-1", CodigoTipoTransaccion = 2, NumeroTransaccion = "M-1", Fecha = movement.Fecha });
            var missing = await F.Send(new Details.Query { IdCliente = "user-1", Cuenta = "A-1", CodigoTipoTransaccion = 2, NumeroTransaccion = "M-9", Fecha = movement.Fecha });
            var list = await F.Send(new Application.CCTMovimientos.List.Query());

            Assert.Equal(300m, details.Value.Valor);
            // An unknown movement gives a result whose Value is null.
            Assert.Null(missing.Value);
            Assert.Equal(new[] { "M-1", "M-2" }, list.Value.Select(m => m.NumeroTransaccion).OrderBy(n => n));
        }

        /// <summary>
        /// Sets the account type code that the balance report groups by, and returns the same
        /// instance so it can be used inline in Seed.
        /// </summary>
        private static CCTCuenta Typed(CCTCuenta cuenta, string tipo)
        {
            cuenta.IdTipoDeCuenta = tipo;
            return cuenta;
        }

        private static CCTMovimiento Movement(string idCliente, string cuenta, int tipo, string numero, decimal valor)
        {
            // Fecha drops fractions of a second so that the value read back from PostgreSQL, which
            // keeps microseconds, equals the one kept in memory; Details depends on this.
            // FechaRegistro keeps the full time.
            var now = DateTime.Now;
            return new CCTMovimiento
            {
                IdCliente = idCliente,
                Cuenta = cuenta,
                CodigoTipoTransaccion = tipo,
                NumeroTransaccion = numero,
                Fecha = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second),
                Valor = valor,
                EstatusMovimiento = "AC",
                FechaRegistro = now
            };
        }

        /// <summary>
        /// Type 1 adds and type 2 subtracts the movement value, as the balance checks in these
        /// tests show. Only these two codes exist, so code 9 is unknown.
        /// </summary>
        private Task SeedTransactionTypes()
        {
            return F.Seed(new CCTTiposDeTransaccion { CodigoTipoTransaccion = 1, Operacion = "1" }, new CCTTiposDeTransaccion { CodigoTipoTransaccion = 2, Operacion = "-1" });
        }

        private async Task SeedAgreements()
        {
            // Both agreements share one edition and the entity ENT-1. Each has an account named
            // after its CodigoInstitucional whose balance equals its Monto.
            var edicion = Data.Edicion(Data.Curso("CUR-1", "Contabilidad", new AreaFormacion { Nombre = "Finanzas" }), "CONV-1");
            // "cajero" is seeded here, but each test signs it in after this method returns.
            await F.Seed(Data.User("cajero"), new SGTEntidad { IdEntidad = "ENT-1", Entidad = "Ministerio" },
                Data.Cuenta("ENT-1", "CONV-1", 1000m), Data.Cuenta("ENT-1", "CONV-2", 500m),
                new CATConvenios { Fecha = DateTime.Now, CodigoInstitucional = "CONV-1", SGTEntidadIdEntidad = "ENT-1", CATEdiciones = edicion, Monto = 1000m },
                new CATConvenios { Fecha = DateTime.Now, CodigoInstitucional = "CONV-2", SGTEntidadIdEntidad = "ENT-1", CATEdiciones = edicion, Monto = 500m });
        }
    }
}
