/*
 * Builds a balance report by joining AppUser to CCTCuenta on DPI equal to IdCliente and splitting
 * the rows that have a positive balance by five account type codes. BalanceDetalle holds one line,
 * BalanceByType groups the lines for one type, and ResponseBalance is a section header carrying a
 * date, a time, a record count and the groups. The handler reads all joined rows in one query and
 * sorts them into per-type lists while counting them. It then returns five headers, each holding
 * one group whose lines are ordered by descending debit.
 */
using Domain;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Application.CCTCuentas
{
    /// <summary>
    /// One report line for one account. As the handler fills it, Debito holds the account balance
    /// and Credito is 0.
    /// </summary>
    public class BalanceDetalle
    {
        public string DPI { get; set; }
        public string Nombre { get; set; }

        public decimal Debito { get; set; }

        public decimal Credito { get; set; }

        public string Descripcion { get; set; }

    }
    /// <summary>
    /// A group of lines for one account type. TipoDeCuenta holds a display label set by the
    /// handler, not the stored type code.
    /// </summary>
    public class BalanceByType
    {
        public string TipoDeCuenta { get; set; }

        public decimal TotalDebito { get; set; }

        public decimal TotalCredito { get; set; }

        /// <summary>
        /// Lines of this group, sorted by descending Debito when the handler builds it.
        /// </summary>
        public List<BalanceDetalle> balanceDetalle { get; set; }
    }

    /// <summary>
    /// Header of one report section. The handler creates five, for CHEQ.MONET, AHORRO.COL, PRTPR,
    /// PRTEQ and PRTVE at indexes 0 to 4.
    /// </summary>
    public class ResponseBalance {

        /// <summary>
        /// Fecha and Hora are short date and time strings from the server's local clock, formatted
        /// with the current culture when each header is built.
        /// </summary>
        public string Fecha { get; set; }

        public string Hora { get; set; }

        /// <summary>
        /// Number of lines in this section's group, taken from the matching per-type counter.
        /// </summary>
        public int NumeroDeRegistros { get; set;  }
        public decimal SaldoTotalDebito { get; set; }

        public decimal SaldoTotalCredito { get; set; }

        public  List<BalanceByType> BalancesByType { get; set;  }
    }
    public class ReportBalance
    {
        public class Query : IRequest<Core.Result<List<ResponseBalance>> >
        {
            public string ValorBusqueda { get; set; }
        }

        public class Handler : IRequestHandler<Query, Core.Result<List<ResponseBalance>> >
        {
            private readonly DataContext _context;
            public Handler(DataContext context)
            {
                _context = context;
            }
            public async Task<Core.Result<List<ResponseBalance>> > Handle(Query request, CancellationToken cancellationToken)
            {

                // Collects the CHEQ.MONET lines; each other type has its own list below.
                List<BalanceDetalle> balanceByDetailArray = new List<BalanceDetalle>();
                List<BalanceDetalle> detalleAhorro = new List<BalanceDetalle>();
                List<BalanceDetalle> detallePrestamoTecnico = new List<BalanceDetalle>();
                List<BalanceDetalle> detallePrestamoPersonal = new List<BalanceDetalle>();
                List<BalanceDetalle> detallePrestamoVehiculo = new List<BalanceDetalle>();
                List<ResponseBalance> incomeStatement = new List<ResponseBalance>();
                // Per-type line counters, converted to int for NumeroDeRegistros. Each grows by
                // one exactly when a line is added to its matching list, so a count always equals
                // its list's length.
                decimal valorChequera = 0;
                decimal valorCuentaAhorro = 0;
                decimal valorPrestamoTecnico = 0;
                decimal valorPrestamoPersonal = 0;
                decimal valorPrestamoVehiculo = 0;

                // This is an inner join: a user with no accounts gives no rows, and a user with
                // several accounts gives one row per account. The DPI ordering is later replaced
                // by the debit sort within each group. Because that sort is stable, it survives
                // only among lines with equal debits.
                var balance = await (from a in _context.AppUser
                                     join c in _context.CCTCuenta on a.DPI equals c.IdCliente
                                     orderby a.DPI ascending
                                     select new
                                     {
                                         // Debito and Credito both take SaldoActual, but every
                                         // line built below sets Credito to 0, so balances appear
                                         // only on the debit side.
                                         DPI = a.DPI,
                                         Nombre = a.Nombres + " " + a.Apellidos,
                                         Debito = c.SaldoActual,
                                         Credito = c.SaldoActual,
                                         Descripcion = "Saldo Actual",
                                         TipoDeCuenta = c.IdTipoDeCuenta,
                                         Chequera = a.DPI
                                     }).AsNoTracking().ToListAsync();

                // Each row lands in at most one list, since the five codes differ. A row with any
                // other code, or with a balance of zero or less, is dropped. Example: a CHEQ.MONET
                // row with balance 150 becomes a line with Debito 150 and Credito 0, and
                // valorChequera goes from n to n+1.
                foreach (var item in balance)
                {
                    // The type code comparison is an exact, case-sensitive string match on the
                    // loaded rows.
                    if(item.TipoDeCuenta == "CHEQ.MONET" && item.Debito != null && item.Debito > 0 )
                    {
                        balanceByDetailArray.Add(new BalanceDetalle
                        {
                            DPI = item.DPI,
                            Nombre = item.Nombre,
                            Debito = item.Debito,
                            Credito = 0,
                            Descripcion = item.Descripcion

                        });
                        valorChequera = valorChequera + 1;
                    }
                    if (item.TipoDeCuenta == "AHORRO.COL" && item.Debito != null && item.Debito > 0)
                    {
                        detalleAhorro.Add(new BalanceDetalle
                        {
                            DPI = item.DPI,
                            Nombre = item.Nombre,
                            Debito = item.Debito,
                            Credito = 0,
                            Descripcion = item.Descripcion

                        });
                        valorCuentaAhorro = valorCuentaAhorro + 1;
                    }
                    if (item.TipoDeCuenta == "PRTEQ" && item.Debito != null && item.Debito > 0)
                    {
                        detallePrestamoTecnico.Add(new BalanceDetalle
                        {
                            DPI = item.DPI,
                            Nombre = item.Nombre,
                            Debito = item.Debito,
                            Credito = 0,
                            Descripcion = item.Descripcion

                        });
                        valorPrestamoTecnico = valorPrestamoTecnico + 1;
                    }
                    if (item.TipoDeCuenta == "PRTPR" && item.Debito != null && item.Debito > 0)
                    {
                        detallePrestamoPersonal.Add(new BalanceDetalle
                        {
                            DPI = item.DPI,
                            Nombre = item.Nombre,
                            Debito = item.Debito,
                            Credito = 0,
                            Descripcion = item.Descripcion

                        });
                        valorPrestamoPersonal = valorPrestamoPersonal + 1;
                    }
                    if (item.TipoDeCuenta == "PRTVE" && item.Debito != null && item.Debito > 0)
                    {
                        detallePrestamoVehiculo.Add(new BalanceDetalle
                        {
                            DPI = item.DPI,
                            Nombre = item.Nombre,
                            Debito = item.Debito,
                            Credito = 0,
                            Descripcion = item.Descripcion

                        });
                        valorPrestamoVehiculo = valorPrestamoVehiculo + 1;
                    }
                 



                }
                // Header 0 is the CHEQ.MONET section; its group is attached right below, before
                // that list is cleared.
                incomeStatement.Add(new ResponseBalance
                {
                    Fecha = DateTime.Now.ToShortDateString(),
                    Hora = DateTime.Now.ToShortTimeString(),
                    NumeroDeRegistros = Convert.ToInt32(valorChequera),
                    SaldoTotalDebito = 0,
                    SaldoTotalCredito = 0,
                    BalancesByType = new List<BalanceByType>()

                });
                // The sort is finished with ToList, so the group keeps its own copy of the lines.
                // Clearing that list afterwards does not empty groups already added.
                incomeStatement[0].BalancesByType.Add(new BalanceByType
                {
                    TipoDeCuenta = "Cheque Monetario",
                    TotalDebito = 0,
                    TotalCredito = 0,
                    balanceDetalle = balanceByDetailArray.OrderByDescending(x=>x.Debito).ToList()


                });
                // The checking lines' list is cleared once its group is built; each other type
                // keeps its lines in its own list, and each group goes to its type's header.
                balanceByDetailArray.Clear();
                // Headers 1 to 4 are created before their groups, so each group's index below must
                // match the order of these Add calls: 1 AHORRO.COL, 2 PRTPR, 3 PRTEQ, 4 PRTVE.
                incomeStatement.Add(new ResponseBalance
                {
                    Fecha = DateTime.Now.ToShortDateString(),
                    Hora = DateTime.Now.ToShortTimeString(),
                    NumeroDeRegistros = Convert.ToInt32(valorCuentaAhorro),
                    SaldoTotalDebito = 0,
                    SaldoTotalCredito = 0,
                    BalancesByType = new List<BalanceByType>()
                });
                incomeStatement.Add(new ResponseBalance
                {
                    Fecha = DateTime.Now.ToShortDateString(),
                    Hora = DateTime.Now.ToShortTimeString(),
                    NumeroDeRegistros = Convert.ToInt32(valorPrestamoPersonal),
                    SaldoTotalDebito = 0,
                    SaldoTotalCredito = 0,
                    BalancesByType = new List<BalanceByType>()
                });
                incomeStatement.Add(new ResponseBalance
                {
                    Fecha = DateTime.Now.ToShortDateString(),
                    Hora = DateTime.Now.ToShortTimeString(),
                    NumeroDeRegistros = Convert.ToInt32(valorPrestamoTecnico),
                    SaldoTotalDebito = 0,
                    SaldoTotalCredito = 0,
                    BalancesByType = new List<BalanceByType>()
                });
                incomeStatement.Add(new ResponseBalance
                {
                    Fecha = DateTime.Now.ToShortDateString(),
                    Hora = DateTime.Now.ToShortTimeString(),
                    NumeroDeRegistros = Convert.ToInt32(valorPrestamoVehiculo),
                    SaldoTotalDebito = 0,
                    SaldoTotalCredito = 0,
                    BalancesByType = new List<BalanceByType>()
                });
                // Index 1 is the header whose count comes from valorCuentaAhorro.
                incomeStatement[1].BalancesByType.Add(new BalanceByType
                {
                    TipoDeCuenta = "Cuenta de Ahorro",
                    TotalDebito = 0,
                    TotalCredito = 0,
                    balanceDetalle = detalleAhorro.OrderByDescending(x => x.Debito).ToList()


                });
                // PRTEQ lines, labelled Préstamo de Consumo, go to index 3, the header counted
                // with valorPrestamoTecnico. Reordering the header Adds above would pair counts
                // with the wrong groups.
                incomeStatement[3].BalancesByType.Add(new BalanceByType
                {
                    TipoDeCuenta = "Préstamo de Consumo",
                    TotalDebito = 0,
                    TotalCredito = 0,
                    balanceDetalle = detallePrestamoTecnico.OrderByDescending(x => x.Debito).ToList()


                });
                // PRTPR lines go to index 2 even though this call runs after the index 3 one; only
                // the index decides which header a group joins.
                incomeStatement[2].BalancesByType.Add(new BalanceByType
                {
                    TipoDeCuenta = "Préstamo Personal",
                    TotalDebito = 0,
                    TotalCredito = 0,
                    balanceDetalle = detallePrestamoPersonal.OrderByDescending(x => x.Debito).ToList()


                });
                // Index 4 is the PRTVE header counted with valorPrestamoVehiculo.
                incomeStatement[4].BalancesByType.Add(new BalanceByType
                {
                    TipoDeCuenta = "Préstamo de Vehículo",
                    TotalDebito = 0,
                    TotalCredito = 0,
                    balanceDetalle = detallePrestamoVehiculo.OrderByDescending(x => x.Debito).ToList()


                });

                // Always succeeds with five headers. With no qualifying rows, each header still
                // exists with a count of 0 and one empty group.
                return Core.Result<List<ResponseBalance>>.Success(incomeStatement);
            }
        }
    }
}
