using System;

namespace DorriTix
{
    /// <summary>
    /// Resultado de localizar el equipo actual, con su licencia vigente.
    /// </summary>
    public class EquipoConocido
    {
        public bool Encontrado { get; set; }
        public int Idcomp { get; set; }
        public string Empresa { get; set; }
        public bool EsDemo { get; set; }
        /// <summary>
        /// Nullable, so callers must handle a licence that has no end date set.
        /// </summary>
        public DateTime? Hasta { get; set; }
        public string TextKeys { get; set; }
    }
}
