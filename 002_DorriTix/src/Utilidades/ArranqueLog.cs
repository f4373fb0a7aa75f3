using System;

namespace DorriTix
{
    /// <summary>
    /// Diagnóstico del arranque, en Arranque.log: un apunte por paso y las excepciones.
    /// </summary>
    public static class ArranqueLog
    {
        public static void Paso(string mensaje)
        {
            Registro.Escribir("Arranque.log", mensaje);
        }

        /// <summary>
        /// Only the innermost exception is written; outer wrappers and the stack trace are dropped.
        /// </summary>
        public static void Excepcion(string contexto, Exception ex)
        {
            Registro.Excepcion("Arranque.log", contexto, ex);
        }
    }
}
