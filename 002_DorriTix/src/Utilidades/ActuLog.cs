using System;

namespace DorriTix
{
    /// <summary>
    /// Registro de diagnóstico de la cadena de actualización, en Actualizacion.log.
    /// </summary>
    public static class ActuLog
    {
        public static void Escribir(string mensaje)
        {
            Registro.Escribir("Actualizacion.log", mensaje);
        }

        /// <summary>
        /// Only the innermost exception's type and message are logged, with no stack trace.
        /// </summary>
        public static void Excepcion(string contexto, Exception ex)
        {
            Registro.Excepcion("Actualizacion.log", contexto, ex);
        }
    }
}
