/*
 * Button, key and grid handlers of a point-of-sale window. They build and change the current sale
 * held in tblDetail, the table whose DefaultView feeds grdDetail, and they also print orders, open
 * the cash drawer and work the scale port. Lines are added (service fee, free-form items, extra
 * charges, picked articles) or edited (quantity, price, description, discount, menu contents) by
 * writing the row's columns directly, and most of these paths end with CalTotal so the totals
 * follow the table. On offer lines the unit price comes from precioOferta for the current
 * quantity; a result of 0 counts as no offer, and the PrecioU column is used instead. The editing
 * handlers first check btnFinish.IsEnabled and columns such as Elim, pagado and esmenu, and focus
 * usually goes back to txtbarcode; swPesoLeido is set to true by the edit paths and to false only
 * in btnPesar_Click.
 */
using System;
using System.Data;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using System.IO;
using System.Drawing;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using DevExpress.Xpf.Grid;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Printing;
using System.IO.Ports;
using System.Net.Http.Headers;
using FastReport;
using DevExpress.Data;
using DataRow = System.Data.DataRow;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Drawing.Image;

namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WinPOSNuevo.xaml
    /// </summary>
    public partial class WinPOSNuevo : Window
    {
        /// <summary>
        /// Adds one service-fee line worth ServiceFeeBar percent of the sum of all line subtotals.
        /// Example: subtotals 10.00 and 25.50 with ServiceFeeBar 10 give suma 35.50 and a fee of
        /// 3.55, stored as Price 3.55 and Subtotal "3.55". Nothing is added when the sale is empty
        /// or the rate is 0.
        /// </summary>
        private void btnbarfee_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count == 0) return;
            if (ParametersClass.ServiceFeeBar == 0) return;

            for (Int32 j = 0; j <= (tblDetail.Rows.Count) - 1; j++)
            {
                // The existing fee is recognised only by its trimmed description, so pressing the
                // button a second time adds nothing and the fee is not recalculated.
                if (tblDetail.Rows[j]["Descrip"].ToString().Trim() == "SERVICE BAR FEE") return;
            }

            decimal suma = 0;

            // Sumo los totales para calcular el Service Fee
            for (Int32 i = 0; i <= (tblDetail.Rows.Count) - 1; i++)
            {
                // Rows whose Subtotal holds the text "MD" are the item rows of a menu group (the
                // same test separates them in the menu path of btnedititem_Click).
                // Convert.ToDecimal would throw on that text, and the group's priced row is summed
                // instead.
                if (tblDetail.Rows[i]["Subtotal"].ToString() == "MD") continue;
                // Other paths store Subtotal as text formatted with "#,#0.00", so this conversion
                // depends on the current culture reading that format back.
                suma = suma + (Convert.ToDecimal(tblDetail.Rows[i]["Subtotal"]));
            }

            DataRow rw = tblDetail.NewRow();
            // ID 0 is also used by the extra-item and extra-charge handlers for lines that have no
            // article behind them.
            rw["ID"] = 0;
            rw["Qty"] = 1;
            rw["Descrip"] = "SERVICE BAR FEE";
            // Subtotal gets the fee as formatted text, while Price keeps the unformatted decimal
            // result of the same calculation.
            rw["Subtotal"] = ((suma * ParametersClass.ServiceFeeBar) / 100).ToString("#,#0.00"); ;
            rw["Price"] = (suma * ParametersClass.ServiceFeeBar) / 100;
            rw["Enoferta"] = 0;
            rw["Tipoferta"] = "NN";
            rw["Respon"] = 0;
            rw["HasRespon"] = false;
            rw["NoTax"] = false;
            rw["Qtymul"] = 1;
            rw["subopof"] = 0;
            rw["disc"] = 0;
            rw["disreason"] = string.Empty;
            rw["dispercent"] = 0;
            rw["TipoIva"] = IvaMenu.ParaLaRejilla(IvaMenu.TipoPorDefecto);
            // nroitem is computed before the Add, so it is the one-based position of the new row.
            // With two rows already present it becomes 3.
            rw["nroitem"] = tblDetail.Rows.Count + 1;
            rw["Elim"] = 0;
            rw["grupocombo"] = 0;
            rw["esmenu"] = "NO";
            rw["RecFrio"] = 0;

            tblDetail.Rows.Add(rw);

            CalTotal();
        }

        /// <summary>
        /// Edits the selected line. A menu header row (grupocombo not 0, esmenu "SI") reopens the
        /// menu selection dialog. Any other row opens the item dialog for description, quantity and
        /// price, and its Price and Subtotal are then recomputed.
        /// </summary>
        private void btnedititem_Click(object sender, RoutedEventArgs e)
        {
            decimal cantanterior = 0;
            string desanterior = "";
            Int32 i = 0;

            if (!btnFinish.IsEnabled) return;
            if (grdDetail.SelectedIndex < 0) return;
            if (tblDetail == null) return;
            if (tblDetail.Rows.Count == 0) return;
            // A line with Elim 1 stays in the table but can no longer be edited.
            if (Convert.ToInt16(tblDetail.Rows[grdDetail.SelectedIndex]["Elim"]) == 1) return;

            // Item rows of a menu group (grupocombo not 0, esmenu "NO") cannot be edited directly;
            // only their header row leads to an edit.
            if (Convert.ToInt32(tblDetail.Rows[grdDetail.SelectedIndex]["grupocombo"]) != 0 && tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "NO") return;
            
            string a = tblDetail.Rows[grdDetail.SelectedIndex]["pagado"].ToString();
            if (a == "SI") return;

            try
            {
                // tblMenus is shared and is cleared so the dialog receives only the items of the
                // menu being edited.
                tblMenus.Rows.Clear();

                if (Convert.ToInt32(tblDetail.Rows[grdDetail.SelectedIndex]["grupocombo"]) != 0 && tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "SI")
                {
                    // edicion de menu
                    string idge = tblDetail.Rows[grdDetail.SelectedIndex]["grupocombo"].ToString();
                    // The filter picks the group's item rows. tblMenuAntes keeps a copy of them as
                    // they were before the dialog. CopyToDataTable throws when the array is empty,
                    // and the catch below then shows the error.
                    DataRow[] combo = tblDetail.Select("grupocombo=" + idge + " and Subtotal='MD' ");
                    tblMenuAntes = combo.CopyToDataTable();

                    for (int s = 0; s <= combo.Length - 1; s++)
                    {
                        DataRow rw = tblMenus.NewRow();
                        rw["nrofila"] = grdDetail.SelectedIndex;
                        rw["idmenu"] = combo[0]["ID"];
                        rw["idgrupo"] = combo[s]["grupomenu"];
                        rw["iditem"] = combo[s]["ID"];
                        rw["subopde"] = combo[s]["subopof"];
                        rw["descrip"] = combo[s]["Descrip"];
                        rw["cant"] = combo[s]["Qty"];
                        tblMenus.Rows.Add(rw);
                    }

                    // The group's row whose Subtotal is not "MD" holds the menu's ID, name and
                    // price for the dialog. combo[0] throws if there is no such row, and the catch
                    // handles it.
                    combo = tblDetail.Select("grupocombo=" + idge + " and Subtotal<>'MD' ");

                    WSelecMenuNuevo wmenu = new WSelecMenuNuevo();
                    wmenu.IdMenu = Convert.ToInt32(combo[0]["ID"]);
                    wmenu.nombre = combo[0]["Descrip"].ToString();
                    wmenu.precio = Convert.ToDecimal(combo[0]["Subtotal"]);
                    wmenu.tblitemsMenu = tblMenus;
                    wmenu.op = 2;
                    wmenu.ShowDialog();
                    // i is the tblDetail index of the group's priced row. cargar_menu receives it
                    // together with the group number and that row's TipoIva.
                    if (wmenu.swok && wmenu.tblitemsMenu.Rows.Count > 0) // si fue requerido escoger items
                    {
                        //eliminar menú anterior
                        i = tblDetail.Rows.IndexOf(combo[0]);

                        cargar_menu(wmenu.tblitemsMenu, wmenu.IdMenu, wmenu.nombre, wmenu.precio, i,
                          combo[0]["grupocombo"].ToString(), combo[0]["TipoIva"]);
                    }

                    // This return and the early returns below skip the three closing lines that
                    // reset swPesoLeido, swGuardar and the focus.
                    return;
                }

                if (grdDetail.SelectedIndex < 0) return;
                else
                {
                    WedititemNuevo w = new WedititemNuevo();
                    w.lbltitle.Text = "Editar Item";

                    // The old description and quantity are kept so that a later step can tell
                    // whether the edit changed anything that matters for envprep.
                    desanterior = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();

                    w.txtdes.Text = tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"].ToString();
                    w.txtqty.Text = tblDetail.Rows[grdDetail.SelectedIndex]["Qty"].ToString();
                    w.txtprice.Text = tblDetail.Rows[grdDetail.SelectedIndex]["Price"].ToString();
                    cantanterior = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["Qty"]);

                    w.ShowDialog();

                    if (w.iscanceled) return;

                    // A non-numeric quantity throws here, before any column has been written, so
                    // the row stays as it was and the catch shows the message.
                    decimal cantactual = Convert.ToDecimal(w.txtqty.Text.Trim());
                    string tipoferta = tblDetail.Rows[grdDetail.SelectedIndex]["Tipoferta"].ToString();
                    string idart = tblDetail.Rows[grdDetail.SelectedIndex]["ID"].ToString();

                    tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = w.txtdes.Text.Trim();
                    tblDetail.Rows[grdDetail.SelectedIndex]["Qty"] = w.txtqty.Text.Trim();
                    tblDetail.Rows[grdDetail.SelectedIndex]["PrecioU"] = w.txtprice.Text.Trim();

                    decimal preciooferta = 0;
                    // precioref is the price typed in the dialog, read back from the PrecioU
                    // column written just above.
                    decimal precioref = Convert.ToDecimal(tblDetail.Rows[grdDetail.SelectedIndex]["PrecioU"]);

                    // On offer lines the unit price depends on the new quantity. Example: typed
                    // price 2.00, quantity 3, offer price 1.50 gives Price 1.50 and Subtotal 4.50.
                    // If precioOferta returns 0, the typed 2.00 gives 6.00.
                    if (tblDetail.Rows[grdDetail.SelectedIndex]["Enoferta"].ToString() == "1") // cargar precio de oferta
                    {
                        preciooferta = precioOferta(idart, tipoferta.Trim(), cantactual);
                        if (preciooferta != 0)
                        {
                            tblDetail.Rows[grdDetail.SelectedIndex]["Price"] = preciooferta;
                            tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = System.Math.Round(preciooferta * cantactual, 2);
                        }
                        else
                        {
                            tblDetail.Rows[grdDetail.SelectedIndex]["Price"] = precioref;
                            tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = System.Math.Round(precioref * cantactual, 2);
                        }
                    }
                    else
                    {
                        // Other lines take the typed price as it is. Subtotal is price times
                        // quantity rounded to two decimals; for example 0.333 × 3 = 0.999 becomes
                        // 1.00.
                        tblDetail.Rows[grdDetail.SelectedIndex]["Price"] = w.txtprice.Text.Trim();
                        tblDetail.Rows[grdDetail.SelectedIndex]["Subtotal"] = System.Math.Round((Convert.ToDecimal(w.txtprice.Text.Trim()) * (Convert.ToDecimal(w.txtqty.Text.Trim()))), 2);
                    }

                    // Only a change of quantity or description matters here; a change of price
                    // alone leaves envprep as it is. An envprep value other than "NO" or empty is
                    // set to "RE".
                    if (cantanterior != cantactual || w.txtdes.Text.Trim() != desanterior.Trim())
                    {
                        if (tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "NO" && tblDetail.Rows[grdDetail.SelectedIndex]["envprep"].ToString() != "")
                        {
                            tblDetail.Rows[grdDetail.SelectedIndex]["envprep"] = "RE";
                        }
                        // AcceptChanges commits every pending change in tblDetail, not just this
                        // row, and only runs when quantity or description changed.
                        tblDetail.AcceptChanges();
                    }

                    CalTotal();
                }
            }
            catch (Exception ex)
            {
                // On any error the scale flag and focus are restored before the message is shown.
                // Columns written before the failure keep their new values.
                swPesoLeido = true;
                txtbarcode.Focus();
                WdialogmessageNuevo.Aviso(ex.Message, "Error", TipoMensaje.Error, this, "Entendido",false);
            }
            // Runs after a successful edit or after a caught error, but not after the returns
            // inside the try block.
            swPesoLeido = true;
            swGuardar = true;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Adds a free-form line from the item dialog, with the quantity set to 1 beforehand. An
        /// empty sale is left unchanged. Example: price 2.50 and quantity 3 give Subtotal "7.50".
        /// </summary>
        private void btnextraitem_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count == 0) return;

            WedititemNuevo w = new WedititemNuevo();
            w.txtqty.Text = "1";
            w.lbltitle.Text = "Item Extra";
            w.ShowDialog();

            if (w.iscanceled) return;

            DataRow rw = tblDetail.NewRow();
            rw["ID"] = 0;
            rw["Qty"] = w.txtqty.Text.Trim();
            rw["Descrip"] = w.txtdes.Text.Trim();
            // The product is not rounded by itself; the "#,#0.00" format rounds it to two decimals
            // only in the stored text.
            rw["Subtotal"] = (Convert.ToDecimal(w.txtprice.Text.Trim()) * Convert.ToDecimal(w.txtqty.Text.Trim())).ToString("#,#0.00");
            rw["Price"] = w.txtprice.Text.Trim();
            rw["Enoferta"] = 0;
            rw["Tipoferta"] = "NN";
            rw["Respon"] = 0;
            rw["HasRespon"] = false;
            rw["NoTax"] = false;
            rw["Qtymul"] = 1;
            rw["subopof"] = 0;
            rw["disc"] = 0;
            rw["disreason"] = string.Empty;
            rw["dispercent"] = 0;
            rw["escombo"] = 0;
            rw["TipoIva"] = IvaMenu.ParaLaRejilla(IvaMenu.TipoPorDefecto);
            rw["nroitem"] = tblDetail.Rows.Count + 1;
            rw["Elim"] = 0;
            rw["grupocombo"] = 0;
            rw["esmenu"] = "NO";
            rw["RecFrio"] = 0;
            tblDetail.Rows.Add(rw);

            CalTotal();

            txtbarcode.Focus();
        }

        /// <summary>
        /// Adds a fixed amount as a line. The quantity panel is hidden, so Qty is always 1 and
        /// Subtotal is the amount typed, formatted with "#,#0.00".
        /// </summary>
        private void btnextracharge_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count == 0) return;

            WedititemNuevo w = new WedititemNuevo();
            w.lbltitle.Text = "Cargo Extra";
            w.pnlqty.Visibility = Visibility.Hidden;
            w.op = 3;
            w.lblamount.Text = "Monto       ";
            w.ShowDialog();

            if (w.iscanceled) return;

            DataRow rw = tblDetail.NewRow();
            rw["ID"] = 0;
            rw["Qty"] = 1;
            rw["Descrip"] = w.txtdes.Text.Trim();
            rw["Subtotal"] = Convert.ToDecimal(w.txtprice.Text.Trim()).ToString("#,#0.00");
            rw["Price"] = w.txtprice.Text.Trim();
            rw["Enoferta"] = 0;
            rw["Tipoferta"] = "NN";
            rw["Respon"] = 0;
            rw["HasRespon"] = false;
            rw["NoTax"] = false;
            rw["Qtymul"] = 1;
            rw["subopof"] = 0;
            rw["disc"] = 0;
            rw["disreason"] = string.Empty;
            rw["dispercent"] = 0;
            rw["escombo"] = 0;
            rw["TipoIva"] = IvaMenu.ParaLaRejilla(IvaMenu.TipoPorDefecto);
            rw["nroitem"] = tblDetail.Rows.Count + 1;
            rw["Elim"] = 0;
            rw["grupocombo"] = 0;
            rw["esmenu"] = "NO";
            rw["RecFrio"] = 0;
            tblDetail.Rows.Add(rw);

            CalTotal();

            txtbarcode.Focus();
        }

        /// <summary>
        /// Prints the current order on the receipt printer. It loads the order's header and detail
        /// rows in NUMBEROFITEM order, picks an order-type label, fills the report's logo and
        /// company parameters, and prints one copy with no dialog. Any failure, from the query
        /// through to printing, ends in the error message.
        /// </summary>
        private void btnprint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataTable taborders = new DataTable();
                DataTable taborders2 = new DataTable();

                string reportpath = "";
                string ordtypes = "";
                // The left join to MESAS keeps orders that have no table; for them TABLE_NAME is
                // null. Every returned row repeats the header columns next to one detail row.
                string aaa = " select oh.*,d.*,tb.DESCRIPCION TABLE_NAME from VENTA_CABECERA oh " +
                             " inner join VENTA_DETALLE d on d.CAB_ID=oh.ORDER_NO " +
                             " left join MESAS tb on oh.TABLE_ID=tb.ID " +
                             "where oh.ORDER_NO=" + ID.ToString() + " ORDER BY  d.NUMBEROFITEM";
                taborders = sqlaccfb.LoadTable(aaa);

                int totcarac = 0;
                int totcaracres = 0;
                for (Int32 i = 0; i <= taborders.Rows.Count - 1; i++)
                {
                    totcarac = totcarac + taborders.Rows[i]["ITEM_DESCRIPTION"].ToString().Length;
                }
                totcaracres = totcarac % 15;
                totcarac = totcarac / 32;

                string qq = " select sum (d.Sub_total),d.TIPOIVA  from  VENTA_DETALLE d " +
                          "  inner join ARTICULOS a on d.ITEM_ID = a.CODIGODEARTICULO " +
                          " where d.CAB_ID =" + ID.ToString() + " group by d.TIPOIVA ";

                taborders2 = sqlaccfb.LoadTable(qq);

                // An ordertype not listed in the cases leaves both reportpath and ordtypes empty.
                // Cases 4 and 5 print with an empty OrderType parameter.
                switch (ordertype)
                {
                    //1--Nada    2--PARA LA MESA    3--DELIVERY     4--TAKE OUT  5-Orden Rapida   6--RECOGER ALGO
                    case 2:
                        ordtypes = "PARA LA MESA";
                        reportpath = "RepOrderEatIn.frx";
                        break;
                    case 3:
                        ordtypes = "DELIVERY";
                        reportpath = "RepOrderEatIn.frx";
                        break;
                    case 6:
                        ordtypes = "PARA RECOGER";
                        reportpath = "RepOrderEatIn.frx";
                        break;
                    case 9:
                        ordtypes = "PARA LLEVAR";
                        reportpath = "RepOrderEatIn.frx";
                        break;
                    case 4:
                    case 5:
                        reportpath = "RepOrderEatIn.frx";
                        break;
                }

                string appPath = System.AppDomain.CurrentDomain.BaseDirectory;

                Report1 = new Report();
                Report1.Load(appPath + "\\Reportes\\" + reportpath);

                FastReport.PictureObject pic = Report1.FindObject("imglogo") as PictureObject;
                // If the configured logo exists under img it is used; otherwise logo01.fw.png from
                // pathapp is used. Windows accepts both the backslash and the forward-slash forms
                // of the path.
                if (File.Exists(ParametersClass.pathapp + "\\img\\" + ParametersClass.nomlogo))
                    pic.Image = new Bitmap(ParametersClass.pathapp + "/img/" + ParametersClass.nomlogo);
                else
                    pic.Image = new Bitmap(ParametersClass.pathapp + "/logo01.fw.png");

                Report1.SetParameterValue("Company", ParametersClass.Company);
                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                Report1.SetParameterValue("OrderType", ordtypes); //Para Llevar     Para Recoger    Para la Mesa     Delivery
                // The joined rows are registered under the name "Table", and the report's data
                // bands have to refer to that name.
                Report1.RegisterData(taborders, "Table");
                Report1.PrintSettings.Copies = 1;
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                Report1.PrintSettings.ShowDialog = false;
                ImpresionTicket.FijarAlto(Report1);
                Report1.Print();
            }
            catch (Exception ex)
            {
                WdialogmessageNuevo.Aviso("Error: " + ex.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
            }
        }

        private void btnFavorites_Click(object sender, RoutedEventArgs e)
        {
            opselitem = 1;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Loads an order from the ticket box when Enter is pressed. The last character of the
        /// typed or scanned text is dropped before parsing, so "10457" becomes order 1045. A single
        /// character leaves an empty string, TryParse fails, and the box is cleared.
        /// </summary>
        private void txtticket_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && txtticket.Text.Trim() != string.Empty)
            {
                string order = txtticket.Text.Trim();
                order = order.Substring(0, order.Length - 1);
                int nroOrden;
                if (!int.TryParse(order, out nroOrden))
                {
                    txtticket.Text = string.Empty;
                    txtbarcode.Focus();
                    return;
                }
                DataTable dt = sqlaccfb.LoadTable("Select ORDER_NO,ORDER_COMPLETED FROM Venta_CABECERA where ORDER_NO=" + nroOrden.ToString());
                if (dt.Rows.Count != 0)
                {
                    // A completed order is only announced and is not loaded. An order number that
                    // does not exist is skipped silently and the box is cleared.
                    if (Convert.ToInt16(dt.Rows[0]["ORDER_COMPLETED"]) == 1)
                    {
                        WdialogmessageNuevo w = new WdialogmessageNuevo();
                        w.lblmessage.Text = "La Venta " + order + "\r Ya esta completada!!!!!";
                        w.btncancel.Visibility = Visibility.Collapsed;
                        w.ShowDialog();
                        txtticket.Text = string.Empty;
                        txtbarcode.Focus();
                        return;
                    }
                    // OpSave and ID are assigned before ShowOrder is called.
                    OpSave = 2;
                    ID = Convert.ToInt32(order);
                    ShowOrder();
                }
                txtticket.Text = string.Empty;
                txtbarcode.Focus();
            }
        }

        /// <summary>
        /// Before minimizing, the window's maximum size is set for the screen that holds the mouse
        /// cursor, not the window. On the primary screen the limit is the maximized primary-screen
        /// size; on any other screen there is no limit.
        /// </summary>
        private void btnmin_Click(object sender, RoutedEventArgs e)
        {
            System.Drawing.Point p = System.Windows.Forms.Cursor.Position;
            System.Windows.Forms.Screen scr = System.Windows.Forms.Screen.FromPoint(p);
            if (scr.Primary)
            {
                this.MaxHeight = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;
                this.MaxWidth = System.Windows.SystemParameters.MaximizedPrimaryScreenWidth;
            }
            else
            {
                this.MaxWidth = double.PositiveInfinity;
                this.MaxHeight = double.PositiveInfinity;
            }
            this.WindowState = WindowState.Minimized;
        }

        private void grdDetail_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {

        }

        private void grdDetail_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        private void grdDetail_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Opens a numeric dialog depending on which cell of the selected line was clicked: display
        /// position 4 sets the discount percent and position 1 sets the quantity. DisplayIndex is
        /// the column's current on-screen position. Menu rows and paid rows are ignored, and errors
        /// end the handler without a message.
        /// </summary>
        private void grdDetail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!btnFinish.IsEnabled) return;
            try
            {
                if (tblDetail.Rows.Count == 0) return;
                if ((object)grdDetail.CurrentColumn == null) return;

                if (tblDetail.Rows[grdDetail.SelectedIndex]["esmenu"].ToString() == "SI") return;
                if (tblDetail.Rows[grdDetail.SelectedIndex]["pagado"].ToString() == "SI") return;
                decimal preciooferta = 0;

                int opdirecarticulo = grdDetail.CurrentColumn.DisplayIndex;
                switch (opdirecarticulo)
                {
                    // Discount path: the percent is stored in dispercent, and the price is PrecioU
                    // or, on offer lines, the offer price for the current quantity. Example: qty
                    // 2, price 5.00, 10% gives disc "1.00" and Subtotal "9.00".
                    case 4:  //DISCOUNT
                        Wdisctip wdisc = new Wdisctip();
                        wdisc.opqty = 1;
                        wdisc.ShowDialog();
                        int fila = grdDetail.SelectedIndex;
                        if (fila >= 0 && wdisc.Ok)
                        {
                            decimal qty = Convert.ToDecimal(tblDetail.Rows[fila]["Qty"]);
                            tblDetail.Rows[fila]["dispercent"] = wdisc.Amount;

                            decimal precioref = 0;
                            decimal descuento = wdisc.Amount;
                            precioref = Convert.ToDecimal(tblDetail.Rows[fila]["PrecioU"]);
                            if (Convert.ToInt16(tblDetail.Rows[fila]["Enoferta"]) == 1)
                            {
                                preciooferta = precioOferta(tblDetail.Rows[fila]["ID"].ToString(), tblDetail.Rows[fila]["Tipoferta"].ToString(), qty);
                                if (preciooferta != 0)
                                {
                                    precioref = preciooferta;
                                    tblDetail.Rows[fila]["Price"] = preciooferta;
                                }
                            }

                            tblDetail.Rows[fila]["Price"] = precioref;
                            tblDetail.Rows[fila]["Qty"] = qty;
                            tblDetail.Rows[fila]["disc"] = ((qty * precioref) * descuento / 100).ToString("#,#0.00");

                            decimal t = (qty * precioref) - ((qty * precioref) * descuento / 100);
                            tblDetail.Rows[fila]["Subtotal"] = t.ToString("#,#0.00");

                            grdDetail.Focus();
                            CalTotal();
                        }
                        // The current column goes back to the first column and focus returns to
                        // the barcode box whether or not the dialog was confirmed.
                        grdDetail.CurrentColumn = grdDetail.Columns[0];
                        txtbarcode.Focus();
                        swPesoLeido = true;
                        break;
                    // Quantity path: the new quantity keeps the existing dispercent, and the offer
                    // price is looked up again for that quantity. Example: qty 3, price 4.00, 5%
                    // gives disc "0.60" and Subtotal "11.40".
                    case 1:   //QTY
                        Wdisctip wqty = new Wdisctip();
                        wqty.opqty = 3;
                        wqty.ShowDialog();
                        int fila1 = grdDetail.SelectedIndex;
                        if (fila1 >= 0 && wqty.Ok)
                        {
                            decimal qty = wqty.Amount;
                            tblDetail.Rows[fila1]["Qty"] = wqty.Amount;
                            decimal precio = 0;
                            decimal desc = Convert.ToDecimal(tblDetail.Rows[fila1]["dispercent"]);
                            precio = Convert.ToDecimal(tblDetail.Rows[fila1]["PrecioU"]);

                            if (Convert.ToInt16(tblDetail.Rows[fila1]["Enoferta"]) == 1)
                            {
                                preciooferta = precioOferta(tblDetail.Rows[fila1]["ID"].ToString(), tblDetail.Rows[fila1]["Tipoferta"].ToString(), qty);
                                if (preciooferta != 0)
                                {
                                    precio = preciooferta;
                                    tblDetail.Rows[fila1]["Price"] = preciooferta;
                                }
                            }

                            // Only the stored Price is rounded. disc and Subtotal use the
                            // unrounded precio and are rounded only by the "#,#0.00" format.
                            tblDetail.Rows[fila1]["Price"] = System.Math.Round(precio, 2);

                            tblDetail.Rows[fila1]["disc"] = ((qty * precio) * desc / 100).ToString("#,#0.00");
                            decimal t = (qty * precio) - ((qty * precio) * desc / 100);
                            tblDetail.Rows[fila1]["Subtotal"] = t.ToString("#,#0.00");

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
            catch (Exception bb)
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
        /// Adds the picked article as a line with quantity 1. args.Text is split on commas and its
        /// first part is used as the article code. Single quotes are doubled before the code goes
        /// into the SQL text.
        /// </summary>
        private void particulo_Selectarticulo(object sender, DialogEventArgs args)
        {
            string[] tt = args.Text.Split(',');

            string b = string.Empty;
            // The condition t.precio>0 in the WHERE clause drops articles that have no tariff row
            // or a zero price, despite the left join. When several tariffs match, only the first
            // returned row is used.
            b = " Select t.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.TIPOPROMOCION,a.ES_COMBO From ARTICULOS a " +
              " left join TARIFAS t on t.CODIGODEARTICULO=a.CODIGODEARTICULO " +
              "  Where t.precio>0 and  a.CODIGODEARTICULO='" + tt[0].Replace("'", "''") + "'";

            DataTable tab = new DataTable();
            tab = sqlaccfb.LoadTable(b);
            // No usable price means no line is added and the totals are left as they are.
            if (tab.Rows.Count == 0) return;

            DataRow rw = tblDetail.NewRow();
            rw["ID"] = tt[0];
            rw["Qty"] = 1;
            rw["Descrip"] = tab.Rows[0]["LABEL_VALUE"].ToString();
            rw["Subtotal"] = (Convert.ToDecimal(tab.Rows[0]["SALE_PRICE"])).ToString("#,#0.00");
            rw["TipoIva"] = tab.Rows[0]["TIPOIVA"].ToString();
            rw["Price"] = tab.Rows[0]["SALE_PRICE"].ToString();
            rw["Enoferta"] = tab.Rows[0]["ENOFERTA"].ToString();
            rw["Tipoferta"] = tab.Rows[0]["TIPOPROMOCION"].ToString();
            rw["Respon"] = 0;
            rw["HasRespon"] = false;
            rw["NoTax"] = false;
            rw["Qtymul"] = 1;
            rw["subopof"] = 0;
            rw["disc"] = 0;
            rw["disreason"] = string.Empty;
            rw["dispercent"] = 0;
            rw["escombo"] = tab.Rows[0]["ES_COMBO"].ToString();
            rw["esmenu"] = "NO";

            tblDetail.Rows.Add(rw);

            // The grid is bound again to the table's default view after the new row is added.
            grdDetail.ItemsSource = tblDetail.DefaultView;

            CalTotal();
        }

        private void txtbarcode_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Applies a loyalty discount only when the displayed total is at least 20; for example,
        /// 19.99 does nothing. The dialog opens with 8.00 filled in, and the confirmed percent goes
        /// to DiscLoyalty before CalTotal.
        /// </summary>
        private void btndiscount_Click(object sender, RoutedEventArgs e)
        {
            if (Convert.ToDecimal(lbltotal.Text) == 0) return;
            decimal totalcompra;
            totalcompra = Convert.ToDecimal(lbltotal.Text);
            if (totalcompra < 20) return;

            Wdisctip w = new Wdisctip();
            w.opqty = 1;
            w.lblPorcen.Text = "8.00";
            w.ShowDialog();
            if (!w.Ok) return;

            DiscLoyalty = Convert.ToDecimal(w.lblPorcen.Text);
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
        /// Shows a label report for the picked article. It first looks up the article's own EAN-13
        /// barcode on the configured tariff. If that finds nothing, it tries the separate barcode
        /// table, joined to the article and the same tariff, using any non-empty barcode.
        /// </summary>
        private void warticulos_SelectArticulo(object sender, DialogEventArgs args)
        {
            DataTable tabetiq = new DataTable();

            try
            {
                string[] tt = args.Text.Split(',');
                string aaa = "select a.CodigoDeArticulo, a.Descripcion,a.CodigoBarras_ean13,t.Precio from Articulos a " +
                    " inner join Tarifas t on t.CodigoDeArticulo = a.CodigoDeArticulo" +
                    " where  t.Tarifa= " + ParametersClass.CodTarifa + "  and  a.CodigoBarras_ean13<>''" +
                    " and  a.CodigoDeArticulo='" + tt[0].Trim().Replace("'", "''") + "'";
                tabetiq = sqlaccfb.LoadTable(aaa);
                if (tabetiq.Rows.Count == 0)
                {
                    aaa = " select c.CODIGODEARTICULO,a.DESCRIPCION, t.precio,c.CODIGOBARRAS CodigoBarras_ean13 from CODIGOSDEBARRAS c   " +
                          " inner join ARTICULOS a on a.CODIGODEARTICULO = c.CODIGODEARTICULO " +
                          " inner join  TARIFAS t on t.CODIGODEARTICULO = c.CODIGODEARTICULO  " +
                          " where  TRIM(t.Tarifa) = '" + ParametersClass.CodTarifa + "' and c.CODIGODEARTICULO='" + tt[0].Trim().Replace("'", "''") + "' " +
                          " and  c.CODIGOBARRAS <>'' ";

                    tabetiq = sqlaccfb.LoadTable(aaa);
                }
                // The report is loaded into the existing Report1 object and shown as a preview.
                // The printer settings apply only when the user prints from the preview.
                Report1.Load(System.AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\repetiq02.frx");
                Report1.RegisterData(tabetiq, "Table1");
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;

                Report1.PrintSettings.ShowDialog = false;
                Report1.Show();
            }
            catch (Exception bb)
            {
                WdialogmessageNuevo.Aviso(bb.Message, "Error", TipoMensaje.Error, this, "Entendido",false);
            }
        }

        /// <summary>
        /// The scale port is closed while the orders list is open and reopened afterwards. If
        /// reopening fails, the error is ignored.
        /// </summary>
        private void btnVentas_Click(object sender, RoutedEventArgs e)
        {
            if (PuertoBascula.IsOpen)
                PuertoBascula.Close();
            Wlistorders wo = new Wlistorders();
            wo.ShowDialog();
            try
            {
                if (!PuertoBascula.IsOpen)
                    PuertoBascula.Open();
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Sends a fixed five-byte command to the receipt printer. The bytes are copied into
        /// unmanaged memory because SendBytesToPrinter takes a pointer and a length, and the buffer
        /// is freed once the call returns.
        /// </summary>
        private void AbrirCajon()
        {
            try
            {
                byte[] DeviceCommand = new byte[] { 27, 112, 0, 25, 250 };
                IntPtr DeviceGeneralBuffer = new IntPtr();

                DeviceGeneralBuffer = Marshal.AllocCoTaskMem(5);
                Marshal.Copy(DeviceCommand, 0, DeviceGeneralBuffer, 5);

                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, DeviceGeneralBuffer, 5);
                Marshal.FreeCoTaskMem(DeviceGeneralBuffer);
            }
            catch (Exception ex)
            {
                WdialogmessageNuevo.Aviso(ex.Message, "Error", TipoMensaje.Error, this, "Entendido",false);
            }
        }

        private void btnAbrirCajon_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
        }

        private void btnVerPrecio_Click(object sender, RoutedEventArgs e)
        {
            WVerPrecioNuevo w = new WVerPrecioNuevo();
            w.ShowDialog();
        }

        /// <summary>
        /// Starts a weight reading for the selected line when its unit is not "UN". filaPeso
        /// records the row and the scale port is opened if needed.
        /// </summary>
        private void btnPesar_Click(object sender, RoutedEventArgs e)
        {
            if (!btnFinish.IsEnabled) return;
            if (grdDetail.SelectedIndex < 0) return;
            if (tblDetail.Rows.Count == 0) return;
            if (Convert.ToInt16(tblDetail.Rows[grdDetail.SelectedIndex]["Elim"]) == 1) return;
            if (tblDetail.Rows[grdDetail.SelectedIndex]["Unidad"].ToString() != "UN")
            {
                filaPeso = grdDetail.SelectedIndex;
                if (!PuertoBascula.IsOpen)
                    PuertoBascula.Open();
                // swPesoLeido is set to false only here; the edit paths in this file set it back
                // to true.
                swPesoLeido = false;
            }
        }

        /// <summary>
        /// Shift close is refused while a sale has lines and can still be finished. The window
        /// closes only if the close-shift dialog reports that the shift was closed.
        /// </summary>
        private void btnCierre_Click(object sender, RoutedEventArgs e)
        {
            if (tblDetail.Rows.Count != 0 && btnFinish.IsEnabled)
            {
                WdialogmessageNuevo we = new WdialogmessageNuevo();
                we.lblmessage.Text = "Debe concluir la Venta en curso antes del Cierre !!!";
                we.btncancel.Visibility = Visibility.Collapsed;
                we.ShowDialog();
                return;
            }
            WcloseshiftNuevo w = new WcloseshiftNuevo();
            w.ShowDialog();
            if (w.swShiftClose)
                Close();
        }

        /// <summary>
        /// swAparcar must be set before btnFinishFb_Click runs, because that handler is called
        /// directly with the same sender and arguments.
        /// </summary>
        private void BtnVerApar_Click(object sender, RoutedEventArgs e)
        {
            swAparcar = true;
            btnFinishFb_Click(sender, e);
        }

        /// <summary>
        /// A codcli of 0 after the dialog means no customer was chosen, and the current customer
        /// stays.
        /// </summary>
        private void BtnCliente_Click(object sender, RoutedEventArgs e)
        {
            WListaClientes w = new WListaClientes();
            w.swselec = true;
            w.ShowDialog();
            if (w.codcli != 0)
            {
                CUSTID = w.codcli;
                CustName = w.nomcli;
                lblcustomer.Text = "Cliente :" + CustName;
                swGuardar = true;
            }
        }

        /// <summary>
        /// Both cash handlers open the drawer first and then show the same dialog. They differ only
        /// in Tipo, which is 1 here and 2 in btnIngresoCaja_Click.
        /// </summary>
        private void btnRetiroCaja_Click_1(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
            WtranscajaNuevo w = new WtranscajaNuevo();
            w.Tipo = 1;
            w.op = 1;
            w.ShowDialog();
        }

        private void btnIngresoCaja_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
            WtranscajaNuevo w = new WtranscajaNuevo();
            w.Tipo = 2;
            w.op = 1;
            w.ShowDialog();
        }

        /// <summary>
        /// Removes every job waiting in the receipt printer's queue. This needs administer rights
        /// on that printer, and any failure, such as an unknown printer name, is shown as an error.
        /// </summary>
        private void btnElimcola_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (PrintServer ps = new PrintServer())
                {
                    using (PrintQueue pq = new PrintQueue(ps, ParametersClass.prnReceipt, PrintSystemDesiredAccess.AdministratePrinter))
                    {
                        pq.Purge();
                    }
                }
            }
            catch (Exception exc)
            {
                WdialogmessageNuevo.Aviso(exc.Message, "Error", TipoMensaje.Error, this, "Entendido",false);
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
        /// The on/off state is read from the button color. Background is compared by reference with
        /// the shared Brushes.Red instance set in the other branch, so any other brush counts as
        /// off and the click turns the surcharge on.
        /// </summary>
        private void btnRecargoFrio_Click(object sender, RoutedEventArgs e)
        {
            if (btnRecargoFrio.Background == System.Windows.Media.Brushes.Red)
            {
                btnRecargoFrio.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FF7579A2");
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
        /// The button's visibility is recomputed from swRecFrioAct each time the window is
        /// activated. Hidden keeps the button's space in the layout.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            if (ParametersClass.swRecFrioAct)
                btnRecargoFrio.Visibility = Visibility.Visible;
            else
                btnRecargoFrio.Visibility = Visibility.Hidden;
        }

    }
}
