/*
 * Builds the Verifactu block for a sealed sale and places it at the top of the report's title
 * band. The block can hold a seal text, a corrective-invoice heading, the invoice number, the
 * corrected invoice's reference, and a QR image sized by VerifactuQr, followed by a legend. Linea
 * stacks the text lines using a running y offset, and that offset becomes the distance the band's
 * existing objects move down. The number also goes into a report parameter. The height added is
 * left in AltoAnyadidoMm for callers that resize the paper.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using FastReport;
using FastReport.Data;
using FastReport.Utils;

namespace DorriTix
{
    /// <summary>
    /// Pinta en la banda de titulo del ticket el bloque Verifactu: el sello, el
    /// numero de factura, los datos de la factura rectificada y el QR.
    /// </summary>
    public static class VerifactuTicket
    {
        const string TEXTO_ENCIMA = "QR tributario:";
        const string FRASE = "Factura verificable en la sede electrónica de la AEAT";
        const string FRASE_CORTA = "VERI*FACTU";
        const float CUERPO = 10f;
        const float APOYO = 8f;

        public const string ParametroNumero = "numfactura";
        public const string ParametroAlto = "altoticket";

        /// <summary>
        /// Los milimetros que el ultimo Pintar anyadio al ticket.
        /// </summary>
        public static double AltoAnyadidoMm { get; private set; }

        public static void Pintar(Report informe, VerifactuRespuesta respuesta, string numero,
                                  VerifactuRegistro.FacturaRectificada rectificada = null, string sello = null)
        {
            // Reset first, so that an early return or a failure reports 0 rather than the figure
            // from the previous call.
            AltoAnyadidoMm = 0;
            try
            {
                if (informe == null || respuesta == null || !respuesta.Sellado) return;
                ReportPage pag = informe.Pages.Count > 0 ? informe.Pages[0] as ReportPage : null;
                if (pag == null) return;

                ReportTitleBand banda = BandaDelPrincipio(pag);
                // Printable width in report units: paper width minus both side margins, converted
                // from millimetres.
                float ancho = (float)((pag.PaperWidth - pag.LeftMargin - pag.RightMargin) * Units.Millimeters);

                List<ComponentBase> bloque = new List<ComponentBase>();
                // y is the running height of the block; each added line or picture moves it down,
                // so items appear in the order of the ifs below.
                float y = 0;

                if (sello != null) y += Linea(bloque, sello, y, ancho, true, CUERPO);
                if (rectificada != null) y += Linea(bloque, "FACTURA RECTIFICATIVA", y, ancho, true, CUERPO);
                if (!string.IsNullOrEmpty(numero)) y += Linea(bloque, "Factura: " + numero, y, ancho, true, CUERPO);
                if (rectificada != null)
                    y += Linea(bloque, "rectifica a " + rectificada.Numero + " de "
                        + rectificada.Fecha.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), y, ancho, false, CUERPO);

                if (respuesta.ImprimirQr)
                {
                    Image imagen = VerifactuQr.DesdeDataUri(respuesta.QrPng);
                    if (imagen != null)
                    {
                        y += Linea(bloque, TEXTO_ENCIMA, y, ancho, false, APOYO);

                        // El blanco extra alrededor del QR sale de las medidas del PNG.
                        float hueco = (float)(VerifactuQr.MargenBlancoExtraMm(imagen.Width)
                                            * Units.Millimeters);
                        // Example: a 328 px PNG has 41 modules, 33 of them code, so the image is
                        // 31·41/33 ≈ 38.5 mm wide and its own margin of about 3.8 mm gives zero
                        // extra white. A 632 px PNG has 71 code modules and a 1.75 mm margin, so
                        // it gets 0.25 mm extra on each side.
                        float lado = (float)(VerifactuQr.AnchoDeLaImagenMm(imagen.Width)
                                           * Units.Millimeters);
                        PictureObject pic = new PictureObject();
                        // Centred across the printable width and moved down by the extra white, so
                        // y then advances by the side plus that white above and below.
                        pic.Bounds = new RectangleF((ancho - lado) / 2f, y + hueco, lado, lado);
                        pic.Image = imagen;
                        pic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
                        bloque.Add(pic);
                        y += lado + 2 * hueco;

                        // Narrow tickets, with less than 120 mm of printable width, get the short
                        // legend instead of the full sentence.
                        bool pequeño = ancho < 120 * Units.Millimeters;
                        y += Linea(bloque, pequeño ? FRASE_CORTA : FRASE, y, ancho, false, APOYO);
                    }
                }

                // El parametro del numero se pone siempre que haya numero, con o sin QR.
                if (!string.IsNullOrEmpty(numero))
                {
                    // The parameter is created only if the template lacks it, then assigned, so a
                    // template can always show the number.
                    if (informe.Parameters.FindByName(ParametroNumero) == null)
                        informe.Parameters.Add(new Parameter(ParametroNumero));
                    informe.SetParameterValue(ParametroNumero, numero);
                }

                // With nothing to insert, the band and its objects stay as they were.
                if (bloque.Count == 0) return;

                // Adds a 3 mm gap under the block, then moves every existing object in the band
                // down by the whole offset so the block sits on top.
                y += 3 * Units.Millimeters;
                foreach (ComponentBase el in banda.Objects) el.Top += y;
                foreach (ComponentBase el in bloque) banda.Objects.Add(el);

                float alto = 0;
                foreach (ComponentBase el in banda.Objects)
                    if (el.Top + el.Height > alto) alto = el.Top + el.Height;
                // The band grows by the block height, or further if the lowest object now ends
                // below that.
                banda.Height = Math.Max(banda.Height + y, alto);

                // Converted back to millimetres for callers that adjust the paper length.
                AltoAnyadidoMm = y / Units.Millimeters;
            }
            catch (Exception ex)
            {
                // On any error the failure is logged and the added height is reported as 0.
                VerifactuLog.Excepcion("Pintando el QR en el ticket", ex);
                AltoAnyadidoMm = 0;
            }
        }

        /// <summary>
        /// La banda de titulo de la pagina; si no hay, se crea vacia.
        /// </summary>
        private static ReportTitleBand BandaDelPrincipio(ReportPage pagina)
        {
            // With no title band, an empty zero-height one is created so the block always has a
            // band to go into.
            if (pagina.ReportTitle == null)
            {
                pagina.ReportTitle = new ReportTitleBand();
                pagina.ReportTitle.Name = "VerifactuTitulo";
                pagina.ReportTitle.Height = 0;
            }
            return pagina.ReportTitle;
        }

        private static float Linea(List<ComponentBase> bloque, string que, float y, float ancho, bool negrita, float cuerpo = 10)
        {
            TextObject texto = new TextObject();
            // The height is 0.42 mm per point of type size: 10 pt gives 4.2 mm and 8 pt gives 3.36
            // mm. The returned height stays fixed however the text wraps.
            float alto = (float)(cuerpo * 0.42 * Units.Millimeters);
            texto.Bounds = new RectangleF(0, y, ancho, alto);
            texto.Text = que;
            texto.Font = new Font("Arial", cuerpo, negrita ? FontStyle.Bold : FontStyle.Regular);
            texto.HorzAlign = HorzAlign.Center;
            texto.WordWrap = true;
            bloque.Add(texto);
            return alto;
        }
    }
}
