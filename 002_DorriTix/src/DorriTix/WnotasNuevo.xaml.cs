/*
 * Shows the enabled instructions that apply to one article's family as a page of buttons. It
 * builds NotasInst, a text with one "\n * " line per chosen instruction plus optional free text.
 * Window_Loaded runs LoadItems, which fills tbl from the database, and then btnforward_Click to
 * draw the first page. The forward and back handlers share posibtn, the index of the first row not
 * yet shown, and fill grdbuttons row by row until its columns and rows are used up. The close
 * button leaves NotasInst empty, while the OK button keeps it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorriTix
{
    public partial class WnotasNuevo : Window
    {
        /// <summary>
        /// Article code whose family selects the instructions; it must be set before the window
        /// loads.
        /// </summary>
        public int iditem { get; set; }
        /// <summary>
        /// Output text. An empty string after closing means nothing was chosen or the window was
        /// cancelled.
        /// </summary>
        public string NotasInst { get; set; }
        private SQLClassFB sqlaccfb;
        public string namecate;
        public string idcate;
        public string tipo;
        private System.Data.DataTable tbl;
        /// <summary>
        /// Index in tbl of the first instruction not yet placed on screen; the next forward page
        /// starts here.
        /// </summary>
        private int posibtn;
        private int posiback;
        public System.Data.DataTable tblextras;
        public WnotasNuevo()
        {
            InitializeComponent();
            tbl = new System.Data.DataTable();
            sqlaccfb = new SQLClassFB();
            // Removes any buttons present at start, so only generated ones remain.
            grdbuttons.Children.Clear();
            NotasInst = "";
        }
        void LoadItems()
        {
            try
            {
                // Selects only instructions with a non-empty menu name, ENABLE = 1 and tipo 'I'
                // whose APPLYTO_CATEGORY equals the article's FAMILIA, in ROW_INDEX order. subop
                // is always 0 and precio comes from MAIN_PRICE.
                tbl = sqlaccfb.LoadTable("Select i.CODIGO BUTTON_ID,i.MENU_NAME LABEL_VALUE,i.IMAGEN,0 subop,i.MAIN_PRICE precio  From INSTRUCTIONES  i" +
                    "   inner join ARTICULOS a on a.FAMILIA = i.APPLYTO_CATEGORY   WHERE i.MENU_NAME <> '' and i.ENABLE = 1 and   i.tipo = 'I' and a.CODIGO = " + iditem.ToString() + 
                    " oRDER BY i.ROW_INDEX");                       

                // If the query fails, the message is shown and tbl keeps its previous contents,
                // which are empty on first load.
                lblcate.Text = "INSTRUCCIONES (" + tbl.Rows.Count.ToString() + ")";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cargar Items Instrucciones " + ex.Message);
            }
        }
        private void btnforward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int i = 0;
                int itt = 0;
                // When every row is already shown, the grid keeps the current page and the loop
                // below does not run.
                if (posibtn < tbl.Rows.Count) grdbuttons.Children.Clear();
                int d;
                for (d = posibtn; d <= tbl.Rows.Count - 1; d++)
                {
                    Button btnarticulo = new Button();
                    // Tag holds the id, label, subop and price joined with commas; btn_Click reads
                    // the label as the second part.
                    btnarticulo.Tag = tbl.Rows[d]["BUTTON_ID"].ToString() + "," + tbl.Rows[d]["LABEL_VALUE"].ToString() + "," +
                        tbl.Rows[d]["subop"].ToString() + "," + tbl.Rows[d]["precio"].ToString();

                    StackPanel stackbtn = new StackPanel();
                    Image imagenbtn = new Image();
                    string nombreimg;
                    nombreimg = ParametersClass.pathapp + "\\imgprod\\" + tbl.Rows[d]["IMAGEN"].ToString();
                    // A null IMAGEN or a missing file falls back to ArticuloMenu120.fw.png in the
                    // same imgprod folder.
                    if (Convert.IsDBNull(tbl.Rows[d]["IMAGEN"]))
                        imagenbtn.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
                    else
                    {
                        if (System.IO.File.Exists(nombreimg))
                            imagenbtn.Source = new BitmapImage(new Uri(nombreimg));
                        else
                            imagenbtn.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));


                    }

                    imagenbtn.Width = 48;
                    imagenbtn.VerticalAlignment = VerticalAlignment.Center;
                    TextBlock txtlabel = new TextBlock();
                    txtlabel.TextWrapping = TextWrapping.Wrap;
                    txtlabel.FontSize = 15;
                    // Per-button counter shown above the image; btn_Click raises it from 0 to 1 at
                    // most.
                    txtlabel.Text = "0";
                    txtlabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#127081"));
                    txtlabel.FontWeight = FontWeights.Black;
                    txtlabel.TextAlignment = TextAlignment.Right;
                    txtlabel.HorizontalAlignment = HorizontalAlignment.Right;

                    TextBlock txtnombre = new TextBlock();
                    txtnombre.TextWrapping = TextWrapping.Wrap;
                    txtnombre.FontSize = 12.5;
                    txtnombre.FontWeight = FontWeights.SemiBold;
                    txtnombre.Text = tbl.Rows[d]["LABEL_VALUE"].ToString();
                    txtnombre.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E2B2F"));
                    txtnombre.TextAlignment = TextAlignment.Center;
                    txtnombre.HorizontalAlignment = HorizontalAlignment.Center;
                    txtnombre.Margin = new Thickness(0, 3, 0, 0);

                    stackbtn.Children.Add(txtlabel);
                    stackbtn.Children.Add(imagenbtn);
                    stackbtn.Children.Add(txtnombre);

                    btnarticulo.Margin = new Thickness(2);
                    btnarticulo.Style = this.Resources["ItemButton"] as Style;

                    btnarticulo.Cursor = System.Windows.Input.Cursors.Hand;
                    btnarticulo.Click += new RoutedEventHandler(btn_Click);
                    btnarticulo.Content = stackbtn;
                    Grid.SetIsSharedSizeScope(stackbtn, true);

                    // Placement goes left to right across a grid row, then down one row. When the
                    // last row is full, the loop stops at a row that is created but never added,
                    // so d points to it and the next page starts there.
                    if (i <= grdbuttons.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(btnarticulo, i);
                        i++;
                        Grid.SetRow(btnarticulo, itt);
                    }
                    else
                    {
                        if (itt < grdbuttons.RowDefinitions.Count - 1)
                            itt++;
                        else
                        {
                            itt = 0;
                            break;
                        }
                        i = 0;
                        Grid.SetColumn(btnarticulo, i);
                        i++;
                        Grid.SetRow(btnarticulo, itt);
                    }

                    grdbuttons.Children.Add(btnarticulo);
                }
                // Example: with 40 rows and a grid of 28 cells, the first call leaves posibtn at
                // 28. The second call shows rows 28 to 39 and leaves posibtn at 40.
                posibtn = d;
                posiback = d;
            }
            catch (Exception ex)
            {
                MessageBox.Show("ITEMS Categorias: " + ex.Message);
            }
        }
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button btnarticulo = ((Button)sender);
            string[] tag = btnarticulo.Tag.ToString().Split(',');
            StackPanel stackbtn = (StackPanel)btnarticulo.Content;
            TextBlock txtlabel = (TextBlock)stackbtn.Children[0];
            // Once the counter reads 1, further clicks do nothing, so each shown button adds its
            // label only once.
            if (Convert.ToInt32(txtlabel.Text) == 1) return;
            txtlabel.Text = (Convert.ToInt32(txtlabel.Text) + 1).ToString();
            // Each choice adds a new line starting with " * ".
            NotasInst = NotasInst + "\n * " + tag[1];
        }
        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            int i = 0;
            int itt = 0;
            // Assumes 28 buttons per page: it rounds posibtn-1 down to the start of the page on
            // screen, then steps one page back. For example, posibtn 56 gives (55/28 - 1)*28 = 0,
            // while posibtn 28 gives -28, so the first page stays and nothing happens.
            posiback = ((posibtn - 1) / 28 - 1) * 28;
            if (posiback < 0) return;
            grdbuttons.Children.Clear();
            int d;
            for (d = posiback; d <= tbl.Rows.Count - 1; d++)
            {
                Button btnarticulo = new Button();
                // Unlike the forward handler, this writes the price part of the tag as "0".
                btnarticulo.Tag = tbl.Rows[d]["BUTTON_ID"].ToString() + "," + tbl.Rows[d]["LABEL_VALUE"].ToString() + "," +
                    tbl.Rows[d]["subop"].ToString() + "," + "0";

                StackPanel stackbtn = new StackPanel();
                TextBlock txtlabel = new TextBlock()
                {
                    Text = "0",
                    FontSize = 15,
                    FontWeight = FontWeights.Black,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#127081")),
                    TextAlignment = TextAlignment.Right,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                Image imagenbtn = new Image()
                {
                    Width = 48,
                    VerticalAlignment = VerticalAlignment.Center
                };
                string nombreimg;
                nombreimg = ParametersClass.pathapp + "\\imgprod\\" + tbl.Rows[d]["IMAGEN"].ToString();
                if (!Convert.IsDBNull(tbl.Rows[d]["IMAGEN"]) && System.IO.File.Exists(nombreimg))
                    imagenbtn.Source = new BitmapImage(new Uri(nombreimg));
                else
                    imagenbtn.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));

                TextBlock txtnombre = new TextBlock()
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E2B2F")),
                    Text = tbl.Rows[d]["LABEL_VALUE"].ToString(),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0)
                };

                stackbtn.Children.Add(txtlabel);
                stackbtn.Children.Add(imagenbtn);
                stackbtn.Children.Add(txtnombre);

                btnarticulo.Margin = new Thickness(2);
                btnarticulo.Style = this.Resources["ItemButton"] as Style;

                btnarticulo.Cursor = System.Windows.Input.Cursors.Hand;
                btnarticulo.Click += new RoutedEventHandler(btn_Click);
                btnarticulo.Content = stackbtn;

                if (i <= grdbuttons.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(btnarticulo, i);
                    i++;
                    Grid.SetRow(btnarticulo, itt);
                }
                else
                {
                    if (itt < grdbuttons.RowDefinitions.Count - 1)
                        itt++;
                    else
                    {
                        itt = 0;
                        break;
                    }
                    i = 0;
                    Grid.SetColumn(btnarticulo, i);
                    i++;
                    Grid.SetRow(btnarticulo, itt);
                }

                grdbuttons.Children.Add(btnarticulo);
            }
            // Leaves posibtn where this page stopped, so forward continues after it; posiback is
            // not updated here.
            posibtn = d;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadItems();
            // Draws the first page; posibtn is 0 at this point, so it starts with the first row.
            btnforward_Click(sender, e);
        }
        private void btncerrar_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling drops every instruction already chosen.
            NotasInst = "";
            Close();
        }
        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            // Free text is appended last, after the button choices, and trimmed.
            if (txtnota.Text != "")
                NotasInst = NotasInst + "\n * " + txtnota.Text.Trim();
            Close();
        }
        private void Cabecera_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}
