using System;

namespace DorriTix
{
    /// <summary>
    /// Registro de diagnóstico del motor de licencia, en Licencia.log.
    /// </summary>
    public static class LicenciaLog
    {
        public static void Escribir(string mensaje)
        {
            Registro.Escribir("Licencia.log", mensaje);
        }

        /// <summary>
        /// Goes through the shared writer, so Licencia.log is emptied once it passes 512 KB.
        /// </summary>
        public static void Excepcion(string contexto, Exception ex)
        {
            Registro.Excepcion("Licencia.log", contexto, ex);
        }
    }
}
