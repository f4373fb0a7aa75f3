/*
 * Talks to an HTTP back end for licensing and configuration data. It resolves the application,
 * version and company ids into ParametersClass, reads table-shaped JSON through GET and POST
 * endpoints, sends SQL text to be run remotely, and posts license records. CargarConfigLicencia
 * drives the setup path: it calls CargarDatosPost for lookups, and calls ExeSQL to insert a
 * missing company before reading that company again. Every request builds its address from
 * ParametersClass.URL, uses a fresh HttpClient and blocks on .Result until the reply arrives.
 * Failures are mostly returned as null or false rather than thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.Common;
using System.Net.Http.Headers;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using System.Windows;

namespace DorriTix
{
    public class ClassAPI
    {
        /// <summary>
        /// Request body for the license endpoints. Json.NET writes each property under its own
        /// name, so these names are the JSON keys the server receives. Dates travel as preformatted
        /// strings. Properties a caller leaves unset go out as null (strings) or 0 (the ints) under
        /// the default serializer settings.
        /// </summary>
        class clslicencia
        {
            public int id { get; set; }
            public string machine { get; set; }
            public string des_terminal { get; set; }
            public string textkeys { get; set; }
            public string date_from { get; set; }
            public string date_to { get; set; }
            public string idcomp { get; set; }
            public string date_reg { get; set; }
            public string active_lic { get; set; }
            public string nb_mac { get; set; }
            public string is_demo { get; set; }
            public string id_app { get; set; }
            public string id_ver { get; set; }
            public int nro_dias { get; set; }

        }

        /// <summary>
        /// Wraps one SQL text so it serializes as a JSON object with a single "sql" key, the body
        /// that both the qryscript and script endpoints receive.
        /// </summary>
        public class clsql
        {
            public string sql { get; set; }
        }

        /// <summary>
        /// Doubles every single quote so a value can sit inside a '...' SQL literal: "it's" becomes
        /// "it''s". Null is returned unchanged, and string concatenation then treats it as empty.
        /// </summary>
        private static string Sql(string s)
        {
            return s == null ? s : s.Replace("'", "''");
        }

        /// <summary>
        /// Fills ParametersClass.idapp, idver, idcomp and Mac in that order, and each step depends
        /// on the earlier lookups having returned rows. Any exception, such as indexing Rows[0] on
        /// a table with no rows, ends the method silently. Only the fields assigned up to that
        /// point are changed.
        /// </summary>
        public void CargarConfigLicencia()
        {
            string sql = "";
            try
            {
                DataTable dtTable;

                // Matching is case-insensitive on both sides: the parameter is uppercased here and
                // the column through UPPER(), so a desapp of "DorriTix" matches a stored
                // "DORRITIX". The first row after ORDER BY supplies both ids.
                string strsql = "SELECT a.id, a.descrip, v.id idver ,    v.descrip verdesrip    from tbapp a    INNER JOIN tbapp_version v on v.id_app = a.id   where UPPER(a.descrip)='" + Sql(ParametersClass.desapp.ToUpper().ToString()) + "' and    UPPER( v.descrip)='" + Sql(ParametersClass.desver.ToUpper().ToString()) + "'    ORDER BY a.descrip";

                dtTable = CargarDatosPost(strsql);

                // CargarDatosPost returns null both when the request fails and when the query
                // finds no rows, so either case stops before any id is assigned.
                if (dtTable == null)
                    return;

                if (Convert.IsDBNull(dtTable.Rows[0]["id"]))
                    return;

                ParametersClass.idapp = Convert.ToInt32(dtTable.Rows[0]["id"]);
                ParametersClass.idver = Convert.ToInt32(dtTable.Rows[0]["idver"]);

                strsql = "SELECT c.id, c.descrip   from tbcompany c    where UPPER(c.descrip)='" + Sql(ParametersClass.Company.ToUpper().ToString()) + "'    ORDER BY c.descrip";



                dtTable = CargarDatosPost(strsql);
                // A null here means the company was not found or the request failed. The insert is
                // then attempted, and if ExeSQL reports success the same lookup runs again so the
                // new row's id can be read.
                if (dtTable == null)
                {
                    sql = "insert into tbcompany(descrip#email#phone1#address)  Values('" + Sql(ParametersClass.Company) + "'#'" + Sql(ParametersClass.CmpEmail) + "'#'" + Sql(ParametersClass.CmpyPhone1) + "'#'" + Sql(ParametersClass.Address) + "')";
                    if (ExeSQL(sql))
                        dtTable = CargarDatosPost(strsql);
                }

                ParametersClass.idcomp = Convert.ToInt32(dtTable.Rows[0]["id"]);
                ParametersClass.Mac = GetMACAddress();
      
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Walks the network interfaces in the order the OS reports them and keeps the first
        /// non-empty physical address. Adapters whose address string is empty, such as loopback,
        /// are passed over because the empty check stays true. The result is hex digits with no
        /// separators, or an empty string when no adapter has an address.
        /// </summary>
        public string GetMACAddress() // Dirección Mac
        {
            System.Net.NetworkInformation.NetworkInterface[] nics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = String.Empty;
            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nics)
            {
                if (sMacAddress == String.Empty)// only return MAC Address from first card
                {
                    System.Net.NetworkInformation.IPInterfaceProperties properties = adapter.GetIPProperties();
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return sMacAddress;
        }

        /// <summary>
        /// Reads the "Configuracion" option and copies the nombre column of its first row into
        /// ParametersClass.Empresa. A null result leaves Empresa unchanged.
        /// </summary>
        public void cargarConfig()
        {

            DataTable dt = CargarDatos("Configuracion", "");
            if (dt == null)
                return;

            ParametersClass.Empresa = dt.Rows[0]["nombre"].ToString();
        }

        /// <summary>
        /// Maps a symbolic option to a GET path under api/. param is appended with no separator, so
        /// "Mesas" with "/7" requests api/mesa/7, while "Mesas" with "7" requests api/mesa7.
        /// </summary>
        public DataTable CargarDatos(string opcion, string param)
        {
            DataTable dtTable = new DataTable();

            string URL = ParametersClass.URL;

            string strO = "";
           
            // An unknown option leaves strO empty, so the request goes to plain api/.
            switch (opcion)
            {

                case "Mesas":
                    strO = "mesa" + param;
                    break;
                case "Areas":
                    strO = "area";
                    break;
                case "Licencias":
                    strO = "licencias" + param;
                    break;
                case "Disponible":
                    strO = "reserva" + param;
                    break;
                case "Opciones":
                    strO = "dispo" + param;
                    break;
                case "Configuracion":
                    strO = "config";
                    break;

            }

            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    // The relative "api/..." path is resolved against this base by standard URI
                    // rules. A URL without a trailing slash therefore has its last path segment
                    // replaced rather than extended.
                    client.BaseAddress = new Uri(URL);

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(
                        new MediaTypeWithQualityHeaderValue("application/json"));

                    System.Net.Http.HttpResponseMessage response = client.GetAsync("api/" + strO).Result;
                    // A non-success status skips this block and returns the empty DataTable
                    // created at the start, not null.
                    if (response.IsSuccessStatusCode)
                    {
                        string responseJson = response.Content.ReadAsStringAsync().Result;
                        // The body is deserialized twice, once for this null check and once for
                        // the cast. A JSON null body yields null.
                        if (JsonConvert.DeserializeObject(responseJson, typeof(DataTable)) == null)
                        {
                            return null;
                        }
                        dtTable = ((DataTable)(JsonConvert.DeserializeObject(responseJson, typeof(DataTable))));
                        // An empty JSON array becomes a table with no rows and is reported as
                        // null, so callers see "no rows" and "request failed" the same way.
                        if (dtTable.Rows.Count == 0)
                        {
                            return null;
                        }
                  
                    }
                }
                return dtTable;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the SQL text as {"sql": ...} to api/qryscript and reads back a table. It returns
        /// null on an exception, a null body or zero rows, and returns an empty table for any
        /// status other than 200 OK.
        /// </summary>
        public DataTable CargarDatosPost(string sql)
        {
            DataTable dtTable = new DataTable();

            clsql oSql = new clsql();
            oSql.sql = sql;

            try
            {
                string jsonString = JsonConvert.SerializeObject(oSql);

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    // The address is built by string concatenation, so a URL ending in '/'
                    // produces a double slash before api.
                    System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, ParametersClass.URL + "/api/qryscript");
                    request.Content = new System.Net.Http.StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string responseJson = response.Content.ReadAsStringAsync().Result;
                        if (JsonConvert.DeserializeObject(responseJson, typeof(DataTable)) == null)
                        {
                            return null;
                        }
                        dtTable = ((DataTable)(JsonConvert.DeserializeObject(responseJson, typeof(DataTable))));
                        if (dtTable.Rows.Count == 0)
                        {
                            return null;
                        }
                    }
                }
                return dtTable;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the SQL text in the same {"sql": ...} body to api/script for execution. No rows
        /// are read back.
        /// </summary>
        public bool ExeSQL(string sql)
        {
            DataTable dtTable = new DataTable();

            clsql oSql = new clsql();
            oSql.sql = sql;

            try
            {
                string jsonString = JsonConvert.SerializeObject(oSql);

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, ParametersClass.URL + "/api/script");
                    request.Content = new System.Net.Http.StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        

        /// <summary>
        /// Builds a license record from the arguments and posts it to api/licencia. The key bytes
        /// are decoded as UTF-8 text into textkeys. The period dates go out as yyyy-MM-dd, and
        /// date_reg is the local clock time as yyyy-MM-dd HH:mm:ss. nb_mac is sent as "1" and
        /// active_lic is left null. An exception returns false.
        /// </summary>
        public bool Guardar_Licencia(string strMAC, string des_terminal, byte[] llaveStr, DateTime fdesde, DateTime fhasta, int nbMac, int idempresa, int EsDemo,int idapp,int idver,int nro_dias)
        {
            clslicencia oLic = new clslicencia();

            oLic.machine = strMAC;
            oLic.des_terminal = des_terminal;
            oLic.textkeys = System.Text.Encoding.UTF8.GetString(llaveStr);
            oLic.date_from = fdesde.ToString("yyyy-MM-dd");
            oLic.date_to = fhasta.ToString("yyyy-MM-dd");
            oLic.date_reg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            oLic.nb_mac = "1";
            oLic.idcomp = idempresa.ToString();
            oLic.is_demo = EsDemo.ToString();
            oLic.id_app = idapp.ToString();
            oLic.id_ver = idver.ToString();
            oLic.nro_dias = nro_dias;

            try
            {
                string jsonString = JsonConvert.SerializeObject(oLic);

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, ParametersClass.URL + "/api/licencia");
                    request.Content = new System.Net.Http.StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Builds the same record as Guardar_Licencia but takes the key already as text, sets
        /// active_lic to "Y" and posts to api/licenciademo.
        /// </summary>
        public bool Guardar_LicenciaDemo(string strMAC, string des_terminal, string llaveStr, DateTime fdesde, DateTime fhasta, int nbMac, int idempresa, int EsDemo, int idapp, int idver,int nro_dias)
        {
            clslicencia oLic = new clslicencia();

            oLic.machine = strMAC;
            oLic.des_terminal = des_terminal;
            oLic.textkeys = llaveStr;
            oLic.date_from = fdesde.ToString("yyyy-MM-dd");
            oLic.date_to = fhasta.ToString("yyyy-MM-dd");
            oLic.date_reg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            oLic.nb_mac = "1";
            oLic.idcomp = idempresa.ToString();
            oLic.is_demo = EsDemo.ToString();
            oLic.id_app = idapp.ToString();
            oLic.id_ver = idver.ToString();
            oLic.nro_dias = nro_dias;
            oLic.active_lic = "Y";

            try
            {
                string jsonString = JsonConvert.SerializeObject(oLic);

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, ParametersClass.URL + "/api/licenciademo");
                    request.Content = new System.Net.Http.StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }


        /// <summary>
        /// Requests a license without a key: textkeys stays null and active_lic is "S". Posts to
        /// api/licencia and returns true only for 200 OK; any other status or an exception gives
        /// false.
        /// </summary>
        public bool Solicitar_Licencia(string strMAC, string des_terminal, DateTime fdesde, DateTime fhasta, int nbMac, int idempresa, int EsDemo, int idapp, int idver,int nro_dias)
        {
            clslicencia oLic = new clslicencia();

            oLic.machine = strMAC;
            oLic.des_terminal = des_terminal;
            oLic.date_from = fdesde.ToString("yyyy-MM-dd");
            oLic.date_to = fhasta.ToString("yyyy-MM-dd");
            oLic.date_reg = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            oLic.nb_mac = "1";
            oLic.idcomp = idempresa.ToString();
            oLic.is_demo = EsDemo.ToString();
            oLic.id_app = idapp.ToString();
            oLic.id_ver = idver.ToString();
            oLic.active_lic = "S";
            oLic.nro_dias = nro_dias;

            try
            {
                string jsonString = JsonConvert.SerializeObject(oLic);

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, ParametersClass.URL + "/api/licencia");
                    request.Content = new System.Net.Http.StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends only the key text and the license id, by PUT, to api/activarlic. The other
        /// clslicencia properties are serialized with their defaults: null strings and nro_dias 0.
        /// An exception returns false.
        /// </summary>
        public bool Activar_Licencia(string llaveStr,int id)
        {
            clslicencia oLic = new clslicencia();

            oLic.textkeys = llaveStr;
            oLic.id = id;

            try
            {
                string jsonString = JsonConvert.SerializeObject(oLic);

                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    System.Net.Http.HttpRequestMessage request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, ParametersClass.URL + "/api/activarlic");
                    request.Content = new System.Net.Http.StringContent(jsonString, System.Text.Encoding.UTF8, "application/json");
                    System.Net.Http.HttpResponseMessage response = client.SendAsync(request).Result;
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

    }
}
