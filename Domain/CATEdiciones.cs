/*
 * One edition of a course: its enrollment window, its run dates, an optional end date, seat limit
 * and current count, and flags for special editions and pre-enrollment.
 */
using System;

namespace Domain
{
    public class CATEdiciones
    {
        public int Id { get; set; }
        public string Nombre { get; set; }
        public int NumeroEdicion { get; set; }
        public string CodigoCuenta { get; set; }
        public DateTime FechaDeInicioInscripcion { get; set; }
        public DateTime FechaDeFinalizacionInscripcion { get; set; }
        public DateTime FechaDeInicioDuracion { get; set; }
        public DateTime FechaDeFinalizacionDuracion { get; set; }
        /// <summary>
        /// Nullable, unlike the four required date fields above it.
        /// </summary>
        public DateTime? FechaFin { get; set; }
        /// <summary>
        /// LimiteCupo and CupoActual are plain integers; this model puts no constraint between
        /// them.
        /// </summary>
        public int LimiteCupo { get; set; }
        public int CupoActual { get; set; }
        public bool EdicionEspecial { get; set; }
        public bool PreInscripcion { get; set; }
        public string AprobadoPor { get; set; }
        public string Catedratico { get; set; }
        public int Year { get; set; }
        public bool is_active { get; set; }
        public int Estado { get; set; }
        /// <summary>
        /// Required link to the course; an edition cannot be stored without one.
        /// </summary>
        public int CATCursosId { get; set; }
        public CATCursos CATCursos { get; set; }
    }
}
