/*
 * Lists one kind of open order (table, delivery or take-away, as the lbltipo headings say) as a
 * grid of clickable tiles on a WPF page, and opens the point-of-sale window for a tile or for a
 * new order. The caller sets tipoOrden before the page loads. pnlmesas_Loaded then sets the
 * heading and calls mostrarOrdenesMesa, which queries the database through the shared cnnfb helper
 * and rebuilds the visual tree. Each tile button carries what its click needs in its Tag.
 * Btn_Click and btnNueva_Click read tipoOrden again to choose the window, redraw the list once it
 * closes, and raise EvActuOrdenes on the paths that create an order or reopen a delivery or
 * take-away order.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorriTix
{
    public partial class POrdenes : System.Windows.Controls.Page
    {
        #region variablesglobales
        /// <summary>
        /// Single database helper created in the constructor and shared by every query on the page;
        /// it is also passed to ArriendoMesa.Pedir and used for Tomar_Mesa, so all reads and writes
        /// here go through this one instance.
        /// </summary>
        SQLClassFB cnnfb;
        #endregion
        private int _tipoOrren;
        /// <summary>
        /// Selects which list the page shows: 1 gives tables, 2 delivery and 3 take-away, matching
        /// the headings set in pnlmesas_Loaded. It must be set before the page loads, because every
        /// redraw and both click handlers read it again; any other value matches no case, so no
        /// tiles are built and btnNueva_Click does nothing.
        /// </summary>
        public int tipoOrden
        {
            get { return this._tipoOrren; }
            set { this._tipoOrren = value; }
        }
        /// <summary>
        /// Raised with no arguments after a POS window closes on the order-creating paths and on
        /// the delivery and take-away reopen path. It is invoked directly, so a handler must be
        /// attached before any of those paths runs.
        /// </summary>
        public event EventManager EvActuOrdenes;
        /// <summary>
        /// Initializes a new instance of the POrdenes class.
        /// </summary>
        public POrdenes()
        {
            // InitializeComponent must run first so the named XAML elements (gridprinci, pnlmesas,
            // tbZonas, pnltitulo and the rest) exist before any handler touches them.
            InitializeComponent();
            cnnfb = new SQLClassFB();
        }
        #region metodosllenar
        /// <summary>
        /// Rebuilds the whole view for the given kind from fresh database reads. Each case empties
        /// the containers it fills before adding to them, so calling it again after a window closes
        /// replaces the tiles instead of stacking them. All three cases lay tiles out on a 5 by 5
        /// grid whose current cell is tracked by the counters i (column) and j (row).
        /// </summary>
        private void mostrarOrdenesMesa(int tipo)
        {
            DataTable dt;
            string path = "";
            // i and j are 1-based column and row counters; they become 0-based grid cells through
            // i - 1 and j - 1 when a button is placed.
            int i = 0;
            int j = 1;
            switch (tipo)
            {
                case 1:
                    #region ordenesMesa
                    // Clearing first is required: after an earlier call pnltitulo and pnlmesas are
                    // still children of gridprinci, and WPF refuses to add an element that already
                    // has a parent.
                    gridprinci.Children.Clear();
                    pnlmesas.Visibility = Visibility.Visible;
                    gridprinci.Children.Add(pnltitulo);
                    Grid.SetColumn(pnltitulo, 0);
                    Grid.SetRow(pnltitulo, 0);
                    gridprinci.Children.Add(pnlmesas);
                    // Old tabs are removed so a redraw does not append a second set of area tabs
                    // after the first.
                    tbZonas.Items.Clear();
                    Grid.SetColumn(pnlmesas, 0);
                    Grid.SetRow(pnlmesas, 1);
                    pnlmesas.Margin = new Thickness(5, 0, 5, 5);
                    DataTable mesas = null;
                    // Folder of the running executable; every image on this page is read from its
                    // img subfolder by an absolute path built from it.
                    path = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    imgtitulo.Source = new BitmapImage(new Uri(path + "\\img\\paramesa64.fw.png"));
                    DataTable paraAreas = cnnfb.LoadTable("Select * from area_mesas  where ENABLED=1 order by AREA_NAME ");
                    // Open table orders are those neither completed nor cancelled with ORDER_TYPE
                    // '2', the type Btn_Click gives a new table order. Only the order number and
                    // the table id (aliased MESA) are read, to match orders to table tiles below.
                    dt = cnnfb.LoadTable(" SELECT c.ORDER_NO,c.TABLE_ID MESA from VENTA_CABECERA c   where c.ORDER_COMPLETED = 0 and c.ORDER_CANCELED = 0  and c.ORDER_TYPE = '2' ");
                    // Iterates the enabled areas by index, one tab each; with no enabled areas
                    // tbZonas ends up empty and no table query runs.
                    for (int z = 0; z <= paraAreas.Rows.Count - 1; z++)
                    {
                        TabItem tb = new TabItem();
                        tb.FontSize = 16;
                        tb.FontWeight = FontWeights.Bold;
                        tb.Header = paraAreas.Rows[z]["AREA_NAME"].ToString();
                        Grid gr = new Grid();

                        gr.Margin = new Thickness(5, 10, 5, 10);



                        // Five equal star columns and five equal star rows split each tab into 25
                        // cells, each a fifth of the width by a fifth of the height. The 15 and 18
                        // weights only count relative to their siblings, and all siblings use the
                        // same weight.
                        for (int q = 1; q <= 5; q++)
                        {
                            ColumnDefinition Fullcolumn = new ColumnDefinition();
                            Fullcolumn.Width = new GridLength(15, GridUnitType.Star);
                            gr.ColumnDefinitions.Add(Fullcolumn);
                        }
                        for (int q = 1; q <= 5; q++)
                        {
                            RowDefinition fullfila = new RowDefinition();
                            fullfila.Height = new GridLength(18, GridUnitType.Star);
                            gr.RowDefinitions.Add(fullfila);
                        }
                        tb.Content = gr;
                        tbZonas.Items.Add(tb);
                        // Counters restart for every area, so each tab fills from its own top-left
                        // cell.
                        i = 1;
                        j = 1;
                        // Tables of this area are queried once per tab, keyed by the area's ID.
                        mesas = cnnfb.LoadTable("Select * from mesas where AREA_ID=" + Convert.ToInt64(paraAreas.Rows[z]["ID"]).ToString());
                        for (int x = 0; x <= mesas.Rows.Count - 1; x++)
                        {
                            // Tile layout: two 50* columns halve the width, and rows of 30*, 40*
                            // and 30* give the image, name and status 30%, 40% and 30% of the
                            // height.
                            Grid mesa = new Grid();
                            ColumnDefinition column = new ColumnDefinition();
                            column.Width = new GridLength(50, GridUnitType.Star);
                            mesa.ColumnDefinitions.Add(column);
                            ColumnDefinition column1 = new ColumnDefinition();
                            column1.Width = new GridLength(50, GridUnitType.Star);
                            mesa.ColumnDefinitions.Add(column1);
                            RowDefinition fila = new RowDefinition();
                            fila.Height = new GridLength(30, GridUnitType.Star);
                            mesa.RowDefinitions.Add(fila);
                            RowDefinition fila1 = new RowDefinition();
                            fila1.Height = new GridLength(40, GridUnitType.Star);
                            mesa.RowDefinitions.Add(fila1);
                            RowDefinition fila2 = new RowDefinition();
                            fila2.Height = new GridLength(30, GridUnitType.Star);
                            mesa.RowDefinitions.Add(fila2);
                            DataRow[] res;
                            // Finds open orders on this table among the rows loaded above; if
                            // several match, only the first one's order number goes into the Tag.
                            res = dt.Select("MESA=" + mesas.Rows[x]["ID"].ToString());
                            Button btn = new Button();
                            // The Tag packs id;description;occupied flag;order number, with 0 as
                            // the order number when no open order matched. Btn_Click splits it on
                            // ';' and reads the parts by position, so this field order must be
                            // kept and a description must not contain ';'. For example, table 7
                            // described as Terraza 2, occupied, with open order 153 gives
                            // '7;Terraza 2;1;153'.
                            if (res.Length != 0)
                                btn.Tag = mesas.Rows[x]["ID"].ToString() + ";" + mesas.Rows[x]["DESCRIPCION"].ToString() + ";" + mesas.Rows[x]["OCUPADA"].ToString() + ";" + res[0]["ORDER_NO"].ToString();
                            else
                                btn.Tag = mesas.Rows[x]["ID"].ToString() + ";" + mesas.Rows[x]["DESCRIPCION"].ToString() + ";" + mesas.Rows[x]["OCUPADA"].ToString() + ";0";


                            btn.MinWidth = 80;
                            btn.Background = Brushes.Black;
                            btn.Margin = new Thickness(2, 2, 2, 2);
                            btn.Cursor = System.Windows.Input.Cursors.Hand;
                            btn.VerticalContentAlignment = VerticalAlignment.Stretch;
                            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                            // Tiles in all three cases share Btn_Click, which tells them apart by
                            // tipoOrden and the Tag rather than by the button.
                            btn.Click += new RoutedEventHandler(this.Btn_Click);
                            Image img = new Image();
                            img.Source = new BitmapImage(new Uri(path + "\\img\\table4.png"));
                            img.Width = 48;
                            img.VerticalAlignment = VerticalAlignment.Top;
                            img.HorizontalAlignment = HorizontalAlignment.Left;
                            Grid.SetColumn(img, 0);
                            Grid.SetRow(img, 0);
                            TextBlock tb1 = new TextBlock();
                            tb1.Foreground = Brushes.White;
                            tb1.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                            tb1.FontSize = 14;
                            tb1.FontStretch = System.Windows.FontStretches.UltraExpanded;
                            tb1.FontStyle = System.Windows.FontStyles.Italic;
                            tb1.FontWeight = FontWeights.UltraBold;
                            tb1.LineHeight = double.NaN;
                            tb1.TextAlignment = System.Windows.TextAlignment.Center;
                            tb1.TextWrapping = System.Windows.TextWrapping.Wrap;
                            tb1.Typography.NumeralStyle = System.Windows.FontNumeralStyle.OldStyle;
                            tb1.Typography.SlashedZero = true;
                            tb1.Text = "Mesa :" + mesas.Rows[x]["DESCRIPCION"].ToString();
                            tb1.HorizontalAlignment = HorizontalAlignment.Center;
                            tb1.VerticalAlignment = VerticalAlignment.Center;
                            TextBlock tb2 = new TextBlock();
                            tb2.Foreground = Brushes.AliceBlue;
                            tb2.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                            tb2.FontSize = 14;
                            // The status shown comes from the table row's OCUPADA column, not from
                            // whether an open order was found. Only the exact text '1' shows
                            // Ocupada; anything else, including an empty or null value, shows
                            // Libre.
                            if (mesas.Rows[x]["OCUPADA"].ToString() == "1")
                            {
                                tb2.Foreground = Brushes.DarkOrange;
                                tb2.Text = "Ocupada";
                            }
                            else
                            {
                                tb2.Foreground = Brushes.DeepSkyBlue;
                                tb2.Text = "Libre";
                            }
                            Grid.SetColumn(tb1, 0);
                            Grid.SetRow(tb1, 1);
                            Grid.SetColumnSpan(tb1, 2);
                            Grid.SetColumn(tb2, 0);
                            Grid.SetRow(tb2, 3);
                            Grid.SetColumnSpan(tb2, 2);
                            mesa.Children.Add(img);
                            mesa.Children.Add(tb1);
                            mesa.Children.Add(tb2);
                            btn.Content = mesa;
                            Grid.SetColumn(btn, i - 1);
                            Grid.SetRow(btn, j - 1);
                            gr.Children.Add(btn);
                            // Advance after placing: i runs 1 to 5 across a row, then resets to 1
                            // while j moves down a row. Once j has reached 5 it wraps back to 1,
                            // so the 26th tile is given the same cell as the first.
                            if (i < 5)
                                i = i + 1;
                            else
                            {
                                i = 1;
                                if (j < 5)
                                    j = j + 1;
                                else
                                    j = 1;
                            }
                        }
                    }
                    #endregion
                    break;
                case 2:
                    // The delivery case reads the executable folder first because both its title
                    // image and its tile images are loaded from it.
                    path = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

                    #region deliverys
                    // Area tabs are only used for tables, so they are hidden here, and pnlmesas is
                    // emptied so the previous grid is dropped before the new one is added.
                    tbZonas.Visibility = Visibility.Collapsed;
                    gridprinci.Children.Clear();

                    pnlmesas.Children.Clear();
                    pnltitulo.Visibility = Visibility.Visible;
                    pnlmesas.Visibility = Visibility.Visible;
                    gridprinci.Children.Add(pnltitulo);
                    Grid.SetColumn(pnltitulo, 0);
                    Grid.SetRow(pnltitulo, 0);
                    imgtitulo.Source = new BitmapImage(new Uri(path + "\\img\\delivery64_2.fw.png"));

                    gridprinci.Children.Add(pnlmesas);
                    Grid.SetColumn(pnlmesas, 0);
                    Grid.SetRow(pnlmesas, 1);
                    pnlmesas.Margin = new Thickness(5, 0, 5, 5);
                    //Orden No., Total , Nombre----
                    dt = cnnfb.LoadTable(" SELECT c.ORDER_NO,c.TOTAL, cl.NOMBRE  from VENTA_CABECERA c  INNER JOIN CLIENTESC cl on cl.CODIGODECLIENTE = c.CUSTOMER_ID  where c.ORDER_COMPLETED = 0 and c.ORDER_CANCELED = 0   and c.ORDER_TYPE = '3' order by c.ORDER_NO");
                    // The query just above keeps open orders of type '3', the value btnNueva_Click
                    // gives new delivery orders, joined to CLIENTESC for the customer name. The
                    // inner join leaves out any order whose CUSTOMER_ID has no matching client,
                    // and rows come sorted by order number, so tiles fill in that order.
                    Grid grd = new Grid();
                    grd.Margin = new Thickness(5, 10, 5, 10);
                    // Create Columns
                    for (int q = 1; q <= 5; q++)
                    {
                        ColumnDefinition Fullcolumn = new ColumnDefinition();
                        Fullcolumn.Width = new GridLength(15, GridUnitType.Star);
                        grd.ColumnDefinitions.Add(Fullcolumn);
                    }
                    // Create rows
                    for (int q = 1; q <= 5; q++)
                    {
                        RowDefinition fullfila = new RowDefinition();
                        fullfila.Height = new GridLength(18, GridUnitType.Star);
                        grd.RowDefinitions.Add(fullfila);
                    }
                    // The grid goes straight into pnlmesas; this case uses no tabs.
                    pnlmesas.Children.Add(grd);
                    i = 1;
                    j = 1;
                    // One tile per open delivery order; with no rows the empty 5 by 5 grid is
                    // still added and the panel shows blank.
                    for (int x = 0; x <= dt.Rows.Count - 1; x++)
                    {
                        Grid panitem = new Grid();
                        ColumnDefinition column = new ColumnDefinition();
                        column.Width = new GridLength(50, GridUnitType.Star);
                        panitem.ColumnDefinitions.Add(column);
                        ColumnDefinition column1 = new ColumnDefinition();
                        column1.Width = new GridLength(50, GridUnitType.Star);
                        panitem.ColumnDefinitions.Add(column1);
                        RowDefinition fila = new RowDefinition();
                        fila.Height = new GridLength(30, GridUnitType.Star);
                        panitem.RowDefinitions.Add(fila);
                        RowDefinition fila1 = new RowDefinition();
                        fila1.Height = new GridLength(40, GridUnitType.Star);
                        panitem.RowDefinitions.Add(fila1);
                        RowDefinition fila2 = new RowDefinition();
                        fila2.Height = new GridLength(30, GridUnitType.Star);
                        panitem.RowDefinitions.Add(fila2);
                        Button btn = new Button();
                        // Only the order number is stored, so element 0 of the split in Btn_Click
                        // is the whole Tag.
                        btn.Tag = dt.Rows[x]["ORDER_NO"].ToString();
                        btn.MinWidth = 80;
                        btn.Background = Brushes.CadetBlue;
                        btn.Margin = new Thickness(2, 2, 2, 2);
                        btn.Cursor = System.Windows.Input.Cursors.Hand;
                        btn.VerticalContentAlignment = VerticalAlignment.Stretch;
                        btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                        btn.Click += new RoutedEventHandler(this.Btn_Click);
                        Image img = new Image();
                        img.Source = new BitmapImage(new Uri(path + "\\img\\delivery64.fw.png"));
                        img.Width = 48;
                        img.VerticalAlignment = VerticalAlignment.Top;
                        img.HorizontalAlignment = HorizontalAlignment.Left;
                        Grid.SetColumn(img, 0);
                        Grid.SetRow(img, 0);
                        TextBlock tb = new TextBlock();
                        tb.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                        tb.FontSize = 14;
                        tb.FontStretch = System.Windows.FontStretches.UltraExpanded;
                        tb.FontStyle = System.Windows.FontStyles.Italic;
                        tb.FontWeight = FontWeights.UltraBold;
                        tb.Foreground = Brushes.AliceBlue;
                        tb.LineHeight = double.NaN;
                        tb.TextAlignment = System.Windows.TextAlignment.Center;
                        tb.TextWrapping = System.Windows.TextWrapping.Wrap;
                        tb.Typography.NumeralStyle = System.Windows.FontNumeralStyle.OldStyle;
                        tb.Typography.SlashedZero = true;
                        tb.Text = dt.Rows[x]["ORDER_NO"].ToString();
                        tb.HorizontalAlignment = HorizontalAlignment.Center;
                        tb.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetColumn(tb, 1);
                        Grid.SetRow(tb, 0);

                        TextBlock tb1 = new TextBlock();
                        tb1.Foreground = Brushes.White;
                        tb1.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                        tb1.FontSize = 12;
                        tb1.FontStretch = System.Windows.FontStretches.UltraExpanded;
                        tb1.FontStyle = System.Windows.FontStyles.Italic;
                        tb1.FontWeight = FontWeights.UltraBold;
                        tb1.LineHeight = double.NaN;
                        tb1.TextAlignment = System.Windows.TextAlignment.Center;
                        tb1.TextWrapping = System.Windows.TextWrapping.Wrap;
                        tb1.Typography.NumeralStyle = System.Windows.FontNumeralStyle.OldStyle;
                        tb1.Typography.SlashedZero = true;
                        tb1.Text = dt.Rows[x]["NOMBRE"].ToString();
                        tb1.HorizontalAlignment = HorizontalAlignment.Center;
                        tb1.VerticalAlignment = VerticalAlignment.Center;
                        TextBlock tb2 = new TextBlock();
                        tb2.Foreground = Brushes.AliceBlue;
                        tb2.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                        tb2.FontSize = 12;
                        tb2.FontWeight = FontWeights.Bold;
                        // TOTAL is shown with at least one integer digit and exactly two decimals
                        // in the current culture: 12.5 becomes Total:12.50 and 0.456 becomes
                        // Total:0.46. A null TOTAL makes Convert.ToDecimal throw.
                        tb2.Text = "Total:" + Convert.ToDecimal(dt.Rows[x]["TOTAL"]).ToString("#0.00");
                        Grid.SetColumn(tb1, 0);
                        Grid.SetRow(tb1, 1);
                        Grid.SetColumnSpan(tb1, 2);
                        Grid.SetColumn(tb2, 0);
                        Grid.SetRow(tb2, 3);
                        Grid.SetColumnSpan(tb2, 2);
                        Grid.SetColumnSpan(tb, 2);
                        panitem.Children.Add(img);
                        panitem.Children.Add(tb);
                        panitem.Children.Add(tb1);
                        panitem.Children.Add(tb2);
                        btn.Content = panitem;
                        Grid.SetColumn(btn, i - 1);
                        Grid.SetRow(btn, j - 1);
                        grd.Children.Add(btn);
                        // Same wrap-around as the table tiles: five per row, five rows, then back
                        // to the first cell.
                        if (i < 5)
                            i = i + 1;
                        else
                        {
                            i = 1;
                            if (j < 5)
                                j = j + 1;
                            else
                                j = 1;
                        }

                    }
                    #endregion
                    break;
                case 3:
                    // Take-away uses the delivery layout, but its query reads the customer name
                    // straight from CUSTOMER_NAME on the order, with no join, so orders without a
                    // client record are still listed. Its ORDER_TYPE '9' is the value
                    // btnNueva_Click gives new take-away orders.
                    tbZonas.Visibility = Visibility.Collapsed;
                    gridprinci.Children.Clear();

                    pnlmesas.Children.Clear();
                    pnltitulo.Visibility = Visibility.Visible;
                    pnlmesas.Visibility = Visibility.Visible;
                    gridprinci.Children.Add(pnltitulo);
                    Grid.SetColumn(pnltitulo, 0);
                    Grid.SetRow(pnltitulo, 0);
                    gridprinci.Children.Add(pnlmesas);
                    Grid.SetColumn(pnlmesas, 0);
                    Grid.SetRow(pnlmesas, 1);
                    pnlmesas.Margin = new Thickness(5, 0, 5, 5);
                    path = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
                    imgtitulo.Source = new BitmapImage(new Uri(path + "\\img\\parallevar64.fw.png"));
                    dt = cnnfb.LoadTable(" SELECT c.ORDER_NO,c.TOTAL, c.CUSTOMER_NAME NOMBRE from VENTA_CABECERA c   where c.ORDER_COMPLETED = 0 and c.ORDER_CANCELED = 0  and c.ORDER_TYPE = '9' ");
                    i = 1;
                    j = 1;
                    Grid grder = new Grid();
                    grder.Margin = new Thickness(5, 10, 5, 10);
                    // Create Columns
                    for (int q = 1; q <= 5; q++)
                    {
                        ColumnDefinition Fullcolumn = new ColumnDefinition();
                        Fullcolumn.Width = new GridLength(15, GridUnitType.Star);
                        grder.ColumnDefinitions.Add(Fullcolumn);
                    }
                    // Create rows
                    for (int q = 1; q <= 5; q++)
                    {
                        RowDefinition fullfila = new RowDefinition();
                        fullfila.Height = new GridLength(18, GridUnitType.Star);
                        grder.RowDefinitions.Add(fullfila);
                    }
                    pnlmesas.Children.Add(grder);
                    // Tiles are added in the order the query returns rows, as this query has no
                    // ORDER BY.
                    for (int x = 0; x <= dt.Rows.Count - 1; x++)
                    {
                        Grid panitem = new Grid();
                        ColumnDefinition column = new ColumnDefinition();
                        column.Width = new GridLength(50, GridUnitType.Star);
                        panitem.ColumnDefinitions.Add(column);
                        ColumnDefinition column1 = new ColumnDefinition();
                        column1.Width = new GridLength(50, GridUnitType.Star);
                        panitem.ColumnDefinitions.Add(column1);
                        RowDefinition fila = new RowDefinition();
                        fila.Height = new GridLength(30, GridUnitType.Star);
                        panitem.RowDefinitions.Add(fila);
                        RowDefinition fila1 = new RowDefinition();
                        fila1.Height = new GridLength(40, GridUnitType.Star);
                        panitem.RowDefinitions.Add(fila1);
                        RowDefinition fila2 = new RowDefinition();
                        fila2.Height = new GridLength(30, GridUnitType.Star);
                        panitem.RowDefinitions.Add(fila2);
                        Button btn = new Button();
                        btn.Tag = dt.Rows[x]["ORDER_NO"].ToString();
                        btn.MinWidth = 80;
                        btn.Background = Brushes.CadetBlue;
                        btn.Margin = new Thickness(2, 2, 2, 2);
                        btn.Cursor = System.Windows.Input.Cursors.Hand;
                        btn.VerticalContentAlignment = VerticalAlignment.Stretch;
                        btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                        btn.Click += new RoutedEventHandler(this.Btn_Click);
                        Image img = new Image();
                        img.Source = new BitmapImage(new Uri(path + "\\img\\llevar64.fw.png"));
                        img.Width = 40;
                        img.VerticalAlignment = VerticalAlignment.Top;
                        img.HorizontalAlignment = HorizontalAlignment.Left;
                        Grid.SetColumn(img, 0);
                        Grid.SetRow(img, 0);
                        TextBlock tb = new TextBlock();
                        tb.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                        tb.FontSize = 14;
                        tb.FontStretch = System.Windows.FontStretches.UltraExpanded;
                        tb.FontStyle = System.Windows.FontStyles.Italic;
                        tb.FontWeight = FontWeights.UltraBold;
                        tb.Foreground = Brushes.AliceBlue;
                        tb.LineHeight = double.NaN;
                        tb.TextAlignment = System.Windows.TextAlignment.Center;
                        tb.TextWrapping = System.Windows.TextWrapping.Wrap;
                        tb.Typography.NumeralStyle = System.Windows.FontNumeralStyle.OldStyle;
                        tb.Typography.SlashedZero = true;
                        tb.Text = dt.Rows[x]["ORDER_NO"].ToString();
                        tb.HorizontalAlignment = HorizontalAlignment.Center;
                        tb.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetColumn(tb, 1);
                        Grid.SetRow(tb, 0);
                        TextBlock tb1 = new TextBlock();
                        tb1.Foreground = Brushes.White;
                        tb1.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                        tb1.FontSize = 14;
                        tb1.FontStretch = System.Windows.FontStretches.UltraExpanded;
                        tb1.FontStyle = System.Windows.FontStyles.Italic;
                        tb1.FontWeight = FontWeights.UltraBold;
                        tb1.LineHeight = double.NaN;
                        tb1.TextAlignment = System.Windows.TextAlignment.Center;
                        tb1.TextWrapping = System.Windows.TextWrapping.Wrap;
                        tb1.Typography.NumeralStyle = System.Windows.FontNumeralStyle.OldStyle;
                        tb1.Typography.SlashedZero = true;
                        tb1.Text = dt.Rows[x]["NOMBRE"].ToString();
                        tb1.HorizontalAlignment = HorizontalAlignment.Center;
                        tb1.VerticalAlignment = VerticalAlignment.Center;
                        TextBlock tb2 = new TextBlock();
                        tb2.Foreground = Brushes.AliceBlue;
                        tb2.FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
                        tb2.FontSize = 12;
                        tb2.FontWeight = FontWeights.Bold;
                        tb2.Text = "Total:" + Convert.ToDecimal(dt.Rows[x]["TOTAL"]).ToString("#0.00");
                        Grid.SetColumn(tb1, 0);
                        Grid.SetRow(tb1, 1);
                        Grid.SetColumnSpan(tb1, 2);
                        Grid.SetColumn(tb2, 0);
                        Grid.SetRow(tb2, 3);
                        Grid.SetColumnSpan(tb2, 2);
                        Grid.SetColumnSpan(tb, 2);
                        panitem.Children.Add(img);
                        panitem.Children.Add(tb);
                        panitem.Children.Add(tb1);
                        panitem.Children.Add(tb2);
                        btn.Content = panitem;
                        Grid.SetColumn(btn, i - 1);
                        Grid.SetRow(btn, j - 1);
                        grder.Children.Add(btn);
                        if (i < 5)
                            i = i + 1;
                        else
                        {
                            i = 1;
                            if (j < 5)
                                j = j + 1;
                            else
                                j = 1;
                        }

                    }
                    break;
            }
        }
        #endregion
        /// <summary>
        /// Opens the POS window for the clicked tile and redraws once it closes. For tables it
        /// first asks ArriendoMesa.Pedir for the table, then either reopens the open order or
        /// starts a new one. For delivery and take-away it reopens the order in the Tag. Any
        /// exception ends in a warning box rather than leaving the handler, including a failed
        /// number conversion or a window lacking a member set through dynamic.
        /// </summary>
        private void Btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The branch follows the page's kind, not anything stored on the button.
                int tipoorden = tipoOrden;
                switch (tipoorden)
                {
                    case 1:

                        Button btn = sender as System.Windows.Controls.Button;
                        // Tag fields by position: 0 table id, 1 description, 2 occupied flag, 3
                        // open order number (0 when none).
                        string[] arrstring = btn.Tag.ToString().Split(';');
                        // Convert.ToInt16 throws for ids above 32767 or for non-numeric text; the
                        // catch below turns either into the warning box.
                        int mesaoid = Convert.ToInt16(arrstring[0]);
                        // The using block disposes the object from Pedir on every exit, including
                        // the early returns and exceptions. Dispose runs only after ShowDialog has
                        // returned, because each POS window is shown inside the block.
                        using (var arrendandoMesa = ArriendoMesa.Pedir(this.cnnfb, mesaoid))
                        {
                            // When the table is not obtained, the dialog shows the text
                            // Candado.Explicacion builds from the table description, and the view
                            // is redrawn to show current state. No POS window opens and
                            // EvActuOrdenes is not raised.
                            if (!arrendandoMesa.Conseguido)
                            {
                                Wdialogmessage dialog = new Wdialogmessage();
                                dialog.lblmessage.Text = arrendandoMesa.Candado.Explicacion(arrstring[1]);
                                dialog.btncancel.Visibility = System.Windows.Visibility.Collapsed;
                                dialog.ShowDialog();
                                this.mostrarOrdenesMesa(this.tipoOrden);
                                return;
                            }
                            // The occupied flag picks the branch: '1' reopens the existing order
                            // with OpSave 2 and the order number from field 3, with paneladm01
                            // hidden in that window, then redraws and returns without raising
                            // EvActuOrdenes.
                            if (arrstring[2] == "1")
                            {
                                dynamic wn;
                                // dynamic lets one block drive either window type. Every member
                                // set below is bound at run time, so WinPOS and WinPOSNuevo both
                                // need each one, or a RuntimeBinderException is thrown and caught
                                // below.
                                if (!ParametersClass.UsarWinPOSNuevo) wn = new WinPOS(); else wn = new WinPOSNuevo();
                                wn.OpSave = 2;
                                wn.paneladm01.Visibility = Visibility.Hidden;
                                wn.ID = Convert.ToInt32(arrstring[3].Trim());
                                wn.ShowDialog();
                                this.mostrarOrdenesMesa(this.tipoOrden);
                                return;
                            }
                            else
                            {
                                // Free table: Tomar_Mesa runs before the window opens. The new
                                // order then gets ordertype 2, the type the table query filters
                                // on, plus the table id, the current user and the anonymous
                                // defaults CUSTID 0, CustPhone '000', Acredito 0 and
                                // DeliveryCharge 0.
                                this.cnnfb.Tomar_Mesa(mesaoid);
                                dynamic wn;
                                if (!ParametersClass.UsarWinPOSNuevo) wn = new WinPOS(); else wn = new WinPOSNuevo();
                                wn.ResponID = ParametersClass.UserID;
                                wn.TABLEID = mesaoid;
                                wn.ordertype = 2;
                                wn.txtemplado.Text = "Vendedor:" + ParametersClass.UserName;


                                wn.Acredito = 0;
                                wn.CustPhone = "000";
                                wn.lblcustomer.Text = "Cliente:ANONIMO";
                                wn.CustName = "ANONIMO";
                                wn.CUSTID = 0;
                                wn.DeliveryCharge = 0;
                                // OpSave 1 starts a new order, as opposed to the OpSave 2 with an
                                // ID used to reopen one.
                                wn.OpSave = 1;
                                wn.ShowDialog();
                                this.tbZonas.Items.Clear();

                                this.mostrarOrdenesMesa(this.tipoOrden);
                                // Of the table paths, only this one raises EvActuOrdenes; the
                                // refused and reopen branches above return without it.
                                this.EvActuOrdenes();
                            }
                        }
                        break;
                    // Delivery and take-away tiles share one path: the whole Tag is the order
                    // number, opened with OpSave 2. Unlike the table reopen branch, EvActuOrdenes
                    // is raised after the window closes.
                    case 2:
                    case 3:
                        Button btndel = sender as System.Windows.Controls.Button;
                        string[] arrstring1 = btndel.Tag.ToString().Split(';');
                        dynamic wn1;
                        if (!ParametersClass.UsarWinPOSNuevo) wn1 = new WinPOS(); else wn1 = new WinPOSNuevo();
                        wn1.OpSave = 2;
                        wn1.paneladm01.Visibility = Visibility.Hidden;
                        wn1.ID = Convert.ToInt32(arrstring1[0].Trim());
                        wn1.ShowDialog();
                        this.mostrarOrdenesMesa(this.tipoOrden);
                        this.EvActuOrdenes();
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error:" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds the first view once pnlmesas has loaded, by which time tipoOrden must already
        /// hold 1, 2 or 3. pnlmesas is hidden first, and mostrarOrdenesMesa makes it visible again.
        /// With any other value it stays hidden and gridprinci stays empty.
        /// </summary>
        private void pnlmesas_Loaded(object sender, RoutedEventArgs e)
        {
            pnlmesas.Visibility = Visibility.Collapsed;
            gridprinci.Children.Clear();

            switch (tipoOrden)
            {
                case 1:
                    lbltipo.Text = "Para la MESA";
                    gridprinci.Children.Add(pnltitulo);
                    // For tables the new-order button is hidden, and btnNueva_Click has no branch
                    // for 1 either; a new table order starts from a free table's tile in
                    // Btn_Click.
                    btnNueva.Visibility = Visibility.Collapsed;
                    Grid.SetRow(pnltitulo, 0);
                    //Carga de Mesas

                    mostrarOrdenesMesa(tipoOrden);
                    break;
                case 2:
                    lbltipo.Text = "DELIVERY";
                    gridprinci.Children.Add(pnltitulo);
                    Grid.SetRow(pnltitulo, 0);

                    mostrarOrdenesMesa(tipoOrden);
                    break;
                case 3:
                    lbltipo.Text = "PARA LLEVAR";
                    gridprinci.Children.Add(pnltitulo);
                    Grid.SetRow(pnltitulo, 0);

                    mostrarOrdenesMesa(tipoOrden);
                    break;
            }
        }

        /// <summary>
        /// Starts a new order of the page's kind with OpSave 1, then redraws the list and raises
        /// EvActuOrdenes once the POS window closes. For tipoOrden 1 or any value other than 2 and
        /// 3 it does nothing.
        /// </summary>
        private void btnNueva_Click(object sender, RoutedEventArgs e)
        {
            int custid = 0;
            string CustAddress = "";
            switch (tipoOrden)
            {
                case 2:
                    WListaClientes wlis = new WListaClientes();
                    wlis.swselec = true;
                    wlis.ShowDialog();
                    // Delivery needs a customer. codcli 0 after the list window closes means none
                    // was chosen, and the method returns without opening the POS window or raising
                    // the event.
                    if (wlis.codcli != 0)
                    {
                        custid = wlis.codcli;
                        // nomcli is used both as CustName and in the customer label.
                        CustAddress = wlis.nomcli;
                    }
                    else
                        return;
                    dynamic wn2;
                    if (!ParametersClass.UsarWinPOSNuevo) wn2 = new WinPOS(); else wn2 = new WinPOSNuevo();
                    wn2.ResponID = ParametersClass.UserID;
                    wn2.TABLEID = 0;
                    wn2.CUSTID = custid;
                    wn2.CustName = CustAddress;
                    // ordertype 3 is the value the delivery query filters on, so an order saved
                    // this way matches that query on redraw. TABLEID 0 leaves it without a table.
                    wn2.ordertype = 3;
                    wn2.lblcustomer.Text = "Cliente :" + CustAddress;
                    wn2.txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
                    wn2.Acredito = 0;
                    wn2.CustPhone = "000";
                    wn2.DeliveryCharge = 0;
                    wn2.OpSave = 1;
                    wn2.ShowDialog();
                    this.mostrarOrdenesMesa(this.tipoOrden);
                    this.EvActuOrdenes();
                    break;
                case 3:
                    // Take-away uses the anonymous customer and ordertype 9, the value its list
                    // query filters on. Unlike the other two new-order paths, TABLEID is not set
                    // here.
                    dynamic wn4;
                    if (!ParametersClass.UsarWinPOSNuevo) wn4 = new WinPOS(); else wn4 = new WinPOSNuevo();
                    wn4.ResponID = ParametersClass.UserID;
                    wn4.CUSTID = 0;
                    wn4.ordertype = 9;
                    wn4.txtemplado.Text = "Vendedor:" + ParametersClass.UserName;
                    wn4.Acredito = 0;
                    wn4.CustPhone = "000";
                    wn4.lblcustomer.Text = "Cliente:ANONIMO";
                    wn4.CustName = "ANONIMO";
                    wn4.DeliveryCharge = 0;
                    wn4.OpSave = 1;
                    wn4.ShowDialog();
                    this.mostrarOrdenesMesa(this.tipoOrden);
                    this.EvActuOrdenes();
                    break;
            }
        }
    }
}
