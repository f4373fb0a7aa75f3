using System;
using Newtonsoft.Json.Linq;

namespace DorriTix
{
    /// <summary>
    /// Lo que el modulo contesta al /sellar (y al /anular).
    ///
    /// Esta separado de la peticion HTTP para poder comprobar aparte que se hace
    /// con cada respuesta.
    /// </summary>
    public sealed class VerifactuRespuesta
    {
        public bool Sellado;
        public string Huella;
        public bool ImprimirQr;
        public string UrlQr;
        public string QrPng;
        public bool YaEstaba;
        public string Tipo;
        /// <summary>El tipo de factura del registro: F1, F2 o R1..R5.</summary>
        public string TipoFactura;
        public string Error;

        /// <summary>
        /// Interpreta la contestacion del modulo. Solo un 200 con huella da la
        /// factura por sellada.
        /// </summary>
        public static VerifactuRespuesta Interpretar(int codigoHttp, string cuerpo)
        {
            var r = new VerifactuRespuesta();
            JObject obj;
            // A null body fails to parse, so even a 200 gives Sellado false.
            try { obj = JObject.Parse(cuerpo ?? ""); }
            catch (Exception)
            {
                r.Error = "El modulo contesto algo que no se entiende (HTTP " + codigoHttp + ")";
                return r;
            }

            // The other fields are only read on a 200 that carries a huella.
            if (codigoHttp == 200)
            {
                r.Huella = (string)obj["huella"];
                // A 200 without a huella is a failure, not a seal.
                if (string.IsNullOrEmpty(r.Huella))
                {
                    r.Error = "El modulo contesto 200 pero sin huella";
                    return r;
                }
                r.Sellado = true;
                // Missing booleans read as false; missing strings stay null.
                r.ImprimirQr = (bool?)obj["imprimir_qr"] ?? false;
                r.UrlQr = (string)obj["url_qr"];
                r.QrPng = (string)obj["qr_png"];
                r.YaEstaba = (bool?)obj["ya_estaba"] ?? false;
                r.Tipo = (string)obj["tipo"];
                r.TipoFactura = (string)obj["tipo_factura"];
                return r;
            }

            // Any other status uses the module's own error text, or a generic one with the code.
            string error = (string)obj["error"];
            r.Error = string.IsNullOrEmpty(error)
                ? "El modulo rechazo la factura (HTTP " + codigoHttp + ")"
                : error;
            return r;
        }
    }
}
