/*
 * AutoMapper maps each of four entities onto its own type, copying matching properties from one
 * instance onto another.
 */
using AutoMapper;
using Domain;

namespace Application.Core
{
    public class MappingProfiles : Profile
    {
        public MappingProfiles()
        {
            CreateMap<CCTCuenta, CCTCuenta>();
            CreateMap<CCTMovimiento, CCTMovimiento>();
            CreateMap<CCTRecibo, CCTRecibo>();
            CreateMap<CATCursos, CATCursos>();
        }
    }
}
