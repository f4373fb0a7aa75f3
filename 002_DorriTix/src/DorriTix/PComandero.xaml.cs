/*
 * Fetches the tablet ordering service's details from a local API and shows them either as a poster
 * with address, APK notice and QR image, or as a warning panel explaining what is wrong. Loading
 * the page and pressing the refresh button both run Refrescar. Refrescar gets the port from
 * ComanderoLan, requests the info URL through Pedir, parses the reply with ComanderoLan.Leer and
 * then downloads the QR through CargarQr. Pedir and CargarQr each build a short-lived HttpClient
 * with the shared three-second timeout and catch their own exceptions. Avisar and the success path
 * switch the two panels in opposite directions, so one is shown and the other hidden.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using DorriTix.Properties;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PComandero.xaml
    /// </summary>
    public partial class PComandero : Page
    {
        public PComandero()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 3 segundos: o la API contesta al instante, o no hay nadie al que esperar.
        /// </summary>
        private static readonly TimeSpan Espera = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Passed with the port to ComanderoLan.UrlDelQr when the QR image address is built.
        /// </summary>
        private const int EscalaDelQr = 12;

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            await Refrescar();
        }

        private async void btnActualizar_Click(object sender, RoutedEventArgs e)
        {
            await Refrescar();
        }

        private async Task Refrescar()
        {
            // Stays disabled while the awaits are pending, so a second click cannot start an
            // overlapping refresh; the finally block re-enables it, including after the early
            // returns.
            btnActualizar.IsEnabled = false;

            try
            {
                // The port is read once and reused for both the info URL and the QR URL, so both
                // requests go to the same API.
                int puerto = ComanderoLan.PuertoDelApi();

                // Pedir returns null instead of throwing when the request fails, and that null is
                // passed to Leer as it is.
                string respuesta = await Pedir(ComanderoLan.UrlDeInfo(puerto));
                InfoComandero info = ComanderoLan.Leer(respuesta);

                // On an unusable reply the warning replaces the poster and no text or QR is
                // updated.
                if (!info.Correcto)
                {
                    Avisar("LA API NO DA LA INFORMACIÓN DEL COMANDERO",
                        "En 127.0.0.1:" + puerto + " no contesta nadie, o contesta una versión de la API " +
                        "anterior a esta pantalla.\n\n" +
                        "· Si el servicio ISHostelApi está parado, arráncalo (Servicios de Windows).\n" +
                        "· Si está en marcha, actualiza el TPV: esta pantalla necesita la API que viene " +
                        "con esta versión.\n" +
                        "· Si el puerto no es el correcto, se cambia en [Api] Puerto del fichero " + ConfigMaquina.Ruta + ".");
                    return;
                }

                if (!info.HayRed)
                {
                    Avisar("ESTA CAJA NO ESTÁ EN LA RED",
                        "El equipo no tiene ninguna dirección que una tablet pueda alcanzar. Comprueba el cable " +
                        "o el wifi: si Windows se ha puesto una dirección 169.254.x.x, es que el router no le ha dado ninguna.");
                    return;
                }

                txtDireccion.Text = info.Direccion;

                if (info.HayApkEnLaCaja)
                {
                    // The size is added after a "  ·  " separator only when it is non-empty; with
                    // an empty size the line ends at the file name.
                    txtApk.Text = "Se reparte desde esta caja: " + info.ApkNombre + (info.ApkTamanyo.Length > 0 ? "  ·  " + info.ApkTamanyo : "");
                    txtApkDetalle.Text = "La descarga va por la red del local, así que no hace falta internet.";
                }
                else
                {
                    txtApk.Text = "Esta caja no guarda ninguna versión: la descarga se traerá de internet.";
                    txtApkDetalle.Text = "Para repartirla por la red del local, deja el fichero .apk en la carpeta " +
                        @"C:\ISHOSTEL\apk del servidor. No hace falta reiniciar nada.";
                }

                // CargarQr catches its own failures, so the poster is still shown without an image
                // when the QR download fails.
                await CargarQr(ComanderoLan.UrlDelQr(puerto, EscalaDelQr));

                pnlAviso.Visibility = Visibility.Collapsed;
                pnlCartel.Visibility = Visibility.Visible;
            }
            finally
            {
                btnActualizar.IsEnabled = true;
            }
        }

        private void Avisar(string titulo, string detalle)
        {
            txtAvisoTitulo.Text = titulo;
            txtAvisoDetalle.Text = detalle;
            pnlCartel.Visibility = Visibility.Collapsed;
            pnlAviso.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// GetStringAsync throws on a non-success status, and the timeout raises an exception too;
        /// every such failure ends as a null return.
        /// </summary>
        private static async Task<string> Pedir(string url)
        {
            try
            {
                using (HttpClient http = new HttpClient { Timeout = Espera })
                {
                    return await http.GetStringAsync(url);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task CargarQr(string url)
        {
            // Cleared first so a QR from an earlier refresh is not left on screen if this download
            // fails.
            imgQr.Source = null;

            try
            {
                using (HttpClient http = new HttpClient { Timeout = Espera })
                {
                    byte[] datos = await http.GetByteArrayAsync(url);

                    BitmapImage imagen = new BitmapImage();
                    imagen.BeginInit();
                    // OnLoad reads the whole stream during EndInit, and Freeze then makes the
                    // bitmap immutable once it is fully loaded.
                    imagen.CacheOption = BitmapCacheOption.OnLoad;
                    imagen.StreamSource = new MemoryStream(datos);
                    imagen.EndInit();
                    imagen.Freeze();

                    imgQr.Source = imagen;
                }
            }
            catch (Exception)
            {
                // Sin API no hay QR; la caja sigue mostrando la dirección y el detalle del APK.
                imgQr.Source = null;
            }
        }
    }
}
