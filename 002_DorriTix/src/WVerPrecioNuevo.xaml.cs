/*
 * A price-check window where a code is entered by keyboard or on-screen keypad. Enter or the
 * search button looks it up in the tariff named by ParametersClass.CodTarifa. The lookup matches
 * either an article code or a barcode and shows the description, codes and price. When nothing
 * matches or the query throws, a message is shown instead. After each lookup the input is cleared
 * and refocused for the next code.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Data;

namespace DorriTix
{
    public partial class WVerPrecioNuevo : Window
    {
        /// <summary>
        /// Created once in the constructor and reused by every lookup.
        /// </summary>
        private SQLClassFB sqlacc;

        public WVerPrecioNuevo()
        {
            InitializeComponent();
            sqlacc = new SQLClassFB();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) { txtcodbarra.Focus(); }

        private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }

        private void Pad_Click(object sender, RoutedEventArgs e)
        {
            // Each keypad button's Tag holds the text it appends, so a Tag of "7" turns "12" into
            // "127"; the caret is then moved to the end.
            txtcodbarra.Text += ((System.Windows.Controls.Button)sender).Tag.ToString();
            txtcodbarra.CaretIndex = txtcodbarra.Text.Length;
            txtcodbarra.Focus();
        }

        private void btndel_Click(object sender, RoutedEventArgs e)
        {
            // On empty text nothing is removed.
            if (txtcodbarra.Text.Length > 0) txtcodbarra.Text = txtcodbarra.Text.Substring(0, txtcodbarra.Text.Length - 1);
            txtcodbarra.CaretIndex = txtcodbarra.Text.Length;
            txtcodbarra.Focus();
        }

        private void btnbuscar_Click(object sender, RoutedEventArgs e) { Consultar(); }

        private void txtcodbarra_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) Consultar(); }

        private void Consultar()
        {
            string codigo = txtcodbarra.Text.Trim();
            // Blank input returns early, leaving the field and the previous result untouched.
            if (codigo == "") return;
            try
            {
                // Doubles single quotes so the code stays inside the quoted SQL literals, e.g. O'B
                // becomes O''B.
                string e = codigo.Replace("'", "''");
                // Busca por el código de artículo o por el código de barras.
                DataTable dt = sqlacc.LoadTable(
                    "select a.Codigodearticulo,a.Descripcion, t.Precio,'' codigobarras from TARIFAS t " +
                    " inner join ARTICULOS a on a.codigodearticulo = t.codigodearticulo " +
                    " where a.codigodearticulo = '" + e + "' and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa + "' " +
                    "union " +
                    " select a.Codigodearticulo, a.Descripcion, t.Precio,cb.codigobarras from TARIFAS t  " +
                    " inner join CODIGOSDEBARRAS cb on cb.codigodearticulo = t.codigodearticulo " +
                    " inner join ARTICULOS a on a.codigodearticulo = t.codigodearticulo " +
                    " where cb.codigobarras = '" + e + "' and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa + "'");
                // Only the first row is shown when the code matches several rows; rows from the
                // article-code branch carry an empty barcode.
                if (dt.Rows.Count > 0)
                {
                    string cod = dt.Rows[0]["Codigodearticulo"].ToString().Trim();
                    string bar = dt.Rows[0]["CODIGOBARRAS"].ToString().Trim();
                    txtarticulo.Text = dt.Rows[0]["DESCRIPCION"].ToString().Trim();
                    // Code 100 with no barcode gives "Código 100"; with barcode 8412 it gives
                    // "Código 100 · Barras 8412".
                    lblcodigo.Text = bar == "" ? "Código " + cod : "Código " + cod + " · Barras " + bar;
                    // With the current culture's separators, 1234.5 shows as "1,234.50".
                    txtPrecio.Text = Convert.ToDecimal(dt.Rows[0]["PRECIO"]).ToString("#,#0.00");
                    pnlprecio.Visibility = Visibility.Visible;
                    lblestado.Visibility = Visibility.Collapsed;
                }
                else
                {
                    pnlprecio.Visibility = Visibility.Collapsed;
                    lblestado.Visibility = Visibility.Visible;
                    lblestado.Text = "No hay ningún artículo con el código " + codigo + ".";
                }
            }
            catch (Exception ex)
            {
                pnlprecio.Visibility = Visibility.Collapsed;
                lblestado.Visibility = Visibility.Visible;
                lblestado.Text = "No se pudo consultar el precio: " + ex.Message;
            }
            // Reached after a match, a miss or an error alike.
            txtcodbarra.Text = "";
            txtcodbarra.Focus();
        }

        private void btnclose_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
