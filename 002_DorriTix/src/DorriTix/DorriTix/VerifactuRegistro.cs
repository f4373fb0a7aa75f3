using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DorriTix
{
    //================================================================
    // El registro de facturacion que el TPV manda a la consola, y el
    // JSON con el que se manda (alta y anulacion).
    //================================================================
    public sealed class VerifactuRegistro
    {
        /// <summary>
        /// Simplified invoice unless the caller sets something else.
        /// </summary>
        public string TipoFactura = "F2";     //--    F1 completa, F2 simplificada, R1..R5 rectificativas
        public string Serie;
        public string Numero;
        public DateTime Fecha;                //--    se manda en dd-MM-yyyy
        public string NombreRazonEmisor;
        public bool SimplificadaCualificada;  //--    si va a true se manda "S"
        public string Descripcion;
        public List<Destinatario> Destinatarios;  //--    obligatorio con F1
        public DesgloseIva.Resultado Desglose;
        /// <summary>
        /// Si se rellena, sale tal cual; si no, va la suma del desglose.
        /// </summary>
        public decimal? ImporteTotal;
        /// <summary>
        /// Same rule as ImporteTotal: when null, the desglose CuotaTotal is sent.
        /// </summary>
        public decimal? CuotaTotal;
        public string TipoRectificativa;      //--    "S" sustitutiva o "I" por diferencias; sin el un TipoFactura R1..R5 no vale
        /// <summary>
        /// A que factura rectifica: el numero va tal cual sale en la factura rectificada.
        /// </summary>
        public List<FacturaRectificada> FacturasRectificadas;
        /// <summary>El importe que SUSTITUYE el abono (base y cuota). Solo aplica a la rectificativa S.</summary>
        public decimal? BaseRectificada;
        /// <summary>
        /// With an "S" rectificativa both must be set, or Construir throws. On a type that is not
        /// R1..R5, setting either of them also throws.
        /// </summary>
        public decimal? CuotaRectificada;

        public sealed class Destinatario
        {
            public string NombreRazon;
            public string Nif;
        }

        public sealed class FacturaRectificada
        {
            public string Numero;    //--    el que lleva la factura rectificada, tal cual se registro
            public DateTime Fecha;
        }
    }

    public static class VerifactuJson
    {
        //--    invariante: con CurrentCulture un equipo en es-ES sale "10,00" y el registro no lo admite
        private static string N(decimal v)
        {
            // Always two decimals and a point: 21 gives "21.00", 8.264 gives "8.26".
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>Lanza ArgumentException si falta el desglose, si una F1 va sin destinatario o si los datos de rectificacion no casan con el tipo de factura: asi la caja nunca manda a la Agencia un documento que no dice lo que esta haciendo.</summary>
        public static string Construir(VerifactuRegistro r)
        {
            // Every check runs before anything is appended, so an exception never leaves
            // half-built JSON.
            if (r == null) throw new ArgumentNullException("r");
            if (r.Desglose == null) throw new ArgumentException("El registro va sin desglose");

            //--    una F1 es la factura COMPLETA: a quien se la das y su NIF tienen que ir en el registro
            bool exenta1 = r.TipoFactura == "F1";
            // An empty list counts the same as no recipients.
            bool tieneDest = r.Destinatarios != null && r.Destinatarios.Count > 0;
            if (exenta1 && !tieneDest)
            {
                throw new ArgumentException(
                    "Una factura completa (F1) tiene que decir a quien se le hace, y esta va sin destinatario."
                    + " Revise el CIF y el nombre del cliente antes de facturar.");
            }

            //--    una rectificativa corrige a una factura anterior; una que no lo es no puede traer datos de rectificacion
            bool rectificativa = EsRectificativa(r.TipoFactura);
            bool tieneRec = r.FacturasRectificadas != null && r.FacturasRectificadas.Count > 0;
            // Trimmed and uppercased, so " s" passes as "S". This normalized value is what gets
            // written.
            string tipoRect = (r.TipoRectificativa ?? "").Trim().ToUpperInvariant();
            // Any one of the four rectification fields on a non-R type is enough to throw.
            if (!rectificativa && (tieneRec || tipoRect.Length > 0 || r.BaseRectificada != null || r.CuotaRectificada != null))
            {
                throw new ArgumentException(
                    "Esta factura no es rectificativa (" + r.TipoFactura + ") pero trae datos de rectificacion."
                    + " O corrige a otra factura, o no: las dos cosas a la vez, no.");
            }
            if (rectificativa)
            {
                if (tipoRect != "S" && tipoRect != "I")
                {
                    throw new ArgumentException(
                        "Una rectificativa tiene que decir de que tipo es: \"S\" si sustituye a la anterior o \"I\" si"
                        + " solo declara la diferencia. Llega \"" + r.TipoRectificativa + "\".");
                }
                if (!tieneRec)
                {
                    throw new ArgumentException(
                        "Una rectificativa tiene que decir A QUE FACTURA rectifica: sin eso es una factura suelta"
                        + " que dice corregir nada.");
                }
                foreach (VerifactuRegistro.FacturaRectificada fr in r.FacturasRectificadas)
                {
                    // A null entry, or a number that is blank after trimming, throws. The number
                    // is trimmed again when it is written.
                    if (fr == null || string.IsNullOrEmpty((fr.Numero ?? "").Trim())) throw new ArgumentException(
                        "De cada factura rectificada hace falta su numero registrado. Sin el, el abono declara corregir"
                        + " algo que la Agencia no sabe localizar.");
                }
                //--    una sustitutiva tiene que declarar la base y la cuota que sustituye
                if (tipoRect == "S" && (r.BaseRectificada == null || r.CuotaRectificada == null))
                {
                    throw new ArgumentException(
                        "Una rectificativa SUSTITUTIVA reemplaza a la anterior, asi que tiene que declarar la base y la"
                        + " cuota que sustituye.");
                }
            }

            // The JSON is built by hand. Every free-text value goes through Txt, and amounts go
            // through N.
            var sb = new StringBuilder();
            sb.Append("{");

            sb.Append("\"serie\":").Append(Txt(r.Serie)).Append(",");
            sb.Append("\"numero\":").Append(Txt(r.Numero)).Append(",");
            // Two-digit day, two-digit month and four-digit year, joined by hyphens, with no time
            // part.
            sb.Append("\"fecha\":\"").Append(r.Fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)).Append("\",");

            sb.Append("\"tipo_factura\":").Append(Txt(r.TipoFactura)).Append(",");
            //--    si no llega el campo suelto, el total se monta con la suma del desglose
            sb.Append("\"cuota_total\":\"").Append(N(r.CuotaTotal ?? r.Desglose.CuotaTotal)).Append("\",");
            sb.Append("\"importe_total\":\"").Append(N(r.ImporteTotal ?? r.Desglose.ImporteTotal)).Append("\",");

            sb.Append("\"nombre_razon_emisor\":").Append(Txt(r.NombreRazonEmisor)).Append(",");
            sb.Append("\"descripcion\":").Append(Txt(r.Descripcion)).Append(",");

            // When false, the key is left out entirely rather than sent as "N".
            if (r.SimplificadaCualificada) sb.Append("\"simplificada_cualificada\":\"S\",");

            // The key is left out when the list is empty. Any invoice type may send recipients,
            // not only F1.
            if (tieneDest)
            {
                sb.Append("\"destinatarios\":[");
                for (int i = 0; i < r.Destinatarios.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append("{\"nombre_razon\":").Append(Txt(r.Destinatarios[i].NombreRazon))
                      .Append(",\"nif\":").Append(Txt(r.Destinatarios[i].Nif)).Append("}");
                }
                sb.Append("],");
            }

            if (rectificativa)
            {
                sb.Append("\"tipo_rectificativa\":\"").Append(tipoRect).Append("\",");
                sb.Append("\"facturas_rectificadas\":[");
                for (int i = 0; i < r.FacturasRectificadas.Count; i++)
                {
                    VerifactuRegistro.FacturaRectificada fr = r.FacturasRectificadas[i];
                    if (i > 0) sb.Append(",");
                    // fr and fr.Numero were checked non-null above, so Trim here cannot hit a
                    // null.
                    sb.Append("{\"numero\":").Append(Txt(fr.Numero.Trim()))
                      .Append(",\"fecha\":\"").Append(fr.Fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)).Append("\"}");
                }
                sb.Append("],");
                if (tipoRect == "S")
                {
                    // For "S", both values were checked non-null above.
                    sb.Append("\"importe_rectificacion\":{\"base\":\"").Append(N(r.BaseRectificada.Value))
                      .Append("\",\"cuota\":\"").Append(N(r.CuotaRectificada.Value)).Append("\"},");
                }
            }

            // desglose always goes last. Every earlier field ends with a comma, and this block
            // closes the object without one. Keep it last when adding fields.
            sb.Append("\"desglose\":[");
            // Details go out in the order DesgloseIva produced them: highest rate first.
            for (int i = 0; i < r.Desglose.Detalles.Count; i++)
            {
                DesgloseIva.Detalle d = r.Desglose.Detalles[i];
                if (i > 0) sb.Append(",");
                sb.Append("{\"calificacion_operacion\":\"S1\","); //--    S1 = sujeta y no exenta
                sb.Append("\"clave_regimen\":\"01\",");           //--    01 = regimen general
                sb.Append("\"tipo_impositivo\":\"").Append(N(d.TipoImpositivo)).Append("\",");
                sb.Append("\"base_imponible\":\"").Append(N(d.BaseImponible)).Append("\",");
                sb.Append("\"cuota_repercutida\":\"").Append(N(d.CuotaRepercutida)).Append("\"}");
            }
            sb.Append("]}");

            return sb.ToString();
        }

        /// <summary>
        /// El JSON de una ANULACION: serie, numero y fecha de expedicion de la factura anulada, tal cual salen de ella.
        /// Sin desglose ni importes.
        /// </summary>
        public static string ConstruirAnulacion(string serie, string numero, DateTime fecha)
        {
            // Nothing is validated here. A null serie or numero is sent as "".
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"serie\":").Append(Txt((serie ?? "").Trim())).Append(",");
            sb.Append("\"numero\":").Append(Txt((numero ?? "").Trim())).Append(",");
            sb.Append("\"fecha\":\"").Append(fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)).Append("\"");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>Si el tipo de factura es de rectificativa: R1..R5.</summary>
        internal static bool EsRectificativa(string tipoFactura)
        {
            string t = (tipoFactura ?? "").Trim().ToUpperInvariant();
            // Exactly two characters after trim and uppercase: "r3" is true; "R6" and "R10" are
            // false.
            return t.Length == 2 && t[0] == 'R' && t[1] >= '1' && t[1] <= '5';
        }

        private static string Txt(string s)
        {
            // A null is written as an empty string, never as JSON null.
            if (s == null) return "\"\"";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                // Only the quote and the backslash are escaped. Any control character, a newline
                // for example, becomes a space, and every other character goes through unchanged.
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
