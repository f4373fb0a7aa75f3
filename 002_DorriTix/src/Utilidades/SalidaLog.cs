using System;
using System.Diagnostics;
using System.Text;

namespace DorriTix
{
    /// <summary>
    /// Registro del CIERRE de la aplicación, en Salida.log: qué ventanas y qué hilos
    /// quedan vivos en el momento de salir.
    /// </summary>
    public static class SalidaLog
    {
        public static void Paso(string mensaje)
        {
            Registro.Escribir("Salida.log", mensaje);
        }

        /// <summary>Estado de las ventanas y de los hilos en el momento de cerrar.</summary>
        public static void Diagnostico(string ruta)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("SALIDA por [").Append(ruta).Append("]  ");
                // Each section catches its own failure and writes "?", so a partial line is still
                // logged.
                try
                {
                    StringBuilder ventanas = new StringBuilder();
                    System.Windows.Application app = System.Windows.Application.Current;
                    // With no WPF Application present, "ninguna" is logged.
                    if (app != null)
                    {
                        foreach (System.Windows.Window w in app.Windows)
                            ventanas.Append(w.GetType().Name).Append(w.IsVisible ? "(visible)" : "(oculta)").Append(' ');
                    }
                    sb.Append("ventanas: ").Append(ventanas.Length > 0 ? ventanas.ToString() : "ninguna");
                }
                catch { sb.Append("ventanas: ?"); }
                try
                {
                    Process p = Process.GetCurrentProcess();
                    sb.Append(" | hilos: ").Append(p.Threads.Count).Append(" -> ");
                    foreach (ProcessThread t in p.Threads)
                    {
                        sb.Append(t.ThreadState);
                        // WaitReason is only available for threads in the Wait state; reading it
                        // for others throws.
                        if (t.ThreadState == System.Diagnostics.ThreadState.Wait)
                            sb.Append(':').Append(t.WaitReason);
                        sb.Append(' ');
                    }
                }
                catch { sb.Append(" | hilos: ?"); }
                Registro.Escribir("Salida.log", sb.ToString());
            }
            catch { /* el registro jamás tumba el cierre */ }
        }

        /// <summary>
        /// Cierre definitivo: registra el diagnóstico, mata el proceso y, si eso no
        /// lo termina, sale con Environment.Exit(0).
        /// </summary>
        public static void Terminar(string ruta)
        {
            // The diagnostic is written first, because Kill ends the process and nothing after it
            // is guaranteed to run.
            Diagnostico(ruta);
            try { Process.GetCurrentProcess().Kill(); } catch { }
            // Reached only if Kill throws or returns before the process has ended.
            try { Environment.Exit(0); } catch { }
        }
    }
}
