/*
 * Edits one free line of the order: a description, a quantity and a price, with a touch keypad
 * that writes into whichever numeric box last took focus. The caller sets op, the title text, the
 * amount label and the visibility of the quantity panel before showing it. Window_Loaded then
 * fixes the layout, the button texts and the first keypad target. btnOK_Click closes only once all
 * three fields are valid. Cancel and Escape set iscanceled, so the caller tells a saved line from
 * a cancelled one by that flag.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorriTix
{
    /// <summary>
    /// Diálogo compacto para añadir o editar una línea libre de la comanda: extra o cargo.
    /// </summary>
    public partial class WedititemNuevo : Window
    {
        /// <summary>
        /// Separador decimal del idioma actual, para los botones de punto del teclado.
        /// </summary>
        private static string Separador => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

        /// <summary>
        /// Mode chosen by the caller: 2 and 3 lock the quantity, and 3 also counts as a line with
        /// no quantity panel to show.
        /// </summary>
        public int op;

        // Campo editado por el teclado táctil.
        private TextBox _target;

        /// <summary>
        /// Set only by btncancel_Click, and so also by Escape; a successful OK leaves it false.
        /// </summary>
        public bool iscanceled;

        public WedititemNuevo()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Normalised first, because FijarDestino copies this text into the keypad label and
            // btnOK_Click quotes it in its warning.
            lblamount.Text = (lblamount.Text ?? String.Empty).Trim().ToUpper();

            // For example, op 3 with the panel visible gives vendible true, so the quantity
            // defaults to 1 and the panel is hidden below.
            bool vendible = pnlqty.Visibility != Visibility.Visible || op == 3;
            if (vendible && string.IsNullOrWhiteSpace(txtqty.Text))
            {
                txtqty.Text = "1";
            }
            switch (op)
            {
                // Quantity is fixed in these modes; the keypad and the delete button also honour
                // IsEnabled, so they cannot change it either.
                case 2:
                case 3:
                    txtqty.IsEnabled = false;
                    break;
            }
            if (vendible)
            {
                pnlqty.Visibility = Visibility.Collapsed;
                lblpad.Visibility = Visibility.Collapsed;
            }

            lblpunto.Text = Separador;

            AjustarTextos();

            // The panel may have just been collapsed above, so a hidden or locked quantity sends
            // the first keys to the price box. Example: op 2 with the panel visible keeps quantity
            // shown but greyed, and the focus goes to the price.
            TextBox destino = (pnlqty.Visibility != Visibility.Visible || !txtqty.IsEnabled) ? txtprice : txtqty;
            FijarDestino(destino);
            destino.Focus();
            destino.SelectAll();
        }

        // Ajusta el título, el antetítulo y el botón según el título que fijó quien abre el diálogo.
        private void AjustarTextos()
        {
            // "Editar" is checked before "Cargo", so a title containing both gets the edit texts;
            // any other title falls back to the extra-item texts.
            string titulo = (lbltitle.Text ?? String.Empty).Trim();
            if (titulo.IndexOf("Editar", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lbltitle.Text = "Editar ítem";
                lblante.Text = "LÍNEA DE LA COMANDA";
                lblok.Text = "Guardar cambios";
            }
            else if (titulo.IndexOf("Cargo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lbltitle.Text = "Cargo extra";
                lblante.Text = "AÑADIR A LA COMANDA";
                lblok.Text = "Añadir cargo";
            }
            else
            {
                lbltitle.Text = "Ítem extra";
                lblante.Text = "AÑADIR A LA COMANDA";
                lblok.Text = "Añadir ítem";
            }
        }

        /// <summary>
        /// Fija el campo donde van a entrar los pulsos del teclado y actualiza la etiqueta de arriba.
        /// </summary>
        private void FijarDestino(TextBox destino)
        {
            _target = destino;
            // The price box is labelled with the amount label, which Window_Loaded has already
            // trimmed and upper-cased.
            lblpad.Text = destino == txtqty ? "CANTIDAD" : lblamount.Text;
        }

        private void txtnum_GotFocus(object sender, RoutedEventArgs e)
        {
            FijarDestino((TextBox)sender);
        }

        private void txtdes_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void Pad_Click(object sender, RoutedEventArgs e)
        {
            if (_target == null || !_target.IsEnabled) return;
            string tag = ((Button)sender).Tag.ToString();

            // The "." key stands for whatever decimal separator the current culture uses, and only
            // one is allowed. An empty box gets a leading zero, so with a comma separator it
            // becomes "0,".
            if (tag == ".")
            {
                if (_target.Text.Contains(Separador)) return;
                _target.Text = (_target.Text == String.Empty ? "0" : _target.Text) + Separador;
            }
            else
            {
                _target.Text = _target.Text + tag;
            }
            // Setting Text resets the caret, so it is moved back to the end to let typing continue
            // there.
            _target.CaretIndex = _target.Text.Length;
        }

        private void btndel_Click(object sender, RoutedEventArgs e)
        {
            if (_target == null || !_target.IsEnabled) return;
            // TextChanged fires after this trim and runs ValidarDecimal again on the shorter text.
            if (_target.Text.Length > 0)
                _target.Text = _target.Text.Substring(0, _target.Text.Length - 1);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                btncancel_Click(sender, e);
            }
        }

        private void btncancel_Click(object sender, RoutedEventArgs e)
        {
            iscanceled = true;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in screen order: description, then quantity, then price. A zero
                // counts as missing, and each failure moves the focus to the field at fault.
                if (txtdes.Text == String.Empty)
                {
                    txtdes.Focus();
                    WdialogmessageNuevo.Aviso("Ingrese la descripción.", "Falta la descripción", TipoMensaje.Advertencia, this, "Entendido", false);
                    return;
                }
                // Convert.ToDecimal reads the text in the current culture, the same one whose
                // separator the keypad inserts.
                if (txtqty.Text == String.Empty || Convert.ToDecimal(txtqty.Text) == 0)
                {
                    if (txtqty.IsEnabled) txtqty.Focus();
                    WdialogmessageNuevo.Aviso("Ingrese la cantidad.", "Falta la cantidad", TipoMensaje.Advertencia, this, "Entendido", false);
                    return;
                }
                if (txtprice.Text == String.Empty || Convert.ToDecimal(txtprice.Text) == 0)
                {
                    txtprice.Focus();
                    WdialogmessageNuevo.Aviso("Ingrese el " + lblamount.Text.Trim().ToLower() + ".", "Falta el importe", TipoMensaje.Advertencia, this, "Entendido", false);
                    return;
                }
            }
            catch (Exception err)
            {
                // Any conversion error is shown, and the dialog stays open without closing.
                WdialogmessageNuevo.Aviso(err.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
                return;
            }

            Close();
        }

        private void txtprice_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidarDecimal(txtprice);
        }

        private void txtqty_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidarDecimal(txtqty);
        }

        /// <summary>
        /// si la cadena es convertible a numérico no cambia, si no, limpia el campo.
        /// </summary>
        private void ValidarDecimal(TextBox caja)
        {
            // An empty box or a lone separator is let through, so the user can start typing a
            // fraction. Any other text that does not parse wipes the whole box, not just the last
            // character. Clearing it raises TextChanged again, which then stops at this check.
            if (caja.Text == String.Empty || caja.Text == Separador) return;

            try
            {
                Convert.ToDecimal(caja.Text);
            }
            catch (Exception)
            {
                caja.Text = String.Empty;
            }
        }
    }
}
