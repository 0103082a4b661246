using System.Linq;
using Persistence;

namespace Application.SetQuery
{
    public class SetQuerys
    {
        private readonly DataContext _context;

        public SetQuerys(DataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Whether a person with this NIT and DPI is registered.
        /// </summary>
        public bool findUser(string nit, string dpi)
        {
            return _context.SGPersona.Any(x => x.NIT == nit && x.DPI == dpi);
        }
    }
}
