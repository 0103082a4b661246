/*
 * Checks that the database has the VStudentsGrades view, using a raw information_schema query; the
 * ::int cast and "Value" alias let SqlQueryRaw<int> read the count. It then seeds two accounts and
 * checks that the CCTCuentas List query returns both client ids and the 150 balance.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Tests
{
    public class SchemaTests : BackendTest
    {
        public SchemaTests(BackendFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public async Task Schema_and_view_exist_and_CCTCuentas_List_returns_the_seeded_accounts()
        {
            var view = await F.Query(db => db.Database.SqlQueryRaw<int>("SELECT count(*)::int AS \"Value\" FROM information_schema.views WHERE table_name = 'VStudentsGrades'").SingleAsync());
            Assert.Equal(1, view);

            await F.Seed(Data.Cuenta("cliente-1", "11-01-01-26", 150m), Data.Cuenta("cliente-2", "11-01-02-26", 0m));

            var result = await F.Send(new Application.CCTCuentas.List.Query());

            Assert.True(result.IsSuccess);
            Assert.Equal(new[] { "cliente-1", "cliente-2" }, result.Value.Select(c => c.IdCliente).OrderBy(x => x));
            Assert.Equal(150m, result.Value.Single(c => c.IdCliente == "cliente-1").SaldoActual);
        }
    }
}
