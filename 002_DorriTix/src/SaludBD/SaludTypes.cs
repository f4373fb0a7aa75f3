using System;

namespace DorriTix.SaludBD
{
    /// <summary>
    /// Cabecera parseada de un informe gstat -h: las 4 fronteras de transacciones.
    /// </summary>
    public struct CabeceraGstat
    {
        /// <summary>
        /// Transaction numbers are stored as long because the counters can grow past the int range
        /// on long-lived databases.
        /// </summary>
        public long OldestTransaction;
        public long OldestActive;
        public long OldestSnapshot;
        public long NextTransaction;
    }

    /// <summary>
    /// Una entrada del historial de mantenimiento (backup, verificacion, validacion, sweep y rotacion).
    /// </summary>
    public struct EntradaHistorial
    {
        /// <summary>
        /// As a struct, an unset entry has null strings, false flags and zero counts.
        /// </summary>
        public DateTime Fecha;
        public bool BackupOk;
        public string RutaBackup;
        public long TamanoBackupBytes;
        public bool VerificacionOk;
        public string DetalleVerificacion;
        public bool ValidacionOk;
        public bool SweepHaciaFalta;
        public bool SweepEjecutado;
        public bool SweepOk;
        public int RotacionBorrados;
        public double DuracionTotalSeg;
        public bool OkGlobal;
    }
}
