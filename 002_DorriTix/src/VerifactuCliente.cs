/*
 * Wraps the local Verifactu module's HTTP endpoints in blocking calls that the sale flow can use
 * directly. Sellar and Anular post JSON built by VerifactuJson and pass the status code and body
 * to VerifactuRespuesta.Interpretar, and Consultar does the same with VerifactuConsulta. When the
 * module can't be reached, each call falls back to its own value: Modo gives the verifactu mode,
 * Sellar and Anular give null, and Consultar gives a consulta carrying an error. All calls share
 * one HttpClient and read the static Base address.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace DorriTix
{
    /// <summary>
    /// Cliente minimo del modulo Verifactu, local al TPV.
    /// Si el modulo no responde, se devuelve null o una respuesta con error y la
    /// venta sigue.
    /// </summary>
    public static class VerifactuCliente
    {
        private static HttpClient Crear()
        {
            var cliente = new HttpClient();
            // With a 3-second timeout, a module that doesn't answer ends up in each caller's catch
            // fallback instead of holding up the sale.
            cliente.Timeout = TimeSpan.FromSeconds(3);
            return cliente;
        }

        /// <summary>
        /// Created once when the type initialises and shared by every request, so every call gets
        /// the same timeout.
        /// </summary>
        private static readonly HttpClient Http = Crear();

        /// <summary>
        /// Public and writable, and read again on each call, so changing it sends all later
        /// requests to the new address.
        /// </summary>
        public static string Base = "http://127.0.0.1:9099";

        /// <summary>El modo del /salud; si el modulo no contesta, "verifactu".</summary>
        public static string Modo()
        {
            try
            {
                // Any failure here, including a timeout, goes to the catch and the mode is taken
                // as verifactu. LeerModo gives the same result for an unreadable body.
                string raw = Http.GetAsync(Base + "/salud").GetAwaiter().GetResult()
                                 .Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return VerifactuSalud.LeerModo(raw);
            }
            catch (Exception) { return VerifactuSalud.ModoVerifactu; }
        }

        public static VerifactuRespuesta Sellar(VerifactuRegistro registro)
        {
            try
            {
                string body = VerifactuJson.Construir(registro);
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var resp    = Http.PostAsync(Base + "/sellar", content).GetAwaiter().GetResult();
                string raw  = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // A non-200 answer still goes through Interpretar and comes back with Error set;
                // only a failed request returns null.
                return VerifactuRespuesta.Interpretar((int)resp.StatusCode, raw);
            }
            catch (Exception ex)
            {
                Registrar("Sellar", ex);
                return null;
            }
        }

        public static VerifactuRespuesta Anular(string serie, string numero, DateTime fecha)
        {
            try
            {
                string body = VerifactuJson.ConstruirAnulacion(serie, numero, fecha);
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var resp    = Http.PostAsync(Base + "/anular", content).GetAwaiter().GetResult();
                string raw  = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return VerifactuRespuesta.Interpretar((int)resp.StatusCode, raw);
            }
            catch (Exception ex)
            {
                Registrar("Anular", ex);
                return null;
            }
        }

        /// <summary>
        /// Pregunta al modulo si tiene registrada la factura. Va por query, con la
        /// serie y el numero escapados porque el numero lleva barra.
        /// </summary>
        public static VerifactuConsulta Consultar(string serie, string numero)
        {
            try
            {
                string url = Base + "/registro?serie=" + Uri.EscapeDataString(serie ?? "")
                           + "&numero=" + Uri.EscapeDataString(numero ?? "");
                var resp   = Http.GetAsync(url).GetAwaiter().GetResult();
                string raw = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return VerifactuConsulta.Interpretar((int)resp.StatusCode, raw);
            }
            catch (Exception ex)
            {
                Registrar("Consultar", ex);
                // Unlike Sellar and Anular, this never returns null: callers get Contesto false
                // together with this message.
                return new VerifactuConsulta { Error = "El modulo no contesta" };
            }
        }

        private static void Registrar(string quien, Exception ex)
        {
            try
            {
                // Finds the logger by name at run time. If the type or method isn't found, nothing
                // is logged, and any exception inside is swallowed so the caller's own result
                // stands.
                Type t = Type.GetType("DorriTix.VerifactuLog");
                if (t == null) return;
                MethodInfo m = t.GetMethod("Excepcion", new Type[] { typeof(string), typeof(Exception) });
                if (m != null) m.Invoke(null, new object[] { quien, ex });
            }
            catch (Exception) { }
        }
    }
}
