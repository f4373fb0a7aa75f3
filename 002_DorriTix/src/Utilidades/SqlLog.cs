using System;

namespace DorriTix
{
    /// <summary>
    /// Diagnóstico de fallos SQL: cada fallo queda registrado con el error más interno
    /// y el SQL emitido, en Sql.log junto al .exe.
    /// </summary>
    public static class SqlLog
    {
        /// <summary>
        /// Keeps the innermost exception's type and message plus the SQL verbatim, including any
        /// literal values it contains; there is no stack trace.
        /// </summary>
        public static void Fallo(string contexto, string sql, Exception ex)
        {
            try
            {
                // Se desenvuelve la cadena: el error importante suele ser el inner.
                Exception e = ex;
                while (e.InnerException != null) e = e.InnerException;
                Registro.Escribir("Sql.log", "ERROR " + contexto + ": " + e.GetType().Name
                    + " -> " + e.Message + " | SQL: " + (sql ?? string.Empty));
            }
            catch (Exception)
            {
                // El log no debe tumbar nunca la aplicación.
            }
        }
    }
}
