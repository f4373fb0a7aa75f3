using System;
using System.Drawing;
using System.IO;

namespace DorriTix
{
    /// <summary>
    /// Las medidas en milimetros del QR de la factura, a partir del ancho del PNG:
    /// el codigo ocupa 31 mm de lado y alrededor debe quedar un margen en blanco
    /// de 2 mm como minimo.
    /// </summary>
    public static class VerifactuQr
    {
        /// <summary>Lado del codigo, sin el margen en blanco: 31 mm.</summary>
        public const double LadoCodigoMm = 31.0;

        /// <summary>Margen en blanco minimo alrededor del QR.</summary>
        public const double MargenBlancoMinimoMm = 2.0;

        /// <summary>Pixeles por modulo del PNG.</summary>
        public const int PixelesPorModulo = 8;

        /// <summary>Modulos de margen del QR: 4 por cada lado.</summary>
        public const int MargenEnModulos = 4;

        /// <summary>
        /// Ancho de la imagen entera, margen del PNG incluido, cuando el codigo
        /// se pinta a LadoCodigoMm.
        /// </summary>
        public static double AnchoDeLaImagenMm(int anchoPng)
        {
            // Example: a 296 px PNG has 37 modules with margin and 29 without, so the image is 31
            // × 37 / 29 ≈ 39.55 mm.
            return LadoCodigoMm * ModulosConMargen(anchoPng) / Modulos(anchoPng);
        }

        /// <summary>
        /// El blanco que hay que anyadir a cada lado de la imagen para llegar al
        /// margen minimo; cero si el margen del propio PNG ya llega.
        /// </summary>
        public static double MargenBlancoExtraMm(int anchoPng)
        {
            // For the 296 px PNG the margin is 31 × 4 / 29 ≈ 4.28 mm, so nothing is added. For a
            // 1000 px PNG (117 modules) it is ≈ 1.06 mm, so ≈ 0.94 mm is added per side.
            double margenQr = LadoCodigoMm * MargenEnModulos / Modulos(anchoPng);
            double sobra = MargenBlancoMinimoMm - margenQr;
            return sobra > 0 ? sobra : 0.0;
        }

        /// <summary>
        /// El hueco total del QR: la imagen y el blanco extra a cada lado.
        /// </summary>
        public static double HuecoTotalMm(int anchoPng)
        {
            return AnchoDeLaImagenMm(anchoPng) + 2 * MargenBlancoExtraMm(anchoPng);
        }

        private static int ModulosConMargen(int anchoPng)
        {
            if (anchoPng <= 0) throw new ArgumentOutOfRangeException("anchoPng");
            // Integer division drops partial modules, e.g. 300 px gives 37.
            return anchoPng / PixelesPorModulo;
        }

        private static int Modulos(int anchoPng)
        {
            int modulos = ModulosConMargen(anchoPng) - 2 * MargenEnModulos;
            // Below 72 px wide no module is left inside the 4 + 4 margin modules.
            if (modulos <= 0) throw new ArgumentException(
                "Ese PNG no puede ser un QR: sale con " + modulos + " modulos");
            return modulos;
        }

        /// <summary>
        /// La imagen del data URI qr_png (<c>data:image/png;base64,...</c>).
        /// Null si no hay nada que imprimir: un data URI vacio o roto o un PNG
        /// que el sistema no abre.
        /// </summary>
        public static Image DesdeDataUri(string dataUri)
        {
            if (string.IsNullOrEmpty(dataUri)) return null;
            int coma = dataUri.IndexOf(',');
            // Everything after the first comma is the base64. Without a comma the whole string is
            // taken as base64.
            string cuerpo = coma >= 0 ? dataUri.Substring(coma + 1) : dataUri;
            try
            {
                byte[] bytes = Convert.FromBase64String(cuerpo);
                // The stream stays open because GDI+ needs it for as long as the Image lives.
                return Image.FromStream(new MemoryStream(bytes));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
