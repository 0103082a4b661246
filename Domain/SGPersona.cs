/*
 * Personal profile of an application user that shares the user's key: identity documents, names,
 * birth date as text, cultural and language data, residence, phone numbers, academic and
 * professional data, and employment data.
 */
using System.ComponentModel.DataAnnotations;

namespace Domain
{
    public class SGPersona
    {
        /// <summary>
        /// Both key and foreign key to AppUser; DataContext sets a one-to-one link, so each user
        /// has at most one profile.
        /// </summary>
        [Key]
        public string AppUserId { get; set; }
        public AppUser AppUser { get; set; }
        public string DPI { get; set; }
        public string Nombres { get; set; }
        public string Apellidos { get; set; }
        public string NombreCompleto { get; set; }
        /// <summary>
        /// A string, not a DateTime, so no date format is enforced.
        /// </summary>
        public string FechaNacimiento { get; set; }
        public string Genero { get; set; }
        public string IdentidadCultural { get; set; }
        public string ComunidadLinguistica { get; set; }
        public string NIT { get; set; }
        public string Nacionalidad { get; set; }
        public string NumeroPasaporte { get; set; }
        public string ReDepartamento { get; set; }
        public string ReMunicipio { get; set; }
        public string Celular { get; set; }
        public string Telefono { get; set; }
        public string CodigoPais { get; set; }
        public string ImageUrl { get; set; }
        public string ProGradoAcademico { get; set; }
        public string ProProfesionUOficio { get; set; }
        public string ProColegioProfesional { get; set; }
        public string ProNumeroColegiado { get; set; }
        public string LabActividadEconomica { get; set; }
        public string LabEntidad { get; set; }
        public string LabDependencia { get; set; }
        public string LabPuestoFuncional { get; set; }
        public string LabRenglon { get; set; }
        public string LabEmpresa { get; set; }
        public string LabTelefono { get; set; }
        public bool isMigratedUser { get; set; }
        /// <summary>
        /// CATDelegacionId is a required int with no navigation, so it gets no relationship;
        /// SGDelegacionId is nullable and paired with SGDelegacion, so it becomes an optional
        /// foreign key by convention.
        /// </summary>
        public int CATDelegacionId { get; set; }
        public int? SGDelegacionId { get; set; }
        public SGDelegacion SGDelegacion { get; set; }
    }
}
