/*
 * Configures access to the reservations API and, optionally, a client web panel. Both are stored
 * in user settings and mirrored into ParametersClass. The constructor prefills the fields from
 * Settings and falls back to the default ParametersClass.URLReservas when no URL is saved.
 * "Probar" calls ClassReservasAPI.ProbarConexion off the UI thread, shows the returned business
 * details and remembers the local id it reports. "Guardar" writes URL, key, that local id and the
 * panel values to Settings and ParametersClass, so they take effect without a restart, and closes
 * with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DevExpress.Xpf.Grid;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DorriTix
{
    public partial class WConfigReservas:DevExpress.Xpf.Core.ThemedWindow
    {
        public WConfigReservas()
        {
            this.InitializeComponent();

            // Nunca nacer más alta que el área de trabajo.
            double maxAlto = System.Windows.SystemParameters.WorkArea.Height - 20;
            // The 20 units leave a margin below the work area.
            if (this.Height > maxAlto) this.Height = maxAlto;

            // Rellenar con lo ya guardado; si no hay, arrancar con la URL por defecto.
            txtUrl.Text = string.IsNullOrWhiteSpace(DorriTix.Properties.Settings.Default.URLReservas)
                ? ParametersClass.URLReservas : DorriTix.Properties.Settings.Default.URLReservas;
            txtKey.Text = DorriTix.Properties.Settings.Default.ApiKeyReservas ?? "";
            // Starts from the stored id, so saving without a new successful test keeps the
            // previous local.
            _localIdProbado = DorriTix.Properties.Settings.Default.ReservasLocalId;

            // Panel web cliente (opcional): solo se rellena aquí, no se comprueba ni se obliga.
            txtUrlPanel.Text = DorriTix.Properties.Settings.Default.URLPanel ?? "";
            txtKeyPanel.Text = DorriTix.Properties.Settings.Default.ApiKeyPanel ?? "";

            // The last-sync label is replaced only when a value exists and is not "0".
            if (!string.IsNullOrEmpty(ParametersClass.ReservasLastSync)
                && ParametersClass.ReservasLastSync != "0")
                lblSync.Text = ParametersClass.ReservasLastSync;
        }

        private readonly ClassReservasAPI _api = new ClassReservasAPI();
        /// <summary>
        /// Field initializers run before the constructor body, so this 0 is overwritten by the
        /// stored id above.
        /// </summary>
        private int _localIdProbado = 0;

        /// <summary>
        /// The button is disabled while the test runs, so tests cannot overlap. Task.Run keeps the
        /// window responsive, and any exception becomes a failed result instead of escaping this
        /// async void handler.
        /// </summary>
        private async void btnProbar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string url = txtUrl.Text.Trim();
            string key = txtKey.Text.Trim();

            SetStatus("wait", "Conectando…");
            btnProbar.IsEnabled = false;
            ClassReservasAPI.clsConexion r;
            try
            {
                r = await System.Threading.Tasks.Task.Run(() => _api.ProbarConexion(url, key));
            }
            catch (System.Exception ex)
            {
                r = new ClassReservasAPI.clsConexion { Ok = false, Mensaje = "Error: " + ex.Message };
            }
            finally
            {
                btnProbar.IsEnabled = true;
            }

            // A null result counts as failure. Only a successful test updates _localIdProbado, and
            // a failed one leaves the earlier id in place.
            if (r != null && r.Ok)
            {
                _localIdProbado = r.LocalId;
                lblNegocio.Text = r.Negocio;
                lblLocal.Text   = $"{r.Local} (local {r.LocalId})";
                lblAforo.Text   = $"{r.Aforo} plazas · {r.Horario}";
                lblHora.Text    = r.HoraServidor;
                pnlInfo.Opacity = 1;
                SetStatus("ok", "Conexión correcta");
            }
            else
            {
                // On failure the info panel is dimmed but keeps the values of the last successful
                // test.
                pnlInfo.Opacity = 0.55;
                SetStatus("err", r != null ? r.Mensaje : "No se pudo conectar");
            }
        }

        /// <summary>
        /// "ok" and "err" pick their own palettes, and any other kind, such as "wait", uses the
        /// third one.
        /// </summary>
        private void SetStatus(string tipo, string texto)
        {
            lblStatus.Text = texto;
            pnlStatus.Visibility = System.Windows.Visibility.Visible;
            System.Windows.Media.Color bg, fg, brd;
            switch (tipo)
            {
                case "ok":
                    bg  = System.Windows.Media.Color.FromRgb(0xDC, 0xF2, 0xE8);
                    fg  = System.Windows.Media.Color.FromRgb(0x0E, 0x5C, 0x3E);
                    brd = System.Windows.Media.Color.FromRgb(0x1F, 0x9D, 0x6B);
                    break;
                case "err":
                    bg  = System.Windows.Media.Color.FromRgb(0xEF, 0xE1, 0xE1);
                    fg  = System.Windows.Media.Color.FromRgb(0x72, 0x20, 0x20);
                    brd = System.Windows.Media.Color.FromRgb(0xB0, 0x41, 0x41);
                    break;
                default:
                    bg  = System.Windows.Media.Color.FromRgb(0xFB, 0xEF, 0xD6);
                    fg  = System.Windows.Media.Color.FromRgb(0x87, 0x53, 0x11);
                    brd = System.Windows.Media.Color.FromRgb(0xE0, 0x98, 0x2A);
                    break;
            }
            pnlStatus.Background    = new System.Windows.Media.SolidColorBrush(bg);
            pnlStatus.BorderBrush   = new System.Windows.Media.SolidColorBrush(brd);
            pnlStatus.BorderThickness = new System.Windows.Thickness(1);
            lblStatus.Foreground    = new System.Windows.Media.SolidColorBrush(fg);
        }

        /// <summary>
        /// Only the reservations URL is required. The key may be empty, and no successful test is
        /// needed before saving.
        /// </summary>
        private void btnGuardar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string url = txtUrl.Text.Trim();
            string key = txtKey.Text.Trim();

            if (string.IsNullOrWhiteSpace(url))
            {
                System.Windows.MessageBox.Show("Indica la URL de la API de reservas.",
                    "Configuración de Reservas", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Panel web cliente (opcional): si lo dejan vacío no pasa nada, no es obligatorio.
            string urlPanel = txtUrlPanel.Text.Trim();
            string keyPanel = txtKeyPanel.Text.Trim();

            DorriTix.Properties.Settings.Default.URLReservas   = url;
            DorriTix.Properties.Settings.Default.ApiKeyReservas = key;
            DorriTix.Properties.Settings.Default.ReservasLocalId = _localIdProbado;
            DorriTix.Properties.Settings.Default.URLPanel  = urlPanel;
            DorriTix.Properties.Settings.Default.ApiKeyPanel = keyPanel;
            DorriTix.Properties.Settings.Default.Save();

            // Y al vuelo, sin reiniciar
            ParametersClass.URLReservas    = url;
            ParametersClass.ApiKeyReservas = key;
            ParametersClass.ReservasLocalId= _localIdProbado;
            ParametersClass.URLPanel       = urlPanel;
            ParametersClass.ApiKeyPanel    = keyPanel;

            // True tells the ShowDialog caller that settings were saved. Cancel returns false.
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancelar_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
