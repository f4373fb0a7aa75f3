/*
 * Handles every Firebird database access for the point-of-sale program. It builds the connection
 * string from per-machine settings and checks that the server can be reached. It loads store and
 * company settings into ParametersClass and adds missing tables, columns and seed rows for roles,
 * permissions and cash-drawer reasons. It also checks PINs and runs the stored procedures for
 * shifts, orders and table locks. Most methods open a connection from Strconnection for one call
 * and close it. The table-map and table-lock methods go through conexDB instead, which replaces
 * the shared cnnDB field, and each one closes it when it ends. LeerParametros must run its schema
 * steps before its own SELECT, because that query names columns it may have just created.
 */
using System;
using System.Linq;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Drawing;
using System.IO;
using FirebirdSql.Data.Isql;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Management;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.NetworkInformation;



using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Drawing.Drawing2D;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Media.Animation;
using System.Printing;
using System.Net.Sockets;

namespace DorriTix
{
    /// <summary>
    /// Wraps database work in three error styles. Methods ending in Quieto log a failure or return
    /// null or false. The LoadTable family shows a message box and returns an empty table. The
    /// shift and order methods roll back, show the error and return false or 0. Callers must check
    /// the result the way each style reports it.
    /// </summary>
    public class SQLClassFB
    {
        /// <summary>
        /// Shared connection used only by the methods that call conexDB first. Each call to conexDB
        /// replaces it with a new connection, so it holds only the connection of the latest such
        /// call. Each of those methods closes it before returning, so nothing here stays open
        /// between calls.
        /// </summary>
        FirebirdSql.Data.FirebirdClient.FbConnection cnnDB;
        /// <summary>Ruta local por defecto de la BD (sólo válida en el equipo que tiene la BD).</summary>
        private static string RutaBaseLocal() =>
            Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\DB\\DBTPV.FDB";

        /// <summary>
        /// Construye la cadena de conexión a partir de la configuración de ESTA máquina (ver ConfigMaquina).
        /// Lo que no esté configurado toma el valor por defecto: servidor local y la base en la carpeta del programa.
        /// </summary>
        private static string ConstruirCadenaConexion()
        {
            // Every setting falls back to a default when ConfigMaquina has none: local server,
            // port 3050 and the database file in the DB folder beside the executable.
            // Pooling=false makes each Open create a real server connection and each Close end it.
            // Connection Timeout=5 limits how long an Open waits.
            string rutaLocal = RutaBaseLocal();
            string servidor = ConfigMaquina.Leer("Base", "Servidor", "127.0.0.1");
            string puerto = ConfigMaquina.Leer("Base", "Puerto", "3050");
            string ruta = ConfigMaquina.Leer("Base", "Ruta", rutaLocal);
            string usuario = ConfigMaquina.Leer("Base", "Usuario", "SYSDBA");
            string clave = ConfigMaquina.Leer("Base", "Clave", "masterkey");

            // Se conecta siempre por TCP al Firebird del equipo indicado, en local o por la red.
            return "ServerType=0;DataSource=" + servidor + ";Port=" + puerto +
                   ";User=" + usuario + ";Password=" + clave +
                   ";Charset=UTF8;Packet Size=8192;Dialect=3;Pooling=false;Connection Timeout=5;Database=" + ruta;
        }

        /// <summary>Cadena de conexión resuelta al arrancar el programa.</summary>
        public string Strconnection = ConstruirCadenaConexion();


