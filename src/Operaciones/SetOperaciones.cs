using System;
using System.Linq;
using Application.Interfaces;
using Domain;
using Persistence;

namespace Application.Operaciones
{
    /// <summary>
    /// Account operations shared by the handlers. Nothing here saves: the caller's own
    /// SaveChanges writes what these methods add.
    /// </summary>
    public class SetOperaciones
    {
        private readonly DataContext _context;
        private readonly IUserAccessor _userAccessor;

        public SetOperaciones(DataContext context, IUserAccessor userAccessor)
        {
            _context = context;
            _userAccessor = userAccessor;
        }

        /// <summary>
        /// The signed-in user, or null when there is no session.
        /// </summary>
        public AppUser userHasActiveSession()
        {
            var userName = _userAccessor.GetUsername();
            return _context.Users.FirstOrDefault(x => x.UserName == userName);
        }

        /// <summary>
        /// Adds an active movement to the account, registered by the signed-in user. Returns
        /// false when the movement cannot be added.
        /// </summary>
        public bool CreateMovement(string idCliente, string cuenta, int codigoTipoTransaccion, decimal valor, string numeroTransaccion, int numeroDeDocumentoContable, int tipoPago = 0)
        {
            try
            {
                var now = DateTime.Now;
                _context.CCTMovimiento.Add(new CCTMovimiento
                {
                    IdCliente = idCliente,
                    Cuenta = cuenta,
                    CodigoTipoTransaccion = codigoTipoTransaccion,
                    NumeroTransaccion = numeroTransaccion,
                    Fecha = now,
                    Valor = valor,
                    EstatusMovimiento = "AC",
                    UsuarioRegistro = userHasActiveSession()?.Id,
                    FechaRegistro = now,
                    NumeroDeDocumentoContable = numeroDeDocumentoContable,
                    TipoPago = tipoPago
                });
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The balance after a movement: the operation of its transaction type (1 or -1) gives
        /// the sign of the amount.
        /// </summary>
        public decimal CalculateCurrentBalance(decimal saldoActual, int operacion, decimal monto)
        {
            return saldoActual + operacion * monto;
        }
    }
}
