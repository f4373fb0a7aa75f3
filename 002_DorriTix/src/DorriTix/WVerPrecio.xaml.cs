/*
 * Looks up an article by its article code or by one of its barcodes and shows its description and
 * its price in the configured tariff. Pressing Return in the code box runs one union query, and
 * the first returned row fills the display. The box is cleared and focused again after every
 * lookup, so the next scan starts empty.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Input;
using FastReport;

using Path = System.IO.Path;
namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WVerPrecio.xaml
    /// </summary>
    public partial class WVerPrecio : Window
    {
        private SQLClassFB sqlacc;

        public WVerPrecio()
        {
            InitializeComponent();
            sqlacc = new SQLClassFB();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtcodbarra.Focus();
        }

        private void txtcodbarra_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                if (txtcodbarra.Text.Trim() != "")
                {
                    // Single quotes are doubled before the text goes into the SQL string literals.
                    string codigo = txtcodbarra.Text.Trim().Replace("'", "''");
                    // The first branch matches the article code and returns an empty barcode so
                    // both branches have the same columns. The second branch matches through
                    // CODIGOSDEBARRAS. Both keep only the trimmed tariff equal to
                    // ParametersClass.CodTarifa.
                    DataTable dtPrecio = sqlacc.LoadTable("select a.Codigodearticulo,a.Descripcion, t.Precio,'' codigobarras from TARIFAS t " +
                                           " inner join ARTICULOS a on a.codigodearticulo =t.codigodearticulo " +
                                           " where a.codigodearticulo = '" + codigo + "' and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa + "' " +
                                           "union " +
                                           " select a.Codigodearticulo, a.Descripcion, t.Precio,cb.codigobarras from TARIFAS t  " +
                                           " inner join CODIGOSDEBARRAS cb on cb.codigodearticulo = t.codigodearticulo " +
                                           " inner join ARTICULOS a on a.codigodearticulo = t.codigodearticulo " +
                                           " where cb.codigobarras = '" + codigo + "' and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa + "'");


                    // With no match, the previous article and price stay on screen.
                    if (dtPrecio.Rows.Count != 0)
                    {
                        txtarticulo.Text = dtPrecio.Rows[0]["Codigodearticulo"].ToString() + " ->  " + dtPrecio.Rows[0]["CODIGOBARRAS"].ToString() + '\r' + dtPrecio.Rows[0]["DESCRIPCION"].ToString();
                        // The format uses the current culture's separators: 1234.5 shows as
                        // "1.234,50€" under comma decimals.
                        txtPrecio.Text = Convert.ToDecimal(dtPrecio.Rows[0]["PRECIO"]).ToString("#,#0.00€");
                    }


                    txtcodbarra.Text = "";
                    txtcodbarra.Focus();
                }
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
