/*
 * Tests the Cotizaciones handlers: listing with filters and paging, fetching by id, and updating.
 * Quote builds rows whose CreatedAt is offset by whole days, which fixes the newest-first order.
 * The list result's value is read by reflection through its totalPages and data properties.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Application.Cotizaciones;
using Domain;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    public class QuotesTests : BackendTest
    {
        public QuotesTests(BackendFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task ListCotizaciones_filters_orders_newest_first_and_pages()
        {
            // Created 3, 2 and 1 days ago, so newest first is 2025-001, 2024-002, 2024-001.
            await F.Seed(Quote("COT-2024-001", "Ministerio de Salud", -3), Quote("COT-2024-002", "Ministerio de Finanzas", -2), Quote("COT-2025-001", "Municipalidad", -1));

            // With 3 rows and page size 2, totalPages is 2. Page 1 holds 2025-001 and 2024-002, so
            // page 2 holds only 2024-001.
            var page2 = (await F.Send(new ListCotizaciones.Query { Page = 2, Size = 2 })).Value;
            // "2024" matches both 2024 correlativos, still listed newest first.
            var byCorrelativo = (await F.Send(new ListCotizaciones.Query { Page = 1, Size = 10, Correlativo = "2024" })).Value;
            // "Finanzas" matches only the Ministerio de Finanzas quote.
            var byDestinatario = (await F.Send(new ListCotizaciones.Query { Page = 1, Size = 10, Destinatario = "Finanzas" })).Value;

            Assert.Equal(2, Member(page2, "totalPages"));
            Assert.Equal(new[] { "COT-2024-001" }, Correlativos(page2));
            Assert.Equal(new[] { "COT-2024-002", "COT-2024-001" }, Correlativos(byCorrelativo));
            Assert.Equal(new[] { "COT-2024-002" }, Correlativos(byDestinatario));
        }

        [Fact]
        public async Task GetCotizacion_returns_the_quote_and_refuses_an_unknown_id()
        {
            var quote = Quote("COT-2024-001", "Ministerio de Salud", -1);
            await F.Seed(quote);

            var result = await F.Send(new GetCotizacion.Query { Id = quote.Id });
            // Id 999 is not seeded, so the handler returns an error text instead of a value.
            var missing = await F.Send(new GetCotizacion.Query { Id = 999 });

            Assert.Equal(("COT-2024-001", "Ministerio de Salud", 7), (result.Value.Correlativo, result.Value.Destinatario, result.Value.Convenio));
            Assert.Equal("Cotización no encontrada", missing.Error);
        }

        [Fact]
        public async Task UpdateCotizacion_changes_the_given_fields_and_refuses_an_unknown_id()
        {
            var quote = Quote("COT-2024-001", "Ministerio de Salud", -1);
            await F.Seed(quote);
            var started = new DateTime(2025, 3, 1);

            // Correlativo is not set in the command, so it should stay as seeded.
            var result = await F.Send(new UpdateCotizacion.Command { Id = quote.Id, Destinatario = "Ministerio de Finanzas", Convenio = 9, StartedAt = started });
            var missing = await F.Send(new UpdateCotizacion.Command { Id = 999 });

            Assert.True(result.IsSuccess);
            Assert.Equal("Cotización no encontrada", missing.Error);
            var saved = await F.Query(db => db.Cotizaciones.SingleAsync());
            // Destinatario, Convenio and StartedAt took the new values, and Correlativo kept the
            // old one.
            Assert.Equal(("COT-2024-001", "Ministerio de Finanzas", 9, started), (saved.Correlativo, saved.Destinatario, saved.Convenio, saved.StartedAt.Value));
            // The handler stamps UpdatedAt on save.
            Assert.NotNull(saved.UpdatedAt);
        }

        private static Cotizacion Quote(string correlativo, string destinatario, int days)
        {
            return new Cotizacion { Correlativo = correlativo, Destinatario = destinatario, Dependencia = "Capacitación", Descripcion = "Curso", Nombre = "Ana", Puesto = "Jefa", Convenio = 7, CreatedAt = DateTime.Now.AddDays(days) };
        }

        /// <summary>
        /// Reads a public property by name, because the list result is not used here as a named
        /// type. A missing property makes this throw.
        /// </summary>
        private static object Member(object value, string name)
        {
            return value.GetType().GetProperty(name).GetValue(value);
        }

        private static string[] Correlativos(object value)
        {
            // The data property holds CotizacionDto items; only their correlativos are compared.
            return ((IEnumerable)Member(value, "data")).Cast<ListCotizaciones.CotizacionDto>().Select(c => c.Correlativo).ToArray();
        }
    }
}
