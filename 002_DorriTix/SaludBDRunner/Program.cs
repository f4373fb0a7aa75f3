using System;

namespace DorriTix.SaludBD
{
    /// <summary>
    /// Arranque de SaludBDRunner: un ciclo completo de salud de la base con los datos de
    /// config.ini ([Base] y [SaludBD]), con el progreso en SaludBD.log. Sale con 0 si el
    /// ciclo acaba bien y con 1 si algun paso falla.
    /// </summary>
    internal static class Program
    {
        private const string Log = "SaludBD.log";

        private static int Main(string[] args)
        {
            try
            {
                Registro.Escribir(Log, "SaludBDRunner: empieza el ciclo de salud de la base");
                SaludBDContexto ctx = SaludBDContexto.DesdeConfigMaquina();
                ResultadoCicloCompleto ciclo = new SaludBDServicio(ctx).EjecutarCicloCompleto(new ProgresoEnLog());
                Registro.Escribir(Log, "SaludBDRunner: ciclo terminado " + (ciclo.OkGlobal ? "OK" : "CON FALLOS")
                                     + " en " + Math.Round(ciclo.Duracion.TotalSeconds, 1) + " s");
                return ciclo.OkGlobal ? 0 : 1;
            }
            catch (Exception ex)
            {
                Registro.Excepcion(Log, "SaludBDRunner", ex);
                return 1;
            }
        }

        // Cada paso al log en cuanto se informa (Progress<T> lo haria en otro hilo, sin orden).
        private sealed class ProgresoEnLog : IProgress<string>
        {
            public void Report(string mensaje)
            {
                Registro.Escribir(Log, mensaje);
            }
        }
    }
}
