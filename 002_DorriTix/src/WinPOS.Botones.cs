/*
 * Handles the button, grid and keyboard events of the point-of-sale window for the current sale,
 * whose lines live in the DataTable tblDetail shown by grdDetail. Most editing handlers first
 * check that the sale can still be changed: btnFinish is enabled, a row is selected, and the row
 * is not eliminated, paid or a menu detail. They then open a modal dialog, write its result back
 * into tblDetail and call CalTotal so the totals match the rows. Other handlers do the following:
 * load a saved order by number, print a ticket or a label through FastReport, send raw bytes to
 * the receipt printer, purge its queue, and open or close the scale's serial port. Window fields
 * such as ID, swPesoLeido, swGuardar, filaPeso and swrecargoFrio carry state between these
 * handlers.
 */
using DorriTix.Properties;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WinPOS.xaml
    /// </summary>
    public partial class WinPOS : Window
    {
        /// <summary>
        /// Adds one "SERVICE BAR FEE" line worth ServiceFeeBar percent of the other lines. For
        /// example, lines totalling 50.00 with a fee of 10 give a line with Price 5 and Subtotal
        /// "5.00".
        /// </summary>
        private void btnbarfee_Click(object sender, RoutedEventArgs e)
        {
            // With no lines there is nothing to charge on, and with a zero percentage the fee line
            // would be worth nothing, so both cases leave the sale unchanged.
            if (tblDetail.Rows.Count == 0)
            {
                return;
            }
            if (ParametersClass.ServiceFeeBar == 0)
            {
                return;
            }

            //Verificar si ya se agrego
            for (int f = 0; f <= tblDetail.Rows.Count - 1; f++)
            {
                // The fee is found by its fixed description, so pressing the button twice never
                // adds a second fee line.
                if (tblDetail.Rows[f]["Descrip"].ToString().Trim() == "SERVICE BAR FEE")
                {
                     return;
                }
            }

            decimal tot = 0;
            for (int f = 0; f <= tblDetail.Rows.Count - 1; f++)
            {
                // Rows whose Subtotal is the marker "MD" are menu detail rows without a price of
                // their own, so they are left out of the base amount.
                if (tblDetail.Rows[f]["Subtotal"].ToString() == "MD") continue;
                tot = tot + Convert.ToDecimal(tblDetail.Rows[f]["Subtotal"]);
            }
            DataRow dr = tblDetail.NewRow();
            dr["ID"] = 0;
            dr["Qty"] = 1;
            dr["Descrip"] = "SERVICE BAR FEE";
            // Subtotal is stored as formatted text while Price keeps the raw decimal, the same
            // split the other line-adding handlers use.
            dr["Subtotal"] = (tot * ParametersClass.ServiceFeeBar / 100).ToString("#,#0.00");
            dr["Price"] = tot * ParametersClass.ServiceFeeBar / 100;
            dr["Enoferta"] = 0;
            dr["Tipoferta"] = "NN";
            dr["Respon"] = 0;
            dr["HasRespon"] = false;
            dr["NoTax"] = false;
            dr["Qtymul"] = 1;
            dr["subopof"] = 0;
            dr["disc"] = 0;
            dr["disreason"] = string.Empty;
            dr["dispercent"] = 0;
            dr["TipoIva"] = IvaMenu.ParaLaRejilla(IvaMenu.TipoPorDefecto);
            // nroitem is the 1-based position the new row will take, read before the row is added.
            dr["nroitem"] = tblDetail.Rows.Count + 1;
            dr["Elim"] = 0;
            dr["grupocombo"] = 0;
            dr["esmenu"] = "NO";
            dr["RecFrio"] = 0;
            tblDetail.Rows.Add(dr);
            CalTotal();
        }

        /// <summary>
        /// Lets the cashier change the selected line, which takes one of two paths. For a menu
        /// header row it reopens the menu selector with the menu's current items. For any other row
        /// it opens Wedititem to change description, quantity and price, and then reprices offer
        /// items.
        /// </summary>
        private void btnedititem_Click(object sender, RoutedEventArgs e)
        {
            decimal itemqty = 0;
            string itemdescription = "";
            int Pos_New = 0;

            // A disabled btnFinish means the sale can no longer be edited.
            if (!btnFinish.IsEnabled)
                return;

            if (grdDetail.SelectedIndex < 0)
                return;

            if (tblDetail == null)
                return;

            if (tblDetail.Rows.Count == 0)
                return;

            // Rows flagged Elim = 1 have been removed from the order and cannot be edited.
            if (Convert.ToInt16(tblDetail.Rows[grdDetail.SelectedIndex]["Elim"]) == 1)
                return;

            // A row in a combo group can only be edited from its menu header (esmenu "SI"); the
            // detail rows of the group are rejected here.
            if(Convert.ToInt32(tblDetail.Rows[grdDetail.SelectedIndex]["grupocombo"])!=0)
            {
                if (tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "NO")
                    return;
            }
                


            // Rows marked pagado "SI" are already charged and stay as they are.
            string itempagado = tblDetail.Rows[grdDetail.SelectedIndex]["pagado"].ToString();

            if (itempagado == "SI")
                return; //el item no se puede editar porque ya se cobro


            try
            {
                // tblMenus is rebuilt from scratch for each edit so the selector never sees items
                // left over from an earlier menu.
                tblMenus.Rows.Clear();
                if (Convert.ToInt32(tblDetail.Rows[grdDetail.SelectedIndex]["grupocombo"]) != 0 && tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "SI")
                {
                    //Es un menu y hay que detallar los pedidos
                    string _codigogrupo = tblDetail.Rows[grdDetail.SelectedIndex]["grupocombo"].ToString();
                    // The menu's detail rows share the header's grupocombo and carry "MD" in
                    // Subtotal.
                    DataRow[] dr = tblDetail.Select("grupocombo=" + _codigogrupo + " and Subtotal='MD' ");//Este tiene los detalles del menu

                    // A copy of the detail rows is kept in tblMenuAntes before anything is
                    // changed.
                    tblMenuAntes = dr.CopyToDataTable(); //guardamos el menu original en un temporal por si no hay cambios
                    for (Int32 i = 0; i <= dr.Length - 1; i++)
                    {
                        DataRow newRowMenu = tblMenus.NewRow();
                        newRowMenu["nrofila"] = grdDetail.SelectedIndex;
                        // idmenu is taken from the first detail row for every entry, so all
                        // entries point to the same menu.
                        newRowMenu["idmenu"] = dr[0]["ID"];
                        newRowMenu["idgrupo"] = dr[i]["grupomenu"];
                        newRowMenu["iditem"] = dr[i]["ID"];
                        newRowMenu["subopde"] = dr[i]["subopof"];
                        newRowMenu["descrip"] = dr[i]["Descrip"];
                        newRowMenu["cant"] = dr[i]["Qty"];
                        tblMenus.Rows.Add(newRowMenu);
                    }
                    // In the same group the row whose Subtotal is not "MD" is the priced header;
                    // dr[0] is that header from here on.
                    dr = tblDetail.Select("grupocombo=" + _codigogrupo + " and Subtotal<>'MD' ");
                    WSelecMenu SelecMenu = new WSelecMenu();
                    SelecMenu.IdMenu = Convert.ToInt32(dr[0]["ID"]);
                    SelecMenu.nombre = dr[0]["Descrip"].ToString();
                    SelecMenu.precio = Convert.ToDecimal(dr[0]["Subtotal"]);
                    SelecMenu.tblitemsMenu = tblMenus;
                    // op = 2 opens WSelecMenu on the existing tblMenus contents instead of an
                    // empty selection.
                    SelecMenu.op = 2;
                    SelecMenu.ShowDialog();
                    if (SelecMenu.swok)
                    {
                        if (SelecMenu.tblitemsMenu.Rows.Count > 0)
                        {
                            // The header's current index in tblDetail is passed to cargar_menu as
                            // the position at which the edited menu is written back.
                            Pos_New = tblDetail.Rows.IndexOf(dr[0]);
                            cargar_menu(SelecMenu.tblitemsMenu, SelecMenu.IdMenu, SelecMenu.nombre, SelecMenu.precio, Pos_New, dr[0]["grupocombo"].ToString(), dr[0]["TipoIva"]);
                        }        
                    }
                    // The menu path returns inside the try, so swPesoLeido and swGuardar at the
                    // end of the method are not set for menu edits.
                    return;
                
                }

                if (grdDetail.SelectedIndex < 0)
                {
                    return;
                }
                Wedititem werite = new Wedititem();
                werite.lbltitle.Text = "Editar Item";
                itemdescription = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();
                werite.txtdes.Text = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();
                werite.txtqty.Text = tblDetail.Rows[grdDetail.SelectedIndex]["Qty"].ToString();
                werite.txtprice.Text = tblDetail.Rows[grdDetail.SelectedIndex]["Price"].ToString();
                itemqty = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["Qty"]);

                werite.ShowDialog();
                if (werite.iscanceled)
                {
                    return;
                }

                // Resqty is the new quantity. It is parsed before the row is written so the offer
                // lookup and the change check below both use the same value.
                decimal Resqty = Convert.ToDecimal(werite.txtqty.Text.Trim());
                string proctype = tblDetail.Rows[grdDetail.SelectedIndex]["Tipoferta"].ToString();
                string itemid = tblDetail.Rows[grdDetail.SelectedIndex]["ID"].ToString();
                tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = werite.txtdes.Text.Trim();
                tblDetail.Rows[grdDetail.SelectedIndex]["Qty"] = werite.txtqty.Text.Trim();
                // PrecioU receives the price typed in the dialog and is then read back as Prorg,
                // the base price used when no offer price applies.
                tblDetail.Rows[grdDetail.SelectedIndex]["PrecioU"] = werite.txtprice.Text.Trim();
                decimal PrUnit = 0;
                decimal Prorg = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["PrecioU"]);
                if (tblDetail.Rows[grdDetail.SelectedIndex]["Enoferta"].ToString() == "1")
                {
                    // For offer rows precioOferta is asked for a unit price that fits the new
                    // quantity. A result of 0 means no offer price, and the row then falls back to
                    // the typed price.
                    PrUnit = precioOferta(itemid, proctype.Trim(), Resqty);
                    if (PrUnit != 0)
                    {
                        tblDetail.Rows[grdDetail.SelectedIndex]["Price"] = PrUnit;
                        tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = Math.Round(PrUnit * Resqty, 2);
                    }
                    else
                    {
                        tblDetail.Rows[grdDetail.SelectedIndex]["Price"] = Prorg;
                        tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = Math.Round(Prorg * Resqty, 2);
                    }
                }
                else
                {
                    tblDetail.Rows[grdDetail.SelectedIndex]["Price"] = werite.txtprice.Text.Trim();
                    // Regular rows are charged at the typed price, rounded to cents. For example,
                    // price 2.50 and quantity 3 give Subtotal 7.50.
                    tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = Math.Round(Convert.ToDecimal(werite.txtprice.Text.Trim()) * Convert.ToDecimal(werite.txtqty.Text.Trim()), 2);
                }
                if (itemqty != Resqty || werite.txtdes.Text.Trim() != itemdescription.Trim())
                {
                    // envprep holds the row's send-to-preparation state. Rows already sent are set
                    // to "RE" so the change is sent again, while rows with "NO" or an empty state
                    // keep it.
                    if (tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "NO" && tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "")
                    {
                        tblDetail.Rows[grdDetail.SelectedIndex]["envprep"] = "RE";
                    }
                    // AcceptChanges commits the pending row changes of the whole table.
                    tblDetail.AcceptChanges();
                }//Si hubo cambio de cantidad o descripcion hay que re-enviar a la cocina
                CalTotal();
            }
            catch (Exception x)
            {
                // On any error, such as a quantity or price that does not parse, the message is
                // shown, focus goes back to the barcode box and swPesoLeido is set. Code after the
                // catch still runs, so swGuardar is set as well.
                swPesoLeido = true;
                txtbarcode.Focus();
                System.Windows.MessageBox.Show(x.Message);
            }
            swPesoLeido = true;

            // swGuardar is set after any plain edit that reaches this point; a cancelled dialog
            // returns before it.
            swGuardar = true;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Adds a free-text line that has no article behind it (ID 0), with the quantity and unit
        /// price typed in Wedititem. The quantity box starts at 1.
        /// </summary>
        private void btnextraitem_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count == 0)
            {
                return;
            }
            Wedititem w = new Wedititem();
            w.txtqty.Text = "1";
            w.lbltitle.Text = "Item Extra";
            w.ShowDialog();
            if (w.iscanceled)
            {
                return;
            }
            DataRow dr = tblDetail.NewRow();
            dr["ID"] = 0;
            dr["Qty"] = w.txtqty.Text.Trim();
            dr["Descrip"] = w.txtdes.Text.Trim();
            // Subtotal is unit price times quantity, so 3 units at 1.20 show as "3.60".
            dr["Subtotal"] = (Convert.ToDecimal(w.txtprice.Text.Trim()) * Convert.ToDecimal(w.txtqty.Text.Trim())).ToString("#,#0.00");
            dr["Price"] = w.txtprice.Text.Trim();
            dr["Enoferta"] = 0;
            dr["Tipoferta"] = "NN";
            dr["Respon"] = 0;
            dr["HasRespon"] = false;
            dr["NoTax"] = false;
            dr["Qtymul"] = 1;
            dr["subopof"] = 0;
            dr["disc"] = 0;
            dr["disreason"] = string.Empty;
            dr["dispercent"] = 0;
            dr["escombo"] = 0;
            dr["TipoIva"] = IvaMenu.ParaLaRejilla(IvaMenu.TipoPorDefecto);
            dr["nroitem"] = tblDetail.Rows.Count + 1;
            dr["Elim"] = 0;
            dr["grupocombo"] = 0;
            dr["esmenu"] = "NO";
            dr["RecFrio"] = 0;
            tblDetail.Rows.Add(dr);
            CalTotal();
            txtbarcode.Focus();
        }

        /// <summary>
        /// Adds a one-off charge: Wedititem is opened with op = 3 and its quantity panel hidden, so
        /// only a description and an amount are asked for. The line is stored with quantity 1.
        /// </summary>
        private void btnextracharge_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count == 0)
            {
                return;
            }
            Wedititem w = new Wedititem();
            w.lbltitle.Text = "Cargo Extra";
            w.pnlqty.Visibility = System.Windows.Visibility.Hidden;
            w.op = 3;
            w.lblamount.Text = "Monto       ";
            w.ShowDialog();
            if (w.iscanceled)
            {
                return;
            }
            DataRow dr = tblDetail.NewRow();
            dr["ID"] = 0;
            dr["Qty"] = 1;
            dr["Descrip"] = w.txtdes.Text.Trim();
            // With quantity fixed at 1, the amount typed is the whole Subtotal.
            dr["Subtotal"] = Convert.ToDecimal(w.txtprice.Text.Trim()).ToString("#,#0.00");
            dr["Price"] = w.txtprice.Text.Trim();
            dr["Enoferta"] = 0;
            dr["Tipoferta"] = "NN";
            dr["Respon"] = 0;
            dr["HasRespon"] = false;
            dr["NoTax"] = false;
            dr["Qtymul"] = 1;
            dr["subopof"] = 0;
            dr["disc"] = 0;
            dr["disreason"] = string.Empty;
            dr["dispercent"] = 0;
            dr["escombo"] = 0;
            dr["TipoIva"] = IvaMenu.ParaLaRejilla(IvaMenu.TipoPorDefecto);
            dr["nroitem"] = tblDetail.Rows.Count + 1;
            dr["Elim"] = 0;
            dr["grupocombo"] = 0;
            dr["esmenu"] = "NO";
            dr["RecFrio"] = 0;
            tblDetail.Rows.Add(dr);
            CalTotal();
            txtbarcode.Focus();
        }

        /// <summary>
        /// Prints the ticket of the order whose number is in ID. It reads the order header and its
        /// detail lines, joined with the table name, and passes them to a FastReport template sent
        /// to the receipt printer without a print dialog.
        /// </summary>
        private void btnprint_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                DataTable myData = new DataTable();
                DataTable myImp = new DataTable();
                string rptname = "";
                // Detail lines are ordered by NUMBEROFITEM so the ticket lists them in the order
                // they were entered.
                string query = @" select oh.*,d.*,tb.DESCRIPCION TABLE_NAME from VENTA_CABECERA oh  inner join VENTA_DETALLE d on d.CAB_ID=oh.ORDER_NO  left join MESAS tb on oh.TABLE_ID=tb.ID where oh.ORDER_NO=" + ID.ToString() + " ORDER BY  d.NUMBEROFITEM";
                myData = sqlaccfb.LoadTable(query);
                int cnt = 0;
                int res = 0;
                for (int i = 0; i <= myData.Rows.Count - 1; i++)
                {
                    cnt = cnt + myData.Rows[i]["ITEM_DESCRIPTION"].ToString().Length;
                }
                res = cnt % 15; cnt = cnt / 32;

                string query1 = @" select sum (d.Sub_total),d.TIPOIVA  from  VENTA_DETALLE d   inner join ARTICULOS a on d.ITEM_ID = a.CODIGODEARTICULO  where d.CAB_ID =" + ID.ToString() + " group by d.TIPOIVA ";
                myImp = sqlaccfb.LoadTable(query1);
                string tip = "";
                // ordertype only chooses the caption passed as OrderType; every listed case loads
                // the same template. Cases 4 and 5 leave the caption empty, and any other value
                // leaves rptname empty so Load throws and the catch shows the error.
                switch (ordertype)
                {
                    case 2:
                        tip = "PARA LA MESA";
                        rptname = "RepOrderEatIn.frx";
                        break;
                    case 3:
                        tip = "DELIVERY";
                        rptname = "RepOrderEatIn.frx";
                        break;
                    case 6:
                        tip = "PARA RECOGER";
                        rptname = "RepOrderEatIn.frx";
                        break;
                    case 9:
                        tip = "PARA LLEVAR";
                        rptname = "RepOrderEatIn.frx";
                        break;
                    case 4://Mostrador
                        rptname = "RepOrderEatIn.frx";
                        break;
                    case 5:
                        rptname = "RepOrderEatIn.frx";
                        break;
                }
                string startPath = System.AppDomain.CurrentDomain.BaseDirectory;

                Report1 = new FastReport.Report();
                Report1.Load(startPath + "\\Reportes\\" + rptname);
                FastReport.PictureObject pict_10979 = Report1.FindObject("imglogo") as FastReport.PictureObject;

                // The configured logo under the img folder is used when that file exists;
                // otherwise a fixed image file in the application folder is loaded.
                if (System.IO.File.Exists(ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo))
                    pict_10979.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/img/" + ParametersClass.nomlogo);
                else
                    pict_10979.Image = new System.Drawing.Bitmap(ParametersClass.pathapp + "/logo01.fw.png");

                Report1.SetParameterValue("Company", ParametersClass.Company);
                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                Report1.SetParameterValue("OrderType", tip);
                // The template reads the order rows from the data source registered as "Table".
                Report1.RegisterData(myData, "Table");
                Report1.PrintSettings.Copies = 1;
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                Report1.PrintSettings.ShowDialog = false;
                // ImpresionTicket.FijarAlto receives the loaded report before Print is called.
                ImpresionTicket.FijarAlto(Report1);
                Report1.Print();
            }
            catch (Exception ex)
            {
                // Any failure in the query, template loading or printing is shown as a warning and
                // nothing is printed.
                System.Windows.MessageBox.Show(ex.Source + "  Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

          }

        private void btnFavorites_Click(object sender, RoutedEventArgs e)
        {
            opselitem = 1;
            txtbarcode.Focus();
        }

        /// <summary>
        /// On Enter, reads a sale number from txtticket and opens that sale unless it is already
        /// completed; the box is cleared and focus returns to the barcode box in every case.
        /// </summary>
        private void txtticket_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (txtticket.Text.Trim() != string.Empty)
                {
                    string fin = txtticket.Text.Trim();
                    // The last character of the typed text is dropped before parsing, so "12345"
                    // looks up sale 1234. A one-character entry becomes empty, fails TryParse and
                    // only clears the box.
                    fin = fin.Substring(0, fin.Length - 1);
                    int nroVenta;
                    if (!int.TryParse(fin, out nroVenta))
                    {
                        txtticket.Text = string.Empty;
                        txtbarcode.Focus();
                        return;
                    }
                    DataTable dt = sqlaccfb.LoadTable("Select ORDER_NO,ORDER_COMPLETED FROM Venta_CABECERA where ORDER_NO=" + nroVenta.ToString());
                    if (dt.Rows.Count != 0)
                    {
                        // Completed sales (ORDER_COMPLETED = 1) are reported and not loaded.
                        if (Convert.ToInt16(dt.Rows[0]["ORDER_COMPLETED"]) == 1)
                        {
                            Wdialogmessage wmsg = new Wdialogmessage();
                            wmsg.lblmessage.Text = "La Venta " + fin + "\r Ya esta completada!!!!!";
                            wmsg.btncancel.Visibility = System.Windows.Visibility.Collapsed;
                            wmsg.ShowDialog();
                            txtticket.Text = string.Empty;
                            txtbarcode.Focus();
                            return;
                        }
                        // OpSave = 2 and ID are set before ShowOrder is called.
                        OpSave = 2;
                        ID = Convert.ToInt32(fin);
                        ShowOrder();

                    }
                    txtticket.Text = string.Empty;
                    txtbarcode.Focus();
                }
            }
        }
        /// <summary>
        /// Minimizes the window after adjusting its maximum size to the screen under the mouse
        /// pointer.
        /// </summary>
        private void btnmin_Click(object sender, RoutedEventArgs e)
        {
            System.Drawing.Point mousePosition = System.Windows.Forms.Control.MousePosition;
            Screen screen = Screen.FromPoint(mousePosition);
            // On the primary screen the window is capped at the maximized work-area size, which
            // keeps it clear of the taskbar. On any other screen the limits are removed so it can
            // fill that screen.
            if (screen.Primary)
            {
                MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
            }
            else
            {
                MaxWidth = double.PositiveInfinity;
                MaxHeight = double.PositiveInfinity;
            }
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void grdDetail_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            
        }

        private void grdDetail_MouseDown(object sender, MouseButtonEventArgs e)
        {
           
        }

        private void grdDetail_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
           
        }

        /// <summary>
        /// Edits a line by clicking a grid cell. The column's DisplayIndex picks the dialog: 4
        /// opens the discount-percent dialog and 1 opens the quantity dialog. Clicks on any other
        /// column only return focus to the barcode box.
        /// </summary>
        private void grdDetail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!btnFinish.IsEnabled)
                return; //no se puede editar hay que cobrar

            try
            {
                
                if (tblDetail.Rows.Count == 0)
                {
                    return;
                }
                if (grdDetail.CurrentColumn == null) return;
                // Menu header rows and paid rows cannot be changed from the grid.
                if (tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "SI") return;
                if (tblDetail.Rows[grdDetail.SelectedIndex]["pagado"].ToString() == "SI") return;
                decimal res;
                int ide = 0;
                ide = grdDetail.CurrentColumn.DisplayIndex;
                switch (ide)
                {
                    // Discount path: the quantity stays and the price is PrecioU, or the offer
                    // price for that quantity when precioOferta returns a non-zero value. For
                    // example, qty 2 at 10.00 with 15% gives disc "3.00" and Subtotal "17.00".
                    case 4:		//descuento (dispercent)
                        Wdisctip wctrl = new Wdisctip();
                        wctrl.opqty = 1;
                        wctrl.ShowDialog();
                        int pos = grdDetail.SelectedIndex;
                        if (pos >= 0 && wctrl.Ok)
                        {
                            decimal amount = Convert.ToDecimal(tblDetail.Rows[pos]["Qty"]);
                            tblDetail.Rows[pos]["dispercent"] = wctrl.Amount;
                            decimal price = 0;
                            decimal net = 0;
                            decimal desc = wctrl.Amount;
                            price = Convert.ToDecimal(tblDetail.Rows[pos]["PrecioU"]);
                            if (Convert.ToInt16(tblDetail.Rows[pos]["Enoferta"]) == 1)
                            {
                                res = precioOferta(tblDetail.Rows[pos]["ID"].ToString(), tblDetail.Rows[pos]["Tipoferta"].ToString(), amount);
                                if (res != 0)
                                {
                                    price = res;
                                    tblDetail.Rows[pos]["Price"] = res;
                                }
                            }
                            // Price is written after the offer check, so it always ends up holding
                            // the price actually used for the subtotal.
                            tblDetail.Rows[pos]["Price"] = price;
                            tblDetail.Rows[pos]["Qty"] = amount;
                            tblDetail.Rows[pos]["disc"] = (amount * price * desc / 100).ToString("#,#0.00");
                            net = (amount * price) - (amount * price * desc / 100);
                            tblDetail.Rows[pos]["Subtotal"] = net.ToString("#,#0.00");
                            grdDetail.Focus();
                            CalTotal();
                        }

                        // The current column is set back to the first column once either dialog
                        // closes.
                        grdDetail.CurrentColumn = grdDetail.Columns[0];
                        txtbarcode.Focus();
                        swPesoLeido = true;
                        break;
                    // Quantity path: the new quantity is written, the row's stored dispercent is
                    // applied again, and offer items are repriced for the new quantity.
                    case 1:
                        Wdisctip wctrl2 = new Wdisctip();
                        wctrl2.opqty = 3;
                        wctrl2.ShowDialog();
                        int pos2 = grdDetail.SelectedIndex;
                        if (pos2 >= 0 && wctrl2.Ok)
                        {
                            decimal amount2 = Convert.ToDecimal(wctrl2.Amount);
                            tblDetail.Rows[pos2]["Qty"] = wctrl2.Amount;
                            decimal price = 0;
                            decimal net = 0;
                            decimal desc2 = Convert.ToDecimal(tblDetail.Rows[pos2]["dispercent"]);
                            price = Convert.ToDecimal(tblDetail.Rows[pos2]["PrecioU"]);
                            if (Convert.ToInt16(tblDetail.Rows[pos2]["Enoferta"]) == 1)
                            {
                                res = precioOferta(tblDetail.Rows[pos2]["ID"].ToString(), tblDetail.Rows[pos2]["Tipoferta"].ToString(), amount2);
                                if (res != 0)
                                {
                                    price = res;
                                    tblDetail.Rows[pos2]["Price"] = res;
                                }
                            }
                            // Only this path rounds Price to two decimals before storing it; the
                            // subtotal is still computed from the unrounded price.
                            tblDetail.Rows[pos2]["Price"] = Math.Round(price, 2);
                            tblDetail.Rows[pos2]["disc"] = (amount2 * price * desc2 / 100).ToString("#,#0.00");
                            net = (amount2 * price) - (amount2 * price * desc2 / 100);
                            tblDetail.Rows[pos2]["Subtotal"] = net.ToString("#,#0.00");
                            grdDetail.Focus();
                            CalTotal();
                        }

                        grdDetail.CurrentColumn = grdDetail.Columns[0];
                        txtbarcode.Focus();
                        swPesoLeido = true;
                        break;
                    default:
                       
                        swPesoLeido = true;
                        txtbarcode.Focus();
                        break;
                }
                
            }
            catch (Exception)
            {
            }
        }

        private void btnclinuevo_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btninstruc_Click(object sender, RoutedEventArgs e)
        {
          
        }

        /// <summary>
        /// Adds an article chosen in the article picker. args.Text holds comma-separated values,
        /// and its first part is the article code. The line is added at quantity 1 with the
        /// article's tariff price, VAT type and offer data.
        /// </summary>
        private void particulo_Selectarticulo(object sender, DialogEventArgs args)
        {
            string[] text = args.Text.Split(',');
            string query = string.Empty;
      
            // Single quotes in the code are doubled so they stay inside the SQL string literal.
            // Only tariffs with a price above zero are matched, so an article without a priced
            // tariff adds nothing.
            query = "Select t.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.TIPOPROMOCION,a.ES_COMBO From ARTICULOS a " +
                    " left join TARIFAS t on t.CODIGODEARTICULO=a.CODIGODEARTICULO " +
                    "  Where t.precio>0 and  a.CODIGODEARTICULO='" + text[0].Replace("'", "''") + "'";
             DataTable dtart = sqlaccfb.LoadTable(query);
            if (dtart.Rows.Count == 0) return;

            DataRow dr = tblDetail.NewRow();
            dr["ID"] = text[0];
            dr["Qty"] = 1;
            dr["Descrip"] = dtart.Rows[0]["LABEL_VALUE"].ToString();
            dr["Subtotal"] = Convert.ToDecimal(dtart.Rows[0]["SALE_PRICE"]).ToString("#,#0.00");
            dr["TipoIva"] = dtart.Rows[0]["TIPOIVA"].ToString();
            dr["Price"] = dtart.Rows[0]["SALE_PRICE"].ToString();
            dr["Enoferta"] = dtart.Rows[0]["ENOFERTA"].ToString();
            dr["Tipoferta"] = dtart.Rows[0]["TIPOPROMOCION"].ToString();
            dr["Respon"] = 0;
            dr["HasRespon"] = false;
            dr["NoTax"] = false;
            dr["Qtymul"] = 1;
            dr["subopof"] = 0;
            dr["disc"] = 0;
            dr["disreason"] = string.Empty;
            dr["dispercent"] = 0;
            dr["escombo"] = dtart.Rows[0]["ES_COMBO"].ToString();
            dr["esmenu"]= "NO"; //no esta completado el menu
            tblDetail.Rows.Add(dr);
            // The grid is bound to the table's default view again after the row is added.
            grdDetail.ItemsSource = tblDetail.DefaultView;
            CalTotal();
        }

     
        private void txtbarcode_TextChanged(object sender, TextChangedEventArgs e)
        {
           
            
        }

        /// <summary>
        /// Asks for a loyalty discount percentage, offered with 8.00 preset, and stores it in
        /// DiscLoyalty before CalTotal recomputes the totals.
        /// </summary>
        private void btndiscount_Click(object sender, RoutedEventArgs e)
        {
            if (Convert.ToDecimal(lbltotal.Text) == 0)
            {
                return;
            }
            decimal disc = Convert.ToDecimal(lbltotal.Text);
            // Sales whose total shown in lbltotal is under 20 (or zero) get no loyalty discount.
            if (disc < 20) return;
            Wdisctip wctrl = new Wdisctip();
            wctrl.opqty = 1;
            wctrl.lblPorcen.Text = "8.00";
            wctrl.ShowDialog();
            if (!wctrl.Ok) return;
            DiscLoyalty = Convert.ToDecimal(wctrl.lblPorcen.Text);
            CalTotal();
            txtbarcode.Focus();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }

        private void btnAdmin_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnEtiq_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows a barcode label for the article whose code is the first comma-separated part of
        /// args.Text, using the price of the tariff set in ParametersClass.CodTarifa.
        /// </summary>
        private void warticulos_SelectArticulo(object sender, DialogEventArgs args)
        {
            try
            {
                string[] text = args.Text.Split(',');
                string query = "select a.CodigoDeArticulo, a.Descripcion,a.CodigoBarras_ean13,t.Precio from Articulos a " +
                                " inner join Tarifas t on t.CodigoDeArticulo = a.CodigoDeArticulo " +
                                " where  t.Tarifa= "+ParametersClass.CodTarifa+" "+
                                " and  a.CodigoBarras_ean13<>''"+
                                " and  a.CodigoDeArticulo='"+text[0].Trim().Replace("'", "''")+ "'";
                DataTable dt1 = new DataTable();
                dt1 = sqlaccfb.LoadTable(query);
                // When the article has no EAN-13 code of its own, its barcode is looked up in
                // CODIGOSDEBARRAS instead. This second query compares the tariff as trimmed,
                // quoted text, while the first compares it unquoted.
                if(dt1.Rows.Count==0)
                {
                    query = " select c.CODIGODEARTICULO,a.DESCRIPCION, t.precio,c.CODIGOBARRAS CodigoBarras_ean13 from CODIGOSDEBARRAS c "+
                            " inner join ARTICULOS a on a.CODIGODEARTICULO = c.CODIGODEARTICULO "+
                            " inner join  TARIFAS t on t.CODIGODEARTICULO = c.CODIGODEARTICULO "+
                            " where  TRIM(t.Tarifa) = '"+ParametersClass.CodTarifa+"'"+
                            " and c.CODIGODEARTICULO='"+text[0].Trim().Replace("'", "''")+ "'" +
                            " and  c.CODIGOBARRAS <>'' ";
                    dt1 = sqlaccfb.LoadTable(query);
                }
                Report1.Load(System.AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\repetiq02.frx");
                Report1.RegisterData(dt1, "Table1");
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                Report1.PrintSettings.ShowDialog = false;
                // Show is called rather than Print, so the label data is bound to repetiq02.frx
                // under the Reports folder and displayed instead of sent straight to the printer.
                Report1.Show();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Opens the sales list window with the scale's serial port closed, and reopens the port
        /// after the window closes.
        /// </summary>
        private void btnVentas_Click(object sender, RoutedEventArgs e)
        {
           if(PuertoBascula.IsOpen)
                PuertoBascula.Close();
            Wlistorders window = new Wlistorders();
            window.ShowDialog();
            try
            {
                // A failure to reopen the port is ignored, which leaves the scale closed until
                // btnPesar opens it again.
                if (!PuertoBascula.IsOpen)
                    PuertoBascula.Open();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the five bytes in code straight to the receipt printer named in
        /// ParametersClass.prnReceipt. They are copied into unmanaged memory, passed to
        /// RawPrinterHelper.SendBytesToPrinter, and the memory is freed afterwards.
        /// </summary>
        private void AbrirCajon()
        {
            try
            {
                byte[] code = new byte[] { 27, 112, 0, 25, 250 };  // Arreglo que representa el comando
                // AllocCoTaskMem reserves exactly five bytes, which must match both the array
                // length and the count passed to SendBytesToPrinter.
                IntPtr ptrCode = new IntPtr(); ptrCode = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(5);
                System.Runtime.InteropServices.Marshal.Copy(code, 0, ptrCode, 5);
                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, ptrCode, 5);// Envía los bytes
                                                                                            // Libera la memoria
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptrCode);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        private void btnAbrirCajon_Click(object sender, RoutedEventArgs e)
        {
           AbrirCajon();
        }

        private void btnVerPrecio_Click(object sender, RoutedEventArgs e)
        {
            WVerPrecio wVerPrecio = new WVerPrecio();
            wVerPrecio.ShowDialog();
        }

        /// <summary>
        /// Marks the selected line to receive a weight from the scale. Only rows whose Unidad is
        /// not "UN" are weighed; unit-priced rows are left alone.
        /// </summary>
        private void btnPesar_Click(object sender, RoutedEventArgs e)
        {
            if (!btnFinish.IsEnabled)
                return; //no se puede editar hay que cobrar
            if (grdDetail.SelectedIndex < 0)
                return;

            if (tblDetail.Rows.Count == 0)
                return;

            if (Convert.ToInt16(tblDetail.Rows[grdDetail.SelectedIndex]["Elim"]) == 1)
                return;

            if (tblDetail.Rows[grdDetail.SelectedIndex]["Unidad"].ToString() != "UN")
            {
                // filaPeso records which row the next reading belongs to, and swPesoLeido = false
                // marks a reading as still pending.
                filaPeso = grdDetail.SelectedIndex;
                if (!PuertoBascula.IsOpen) PuertoBascula.Open();
                swPesoLeido = false;
            }
        }

        /// <summary>
        /// Opens the shift close window. It is refused while a sale with lines is still editable,
        /// and this window closes only when Wcloseshift reports the shift as closed.
        /// </summary>
        private void btnCierre_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count != 0 && btnFinish.IsEnabled)
            {
                Wdialogmessage wmsg = new Wdialogmessage();
                wmsg.lblmessage.Text = "Debe concluir la Venta en curso antes del Cierre !!!";
                wmsg.btncancel.Visibility = System.Windows.Visibility.Collapsed;
                wmsg.ShowDialog();
                return;
            }
            Wcloseshift wclosecomand = new Wcloseshift();
            wclosecomand.ShowDialog();
            if(wclosecomand.swShiftClose)
            {
                Close();
            }
        }
        /// <summary>
        /// Sets swAparcar and then runs the same code as btnFinishFb_Click, which sees the flag as
        /// set.
        /// </summary>
        private void BtnVerApar_Click(object sender, RoutedEventArgs e)
        {
            swAparcar = true;
            btnFinishFb_Click(sender, e);
        }

        /// <summary>
        /// Assigns a customer to the sale. A codcli of 0 means no customer was chosen, and the
        /// current one is kept.
        /// </summary>
        private void BtnCliente_Click(object sender, RoutedEventArgs e)
        {
            WListaClientes wListaClientes = new WListaClientes();
            wListaClientes.swselec = true;
            wListaClientes.ShowDialog();
            if (wListaClientes.codcli != 0)
            {
                CUSTID = wListaClientes.codcli;
                CustName = wListaClientes.nomcli;
                lblcustomer.Text = "Cliente :" + CustName;
                swGuardar = true; // para que al menos guarde los cambios y no se pierda.
            }
        }

        /// <summary>
        /// Runs AbrirCajon first, then opens Wtranscaja with op = 1 for a cash movement of Tipo 1.
        /// </summary>
        private void btnRetiroCaja_Click_1(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
            Wtranscaja wtranscaja = new Wtranscaja();
            wtranscaja.Tipo = 1; // Entrada
            wtranscaja.op = 1;
            wtranscaja.ShowDialog();
        }

        /// <summary>
        /// Same as the handler above but with Tipo 2.
        /// </summary>
        private void btnIngresoCaja_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
            Wtranscaja wtranscaja = new Wtranscaja();
            wtranscaja.Tipo = 2; // Salida
            wtranscaja.op = 1;
            wtranscaja.ShowDialog();
        }

        /// <summary>
        /// Removes every pending job from the receipt printer's queue. This needs printer
        /// administration rights, and any failure, such as missing rights or an unknown printer, is
        /// shown as a message.
        /// </summary>
        private void btnElimcola_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var server = new PrintServer())
                {
                    using (var queue = new PrintQueue(server, ParametersClass.prnReceipt, PrintSystemDesiredAccess.AdministratePrinter))
                    {
                        queue.Purge();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void btnsearchcust_Click(object sender, RoutedEventArgs e)
        {
           
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            
        }

        private void btnadditem_Click(object sender, RoutedEventArgs e)
        {
            
        }
        /// <summary>
        /// Toggles swrecargoFrio, using the button's colour as the on/off state. The check compares
        /// against the shared Brushes.Red instance, which is the same object set in the else
        /// branch, so the toggle alternates correctly.
        /// </summary>
        private void btnRecargoFrio_Click(object sender, RoutedEventArgs e)
        {
            if (btnRecargoFrio.Background == System.Windows.Media.Brushes.Red)
            {
                btnRecargoFrio.Background = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF7579A2"));
                lblbtnRecar.Text = "Sin Recargo Frio";
                swrecargoFrio = false;
                txtbarcode.Focus();
            }
            else
            {
                btnRecargoFrio.Background = System.Windows.Media.Brushes.Red;
                lblbtnRecar.Text = "Recargo Frio";
                swrecargoFrio = true;
                txtbarcode.Focus();
            }

        }

        /// <summary>
        /// Applies ParametersClass.swRecFrioAct each time the window is activated. Hidden keeps the
        /// button's space in the layout when the feature is off.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (ParametersClass.swRecFrioAct)
                btnRecargoFrio.Visibility = System.Windows.Visibility.Visible;
            else
                btnRecargoFrio.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Appends notes or modifiers from Wnotas to the selected line's description. It skips menu
        /// headers and paid lines, and only changes the row when some non-blank text comes back.
        /// </summary>
        private void btnmodificador_Click(object sender, RoutedEventArgs e)
        {
            if (!btnFinish.IsEnabled)
                return;

            if (grdDetail.SelectedIndex < 0)
                return;

            int row = grdDetail.SelectedIndex;
            if (tblDetail.Rows[row]["esmenu"].ToString() == "SI")
                return;

            string id = tblDetail.Rows[row]["ID"].ToString();
            // When subopof is not "0", the notes are looked up for that item instead of the row's
            // own ID.
            if(tblDetail.Rows[row]["subopof"].ToString() != "0")
                id = tblDetail.Rows[row]["subopof"].ToString();

            string pagado = tblDetail.Rows[row]["pagado"].ToString();
            if (pagado == "SI")
                return;

            Wnotas wnotas = new Wnotas();

            wnotas.iditem = Convert.ToInt32(id);
            wnotas.ShowDialog();
            if(wnotas.NotasInst.Trim() !="")
                tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = tblDetail.Rows[grdDetail.SelectedIndex]["descrip"].ToString()+wnotas.NotasInst;

        }
    }
}
