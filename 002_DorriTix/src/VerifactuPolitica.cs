using System;
using System.Globalization;
using System.Text;

namespace DorriTix
{
    /// <summary>
    /// Las reglas de Verifactu que no necesitan ni impresora ni modulo, y por eso se
    /// pueden comprobar aparte del flujo de la venta.
    /// </summary>
    public static class VerifactuPolitica
    {
        /// <summary>
        /// ¿Se puede imprimir la factura con esta respuesta del modulo?
        /// </summary>
        public static bool SePuedeImprimir(bool activo, string modo, VerifactuRespuesta respuesta)
        {
            // Sin la parte activada no hay nada que sellar: se imprime el ticket de siempre.
            if (!activo) return true;
            // En preparado no hay QR y no se espera respuesta: no impedir nunca la
            // impresion.
            if (modo == VerifactuSalud.ModoPreparado) return true;
            // En Verifactu solo se imprime lo que quedo sellado.
            return respuesta != null && respuesta.Sellado;
        }

        public const string SufijoPagoParcial = "PAR";

        /// <summary>
        /// La serie con la que se registra el documento: la local, y en un pago
        /// parcial con el sufijo de pago parcial.
        /// </summary>
        public static string SerieDelDocumento(string serieLocal, TipoDocumento tipo)
        {
            string local = (serieLocal ?? "").Trim();
            if (tipo != TipoDocumento.PagoParcial) return local;
            // Example: "A" gives "A-PAR", and an empty serie gives "PAR". Other document types
            // keep the trimmed serie.
            return local.Length == 0 ? SufijoPagoParcial : local + "-" + SufijoPagoParcial;
        }

        /// <summary>
        /// ¿Dice el error que la factura nunca se sello? Se compara sin acentos y
        /// sin mayusculas.
        /// </summary>
        public static bool NuncaSeSello(string error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            var sinAcentos = new StringBuilder(error.Length);
            // FormD splits accented letters into a base letter plus a mark. Dropping the marks
            // lets "selló" and "SELLO" both match.
            string descompuesto = error.Normalize(NormalizationForm.FormD);
            foreach (char letra in descompuesto)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(letra) != UnicodeCategory.NonSpacingMark)
                    sinAcentos.Append(char.ToLowerInvariant(letra));
            }
            return sinAcentos.ToString().Contains("nunca se sello");
        }

        /// <summary>
        /// El numero con el que queda registrado el documento: serie/numero, o null
        /// si falta la serie o el numero.
        /// </summary>
        public static string NumeroRegistrado(string serieLocal, TipoDocumento tipo, long? numeroPropio)
        {
            // A missing or zero number, or a blank serie, gives null. Example: "A" as a pago
            // parcial with number 15 gives "A-PAR/15".
            if (numeroPropio == null || numeroPropio.Value == 0) return null;
            string local = (serieLocal ?? "").Trim();
            if (local.Length == 0) return null;
            return SerieDelDocumento(local, tipo) + "/" + numeroPropio.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// ¿Se sella una venta de esa fecha? Sin fecha de arranque, siempre.
        /// </summary>
        public static bool SeSella(DateTime fechaVenta, DateTime? desde)
        {
            if (desde == null) return true;
            // Only the date counts, not the time, so any sale on the start day itself is sealed.
            return fechaVenta.Date >= desde.Value.Date;
        }

        /// <summary>
        /// La fecha desde la que se sella, en formato dd-MM-yyyy. Sin valor se toma
        /// hoy; en blanco, ninguna.
        /// </summary>
        public static DateTime? LeerFechaArranque(string valor)
        {
            // Null and blank mean different things. Null starts today; blank gives no start date,
            // so SeSella seals every sale.
            if (valor == null) return DateTime.Today;
            if (string.IsNullOrWhiteSpace(valor)) return null;
            // A value not in dd-MM-yyyy throws to the caller.
            return DateTime.ParseExact(valor.Trim(), "dd-MM-yyyy", CultureInfo.InvariantCulture);
        }
    }
}
