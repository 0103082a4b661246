/*
 * Console entry point that reads appsettings.json with command-line overrides, builds the backend
 * services and creates the database schema. It then sends two MediatR queries and prints the
 * account balances and the course paging totals. Each phase runs in its own scope, so each gets a
 * separate DataContext.
 */
using System;
using System.Threading.Tasks;
using Application.CCTCuentas;
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Persistence;

namespace Example
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Command-line arguments are added last, so they override keys from appsettings.json.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .AddCommandLine(args)
                .Build();

            using var provider = Wiring.AddBackend(new ServiceCollection(), configuration).BuildServiceProvider();

            using (var scope = provider.CreateScope())
            {
                // Finishes before the queries below, so the tables and view exist when they run.
                await scope.ServiceProvider.GetRequiredService<DataContext>().CreateSchemaAsync();
            }

            using (var scope = provider.CreateScope())
            {
                var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();

                var cuentas = await mediator.Send(new List.Query());
                Console.WriteLine($"Cuentas: {cuentas.Value.Count}");
                foreach (var cuenta in cuentas.Value)
                {
                    Console.WriteLine($"  {cuenta.IdCliente} {cuenta.Cuenta} saldo {cuenta.SaldoActual}");
                }

                // Asks for the first page of 10 courses; only the totals are printed, not the
                // items.
                var cursos = await mediator.Send(new Application.CATCurso.List.Query { PageNumber = 1, Size = 10 });
                Console.WriteLine($"Cursos: {cursos.Value.TotalRecords} en {cursos.Value.TotalPages} página(s)");
            }
        }
    }
}
