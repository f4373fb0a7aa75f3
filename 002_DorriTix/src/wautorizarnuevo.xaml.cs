/*
 * Modal window that asks a manager to authorize an exception by PIN. On load it shows Motivo and
 * lists active VENDEDORES whose role has CAJA_MOVIMIENTOS in ROL_PERMISOS. The PIN is typed on
 * on-screen buttons and kept only in _pin. On OK it is checked with ComprobarPin. After the window
 * closes, the caller reads Autorizado and CodigoAutoriza.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;

namespace DorriTix
{
    /// <summary>
    /// Pide el PIN de un encargado con el permiso CAJA_MOVIMIENTOS para
    /// autorizar una excepción.
    /// </summary>
    public partial class WAutorizarNuevo : Window
    {
        /// <summary>Queda a true cuando el PIN del encargado es correcto.</summary>
        public bool Autorizado;

        /// <summary>
        /// Read only in Window_Loaded, so it must be set before the window is shown.
        /// </summary>
        public string Motivo = "";

        /// <summary>Código del encargado que autorizó.</summary>
        public string CodigoAutoriza = "";

        private readonly SQLClassFB fb = new SQLClassFB();
        private string _pin = "";

        public WAutorizarNuevo()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblmotivo.Text = Motivo;

            // Solo pueden autorizar quienes tienen el permiso CAJA_MOVIMIENTOS.
            try
            {
                // The subquery picks every role holding CAJA_MOVIMIENTOS, so a change saved on the
                // permissions page changes who appears here.
                var tblEncargados = fb.LoadTable(
                    @"SELECT v.CODIGO, v.NOMBRE FROM VENDEDORES v 
                         WHERE v.ACTIVO=1 AND v.ROL_ID IN 
                               (SELECT rp.ROL_ID FROM ROL_PERMISOS rp 
                                    WHERE rp.CODIGO='CAJA_MOVIMIENTOS') 
                         ORDER BY v.NOMBRE");

                // If the result is empty, the combo keeps no selection, and btnok_Click then
                // reports that no manager can authorize.
                if (tblEncargados != null && tblEncargados.Rows.Count > 0)
                {
                    cmbencargado.ItemsSource = tblEncargados.DefaultView;
                    cmbencargado.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
                // Si no se pueden leer, la lista queda vacía y al aceptar se
                // avisa de que no hay encargados.
            }
        }

        #region Teclado

        /// <summary>
        /// Each digit comes from the pressed button's Tag. The PIN is capped at 12 characters.
        /// </summary>
        private void Digito_Click(object sender, RoutedEventArgs e)
        {
            if (_pin.Length >= 12) return;

            _pin += ((Button)sender).Tag.ToString();
            Mostrar();
        }

        private void Borrar_Click(object sender, RoutedEventArgs e)
        {
            _pin = "";
            Mostrar();
        }

        /// <summary>
        /// Only the length is shown, as bullets, never the digits.
        /// </summary>
        private void Mostrar()
        {
            lblpin.Text = new string('•', _pin.Length);
        }

        #endregion

        #region Aceptar y Cancelar

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                btnclose_Click(sender, e);
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Autorizado = false;
            Close();
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            // A null value covers both an empty list and a failed load in Window_Loaded.
            if (cmbencargado.SelectedValue == null)
            {
                WdialogmessageNuevo.Aviso("No hay ningún encargado que pueda autorizar este movimiento.",
                                          "Sin encargados", TipoMensaje.Advertencia, this, "Entendido", false);
                return;
            }

            if (_pin.Length == 0)
            {
                WdialogmessageNuevo.Aviso("El encargado debe teclear su PIN.",
                                          "Falta el PIN", TipoMensaje.Advertencia, this, "Entendido", false);
                return;
            }

            // The selected value is taken as the manager's numeric code and is later stored as
            // text in CodigoAutoriza.
            int encargado = Convert.ToInt32(cmbencargado.SelectedValue);

            // On a wrong PIN the typed digits are cleared so the manager starts over, and the
            // window stays open for another try.
            if (!fb.ComprobarPin(encargado, _pin))
            {
                _pin = "";
                Mostrar();
                WdialogmessageNuevo.Aviso("El PIN no es correcto.", "No autorizado",
                                          TipoMensaje.Error, this, "Entendido", false);
                return;
            }

            Autorizado = true;
            CodigoAutoriza = encargado.ToString();
            Close();
        }

        #endregion
    }
}
