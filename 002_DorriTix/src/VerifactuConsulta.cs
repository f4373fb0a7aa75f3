using System;
using Newtonsoft.Json.Linq;

namespace DorriTix
{
    /// <summary>
    /// Lo que el modulo contesta en el /registro: si tiene esa factura y como quedo.
    ///
    /// Va separado de las peticiones HTTP para poder comprobarlo aparte.
    /// </summary>
    public sealed class VerifactuConsulta
    {
        /// <summary>
        /// false si el modulo no contesto con un 200 o no se entendio su respuesta.
        /// </summary>
        public bool Contesto;
        public bool Consta;            // el modulo lo tiene registrado
        public bool Anulado;           // la factura consta como anulada
        public VerifactuRespuesta Registro;   // solo si Consta
        public string Error;

        public static VerifactuConsulta Interpretar(int codigoHttp, string cuerpo)
        {
            var r = new VerifactuConsulta();
            JObject obj;
            // A null body parses as empty text and fails, giving the "no se entiende" error even
            // on a 200.
            try { obj = JObject.Parse(cuerpo ?? ""); }
            catch (Exception)
            {
                r.Error = "El modulo contesto algo que no se entiende (HTTP " + codigoHttp + ")";
                return r;
            }

            // A non-200 with a readable body uses its "error" field when it has one.
            if (codigoHttp != 200)
            {
                string error = (string)obj["error"];
                r.Error = string.IsNullOrEmpty(error)
                    ? "El modulo no pudo consultar la factura (HTTP " + codigoHttp + ")"
                    : error;
                return r;
            }

            r.Contesto = true;
            // Missing fields count as false.
            r.Consta = (bool?)obj["consta"] ?? false;
            r.Anulado = (bool?)obj["anulado"] ?? false;
            // The same body is read again as a seal response. Without a huella, Registro comes
            // back with Sellado false.
            if (r.Consta) r.Registro = VerifactuRespuesta.Interpretar(codigoHttp, cuerpo);
            return r;
        }
    }
}
