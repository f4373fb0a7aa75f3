/*
 * Shows a window of buttons for the instructions that apply to one article's category, and
 * collects the chosen ones plus a typed note into NotasInst. On load, LoadItems queries the
 * instructions for iditem into tbl, and btnforward_Click draws the first page of buttons in
 * grdbuttons. btnforward_Click and btnback_Click then page through tbl, using posibtn as the index
 * of the first row not yet shown. Each button click appends its label as a bullet line to
 * NotasInst, OK appends the typed note, and Close empties NotasInst before closing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Data;
using System.IO;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para wnotas.xaml
    /// </summary>
    public partial class Wnotas : Window
    {
        SQLClassFB sqlaccfb;
        /// <summary>
        /// Holds the rows of the current instruction query. The paging handlers index it directly,
        /// and it starts as an empty table so they draw nothing if loading fails.
        /// </summary>
        DataTable tbl;
        /// <summary>
        /// Index of the first tbl row after the page currently drawn. Forward starts from it, and
        /// back works out the previous page from it.
        /// </summary>
        int posibtn;
        int posiback;
        public DataTable tblextras;
        /// <summary>
        /// Article code whose category selects the instructions. It must be set before the window
        /// loads, because LoadItems reads it then.
        /// </summary>
        public int iditem { get; set; }
        /// <summary>
        /// Accumulated result text: each chosen label or note is added as a new line beginning with
        /// a newline and " * ", e.g. choosing A and then typing B gives "\n * A\n * B".
        /// </summary>
        public string NotasInst { get; set; }
        public string namecate;
        public string idcate;
        public string tipo;
        public Wnotas()
        {
            InitializeComponent();
            tbl = new DataTable();
            sqlaccfb = new SQLClassFB();

            grdbuttons.Children.Clear();
            // Starts empty, so the first appended line begins with the newline.
            NotasInst = "";
        }
        private void LoadItems()
        {
            try
            {
                // Keeps enabled instructions of type 'I' with a non-empty menu name whose target
                // category equals the FAMILIA of article iditem, ordered by ROW_INDEX. The aliases
                // are the column names the button builders read, and subop is always 0.
                tbl = sqlaccfb.LoadTable("" +
                    "Select i.CODIGO BUTTON_ID,i.MENU_NAME LABEL_VALUE,i.IMAGEN,0 subop,i.MAIN_PRICE precio  "  +
                    "From INSTRUCTIONES  i   inner join ARTICULOS a on a.FAMILIA = i.APPLYTO_CATEGORY   " +
                    "WHERE i.MENU_NAME <> '' and i.ENABLE = 1 and   " +
                    "i.tipo = 'I' and a.CODIGO = "+iditem.ToString()+" oRDER BY i.ROW_INDEX");
                // Replaces the caption set in Window_Loaded with the row count. On an exception
                // the caption and tbl keep their previous values.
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
                int col = 0;
                int row = 0;
                // Clears only while rows remain, so pressing forward on the last page leaves that
                // page visible and posibtn unchanged.
                if (posibtn < tbl.Rows.Count) grdbuttons.Children.Clear();
                int i = posibtn;
                // Fills the grid left to right, then top to bottom. The row that no longer fits
                // triggers the break and is not added, so i ends at the first row of the next
                // page.
                for (; i <= tbl.Rows.Count - 1; i++)
                {
                    string ima;
                    Button btn = new Button();
                    // Packs id, label, subop and price separated by commas. btn_Click uses only
                    // the second field, the label.
                    btn.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString() + "," +  tbl.Rows[i]["subop"].ToString()+","+ tbl.Rows[i]["precio"].ToString();
                    StackPanel sp = new StackPanel();
                    Image img = new Image();
                    ima = ParametersClass.pathapp + "\\imgprod\\" + tbl.Rows[i]["IMAGEN"].ToString();
                    // Both a null image name and a file not found under imgprod fall back to the
                    // default menu picture.
                    if (Convert.IsDBNull(tbl.Rows[i]["IMAGEN"]))
                        img.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
                    else
                    {
                        if (System.IO.File.Exists(ima))
                            img.Source = new BitmapImage(new Uri(ima));
                        else
                            img.Source = new BitmapImage(new Uri(ParametersClass.pathapp + "\\imgprod\\ArticuloMenu120.fw.png", UriKind.Absolute));
                    }
                    img.Width = 48;
                    img.VerticalAlignment = VerticalAlignment.Center;

                    // This counter TextBlock must stay the first child of the panel, because
                    // btn_Click reads Children[0].
                    TextBlock tbc = new TextBlock();
                    tbc.TextWrapping = TextWrapping.Wrap;
                    tbc.FontSize = 18;
                    tbc.Text = "0";
                    tbc.Foreground = Brushes.DarkGreen;
                    tbc.FontWeight = FontWeights.Black;
                    tbc.TextAlignment = TextAlignment.Left;
                    tbc.HorizontalAlignment = HorizontalAlignment.Right;
                    TextBlock tb = new TextBlock();
                    tb.TextWrapping = TextWrapping.Wrap;
                    tb.FontSize = 11;
                    tb.Text = tbl.Rows[i]["LABEL_VALUE"].ToString();
                    tb.Foreground = Brushes.Black;
                    tb.TextAlignment = TextAlignment.Left;

                    sp.Children.Add(tbc);
                    sp.Children.Add(img);
                    sp.Children.Add(tb);

                    btn.Margin = new Thickness(2);
                    btn.Style = Resources["ItemButton"] as Style;
                    btn.Cursor = System.Windows.Input.Cursors.Hand;

                    btn.Click += new RoutedEventHandler(btn_Click);
                    btn.Content = sp;
                    Grid.SetIsSharedSizeScope(sp, true);
                    // While col is still inside the column count, the button goes into the current
                    // row.
                    if (col <= grdbuttons.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(btn, col);
                        col++;
                        Grid.SetRow(btn, row);
                    }
                    else
                    {
                        // With 4 columns and 7 rows, rows 0 to 27 of the page are placed and the
                        // 29th reaches the last grid row and breaks, which matches the 28 per page
                        // that btnback_Click assumes.
                        if (row < grdbuttons.RowDefinitions.Count - 1)
                            row++;
                        else
                        {
                            row = 0;
                            break;
                        }
                        col = 0;
                        Grid.SetColumn(btn, col);
                        col++;
                        Grid.SetRow(btn, row);
                    }
                    grdbuttons.Children.Add(btn);
                }
                // posibtn now points past the page just drawn, or equals the row count when all
                // remaining rows fit.
                posibtn = i;
                posiback = i;
            }
            catch(Exception ex)
            {
                MessageBox.Show("ITEMS Categorias: " + ex.Message);
            }
        }
        private void btn_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            DialogEventArgs info = new DialogEventArgs();
            string[] tag = btn.Tag.ToString().Split(new char[] { ',' });

            // Casting to Panel works for both the StackPanel built by forward and the DockPanel
            // built by back.
            Panel sp = (Panel)btn.Content;
            TextBlock tb = (TextBlock)sp.Children[0];
            // Once the counter reaches 1, further clicks are ignored, so each drawn button adds
            // its label at most once.
            if (Convert.ToInt32(tb.Text) == 1) return;
            string qtd = (Convert.ToInt32(tb.Text) + 1).ToString();
            tb.Text = qtd;
            this.NotasInst = this.NotasInst + "\n"  +" * "+ tag[1];
        }

        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            int col = 0;
            int row = 0;
            // Finds the start of the page before the current one, assuming 28 buttons per page.
            // For example, posibtn 56 or 40 gives (55/28-1)*28 or (39/28-1)*28, both 0, while
            // posibtn 28 on the first page gives -28 and the handler returns without redrawing.
            posiback = ((posibtn - 1) / 28 - 1) * 28;
            if (posiback < 0) return;

            grdbuttons.Children.Clear();

            int i = posiback;
            for (; i <= tbl.Rows.Count - 1; i++)
            {
                Button btn = new Button();
                // Buttons rebuilt here use a DockPanel, take pictures from FotosArt by BUTTON_ID
                // and carry no price in the tag. btn_Click needs only the label and the counter as
                // first child.
                btn.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString() + "," + tbl.Rows[i]["subop"].ToString();
                DockPanel dp = new DockPanel();
                Image img = new Image();
                // A null IMAGEN gives the default photo; otherwise a .jpg named after BUTTON_ID is
                // tried before a .png, then the default.
                if (Convert.IsDBNull(tbl.Rows[i]["IMAGEN"]))
                    img.Source = new BitmapImage(new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/fotoprod.png", UriKind.Absolute));
                else if (File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + "FotosArt\\" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".jpg"))
                    img.Source = new BitmapImage(new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".jpg", UriKind.Absolute));
                else if (File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + "FotosArt\\" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".png"))
                    img.Source = new BitmapImage(new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/" + tbl.Rows[i]["BUTTON_ID"].ToString() + ".png", UriKind.Absolute));
                else
                    img.Source = new BitmapImage(new Uri(System.AppDomain.CurrentDomain.BaseDirectory + "/FotosArt/fotoprod.png", UriKind.Absolute));
                img.Width = 40;
                DockPanel.SetDock(img, Dock.Top);
                TextBlock tb = new TextBlock();
                tb.TextWrapping = TextWrapping.Wrap;
                tb.FontSize = 11;
                tb.Foreground = Brushes.Black;
                tb.Text = tbl.Rows[i]["LABEL_VALUE"].ToString();
                tb.TextAlignment = TextAlignment.Left;
                TextBlock tbc = new TextBlock();
                // Counters restart at 0 whenever a page is rebuilt, so a label already added can
                // be added again after paging.
                tbc.Text = "0";
                DockPanel.SetDock(tbc, Dock.Top);
                dp.Children.Add(tbc);
                dp.Children.Add(img);
                dp.Children.Add(tb);

                btn.Margin = new Thickness(2);
                btn.Style = Resources["ItemButton"] as Style;
                btn.Cursor = System.Windows.Input.Cursors.Hand;

                btn.Click += new RoutedEventHandler(btn_Click);
                btn.Content = dp;
                if (col <= grdbuttons.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(btn, col);
                    col++;
                    Grid.SetRow(btn, row);
                }
                else
                {
                    if (row < grdbuttons.RowDefinitions.Count - 1)
                        row++;
                    else
                    {
                        row = 0;
                        break;
                    }
                    col = 0;
                    Grid.SetColumn(btn, col);
                    col++;
                    Grid.SetRow(btn, row);
                }
                grdbuttons.Children.Add(btn);
            }
            // Moves posibtn past the redrawn page, so a later forward or back continues from here.
            posibtn = i;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shown only until LoadItems succeeds and replaces it with the instruction count.
            lblcate.Text = "Añadidos/Extras";
            
                // LoadItems must run first so tbl is filled before the first page is drawn from
                // posibtn 0.
                LoadItems();
                btnforward_Click(sender, e);
            
        }

        private void btncerrar_Click(object sender, RoutedEventArgs e)
        {
            // Closing this way discards every selection by clearing NotasInst.
            NotasInst = "";
            this.Close();
        }

        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed note is added after any instruction labels already chosen.
            if (txtnota.Text != "")
                NotasInst = NotasInst + "\n" + " * " + txtnota.Text.Trim();
            this.Close();
        }
    }
}
