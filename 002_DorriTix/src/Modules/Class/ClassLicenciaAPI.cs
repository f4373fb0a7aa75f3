/*
 * Talks to the licensing web API and keeps a copy of its results in a local Firebird table.
 * Login_API stores a bearer token in ParametersClass.token, and every later HTTP call sends it.
 * CargarConfigLicencia then turns the configured company, app and version into numeric ids in
 * ParametersClass, so the usual order is login, resolve, then the licence, plan or checkout calls.
 * Each HTTP method creates its own HttpClient and blocks on the reply; failures come back as null,
 * false, 0 or a message rather than as exceptions. The CONFIG_LIC part creates the table and
 * columns when they are missing, then stores the key, the last verification date and a plan
 * snapshot in a table it treats as one row: updates have no WHERE clause and reads take the first
 * row.
 */
using System;
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace DorriTix
{
    /// <summary>
    /// Has no instance fields, only the FormatoFecha constant. URL, credentials, token and ids are
    /// all read from and written to ParametersClass, so every instance shares the same login and
    /// the same resolved ids.
    /// </summary>
    public class ClassLicenciaAPI
    {
        // Formato canónico de las fechas que cruzan la frontera externa (API/JSON mostrados).
        // Ej: "2027-05-29". La invariante (yyyy-MM-dd) se serializa ya como ISO-8601.
        public const string FormatoFecha = "yyyy-MM-dd";
        #region GetMACAddress
        /// <summary>
        /// Returns the physical address of the first adapter in enumeration order that has a
        /// non-empty one. It uses the text PhysicalAddress.ToString produces, uppercase hex with no
        /// separators, for example 001A2B3C4D5E. With no adapters, or only adapters that have empty
        /// addresses, it returns an empty string.
        /// </summary>
        public string GetMACAddress()
        {
            System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics)
            {

                // The empty check runs on every pass, so an adapter with no address does not stop
                // the search. Once an address is found, the remaining adapters are still
                // enumerated but ignored.
                if (sMacAddress == String.Empty)// only return MAC Address from first card  
                {
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return sMacAddress;
        }
        #endregion

        #region Login_API
        /// <summary>
        /// Posts the configured email and password as JSON to /api/login. On HTTP 200 with status
        /// true and a data object, it copies the token into ParametersClass.token and returns true.
        /// A non-200 reply, a rejected or unreadable body, or any exception gives false, and the
        /// previously stored token is left unchanged in every failure case.
        /// </summary>
        public bool Login_API()
        {
            // clsLogin has no JsonProperty attributes, so the JSON keys are the property names
            // correo and password as written.
            var authRequest = new clsLogin
            {
                correo = ParametersClass.userApi,
                password = ParametersClass.pwdApi
            };

            try
            {
                string jsonLogin = JsonConvert.SerializeObject(authRequest);

                using (HttpClient client = new HttpClient())
                {

                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ParametersClass.URL + "/api/login");
                    request.Content = new StringContent(jsonLogin, Encoding.UTF8, "application/json");

                    // Blocks the calling thread until the reply arrives. A connection failure
                    // surfaces here as an AggregateException, which the catch below logs.
                    HttpResponseMessage response = client.SendAsync(request).Result;

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        LicenciaLog.Escribir("login: HTTP " + (int)response.StatusCode);
                        return false;
                    }

                    string responseBody = response.Content.ReadAsStringAsync().Result;

                    var resultado = JsonConvert.DeserializeObject<RespuestaLogin>(responseBody);
                    // A 200 reply can still carry status false, so both the flag and the data
                    // payload are checked before the token is trusted.
                    if (resultado != null && resultado.Status && resultado.Data != null)
                    {
                        ParametersClass.token = resultado.Data.Token;
                        return true;
                    }
                    // Reached when the body parses to null or reports failure. The server message
                    // is logged and control falls through to the final return false.
                    LicenciaLog.Escribir("login rechazado: " + (resultado == null ? "respuesta ilegible" : resultado.Message));
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("login (¿sin conexión?)", ex);
                return false;
            }
            return false;
        }
        #endregion

        #region GetTabla (queries GET genéricas al API)
        // Llama a un endpoint GET autenticado y devuelve el JSON como DataTable.
        // Devuelve null si hay error o la lista viene vacía.
        // 'fallo' = true cuando FALLÓ la llamada (sin conexión / servidor caído),
        // para distinguirlo de "el servidor responde pero no hay datos".
        private DataTable GetTabla(string endpoint, out bool fallo)
        {
            // Reset first so that callers see false on the empty-list path, where the server did
            // answer.
            fallo = false;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // Sends the token stored by Login_API, so a successful login must come first
                    // for protected endpoints.
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);

                    HttpResponseMessage response = client.GetAsync(ParametersClass.URL + endpoint).Result;

                    // Any non-200 status counts as a failed call rather than as no data, so fallo
                    // is set before returning null.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        fallo = true;
                        LicenciaLog.Escribir("GET " + endpoint + " -> HTTP " + (int)response.StatusCode);
                        return null;
                    }

                    string body = response.Content.ReadAsStringAsync().Result;
                    // Newtonsoft turns a top-level JSON array of objects into rows, with one
                    // column per property. A body that cannot be read as a table throws and is
                    // reported below as a failure.
                    DataTable data = (DataTable)JsonConvert.DeserializeObject(body, typeof(System.Data.DataTable));

                    // An empty list and a null result both return null while fallo stays false.
                    // That is how callers tell "no data" from "no connection".
                    if (data == null || data.Rows.Count == 0)
                        return null;

                    return data;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the network, timeouts and malformed JSON are all counted as
                // failures.
                fallo = true;
                LicenciaLog.Excepcion("GET " + endpoint, ex);
                return null;
            }
        }

        // Sobrecarga sin 'fallo' (devuelve null ante error o lista vacía).
        private DataTable GetTabla(string endpoint)
        {
            bool fallo;
            return GetTabla(endpoint, out fallo);
        }
        #endregion

        #region Mi licencia
        // Datos de la licencia vigente para este equipo.
        public DataTable GetMiLicencia(string machine, int idcomp)
        {
            // Drops the failure flag, so a null result from this overload cannot tell an outage
            // apart from an empty licence list.
            bool fallo;
            return GetMiLicencia(machine, idcomp, out fallo);
        }
        public DataTable GetMiLicencia(string machine, int idcomp, out bool fallo)
        {
            // A null machine is sent as an empty value, and the machine text is URL-escaped. For
            // example, machine "PC 01" with idcomp 42 gives
            // /api/milicencia?machine=PC%2001&idcomp=42.
            string endpoint = "/api/milicencia?machine=" + Uri.EscapeDataString(machine ?? "") +
                              "&idcomp=" + idcomp;
            return GetTabla(endpoint, out fallo);
        }

        // Key activa de este equipo según el servidor.
        public string ObtenerKeyActiva(string machine, int idcomp, out bool fallo)
        {
            // fallo comes straight from GetMiLicencia. An empty string with fallo false therefore
            // means the server returned no rows, or no row that has an active, non-empty key.
            DataTable dt = GetMiLicencia(machine, idcomp, out fallo);
            if (dt == null) return "";

            foreach (DataRow row in dt.Rows)
            {
                // A DB-null active_lic counts as active. Otherwise only "Y", in any letter case,
                // passes; "N" or any other text skips the row.
                bool active = Convert.IsDBNull(row["active_lic"]) ||
                              string.Equals(row["active_lic"].ToString(), "Y", StringComparison.OrdinalIgnoreCase);
                if (!active)
                    continue;

                // Rows without a key are skipped rather than ending the search, so the first
                // active row with a non-empty textkeys wins.
                if (Convert.IsDBNull(row["textkeys"]))
                    continue;
                string key = row["textkeys"].ToString();
                if (!string.IsNullOrEmpty(key))
                    return key;
            }
            // No usable row gives an empty string, the same result as when no data came back.
            return "";
        }
        #endregion

        #region Planes
        // Planes disponibles para una app.
        public DataTable GetPlanes(int idApp)
        {
            // Uses the GetTabla overload without the failure flag, so null here means either an
            // error or an empty plan list.
            return GetTabla("/api/planes/" + idApp);
        }

        // Días de prueba gratis de la app según el servidor.
        // Devuelve 0 ante error.
        public int GetDiasDemo(int idApp)
        {
            // Reads a single JSON object and takes its nro_dias field. A non-200 reply, a missing
            // field or any exception all give 0, which matches what a genuine zero-day answer
            // would return.
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);

                    HttpResponseMessage response = client.GetAsync(ParametersClass.URL + "/api/plandemo/" + idApp).Result;
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        return 0;

                    string body = response.Content.ReadAsStringAsync().Result;
                    var json = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(body);
                    // Value<int> converts the token, so a numeric string such as "15" also gives
                    // 15. A value that cannot be converted throws, is caught and logged, and the
                    // method returns 0.
                    if (json != null && json["nro_dias"] != null)
                        return json.Value<int>("nro_dias");
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("consultando dias de demo", ex);
            }
            return 0;
        }
        #endregion

        #region Equipo conocido (reinstalación)
        // Solo por machine + app: si este PC ya tiene licencia, devuelve su empresa,
        // estado y textkeys. Sirve para re-aplicar la licencia de un cliente activo
        // sin tener que identificarlo por el texto de la empresa.
        public EquipoConocido ConsultarEquipo(string machine, int idApp)
        {
            // Returns null on a non-200 reply, a body that parses to null, or any exception. A 200
            // reply whose encontrado is false still returns an object, so Encontrado, not
            // nullness, tells whether the machine is known.
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);

                    string endpoint = "/api/licencia/equipo?machine=" + Uri.EscapeDataString(machine ?? "") +
                                      "&id_app=" + idApp;
                    HttpResponseMessage response = client.GetAsync(ParametersClass.URL + endpoint).Result;

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        return null;

                    string body = response.Content.ReadAsStringAsync().Result;
                    RespuestaEquipo r = JsonConvert.DeserializeObject<RespuestaEquipo>(body);
                    if (r == null) return null;

                    // is_demo arrives as an integer; only the value 1 sets EsDemo to true, and 0
                    // or any other number gives false.
                    EquipoConocido eq = new EquipoConocido
                    {
                        Encontrado = r.encontrado,
                        Idcomp = r.idcomp,
                        Empresa = r.empresa,
                        EsDemo = r.is_demo == 1,
                        TextKeys = r.textkeys
                    };
                    DateTime d;
                    // date_to is parsed with the invariant culture, so "2027-05-29" and
                    // "05/29/2027" both work. A null or unparsable value leaves Hasta as
                    // EquipoConocido initialises it.
                    if (DateTime.TryParse(r.date_to, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                        eq.Hasta = d;
                    return eq;
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("consultando el equipo", ex);
                return null;
            }
        }

        #endregion

        #region Resolver (empresa + CIF + app ya confirmados -> idcomp + ids)
        // Localiza la empresa en el servidor y devuelve idcomp / id_app / id_ver.
        // NO garantiza que tenga licencia vigente.
        public ResolverResult Resolver(string cif, string empresa, string app, string version)
        {
            // Each argument is escaped and null becomes empty. For example, empresa "A&B" is sent
            // as A%26B, so the ampersand cannot split the query string.
            try
            {
                string endpoint = "/api/resolver?cif=" + Uri.EscapeDataString(cif ?? "") +
                                  "&empresa=" + Uri.EscapeDataString(empresa ?? "") +
                                  "&app=" + Uri.EscapeDataString(app ?? "") +
                                  "&version=" + Uri.EscapeDataString(version ?? "");
                using (HttpClient client = new HttpClient())
                {
                    // Endpoint protegido: usa el token que obtiene Login_API().
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);
                    HttpResponseMessage response = client.GetAsync(ParametersClass.URL + endpoint).Result;

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        // The log line includes the company name and CIF so a failed lookup can be
                        // traced to its input.
                        LicenciaLog.Escribir("resolver: HTTP " + (int)response.StatusCode + " para empresa='" + empresa + "' cif='" + cif + "'");
                        return null;
                    }

                    string body = response.Content.ReadAsStringAsync().Result;
                    // The body maps straight onto ResolverResult, and fields missing from it stay
                    // null. CargarConfigLicencia reads null as "keep the current id" for app and
                    // version, and as "not registered" for idcomp.
                    return JsonConvert.DeserializeObject<ResolverResult>(body);
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("resolver", ex);
                return null;
            }
        }

        #endregion

        #region CargarConfigLicencia
        /// <summary>
        /// Resolves the configured company, CIF, app and version names into numeric ids and writes
        /// them into ParametersClass, where later calls such as SincronizarSnapshotPlan read them.
        /// Resolver sends the stored bearer token, so Login_API should have succeeded first.
        /// </summary>
        public bool CargarConfigLicencia()
        {
            try
            {
                ResolverResult r = Resolver(ParametersClass.CIF, ParametersClass.Company,
                                            ParametersClass.desapp, ParametersClass.desver);
                // Null covers every HTTP or network failure. In that case all ids in
                // ParametersClass, idcomp included, keep their previous values.
                if (r == null)
                {
                    LicenciaLog.Escribir("resolver: sin respuesta");
                    return false;
                }

                // El servidor es la fuente de verdad de los ids de app y versión.
                if (r.id_app.HasValue) ParametersClass.idapp = r.id_app.Value;
                if (r.id_ver.HasValue) ParametersClass.idver = r.id_ver.Value;

                // A null or 0 idcomp means the server did not find the company. The app and
                // version ids may already have been updated above, but idcomp is forced to 0.
                if (!r.idcomp.HasValue || r.idcomp.Value == 0)
                {
                    LicenciaLog.Escribir("resolver: empresa NO registrada en el servidor (empresa='" +
                                         ParametersClass.Company + "' cif='" + ParametersClass.CIF +
                                         "'). Debe darla de alta el administrador.");
                    ParametersClass.idcomp = 0;   // confirmado en el servidor: NO está registrada
                    return false;
                }

                ParametersClass.idcomp = r.idcomp.Value;
                LicenciaLog.Escribir("resolver OK: idcomp=" + ParametersClass.idcomp +
                                     " idapp=" + ParametersClass.idapp +
                                     " idver=" + ParametersClass.idver +
                                     " (empresa='" + ParametersClass.Company + "')");
                return true;
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("CargarConfigLicencia", ex);
                return false;
            }
        }
        #endregion

        #region AltaEmpresa
        // Alta de empresa vía /api/company.
        public AltaEmpresaResult AltaEmpresa(string descrip, string cif, string email,
                                             string contact, string phone1, string phone2, string address)
        {
            // Builds the request body from the arguments; the lowercase property names of
            // clsAltaEmpresa become the JSON keys. Returns the parsed result on 200, otherwise
            // null after logging.
            var req = new clsAltaEmpresa
            {
                descrip = descrip, cif = cif, email = email, contact = contact,
                phone1 = phone1, phone2 = phone2, address = address
            };
            try
            {
                var jsonReq = JsonConvert.SerializeObject(req);
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);
                    var request = new HttpRequestMessage(HttpMethod.Post, ParametersClass.URL + "/api/company");
                    request.Content = new StringContent(jsonReq, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    // The body is read before the status check so that its text can go into the
                    // log when the call fails.
                    string body = response.Content.ReadAsStringAsync().Result;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        return JsonConvert.DeserializeObject<AltaEmpresaResult>(body);
                    LicenciaLog.Escribir("alta empresa: HTTP " + (int)response.StatusCode + " " + body);
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("alta empresa", ex);
            }
            return null;
        }
        #endregion

        #region SolicitarLicenciaDemo
        // Solicita una licencia de prueba para este equipo.
        // Devuelve la textkey o null si falla.
        public string SolicitarLicenciaDemo(int idcomp, string machine, string desTerminal,
                                            int idApp, int idVer)
        {
            // Ids are sent as strings. An idVer of 0 or less is sent as null instead, so idVer 0
            // serialises as "id_ver":null, while idApp is always sent as its digits.
            var req = new clsdemo
            {
                idcomp = idcomp.ToString(),
                machine = machine,
                des_terminal = desTerminal,
                id_app = idApp.ToString(),
                id_ver = idVer > 0 ? idVer.ToString() : null
            };
            // A non-200 reply, a body with status false or an empty textkeys, and any exception
            // all return null; nothing in this method writes to the log.
            try
            {
                string json = JsonConvert.SerializeObject(req);
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);
                    var request = new HttpRequestMessage(HttpMethod.Post, ParametersClass.URL + "/api/licencia/demo");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        return null;
                    string body = response.Content.ReadAsStringAsync().Result;
                    RespuestaDemo res = JsonConvert.DeserializeObject<RespuestaDemo>(body);
                    if (res != null && res.status && !string.IsNullOrEmpty(res.textkeys))
                        return res.textkeys;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }
        #endregion

        #region CrearCheckoutSuscripcion (Stripe)
        // Devuelve la URL de Stripe Checkout o null si falla.
        public string CrearCheckoutSuscripcion(int idcomp, string machine, string email,
                                               string desTerminal, int idApp, int idVer,
                                               int idPlan, string company)
        {
            // Every id is sent as text, including idVer when it is 0; this differs from the demo
            // request, which turns a non-positive version into null.
            var req = new clscheckout
            {
                idcomp = idcomp.ToString(), machine = machine, email = email,
                des_terminal = desTerminal, id_app = idApp.ToString(), id_ver = idVer.ToString(),
                id_plan = idPlan.ToString(), company = company
            };
            // Returns the checkout URL only on HTTP 200 with status true and a non-empty url.
            // Every other outcome, exceptions included, gives null without logging.
            try
            {
                string json = JsonConvert.SerializeObject(req);
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);
                    var request = new HttpRequestMessage(HttpMethod.Post, ParametersClass.URL + "/api/stripe/checkout");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        return null;
                    string body = response.Content.ReadAsStringAsync().Result;
                    RespuestaCheckout res = JsonConvert.DeserializeObject<RespuestaCheckout>(body);
                    if (res != null && res.Status && !string.IsNullOrEmpty(res.Url))
                        return res.Url;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }

        // Cambio de plan de una suscripción ya existente. No abre Checkout.
        // Devuelve el resultado y el mensaje que manda el servidor.
        public CambioPlanResult CambiarPlan(int idcomp, string machine, int idApp, int idPlan)
        {
            // Starts with Ok false and every other field empty, so each failure path returns this
            // object rather than null.
            var salida = new CambioPlanResult();
            var req = new clscambioplan
            {
                idcomp = idcomp.ToString(), machine = machine,
                id_app = idApp.ToString(), id_plan = idPlan.ToString()
            };
            try
            {
                string json = JsonConvert.SerializeObject(req);
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);
                    var request = new HttpRequestMessage(HttpMethod.Post, ParametersClass.URL + "/api/stripe/cambiar-plan");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    // The status code is not checked, so any JSON body is parsed and its message
                    // reaches the caller through Mensaje. A body that is not JSON throws and ends
                    // in the catch below.
                    string body = response.Content.ReadAsStringAsync().Result;
                    RespuestaCambioPlan res = JsonConvert.DeserializeObject<RespuestaCambioPlan>(body);
                    if (res != null)
                    {
                        // Ok needs status true and sin_cambios false. For example, status true
                        // with sin_cambios true gives Ok false but SinCambios true, so the caller
                        // can report "same plan" instead of an error.
                        salida.Ok = res.Status && !res.SinCambios;
                        salida.SinCambios = res.SinCambios;
                        salida.SinSuscripcion = res.SinSuscripcion;
                        salida.FechaEfectiva = res.FechaEfectiva;
                        salida.PlanNuevo = res.PlanNuevo;
                        salida.Mensaje = res.Message;
                    }
                    else
                    {
                        // An empty body deserialises to null and ends up here with a fixed message
                        // and Ok still false.
                        salida.Mensaje = "Respuesta no válida del servidor.";
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and unparsable JSON both end here, and the exception text becomes
                // the message shown to the caller.
                salida.Ok = false;
                salida.Mensaje = ex.Message;
            }
            return salida;
        }

        // Quita el cambio de plan programado.
        public bool CancelarCambioPlan(int idcomp, string machine, int idApp, out string msg)
        {
            // Like CambiarPlan, it parses the body whatever the HTTP status is, and returns the
            // server's status flag and message. A body that parses to null leaves msg empty and
            // returns false.
            msg = "";
            var req = new clscancelcambio { idcomp = idcomp.ToString(), machine = machine, id_app = idApp.ToString() };
            try
            {
                string json = JsonConvert.SerializeObject(req);
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization =
                        new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ParametersClass.token);
                    var request = new HttpRequestMessage(HttpMethod.Post, ParametersClass.URL + "/api/stripe/cancelar-cambio-plan");
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    HttpResponseMessage response = client.SendAsync(request).Result;
                    string body = response.Content.ReadAsStringAsync().Result;
                    RespuestaCambioPlan res = JsonConvert.DeserializeObject<RespuestaCambioPlan>(body);
                    if (res != null)
                    {
                        msg = res.Message;
                        return res.Status;
                    }
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }
            return false;
        }
        #endregion

        #region Snapshot de plan y verificación (CONFIG_LIC)
        // Asegura en la base local la tabla CONFIG_LIC y las columnas de snapshot del plan.
        // Idempotente: consulta el diccionario de Firebird y solo crea o altera si falta.
        public void AsegurarEsquemaLic(SQLClassFB fb)
        {
            // Si no se puede crear la tabla solo se avisa en el log; no se aborta el arranque.
            if (!ExisteTabla(fb, "CONFIG_LIC"))
                if (!fb.ExeSqlQuieto("CREATE TABLE CONFIG_LIC ( KEY_LIC VARCHAR(2000), ID_COMP INTEGER, ID_APP INTEGER, ID_VERSION INTEGER, FECHA_ULT_VERIF VARCHAR(20))"))
                    LicenciaLog.Escribir("esquema de licencia: NO se pudo crear CONFIG_LIC (fichero bloqueado o sin permisos). No abre diálogo -es el arranque-; sin esta tabla la verificación offline y el guardado de la key local fallarán a partir de aquí.");
            // The columns are checked even when creating the table failed above; in that case each
            // column step fails and logs on its own. This should run before any read or update of
            // PLAN_ACTUAL, PLAN_PROG or FECHA_CAMBIO, because those statements name these columns.
            AsegurarColumna(fb, "CONFIG_LIC", "PLAN_ACTUAL", "VARCHAR(120)");
            AsegurarColumna(fb, "CONFIG_LIC", "PLAN_PROG", "VARCHAR(80)");
            AsegurarColumna(fb, "CONFIG_LIC", "FECHA_CAMBIO", "VARCHAR(20)");
        }

        // Consulta directa al diccionario del motor.
        private bool ExisteTabla(SQLClassFB fb, string nombre)
        {
            // Firebird stores unquoted identifiers in uppercase, so the name must be passed in
            // uppercase, as CONFIG_LIC is. A null result from the query counts as "table missing".
            DataTable t = fb.LoadTableQuieto("SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='" + nombre + "'");
            return t != null && t.Rows.Count > 0;
        }

        /// <summary>
        /// Looks the table and column pair up in RDB$RELATION_FIELDS and issues ALTER TABLE ... ADD
        /// only when it is absent, so running it again does nothing. For example, CONFIG_LIC,
        /// PLAN_PROG and VARCHAR(80) build "ALTER TABLE CONFIG_LIC ADD PLAN_PROG VARCHAR(80)".
        /// </summary>
        private void AsegurarColumna(SQLClassFB fb, string tabla, string columna, string tipo)
        {
            try
            {
                DataTable t = fb.LoadTableQuieto(
                    "SELECT 1 FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='" + tabla +
                    "' AND RDB$FIELD_NAME='" + columna + "'");
                // A null result from the dictionary query is treated like "column missing", so the
                // ALTER is attempted and a failure is logged.
                if (t == null || t.Rows.Count == 0)
                    if (!fb.ExeSqlQuieto("ALTER TABLE " + tabla + " ADD " + columna + " " + tipo))
                        LicenciaLog.Escribir("esquema de licencia: NO se pudo añadir la columna " + columna + " a " + tabla + " (fichero bloqueado o sin permisos). No abre diálogo -es el arranque-; lo que dependa de esa columna quedará sin dato hasta que se pueda aplicar.");
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("añadiendo columna " + columna, ex);
            }
        }

        // Snapshot de plan guardado localmente (para pintar el bloque sin red).
        public void LeerSnapshotPlan(SQLClassFB fb, out string planActual, out string planProg, out string fechaCambio)
        {
            // The outputs start empty, so callers get non-null strings even when the table is
            // empty, a column is null or the query throws.
            planActual = ""; planProg = ""; fechaCambio = "";
            try
            {
                DataTable t = fb.LoadTable("select PLAN_ACTUAL, PLAN_PROG, FECHA_CAMBIO from CONFIG_LIC");
                if (t != null && t.Rows.Count > 0)
                {
                    // Only the first row is read, which matches how the rest of the class uses
                    // CONFIG_LIC as a single row.
                    DataRow r = t.Rows[0];
                    planActual = Convert.IsDBNull(r["PLAN_ACTUAL"]) ? "" : Convert.ToString(r["PLAN_ACTUAL"]);
                    planProg = Convert.IsDBNull(r["PLAN_PROG"]) ? "" : Convert.ToString(r["PLAN_PROG"]);
                    fechaCambio = Convert.IsDBNull(r["FECHA_CAMBIO"]) ? "" : Convert.ToString(r["FECHA_CAMBIO"]);
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("leyendo snapshot de plan", ex);
            }
        }

        // Persiste el snapshot del bloque de plan.
        public void GuardarSnapshotPlan(SQLClassFB fb, string planActual, string planProg, string fechaCambio)
        {
            // Overwrites all three snapshot columns. The UPDATE has no WHERE clause, so every row
            // in CONFIG_LIC gets these values.
            EjecutarUpdateSnapshot(fb,
                "update CONFIG_LIC set PLAN_ACTUAL=@pa, PLAN_PROG=@pp, FECHA_CAMBIO=@fc",
                planActual, planProg, fechaCambio);
        }

        // Guarda solo el cambio de plan programado, sin tocar PLAN_ACTUAL.
        public void GuardarCambioProgramadoLocal(SQLClassFB fb, string planProg, string fechaCambio)
        {
            // Passing null for planActual makes EjecutarUpdateSnapshot skip the @pa parameter,
            // which this statement does not use, and PLAN_ACTUAL keeps its value.
            EjecutarUpdateSnapshot(fb, "update CONFIG_LIC set PLAN_PROG=@pp, FECHA_CAMBIO=@fc", null, planProg, fechaCambio);
        }

        // planActual = null -> no se toca la columna. Sin fila en CONFIG_LIC no hace nada.
        private void EjecutarUpdateSnapshot(SQLClassFB fb, string sql, string planActual, string planProg, string fechaCambio)
        {
            // Opens a direct FbConnection from fb.Strconnection and binds the values as
            // parameters, so plan names that contain quotes are passed through unchanged.
            try
            {
                using (FbConnection conn = new FbConnection(fb.Strconnection))
                {
                    conn.Open();
                    // Returns early when the table has no row. This method never inserts a row;
                    // GuardarKeyLocal does that, so a snapshot saved before the key is stored is
                    // dropped.
                    using (FbCommand cnt = new FbCommand("select count(*) from CONFIG_LIC", conn))
                        if (Convert.ToInt32(cnt.ExecuteScalar()) == 0) return;
                    using (FbCommand cmd = new FbCommand(sql, conn))
                    {
                        // @pa is added only for a non-null value, because the PLAN_PROG-only
                        // statement has no such placeholder. Null values for the other two are
                        // stored as empty strings.
                        if (planActual != null) cmd.Parameters.AddWithValue("@pa", planActual);
                        cmd.Parameters.AddWithValue("@pp", planProg ?? "");
                        cmd.Parameters.AddWithValue("@fc", fechaCambio ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("guardando snapshot de plan", ex);
            }
        }

        // Sincroniza el snapshot de plan con el servidor sin UI y lo guarda en local.
        public bool SincronizarSnapshotPlan(SQLClassFB fb, string machine, out string planActual, out string planProg, out string fechaCambio)
        {
            // The outputs start empty, so a false return still leaves the caller with usable
            // strings.
            planActual = ""; planProg = ""; fechaCambio = "";
            try
            {
                // Logs in only when no token is held; a stored token is reused without being
                // checked.
                if (string.IsNullOrEmpty(ParametersClass.token))
                    if (!Login_API()) return false;
                // Resolves the ids when idcomp or idapp is still 0. The return value of
                // CargarConfigLicencia is ignored and idcomp is checked again right after.
                if (ParametersClass.idcomp == 0 || ParametersClass.idapp == 0)
                    CargarConfigLicencia();
                if (ParametersClass.idcomp == 0) return false;

                bool fallo;
                DataTable dt = GetMiLicencia(machine, ParametersClass.idcomp, out fallo);
                // No rows and a failed call both return false without touching the stored
                // snapshot.
                if (dt == null || dt.Rows.Count == 0) return false;

                // The plan list is optional. If it is null, the name lookup is skipped and only
                // the price text, if there is one, is kept.
                DataTable planes = GetPlanes(ParametersClass.idapp);
                // Only the first licence row is used for the plan, price and scheduled change.
                DataRow r = dt.Rows[0];
                int idPlan = Convert.IsDBNull(r["id_plan"]) ? 0 : Convert.ToInt32(r["id_plan"]);

                // Importe pagado, si lo hay, como sufijo del nombre del plan.
                string sufijoPrecio = "";
                // The amount uses N2 in the current culture. For example, 9.9 with moneda EUR
                // gives "  ·  9.90 EUR" where the dot is the decimal separator, and "9,90" in a
                // comma culture.
                if (!Convert.IsDBNull(r["precio_pagado"]))
                {
                    decimal precio = Convert.ToDecimal(r["precio_pagado"]);
                    string moneda = Convert.IsDBNull(r["moneda"]) ? "" : r["moneda"].ToString();
                    // A zero or negative amount adds no suffix.
                    if (precio > 0) sufijoPrecio = "  ·  " + precio.ToString("N2") + " " + moneda;
                }

                // Matches the licence's id_plan against each plan id. A hit gives the description
                // plus the suffix, for example "Basic  ·  9.90 EUR".
                if (idPlan > 0 && planes != null)
                    foreach (DataRow p in planes.Rows)
                        if (Convert.ToInt32(p["id"]) == idPlan) { planActual = p["descrip"]?.ToString() + sufijoPrecio; break; }

                // When no plan name was found but a price exists, the bullet is removed and the
                // spaces trimmed, so "  ·  9.90 EUR" becomes "9.90 EUR".
                if (planActual == "" && sufijoPrecio != "")
                    planActual = sufijoPrecio.Replace("·", "").Trim();

                // Columns.Contains guards against plan_programado_id being absent from the
                // response, since indexing a missing column would throw.
                if (dt.Columns.Contains("plan_programado_id") && !Convert.IsDBNull(r["plan_programado_id"]))
                {
                    int idProg = Convert.ToInt32(r["plan_programado_id"]);
                    if (idProg > 0)
                    {
                        // Falls back to the numeric id as text, for example "7", when the plan
                        // list is null or does not contain that id.
                        planProg = idProg.ToString();
                        if (planes != null)
                            foreach (DataRow p in planes.Rows)
                                if (Convert.ToInt32(p["id"]) == idProg) { planProg = Convert.ToString(p["descrip"]); break; }
                        if (dt.Columns.Contains("fecha_cambio_plan") && !Convert.IsDBNull(r["fecha_cambio_plan"]))
                        {
                            DateTime dtProg;
                            // Parsed in the current culture and rewritten as FormatoFecha, so
                            // "2027-05-29T00:00:00" becomes "2027-05-29". An unparsable value
                            // leaves fechaCambio empty.
                            if (DateTime.TryParse(Convert.ToString(r["fecha_cambio_plan"]), out dtProg))
                                fechaCambio = dtProg.ToString(FormatoFecha);
                        }
                    }
                }
                // Saved even when every field is empty, which clears an older snapshot. Nothing is
                // written if CONFIG_LIC has no row yet.
                GuardarSnapshotPlan(fb, planActual, planProg, fechaCambio);
                return true;
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("sincronizando snapshot de plan", ex);
                return false;
            }
        }

        // Lee una fecha de verificación en formato FormatoFecha o MM/dd/yyyy.
        // Nulo, vacío o inválido -> false.
        public static bool TryFechaVerif(object valor, out DateTime f)
        {
            // Accepts exactly two layouts under the invariant culture. "2027-05-29" and "
            // 05/29/2027 " parse, the latter after trimming, while "29/05/2027" fails and leaves f
            // at DateTime.MinValue.
            f = DateTime.MinValue;
            if (valor == null || Convert.IsDBNull(valor)) return false;
            string s = valor.ToString().Trim();
            if (s.Length == 0) return false;
            string[] formatos = { FormatoFecha, "MM/dd/yyyy" };
            return DateTime.TryParseExact(s, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None, out f);
        }

        // Persiste la textkey (licencia) en la base local para que quede disponible sin red.
        // Escribe KEY_LIC, ID_COMP/ID_APP/ID_VERSION y FECHA_ULT_VERIF = HOY; inserta la fila si no existe.
        public void GuardarKeyLocal(SQLClassFB fb, string key, int idcomp, int idapp, int idver)
        {
            try
            {
                // Today's date is written as FormatoFecha, one of the two layouts TryFechaVerif
                // accepts, so it parses back later.
                string hoy = DateTime.Now.ToString(FormatoFecha);
                using (FbConnection conn = new FbConnection(fb.Strconnection))
                {
                    conn.Open();
                    bool existeFila;
                    // Counting first decides between update and insert, so this method inserts
                    // only into an empty table; an update changes every existing row.
                    using (FbCommand cnt = new FbCommand("select count(*) from CONFIG_LIC", conn))
                        existeFila = Convert.ToInt32(cnt.ExecuteScalar()) > 0;

                    string sql = existeFila
                        ? "update CONFIG_LIC set KEY_LIC=@k, ID_COMP=@c, ID_APP=@a, ID_VERSION=@v, FECHA_ULT_VERIF=@f"
                        : "insert into CONFIG_LIC(KEY_LIC, ID_COMP, ID_APP, ID_VERSION, FECHA_ULT_VERIF) values(@k,@c,@a,@v,@f)";
                    using (FbCommand cmd = new FbCommand(sql, conn))
                    {
                        // A null key is stored as an empty string, and the ids are stored as
                        // given, 0 included.
                        cmd.Parameters.AddWithValue("@k", key ?? "");
                        cmd.Parameters.AddWithValue("@c", idcomp);
                        cmd.Parameters.AddWithValue("@a", idapp);
                        cmd.Parameters.AddWithValue("@v", idver);
                        cmd.Parameters.AddWithValue("@f", hoy);
                        cmd.ExecuteNonQuery();
                    }
                }
                LicenciaLog.Escribir("key guardada en CONFIG_LIC (idcomp=" + idcomp + ", verificado " + hoy + ")");
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("guardando la key local", ex);
            }
        }

        // Renueva FECHA_ULT_VERIF a hoy: el servidor acaba de confirmar que la licencia está al día.
        public void MarcarVerificado(SQLClassFB fb)
        {
            try
            {
                // Updates every row and does nothing when CONFIG_LIC is empty. Unlike
                // GuardarKeyLocal it never inserts, so the key must already be stored for the date
                // to be kept.
                using (FbConnection conn = new FbConnection(fb.Strconnection))
                {
                    conn.Open();
                    using (FbCommand cmd = new FbCommand("update CONFIG_LIC set FECHA_ULT_VERIF=@f", conn))
                    {
                        cmd.Parameters.AddWithValue("@f", DateTime.Now.ToString(FormatoFecha));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LicenciaLog.Excepcion("sellando la verificación", ex);
            }
        }
        #endregion

        #region DTO
        // DTOs para las peticiones (requests) a los endpoints protegidos.
        class clsLogin
        {
            public string correo { get; set; }
            public string password { get; set; }
        }

        // DTO para deserializar la respuesta de la API
        class Usuario
        {
            [JsonProperty("id")]
            public int Id { get; set; }

            [JsonProperty("nombre")]
            public string Nombre { get; set; }

            [JsonProperty("correo")]
            public string Correo { get; set; }

            [JsonProperty("token")]
            public string Token { get; set; }
        }

        /// <summary>
        /// Envelope of the login reply; Login_API needs status true and a non-null data object
        /// before it reads data.token.
        /// </summary>
        class RespuestaLogin
        {
            [JsonProperty("status")]
            public bool Status { get; set; }

            [JsonProperty("data")]
            public Usuario Data { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }

        // Resultado de /api/resolver tal cual lo manda el servidor.
        public class ResolverResult
        {
            /// <summary>
            /// Nullable so that a missing or null JSON field can be told apart from 0;
            /// CargarConfigLicencia keeps the current app and version ids when these are null.
            /// </summary>
            [JsonProperty("idcomp")]
            public int? idcomp { get; set; }
            [JsonProperty("id_app")]
            public int? id_app { get; set; }
            [JsonProperty("id_ver")]
            public int? id_ver { get; set; }
        }
        // Resultado de POST /api/company.
        public class AltaEmpresaResult
        {
            /// <summary>
            /// Handed unchanged to the caller of AltaEmpresa. The non-nullable fields become false
            /// or 0 when the server leaves them out.
            /// </summary>
            [JsonProperty("status")]
            public bool status { get; set; }
            [JsonProperty("idcomp")]
            public int idcomp { get; set; }
            [JsonProperty("descrip")]
            public string descrip { get; set; }
            [JsonProperty("ya_existia")]
            public bool ya_existia { get; set; }
            [JsonProperty("message")]
            public string message { get; set; }
        }

        // Resultado del cambio de plan de una suscripción ya existente (sin Checkout).
        public class CambioPlanResult
        {
            public bool Ok { get; set; }            // status true y con cambios
            public bool SinCambios { get; set; }    // mismo plan: el servidor no ha tocado nada
            public bool SinSuscripcion { get; set; } // sin suscripción activa
            /// <summary>
            /// FechaEfectiva and PlanNuevo are copied as the server's strings, without being
            /// parsed.
            /// </summary>
            public string FechaEfectiva { get; set; }
            public string PlanNuevo { get; set; }
            public string Mensaje { get; set; }
        }

        /// <summary>
        /// With no JsonProperty attributes, the lowercase property names are also the JSON keys
        /// sent to /api/company.
        /// </summary>
        class clsAltaEmpresa
        {
            public string descrip { get; set; }
            public string cif { get; set; }
            public string email { get; set; }
            public string contact { get; set; }
            public string phone1 { get; set; }
            public string phone2 { get; set; }
            public string address { get; set; }
        }

        /// <summary>
        /// SolicitarLicenciaDemo uses only status and textkeys; a reply counts as success only when
        /// status is true and textkeys is non-empty.
        /// </summary>
        class RespuestaDemo
        {
            [JsonProperty("status")]
            public bool status { get; set; }
            [JsonProperty("textkeys")]
            public string textkeys { get; set; }
            [JsonProperty("message")]
            public string message { get; set; }
        }

        // Body del POST /api/licencia/demo.
        class clsdemo
        {
            /// <summary>
            /// The ids are strings, which lets id_ver be null when the caller passes a version of 0
            /// or less.
            /// </summary>
            public string idcomp { get; set; }
            public string machine { get; set; }
            public string des_terminal { get; set; }
            public string id_app { get; set; }
            public string id_ver { get; set; }
        }

        // Respuesta de /api/licencia/equipo (licencia ya conocida en el servidor).
        class RespuestaEquipo
        {
            /// <summary>
            /// The non-nullable numbers become 0 when missing, so a reply without is_demo gives
            /// EsDemo false and one without idcomp gives 0.
            /// </summary>
            [JsonProperty("encontrado")]
            public bool encontrado { get; set; }
            [JsonProperty("idcomp")]
            public int idcomp { get; set; }
            [JsonProperty("empresa")]
            public string empresa { get; set; }
            [JsonProperty("is_demo")]
            public int is_demo { get; set; }
            [JsonProperty("date_to")]
            public string date_to { get; set; }
            [JsonProperty("textkeys")]
            public string textkeys { get; set; }
        }

        /// <summary>
        /// Every id is a string, and company and email travel next to them in the same body.
        /// </summary>
        class clscheckout
        {
            public string idcomp { get; set; }
            public string machine { get; set; }
            public string email { get; set; }
            public string des_terminal { get; set; }
            public string id_app { get; set; }
            public string id_ver { get; set; }
            public string id_plan { get; set; }
            public string company { get; set; }
        }

        /// <summary>
        /// CrearCheckoutSuscripcion returns Url only when Status is true and Url is non-empty.
        /// </summary>
        class RespuestaCheckout
        {
            [JsonProperty("status")]
            public bool Status { get; set; }
            [JsonProperty("url")]
            public string Url { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
        }

        class clscambioplan
        {
            public string idcomp { get; set; }
            public string machine { get; set; }
            public string id_app { get; set; }
            public string id_plan { get; set; }
        }

        class clscancelcambio
        {
            public string idcomp { get; set; }
            public string machine { get; set; }
            public string id_app { get; set; }
        }

        /// <summary>
        /// Shared by CambiarPlan and CancelarCambioPlan. The latter reads only status and message,
        /// and precio and moneda are not copied into CambioPlanResult.
        /// </summary>
        class RespuestaCambioPlan
        {
            [JsonProperty("status")]
            public bool Status { get; set; }
            [JsonProperty("fecha_efectiva")]
            public string FechaEfectiva { get; set; }
            [JsonProperty("plan_nuevo")]
            public string PlanNuevo { get; set; }
            [JsonProperty("precio")]
            public string Precio { get; set; }
            [JsonProperty("moneda")]
            public string Moneda { get; set; }
            [JsonProperty("sin_cambios")]
            public bool SinCambios { get; set; }
            [JsonProperty("sin_suscripcion")]
            public bool SinSuscripcion { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
        }
        #endregion DTO
    }
}
