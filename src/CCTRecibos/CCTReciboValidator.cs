/*
 * FluentValidation rules for a receipt: client and account must be non-empty and the amount above
 * zero, so 0.00 fails.
 */
using Domain;
using FluentValidation;

namespace Application.CCTRecibos
{
    public class CCTReciboValidator : AbstractValidator<CCTRecibo>
    {
        public CCTReciboValidator()
        {
            RuleFor(x => x.IdCliente).NotEmpty();
            RuleFor(x => x.Cuenta).NotEmpty();
            RuleFor(x => x.Monto).GreaterThan(0);
        }
    }
}
