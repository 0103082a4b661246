/*
 * Updates a stored receipt. The incoming CCTRecibo is validated, the existing row is loaded by
 * Id_Recibo, and AutoMapper copies the incoming values onto that tracked entity so EF Core detects
 * the changes when saving.
 */
using System.Threading;
using System.Threading.Tasks;
using Application.Core;
using AutoMapper;
using Domain;
using FluentValidation;
using MediatR;
using Persistence;

namespace Application.CCTRecibos
{
    public class Edit
    {
        public class Command : IRequest<Result<Unit>>
        {
            public CCTRecibo CCTRecibo{ get; set; }
        }

        public class CommandValidator : AbstractValidator<Command>
        {
            public CommandValidator()
            {
                // Applies every CCTReciboValidator rule to the nested receipt.
                RuleFor(x => x.CCTRecibo).SetValidator(new CCTReciboValidator());
            }
        }

        public class Handler : IRequestHandler<Command, Result<Unit>>
        {
            private readonly DataContext _context;
            private readonly IMapper _mapper;
            public Handler(DataContext context, IMapper mapper)
            {
                _mapper = mapper;
                _context = context;
            }
            public async Task<Result<Unit>> Handle(Command request, CancellationToken cancellationToken)
            {
                CCTRecibo CCTRecibo = await _context.CCTRecibo.FindAsync(request.CCTRecibo.Id_Recibo);
                // A missing receipt yields null rather than a Result object.
                if (CCTRecibo == null) return null;

                // Mapping into the existing instance keeps it tracked; if every value equals the
                // stored one, SaveChangesAsync writes no rows and the edit is reported as a
                // failure.
                _mapper.Map(request.CCTRecibo, CCTRecibo);
                var result = await _context.SaveChangesAsync() > 0;
                if (!result) return Result<Unit>.Failure("Error al actualizar datos del tipo de cuenta");

                return Result<Unit>.Success(Unit.Value);
            }
        }

    }
}
