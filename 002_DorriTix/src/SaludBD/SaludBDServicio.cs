/*
 * Runs a maintenance cycle on a Firebird database by launching the gbak, gfix and gstat
 * command-line tools, and by reading row counts through FbConnection. Each public step (backup,
 * test restore, validation, conditional sweep, rotation) returns its own result object. Each step
 * sends readable progress lines to an optional IProgress<string>, and most failures end up in
 * result fields and messages rather than exceptions. EjecutarCicloCompleto runs the steps in order
 * and skips the test restore when the backup did not succeed. It stops starting validation and
 * sweep once cancellation is requested, always rotates, and appends one summary line to a TSV
 * history in the backup folder. Paths, credentials, server details and tool locations all come
 * from the context object given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;

namespace DorriTix.SaludBD
{
    /// <summary>
    /// Motor del backup diario + verificacion de la base de datos Firebird de DorriTix.
    ///
    /// Hace el backup con gbak, lo comprueba restaurandolo a un temporal y comparando el numero de filas de cada
    /// tabla, valida la base con gfix -v -full, hace sweep solo si hace falta, rota los backups y guarda un historial.
    ///
    /// ESTO ES EL NUCLEO: funciones independientes de la interfaz (sin WPF, sin MessageBox). Quien lo use solo
    /// tiene que llamarlas y pintar el progreso que se va reportando.
    /// </summary>
    public sealed class SaludBDServicio
    {
        /// <summary>
        /// Read-only after construction; every step reads its database path, tool paths, folder and
        /// credentials from here.
        /// </summary>
        private readonly SaludBDContexto _ctx;

        // Topes de tiempo por operacion (ningun proceso de fondo lleva timeout 0).
        private static readonly TimeSpan TiempoMaxBackup = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Like the backup limit, each of these becomes the WaitForExit limit inside
        /// EjecutarProceso. When it is exceeded the child process is killed and the step is marked
        /// Interrumpido instead of failed.
        /// </summary>
        private static readonly TimeSpan TiempoMaxRestaurar = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan TiempoMaxGfixFull = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan TiempoMaxSweep = TimeSpan.FromMinutes(20);
        private static readonly TimeSpan TiempoMaxGstat = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Rejecting a null context here lets every later method use _ctx without its own null
        /// checks.
        /// </summary>
        public SaludBDServicio(SaludBDContexto ctx)
        {
            if (ctx == null) throw new ArgumentNullException("ctx");
            _ctx = ctx;
        }

        // ============================================================
        //  BACKUP  (gbak -b)
        // ============================================================
        public ResultadoBackup HacerBackup(IProgress<string> progreso = null, CancellationToken ct = default(CancellationToken))
        {
            // Ok starts false and every early return leaves it so, which means Ok is only true
            // after gbak has exited with code 0.
            ResultadoBackup r = new ResultadoBackup();

            // Preconditions are checked in order: database file, gbak executable, backup folder,
            // free space. Each abort returns before any .fbk file is created.
            if (!File.Exists(_ctx.RutaDb))
            {
                r.Mensaje = "no se encuentra la base en '" + _ctx.RutaDb + "'";
                Reportar(progreso, "backup ABORTADO: " + r.Mensaje);
                return r;
            }
            if (!File.Exists(_ctx.GbakExe))
            {
                r.Mensaje = "no se encuentra gbak.exe en '" + _ctx.CarpetaFirebird + "'";
                Reportar(progreso, "backup ABORTADO: " + r.Mensaje);
                return r;
            }

            // CreateDirectory does nothing when the folder already exists, so this only fails on
            // real I/O or permission problems.
            try { Directory.CreateDirectory(_ctx.CarpetaBackups); }
            catch (Exception ex)
            {
                r.Mensaje = "no se pudo crear la carpeta de backups: " + ex.Message;
                Reportar(progreso, "backup ABORTADO: " + r.Mensaje);
                return r;
            }

            // Limpieza preventiva de temporales de verificacion olvidados por una pasada anterior que se
            // quedara colgada a mitad de camino (por si acaso).
            LimpiarTemporalesDeVerificacionAntiguos(_ctx.CarpetaBackups, progreso);

            // The free-space check runs after the cleanup above, so space freed by deleting stale
            // temporaries already counts. When the drive cannot be read, EspacioLibreEnDisco gives
            // 0 and that value is what HaySitio receives.
            long tamDb = new FileInfo(_ctx.RutaDb).Length;
            long necesario = GuardaEspacio.BytesNecesarios(tamDb, GuardaEspacio.MargenPorDefectoBytes);
            long libre = EspacioLibreEnDisco(_ctx.CarpetaBackups);
            if (!GuardaEspacio.HaySitio(libre, necesario))
            {
                // Saltado marks lack of space as different from a gbak failure, but Ok stays
                // false, so the full cycle still counts it against okGlobal.
                r.Saltado = true;
                r.Mensaje = "espacio libre insuficiente en '" + _ctx.CarpetaBackups + "' (libre=" + FormatoMB(libre)
                          + ", hacen falta " + FormatoMB(necesario) + "). La base sigue intacta.";
                Reportar(progreso, "backup SALTADO: " + r.Mensaje);
                return r;
            }

            // The timestamped name, e.g. DBTPV_<yyyyMMdd>_140509.fbk for a run at 14:05:09,
            // matches the DBTPV_*.fbk pattern Rotar lists. That makes every backup made here
            // subject to rotation.
            string rutaFbk = Path.Combine(_ctx.CarpetaBackups, "DBTPV_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".fbk");
            // The path is recorded before gbak runs; the cycle later checks both RutaBackup and Ok
            // before treating it as a usable backup.
            r.RutaBackup = rutaFbk;

            // With empty options ArgsConCredenciales yields -user "U" -password "P" "<db>", and
            // the quoted target path goes last, giving gbak -b its source-then-target order.
            string args = "-b " + ArgsConCredenciales("", _ctx.Usuario, _ctx.Clave, _ctx.RutaDb).Trim() + " " + Comillas(rutaFbk);
            Reportar(progreso, "backup: arrancando gbak -b ...");
            Stopwatch sw = Stopwatch.StartNew();
            string salida;
            int codigo;
            bool interrumpido;
            // A false return can mean either that the process failed to start or that it was
            // stopped, so the interrupted flag is examined first to report timeouts and
            // cancellations separately.
            bool ok = EjecutarProceso(_ctx.GbakExe, args, TiempoMaxBackup, ct, out salida, out codigo, out interrumpido);
            sw.Stop();
            r.Duracion = sw.Elapsed;

            if (interrumpido)
            {
                r.Interrumpido = true;
                r.Mensaje = "interrumpido tras superar " + TiempoMaxBackup.TotalMinutes + " min (o cancelado). La base viva no se ha tocado -gbak backup solo lee-.";
                // The possibly partial .fbk is deleted so that a truncated file does not sit among
                // the DBTPV_*.fbk files that rotation counts.
                BorrarSiExiste(rutaFbk);
                Reportar(progreso, "backup INTERRUMPIDO: " + r.Mensaje);
                return r;
            }
            if (!ok || codigo != 0)
            {
                // codigo stays at -1 when the process never started, because that is the default
                // EjecutarProceso assigns before launching.
                r.Mensaje = "fallo (codigo=" + codigo + "): " + salida;
                BorrarSiExiste(rutaFbk);
                Reportar(progreso, "backup FALLO: " + r.Mensaje);
                return r;
            }

            r.Ok = true;
            // If gbak returned 0 but the file is absent, the size is recorded as 0 rather than
            // throwing.
            r.TamanoBytes = File.Exists(rutaFbk) ? new FileInfo(rutaFbk).Length : 0;
            r.Mensaje = "OK -> " + Path.GetFileName(rutaFbk) + " (" + FormatoMB(r.TamanoBytes) + ") en "
                      + Math.Round(r.Duracion.TotalSeconds, 1) + " s";
            Reportar(progreso, "backup: " + r.Mensaje);
            return r;
        }

        // ============================================================
        //  VERIFICACION POR RESTAURACION DE PRUEBA  (gbak -c a un temporal)
        // ============================================================
        public ResultadoVerificacion VerificarBackup(string rutaBackup, IProgress<string> progreso = null, CancellationToken ct = default(CancellationToken))
        {
            // Ok stays false on every path except a full restore followed by matching row counts.
            ResultadoVerificacion r = new ResultadoVerificacion();
            if (string.IsNullOrEmpty(rutaBackup) || !File.Exists(rutaBackup))
            {
                r.Detalle = "no existe '" + rutaBackup + "'";
                Reportar(progreso, "verificacion ABORTADA: " + r.Detalle);
                return r;
            }

            // The temporary database goes in the backup's own folder, named with the first 8 hex
            // characters of a new GUID. When that folder is CarpetaBackups, the _verificacion_tmp_
            // prefix lets LimpiarTemporalesDeVerificacionAntiguos find leftovers from a stalled
            // pass.
            string carpeta = Path.GetDirectoryName(Path.GetFullPath(rutaBackup));
            string dbTemporal = Path.Combine(carpeta, "_verificacion_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".fdb");

            // The try/finally guarantees the temporary file is removed on every return path below,
            // including the two row-count failures.
            try
            {
                Reportar(progreso, "verificacion: restaurando a un temporal para comprobar ...");
                Stopwatch sw = Stopwatch.StartNew();
                string salida;
                int codigo;
                bool interrumpido;
                // gbak -c creates a new database from the backup, so the randomly named target
                // keeps this restore away from the live database file.
                bool ok = EjecutarProceso(_ctx.GbakExe,
                    "-c " + ArgsConCredenciales("", _ctx.Usuario, _ctx.Clave, rutaBackup).Trim() + " " + Comillas(dbTemporal),
                    TiempoMaxRestaurar, ct, out salida, out codigo, out interrumpido);
                sw.Stop();
                r.Duracion = sw.Elapsed;

                if (interrumpido)
                {
                    r.Interrumpido = true;
                    r.Detalle = "la restauracion de prueba se interrumpio (timeout o cancelacion). BACKUP NO VERIFICADO esta vez.";
                    Reportar(progreso, "verificacion INTERRUMPIDA: " + r.Detalle);
                    return r;
                }
                // An exit code of 0 without the restored file is still treated as an unusable
                // backup.
                if (!(ok && codigo == 0) || !File.Exists(dbTemporal))
                {
                    r.Detalle = "BACKUP NO SIRVE -no se pudo restaurar- (codigo=" + codigo + "): " + salida;
                    Reportar(progreso, "verificacion: " + r.Detalle);
                    return r;
                }

                // Restauracion correcta: comprobar que las tablas con datos traen las mismas filas que la base viva.
                // Si alguna de las dos no se puede leer, se declara en vez de dar el backup por verificado.
                string cadenaViva = CadenaConexion(_ctx.Servidor, _ctx.Puerto, _ctx.Usuario, _ctx.Clave, _ctx.RutaDb);
                // Both connections share the live database's server, port and credentials and
                // differ only in the database path.
                string cadenaTemporal = CadenaConexion(_ctx.Servidor, _ctx.Puerto, _ctx.Usuario, _ctx.Clave, dbTemporal);

                Dictionary<string, long> conteosVivos;
                Dictionary<string, long> conteosTemporal;
                // Separate try blocks make the message say which side could not be read; in both
                // cases Ok remains false and the finally block still deletes the temporary file.
                try { conteosVivos = ContarTodasLasTablas(cadenaViva); }
                catch (Exception ex)
                {
                    r.Detalle = "no se pudieron contar las tablas de la base VIVA: " + ex.Message;
                    Reportar(progreso, "verificacion: " + r.Detalle);
                    return r;
                }
                try { conteosTemporal = ContarTodasLasTablas(cadenaTemporal); }
                catch (Exception ex)
                {
                    r.Detalle = "no se pudieron contar las tablas del RESTAURADO: " + ex.Message;
                    Reportar(progreso, "verificacion: " + r.Detalle);
                    return r;
                }

                // The count of compared tables is taken from the live database's table list.
                r.TablasComparadas = conteosVivos.Count;
                string resumen;
                // The verdict and the text after the prefix both come from
                // VerificacionConteos.Coinciden, which fills resumen.
                bool coinciden = VerificacionConteos.Coinciden(conteosVivos, conteosTemporal, out resumen);
                r.Ok = coinciden;
                r.Detalle = (coinciden ? "BACKUP VERIFICADO -" : "BACKUP NO SIRVE -") + resumen;
                Reportar(progreso, "verificacion en " + Math.Round(r.Duracion.TotalSeconds, 1) + " s: " + r.Detalle);
                return r;
            }
            finally
            {
                // SIEMPRE se borra el temporal, se pase o no la verificacion.
                BorrarSiExiste(dbTemporal);
            }
        }

        // ============================================================
        //  GFIX -v FULL  (validacion a fondo de la base)
        // ============================================================
        public ResultadoValidacion Validar(IProgress<string> progreso = null, CancellationToken ct = default(CancellationToken))
        {
            // Ejecutado stays false on every path except a completed gfix run, so callers can tell
            // "not run" from "ran with warnings".
            ResultadoValidacion r = new ResultadoValidacion();
            if (!File.Exists(_ctx.RutaDb) || !File.Exists(_ctx.GfixExe))
            {
                r.Salida = "falta la base o gfix.exe";
                Reportar(progreso, "validacion NO SE PUDO EJECUTAR: " + r.Salida);
                return r;
            }

            Reportar(progreso, "validacion: gfix -v -full ...");
            Stopwatch sw = Stopwatch.StartNew();
            string salida;
            int codigo;
            bool interrumpido;
            // The arguments come out as -v -full -user "U" -password "P" "<db>".
            bool ok = EjecutarProceso(_ctx.GfixExe,
                ArgsConCredenciales("-v -full", _ctx.Usuario, _ctx.Clave, _ctx.RutaDb),
                TiempoMaxGfixFull, ct, out salida, out codigo, out interrumpido);
            sw.Stop();
            r.Duracion = sw.Elapsed;
            r.Salida = salida;
            r.CodigoSalida = codigo;

            if (interrumpido)
            {
                r.Interrumpido = true;
                Reportar(progreso, "validacion INTERRUMPIDA tras " + TiempoMaxGfixFull.TotalMinutes + " min (o cancelada). No se ha tocado nada -gfix -v -full solo lee-.");
                return r;
            }
            // Interruption was handled just above, so a false result here means gfix could not be
            // started or the launch threw.
            if (!ok)
            {
                Reportar(progreso, "validacion: NO SE PUDO EJECUTAR gfix");
                return r;
            }

            r.Ejecutado = true;
            // Passing needs both exit code 0 and no problem keyword in the text. For example, a
            // zero exit whose output mentions "checksum" is reported as CON AVISOS.
            r.Ok = (codigo == 0) && !TieneIndicioDeProblema(salida);
            Reportar(progreso, "validacion: " + (r.Ok ? "sin problemas" : "CON AVISOS (revisar)") + " (codigo=" + codigo + ")");
            return r;
        }

        // ============================================================
        //  SWEEP CONDICIONADO  (gstat -h + gfix -sweep, solo si hace falta)
        // ============================================================
        public ResultadoSweep BarrerSiHaceFalta(IProgress<string> progreso = null, CancellationToken ct = default(CancellationToken))
        {
            ResultadoSweep r = new ResultadoSweep();
            // The threshold is stored first so it is visible in the result even when the step
            // aborts early.
            r.Umbral = SweepDecision.UmbralPorDefecto;
            // All three files are required because gstat reads the header and gfix performs the
            // sweep.
            if (!File.Exists(_ctx.RutaDb) || !File.Exists(_ctx.GstatExe) || !File.Exists(_ctx.GfixExe))
            {
                Reportar(progreso, "sweep: NO SE PUDO LEER gstat/gfix");
                return r;
            }

            Reportar(progreso, "sweep: leyendo gstat -h ...");
            string salida;
            int codigo;
            bool interrumpido;
            // Only startup failure and interruption block the decision here; the gstat exit code
            // is not inspected, and the captured text goes straight to the parser.
            bool ok = EjecutarProceso(_ctx.GstatExe,
                ArgsConCredenciales("-h", _ctx.Usuario, _ctx.Clave, _ctx.RutaDb),
                TiempoMaxGstat, ct, out salida, out codigo, out interrumpido);

            if (!ok || interrumpido)
            {
                Reportar(progreso, "sweep: no se pudo leer gstat -h; no hay decision fiable esta vez.");
                return r;
            }

            CabeceraGstat cabecera = GstatParser.Parsear(salida);
            // LeidoOk is set only once the header has been parsed, so the fields below are
            // meaningful only when it is true.
            r.LeidoOk = true;
            r.Oldest = cabecera.OldestTransaction;
            r.Next = cabecera.NextTransaction;
            // Both the gap and the yes/no decision are worked out by SweepDecision from the parsed
            // header and the stored threshold.
            r.Brecha = SweepDecision.Brecha(cabecera);
            r.HaciaFalta = SweepDecision.HaceFalta(cabecera, r.Umbral);
            Reportar(progreso, "sweep: oldest=" + r.Oldest + " next=" + r.Next + " brecha=" + r.Brecha + " umbral=" + r.Umbral
                             + " -> " + (r.HaciaFalta ? "hace falta" : "no hace falta"));

            // When no sweep is needed the step counts as successful, with Ejecutado left false.
            if (!r.HaciaFalta)
            {
                r.Ok = true;
                return r;
            }

            // Ejecutado is set before launching, so it reads true even when the sweep is later
            // interrupted or fails.
            r.Ejecutado = true;
            Stopwatch sw = Stopwatch.StartNew();
            string salidaSweep;
            int codigoSweep;
            bool interrumpidoSweep;
            bool okSweep = EjecutarProceso(_ctx.GfixExe,
                ArgsConCredenciales("-sweep", _ctx.Usuario, _ctx.Clave, _ctx.RutaDb),
                TiempoMaxSweep, ct, out salidaSweep, out codigoSweep, out interrumpidoSweep);
            sw.Stop();
            r.Duracion = sw.Elapsed;

            if (interrumpidoSweep)
            {
                r.Interrumpido = true;
                Reportar(progreso, "sweep INTERRUMPIDO tras " + TiempoMaxSweep.TotalMinutes + " min (o cancelado). Se reintentara en la proxima pasada; la base sigue operativa.");
                return r;
            }
            // Success needs gfix to have finished in time and to have exited with code 0.
            r.Ok = okSweep && codigoSweep == 0;
            Reportar(progreso, r.Ok
                ? "sweep completado en " + Math.Round(r.Duracion.TotalSeconds, 1) + " s"
                : "sweep con fallo (codigo=" + codigoSweep + "): " + salidaSweep);
            return r;
        }

        // ============================================================
        //  ROTACION DE BACKUPS  (los 14 mas recientes se quedan)
        // ============================================================
        public ResultadoRotacion Rotar(IProgress<string> progreso = null)
        {
            // Rotar takes no cancellation token and catches its own errors, so the cycle can
            // always call it last.
            ResultadoRotacion r = new ResultadoRotacion();
            try
            {
                Directory.CreateDirectory(_ctx.CarpetaBackups);
                // Only files matching DBTPV_*.fbk are considered, so historial.tsv and the
                // _verificacion_tmp_ files are never candidates. Each backup is dated by its last
                // write time, not by the timestamp in its name.
                List<BackupInfo> backups = Directory.GetFiles(_ctx.CarpetaBackups, "DBTPV_*.fbk")
                    .Select(ruta => new BackupInfo(ruta, File.GetLastWriteTime(ruta)))
                    .ToList();
                // The choice of which files to delete, and how many to keep, belongs to
                // Rotacion.SeleccionarParaBorrar.
                List<BackupInfo> sobrantes = Rotacion.SeleccionarParaBorrar(backups, Rotacion.MantenerPorDefecto);
                // Conservados comes from the selection itself, not from how the deletes below turn
                // out.
                r.Conservados = backups.Count - sobrantes.Count;
                foreach (BackupInfo s in sobrantes)
                {
                    // A per-file try lets one locked or missing file be reported without stopping
                    // the remaining deletions.
                    try
                    {
                        File.Delete(s.Ruta);
                        r.Borrados.Add(s.Ruta);
                        Reportar(progreso, "rotacion: borrado " + Path.GetFileName(s.Ruta) + " (" + s.Fecha.ToString("yyyy-MM-dd HH:mm") + ")");
                    }
                    catch (Exception ex) { Reportar(progreso, "rotacion: ERROR borrando " + s.Ruta + ": " + ex.Message); }
                }
                if (sobrantes.Count == 0) Reportar(progreso, "rotacion: nada que borrar (se mantienen como mucho " + Rotacion.MantenerPorDefecto + ")");
            }
            catch (Exception ex) { Reportar(progreso, "rotacion: ERROR listando backups en " + _ctx.CarpetaBackups + ": " + ex.Message); }
            return r;
        }

        // ============================================================
        //  CICLO COMPLETO  (backup -> verificar -> validar -> sweep -> rotar -> estado de la subida a la nube)
        //  Si el backup falla, la verificacion NO se hace; el resto del ciclo (validar/sweep) si sigue,
        //  porque no depende del backup.
        // ============================================================
        public ResultadoCicloCompleto EjecutarCicloCompleto(IProgress<string> progreso = null, CancellationToken ct = default(CancellationToken))
        {
            ResultadoCicloCompleto ciclo = new ResultadoCicloCompleto();
            ciclo.Inicio = DateTime.Now;
            ciclo.SubidaNubeActivada = _ctx.SubidaNubeActivada;
            Stopwatch totalSw = Stopwatch.StartNew();
            // okGlobal starts true and is cleared only by a step that actually ran and did not
            // return Ok. Steps skipped because of cancellation leave it untouched.
            bool okGlobal = true;

            Reportar(progreso, "base: " + _ctx.RutaDb + "  |  backups en: " + _ctx.CarpetaBackups
                             + "  |  subida a la nube: " + (_ctx.SubidaNubeActivada ? "activada" : "desactivada"));

            ciclo.Backup = HacerBackup(progreso, ct);
            if (!ciclo.Backup.Ok) okGlobal = false;

            // Cancellation is checked between steps; a step already running is stopped through the
            // token passed down to EjecutarProceso.
            if (ciclo.Backup.Ok && !ct.IsCancellationRequested)
            {
                ciclo.Verificacion = VerificarBackup(ciclo.Backup.RutaBackup, progreso, ct);
                if (!ciclo.Verificacion.Ok) okGlobal = false;
            }

            // Validacion y sweep no dependen del backup: se hacen siempre que no se haya pulsado cancelar.
            if (!ct.IsCancellationRequested)
            {
                ciclo.Validacion = Validar(progreso, ct);
                if (!ciclo.Validacion.Ok) okGlobal = false;
            }
            if (!ct.IsCancellationRequested)
            {
                ciclo.Sweep = BarrerSiHaceFalta(progreso, ct);
                if (!ciclo.Sweep.Ok) okGlobal = false;
            }

            // Rotation runs even after cancellation, since it is neither guarded by the token nor
            // given one.
            ciclo.Rotacion = Rotar(progreso);

            // ------------------------------------------------------------------
            //  SUBIDA A LA NUBE: solo informa del estado; NO llama a ninguna API.
            // ------------------------------------------------------------------
            if (!_ctx.SubidaNubeActivada)
            {
                // This branch and the two below only build a status message; nothing is uploaded.
                ciclo.MensajeSubidaNube = "desactivada (config.ini [SaludBD] SubidaNube=false). El backup local es la copia que cuenta: si no hay conexion cuando hace falta restaurar, una copia solo-en-la-nube no serviria de nada.";
            }
            else if (ciclo.Backup.RutaBackup == null || !ciclo.Backup.Ok)
            {
                // HacerBackup always returns an object, so Backup is non-null here. The RutaBackup
                // check covers backups that aborted before a path was assigned.
                ciclo.MensajeSubidaNube = "activada, pero no hay backup nuevo que subir en esta pasada.";
            }
            else
            {
                ciclo.MensajeSubidaNube = "activada, pero la subida real TODAVIA NO ESTA IMPLEMENTADA (falta decidir el bucket). El backup local de esta"
                                        + " pasada ya esta hecho y verificado; no se pierde nada.";
            }
            Reportar(progreso, "subida a la nube: " + ciclo.MensajeSubidaNube);

            // The total duration is fixed before the history line is written, so the stored figure
            // covers every step including rotation.
            totalSw.Stop();
            ciclo.Duracion = totalSw.Elapsed;
            ciclo.OkGlobal = okGlobal;

            // History is written last so the entry can include rotation results and total
            // duration.
            GuardarHistorial(ciclo);
            return ciclo;
        }

        // ============================================================
        //  HISTORIAL
        // ============================================================
        private void GuardarHistorial(ResultadoCicloCompleto c)
        {
            try
            {
                // The folder is created again because HacerBackup may have aborted before creating
                // it.
                Directory.CreateDirectory(_ctx.CarpetaBackups);
                EntradaHistorial e = new EntradaHistorial();
                e.Fecha = c.Inicio;
                // Verificacion, Validacion and Sweep stay null when a step was skipped, so each
                // field falls back to false, 0 or an empty string instead of throwing.
                e.BackupOk = c.Backup != null && c.Backup.Ok;
                e.RutaBackup = c.Backup != null ? c.Backup.RutaBackup : null;
                e.TamanoBackupBytes = c.Backup != null ? c.Backup.TamanoBytes : 0;
                e.VerificacionOk = c.Verificacion != null && c.Verificacion.Ok;
                e.DetalleVerificacion = c.Verificacion != null ? c.Verificacion.Detalle : "";
                e.ValidacionOk = c.Validacion != null && c.Validacion.Ok;
                e.SweepHaciaFalta = c.Sweep != null && c.Sweep.HaciaFalta;
                e.SweepEjecutado = c.Sweep != null && c.Sweep.Ejecutado;
                e.SweepOk = c.Sweep != null && c.Sweep.Ok;
                e.RotacionBorrados = c.Rotacion != null ? c.Rotacion.Borrados.Count : 0;
                e.DuracionTotalSeg = c.Duracion.TotalSeconds;
                e.OkGlobal = c.OkGlobal;
                // Each cycle appends exactly one formatted line, so the file grows in
                // chronological order.
                File.AppendAllText(RutaHistorial(), SaludBDHistorial.Formatear(e) + Environment.NewLine);
            }
            catch (Exception) { /* El historial nunca debe tumbar el ciclo de backup. */ }
        }

        /// <summary>Devuelve hasta <paramref name="maxEntradas"/> entradas, de la mas reciente a la mas antigua.</summary>
        public List<EntradaHistorial> LeerHistorial(int maxEntradas = 30)
        {
            try
            {
                // A missing file yields an empty list, and so does any read or parse error caught
                // below.
                string ruta = RutaHistorial();
                if (!File.Exists(ruta)) return new List<EntradaHistorial>();
                List<EntradaHistorial> todas = SaludBDHistorial.Parsear(File.ReadAllText(ruta));
                // Lines were appended oldest first, so reversing puts the newest entries at the
                // front before the list is cut down. For example, 50 stored entries with the
                // default of 30 returns the latest 30. A maxEntradas of 0 returns an empty list.
                todas.Reverse();
                return todas.Count > maxEntradas ? todas.GetRange(0, maxEntradas) : todas;
            }
            catch (Exception) { return new List<EntradaHistorial>(); }
        }

        /// <summary>
        /// The history lives in the backup folder, and its name does not match DBTPV_*.fbk, so
        /// rotation never touches it.
        /// </summary>
        private string RutaHistorial() { return Path.Combine(_ctx.CarpetaBackups, "historial.tsv"); }

        // ============================================================
        //  AYUDANTES DE PROCESO, CADENA DE CONEXION Y FILESYSTEM
        // ============================================================

        /// <summary>Cuenta las filas de TODAS las tablas de usuario de una base Firebird (para comparar viva vs restaurada).</summary>
        private static Dictionary<string, long> ContarTodasLasTablas(string cadenaConexion)
        {
            // Keys ignore case so live and restored counts are matched by table name regardless of
            // letter case.
            Dictionary<string, long> tabla = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            using (FbConnection cnx = new FbConnection(cadenaConexion))
            {
                cnx.Open();
                List<string> nombres = new List<string>();
                // The query keeps only user tables: RDB$SYSTEM_FLAG = 0 drops system relations and
                // RDB$VIEW_BLR IS NULL drops views. Names come back space-padded, hence the Trim.
                using (FbCommand cmdNombres = new FbCommand("SELECT RDB$RELATION_NAME FROM RDB$RELATIONS WHERE RDB$SYSTEM_FLAG = 0 AND RDB$VIEW_BLR IS NULL ORDER BY 1", cnx))
                using (FbDataReader rd = cmdNombres.ExecuteReader())
                {
                    while (rd.Read()) nombres.Add(rd.GetString(0).Trim());
                }
                // All names are read, and the reader is disposed, before any COUNT runs on the
                // same connection.
                foreach (string nombre in nombres)
                {
                    // The name is wrapped in double quotes, with any embedded quotes doubled, so
                    // tables with mixed-case or unusual names are still addressed exactly.
                    using (FbCommand cmdCount = new FbCommand("SELECT COUNT(*) FROM \"" + nombre.Replace("\"", "\"\"") + "\"", cnx))
                    {
                        // Convert.ToInt64 turns whatever numeric type COUNT(*) returns into a
                        // long.
                        tabla[nombre] = Convert.ToInt64(cmdCount.ExecuteScalar());
                    }
                }
            }
            return tabla;
        }

        /// <summary>
        /// Ejecuta un .exe capturando stdout+stderr de forma asincrona (leyendo a la vez, para no llenar el
        /// buffer y bloquear el proceso hijo) y con tiempo maximo estricto.
        /// Devuelve true si el proceso arranco y termino a tiempo; <paramref name="interrumpido"/>
        /// true si se mato por timeout o por cancelacion.
        /// </summary>
        private static bool EjecutarProceso(string exe, string argumentos, TimeSpan maximo, CancellationToken ct,
                                            out string salida, out int codigoSalida, out bool interrumpido)
        {
            // These defaults are what the caller sees whenever the method returns early or throws
            // internally.
            salida = "";
            codigoSalida = -1;
            interrumpido = false;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, argumentos);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                StringBuilder stdout = new StringBuilder();
                StringBuilder stderr = new StringBuilder();

                using (Process p = new Process())
                {
                    p.StartInfo = psi;
                    // The handlers run on thread-pool threads, so each buffer is locked; a null
                    // Data marks the end of that stream and is skipped.
                    p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
                    p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // The registration kills the child when cancellation arrives mid-wait, which
                    // makes WaitForExit return early. The IsCancellationRequested check then flags
                    // the run as interrupted.
                    using (ct.Register(delegate { try { if (!p.HasExited) p.Kill(); } catch (Exception) { } }))
                    {
                        // The limit is cast to whole milliseconds; the largest limit here, 20
                        // minutes, is 1,200,000 ms and fits easily in an int.
                        if (!p.WaitForExit((int)maximo.TotalMilliseconds) || ct.IsCancellationRequested)
                        {
                            interrumpido = true;
                            try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
                            return false;
                        }
                        p.WaitForExit(); // vaciar el resto del buffer asincrono ya flushed tras WaitForExit(timeout)
                    }

                    // stdout comes first, and stderr is added after a line break only when it is
                    // non-empty, so the original interleaving of the two streams is not kept.
                    lock (stdout) { salida = stdout.ToString(); }
                    string extra;
                    lock (stderr) { extra = stderr.ToString(); }
                    salida += (string.IsNullOrEmpty(extra) ? "" : Environment.NewLine + extra);
                    // ExitCode is read only after the process has exited, which the waits above
                    // ensure.
                    codigoSalida = p.ExitCode;
                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception, such as an executable that cannot be started, returns false with
                // codigo -1 and interrumpido false, which callers treat as a plain failure.
                return false;
            }
        }

        /// <summary>Construye la cadena de conexion Firebird para la base indicada.</summary>
        private static string CadenaConexion(string servidor, string puerto, string usuario, string clave, string ruta)
        {
            // Pooling is off, so disposing the connection really closes it, and no pooled
            // connection stays attached to the temporary restored file when the finally block
            // deletes it.
            return "ServerType=0;DataSource=" + servidor + ";Port=" + puerto + ";User=" + usuario + ";Password=" + clave
                 + ";Charset=UTF8;Dialect=3;Pooling=false;Connection Timeout=15;Database=" + ruta;
        }

        /// <summary>Concatena las credenciales y la ruta tras las opciones. P.ej. "-v -full" -> "-v -full -user ... -password ... ruta"</summary>
        private static string ArgsConCredenciales(string opciones, string usuario, string clave, string ruta)
        {
            // An empty or null options string adds no leading space, so the result starts directly
            // with -user.
            string o = string.IsNullOrEmpty(opciones) ? "" : opciones + " ";
            return o + "-user " + Comillas(usuario) + " -password " + Comillas(clave) + " " + Comillas(ruta);
        }

        /// <summary>
        /// Null becomes an empty quoted string, and embedded quotes are backslash-escaped, e.g.
        /// ab"c becomes "ab\"c".
        /// </summary>
        private static string Comillas(string valor) { return "\"" + (valor == null ? "" : valor.Replace("\"", "\\\"")) + "\""; }

        /// <summary>
        /// Free space is measured on the drive root of the folder's full path; any failure returns
        /// 0.
        /// </summary>
        private static long EspacioLibreEnDisco(string carpeta)
        {
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta)));
                return drive.AvailableFreeSpace;
            }
            catch (Exception) { return 0; }
        }

        private static string FormatoMB(long bytes)
        {
            // For example, 1,572,864 bytes becomes 1.5 MB; the decimal separator follows the
            // current culture.
            return Math.Round(bytes / 1024.0 / 1024.0, 1) + " MB";
        }

        /// <summary>Busca palabras clave de problema en la salida de gfix -v -full.</summary>
        private static bool TieneIndicioDeProblema(string salidaGfix)
        {
            // Empty or whitespace output counts as no sign of trouble; the exit code alone then
            // decides.
            if (string.IsNullOrWhiteSpace(salidaGfix)) return false;
            string t = salidaGfix.ToLowerInvariant();
            // The text is lowercased first, so ERROR, Error and error all match.
            return t.Contains("error") || t.Contains("corrupt") || t.Contains("checksum") || t.Contains("wrong page type");
        }

        private static void BorrarSiExiste(string ruta)
        {
            // Up to 10 attempts, 500 ms apart, which is at most nine sleeps or 4.5 seconds of
            // waiting. A file that is already gone returns at once, and after the last failed
            // attempt the method gives up silently.
            if (string.IsNullOrEmpty(ruta)) return;
            for (int intento = 1; intento <= 10; intento++)
            {
                try { if (File.Exists(ruta)) File.Delete(ruta); return; }
                catch (Exception) { if (intento == 10) return; Thread.Sleep(500); }
            }
        }

        /// <summary>Borra temporales "_verificacion_tmp_*" con mas de 10 minutos: restos de una pasada anterior que se quedara colgada a mitad.</summary>
        private static void LimpiarTemporalesDeVerificacionAntiguos(string carpetaBackups, IProgress<string> progreso)
        {
            try
            {
                // Only files last written more than 10 minutes ago are removed, the same length as
                // the restore timeout, so a temporary file still being written by a running
                // restore is left alone.
                foreach (string tmp in Directory.GetFiles(carpetaBackups, "_verificacion_tmp_*.fdb"))
                {
                    if (DateTime.Now - File.GetLastWriteTime(tmp) < TimeSpan.FromMinutes(10)) continue;
                    try
                    {
                        File.Delete(tmp);
                        Reportar(progreso, "limpieza: borrado temporal de verificacion antiguo " + Path.GetFileName(tmp));
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { /* best-effort de una limpieza preventiva; nunca tumba el flujo principal. */ }
        }

        private static void Reportar(IProgress<string> progreso, string mensaje)
        {
            // Every progress report goes through here so that a null progress object is simply
            // ignored.
            if (progreso != null) progreso.Report(mensaje);
        }
    }
}
