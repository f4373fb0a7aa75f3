using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DorriTix
{
    /// <summary>
    /// Primitiva compartida por todos los logs de diagnóstico del cliente (*.log).
    /// Cada XxxLog nombra su fichero; esta clase solo escribe.
    /// </summary>
    internal static class Registro
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Limit of 512 KB. Once it is exceeded, the file is deleted before the next write, so old
        /// entries are lost, not archived.
        /// </summary>
        private const long MaxBytes = 512L * 1024;

        private static string Ruta(string fichero)
        {
            // Logs are written next to the running executable, whatever the current working
            // directory is.
            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            return Path.Combine(dir, fichero);
        }

        public static void Escribir(string fichero, string mensaje)
        {
            try
            {
                // One lock for every log file serialises the size check, the delete and the append
                // across threads.
                lock (_lock)
                {
                    string ruta = Ruta(fichero);
                    // Rotación simple: si el fichero supera el tamaño máximo se empieza de nuevo.
                    FileInfo fi = new FileInfo(ruta);
                    if (fi.Exists && fi.Length > MaxBytes) fi.Delete();
                    // A file that is just being created starts with a UTF-8 BOM; appends to an
                    // existing file add none.
                    File.AppendAllText(ruta,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + mensaje + Environment.NewLine,
                        new UTF8Encoding(true));
                }
            }
            catch (Exception)
            {
                // El log no debe tumbar la aplicación.
            }
        }

        public static void Excepcion(string fichero, string contexto, Exception ex)
        {
            try
            {
                // Only the deepest inner exception reaches the log.
                Exception e = ex;
                while (e.InnerException != null) e = e.InnerException;
                Escribir(fichero, "ERROR " + contexto + ": " + e.GetType().Name + " -> " + e.Message);
            }
            catch (Exception) { }
        }
    }
}
