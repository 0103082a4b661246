namespace Application.Toolbox
{
    public static class ToolBoxEnums
    {
        /// <summary>
        /// States of an enrolment (CATInscripciones.Estado).
        /// </summary>
        public enum InscripcionesEnum
        {
            Inscrito = 1,
            Aprobado = 2,
            Reprobado = 3
        }

        /// <summary>
        /// Transaction type codes (CCTTiposDeTransaccion.CodigoTipoTransaccion) of a charge and
        /// of its discharge.
        /// </summary>
        public enum TipoMovimientoEnum
        {
            Cargo = 1,
            Descargo = 2
        }
    }
}
