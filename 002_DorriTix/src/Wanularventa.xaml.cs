/*
 * Shows what voiding one sale would undo, using the summary from AnulacionVenta.Preparar, and
 * voids it through AnulacionVenta.Ejecutar when the user confirms. The constructor paints the
 * summary right away, so the connection and order number must be passed in. A success sets Anulada
 * and closes with DialogResult true. A failure shows the reason and leaves the window open.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorriTix
{
    /// <summary>
    /// Anulación de una venta desde el histórico.
    /// </summary>
    public partial class Wanularventa : Window
    {
        private readonly SQLClassFB _sql;
        private readonly long _ordenNo;
        public bool Anulada { get; private set; }

        public Wanularventa(SQLClassFB sql, long ordenNo)
        {
            InitializeComponent();
            _sql = sql;
            _ordenNo = ordenNo;
            Pintar();
        }

        private void Pintar()
        {
            ResumenAnulacion r = AnulacionVenta.Preparar(_sql, _ordenNo);

            // Titles the window by invoice number when one exists, otherwise by order number.
            lblTitulo.Text = "ANULAR CUENTA " + (r.NumeroFactura.Length > 0 ? r.NumeroFactura : "Nº " + r.OrdenNo);
            string prefijo = string.IsNullOrEmpty(r.Mesa) ? "" : "Mesa " + r.Mesa + "   ·   ";
            lblSubtitulo.Text = prefijo + r.Fecha.ToString("dd-MM-yyyy HH:mm") + "   ·   " + r.TipoPago;

            lstLineas.ItemsSource = r.Lineas;
            lblTotal.Text = "TOTAL A ANULAR    " + r.Total.ToString("#,#0.00");

            lblAviso.Text = r.NumeroFactura.Length > 0
                ? "Se anulará el registro de la factura " + r.NumeroFactura + " ante la AEAT. El stock de estos artículos vuelve al almacén."
                : "El stock de estos artículos vuelve al almacén.";
            // When the summary forbids voiding, the button is disabled and its Motivo replaces the
            // warning text.
            btnAnular.IsEnabled = r.SePuede;
            if (!r.SePuede) lblAviso.Text = r.Motivo;
        }

        private void btnAnular_Click(object sender, RoutedEventArgs e)
        {
            using (new CursorOcupado())      // muestra el reloj de espera; se quita al terminar o fallar
            {
                ResultadoAnulacion res = AnulacionVenta.Ejecutar(_sql, _ordenNo);
                if (!res.Hecha)
                {
                    string m = res.Motivo;
                    CursorOcupado.SinEspera(() =>
                        WdialogmessageNuevo.Avisar(m, "No se ha anulado", this, TipoMensaje.Advertencia, "Entendido"));
                    // Returns without setting DialogResult so the user can retry or cancel.
                    return;
                }
                Anulada = true;
            }
            // Runs after the using block ends. Setting DialogResult requires the window to have
            // been opened with ShowDialog.
            DialogResult = true;
            Close();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