        /// <summary>
        /// Comprueba, antes de usar la base, la conexión a la base de datos.
        /// Si todo está bien devuelve true. Si no, devuelve false y deja en 'motivo' un texto claro de qué falla,
        /// distinguiendo "el otro equipo no responde" de "ahí no está la base".
        /// </summary>
        public bool ProbarConexion(out string motivo)
        {
            // Left null on success, so a caller can show motivo only when the method returns
            // false.
            motivo = null;

            // Primero un sondeo TCP corto: si en 3 segundos el equipo no contesta, no se espera
            // al tiempo de espera del sistema operativo.
            string servidor = ConfigMaquina.Leer("Base", "Servidor", "127.0.0.1");
            int puerto;
            // A missing or non-numeric port setting falls back to 3050. For example, "30x0" fails
            // TryParse and the probe uses 3050.
            if (!Int32.TryParse(ConfigMaquina.Leer("Base", "Puerto", "3050"), out puerto)) puerto = 3050;

            // The 3000 ms TCP probe runs before any Firebird call. An unreachable machine
            // therefore fails after about three seconds with the "no responde" message, instead of
            // waiting on the driver or the operating system.
            if (!PuertoResponde(servidor, puerto, 3000))
            {
                motivo = "No se puede conectar con la base de datos en " + servidor + ".\n\n" +
                         "Comproba que ese equipo este encendido y en la misma red.";
                // Only the startup log records the probed server and port; the user sees the
                // friendlier motivo text.
                ArranqueLog.Paso("ProbarConexion: " + servidor + ":" + puerto + " no responde (sondeo TCP)");
                return false;
            }

            try
            {
                // The probe uses Strconnection, which was resolved when this instance was created.
                // The TCP check above re-reads the server and port from the current configuration.
                using (FirebirdSql.Data.FirebirdClient.FbConnection probe = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection))
                {
                    // Open alone can succeed against a server that answers. The COUNT over
                    // RDB$RELATIONS makes the driver read the system tables, so a wrong or missing
                    // database path surfaces here as an exception.
                    probe.Open();
                    // Un SELECT mínimo de tablas del sistema: confirma que ESE fichero es realmente una base.
                    using (FirebirdSql.Data.FirebirdClient.FbCommand c =
                        new FirebirdSql.Data.FirebirdClient.FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS", probe))
                        c.ExecuteScalar();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure from Open or the query is turned into a user message by
                // MotivoLegible, and the full exception goes to the startup log.
                motivo = MotivoLegible(ex);
                ArranqueLog.Excepcion("ProbarConexion", ex);
                return false;
            }
        }

        /// <summary>
        /// Sondeo TCP puro: ¿hay algo escuchando en servidor:puerto en menos de 'ms'?
        /// No sustituye al ProbarConexion — solo decide si tiene sentido
        /// intentar la conexión Firebird en serio.
        /// </summary>
        private static bool PuertoResponde(string servidor, int puerto, int ms)
        {
            // Any exception during the connect, such as an unknown host name, is reported as "does
            // not respond" rather than raised.
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    // BeginConnect returns at once; the wait handle below limits how long to wait
                    // for the three-way handshake.
                    IAsyncResult a = c.BeginConnect(servidor, puerto, null, null);
                    // If the connect has not finished within ms milliseconds, the method returns
                    // false and the using block disposes the client, abandoning the pending
                    // attempt.
                    if (!a.AsyncWaitHandle.WaitOne(ms)) return false;
                    // EndConnect raises if the connection was refused, for example when nothing
                    // listens on the port, so a refused port also ends in the catch and returns
                    // false.
                    c.EndConnect(a);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Convierte el error técnico de Firebird en un mensaje que entiende el dueño y que dice QUÉ revisar.</summary>
        private static string MotivoLegible(Exception ex)
        {
            // The server and path are re-read from configuration only to name them in the message,
            // so the user sees which machine and file were tried.
            string servidor = ConfigMaquina.Leer("Base", "Servidor", "127.0.0.1");
            string ruta = ConfigMaquina.Leer("Base", "Ruta", RutaBaseLocal());
            // The message is searched case-insensitively. "I/O error" or "No such file" means the
            // path is wrong; "password" or "user name" means the credentials were rejected. The
            // file check runs first, so a message containing both kinds of text is reported as a
            // missing file.
            string mensaje = ex.Message ?? string.Empty;

            // El equipo responde pero Firebird no encuentra el fichero.
            if (mensaje.IndexOf("I/O error", StringComparison.OrdinalIgnoreCase) >= 0
                || mensaje.IndexOf("No such file", StringComparison.OrdinalIgnoreCase) >= 0)
                return "El equipo " + servidor + " responde, pero ahi no esta la base de datos.\n\n" +
                       "Se buscaba en: " + ruta;

            if (mensaje.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                || mensaje.IndexOf("user name", StringComparison.OrdinalIgnoreCase) >= 0)
                return "El equipo " + servidor + " responde, pero rechaza el usuario o la contrasena de la base.";

            // Anything not recognised gets the same text as a failed TCP probe, telling the user
            // to check that the machine is on and on the same network.
            return "No se puede conectar con la base de datos en " + servidor + ".\n\n" +
                   "Comproba que ese equipo este encendido y en la misma red.";
        }


        /// <summary>
        /// Fills ParametersClass from the Tiendas row with NumeroDeTienda 1, then from the Cajas
        /// row for the current caja and store. If no Tiendas row exists, those fields keep their
        /// previous values. Fields set before an exception stay set, because the catch only shows a
        /// message.
        /// </summary>
        public void ReadParameters()
        {
            try
            {
                // LoadTable shows its own message and returns an empty table on SQL errors, so a
                // failed query skips the block below instead of throwing.
                DataTable dt = LoadTable("Select * From Tiendas where NumeroDeTienda=1");

                if (dt.Rows.Count > 0)
                {
                    ParametersClass.WorkSTName = dt.Rows[0]["NOMBRE"].ToString();
                    // RAZONSOCIAL may be NULL; the company name then falls back to NOMBRE.
                    if (Convert.IsDBNull(dt.Rows[0]["RAZONSOCIAL"])) { ParametersClass.Company = dt.Rows[0]["NOMBRE"].ToString(); }
                    else
                    {
                        ParametersClass.Company = dt.Rows[0]["RAZONSOCIAL"].ToString();
                    }
                    // These text fields go through ToString, so NULL columns become empty strings
                    // rather than errors.
                    ParametersClass.CodTarifa = dt.Rows[0]["TARIFATPVNET"].ToString().Trim();
                    ParametersClass.Address = dt.Rows[0]["DOMICILIO"].ToString().Trim();
                    ParametersClass.CmpyPhone1 = dt.Rows[0]["TELEFONO1"].ToString().Trim();
                    ParametersClass.CmpyPhone2 = dt.Rows[0]["TELEFONO2"].ToString().Trim();
                    ParametersClass.CodigoPostal = dt.Rows[0]["CODIGOPOSTAL"].ToString().Trim();
                    ParametersClass.Poblacion = dt.Rows[0]["POBLACION"].ToString().Trim();
                    ParametersClass.CIF = dt.Rows[0]["CIF"].ToString().Trim();
                    // CodigoDeCliente is converted without a DBNull check; a NULL value raises an
                    // exception, and the catch below handles it.
                    ParametersClass.CliAsoID = Convert.ToInt32(dt.Rows[0]["CodigoDeCliente"]);
                    ParametersClass.SerieVentas = dt.Rows[0]["SERIEFACTURAS"].ToString();
                    ParametersClass.Serie = dt.Rows[0]["SERIE"].ToString();
                    // The two sending flags default to false when the column is NULL.
                    if (Convert.IsDBNull(dt.Rows[0]["ProveedoresEnviar"])) { ParametersClass.swEnviarPedidos = false; }
                    else
                    {
                        ParametersClass.swEnviarPedidos = Convert.ToBoolean(dt.Rows[0]["ProveedoresEnviar"]);
                    }
                    if (Convert.IsDBNull(dt.Rows[0]["INVENTARIOFISICOENVIAR"])) { ParametersClass.swConsolidar = false; }
                    else
                    {
                        ParametersClass.swConsolidar = Convert.ToBoolean(dt.Rows[0]["INVENTARIOFISICOENVIAR"]);
                    }
                }
                dt.Dispose();

                // Uses positional parameters: @p0 is bound to ParametersClass.CajaID and @p1 to
                // ParametersClass.WorkSTID, in that order.
                DataTable dt1 = LoadTableParam("Select *  from Cajas where NUMERODECAJA=@p0 and NumeroDeTienda=@p1", ParametersClass.CajaID, ParametersClass.WorkSTID);
                if (dt1.Rows.Count != 0)
                {
                    // CAJAPREVENTA and TERMINARPREVENTA are converted without a DBNull check, so
                    // they are expected to hold values for the configured caja.
                    ParametersClass.CajaPreventa = Convert.ToBoolean(dt1.Rows[0]["CAJAPREVENTA"]);
                    ParametersClass.TerminarPreventa = Convert.ToBoolean(dt1.Rows[0]["TERMINARPREVENTA"]);
                }

            }
            catch (System.Exception ex)
            {
                // The exception detail is not shown or logged here; the user only sees a generic
                // "could not load" message.
                MessageBox.Show("Error al Cargar Parametros!!", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
        }

        public bool CheckInternetConex()
        {
            try
            {
                Ping myPing = new Ping();
                // One ICMP echo to a fixed public host with a 1000 ms timeout. Any status other
                // than Success, or an exception such as a failed name lookup, counts as no
                // Internet.
                PingReply reply = myPing.Send("google.com", 1000);
                if (reply.Status == IPStatus.Success)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the column only when the system tables do not list it, so calling this on every
        /// start is harmless. If the check query itself fails, ExisteColumna reports false and the
        /// ALTER is attempted anyway; if that fails, the error is only logged by ExeSqlQuieto.
        /// </summary>
        public void AsegurarColumna(string tabla, string columna, string tipo)
        {
            // The tabla, columna and tipo text is joined straight into the DDL, so callers pass
            // fixed identifiers. Unquoted Firebird identifiers are stored in upper case, which is
            // why callers use upper-case names for the lookup.
            if (!ExisteColumna(tabla, columna)) ExeSqlQuieto("ALTER TABLE " + tabla + " ADD " + columna + " " + tipo);
        }

        /// <summary>
        /// Runs one statement on its own short-lived connection. It never shows UI: a failure is
        /// written to SqlLog with the SQL text and reported only through the false return.
        /// </summary>
        public bool ExeSqlQuieto(string sql)
        {
            try {
                using (FirebirdSql.Data.FirebirdClient.FbConnection cnn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection))
                {
                    using (FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(sql, cnn))
                    {
                        cnn.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            } catch (Exception ex) {
                // Logging is the only trace of a failure, since callers usually ignore the return
                // value.
                SqlLog.Fallo("ExeSqlQuieto", sql, ex);
                return false;
            }
        }

        /// <summary>
        /// Ejecuta una sentencia que modifica datos avisando al usuario si falla.
        /// El aviso solo se muestra si se llama desde el hilo de la interfaz.
        /// </summary>
        public bool ExeSqlAvisando(string sql)
        {
            // Delegates to ExeSql, which uses its own connection and logs failures; the code below
            // only adds the user warning.
            if (ExeSql(sql)) return true;
            try
            {
                System.Windows.Application app = System.Windows.Application.Current;
                // The MessageBox is shown only when the caller is on the WPF dispatcher thread. A
                // call from a background thread, or before Application.Current exists, just
                // returns false with the log entry.
                if (app != null && app.Dispatcher != null && app.Dispatcher.CheckAccess())
                    System.Windows.MessageBox.Show(
                        "No se ha podido guardar el cambio en la base de datos.\r" +
                        "\r" +
                        "No se ha modificado nada. El detalle queda en Sql.log; si vuelve a ocurrir, avise a su proveedor.",
                        "Aviso", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            }
            catch (Exception) { }
            // Any exception from showing the message is swallowed, so this method reports failure
            // only through its return value.
            return false;
        }

        /// <summary>
        /// Unlike LoadTable, a failure returns null and shows nothing, and the exception is not
        /// logged. Callers such as ExisteTabla and the seed helpers test for null.
        /// </summary>
        public DataTable LoadTableQuieto(string sql)
        {
            try {
                DataTable dt = new DataTable(string.Empty);
                // The adapter opens and closes its own connection from Strconnection around Fill.
                FirebirdSql.Data.FirebirdClient.FbDataAdapter da = new FirebirdSql.Data.FirebirdClient.FbDataAdapter(sql, Strconnection);
                da.Fill(dt);
                return dt;
            } catch (Exception ex) {
                return null;
            }
        }

        // Si la tabla o la columna no existe, las consultas normales lanzan un error y la tarea falla.
        private bool ExisteTabla(string nombre)
        {
            // A null result (query failed) and zero rows both give false. A database error is
            // therefore treated as "the table does not exist", and the CREATE that follows will
            // then fail quietly.
            DataTable t = LoadTableQuieto("SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='" + nombre + "'");
            return t != null && t.Rows.Count > 0;
        }

        private bool ExisteColumna(string tabla, string columna)
        {
            // Looks for the pair in RDB$RELATION_FIELDS; as with ExisteTabla, a failed query reads
            // as "the column is missing".
            DataTable t = LoadTableQuieto("SELECT 1 FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='" + tabla + "' AND RDB$FIELD_NAME='" + columna + "'");
            return t != null && t.Rows.Count > 0;
        }

        /// <summary>
        /// Da de alta las tablas y los datos del sistema de permisos si aún no existen. Son tablas
        /// nuevas y una base de datos ya instalada no pasa por el instalador, así que se crean aquí,
        /// una tabla a una. Así un cliente existente se actualiza solo al arrancar.
        /// </summary>
        public void AsegurarEsquemaPermisos()
        {
            // The order matters. Tables and the ROL_ID column come first, then seed rows, then
            // default grants, then PIN and reason migration, and last the ROL_ID assignment for
            // existing users. Each step runs only if it is still needed, so a second start changes
            // nothing.
            try
            {
                // The three tables are checked and created one by one, so a database that already
                // has some of them gets only the missing ones.
                if (!ExisteTabla("ROLES"))
                    ExeSqlQuieto("CREATE TABLE ROLES (ROL_ID INTEGER NOT NULL PRIMARY KEY, NOMBRE VARCHAR(30) NOT NULL, FIJO SMALLINT DEFAULT 0)");
                if (!ExisteTabla("PERMISOS"))
                    ExeSqlQuieto("CREATE TABLE PERMISOS (CODIGO VARCHAR(30) NOT NULL PRIMARY KEY, SECCION VARCHAR(30) NOT NULL, DESCRIPCION VARCHAR(120) NOT NULL, ORDEN SMALLINT DEFAULT 0)");
                if (!ExisteTabla("ROL_PERMISOS"))
                    ExeSqlQuieto("CREATE TABLE ROL_PERMISOS (ROL_ID INTEGER NOT NULL, CODIGO VARCHAR(30) NOT NULL, PRIMARY KEY (ROL_ID, CODIGO))");
                // VENDEDORES gains ROL_ID, which is NULL for all existing users until the UPDATEs
                // at the end of this method.
                AsegurarColumna("VENDEDORES", "ROL_ID", "INTEGER");

                // Role ids 1, 2 and 3 are fixed and other code relies on them. For example,
                // CargarRolUsuario forces 3 for the ADM user, and the UPDATEs below assign 1, 2
                // and 3. A row already present with one of these ids is left as it is.
                SembrarRol(1, "Camarero");
                SembrarRol(2, "Encargado");
                SembrarRol(3, "Administrador");

                // Each code is inserted only when absent, so an existing database keeps any edited
                // description or order. The last argument is the display order, 1 to 10.
                SembrarPermiso("ADMIN_ENTRAR",      "Administración", "Entrar en Administración", 1);
                SembrarPermiso("CFG_EMPRESA",       "Administración", "Configurar los datos de la empresa", 2);
                SembrarPermiso("CFG_USUARIOS",      "Administración", "Gestionar usuarios, roles y permisos", 3);
                SembrarPermiso("CAJA_ABRIR",        "Caja", "Abrir caja y turno", 4);
                SembrarPermiso("CAJA_CERRAR",       "Caja", "Cerrar caja y turno", 5);
                SembrarPermiso("CAJA_MOVIMIENTOS",  "Caja", "Hacer ingresos y retiros de caja", 6);
                SembrarPermiso("CAJA_VER_DESCUADRE","Caja", "Ver el efectivo esperado y el descuadre al cerrar", 7);
                SembrarPermiso("CAJA_HISTORIAL",    "Caja", "Ver el historial de cierres", 8);
                SembrarPermiso("VENTA_DESCUENTO",   "Ventas", "Aplicar descuentos", 9);
                SembrarPermiso("VENTA_ANULAR",      "Ventas", "Anular ventas y lineas", 10);

                // El camarero abre y cierra el turno, así que también necesita poder cerrar.
                // Si tiene CAJA_ABRIR y no CAJA_CERRAR, se le devuelve el cierre:
                // no tiene sentido que abra turno y no lo pueda cerrar.
                if (SinPermisos(1)) DarPermisos(1, new[] { "CAJA_ABRIR", "CAJA_CERRAR" });
                // Role 1 that already had permissions but lacked CAJA_CERRAR gets only CAJA_CERRAR
                // added; its other permissions are left untouched.
                if (TienePermisoRol(1, "CAJA_ABRIR") && !TienePermisoRol(1, "CAJA_CERRAR")) DarPermisos(1, new[] { "CAJA_CERRAR" });
                // Default grants apply only when the role has no rows at all. Once an
                // administrator edits a role's permissions, later starts do not overwrite them.
                // The only exception is the camarero close rule above.
                if (SinPermisos(2)) DarPermisos(2, new[] { "ADMIN_ENTRAR", "CAJA_ABRIR", "CAJA_CERRAR", "CAJA_MOVIMIENTOS", "CAJA_VER_DESCUADRE", "CAJA_HISTORIAL", "VENTA_DESCUENTO", "VENTA_ANULAR" });
                if (SinPermisos(3)) DarPermisos(3, new[] { "ADMIN_ENTRAR", "CFG_EMPRESA", "CFG_USUARIOS", "CAJA_ABRIR", "CAJA_CERRAR", "CAJA_MOVIMIENTOS", "CAJA_VER_DESCUADRE", "CAJA_HISTORIAL", "VENTA_DESCUENTO", "VENTA_ANULAR" });

                // Runs after the roles so the same start also converts any stored plain PINs
                // before anyone logs in.
                AsegurarClavesHasheadas();
                AsegurarMotivosCaja();

                // Migra a quien ya usaba el TPV: el que se llama ADM era administrador y el que tenía
                // ES_MANAGER=1 encargado; a todo el resto, camarero. Solo toca a los que no tienen rol
                // asignado, así que no pisa nada.
                ExeSqlQuieto("UPDATE VENDEDORES SET ROL_ID=3 WHERE ROL_ID IS NULL AND UPPER(NOMBRE)='ADM'");
                // The UPDATEs only touch users whose ROL_ID is still NULL, so they must run in
                // this order: ADM first, then managers, then everyone else. For example, a user
                // named "adm" who also has ES_MANAGER=1 gets 3, because the first UPDATE claims
                // them. If the camarero UPDATE ran first, everyone would end up with role 1.
                if (ExisteColumna("VENDEDORES", "ES_MANAGER"))
                    ExeSqlQuieto("UPDATE VENDEDORES SET ROL_ID=2 WHERE ROL_ID IS NULL AND ES_MANAGER=1");
                // After this line, every user that the UPDATEs reached has a role. Roles assigned
                // earlier are never changed.
                ExeSqlQuieto("UPDATE VENDEDORES SET ROL_ID=1 WHERE ROL_ID IS NULL");
            }
            catch (Exception ex)
            {
                // Si algo falla, el TPV sigue funcionando como hasta hoy: nadie pierde nada por esto.
            }
        }

        // Pasa a CLAVE_HASH los PIN que aún están guardados en claro en CLAVE y vacía CLAVE.
        private void AsegurarClavesHasheadas()
        {
            // If the ALTER failed, the re-check below stops the migration instead of running
            // queries that name a missing column.
            AsegurarColumna("VENDEDORES", "CLAVE_HASH", "VARCHAR(120)");
            if (!ExisteColumna("VENDEDORES", "CLAVE_HASH")) return;
            // Only users with no hash and a non-empty plain value are picked. For example, a user
            // with CLAVE '1234' and CLAVE_HASH NULL is selected, while one with CLAVE '' is not.
            DataTable t = LoadTableQuieto("SELECT CODIGO, CLAVE FROM VENDEDORES  WHERE (CLAVE_HASH IS NULL OR CLAVE_HASH='') AND CLAVE IS NOT NULL AND CLAVE<>''");
            if (t == null) return;
            foreach (DataRow r in t.Rows)
            {
                string clave = r["CLAVE"].ToString();
                // A CLAVE value that ClaveSegura.EsHash already recognises as a hash is left as it
                // is, rather than being hashed a second time.
                if (ClaveSegura.EsHash(clave)) continue;
                string hash = ClaveSegura.Hashear(clave);
                // Each user is updated in its own statement. If one update fails, the earlier ones
                // stay done and this user is retried on the next start, because the select above
                // will find them again. Single quotes in the hash are doubled for the SQL literal.
                ExeSqlQuieto("UPDATE VENDEDORES SET CLAVE_HASH='" + hash.Replace("'", "''") + "', CLAVE=''  WHERE CODIGO=" + Convert.ToInt32(r["CODIGO"]));
            }
        }

        /// <summary>
        /// Comprueba el PIN de un usuario activo. Acepta CLAVE_HASH y, solo si está vacío,
        /// el PIN en claro de instalaciones anteriores, que en ese caso se pasa a hash.
        /// </summary>
        public bool ComprobarPin(int codigo, string pin)
        {
            // Only a user with ACTIVO=1 can pass. An unknown or inactive code, a failed query, or
            // any exception gives false.
            try
            {
                DataTable dtp = LoadTableQuieto("SELECT CLAVE, CLAVE_HASH FROM VENDEDORES WHERE CODIGO=" + codigo + " AND ACTIVO=1");
                if (dtp == null || dtp.Rows.Count == 0) return false;
                // When CLAVE_HASH holds a recognised hash, only that hash decides the result and
                // the plain CLAVE column is ignored.
                string hash = Convert.IsDBNull(dtp.Rows[0]["CLAVE_HASH"]) ? "" : dtp.Rows[0]["CLAVE_HASH"].ToString();
                if (ClaveSegura.EsHash(hash)) return ClaveSegura.Verificar(pin, hash);

                // PIN en claro de instalaciones anteriores a este cambio: se acepta y se migra.
                string txt = Convert.IsDBNull(dtp.Rows[0]["CLAVE"]) ? "" : dtp.Rows[0]["CLAVE"].ToString();
                // The plain path needs a non-empty stored PIN and an exact, case-sensitive match;
                // a null pin is compared as "". For example, stored "1234" with input "1234"
                // passes, while input "" never matches.
                if (txt.Length == 0 || txt != (pin ?? "")) return false;
                // On the first successful plain login, the PIN is hashed and CLAVE is cleared, so
                // later logins take the hash path.
                string nuevo = ClaveSegura.Hashear(pin);
                ExeSqlQuieto("UPDATE VENDEDORES SET CLAVE_HASH='" + nuevo.Replace("'", "''") + "', CLAVE='' WHERE CODIGO=" + codigo);
                // Returns true even if the migrating UPDATE failed, since ExeSqlQuieto's result is
                // not checked; the PIN itself did match.
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Fija un PIN nuevo a un usuario, guardado ya como hash.</summary>
        public void FijarPin(int codigo, string pin)
        {
            // A null or empty PIN changes nothing, so a user cannot be given a blank PIN through
            // this method.
            if (string.IsNullOrEmpty(pin)) return;
            ExeSqlQuieto("UPDATE VENDEDORES SET CLAVE_HASH='" + ClaveSegura.Hashear(pin).Replace("'", "''") +
                          "', CLAVE='' WHERE CODIGO=" + codigo);
        }

        /// <summary>
        /// Las dos listas de motivos que pide el arqueo al retirar (tipo 1) o ingresar (tipo 2) efectivo.
        /// «Otro» va con orden 99 para que quede el último.
        /// </summary>
        private void AsegurarMotivosCaja()
        {
            // TIPO 1 marks withdrawal reasons and TIPO 2 marks deposit reasons. ORDEN sets the
            // display order within each type.
            if (!ExisteTabla("MOTIVOS_CAJA"))
                ExeSqlQuieto("CREATE TABLE MOTIVOS_CAJA (MOTIVO_ID INTEGER NOT NULL PRIMARY KEY, TIPO SMALLINT NOT NULL, DESCRIPCION VARCHAR(60) NOT NULL, ORDEN SMALLINT DEFAULT 0)");

            // Ids 1 to 6 are withdrawal reasons. Each is inserted only if its id is missing, so a
            // reason already stored under that id keeps its text and order.
            SembrarMotivo(1, 1, "Compra urgente", 1);
            SembrarMotivo(2, 1, "Pago a proveedor", 2);
            SembrarMotivo(3, 1, "Retirada del propietario", 3);
            SembrarMotivo(4, 1, "Ingreso en el banco", 4);
            SembrarMotivo(5, 1, "Adelanto a un empleado", 5);
            SembrarMotivo(6, 1, "Otro (detallar)", 99);
            // Deposit reasons start at id 11, leaving gaps so the two lists do not collide; "Otro"
            // again gets order 99.
            SembrarMotivo(11, 2, "Cambio para el turno", 1);
            SembrarMotivo(12, 2, "Aporte del propietario", 2);
            SembrarMotivo(13, 2, "Devolución de un adelanto", 3);
            SembrarMotivo(14, 2, "Otro (detallar)", 99);
        }
        private void SembrarMotivo(int id, int tipo, string descripcion, int orden)
        {
            // The seed helpers check for an existing row by id or code before inserting. A failed
            // check (null) also leads to an insert attempt; if the row does exist, that insert
            // fails on the primary key and is only logged.
            DataTable t = LoadTableQuieto("SELECT 1 FROM MOTIVOS_CAJA WHERE MOTIVO_ID=" + id);
            if (t == null || t.Rows.Count == 0)
                ExeSqlQuieto("INSERT INTO MOTIVOS_CAJA (MOTIVO_ID, TIPO, DESCRIPCION, ORDEN) VALUES (" + id + "," + tipo + ",'" + descripcion.Replace("'", "''") + "'," + orden + ")");
        }

        /// <summary>
        /// Roles are created with FIJO=1. The role name is placed in the literal without doubling
        /// quotes, so only quote-free names are passed here.
        /// </summary>
        private void SembrarRol(int id, string nombre)
        {
            DataTable t = LoadTableQuieto("SELECT 1 FROM ROLES WHERE ROL_ID=" + id);
            if (t == null || t.Rows.Count == 0)
                ExeSqlQuieto("INSERT INTO ROLES (ROL_ID, NOMBRE, FIJO) VALUES (" + id + ",'" + nombre + "',1)");
        }

        /// <summary>
        /// Only the description has its quotes doubled; codigo and seccion are fixed literals from
        /// AsegurarEsquemaPermisos.
        /// </summary>
        private void SembrarPermiso(string codigo, string seccion, string descripcion, int orden)
        {
            DataTable t = LoadTableQuieto("SELECT 1 FROM PERMISOS WHERE CODIGO='" + codigo + "'");
            if (t == null || t.Rows.Count == 0)
                ExeSqlQuieto("INSERT INTO PERMISOS (CODIGO, SECCION, DESCRIPCION, ORDEN) VALUES ('" + codigo + "','" + seccion + "','" + descripcion.Replace("'", "''") + "'," + orden + ")");
        }

        /// <summary>
        /// A failed query gives false here, so the camarero rule above does nothing when
        /// ROL_PERMISOS cannot be read.
        /// </summary>
        private bool TienePermisoRol(int rol, string codigo)
        {
            DataTable t = LoadTableQuieto("SELECT 1 FROM ROL_PERMISOS WHERE ROL_ID=" + rol + " AND CODIGO='" + codigo + "'");
            return t != null && t.Rows.Count > 0;
        }

        /// <summary>
        /// A failed query gives true ("no permissions"). DarPermisos then tries its inserts, and
        /// any that collide with existing rows fail on the primary key and are only logged.
        /// </summary>
        private bool SinPermisos(int rol)
        {
            DataTable t = LoadTableQuieto("SELECT 1 FROM ROL_PERMISOS WHERE ROL_ID=" + rol);
            return t == null || t.Rows.Count == 0;
        }

        /// <summary>
        /// One INSERT per code. A duplicate fails for that code alone and the rest still run.
        /// </summary>
        private void DarPermisos(int rol, params string[] codigos)
        {
            foreach (string c in codigos)
                ExeSqlQuieto("INSERT INTO ROL_PERMISOS (ROL_ID, CODIGO) VALUES (" + rol + ",'" + c + "')");
        }

        /// <summary>Carga el rol y los permisos del usuario que inicia sesión.</summary>
        public void CargarRolUsuario(string codigo)
        {
            // Clears the previous session's role first. Every early return below therefore leaves
            // the user with role 0 and no permissions, rather than with the last user's rights.
            ParametersClass.Permisos.Clear();
            ParametersClass.RolId = 0;
            ParametersClass.RolNombre = "";
            try
            {
                int cod;
                // The code must parse as an integer after trimming; for example " 12 " becomes 12,
                // and "A1" returns with no role.
                if (!int.TryParse((codigo ?? "").Trim(), out cod)) return;

                // The LEFT JOIN still returns the user when ROL_ID is NULL or points to a missing
                // role; ROL is then NULL.
                DataTable dt = LoadTable("SELECT v.NOMBRE, v.ROL_ID, r.NOMBRE ROL FROM VENDEDORES v " +
                    " LEFT JOIN ROLES r ON r.ROL_ID = v.ROL_ID WHERE v.CODIGO=" + cod);
                if (dt == null || dt.Rows.Count == 0) return;

                // A user whose trimmed name is ADM in any letter case always gets role 3, whatever
                // ROL_ID says.
                bool esAdmin = dt.Rows[0]["NOMBRE"].ToString().Trim().ToUpper() == "ADM";
                int rol = Convert.IsDBNull(dt.Rows[0]["ROL_ID"]) ? 0 : Convert.ToInt32(dt.Rows[0]["ROL_ID"]);
                if (esAdmin) rol = 3; // el propietario conserva su red de seguridad

                ParametersClass.RolId = rol;
                // The role name comes from ROLES when available. When it is NULL, an ADM user
                // shows "Administrador" and anyone else shows an empty name.
                ParametersClass.RolNombre = Convert.IsDBNull(dt.Rows[0]["ROL"]) ? (esAdmin ? "Administrador" : "") : dt.Rows[0]["ROL"].ToString().Trim();

                // Role 0 covers both NULL ROL_ID and failed lookups, and it loads no permissions.
                if (rol == 0) return;

                // Codes are trimmed and upper-cased before being stored, so checks against
                // ParametersClass.Permisos should use upper-case codes.
                DataTable perms = LoadTable("SELECT CODIGO FROM ROL_PERMISOS WHERE ROL_ID=" + rol);
                if (perms != null)
                    foreach (DataRow r in perms.Rows)
                        ParametersClass.Permisos.Add(r["CODIGO"].ToString().Trim().ToUpper());
            }
            catch (Exception ex)
            {
                // Sin rol pasa como hasta hoy: camarero sin permisos.
            }
        }
        /// <summary>
        /// Returns 0 for null or DBNull; otherwise Convert.ToDecimal, for example a stored 50.00
        /// becomes 50.00m.
        /// </summary>
        private static decimal LeerDecimal(object v)
        {
            return (v == null || Convert.IsDBNull(v)) ? 0m : Convert.ToDecimal(v);
        }

        /// <summary>
        /// Startup reader for the EMPRESA settings. It first adds each column the SELECT below
        /// names and fills NULLs with defaults, then brings the permissions schema up to date. Only
        /// then does it read the single EMPRESA row into ParametersClass.
        /// </summary>
        public void LeerParametros()
        {
            // cnnDB gets a new connection with no connection string; conexDB sets one up later
            // when a table method needs it.
            this.cnnDB = new FirebirdSql.Data.FirebirdClient.FbConnection();

            // Si esta base es anterior al arqueo y no se ha vuelto a instalar, la columna
            // no existe y la consulta de abajo lanzaba error. Se crea aquí y se activa.
            AsegurarColumna("EMPRESA", "ARQUEO_HAB", "SMALLINT DEFAULT 1");
            // The UPDATE after each AsegurarColumna gives rows that already existed an explicit
            // value. A new column's DEFAULT may not fill rows that were there before the ALTER.
            ExeSqlQuieto("UPDATE EMPRESA SET ARQUEO_HAB=1 WHERE ARQUEO_HAB IS NULL");
            // Lo mismo con los encargados.
            AsegurarColumna("VENDEDORES", "ES_MANAGER", "SMALLINT DEFAULT 0");
            ExeSqlQuieto("UPDATE VENDEDORES SET ES_MANAGER=0 WHERE ES_MANAGER IS NULL");
            // Lo mismo con el control del fondo del cajón.
            AsegurarColumna("EMPRESA", "FONDO_FIJO", "DECIMAL(10,2) DEFAULT 0");
            ExeSqlQuieto("UPDATE EMPRESA SET FONDO_FIJO=0 WHERE FONDO_FIJO IS NULL");
            // Tope de descuadre que puede consentir quien cierra, y umbral que manda llamar al encargado.
            AsegurarColumna("EMPRESA", "TOLERANCIA_DESC", "DECIMAL(10,2) DEFAULT 0");
            ExeSqlQuieto("UPDATE EMPRESA SET TOLERANCIA_DESC=0 WHERE TOLERANCIA_DESC IS NULL");
            AsegurarColumna("EMPRESA", "RETIRO_AUTORIZA", "DECIMAL(10,2) DEFAULT 0");
            ExeSqlQuieto("UPDATE EMPRESA SET RETIRO_AUTORIZA=0 WHERE RETIRO_AUTORIZA IS NULL");
            AsegurarColumna("SHIFTS", "MOTIVO_DESC", "VARCHAR(200)");
            AsegurarColumna("CAJA_TRANS", "AUTORIZA", "VARCHAR(20)");

            // Runs before the EMPRESA read, so roles and permissions exist even when the EMPRESA
            // table is empty and the method returns early.
            AsegurarEsquemaPermisos();

            // This query names ARQUEO_HAB, FONDO_FIJO, TOLERANCIA_DESC and RETIRO_AUTORIZA, which
            // is why the ensure steps above must succeed first. Otherwise LoadTable shows an error
            // and returns an empty table.
            DataTable dataTableEmpresa = this.LoadTable("Select NOMBRE,DIRECCION,TEL1,TEL2,CODIGO_POSTAL,EMAIL,CIF,  LOGIN_PIN, BARRA_HAB,COCINA_HAB,LOGO_NOM,ARQUEO_HAB, FONDO_FIJO,TOLERANCIA_DESC,RETIRO_AUTORIZA from EMPRESA");
            // An empty table, whether from no rows or a failed query, leaves ParametersClass
            // unchanged and only writes a note to the license log.
            if (dataTableEmpresa.Rows.Count == 0)
            {
                LicenciaLog.Escribir("LeerParametros: la tabla EMPRESA esta vacia; no hay configuracion que leer todavia");
                return;
            }
            ParametersClass.Company = dataTableEmpresa.Rows[0]["NOMBRE"].ToString();
            ParametersClass.CIF = Convert.IsDBNull(dataTableEmpresa.Rows[0]["CIF"]) ? "" : dataTableEmpresa.Rows[0]["CIF"].ToString().Trim();
            ParametersClass.PostCode = dataTableEmpresa.Rows[0]["CODIGO_POSTAL"].ToString();
            ParametersClass.Address = dataTableEmpresa.Rows[0]["DIRECCION"].ToString();
            ParametersClass.CmpyPhone1 = dataTableEmpresa.Rows[0]["TEL1"].ToString();
            ParametersClass.CmpEmail = dataTableEmpresa.Rows[0]["EMAIL"].ToString();
            // LOGIN_PIN, BARRA_HAB and COCINA_HAB are converted without a DBNull check, so these
            // columns are expected to hold values.
            ParametersClass.LogPin = Convert.ToBoolean(dataTableEmpresa.Rows[0]["LOGIN_PIN"]);
            ParametersClass.ImpriBarra = Convert.ToBoolean(dataTableEmpresa.Rows[0]["BARRA_HAB"]);
            ParametersClass.ImpriCocina = Convert.ToBoolean(dataTableEmpresa.Rows[0]["COCINA_HAB"]);
            ParametersClass.nomlogo = dataTableEmpresa.Rows[0]["LOGO_NOM"].ToString();
            // A NULL ARQUEO_HAB counts as enabled, matching the default of 1 set above.
            ParametersClass.ArqueoHabilitado = Convert.IsDBNull(dataTableEmpresa.Rows[0]["ARQUEO_HAB"]) ? true : Convert.ToBoolean(dataTableEmpresa.Rows[0]["ARQUEO_HAB"]);
            // The money thresholds go through LeerDecimal, so a NULL is read as 0.
            ParametersClass.FondoFijo = LeerDecimal(dataTableEmpresa.Rows[0]["FONDO_FIJO"]);
            ParametersClass.ToleranciaDescuadre = LeerDecimal(dataTableEmpresa.Rows[0]["TOLERANCIA_DESC"]);
            ParametersClass.RetiroAutoriza = LeerDecimal(dataTableEmpresa.Rows[0]["RETIRO_AUTORIZA"]);
        }

        /// <summary>
        /// Replaces cnnDB with a new connection and opens it. An FbException on Open is only
        /// logged, so the caller continues with an unopened connection and its own try block
        /// handles the failure. Other exception types propagate to the caller.
        /// </summary>
        public void conexDB()
        {
            try
            {
                cnnDB = new FirebirdSql.Data.FirebirdClient.FbConnection();
                cnnDB.ConnectionString = Strconnection;
                // A newly created connection is always Closed, so this check always passes here.
                if (cnnDB.State == ConnectionState.Closed)
                {
                    cnnDB.Open();
                }
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException ex)
            {
                SqlLog.Fallo("conexDB", "Open", ex);
            }
        }

        /// <summary>
        /// Opens a throwaway connection to test reachability; on failure the raw driver message is
        /// shown to the user.
        /// </summary>
        public bool TestConexion()
        {
            FirebirdSql.Data.FirebirdClient.FbConnection cn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection);
            try
            {
                cn.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
            cn.Dispose();
            return true;
        }

        public DataTable LoadTable(string sql)
        {
            // A blank or whitespace-only query returns null without touching the database.
            if (sql.Trim() == string.Empty)
            {
                return null;
            }
            DataTable dtbl = new DataTable(string.Empty);
            try
            {
                FirebirdSql.Data.FirebirdClient.FbDataAdapter da = new FirebirdSql.Data.FirebirdClient.FbDataAdapter(sql, Strconnection);
                da.Fill(dtbl);
            }
            catch (Exception ex)
            {
                // On failure the user sees the driver message, and the method still returns the
                // DataTable, which then has no rows. Callers usually check Rows.Count rather than
                // null.
                MessageBox.Show("Error :" + ex.Message, "INFO", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            return dtbl;
        }

        /// <summary>
        /// Como LoadTable, pero con valores como parámetros (@p0, @p1...) de Firebird: el valor le llega
        /// tal cual, nunca pasa por el texto de la cadena SQL. Devuelve null si no se le ha
        /// pasado nada.
        /// </summary>
        public DataTable LoadTableParam(string sql, params object[] valores)
        {
            // Same contract as LoadTable, except that values are bound as parameters rather than
            // joined into the SQL text.
            if (string.IsNullOrEmpty(sql) || sql.Trim() == string.Empty) return null;

            DataTable dtbl = new DataTable(string.Empty);
            try
            {
                using (FirebirdSql.Data.FirebirdClient.FbConnection cn =
                    new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection))
                using (FirebirdSql.Data.FirebirdClient.FbCommand cmd =
                    new FirebirdSql.Data.FirebirdClient.FbCommand(sql, cn))
                {
                    // Parameters are named by position: the first value binds @p0, the second @p1,
                    // and so on. A null value is sent as DBNull. For example, (sql, 3, null) binds
                    // @p0=3 and @p1=NULL.
                    for (int i = 0; i < valores.Length; i++)
                        cmd.Parameters.Add("@p" + i, valores[i] ?? DBNull.Value);

                    // The connection is opened explicitly before the adapter runs, and both are
                    // disposed by the using blocks even when Fill fails.
                    cn.Open();
                    using (FirebirdSql.Data.FirebirdClient.FbDataAdapter da =
                        new FirebirdSql.Data.FirebirdClient.FbDataAdapter(cmd))
                    {
                        da.Fill(dtbl);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "INFO", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            return dtbl;
        }

        /// <summary>
        /// Reads inside a caller's connection and transaction, so uncommitted changes made earlier
        /// in that transaction are visible. It neither opens nor closes SqlConn; the caller owns
        /// both.
        /// </summary>
        public DataTable LoadTable(string Sql, FirebirdSql.Data.FirebirdClient.FbConnection SqlConn, FirebirdSql.Data.FirebirdClient.FbTransaction tran)
        {
            DataTable dtable = new DataTable();
            try
            {
                FirebirdSql.Data.FirebirdClient.FbDataAdapter da = new FirebirdSql.Data.FirebirdClient.FbDataAdapter(Sql, SqlConn);
                da.SelectCommand.Transaction = tran;
                da.Fill(dtable);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "INFO", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            return dtable;
        }

        /// <summary>
        /// Runs a script that may hold several statements. FbScript splits the text, and
        /// FbBatchExecution runs each statement on the connection opened here. Null or empty text
        /// returns false without connecting.
        /// </summary>
        public bool ExeSqltran(string sql)
        {
            if (sql == null) return false;
            if (sql == string.Empty) return false;

            FirebirdSql.Data.FirebirdClient.FbConnection SqlConn;

            SqlConn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection);
            // Open is outside the try block, so a connection failure propagates to the caller
            // instead of returning false.
            SqlConn.Open();

            try
            {
                FirebirdSql.Data.Isql.FbScript script = new FirebirdSql.Data.Isql.FbScript(sql);
                script.Parse();
                FirebirdSql.Data.Isql.FbBatchExecution fbb = new FirebirdSql.Data.Isql.FbBatchExecution(SqlConn);
                fbb.AppendSqlStatements(script);
                // Any statement that fails stops the batch. The error is logged with the whole
                // script, shown to the user, and the method returns false.
                fbb.Execute(true);
            }
            catch (Exception ex)
            {
                SqlConn.Close();
                SqlLog.Fallo("ExeSqltran", sql, ex);
                MessageBox.Show(ex.Message);
                return false;
            }
            SqlConn.Close();
            return true;
        }

        /// <summary>
        /// Executes one statement inside the caller's transaction. It does not commit or roll back,
        /// so on false the caller decides whether to roll back the whole transaction.
        /// </summary>
        public bool ExeSql(string sql, FirebirdSql.Data.FirebirdClient.FbConnection SqlConn, FirebirdSql.Data.FirebirdClient.FbTransaction tran)
        {
            FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(sql, SqlConn, tran);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                SqlLog.Fallo("ExeSql(transaccion)", sql, ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs a single statement on its own connection, which is opened and disposed here. A
        /// failure, including a failed Open, is logged and returns false without UI. ExeSqlAvisando
        /// builds on this method.
        /// </summary>
        public bool ExeSql(string sql)
        {
            using (FirebirdSql.Data.FirebirdClient.FbConnection SqlConn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection))
            {
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(sql, SqlConn);
                try
                {
                    SqlConn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    SqlLog.Fallo("ExeSql", sql, ex);
                    return false;
                }
                SqlConn.Dispose();
            }
            return true;
        }

        // Si no se indica caja, se usa la primera que haya para esa tienda;
        // si la tienda no tiene ninguna, se usa "100".
        private string CajaValida(int idtienda, string idcaja)
        {
            // A non-blank caja is returned unchanged, without checking that it exists.
            if (!string.IsNullOrWhiteSpace(idcaja)) return idcaja;
            // Picks the first NUMERODECAJA in ORDER BY order for the store. For example, store 1
            // with cajas 2 and 5 yields "2"; a store with no cajas, or a failed query, yields
            // "100".
            DataTable dt = LoadTableQuieto("SELECT FIRST 1 NUMERODECAJA FROM CAJAS WHERE NUMERODETIENDA=" + idtienda + " ORDER BY NUMERODECAJA");
            return (dt != null && dt.Rows.Count > 0) ? dt.Rows[0][0].ToString().Trim() : "100";
        }

        /// <summary>
        /// Opens a shift and records its opening cash breakdown in one transaction. Either the
        /// shift row and every BILLETES_MONE row are committed, or nothing is. Returns the id from
        /// ADD_SHIFT, or 0 after showing the error.
        /// </summary>
        public int Abrir_Turno(DateTime DateStart, string StartedBy, int idtienda, string idcaja, DataTable desglose)
        {
            idcaja = CajaValida(idtienda, idcaja);
            // The opening float is computed from the breakdown's "Cant" and "Monto" columns by
            // ArqueoCaja.FondoApertura, before any database work begins.
            decimal fondo = ArqueoCaja.FondoApertura(desglose, "Cant", "Monto");
            using (FirebirdSql.Data.FirebirdClient.FbConnection SqlConn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection))
            {
                // Open is outside the try block, so a connection failure propagates to the caller
                // instead of returning 0.
                SqlConn.Open();
                FirebirdSql.Data.FirebirdClient.FbTransaction tran = SqlConn.BeginTransaction();
                try
                {
                    // ADD_SHIFT is called as a selectable procedure so its NUEVO_ID output can be
                    // read with ExecuteScalar; SHIFT_NO is sent as 0.
                    FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand("select NUEVO_ID from ADD_SHIFT(@SHIFT_DATE, @STARTED_BY, @SHIFT_NO, @TIENDA, @CAJA, @FONDO)", SqlConn, tran);
                    cmd.Parameters.Add("@SHIFT_DATE", FirebirdSql.Data.FirebirdClient.FbDbType.TimeStamp).Value = DateStart;
                    cmd.Parameters.Add("@STARTED_BY", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = StartedBy;
                    cmd.Parameters.Add("@SHIFT_NO", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = 0;
                    cmd.Parameters.Add("@TIENDA", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = idtienda;
                    cmd.Parameters.Add("@CAJA", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = idcaja;
                    cmd.Parameters.Add("@FONDO", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = fondo;
                    object nuevoId = cmd.ExecuteScalar();
                    // A missing id is turned into an exception, so the catch rolls back instead of
                    // saving breakdown rows against shift 0.
                    if (nuevoId == null || nuevoId == DBNull.Value)
                        throw new Exception("ADD_SHIFT no devolvio el numero de turno.");
                    int idCaja = Convert.ToInt32(nuevoId);

                    // A null breakdown saves only the shift row.
                    if (desglose != null)
                    {
                        foreach (DataRow r in desglose.Rows)
                        {
                            // Rows with an empty count or amount are skipped rather than saved as
                            // zero. Each saved row is tagged 'A' and tied to the new shift id.
                            if (r.IsNull("Cant") || r.IsNull("Monto")) continue;
                            FirebirdSql.Data.FirebirdClient.FbCommand cmd2 = new FirebirdSql.Data.FirebirdClient.FbCommand(
                                "insert into BILLETES_MONE(IDTURNO, CANTIDAD, MONTO, TIPO) values (@T, @C, @M, 'A')", SqlConn, tran);
                            cmd2.Parameters.Add("@T", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = idCaja;
                            cmd2.Parameters.Add("@C", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = Convert.ToDecimal(r["Cant"]);
                            cmd2.Parameters.Add("@M", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = Convert.ToDecimal(r["Monto"]);
                            cmd2.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                    return idCaja;
                }
                catch (Exception ex)
                {
                    SqlLog.Fallo("Abrir_Turno", "ADD_SHIFT + BILLETES_MONE 'A'", ex);
                    // Rollback errors are swallowed, so the user still gets the original failure
                    // message.
                    try { tran.Rollback(); } catch (Exception) { }
                    MessageBox.Show("No se pudo abrir el turno: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Opens a shift through the same ADD_SHIFT procedure, but with a float given by the caller
        /// and no breakdown. It reports only success as a bool and does not return the new shift
        /// id.
        /// </summary>
        public bool Open_Shift(DateTime DateStart, string StartedBy, int idtienda, string idcaja, decimal fondo)
        {
            idcaja = CajaValida(idtienda, idcaja);
            FirebirdSql.Data.FirebirdClient.FbConnection SqlConn;
            FirebirdSql.Data.FirebirdClient.FbTransaction tran;

            SqlConn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection);
            // Open and BeginTransaction are outside the try block, so connection failures
            // propagate to the caller.
            SqlConn.Open();
            tran = SqlConn.BeginTransaction();
            try
            {
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand();
                cmd.Connection = SqlConn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "ADD_SHIFT";
                cmd.Transaction = tran;
                cmd.Parameters.Add("@SHIFT_DATE", FirebirdSql.Data.FirebirdClient.FbDbType.TimeStamp).Value = DateStart;
                cmd.Parameters.Add("@STARTED_BY", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = StartedBy;
                cmd.Parameters.Add("@SHIFT_NO", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = 0;
                cmd.Parameters.Add("@TIENDA", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = idtienda;
                cmd.Parameters.Add("@CAJA", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = idcaja;
                cmd.Parameters.Add("@FONDO", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = fondo;
                // The procedure runs as EXECUTE PROCEDURE; any values it returns are not read.
                cmd.ExecuteNonQuery();
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                SqlConn.Close();
                MessageBox.Show(ex.Message);
                return false;
            }
            SqlConn.Close();
            return true;
        }

        /// <summary>
        /// Closes a shift through CLOSE_SHIFT in its own transaction. Every total, counter range
        /// and cash-count figure comes from the caller, so the difference and expected amount are
        /// computed before this call. Nbshift selects the shift.
        /// </summary>
        public bool Close_Shift(DateTime DateEnd, string EndedBy, int Nbshift, decimal Tot, decimal totefec, decimal totvisa, decimal totalba, int DesdeNro, int HastaNro, int Cierredia, decimal fondo, decimal MontoRetiro, decimal MontoReal, decimal MontoTeorico, decimal Diferencia)
        {
            FirebirdSql.Data.FirebirdClient.FbConnection SqlConn;
            FirebirdSql.Data.FirebirdClient.FbTransaction tran;

            SqlConn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection);
            SqlConn.Open();
            tran = SqlConn.BeginTransaction();
            try
            {
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand();
                cmd.Connection = SqlConn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "CLOSE_SHIFT";
                cmd.Transaction = tran;
                cmd.Parameters.Add("@SHIFT_END", FirebirdSql.Data.FirebirdClient.FbDbType.TimeStamp).Value = DateEnd;
                cmd.Parameters.Add("@ENDED_BY", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = EndedBy;
                cmd.Parameters.Add("@SHIFT_NO", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = Nbshift;
                cmd.Parameters.Add("@TOTAL", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = Tot;
                cmd.Parameters.Add("@TOTAL_EFEC", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = totefec;
                cmd.Parameters.Add("@TOTAL_VISA", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = totvisa;
                cmd.Parameters.Add("@TOTAL_ALBA", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = totalba;
                cmd.Parameters.Add("@DESDE_NRO", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = DesdeNro;
                cmd.Parameters.Add("@HASTA_NRO", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = HastaNro;
                cmd.Parameters.Add("@CIERRE_DIA", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = Cierredia;
                cmd.Parameters.Add("@FONDO", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = fondo;
                cmd.Parameters.Add("@MONTO_RETIRO", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = MontoRetiro;
                cmd.Parameters.Add("@MONTO_REAL", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = MontoReal;
                cmd.Parameters.Add("@MONTO_TEORICO", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = MontoTeorico;
                cmd.Parameters.Add("@DIFERENCIA", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = Diferencia;
                // A failure rolls back, shows the driver message and returns false; the shift
                // stays as it was before the call.
                cmd.ExecuteNonQuery();
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                SqlConn.Close();
                MessageBox.Show(ex.Message);
                return false;

            }
            SqlConn.Close();
            return true;
        }

        /// <summary>
        /// Changes an order's sale type and customer through ACT_TIPO_VENTA in one transaction. On
        /// failure it shows the message with the exception source and returns false.
        /// </summary>
        public bool Actualizar_TipoVenta(int Id, int idcli, string tipoventa, string nomcliente)
        {
            FirebirdSql.Data.FirebirdClient.FbConnection SqlConn;
            FirebirdSql.Data.FirebirdClient.FbTransaction tran;

            SqlConn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection);
            SqlConn.Open();
            tran = SqlConn.BeginTransaction();
            try
            {
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand();
                cmd.Connection = SqlConn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "ACT_TIPO_VENTA";
                cmd.Transaction = tran;
                cmd.Parameters.Add("@ORDERID", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = Id;
                cmd.Parameters.Add("@CUSTOMER_ID", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = idcli;
                cmd.Parameters.Add("@ORDER_TYPE", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = tipoventa;
                cmd.Parameters.Add("@CUSTOMER_NAME", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = nomcliente;
                cmd.ExecuteNonQuery();
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                SqlConn.Close();
                MessageBox.Show(ex.Message + " " + ex.Source);
                return false;

            }
            SqlConn.Close();
            return true;
        }
        /// <summary>
        /// Marks an order finished through FINISH_ORDER in its own transaction. Only the order
        /// number, the current time, a fixed duration and the gift value are sent to the procedure.
        /// </summary>
        public bool Finish_Order(int Id, decimal ValueGC, string TransId, double BalAmount, string CCard, int OrderType, string NBAuth, string Rdata)
        {
            FirebirdSql.Data.FirebirdClient.FbConnection SqlConn;
            FirebirdSql.Data.FirebirdClient.FbTransaction tran;

            SqlConn = new FirebirdSql.Data.FirebirdClient.FbConnection(Strconnection);
            SqlConn.Open();
            tran = SqlConn.BeginTransaction();
            try
            {
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand();
                cmd.Connection = SqlConn;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "FINISH_ORDER";
                cmd.Transaction = tran;
                cmd.Parameters.Add("@ORDERNO", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = Id;
                // The finish time is taken from this machine's clock at the moment of the call.
                cmd.Parameters.Add("@ORDER_FINISH_TIME", FirebirdSql.Data.FirebirdClient.FbDbType.TimeStamp).Value = DateTime.Now;
                cmd.Parameters.Add("@ORDER_DURATION", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = "1";
                cmd.Parameters.Add("@GIFT_VALUE", FirebirdSql.Data.FirebirdClient.FbDbType.Decimal).Value = ValueGC;
                cmd.ExecuteNonQuery();
                tran.Commit();
            }
            catch (Exception ex)
            {
                tran.Rollback();
                SqlConn.Close();
                MessageBox.Show(ex.Message);
                return false;

            }
            SqlConn.Close();
            return true;

        }
        /// <summary>
        /// Shifts each character of S by the matching key character plus 64, wrapping once by 256.
        /// An empty key returns S unchanged. For example, S "A" (65) with P "B" (66) gives
        /// 65+66+64=195, the character 195.
        /// </summary>
        public string Crypt(string S, string P)
        {
            int i;
            string cV;
            int posicionpass;

            cV = string.Empty;


            // Only a non-empty key enters the loop; P.Length is used as a divisor below, so this
            // also avoids a zero modulus.
            if (P.Length > 0)
            {
                for (i = 0; i < S.Length; i++)
                {
                    int nValor;
                    int nPassValor;
                    char code;

                    code = Convert.ToChar(S.Substring(i, 1));
                    nValor = code;
                    // The first P.Length characters use the key in order. After that, the index is
                    // (i % P.Length) + 1, wrapped to 0 when it equals P.Length. For a 3-character
                    // key, positions 3, 4, 5, 6 use key indices 1, 2, 0, 1.
                    if (i > P.Length - 1)
                    {
                        nPassValor = 0;
                        posicionpass = (i % P.Length) + 1;
                        if (posicionpass == P.Length)
                            posicionpass = 0;
                        code = Convert.ToChar(P.Substring(posicionpass, 1));
                        nPassValor = code;
                    }
                    else
                    {
                        code = Convert.ToChar(P.Substring(i, 1));
                        nPassValor = code;
                    }

                    nValor = nValor + nPassValor + 64;
                    // A single subtraction of 256. For example, 200+100+64=364 becomes 108.
                    if (nValor > 255)
                        nValor = nValor - 256;
                    cV += ((char)nValor).ToString();
                }
            }
            else
                cV = S;

            return cV;
        }
        /// <summary>
        /// Reverses Crypt with the same key walk. It subtracts the key character and 64, and adds
        /// 256 once when the result is negative. For example, 195 with key "B" gives 195-66-64=65,
        /// "A" again.
        /// </summary>
        public string Decrypt(string S, string P)
        {
            int i;
            string cV;
            int posicionpass;
            cV = string.Empty;
            if (P.Length > 0)
            {
                for (i = 0; i < S.Length; i++)
                {
                    int nValor;
                    int nPassValor;
                    char code;

                    code = Convert.ToChar(S.Substring(i, 1));
                    nValor = code;
                    if (i > P.Length - 1)
                    {
                        nPassValor = 0;
                        posicionpass = (i % P.Length) + 1;
                        if (posicionpass == P.Length)
                            posicionpass = 0;
                        code = Convert.ToChar(P.Substring(posicionpass, 1));
                        nPassValor = code;
                    }
                    else
                    {
                        code = Convert.ToChar(P.Substring(i, 1));
                        nPassValor = code;
                    }
                    nValor = nValor - nPassValor - 64;
                    // Math.Sign of -1 means the subtraction went below zero. For example,
                    // 108-100-64=-56 becomes 200, which undoes Crypt's wrap in the 364 example.
                    if (Math.Sign(nValor) == -1)
                        nValor = 256 + nValor;
                    cV += ((char)nValor).ToString();
                }
            }
            else
                cV = S;

            return cV;
        }
        /// <summary>
        /// Returns true for the listed numeric CLR types and for anything whose text Double.Parse
        /// accepts under the current culture. Returns false for null, DateTime and text that does
        /// not parse.
        /// </summary>
        public bool IsNumeric(object Expression)
        {
            bool isNum;
            // DateTime is excluded explicitly, ahead of the parse attempt.
            if (Expression == null || Expression is DateTime)
                isNum = false;
            else if (Expression is Int16 || Expression is Int32 || Expression is Int64 || Expression is Decimal || Expression is Single || Expression is Double)
                isNum = true;
            else
            {
                try
                {
                    // Types not in the list, such as Byte, fall through to parsing their ToString
                    // text; a byte 5 becomes "5" and returns true. The exception from a failed
                    // parse is what gives false, as with "abc".
                    if (Expression is string)
                        Double.Parse(Expression as string);
                    else
                        Double.Parse(Expression.ToString());
                    isNum = true;
                }
                catch
                { isNum = false; }
            }
            return isNum;
        }
        byte[] ImageToByteArray(System.Drawing.Image imageIn)
        {
            using (var ms = new MemoryStream())
            {
                // Saves in the image's own RawFormat so the stored bytes keep the original
                // encoding.
                imageIn.Save(ms, imageIn.RawFormat);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Creates a table-map entry through ADD_TABLE_ROOM and returns the new id from its output
        /// parameter. It returns 0 when anything fails after the image conversion.
        /// </summary>
        public int Add_RoomTable(int ID, string Name, bool IsActive, int RoomID, int CoorTop, int CoorLeft, bool Taken, int W, int H,
                                     bool ShowName, string Fillcolor, string BorderColor, int MaxGuests, System.Drawing.Image Img)
        {
            int New_ID = 0;
            // The image is converted before any connection is opened, so a null image throws to
            // the caller instead of reaching the database catch.
            byte[] bArray = ImageToByteArray(Img);
            FirebirdSql.Data.FirebirdClient.FbTransaction fbTran = null;
            // Uses the shared cnnDB connection, which conexDB replaces and opens. This method
            // closes it at the end.
            conexDB();
            try
            {
                fbTran = cnnDB.BeginTransaction();
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand("ADD_TABLE_ROOM", cnnDB, fbTran);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@ID", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = ID;
                cmd.Parameters.Add("@TABLE_NAME", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = Name;
                // bool values are passed to SMALLINT parameters, and the driver converts them.
                cmd.Parameters.Add("@IS_ACTIVE", FirebirdSql.Data.FirebirdClient.FbDbType.SmallInt).Value = IsActive;
                cmd.Parameters.Add("@AREA_ID", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = RoomID;
                cmd.Parameters.Add("@COOR_TOP", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = CoorTop;
                cmd.Parameters.Add("@COOR_LEFT", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = CoorLeft;
                cmd.Parameters.Add("@TAKEN", FirebirdSql.Data.FirebirdClient.FbDbType.SmallInt).Value = Taken;
                cmd.Parameters.Add("@W", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = W;
                cmd.Parameters.Add("@H", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = H;
                cmd.Parameters.Add("@SHOW_NAME", FirebirdSql.Data.FirebirdClient.FbDbType.SmallInt).Value = ShowName;
                cmd.Parameters.Add("@FILLCOLOR", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = Fillcolor;
                cmd.Parameters.Add("@BORDERCOLOR", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = BorderColor;
                cmd.Parameters.Add("@MAX_GUESTS", FirebirdSql.Data.FirebirdClient.FbDbType.SmallInt).Value = MaxGuests;
                cmd.Parameters.Add("@IMG", FirebirdSql.Data.FirebirdClient.FbDbType.Text).Value = bArray;
                // NEW_ID is the fifteenth parameter added, index 14; the read below depends on
                // this position. Adding a parameter before it would shift the index.
                cmd.Parameters.Add("@NEW_ID", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();
                New_ID = Convert.ToInt32(cmd.Parameters[14].Value);
                fbTran.Commit();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // fbTran is null if BeginTransaction itself failed; the inner try absorbs the
                // error from calling Rollback on it.
                try { fbTran.Rollback(); } catch (Exception) { }
                cnnDB.Close();
            }

            // Close runs again after a failure, once in the catch and once here.
            cnnDB.Close();
            return New_ID;
        }

        // Update position and size of table
        public void Update_TableSizePos(int ID, int CoorTop, int CoorLeft, int W, int H, int MaxGuests, bool ShowName)
        {
            // Saves a table's position, size, guest limit and name visibility through
            // UPDATE_TABLE_SIZEPOS in a transaction on the shared connection. Errors are shown to
            // the user and the change is rolled back.
            conexDB();
            FirebirdSql.Data.FirebirdClient.FbTransaction fbTran = null;
            try
            {
                fbTran = cnnDB.BeginTransaction();
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand("UPDATE_TABLE_SIZEPOS", cnnDB, fbTran);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@ID", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = ID;
                cmd.Parameters.Add("@COOR_TOP", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = CoorTop;
                cmd.Parameters.Add("@COOR_LEFT", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = CoorLeft;
                cmd.Parameters.Add("@W", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = W;
                cmd.Parameters.Add("@H", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = H;
                cmd.Parameters.Add("@MAX_GUESTS", FirebirdSql.Data.FirebirdClient.FbDbType.SmallInt).Value = MaxGuests;
                cmd.Parameters.Add("@SHOW_NAME", FirebirdSql.Data.FirebirdClient.FbDbType.SmallInt).Value = ShowName;
                cmd.ExecuteNonQuery();
                fbTran.Commit();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error :" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                try { fbTran.Rollback(); } catch (Exception) { }
                cnnDB.Close();
            }
            cnnDB.Close();
        }


        //************ Comandero de mesa

        //Pone el estado de la mesa a OCUPADA. Devuelve true si la mesa ya estaba ocupada
        //y false si se ha podido tomar; si la base de datos no responde devuelve true.
        public bool Tomar_Mesa(int ID)
        {
            // Takes the table through the TAKE_TABLE procedure in a short transaction on the
            // shared connection.
            conexDB();
            FirebirdSql.Data.FirebirdClient.FbTransaction fbTran = null;
            try
            {
                fbTran = cnnDB.BeginTransaction();
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                    "select ISTAKEN from TAKE_TABLE(@MESA_ID)", cnnDB, fbTran);
                cmd.Parameters.Add("@MESA_ID", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = ID;
                // The first column of the first row returned by TAKE_TABLE is read.
                object ya = cmd.ExecuteScalar();
                fbTran.Commit();
                cnnDB.Close();
                // A null result or 0 means the table was free and is now taken; any positive value
                // means it was already occupied.
                return ya != null && Convert.ToInt32(ya) > 0;
            }
            catch (Exception ex)
            {
                SqlLog.Fallo("Tomar_Mesa(" + ID + ")", "select ISTAKEN from TAKE_TABLE(@MESA_ID)", ex);
                try { fbTran.Rollback(); } catch (Exception) { }
                cnnDB.Close();
                // On failure the table is reported as taken, so the caller does not open an order
                // on a table whose state is unknown.
                return true;
            }
        }

        /// <summary>
        /// Intenta quedarse con la mesa para este usuario mediante ARRENDAR_MESA y devuelve si se
        /// consiguió, junto con el código y el nombre de quien la tiene.
        /// Si la base no responde, se da por conseguida para que la orden siga.
        /// </summary>
        public CandadoMesa Arrendar_Mesa(int ID, string usuario, string nombre)
        {
            // Returns a CandadoMesa object. Conseguido says whether this user now holds the table;
            // Dueno and DuenoNombre name the current holder.
            CandadoMesa r = new CandadoMesa();
            conexDB();
            FirebirdSql.Data.FirebirdClient.FbTransaction fbTran = null;
            try
            {
                fbTran = cnnDB.BeginTransaction();
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                    "select TOMADA, DUENO, DUENO_NOMBRE from ARRENDAR_MESA(@MESA, @USU, @NOM)", cnnDB, fbTran);
                cmd.Parameters.Add("@MESA", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = ID;
                cmd.Parameters.Add("@USU", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = usuario ?? string.Empty;
                cmd.Parameters.Add("@NOM", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = nombre ?? string.Empty;
                using (FirebirdSql.Data.FirebirdClient.FbDataReader dr = cmd.ExecuteReader())
                {
                    // An empty result from ARRENDAR_MESA counts as success. NULL owner fields
                    // become empty strings and values are trimmed.
                    if (dr.Read())
                    {
                        r.Conseguido = Convert.ToInt32(dr["TOMADA"]) > 0;
                        r.Dueno = dr["DUENO"] == DBNull.Value ? "" : Convert.ToString(dr["DUENO"]).Trim();
                        r.DuenoNombre = dr["DUENO_NOMBRE"] == DBNull.Value ? "" : Convert.ToString(dr["DUENO_NOMBRE"]).Trim();
                    }
                    else r.Conseguido = true;
                }
                fbTran.Commit();
                cnnDB.Close();
                return r;
            }
            catch (Exception ex)
            {
                SqlLog.Fallo("Arrendar_Mesa(" + ID + ")", "select TOMADA, DUENO, DUENO_NOMBRE from ARRENDAR_MESA(@MESA, @USU, @NOM)", ex);
                try { fbTran.Rollback(); } catch (Exception) { }
                cnnDB.Close();
                // Any error also counts as success, so the order can go on; the failure is only in
                // SqlLog.
                r.Conseguido = true;                 // se comporta como antes: que la orden siga
                return r;
            }
        }

        /// <summary>
        /// Devuelve la mesa de la orden; 0 si no tiene o si la base no responde.
        /// </summary>
        public int MesaDeLaOrden(int ordenId)
        {
            // Reads the order's table without a transaction, on the shared connection.
            conexDB();
            try
            {
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                    "select TABLE_ID from VENTA_CABECERA where ORDER_NO = @ORDEN", cnnDB);
                cmd.Parameters.Add("@ORDEN", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = ordenId;
                object r = cmd.ExecuteScalar();
                cnnDB.Close();
                // No matching order or a NULL TABLE_ID gives 0, the same value as a database
                // failure.
                if (r == null || r == DBNull.Value) return 0;
                return Convert.ToInt32(r);
            }
            catch (Exception ex)
            {
                SqlLog.Fallo("MesaDeLaOrden(" + ordenId + ")", "select TABLE_ID from VENTA_CABECERA where ORDER_NO = @ORDEN", ex);
                cnnDB.Close();
                return 0;
            }
        }

        /// <summary>
        /// La mesa se libera SOLO cuando ya no queda ninguna comanda abierta de ella.
        /// Las órdenes marcadas como borradas no cuentan.
        /// </summary>
        public void LiberarMesaSiNoTieneOrden(int ID)
        {
            // Frees the table only when it has no live orders; the check and the update are one
            // statement.
            conexDB();
            FirebirdSql.Data.FirebirdClient.FbTransaction fbTran = null;
            try
            {
                fbTran = cnnDB.BeginTransaction();
                // Because the NOT EXISTS test is part of the UPDATE, nothing can change the orders
                // between the check and the write. An order counts as live when it is not
                // completed, not cancelled and not deleted. For example, table 7 with one such
                // order stays occupied; after that order is completed, the UPDATE sets OCUPADA to
                // 0.
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                    "update MESAS m set m.OCUPADA = 0 " +
                    " where m.ID = @MESA " +
                    "   and not exists (select 1 from VENTA_CABECERA c " +
                    "                    where c.TABLE_ID = m.ID and c.ORDER_COMPLETED = 0 " +
                    "                      and c.ORDER_CANCELED = 0 and c.IS_DELETED = 0)",
                    cnnDB, fbTran);
                cmd.Parameters.Add("@MESA", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = ID;
                cmd.ExecuteNonQuery();
                fbTran.Commit();
            }
            catch (Exception ex)
            {
                // The log records the full statement text; the exception itself goes nowhere else.
                SqlLog.Fallo("LiberarMesaSiNoTieneOrden(" + ID + ")",
                    "update MESAS m set m.OCUPADA = 0  where m.ID = @MESA    and not exists (select 1 from VENTA_CABECERA c                     where c.TABLE_ID = m.ID and c.ORDER_COMPLETED = 0                       and c.ORDER_CANCELED = 0 and c.IS_DELETED = 0)", ex);
                try { fbTran.Rollback(); } catch (Exception) { }
            }
            cnnDB.Close();
        }

        // pone el estado de la mesa como LIBRE (0) para este usuario
        public void Soltar_Mesa(int ID, string usuario)
        {
            // Releases the table for this user through SOLTAR_MESA in a transaction on the shared
            // connection. A failure is rolled back and only logged, so the caller is never told.
            conexDB();
            FirebirdSql.Data.FirebirdClient.FbTransaction fbTran = null;
            try
            {
                fbTran = cnnDB.BeginTransaction();
                FirebirdSql.Data.FirebirdClient.FbCommand cmd = new FirebirdSql.Data.FirebirdClient.FbCommand(
                    "execute procedure SOLTAR_MESA(@MESA, @USU)", cnnDB, fbTran);
                cmd.Parameters.Add("@MESA", FirebirdSql.Data.FirebirdClient.FbDbType.Integer).Value = ID;
                // A null user is sent as an empty string.
                cmd.Parameters.Add("@USU", FirebirdSql.Data.FirebirdClient.FbDbType.VarChar).Value = usuario ?? string.Empty;
                cmd.ExecuteNonQuery();
                fbTran.Commit();
            }
            catch (Exception ex)
            {
                SqlLog.Fallo("Soltar_Mesa(" + ID + ")", "execute procedure SOLTAR_MESA(@MESA, @USU)", ex);
                try { fbTran.Rollback(); } catch (Exception) { }
            }
            cnnDB.Close();
        }
    }
}
