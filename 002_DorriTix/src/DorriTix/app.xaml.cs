using System;
using System.Windows;
using System.Threading;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {
        // Timer de re-verificación periódica de la licencia.
        private System.Windows.Threading.DispatcherTimer _timerLicencia;

        /// <summary>
        /// This blocks during construction, before OnStartup, so the splash stays up for at least 3
        /// s.
        /// </summary>
        private App()
        {
            // Tiempo mínimo de exposición del splash.
            System.Threading.Thread.Sleep(3000);
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Durante el arranque la aplicación solo termina con un Shutdown() explícito:
            // los diálogos previos a la ventana principal no la cierran.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Diagnóstico de arranque
            ArranqueLog.Paso("=== arranque ===");

            // Sin conexión a la base no se continúa.
            if (!EsperarABase())
            {
                ArranqueLog.Paso("arranque abortado: el usuario decidio salir sin base");
                Shutdown();
                return;
            }

            try
            {
                // LeerParametros runs before the licence branches because those branches read
                // ParametersClass values.
                var dbcon = new SQLClassFB();
                ArranqueLog.Paso("antes de LeerParametros");
                dbcon.LeerParametros();
                ArranqueLog.Paso("despues de LeerParametros");

                // Precedence order: the disable switch first, then first installation, then
                // verification. The first two branches never schedule the periodic re-check.
                if (LicenciaServicio.ControlDesactivado())
                {
                    LicenciaLog.Escribir("*** control de licencias DESACTIVADO (existe licencia.off). Solo para desarrollo. ***");
                    ParametersClass.LicenciaActiva = true;
                }
                else if (LicenciaServicio.EsPrimeraInstalacion(dbcon))
                {
                    LicenciaLog.Escribir("primera instalación (ACTIVAR_DEMO=1): sin datos de empresa todavía, la licencia se da de alta en la configuración inicial");
                }
                else
                {
                    bool suave = ParametersClass.LicenciaModoSuave;
                    var lic = new LicenciaServicio(dbcon);
                    bool vale = lic.Verificar(suave);
                    // In soft mode a failed check does not stop startup, and the re-check is still
                    // scheduled. Only strict mode with a failed check shows the wall.
                    if (!suave && !vale)
                    {
                        // Sin licencia válida se muestra el muro; cerrarlo sin activar
                        // cierra la aplicación.
                        if (!MuroActivacion.Mostrar(lic.Motivo))
                        {
                            LicenciaLog.Escribir("arranque abortado: no se activó en el muro");
                            Shutdown();
                            return;
                        }
                    }
                    ProgramarReverificacion();
                }
            }
            catch (System.Exception ex)
            {
                LicenciaLog.Excepcion("arranque", ex);
                // In soft mode an exception during the licence checks lets startup continue
                // without showing the wall.
                if (!ParametersClass.LicenciaModoSuave)
                {
                    // Fuera del modo suave se pide el muro sin motivo; si no se activa,
                    // la aplicación se cierra.
                    bool activo;
                    // An exception thrown by the wall itself counts as not activated, so it closes
                    // the application instead of escaping OnStartup.
                    try { activo = MuroActivacion.Mostrar(MotivoBloqueo.Ninguno); }
                    catch (System.Exception e2) { LicenciaLog.Excepcion("arranque: muro tras excepción", e2); activo = false; }
                    if (!activo)
                    {
                        LicenciaLog.Escribir("arranque abortado: excepción en licencia y no se activó en el muro");
                        Shutdown();
                        return;
                    }
                }
                // The re-check is scheduled whenever startup continues past an exception.
                ProgramarReverificacion();
            }

            ArranqueLog.Paso("antes de construir WEmple2");
            var wemple = new WEmple2();
            ArranqueLog.Paso("WEmple2 construida");
            // Al cerrar la ventana de login se anotan las ventanas que quedaban abiertas
            // y se termina la aplicación.
            wemple.Closed += (s, args) =>
            {
                // Any failure while listing windows is swallowed so that SalidaLog.Terminar always
                // runs.
                try
                {
                    var vivas = new System.Text.StringBuilder();
                    foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                        vivas.Append(w.GetType().Name).Append(' ');
                    if (vivas.Length > 0)
                        LicenciaLog.Escribir("cierre: quedaban ventanas abiertas -> " + vivas);
                }
                catch { }
                SalidaLog.Terminar("login cerrado (ventana raiz)");
            };
            wemple.Show();
            ArranqueLog.Paso("WEmple2 mostrada (el splash se cierra aqui)");

            // The mode switches only after the login window is shown. Until then, closing a
            // pre-login dialog leaves no window open, and the mode set earlier keeps the
            // application running.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
        }

        // Comprueba que la base conecta antes de cualquier otro diálogo; si falla,
        // ofrece reintentar o salir. Devuelve false si el usuario decide salir.
        private bool EsperarABase()
        {
            // There is no retry limit. The loop ends only on a successful connection or when the
            // user chooses to exit.
            while (true)
            {
                string error;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                bool conecta = new SQLClassFB().ProbarConexion(out error);
                sw.Stop();
                ArranqueLog.Paso("ProbarConexion -> " + (conecta ? "OK" : "FALLO")
                    + " en " + Math.Round(sw.Elapsed.TotalSeconds, 1) + " s");
                if (conecta) return true;

                bool otraVez = WdialogmessageNuevo.Confirmar(error
                    + "\n\n¿Volvemos a intentarlo?",
                    "No se puede abrir la base de datos",
                    null,
                    TipoMensaje.Error, "Reintentar", "Salir", true);
                if (!otraVez) return false;
                ArranqueLog.Paso("el usuario pide reintentar");
                // Recargar runs before every retry, but not before the first attempt.
                ConfigMaquina.Recargar();
            }
        }

        // Re-verificación periódica de la licencia en segundo plano mientras la
        // aplicación está abierta.
        private void ProgramarReverificacion()
        {
            // The first tick comes one full interval after start, not immediately. A value of 6
            // checks every six hours.
            _timerLicencia = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromHours(ParametersClass.HorasEntreVerificaciones)
            };
            // Tick runs on the UI thread, so the check is moved to a pool thread. Its exceptions
            // are caught inside, because nobody awaits the task.
            _timerLicencia.Tick += (s, e) => System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    new LicenciaServicio(new SQLClassFB()).VerificarEnSegundoPlano();
                }
                catch (System.Exception ex)
                {
                    LicenciaLog.Excepcion("re-verificación programada", ex);
                }
            });
            _timerLicencia.Start();
        }
    }


}
