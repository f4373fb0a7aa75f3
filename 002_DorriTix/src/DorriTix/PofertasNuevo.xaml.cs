/*
 * Shows a paged grid of item buttons for one category and passes the tapped item to the host
 * through ShowOptions or SelectItem. Page_Loaded runs LoadItems to fill the shared table tbl
 * according to idcate, then calls btnforward_Click to draw the first page. Both paging handlers
 * build each button's face with ContenidoOferta, which shows the title and, when positive, the
 * price. posibtn and posiback hold the row where the next page starts and are set to the same
 * value whenever a page is drawn. Each button's Tag holds its row as comma-joined text that
 * Button_Click reads back.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorriTix
{
    public partial class PofertasNuevo : System.Windows.Controls.Page
    {
        public string namecate;
        /// <summary>
        /// Read by LoadItems: -10 selects the favourites query, 10 the offers query; any other
        /// value loads nothing, leaving the empty table from the constructor.
        /// </summary>
        public int idcate;
        /// <summary>
        /// Fired with the button's Tag as Text when the clicked article has option rows in
        /// ARTICULO_OPCION.
        /// </summary>
        public event DialogEventHandler ShowOptions;
        /// <summary>
        /// Fired with the button's Tag as Text when the article has no option rows.
        /// </summary>
        public event DialogEventHandler SelectItem;

        SQLClassFB sqlaccfb;
        DataTable tbl;
        /// <summary>
        /// First row of the next forward page; equals Rows.Count once every row has been drawn.
        /// </summary>
        int posibtn;
        /// <summary>
        /// Kept equal to posibtn after each drawn page; btnback_Click derives the previous page's
        /// start from it.
        /// </summary>
        int posiback;

        /// <summary>
        /// Shared by every price line; WPF falls back to Segoe UI when Bahnschrift is not
        /// available.
        /// </summary>
        private static readonly FontFamily _num = new FontFamily("Bahnschrift, Segoe UI");

        public PofertasNuevo()
        {
            InitializeComponent();
            sqlaccfb = new SQLClassFB();
            this.gridofertas.Children.Clear();
            tbl = new DataTable();
            posibtn = 0;
        }

        // ===== HELPERS DE ESTILO =====
        private static SolidColorBrush B(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>Botón de oferta: título + precio (Bahnschrift).</summary>
        private FrameworkElement ContenidoOferta(DataRow row)
        {
            string titulo = Convert.ToString(row["LABEL_VALUE"]);
            // The price is 0 when the column is absent or null. Both queries in LoadItems select
            // the literal 0.0, so for their rows the price line below is skipped.
            decimal precio = (row.Table.Columns.Contains("precio") && row["precio"] != DBNull.Value) ? Convert.ToDecimal(row["precio"]) : 0m;

            var sp = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(6) };

            sp.Children.Add(new TextBlock()
            {
                Text = titulo,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = B("#155A70"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            // Only positive prices get a second line; 3.5, for instance, renders with "N2" as 3.50
            // € in a culture using a decimal point.
            if (precio > 0)
                sp.Children.Add(new TextBlock()
                {
                    Text = precio.ToString("N2") + " €",
                    FontFamily = _num,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = B("#9C6A17"),
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0)
                });

            return sp;
        }

        private void LoadItems()
        {
            string qryCategory = "";
            try
            {
                switch (idcate)
                {
                    case -10: // FAVORITOS
                        // Union of up to 20 plain articles and up to 20 article options, sorted by
                        // summed sold quantity (column 1) descending; option labels join the
                        // article and option descriptions with " - ".
                        qryCategory = "Select first 20 sum(od.qty) as MaxQty, pm.CODIGO BUTTON_ID,pm.DESCRIPCION LABEL_VALUE " +
                        ",0 Filtrar ,0 subop,0.0 precio, 'GEN' tipo " +
                        " from VENTA_DETALLE od " +
                        " inner Join ARTICULOS pm on(pm.CODIGO = od.ITEM_ID) " +
                        " wHERE pm.ACTIVO = 1 And " +
                        " od.SUBOP_OF = 0 " +
                        " GROUP by pm.CODIGO,pm.DESCRIPCION " +
                        " union " +
                        "Select first 20 sum(od.qty) as MaxQty,pm.CODIGO BUTTON_ID, " +
                        " ( a.DESCRIPCION || ' - ' || pm.DESCRIPCION) LABEL_VALUE" +
                        ",0 Filtrar,1 subop,0.0 precio,'GEN' tipo " +
                        " from VENTA_DETALLE od " +
                        " inner Join ARTICULO_OPCION pm on(pm.CODIGO = od.ITEM_ID) " +
                        " INNER join ARTICULOS a on a.CODIGO = pm.CODIGO_ART " +
                        " wHERE pm.ACTIVA = 1 And " +
                        " od.SUBOP_OF <> 0 " +
                        " GROUP by pm.CODIGO,pm.DESCRIPCION,a.DESCRIPCION " +
                        "ORDER BY 1 DESC ";
                        tbl = sqlaccfb.LoadTable(qryCategory);

                        // Marks rows 0–9 with FILTRAR = 1 and deletes the rest, so the list
                        // shrinks to the ten with the highest MaxQty; lists of 9 rows or fewer are
                        // kept whole and the label is left untouched.
                        if ((DBNull.Value.Equals(tbl) == false) && (tbl.Rows.Count > 9))
                        {
                            for (int a = 0; a <= 9; a++)
                                tbl.Rows[a]["FILTRAR"] = 1;

                            tbl.AcceptChanges();

                            DataRow[] rowTodelete = tbl.Select("FILTRAR=0");
                            foreach (DataRow r in rowTodelete) r.Delete();

                            // Commits the deletions so Rows.Count and the button loop see only the
                            // ten kept rows.
                            tbl.AcceptChanges();
                            lblcate.Text = "FAVORITOS(" + tbl.Rows.Count.ToString() + ")";
                        }
                        break;

                    case 10: // OFERTAS
                        // Only articles shown in the point of sale (OCULTARENTPV = 0) with
                        // ENOFERTA = 1 and at least one TARIFAS row, in POSICION order.
                        qryCategory = "Select DISTINCT a.CODIGODEARTICULO BUTTON_ID,a.DESCRIPCION LABEL_VALUE " +
                                      ",0 subop,0.0 precio,'GEN' tipo " +
                                      " from ARTICULOS a " +
                                      " INNER JOIN TARIFAS t " +
                                      " on t.CODIGODEARTICULO= a.CODIGODEARTICULO" +
                                      " WHERE " +
                                      " a.OCULTARENTPV=0 " +
                                      " and a.ENOFERTA=1 " +
                                      " ORDER BY a.POSICION ";
                        tbl = sqlaccfb.LoadTable(qryCategory);
                        lblcate.Text = "Ofertas(" + tbl.Rows.Count.ToString() + ")";
                        break;
                }
            }
            catch (Exception Ex)
            {
                // Errors end up in this warning; tbl keeps its earlier contents when the load
                // fails.
                MessageBox.Show("Error :" + Ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button b = (Button)sender;
            DialogEventArgs arg = new DialogEventArgs();

            string[] stockarray = b.Tag.ToString().Split(',');
            // A first Tag field that does not parse as a long becomes NULL, which no CODIGO
            // equals, so the query returns nothing and the click goes to SelectItem.
            string qry = "SELECT PM.DESCRIPCION LABEL_VALUE,PO.DESCRIPCION DESOP," +
                "PO.PRECIO SALE_OP_PRICE, PM.CODIGO BUTTON_ID,PO.CODIGO OPTION_ID " +
                "FROM ARTICULOS PM " +
                " INNER JOIN ARTICULO_OPCION PO ON PM.CODIGO = PO.CODIGO_ART " +
                " WHERE PM.CODIGO=" + (long.TryParse(stockarray[0], out long codigo) ? stockarray[0] : "NULL");

            try
            {
                DataTable qrytable;
                qrytable = sqlaccfb.LoadTable(qry);

                // One or more option rows route the click to ShowOptions and return early, so
                // SelectItem is not raised for that click.
                if (qrytable.Rows.Count != 0)
                {
                    arg.Text = b.Tag.ToString();
                    ShowOptions(sender, arg);
                    return;
                }

                arg.Text = b.Tag.ToString();
                SelectItem(sender, arg);
                arg = null;
            }
            catch (Exception Ex)
            {
                MessageBox.Show("Error :" + Ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            LoadItems();
            // Starts from posibtn, which is 0 on first load, so this draws the first page.
            btnforward_Click(sender, e);
        }

        private void btnforward_Click(object sender, RoutedEventArgs e)
        {
            // An empty table draws nothing and keeps the current grid.
            if (tbl.Rows.Count == 0) return;

            try
            {
                int j = 0, k = 0;
                int i;
                // Past the last row nothing is cleared, so pressing forward at the end keeps the
                // final page visible.
                if (posibtn < tbl.Rows.Count) this.gridofertas.Children.Clear();

                for (i = posibtn; i <= tbl.Rows.Count - 1; i++)
                {
                    System.Windows.Controls.Button myButton = new System.Windows.Controls.Button();
                    myButton.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString() + "," + tbl.Rows[i]["subop"] + "," + tbl.Rows[i]["precio"] + "," + tbl.Rows[i]["tipo"];

                    myButton.Margin = new Thickness(2);
                    myButton.Style = this.Resources[@"ItemButton"] as Style;
                    myButton.Cursor = System.Windows.Input.Cursors.Hand;
                    myButton.Click += Button_Click;

                    // Unlike the plain label, the face is a StackPanel with the bold title and an
                    // optional price line.
                    myButton.Content = ContenidoOferta(tbl.Rows[i]); // contenido con título y precio

                    // j counts columns used in row k; when j passes the last column the button
                    // wraps to column 0 of the next row, and when the last row is also full the
                    // loop breaks without adding this button, leaving i at the first row of the
                    // next page.
                    if (j <= gridofertas.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(myButton, j);
                        j++;
                        Grid.SetRow(myButton, k);
                    }
                    else
                    {
                        if (k < gridofertas.RowDefinitions.Count - 1) k++;
                        else { k = 0; break; }
                        j = 0;
                        Grid.SetColumn(myButton, j);
                        j++;
                        Grid.SetRow(myButton, k);
                    }

                    gridofertas.Children.Add(myButton);
                }

                // Both positions move to the first row not placed, ready for the next forward or
                // back click.
                posibtn = i;
                posiback = i;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ofertas " + ex.Message);
            }
        }

        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            int j = 0, k = 0;
            // Lists with fewer than 9 rows are not paged back.
            if ((tbl.Rows.Count == 0) || (tbl.Rows.Count < 9)) return;

            // Goes back one 14-row page from the current page's start: posiback 28 gives (27/14 −
            // 1)·14 = 0, posiback 42 gives 14, and posiback 14 gives −14, which returns so the
            // first page stays.
            posiback = ((posiback - 1) / 14 - 1) * 14;
            if (posiback < 0) return;
            this.gridofertas.Children.Clear();

            int i;
            // Redraws from the computed start with the same column-then-row layout and stops when
            // the grid is full.
            for (i = posiback; i <= tbl.Rows.Count - 1; i++)
            {
                System.Windows.Controls.Button myButton = new System.Windows.Controls.Button();
                myButton.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString() + "," + tbl.Rows[i]["subop"] + "," + tbl.Rows[i]["precio"] + "," + tbl.Rows[i]["tipo"];

                myButton.Margin = new Thickness(2);
                myButton.Style = this.Resources[@"ItemButton"] as Style;
                myButton.Cursor = System.Windows.Input.Cursors.Hand;
                myButton.Click += Button_Click;

                myButton.Content = ContenidoOferta(tbl.Rows[i]); // contenido con título y precio

                if (j <= gridofertas.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(myButton, j);
                    j++;
                    Grid.SetRow(myButton, k);
                }
                else
                {
                    if (k < gridofertas.RowDefinitions.Count - 1) k++;
                    else { k = 0; break; }
                    j = 0;
                    Grid.SetColumn(myButton, j);
                    j++;
                    Grid.SetRow(myButton, k);
                }

                gridofertas.Children.Add(myButton);
            }

            // Both positions point past the redrawn page, so forward then shows the page that
            // follows it.
            posibtn = i;
            posiback = i;
        }
    }
}
