/*
 * FluentValidation rules for a movement: the four key fields must be set and the value positive.
 */
using Domain;
using FluentValidation;

namespace Application.CCTMovimientos
{
    public class CCTMovimientoValidator : AbstractValidator<CCTMovimiento>
    {
        public CCTMovimientoValidator()
        {
            RuleFor(x => x.IdCliente).NotEmpty();
            RuleFor(x => x.Cuenta).NotEmpty();
            // NotEmpty on an int rejects its default, so type code 0 fails validation.
            RuleFor(x => x.CodigoTipoTransaccion).NotEmpty();
            RuleFor(x => x.NumeroTransaccion).NotEmpty();
            RuleFor(x => x.Valor).GreaterThan(0);
        }
    }
}
