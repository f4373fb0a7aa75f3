/*
 * Connects the POS to the reservations web API. It builds authenticated HTTP clients, tests
 * credentials, creates reservations, publishes the local Firebird floor plan and pulls changed
 * reservations into Firebird. NuevoCliente gives every request its base URL and x-api-key header,
 * falling back to ParametersClass values when no override is passed; ProbarConexion relies on
 * those overrides to check values that have not been saved yet. SincronizarReservas first makes
 * sure the local tables exist and reads the stored mark. It then fetches the rows changed since
 * that mark, upserts them and saves the newest updated_at as the next mark, all inside one
 * transaction. The static To* helpers turn JSON cells into Firebird parameter values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace DorriTix
{
    // ==================================================================
    //  Cliente de la API de RESERVAS (POS_RESERVAS) + sincronización
    //  de PULL (recibimos las reservas de la web y las guardamos en
    //  Firebird) + exportación del salón.
    // ==================================================================
    public class ClassReservasAPI
    {
        // ------------------------------------------------------------------
        //  Cliente HTTP hacia la API reservas.
        // ------------------------------------------------------------------
        private HttpClient NuevoCliente(string url = null, string apiKey = null)
        {
            // A blank url or an empty apiKey falls back to the configured ParametersClass value,
            // so callers pass arguments only when testing values that have not been saved.
            string baseUrl = string.IsNullOrWhiteSpace(url) ? ParametersClass.URLReservas : url;
            string key = string.IsNullOrEmpty(apiKey) ? ParametersClass.ApiKeyReservas : apiKey;

            HttpClient client = new HttpClient();
            // Trimming and then adding exactly one slash lets relative paths like "api/config"
            // append to the base instead of replacing its last segment. A base of ".../pos" and a
            // base of ".../pos/" both become ".../pos/".
            client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Without a key the header is left out entirely rather than sent empty.
            if (!string.IsNullOrEmpty(key))
                client.DefaultRequestHeaders.Add("x-api-key", key);
            return client;
        }

        /// <summary>
        /// Unlike ClassAPI.CargarDatos, an empty JSON array comes back as a table with zero rows,
        /// not null. Null means a failed status, a JSON null body or an exception.
        /// DateParseHandling.None keeps date strings exactly as the server sent them, so updated_at
        /// can be stored and sent back as the sync mark unchanged.
        /// </summary>
        private DataTable GetTabla(string endpoint, string url = null, string apiKey = null)
        {
            try
            {
                using (HttpClient client = NuevoCliente(url, apiKey))
                {
                    HttpResponseMessage response = client.GetAsync("api/" + endpoint).Result;
                    if (!response.IsSuccessStatusCode)
                        return null;

                    string responseJson = response.Content.ReadAsStringAsync().Result;
                    return (DataTable)JsonConvert.DeserializeObject(responseJson, typeof(DataTable), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public DataTable GetConfig(string url = null, string apiKey = null)
        {
            return GetTabla("config", url, apiKey);
        }

        /// <summary>Hora actual del servidor o null si falla.</summary>
        public string GetServerTime(string url = null, string apiKey = null)
        {
            try
            {
                using (HttpClient client = NuevoCliente(url, apiKey))
                {
                    HttpResponseMessage response = client.GetAsync("api/sync/time").Result;
                    if (!response.IsSuccessStatusCode)
                        return null;

                    string responseJson = response.Content.ReadAsStringAsync().Result;
                    JToken tok = JToken.Parse(responseJson);
                    // The reply may be a single object or an array, and an array is reduced to its
                    // first element. An empty array or a missing "ahora" key yields null, which
                    // callers read as a failed connection.
                    if (tok is JArray arr) tok = arr.Count > 0 ? arr[0] : null;
                    return tok?["ahora"]?.ToString();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        //  Probar la conexión SIN tocar Firebird (usa los valores tal cual).
        //  Confirma URL + API-key y devuelve el local/negocio que resuelve.
        // ------------------------------------------------------------------
        public clsConexion ProbarConexion(string url, string apiKey)
        {
            // Ok stays false on every early return, so callers check Ok and show Mensaje.
            clsConexion r = new clsConexion();

            if (string.IsNullOrWhiteSpace(url)) { r.Mensaje = "Falta la URL de la API."; return r; }
            if (string.IsNullOrWhiteSpace(apiKey)) { r.Mensaje = "Falta la API-key del local."; return r; }

            // The time endpoint is called first to prove that the URL and key reach the server.
            // Only after that is config read, to learn which local the key resolves to.
            string hora = GetServerTime(url, apiKey);
            if (hora == null)
            {
                r.Mensaje = "No se pudo conectar (revisa la URL y que la API esté activa).";
                return r;
            }
            r.HoraServidor = hora;

            DataTable cfg = GetConfig(url, apiKey);
            if (cfg == null || cfg.Rows.Count == 0)
            {
                r.Mensaje = "Conectado, pero la API-key no resolvió ningún local.";
                return r;
            }

            DataRow row = cfg.Rows[0];
            // Col yields null for any missing column, so absent ids and aforo become 0 and absent
            // names become "".
            r.LocalId = ToInt(Col(row, "local_id"));
            r.NegocioId = ToInt(Col(row, "negocio_id"));
            r.Negocio = ToStrOr(Col(row, "negocio"), "");
            r.Local = ToStrOr(Col(row, "nombre"), "");
            r.Aforo = ToInt(Col(row, "aforo"));
            string hIni = ToStrOr(Col(row, "horaini"), "");
            string hFin = ToStrOr(Col(row, "horafin"), "");
            // Each time keeps its first five characters, so "12:30:00" and "23:00:00" give
            // "12:30–23:00". A shorter value such as "9:00" is used whole.
            r.Horario = (hIni.Length >= 5 ? hIni.Substring(0, 5) : hIni) + "–" +
                        (hFin.Length >= 5 ? hFin.Substring(0, 5) : hFin);
            r.Ok = true;
            r.Mensaje = "Conexión correcta.";
            return r;
        }

        /// <summary>
        /// Looks up a column while tolerating a config reply that lacks it, returning null instead
        /// of throwing.
        /// </summary>
        private static object Col(DataRow row, string name)
        {
            return row.Table.Columns.Contains(name) ? row[name] : null;
        }

        /// <summary>Reservas tocadas desde <paramref name="since"/> del local.</summary>
        public DataTable GetReservasSync(string since)
        {
            // A null or empty mark is sent as "0", the same value SincronizarReservas starts from
            // when nothing is stored. The mark is escaped as a single path segment, so spaces and
            // colons in a timestamp are percent-encoded.
            if (string.IsNullOrEmpty(since)) since = "0";
            return GetTabla("sync/reservas/" + Uri.EscapeDataString(since));
        }

        // ------------------------------------------------------------------
        //  Envía la reserva al POS_RESERVAS (queda enganchada al local por
        //  la API-key).
        // ------------------------------------------------------------------
        public bool CrearReserva(clsReserva r)
        {
            try
            {
                // Returns true for any 2xx status and false for any other status or an exception.
                string json = JsonConvert.SerializeObject(r);
                using (HttpClient client = NuevoCliente())
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/reserva");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  EXPORTA el salón (áreas y mesas) al POS_RESERVAS para que la web sepa
        //  cuántas mesas tiene cada zona.
        //
        //  nro_personas de un área = suma de los asientos (NRO_CLIENTES) de sus
        //  mesas.
        // ------------------------------------------------------------------
        public class clsAreaPub
        {
            /// <summary>
            /// ext_id carries the Firebird AREA_MESAS ID. clsMesaPub.area_ext_id holds the same
            /// value for every table in this area.
            /// </summary>
            public int ext_id { get; set; }
            public string area_name { get; set; }
            public int nro_mesas { get; set; }
            public int nro_personas { get; set; }
            public int enabled { get; set; }
        }
        public class clsMesaPub
        {
            public int ext_id { get; set; }
            public string descripcion { get; set; }
            public int area_ext_id { get; set; }
            public int nro_clientes { get; set; }
            public int activa { get; set; }
            public int coor_top { get; set; }
            public int coor_left { get; set; }
        }
        /// <summary>
        /// Top-level body posted to api/publicar/salon, serialized as
        /// {"areas":[...],"mesas":[...]}.
        /// </summary>
        public class clsSalon
        {
            public List<clsAreaPub> areas { get; set; }
            public List<clsMesaPub> mesas { get; set; }
        }

        /// <summary>
        /// Returns false when the areas cannot be read, on a non-success status or on any
        /// exception. If the tables query returns null, all areas are still sent, with an empty
        /// mesas list and nro_personas 0.
        /// </summary>
        public bool PublicarSalon(SQLClassFB fb)
        {
            try
            {
                DataTable areasDt = fb.LoadTable("SELECT ID, AREA_NAME, NRO_MESAS, ENABLED FROM AREA_MESAS");
                DataTable mesasDt = fb.LoadTable("SELECT ID, DESCRIPCION, AREA_ID, NRO_CLIENTES, ACTIVA, COOR_TOP, COOR_LEFT FROM MESAS");
                if (areasDt == null) return false;

                // Sums seats per AREA_ID in one pass: tables of 4 and 2 seats in area 3 give
                // seatsPorArea[3] = 6. A null AREA_ID counts under key 0, and a null NRO_CLIENTES
                // adds 0.
                Dictionary<int, int> seatsPorArea = new Dictionary<int, int>();
                if (mesasDt != null)
                    foreach (DataRow r in mesasDt.Rows)
                    {
                        int aid = ToInt(r["AREA_ID"]);
                        seatsPorArea[aid] = (seatsPorArea.ContainsKey(aid) ? seatsPorArea[aid] : 0) + ToInt(r["NRO_CLIENTES"]);
                    }

                clsSalon payload = new clsSalon
                {
                    areas = new List<clsAreaPub>(),
                    mesas = new List<clsMesaPub>()
                };

                foreach (DataRow r in areasDt.Rows)
                {
                    // An area with no tables gets nro_personas 0, because its id is absent from
                    // seatsPorArea.
                    int id = ToInt(r["ID"]);
                    payload.areas.Add(new clsAreaPub
                    {
                        ext_id = id,
                        area_name = ToStrOr(r["AREA_NAME"], ""),
                        nro_mesas = ToInt(r["NRO_MESAS"]),
                        nro_personas = seatsPorArea.ContainsKey(id) ? seatsPorArea[id] : 0,
                        enabled = ToInt(r["ENABLED"])
                    });
                }

                if (mesasDt != null)
                {
                    foreach (DataRow r in mesasDt.Rows)
                    {
                        payload.mesas.Add(new clsMesaPub
                        {
                            ext_id = ToInt(r["ID"]),
                            descripcion = ToStrOr(r["DESCRIPCION"], ""),
                            area_ext_id = ToInt(r["AREA_ID"]),
                            nro_clientes = ToInt(r["NRO_CLIENTES"]),
                            activa = ToInt(r["ACTIVA"]),
                            coor_top = ToInt(r["COOR_TOP"]),
                            coor_left = ToInt(r["COOR_LEFT"])
                        });
                    }
                }

                string json = JsonConvert.SerializeObject(payload);
                using (HttpClient client = NuevoCliente())
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "api/publicar/salon");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ==================================================================
        //  SINCRONIZACIÓN PULL de reservas.
        // ==================================================================
        //  Tablas RESERVAS y RESERVAS_SYNC en Firebird con las columnas que
        //  manda el server. Si no existen, las crea.
        // ==================================================================
        public void AsegurarEsquemaLocal(SQLClassFB fb)
        {
            // Each table is created only when it is missing, so calling this on every sync leaves
            // existing data alone. RESERVAS.ID has no generator because it stores the web id.
            if (!ExisteTabla(fb, "RESERVAS"))
            {
                fb.ExeSql("CREATE TABLE RESERVAS ( " +
                    "ID INTEGER NOT NULL PRIMARY KEY, " +
                    "NEGOCIO_ID INTEGER, LOCAL_ID INTEGER, AREA INTEGER, AREA_NAME VARCHAR(35), " +
                    "FECHA DATE, MESA VARCHAR(20), NRO_PER SMALLINT, TURNO INTEGER, " +
                    "HORA TIMESTAMP, HORAFIN TIMESTAMP, NOTA VARCHAR(150), NOMBRE VARCHAR(80), " +
                    "MOBIL VARCHAR(25), CANCELADA SMALLINT DEFAULT 0, ESTADO VARCHAR(3), " +
                    "FUENTE VARCHAR(15), UPDATED_AT TIMESTAMP)");
            }

            // Holds one row per local. LAST_SYNC keeps the mark as text of up to 19 characters,
            // the length of yyyy-MM-dd HH:mm:ss.
            if (!ExisteTabla(fb, "RESERVAS_SYNC"))
            {
                fb.ExeSql("CREATE TABLE RESERVAS_SYNC ( " +
                    "LOCAL_ID INTEGER NOT NULL PRIMARY KEY, LAST_SYNC VARCHAR(19))");
            }
        }

        /// <summary>
        /// Looks the name up in the Firebird system catalog. Unquoted identifiers are stored there
        /// in uppercase, so the name must be passed in uppercase.
        /// </summary>
        private bool ExisteTabla(SQLClassFB fb, string nombre)
        {
            DataTable dt = fb.LoadTable("SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='" + nombre + "'");
            return dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Trae lo modificado en el POS_RESERVAS desde la última marca y lo
        /// actualiza en Firebird. UPSERT por ID (la PK es el ID de la web).
        /// Devuelve -1 si falla, 0 si no había nada y >0 si guardó filas.
        /// </summary>
        public int SincronizarReservas(SQLClassFB fb)
        {
            AsegurarEsquemaLocal(fb);

            // Reservations are tied to the reservations local id when it is above 0; otherwise the
            // company id from licensing is used.
            int localId = ParametersClass.ReservasLocalId > 0 ? ParametersClass.ReservasLocalId : ParametersClass.idcomp;

            // Marca desde la que se sincroniza (persistida → sobreviven reinicios).
            string last = "0";
            // A missing row or a NULL value keeps last at "0", so a first run requests everything
            // the server returns for mark 0.
            DataTable syncDt = fb.LoadTable("SELECT LAST_SYNC FROM RESERVAS_SYNC WHERE LOCAL_ID=" + localId.ToString());
            if (syncDt != null && syncDt.Rows.Count > 0 && !Convert.IsDBNull(syncDt.Rows[0]["LAST_SYNC"]))
                last = syncDt.Rows[0]["LAST_SYNC"].ToString();

            DataTable odt = GetReservasSync(last);
            // Both the failure result and the nothing-new result leave the stored mark untouched.
            if (odt == null) return -1;
            if (odt.Rows.Count == 0) return 0;

            // newMark starts at the old mark, so it never moves backwards even if every row has an
            // older or empty updated_at.
            string newMark = last;
            int guardadas = 0;

            // The connection is opened outside the try, so a failure to open propagates to the
            // caller instead of returning -1.
            using (FbConnection myConnection = new FbConnection(fb.Strconnection))
            {
                myConnection.Open();
                // All upserts and the new mark share this transaction, so either every row and the
                // mark are committed or none are. After a failure the next call retries from the
                // old mark.
                FbTransaction myTrans = myConnection.BeginTransaction();
                try
                {
                    foreach (DataRow row in odt.Rows)
                    {
                        // Receiving the same reservation again overwrites the existing row instead
                        // of failing on the primary key.
                        string sql = "UPDATE OR INSERT INTO RESERVAS " +
                            "(ID,NEGOCIO_ID,LOCAL_ID,AREA,AREA_NAME,FECHA,MESA,NRO_PER,TURNO,HORA,HORAFIN, " +
                            "NOTA,NOMBRE,MOBIL,CANCELADA,ESTADO,FUENTE,UPDATED_AT) " +
                            "VALUES (@ID,@NEG,@LOC,@AREA,@AREANAME,@FECHA,@MESA,@NROPER,@TURNO,@HORA,@HORAFIN, " +
                            "@NOTA,@NOMBRE,@MOBIL,@CANCELADA,@ESTADO,@FUENTE,@UPD) " +
                            "MATCHING (ID)";

                        using (FbCommand cmd = new FbCommand(sql, myConnection, myTrans))
                        {
                            // ID and CANCELADA go through ToInt, so NULL becomes 0; the other
                            // numeric columns keep NULL through ToIntNull. A value Convert.ToInt32
                            // cannot convert throws and rolls back the whole batch.
                            cmd.Parameters.AddWithValue("@ID", ToInt(row["id"]));
                            cmd.Parameters.AddWithValue("@NEG", ToIntNull(row["negocio_id"]));
                            cmd.Parameters.AddWithValue("@LOC", ToIntNull(row["local_id"]));
                            cmd.Parameters.AddWithValue("@AREA", ToIntNull(row["area"]));
                            cmd.Parameters.AddWithValue("@AREANAME", ToStr(row["area_name"]));
                            // Dates are parsed here from the raw strings, since GetTabla turns off
                            // Json.NET date parsing. Blank or unparsable text is stored as NULL.
                            cmd.Parameters.AddWithValue("@FECHA", ToDateNull(row["fecha"]));
                            cmd.Parameters.AddWithValue("@MESA", ToStr(row["mesa"]));
                            cmd.Parameters.AddWithValue("@NROPER", ToIntNull(row["nro_per"]));
                            cmd.Parameters.AddWithValue("@TURNO", ToIntNull(row["turno"]));
                            cmd.Parameters.AddWithValue("@HORA", ToDateNull(row["hora"]));
                            cmd.Parameters.AddWithValue("@HORAFIN", ToDateNull(row["horafin"]));
                            cmd.Parameters.AddWithValue("@NOTA", ToStr(row["nota"]));
                            cmd.Parameters.AddWithValue("@NOMBRE", ToStr(row["nombre"]));
                            cmd.Parameters.AddWithValue("@MOBIL", ToStr(row["mobil"]));
                            cmd.Parameters.AddWithValue("@CANCELADA", ToInt(row["cancelada"]));
                            cmd.Parameters.AddWithValue("@ESTADO", ToStr(row["estado"]));
                            cmd.Parameters.AddWithValue("@FUENTE", ToStr(row["fuente"]));
                            cmd.Parameters.AddWithValue("@UPD", ToDateNull(row["updated_at"]));
                            cmd.ExecuteNonQuery();
                        }

                        // The mark is the server's updated_at text compared as strings with
                        // string.Compare. For timestamps in one fixed-width format the later one
                        // sorts higher and becomes the next mark. A null becomes "", which never
                        // compares greater than the current mark.
                        string ra = row["updated_at"] == null || Convert.IsDBNull(row["updated_at"]) ? "" : row["updated_at"].ToString();
                        if (string.Compare(ra, newMark) > 0) newMark = ra;
                        guardadas++;
                    }

                    // Guarda la marca nueva (UPSERT por LOCAL_ID).
                    using (FbCommand cmd = new FbCommand("UPDATE OR INSERT INTO RESERVAS_SYNC (LOCAL_ID,LAST_SYNC) VALUES (@L,@S) MATCHING (LOCAL_ID)", myConnection, myTrans))
                    {
                        cmd.Parameters.AddWithValue("@L", localId);
                        cmd.Parameters.AddWithValue("@S", newMark);
                        cmd.ExecuteNonQuery();
                    }

                    myTrans.Commit();
                    // The in-memory copy changes only after a successful commit, so it matches
                    // what is stored.
                    ParametersClass.ReservasLastSync = newMark;
                }
                catch (Exception)
                {
                    // The rollback also discards upserts made before the failing row, so -1 is
                    // returned instead of a partial count.
                    myTrans.Rollback();
                    return -1;
                }
            }

            return guardadas;
        }

        // ------------------------------------------------------------------
        //  Helpers de tipado.
        // ------------------------------------------------------------------
        private static object ToStr(object v)
        {
            // Returns object so a missing value can reach Firebird as DBNull rather than null. Any
            // other value is sent as its ToString() text.
            return (v == null || Convert.IsDBNull(v)) ? DBNull.Value : (object)v.ToString();
        }

        /// <summary>
        /// Like ToStr, but for display values: def replaces null or DBNull.
        /// </summary>
        private static string ToStrOr(object v, string def)
        {
            return (v == null || Convert.IsDBNull(v)) ? def : v.ToString();
        }

        /// <summary>
        /// Null and DBNull become 0. Other values go through Convert.ToInt32, which rounds a double
        /// such as 2.5 to 2 and throws on non-numeric text.
        /// </summary>
        private static int ToInt(object v)
        {
            return (v == null || Convert.IsDBNull(v)) ? 0 : Convert.ToInt32(v);
        }

        /// <summary>
        /// Uses the same conversion as ToInt but keeps a missing value as DBNull, so the column
        /// stays NULL.
        /// </summary>
        private static object ToIntNull(object v)
        {
            return (v == null || Convert.IsDBNull(v)) ? DBNull.Value : (object)Convert.ToInt32(v);
        }

        private static object ToDateNull(object v)
        {
            if (v == null || Convert.IsDBNull(v)) return DBNull.Value;
            string s = v.ToString();
            if (string.IsNullOrWhiteSpace(s)) return DBNull.Value;
            DateTime dt;
            // With RoundtripKind, text ending in Z parses as a UTC DateTime, and text without a
            // zone parses with unspecified kind. The null provider means the current culture
            // parses the rest.
            return DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt) ? (object)dt : DBNull.Value;
        }

        // ------------------------------------------------------------------
        //  Payload de una reserva nueva.
        // ------------------------------------------------------------------
        public class clsReserva
        {
            /// <summary>
            /// Property names are the JSON keys sent to api/reserva. fecha, hora and horafin are
            /// sent as strings already formatted by the caller.
            /// </summary>
            public int area { get; set; }
            public string fecha { get; set; }
            public int nro_per { get; set; }
            public string hora { get; set; }
            public string horafin { get; set; }
            public string nota { get; set; }
            public string nombre { get; set; }
            public string mobil { get; set; }
            public int turno { get; set; }
            public string fuente { get; set; }
        }
        // ------------------------------------------------------------------
        //  Resultado de probar credenciales (URL + API-key).
        // ------------------------------------------------------------------
        public class clsConexion
        {
            /// <summary>
            /// Ok defaults to false. HoraServidor is set once the time call succeeds; the other
            /// fields are set only when config also returns a row.
            /// </summary>
            public bool Ok;
            public string Mensaje;
            public int LocalId;
            public int NegocioId;
            public string Negocio;
            public string Local;
            public int Aforo;
            public string Horario;
            public string HoraServidor;
        }
    }
}
