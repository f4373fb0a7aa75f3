/*
 * Builds a touch picker of extras for one article. It loads the enabled type-E instructions whose
 * APPLYTO_CATEGORY equals that article's family into tbl. It draws them as paged buttons in
 * grdbuttons, and each tap adds one to a quantity in tblextras. The caller must set iditem before
 * the window loads, because Window_Loaded runs the query and then draws the first page through
 * btnforward_Click. After closing, the caller reads tblextras: OK keeps the counts and the close
 * button empties them.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace DorriTix
{
    /// <summary>
    /// Únicamente pinta los productos EXTRAS (TIPO='E' en INSTRUCTIONES) cuyo
    /// APPLYTO_CATEGORY coincide con la FAMILIA del artículo seleccionado (iditem),
    /// y los deja en tblextras para ventana.
    /// </summary>
    public partial class WExtrasNuevo : Window
    {
        public string namecate;
        public string idcate;
        public int iditem { get; set; }   // producto cabecera al que me hacen extras
        public string tipo;

        private SQLClassFB sqlaccfb;

        /// <summary>
        /// Rows that drive the buttons. If LoadItems fails, this stays the empty, column-less table
        /// from the constructor, so no buttons get drawn.
        /// </summary>
        DataTable tbl;
        /// <summary>
        /// Index of the first row of tbl not yet drawn, and therefore the start of the next page.
        /// It is 0 before the first page and tbl.Rows.Count once the last page fits completely.
        /// </summary>
        int posibtn;
        int posiback;

        /// <summary>
        /// Result handed back to the caller: one row per distinct extra label, with taps counted in
        /// cant and the unit price taken from MAIN_PRICE.
        /// </summary>
        public DataTable tblextras;

        public WExtrasNuevo()
        {
            InitializeComponent();

            tbl = new DataTable();


            sqlaccfb = new SQLClassFB();

            // Removes any children declared on the grid so only the generated extra buttons occupy
            // it.
            grdbuttons.Children.Clear();

            tblextras = new DataTable();
            tblextras.Columns.Add("descrip");
            tblextras.Columns.Add("cant", typeof(int));
            tblextras.Columns.Add("precio", typeof(decimal));     // + € por unidad del extra


        }

        private void LoadItems()
        {
            try
            {
                // TIPO='E' en INSTRUCTIONES, filtrando por la FAMILIA (categoría) del
                // artículo en cuestión (iditem).
                // MAIN_PRICE llega como "precio" para el + €.

                tbl = sqlaccfb.LoadTable("Select i.CODIGO BUTTON_ID,i.MENU_NAME LABEL_VALUE,i.IMAGEN,  0 subop,i.MAIN_PRICE precio " +
                 "  From INSTRUCTIONES i " +
                 "  inner join ARTICULOS a on a.FAMILIA = i.APPLYTO_CATEGORY " +
                 "  WHERE i.MENU_NAME <> '' and i.ENABLE = 1 and " +
                 "  i.TIPO = 'E' and a.CODIGO =" + iditem.ToString() +
                 "  oRDER BY i.ROW_INDEX");

                lblcate.Text = "EXTRAS (" + tbl.Rows.Count.ToString() + ")";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cargar Items Cate " + ex.Message);
            }

        }

        /// <summary>
        /// The quantity TextBlock must stay the first child, because btn_Click finds it at
        /// Children[0].
        /// </summary>
        private StackPanel TileExtra(DataRow row)
        {
            StackPanel content = new StackPanel();

            TextBlock txtcant = new TextBlock
            {
                Text = "0",
                FontSize = 15,
                FontWeight = FontWeights.Black,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#127081")),
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            Image img = new Image()
            {
                Width = 42,
                VerticalAlignment = VerticalAlignment.Center
            };

            // When IMAGEN is null, ToString gives an empty name, so both the IsDBNull test and
            // File.Exists route to the fallback image.
            string rimg = ParametersClass.pathapp + "\\imgprod\\" + row["IMAGEN"].ToString();
            if (!Convert.IsDBNull(row["IMAGEN"]) && System.IO.File.Exists(rimg))
            {
                img.Source = new BitmapImage(new Uri(rimg));
            }
            else
            {
                img.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
            }

            TextBlock txtdescrip = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Text = row["LABEL_VALUE"].ToString(),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E2B2F")),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)          //para que se separe de la cantidad del extra del anterior
            };

            content.Children.Add(txtcant);
            content.Children.Add(img);
            content.Children.Add(txtdescrip);

            // El "+ € · extra" solo si el extra incrementa el precio (p. ej. añadir un sabor a un gofre).
            decimal extraprecio = 0;
            // A null or unparsable price leaves extraprecio at 0, which hides the price line. A
            // price of 0.5 would show as "+ 0.50 €", with the current culture's separators.
            decimal.TryParse(row["precio"].ToString(), out extraprecio);
            if (extraprecio > 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "+ " + extraprecio.ToString("#,#0.00") + " €",
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9C6A17")),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }

            return content;
        }

        /// <summary>
        /// Draws one page starting at posibtn, filling columns left to right and then rows. It
        /// stops at the first row that does not fit.
        /// </summary>
        private void btnforward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int coldes = 0;
                int rowdes = 0;

                // Clears only while rows remain, so pressing forward on the last page leaves it on
                // screen and posibtn unchanged.
                if (posibtn < tbl.Rows.Count)
                    grdbuttons.Children.Clear();

                int pp;
                for (pp = posibtn; pp <= tbl.Rows.Count - 1; pp++)
                {
                    Button btnmenu = new Button();
                    // Packs id, label, subop and price separated by U+001F. btn_Click splits them
                    // back and reads the label at index 1 and the price at index 3.
                    btnmenu.Tag = tbl.Rows[pp]["BUTTON_ID"].ToString() + "\u001F" +
                                  tbl.Rows[pp]["LABEL_VALUE"].ToString() + "\u001F" +
                                          tbl.Rows[pp]["subop"].ToString() + "\u001F" + tbl.Rows[pp]["precio"].ToString();
                    btnmenu.Margin = new Thickness(2);
                    btnmenu.Style = Resources["ItemButton"] as Style;
                    btnmenu.Cursor = Cursors.Hand;
                    btnmenu.Click += btn_Click;
                    btnmenu.Content = TileExtra(tbl.Rows[pp]);

                    // On column overflow, move to column 0 of the next row. On the last row, break
                    // before adding, so pp stays on the row that did not fit. With C columns and R
                    // rows, a page holds C×R buttons.
                    if (coldes > grdbuttons.ColumnDefinitions.Count - 1)
                    {
                        if (rowdes < grdbuttons.RowDefinitions.Count - 1)
                        {
                            rowdes++;
                        }
                        else
                        {
                            rowdes = 0;
                            break;
                        }
                        coldes = 0;
                        Grid.SetColumn(btnmenu, coldes);
                        coldes++;
                        Grid.SetRow(btnmenu, rowdes);
                    }
                    else
                    {
                        Grid.SetColumn(btnmenu, coldes);
                        coldes++;
                        Grid.SetRow(btnmenu, rowdes);
                    }
                    grdbuttons.Children.Add(btnmenu);
                }

                // The next forward press starts where this page stopped, and btnback_Click derives
                // the previous page from this value.
                posibtn = pp;
                posiback = pp;
            }
            catch (Exception ex)
            {
                MessageBox.Show("ITEMS Categorias: " + ex.Message);
            }
        }

        /// <summary>
        /// Each tap adds one to the tile's counter and to the tblextras row with the same label.
        /// </summary>
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            DataRow[] rows;
            DataRow rowdtl;

            Button but;

            but = (Button)sender;

            String[] tags = but.Tag.ToString().Split('\u001F');

            StackPanel stp = (StackPanel)but.Content;
            TextBlock txtCant = (TextBlock)stp.Children[0];
            // The counter starts at "0" in TileExtra, so the text is always an integer.
            txtCant.Text = (Convert.ToInt32(txtCant.Text) + 1).ToString();


            //Mira si existe en las lineas del pedido
            if (tblextras.Rows.Count != 0)
            {
                // Doubling single quotes keeps labels with apostrophes valid inside the filter.
                // Two extras with the same label share one row and keep the first one's price.
                rows = tblextras.Select("descrip='" + tags[1].Replace("'", "''") + "'");
                if (rows.Length != 0)
                {
                    rowdtl = rows[0];
                    rowdtl["cant"] = Convert.ToInt16(rowdtl["cant"]) + 1;
                }
                else
                {
                    rowdtl = tblextras.NewRow();

                    rowdtl["descrip"] = tags[1];
                    // The price comes from the tag, which carries the MAIN_PRICE text of the row.
                    rowdtl["precio"] = Convert.ToDecimal(tags[3]);
                    rowdtl["cant"] = 1;

                    tblextras.Rows.Add(rowdtl);

                }
            }
            else
            {
                rowdtl = tblextras.NewRow();

                rowdtl["descrip"] = tags[1];
                rowdtl["precio"] = Convert.ToDecimal(tags[3]);
                rowdtl["cant"] = 1;

                tblextras.Rows.Add(rowdtl);


            }

        }

        /// <summary>
        /// Steps back one page, assuming 28 buttons per page, and redraws from there with the same
        /// layout as btnforward_Click.
        /// </summary>
        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            int coldes = 0;
            int rowdes = 0;

            // posibtn - 1 is the last row shown; its page number minus one, times 28, gives the
            // previous start. Example: posibtn 56 gives (55/28 - 1)*28 = 0, a short last page
            // ending at 40 also gives 0, and posibtn 28 gives -28, so nothing happens on the first
            // page.
            posiback = ((posibtn - 1) / 28 - 1) * 28;

            if (posiback < 0)
                return;

            grdbuttons.Children.Clear();

            int pp;
            for (pp = posiback; pp <= tbl.Rows.Count - 1; pp++)
            {
                Button btnmenu = new Button();
                btnmenu.Tag = tbl.Rows[pp]["BUTTON_ID"].ToString() + "\u001F" +
                              tbl.Rows[pp]["LABEL_VALUE"].ToString() + "\u001F" +
                                      tbl.Rows[pp]["subop"].ToString() + "\u001F" +
                                      tbl.Rows[pp]["precio"].ToString();
                btnmenu.Margin = new Thickness(2);
                btnmenu.Style = Resources["ItemButton"] as Style;
                btnmenu.Cursor = Cursors.Hand;
                btnmenu.Click += btn_Click;
                btnmenu.Content = TileExtra(tbl.Rows[pp]);

                if (coldes > grdbuttons.ColumnDefinitions.Count - 1)
                {
                    if (rowdes < grdbuttons.RowDefinitions.Count - 1)
                    {
                        rowdes++;
                    }
                    else
                    {
                        rowdes = 0;
                        break;
                    }
                    coldes = 0;
                    Grid.SetColumn(btnmenu, coldes);
                    coldes++;
                    Grid.SetRow(btnmenu, rowdes);
                }
                else
                {
                    Grid.SetColumn(btnmenu, coldes);
                    coldes++;
                    Grid.SetRow(btnmenu, rowdes);
                }
                grdbuttons.Children.Add(btnmenu);
            }

            // Leaves posibtn just after the redrawn page so a forward press continues from it.
            posibtn = pp;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The query must run before the first draw. posibtn is still 0 here, so the forward
            // call draws page one.
            LoadItems();      

            btnforward_Click(sender, e);

        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btncerrar_Click(object sender, RoutedEventArgs e)
        {
            // Discards every count so the caller sees an empty tblextras; btnok_Click keeps them.
            tblextras.Rows.Clear();

            Close();
        }

        private void Cabecera_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // Dragging the header moves the window.
                this.DragMove();
            }
        }

    }



}
