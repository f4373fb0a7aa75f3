using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DorriTix.SaludBD
{
    // Parser de la salida de gstat.
    public static class GstatParser
    {
        // Extrae las 4 cifras de interés de la salida del gstat -h. Las líneas
        // que no coinciden se ignoran.
        public static CabeceraGstat Parsear(string salida)
        {
            // Fields whose label never appears keep their default of 0. A null or empty input
            // returns that all-zero header.
            CabeceraGstat r = new CabeceraGstat();
            if (string.IsNullOrEmpty(salida)) return r;
            // Splitting on '\n' alone is enough because each piece is trimmed, which also drops a
            // trailing '\r' from CRLF output.
            string[] lineas = salida.Split('\n');
            foreach (var crudo in lineas)
            {
                string l = crudo.Trim();
                long v;
                // A line can match at most one label. If a label appears on several lines, the
                // last matching line wins.
                if (TryExtraer(l, "Oldest transaction", out v)) r.OldestTransaction = v;
                else if (TryExtraer(l, "Oldest active", out v)) r.OldestActive = v;
                else if (TryExtraer(l, "Oldest snapshot", out v)) r.OldestSnapshot = v;
                else if (TryExtraer(l, "Next transaction", out v)) r.NextTransaction = v;
            }
            return r;
        }

        private static bool TryExtraer(string linea, string etiqueta, out long valor)
        {
            valor = 0;
            // The label must start the trimmed line (case-insensitive) and the whole remainder
            // must parse as a long. So "Next transaction 12345" yields 12345, while a line with
            // extra text after the number is ignored.
            if (!linea.StartsWith(etiqueta, StringComparison.OrdinalIgnoreCase)) return false;
            string resto = linea.Substring(etiqueta.Length).Trim();
            return long.TryParse(resto, out valor);
        }
    }

    // Decisión del sweep por brecha.
    public static class SweepDecision
    {
        public const long UmbralPorDefecto = 20000;
        /// <summary>
        /// Example: Next 150000 and Oldest 125000 give 25000, which meets the default threshold of
        /// 20000. A missing Oldest value counts as 0, making the gap equal to Next.
        /// </summary>
        public static long Brecha(CabeceraGstat cab) { return cab.NextTransaction - cab.OldestTransaction; }
        // True si toca lanzar un sweep (brecha ≥ umbral).
        public static bool HaceFalta(CabeceraGstat cab, long umbral) { return Brecha(cab) >= umbral; }
    }

    // Selección pura de copias a borrar (rotación).
    public struct BackupInfo
    {
        public string Ruta;
        public DateTime Fecha;
        public BackupInfo(string ruta, DateTime fecha) { Ruta = ruta; Fecha = fecha; }
    }

    public static class Rotacion
    {
        public const int MantenerPorDefecto = 14;
        // Ordena por fecha descendente y devuelve los elementos posteriores a
        // 'mantener'. Si fuera <1, conserva al menos 1.
        public static List<BackupInfo> SeleccionarParaBorrar(IEnumerable<BackupInfo> backups, int mantener)
        {
            // A keep count below 1 is raised to 1, so the newest copy is never returned. Example:
            // 16 copies with keep 14 returns the 2 oldest, and empty input returns an empty list.
            // Copies with equal dates keep their input order because the sort is stable.
            int m = mantener < 1 ? 1 : mantener;
            return backups.OrderByDescending(b => b.Fecha).Skip(m).ToList();
        }
    }

    // Decisión pura de la guarda de espacio libre.
    public static class GuardaEspacio
    {
        public const long MargenPorDefectoBytes = 200L * 1024 * 1024;   // 200 MiB
        // Se reserva el triple del tamaño de la BD más el margen.
        public static long BytesNecesarios(long tamanoDBBytes, long margenBytes)
        {
            // Example: a 1 GiB database with the default margin needs 3 GiB plus 200 MiB.
            return tamanoDBBytes * 3L + margenBytes;
        }
        public static bool HaySitio(long libreBytes, long necesarioBytes)
        {
            // Free space exactly equal to the requirement counts as enough.
            return libreBytes >= necesarioBytes;
        }
    }

    // Formateo y parseo del historial (TSV).
    // 13 campos en este orden estable (no reordenar sin migrar el histórico):
    // fecha · backupOk · rutaBackup · tamBkp · verOk · detalleVer · valOk ·
    // hace · ejec · sweepOk · rotBorrados · duracionSeg · okGlobal.
    public static class SaludBDHistorial
    {
        /// <summary>
        /// Lines with fewer fields are rejected; fields beyond this count are ignored.
        /// </summary>
        private const int NumCampos = 13;

        // Sustituye los tabuladores y saltos de línea de los campos libres (ruta,
        // detalle) para no romper el formato TSV.
        public static string Formatear(EntradaHistorial e)
        {
            // Field order must match the indices read in TryParsearLinea. The date keeps whole
            // seconds only, so sub-second precision is lost on a round trip. Booleans are written
            // as "True"/"False", which bool.TryParse reads back, and the duration uses the
            // invariant culture to match the parser.
            return string.Join("\t", new string[]
            {
                e.Fecha.ToString("yyyy-MM-dd HH:mm:ss"),
                e.BackupOk.ToString(),
                Escapar(e.RutaBackup),
                e.TamanoBackupBytes.ToString(),
                e.VerificacionOk.ToString(),
                Escapar(e.DetalleVerificacion),
                e.ValidacionOk.ToString(),
                e.SweepHaciaFalta.ToString(),
                e.SweepEjecutado.ToString(),
                e.SweepOk.ToString(),
                e.RotacionBorrados.ToString(),
                e.DuracionTotalSeg.ToString(CultureInfo.InvariantCulture),
                e.OkGlobal.ToString()
            });
        }

        public static List<EntradaHistorial> Parsear(string contenido)
        {
            var lista = new List<EntradaHistorial>();
            if (string.IsNullOrEmpty(contenido)) return lista;
            // Accepts LF or CRLF line endings. Blank lines are skipped, and a malformed line is
            // dropped on its own instead of failing the whole history.
            foreach (var crudo in contenido.Split('\n'))
            {
                string linea = crudo.TrimEnd('\r');
                if (linea.Length == 0) continue;
                EntradaHistorial e;
                if (TryParsearLinea(linea, out e)) lista.Add(e);
            }
            return lista;
        }

        private static bool TryParsearLinea(string linea, out EntradaHistorial e)
        {
            e = new EntradaHistorial();
            string[] c = linea.Split('\t');
            if (c.Length < NumCampos) return false;
            DateTime fecha;
            if (!DateTime.TryParse(c[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha)) return false;
            bool backupOk;
            if (!bool.TryParse(c[1], out backupOk)) return false;
            long tamBkp;
            if (!long.TryParse(c[3], out tamBkp)) return false;
            bool verOk;
            if (!bool.TryParse(c[4], out verOk)) return false;
            bool valOk;
            if (!bool.TryParse(c[6], out valOk)) return false;
            bool hace;
            if (!bool.TryParse(c[7], out hace)) return false;
            bool ejec;
            if (!bool.TryParse(c[8], out ejec)) return false;
            bool sweepOk;
            if (!bool.TryParse(c[9], out sweepOk)) return false;
            int rotBorr;
            if (!int.TryParse(c[10], out rotBorr)) return false;
            double duracion;
            if (!double.TryParse(c[11], NumberStyles.Float, CultureInfo.InvariantCulture, out duracion)) return false;
            bool okGlobal;
            if (!bool.TryParse(c[12], out okGlobal)) return false;

            e.Fecha = fecha;
            e.BackupOk = backupOk;
            e.RutaBackup = Desescapar(c[2]);
            e.TamanoBackupBytes = tamBkp;
            e.VerificacionOk = verOk;
            e.DetalleVerificacion = Desescapar(c[5]);
            e.ValidacionOk = valOk;
            e.SweepHaciaFalta = hace;
            e.SweepEjecutado = ejec;
            e.SweepOk = sweepOk;
            e.RotacionBorrados = rotBorr;
            e.DuracionTotalSeg = duracion;
            e.OkGlobal = okGlobal;
            return true;
        }

        private static string Escapar(string valor)
        {
            if (string.IsNullOrEmpty(valor)) return "";
            // Null and empty both become an empty field, so a null path or detail reads back as an
            // empty string.
            return valor.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
        private static string Desescapar(string valor) { return valor; }
    }

    // Comparación de conteos vivo vs restaurado.
    // Dados dos diccionarios tabla->filas, devuelve true si son idénticos
    // y emite un detalle legible.
    public static class VerificacionConteos
    {
        public static bool Coinciden(
            IDictionary<string, long> vivo,
            IDictionary<string, long> restaurado,
            out string detalle)
        {
            var diferencias = new List<string>();
            // Two passes: this one reports tables missing from the restored copy or with a
            // different row count, and the next one reports tables present only in the restored
            // copy. Example entry: "T: vivo=10 restaurado=9".
            foreach (var kv in vivo)
            {
                long enRestaurado;
                if (!restaurado.TryGetValue(kv.Key, out enRestaurado))
                {
                    diferencias.Add(kv.Key + ": falta en el restaurado");
                    continue;
                }
                if (enRestaurado != kv.Value)
                    diferencias.Add(kv.Key + ": vivo=" + kv.Value + " restaurado=" + enRestaurado);
            }
            foreach (var kv in restaurado)
            {
                if (!vivo.ContainsKey(kv.Key))
                    diferencias.Add(kv.Key + ": tabla de mas en el restaurado");
            }
            // The count in the success text is the number of live tables. Two empty dictionaries
            // compare equal and report "(0)".
            detalle = diferencias.Count == 0
                ? "coinciden todas las tablas (" + vivo.Count + ")"
                : string.Join("; ", diferencias);
            return diferencias.Count == 0;
        }
    }

    // ============================================================
    // Contexto del motor + resultados.
    // ============================================================

    // Contexto mínimo para el motor: rutas Firebird + credenciales
    // + parámetros de backups (carpeta destino y subida a nube).
    public sealed class SaludBDContexto
    {
        public string RutaDb;               // .FDB de la BD viva
        public string Servidor;             // host de Firebird
        public string Puerto;               // puerto del engine
        public string Usuario, Clave;
        public string CarpetaFirebird;      // carpeta de los ejecutables de Firebird
        public string CarpetaBackups;       // destino de los .GBK
        public bool SubidaNubeActivada;

        // Rutas exe construidas sobre CarpetaFirebird.
        public string GbakExe { get { return Path.Combine(CarpetaFirebird, "gbak.exe"); } }
        public string GfixExe { get { return Path.Combine(CarpetaFirebird, "gfix.exe"); } }
        public string GstatExe { get { return Path.Combine(CarpetaFirebird, "gstat.exe"); } }

        // Lee rutas, credenciales y carpetas desde ConfigMaquina.
        public static SaludBDContexto DesdeConfigMaquina()
        {
            string carpetaFirebird = ConfigMaquina.Leer("SaludBD", "CarpetaFirebird", @"C:\Program Files\Firebird\Firebird_2_5\bin");
            var ctx = new SaludBDContexto
            {
                CarpetaFirebird = carpetaFirebird,
                Servidor = ConfigMaquina.Leer("Base", "Servidor", "127.0.0.1"),
                Puerto = ConfigMaquina.Leer("Base", "Puerto", "3050"),
                Usuario = ConfigMaquina.Leer("Base", "Usuario", "SYSDBA"),
                Clave = ConfigMaquina.Leer("Base", "Clave", "masterkey"),
            };
            // Ruta de la BD: por defecto DB\DBTPV.FDB junto al ejecutable.
            ctx.RutaDb = ConfigMaquina.Leer("Base", "Ruta",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "DBTPV.FDB"));
            // Default de backups: CommonApplicationData + Tortalix\ISHostel\Backups.
            string defCarpeta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Tortalix", "ISHostel", "Backups");
            ctx.CarpetaBackups = ConfigMaquina.Leer("SaludBD", "CarpetaBackups", defCarpeta);
            // Subida a nube.
            bool nube;
            // Any value other than "true" or "false" (case-insensitive) fails to parse and leaves
            // nube false, so cloud upload stays off.
            bool.TryParse(ConfigMaquina.Leer("SaludBD", "SubidaNube", "false"), out nube);
            ctx.SubidaNubeActivada = nube;
            return ctx;
        }
    }

    // Resultado: backup GBK.
    public sealed class ResultadoBackup
    {
        public bool Ok;
        public bool Saltado;
        public bool Interrumpido;
        public string RutaBackup;
        public long TamanoBytes;
        public TimeSpan Duracion;
        public string Mensaje;
    }

    // Resultado: comparador restaurado vs vivo.
    public sealed class ResultadoVerificacion
    {
        public bool Ok;
        public bool Interrumpido;
        public string Detalle;
        public int TablasComparadas;
        public TimeSpan Duracion;
    }

    // Resultado: validación con gfix.
    public sealed class ResultadoValidacion
    {
        public bool Ok;
        public bool Ejecutado;
        public bool Interrumpido;
        public int CodigoSalida;            // ExitCode de gfix
        public string Salida;
        public TimeSpan Duracion;
    }

    // Resultado: sweep condicional por la brecha.
    public sealed class ResultadoSweep
    {
        public long Oldest;
        public long Next;
        public long Brecha;                 // Next - Oldest
        public long Umbral;
        public bool LeidoOk;
        public bool HaciaFalta;             // brecha >= umbral
        public bool Ejecutado;
        public bool Ok;
        public bool Interrumpido;
        public TimeSpan Duracion;
    }

    // Resultado: rotación.
    public sealed class ResultadoRotacion
    {
        public List<string> Borrados = new List<string>();
        public int Conservados;
    }

    // Resultado del ciclo completo de salud.
    public sealed class ResultadoCicloCompleto
    {
        public DateTime Inicio;
        public TimeSpan Duracion;
        public ResultadoBackup Backup;
        public ResultadoVerificacion Verificacion;
        public ResultadoValidacion Validacion;
        public ResultadoSweep Sweep;
        public ResultadoRotacion Rotacion;
        public bool SubidaNubeActivada;
        public string MensajeSubidaNube;
        public bool OkGlobal;
    }
}
