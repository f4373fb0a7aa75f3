/*
 * Fills a combo by letting the user click CantArt of its component articles, building detail rows
 * in tbldetalle as it goes. Window_Loaded adds the combo itself as row 0, loads the combo's
 * articles into tbl and draws the first page of buttons; btnforward_Click and btnback_Click page
 * through tbl into gridofertas. Each click in Button_Click either raises the quantity of an
 * article already picked or adds a new priced row, then redraws the picked list and raises
 * SelArticulo. On the last allowed click, row 0 receives the gap between PrecioCombo and the
 * summed subtotals, and the window closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace DorriTix
{
    public partial class WArticulosCombo : Window
    {
        /// <summary>
        /// Set before the window loads: idcombo selects the articles in LoadItems and tags every
        /// detail row, and descripcombo labels row 0.
        /// </summary>
        public string descripcombo, idcombo;
        /// <summary>
        /// CantArt is the number of clicks the combo takes; PrecioCombo is the total that row 0
        /// balances the detail rows to.
        /// </summary>
        public int CantArt;
        public decimal PrecioCombo;
        decimal PrecioArt;
        /// <summary>
        /// Counts clicks, repeats included; it grows before the limit check, so a click past
        /// CantArt is counted too.
        /// </summary>
        int CantSelArt = 0;
        /// <summary>
        /// Holds one entry per distinct article as "count | code | label"; entry i matches
        /// tbldetalle row i + 1 because row 0 is the combo.
        /// </summary>
        public List<string> ListaArticulos;
        public bool cancelado = false;
        private SQLClassFB sqlaccfb;
        private DataTable tbl;
        /// <summary>
        /// Set to null on cancel, so cancelado must be checked before this table is read.
        /// </summary>
        public DataTable tbldetalle;
        /// <summary>
        /// posibtn is the tbl index of the first button not yet shown, where the next forward page
        /// starts; btnback derives its start from it.
        /// </summary>
        int posibtn, posiback;

        /// <summary>
        /// Raised on every article click with no null check, so a handler must be attached before
        /// the first click.
        /// </summary>
        public event DialogEventHandler SelArticulo;

        public WArticulosCombo()
        {
            InitializeComponent();
            sqlaccfb = new SQLClassFB();
            gridofertas.Children.Clear();
            tbl = new DataTable();
            tbldetalle = new DataTable();
            tbldetalle.Columns.Clear();
            // Qty, Subtotal, Price and PrecioU are decimal, Unidades is int, and HasRespon and
            // NoTax are boolean. The other columns are untyped, so they store strings, and numbers
            // put there come back as text.
            tbldetalle.Columns.Add("ID");
            tbldetalle.Columns.Add("Qty", typeof(decimal));
            tbldetalle.Columns.Add("Unidades", typeof(int));
            tbldetalle.Columns.Add("Unidad");
            tbldetalle.Columns.Add("Descrip");
            tbldetalle.Columns.Add("Subtotal", typeof(decimal));
            tbldetalle.Columns.Add("TipoIva");
            tbldetalle.Columns.Add("Price",typeof (decimal));
            tbldetalle.Columns.Add("PrecioU", typeof(decimal));
            tbldetalle.Columns.Add("Enoferta");
            tbldetalle.Columns.Add("Tipoferta");
            tbldetalle.Columns.Add("Respon");
            tbldetalle.Columns.Add("NameRespon");
            tbldetalle.Columns.Add("HasRespon", Type.GetType("System.Boolean"));
            tbldetalle.Columns.Add("Qtymul");
            tbldetalle.Columns.Add("subopof");

            tbldetalle.Columns.Add("disc");
            tbldetalle.Columns.Add("disreason");
            tbldetalle.Columns.Add("dispercent");
            tbldetalle.Columns.Add("NoTax", Type.GetType("System.Boolean"));
            tbldetalle.Columns.Add("escombo");
            tbldetalle.Columns.Add("articuloscombo");
            tbldetalle.Columns.Add("Elim");
            tbldetalle.Columns.Add("grupocombo");            
            tbldetalle.Columns.Add("oferta");
            ListaArticulos = new List<string>();
            posibtn = 0;
        }

        private static string SqlTexto(string valor)
        {
            return valor.Replace("'", "''");
        }

        private void btnforward_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int contb = 0;
                int contg = 0;
                // The grid is cleared only when items remain, so pressing forward on the last page
                // leaves that page on screen.
                if (posibtn < tbl.Rows.Count)
                {
                    gridofertas.Children.Clear();
                }
                int i;
                for (i = posibtn; i <= tbl.Rows.Count - 1; i++)
                {
                    Button btn = new Button();
                    // The tag stores "code,label" and Button_Click splits it on commas, so a label
                    // containing a comma arrives cut at its first comma.
                    btn.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString();
                    DockPanel dp = new DockPanel();
                    Image image = new Image();
                    DockPanel.SetDock(image, Dock.Top);
                    TextBlock tb = new TextBlock();
                    tb.TextWrapping = TextWrapping.Wrap;
                    tb.FontSize = 11;
                    tb.Text = tbl.Rows[i]["LABEL_VALUE"].ToString();
                    tb.TextAlignment = TextAlignment.Center;
                    dp.Children.Add(image);
                    dp.Children.Add(tb);
                    btn.Margin = new Thickness(2);
                    btn.Style = Resources["ItemButton"] as Style;
                    btn.Cursor = System.Windows.Input.Cursors.Hand;
                    btn.Click += Button_Click;
                    btn.Content = dp;
                    // Buttons fill the grid left to right, row by row. When the last cell is used,
                    // the next item breaks the loop unplaced and starts the next page, so a page
                    // holds columns × rows buttons.
                    if (contb <= gridofertas.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(btn, contb);
                        contb = contb + 1;
                        Grid.SetRow(btn, contg);
                    }
                    else
                    {
                        if (contg < gridofertas.RowDefinitions.Count - 1)
                        {
                            contg = contg + 1;

                        }
                        else
                        {
                            contg = 0;
                            break;
                        }
                        contb = 0;
                        Grid.SetColumn(btn, contb);
                        contb = contb + 1;
                        Grid.SetRow(btn, contg);
                    }
                    gridofertas.Children.Add(btn);
                }

                posibtn = i;
                posiback = i;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Combo " + ex.Message);
            }

        }

        private void btnback_Click(object sender, RoutedEventArgs e)
        {
            int contb = 0;
            int contg = 0;
           
            // Steps back one 24-item page from the page ending before posibtn. Example: after
            // items 24–47, posibtn is 48 and (47 / 24 − 1) × 24 = 0, so the first page is redrawn.
            // On the first page, posibtn 24 gives −24, which returns without changing anything.
            // The result matches forward paging only when the grid's columns times rows equal 24.
            posiback = ((posibtn - 1) / 24 - 1) * 24;
            if (posiback < 0)
            {
               
                return;
            }
            gridofertas.Children.Clear();

            int i;
            for (i = posiback; i <= tbl.Rows.Count - 1; i++)
            {
                Button btn = new Button();
                btn.Tag = tbl.Rows[i]["BUTTON_ID"].ToString() + "," + tbl.Rows[i]["LABEL_VALUE"].ToString();
                DockPanel dp = new DockPanel();
                Image image = new Image();
                DockPanel.SetDock(image, Dock.Top);
                TextBlock tb = new TextBlock();
                tb.TextWrapping = TextWrapping.Wrap;
                tb.FontSize = 11;
                tb.Text = tbl.Rows[i]["LABEL_VALUE"].ToString();
                tb.TextAlignment = TextAlignment.Center;
                dp.Children.Add(image);
                dp.Children.Add(tb);
                btn.Margin = new Thickness(2);
                btn.Style = Resources["ItemButton"] as Style;
                btn.Cursor = System.Windows.Input.Cursors.Hand;
                btn.Click += Button_Click;
                btn.Content = dp;
                if (contb <= gridofertas.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(btn, contb);
                    contb = contb + 1;
                    Grid.SetRow(btn, contg);
                }
                else
                {
                    if (contg < gridofertas.RowDefinitions.Count - 1)
                    {
                        contg = contg + 1;

                    }
                    else
                    {
                        contg = 0;
                        break;
                    }
                    contb = 0;
                    Grid.SetColumn(btn, contb);
                    contb = contb + 1;
                    Grid.SetRow(btn, contg);
                }
                gridofertas.Children.Add(btn);
            }
            // Resetting posibtn to the end of the redrawn page lets forward and back continue from
            // it.
            posibtn = i;
            
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            DialogEventArgs arg = new DialogEventArgs();
            string[] fila = btn.Tag.ToString().Split(',');
            //Preguntamos si es un articulo opcional..
            string sqlsel = "SELECT PM.DESCRIPCION LABEL_VALUE,PO.LABEL_VALUE DESOP, PO.SALE_OP_PRICE, PM.CODIGODEARTICULO BUTTON_ID,PO.OPTION_ID FROM ARTICULOS PM "+
                                    " INNER JOIN ARTICULO_OPCION PO ON PM.CODIGODEARTICULO = PO.BUTTON_ID "+
                                    " WHERE PM.CODIGODEARTICULO='"+SqlTexto(fila[0]) +"'";
            DataTable tblart = sqlaccfb.LoadTable(sqlsel);
            
            string a = string.Empty;
            string[] dat;
            bool swadd = true;
            CantSelArt = CantSelArt + 1;
            if (CantSelArt <= CantArt)
            {                
                for (int i = 0; i <= ListaArticulos.Count - 1; i++)
                {
                    // Entries hold the code with spaces around it, so both sides are trimmed
                    // before comparing.
                    dat = ListaArticulos[i].Split('|');
                    if (dat[1].Trim() == fila[0].Trim())
                    {
                        a = (Convert.ToInt16(dat[0]) + 1).ToString() + " | " + fila[0].Trim() + " | " + fila[1].Trim();                        
                        ListaArticulos[i] = a;
                        // Example: with Price 2.50 and dispercent 0, a second click makes Qty 2,
                        // disc 0.00 and Subtotal 5.00.
                        decimal qty = Convert.ToDecimal(tbldetalle.Rows[i+1]["Qty"]);
                        decimal precio,subtotal;
                        decimal dispercent = Convert.ToDecimal(tbldetalle.Rows[i+1]["dispercent"]);
                        precio = Convert.ToDecimal(tbldetalle.Rows[i + 1]["Price"]);
                        qty = qty + 1;
                        tbldetalle.Rows[i+1]["Qty"] =qty;                        
                        // disc is qty × price × dispercent / 100, and Subtotal is the amount less
                        // that discount, rounded to two places. Rows added in this class have
                        // dispercent 0, so no discount applies to them.
                        tbldetalle.Rows[i + 1]["disc"] = (qty* precio* dispercent /100).ToString("#,#0.00");
                        subtotal = qty * precio - qty * precio * dispercent / 100;
                        tbldetalle.Rows[i+1]["Subtotal"] = Math.Round(subtotal,2).ToString("#,#0.00");
                        swadd = false;
                        break;
                    }
                }
                if (swadd)
                {
                    a = "1" + " | " + fila[0].Trim() + " | " + fila[1].Trim();
                    ListaArticulos.Add(a);

                    // The price comes from TARIFAS for ParametersClass.CodTarifa; the left join
                    // keeps an article with no price there, and a null price becomes 0 below.
                    // Rows[0] is read unchecked, so the code must exist in ARTICULOS.
                    string sqlcmd = "Select t.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.UNIDADDEMEDIDA, a.TIPOPROMOCION,a.ES_COMBO,a.CAN_PROD_COMB From ARTICULOS a " +
                                    " left join TARIFAS t on t.CODIGODEARTICULO=a.CODIGODEARTICULO and TRIM(t.Tarifa)='" + SqlTexto(ParametersClass.CodTarifa.Trim()) + "' " +
                                    " Where a.CODIGODEARTICULO='" + SqlTexto(fila[0].Trim()) + "'";
                    DataTable tbl = sqlaccfb.LoadTable(sqlcmd);
                    DataRow dr = tbldetalle.NewRow();
                    dr["ID"] = fila[0].Trim();
                    dr["Unidad"] = tbl.Rows[0]["UNIDADDEMEDIDA"];
                    dr["Qty"] = 1;
                    string stoper = "";
                    decimal preciounidad = tbl.Rows[0]["SALE_PRICE"] == DBNull.Value ? 0 : Convert.ToDecimal(tbl.Rows[0]["SALE_PRICE"]);
                    dr["PrecioU"] = preciounidad;
                    dr["Descrip"] = tbl.Rows[0]["LABEL_VALUE"].ToString();
                    dr["articuloscombo"] = idcombo;
                    dr["escombo"] = 1;
                    dr["TipoIva"] = tbl.Rows[0]["TIPOIVA"].ToString();
                    dr["Enoferta"] = tbl.Rows[0]["ENOFERTA"].ToString();
                    dr["Price"] = preciounidad.ToString("#,#0.00");
                    dr["Subtotal"] = ( Convert.ToDecimal(dr["Qty"]) *  preciounidad).ToString("#,#0.00");

                    dr["Tipoferta"] = tbl.Rows[0]["TIPOPROMOCION"].ToString();
                    dr["Respon"] = 0;
                    dr["HasRespon"] = false;
                    dr["NoTax"] = false;
                    dr["Elim"] = 0;
                    dr["grupocombo"] = 0;
                    dr["oferta"] = "";
                    dr["Qtymul"] = 1;
                    dr["subopof"] = 0;
                    dr["disc"] = 0;
                    dr["disreason"] = "";
                    dr["dispercent"] = 0;
                    tbldetalle.Rows.Add(dr);
                    tbldetalle.AcceptChanges();
                }
                mostrarArticulos();
                lblresto.Text = "Articulos Seleccionados: " + CantSelArt.ToString();
                // Example: PrecioCombo 10.00 with subtotals 4.00 and 7.50 sums to 11.50 (row 0 is
                // still 0), so row 0 gets −1.50 and all rows total 10.00. When the sum already
                // equals PrecioCombo, row 0 stays 0.00.
                if (CantSelArt == CantArt)
                {
                    decimal TotalArt = Convert.ToDecimal(tbldetalle.Compute("sum(Subtotal)", string.Empty));
                    decimal IVA=0, TOTAL=0;
                    if (PrecioCombo != TotalArt)
                        TOTAL = PrecioCombo - TotalArt;
                    tbldetalle.Rows[0]["Subtotal"] = TOTAL.ToString("#,#0.00");
                    // Row 1 is the first article picked, so the combo takes that article's tax
                    // type.
                    tbldetalle.Rows[0]["TipoIva"] = tbldetalle.Rows[1]["TipoIva"].ToString();
                    tbldetalle.AcceptChanges();
                    Close();
                }
                
            }
            else
            {
                // A click past the limit only closes the window; SelArticulo is still raised for
                // it below.
                Close();
            }
            arg.Text = btn.Tag.ToString();
            SelArticulo(sender, arg);
            arg = null;

        }
        
        /// <summary>
        /// Rebuilds the whole picked list on each call as one bordered text block per entry,
        /// replacing the previous scroll content.
        /// </summary>
        private void mostrarArticulos()
        {
            DockPanel Dkprincipal = new DockPanel();
            DockPanel.SetDock(Dkprincipal, Dock.Top);
            scrarticulos.Content = Dkprincipal;

            for (int i = 0; i <= ListaArticulos.Count - 1; i++)
            {
                DockPanel Dk = new DockPanel();
                DockPanel.SetDock(Dk, Dock.Top);
                TextBlock a = new TextBlock();
                a.Foreground = System.Windows.Media.Brushes.Aquamarine;
                a.TextWrapping = TextWrapping.Wrap;
                a.Text = ListaArticulos[i];
                DockPanel.SetDock(a, Dock.Top);
                Border borde = new Border();
                borde.CornerRadius = new CornerRadius(4);
                borde.Margin = new Thickness(3);
                borde.BorderBrush = System.Windows.Media.Brushes.Azure;
                borde.VerticalAlignment = VerticalAlignment.Top;
                borde.BorderThickness = new Thickness(1);
                DockPanel.SetDock(borde, Dock.Top);
                borde.Child = Dk;

                Dk.Children.Add(a);
                Dkprincipal.Children.Add(borde);

            }
        }
        
        /// <summary>
        /// Aliases code and description to BUTTON_ID and LABEL_VALUE, the names both paging methods
        /// read from tbl.
        /// </summary>
        private void LoadItems()
        {
            string sqlcmd;
            sqlcmd = "Select c.*,a.CodigoDeArticulo BUTTON_ID,a.DESCRIPCION LABEL_VALUE   from COMBO_ARTICULOS c " +
                    " inner join Articulos a on a.CodigoDeArticulo=c.COD_ARTICULO " +
                    " where TRIM(c.CODIGO_COMBO)='" + SqlTexto(idcombo.Trim()) + "'";
            
            tbl = sqlaccfb.LoadTable(sqlcmd);
             

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Row 0 must exist before any click, because Button_Click addresses article rows as i
            // + 1 and writes the balance to row 0. tbl must be loaded before btnforward_Click
            // draws from posibtn 0. PrecioArt splits the combo price evenly, e.g. 12.00 over 3
            // gives 4.00.
            lblcate.Text = descripcombo;
            lblcant.Text = "Cantidad: "+CantArt.ToString();
            lblresto.Text = "Articulos Seleccionados: " + CantSelArt.ToString();
            //calculando el precio unitario por articulo
            if (CantArt != 0)
                PrecioArt = PrecioCombo / CantArt;
            else 
                PrecioArt = 0;

            //adicionando el articulo combo
            DataRow dr = tbldetalle.NewRow();
            dr["ID"] = idcombo;
            dr["Unidad"] =  "UN";                                        
            dr["Qty"] = 1;
            dr["Unidades"] = 1;
            
            dr["PrecioU"] =0;
            dr["Descrip"] = descripcombo;
            dr["articuloscombo"] = idcombo;
            dr["escombo"] = 1;
            dr["TipoIva"] = '1';
            dr["Enoferta"] = 0;
            dr["Price"] = (Decimal)0;
            dr["Subtotal"] = (Decimal)0;
            dr["Tipoferta"] = "";
            dr["Respon"] = 0;
            dr["HasRespon"] = false;
            dr["NoTax"] = false;
            dr["Elim"] = 0;
            dr["grupocombo"] = 0;
            dr["Qtymul"] = 1;
            dr["subopof"] = 0;
            dr["disc"] = 0;
            dr["disreason"] = "";
            dr["dispercent"] = 0;
            tbldetalle.Rows.Add(dr);
            tbldetalle.AcceptChanges();
            LoadItems();
            //Llamando a btnforward
            
            btnforward_Click(sender, e);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The table is emptied and dropped, and cancelado marks the result as cancelled.
            tbldetalle.Rows.Clear();
            tbldetalle = null;
            cancelado = true;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Refuses to close until CantSelArt reaches CantArt, showing the required count in a
            // dialog whose cancel button is hidden.
            if (CantSelArt < CantArt)
            {
                Wdialogmessage w = new Wdialogmessage();
                w.btncancel.Visibility = Visibility.Hidden;
                w.lblmessage.Text = "Debe Seleccionar :" + CantArt.ToString() + " Artículos ";
                w.ShowDialog();
            }
            else Close();
        }
    }
}
