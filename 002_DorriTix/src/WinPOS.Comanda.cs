/*
 * Sets up the point-of-sale window and manages the lines of the current order. Window_Loaded fixes
 * the thread culture, opens the scale's serial port, sets control visibility from ordertype and
 * OpSave, and loads the tables and labels. The add, minus and delete handlers edit the row of
 * tblDetail selected in grdDetail, recompute its price, discount and subtotal, commit with
 * AcceptChanges, call CalTotal and set swGuardar to flag unsaved changes. EnviarPrepa refuses to
 * run while swGuardar is set. Otherwise it reads the saved order's unsent lines from the database,
 * prints kitchen and bar tickets, and marks those lines as sent both in tblDetail and in
 * VENTA_DETALLE.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Windows;

namespace DorriTix
{
    public partial class WinPOS : Window
    {
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            decimal TotAfter;
            TotAfter = 0.0m;

            WMoneBill wm;
            string PrinterBilling = string.Empty;
            string strscript = "";
            DataTable tblif;
         
            // Forces en-US number formatting with '.' as decimal mark and ',' as group mark on
            // this thread. As a result ToString("#,#0.00") gives text such as "1,234.50", and
            // Convert.ToDecimal reads strings with '.' as the decimal mark.
            var ci = new System.Globalization.CultureInfo("en-US");            
            ci.NumberFormat.CurrencyDecimalSeparator = ".";
            ci.NumberFormat.CurrencyGroupSeparator = ",";
            ci.NumberFormat.NumberDecimalSeparator = ".";
            ci.NumberFormat.NumberGroupSeparator = ",";
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;

            // Workstation id, register id and register name are set to fixed values here, before
            // lblTiendaCaja below reads NombreCaja.
            ParametersClass.WorkSTID = 1;
            ParametersClass.CajaID = "100";
            ParametersClass.NombreCaja = "CAJA1";
               btnempleado.Visibility = Visibility.Visible;

            DataRow[] rowers;
            Wdialogmessage wdm;
            // Any exception from reading parameters or opening the scale port is swallowed, so the
            // window still loads without a scale. If ReadParameters throws, none of the port setup
            // runs.
            try
            {
                sqlaccfb.ReadParameters();
                filaPeso = -10;
                swPesoLeido = true;
                // Scale port: name from the BasculaCOM setting, 9600 baud, 8 data bits, no parity,
                // one stop bit, DTR and RTS raised. The handler is attached before Open;
                // SerialPort raises DataReceived on a secondary thread.
                PuertoBascula = new SerialPort();
                PuertoBascula.PortName = Properties.Settings.Default.BasculaCOM;
                PuertoBascula.BaudRate = 9600;
                PuertoBascula.Parity = Parity.None;
                PuertoBascula.StopBits = StopBits.One;
                PuertoBascula.DataBits = 8;
                PuertoBascula.DtrEnable = true;
                PuertoBascula.RtsEnable = true;
                PuertoBascula.DataReceived +=
                            new System.IO.Ports.SerialDataReceivedEventHandler(PuertoBascula_DataReceived);
                if (PuertoBascula.IsOpen) PuertoBascula.Close();
                PuertoBascula.Open();
            }catch(Exception)
            {

            }

            // btnRecargoFrio stays visible only when ParametersClass.swRecFrioAct is true.
            if (ParametersClass.swRecFrioAct == false)
                btnRecargoFrio.Visibility = Visibility.Hidden;

            pnlbtncateg.Visibility = Visibility.Visible;

            pnlbtnFavoritos.Visibility = Visibility.Visible;
            // tblFamArti keeps the codes of the articles whose Familia is '19'.
            tblFamArti = sqlaccfb.LoadTable("select Codigo, Familia from Articulos where Familia='19'");
            nrogrupo = 0;
            pesoanterior = 0.0m;
            ResponID = ParametersClass.UserID;

            lblTiendaCaja.Text = "Sucursal:"+ ParametersClass.WorkSTName+" - Caja:"+ ParametersClass.NombreCaja;

            // Table and zone controls start collapsed; only ordertype 2 shows them again in the
            // switch below.
            imgmesa.Visibility = Visibility.Collapsed;
            lblMesa.Visibility = Visibility.Collapsed;
            btnselMesa.Visibility = Visibility.Collapsed;
            imgzona.Visibility = Visibility.Collapsed;
            lblzona.Visibility = Visibility.Collapsed;

            // ordertype picks the heading. Type 2 also shows the table, zone and table-selection
            // controls, and type 9 hides the customer-name and employee buttons. Types 4, 5 and
            // any other value leave lbltypeorder unchanged.
            switch (ordertype)
            {
                case 2:
                    lbltypeorder.Text = "PARA LA MESA";
                    imgmesa.Visibility = Visibility.Visible;
                    lblMesa.Visibility = Visibility.Visible;
                    imgzona.Visibility = Visibility.Visible;
                    lblzona.Visibility = Visibility.Visible;
                    btnselMesa.Visibility = Visibility.Visible;
                    break;
                case 3:
                    lbltypeorder.Text = " DELIVERY ";
                    break;
                case 6:
                    lbltypeorder.Text = " PARA RECOGER ";
                    break;
                case 9:
                    lbltypeorder.Text = "PARA LLEVAR ";
                    btncustomername.Visibility = Visibility.Collapsed;
                    btnempleado.Visibility = Visibility.Collapsed;
                    break;
                case 4:
                        break;
                case 5:
                    break;
            }

            // Active tables joined to their area, with the area name aliased ZONA, ordered by area
            // then id. TABLEID is looked up in this table to fill the table and zone labels.
            tblMesas = sqlaccfb.LoadTable("Select m.ID, m.DESCRIPCION,a.AREA_NAME ZONA " +
                                          "  from MESAS m " +
                                          "  INNER join AREA_MESAS a on a.ID = m.AREA_ID " +
                                          " where Activa = 1 " +
                                          " ORder by a.AREA_NAME, m.id");
            // OpSave 2 loads an existing order for editing. OpSave 3 loads it with btnFinish,
            // discount and instructions disabled. Because the add, minus and delete handlers
            // return when btnFinish is disabled, case 3 also blocks every line edit.
            switch (OpSave)
            {
                case 1: //Venta normal
                    if (TABLEID != 0)
                    {
                        // The filter reads e.g. "ID=5" for TABLEID 5. When no active table
                        // matches, lblMesa and lblzona keep their previous text.
                        rowers = tblMesas.Select("ID=" + TABLEID.ToString());
                        if (rowers.Length != 0)
                        {
                            lblMesa.Text = rowers[0]["DESCRIPCION"].ToString();
                            lblzona.Text = "Zona :" + rowers[0]["ZONA"].ToString();
                        }
                    }
                    colpagado.Visibility = Visibility.Collapsed;

                    break;
                case 2: //Editar venta
                    ShowOrder();
                    break;
                case 3:
                    btnFinish.IsEnabled = false;
                    btndiscount.IsEnabled = false;
                    btninstruc.IsEnabled = false;
                    ShowOrder();
                    break;
            }

            txtbarcode.Focus();
            // Runs the category-forward click handler once on load, passing this method's sender
            // and arguments.
            btnforwardcate_Click(sender, e);

            // trEtiquetas is started only when at least one article has noetiqueta=1.
            tblEtReprin = sqlaccfb.LoadTable("Select codigodearticulo from Articulos where noetiqueta=1 ");
            if (tblEtReprin.Rows.Count > 0)
                trEtiquetas.Start();

            ParametersClass.swApagar = false;
            wdm = new Wdialogmessage();
            try
            {
                // swSincroCentral becomes true only for a new sale and only when exactly one
                // process named DorriTix is running. For other OpSave values it keeps its previous
                // value.
                if (OpSave == 1) //SOLO CUANDO ES UNA VENTA NUEVA
                {
                    ParametersClass.swSincroCentral = false;
                    if (System.Diagnostics.Process.GetProcessesByName("DorriTix").Length == 1)
                        ParametersClass.swSincroCentral = true;
                }
            }
            catch (Exception ex)
            {
                // Any error here is shown in a Wdialogmessage with its cancel button hidden.
                wdm.btncancel.Visibility = Visibility.Hidden;
                wdm.lblmessage.Text = "Error:"+ex.Message;
                wdm.ShowDialog();
            }
        }

        /// <summary>
        /// Raises the selected line's quantity by one step of its "Unidades" column.
        /// </summary>
        private void btnadd_Click(object sender, RoutedEventArgs e)
        {
          decimal VenRepre;              
            // Guards: read-only order, no selection, unit other than "UN", rows flagged Elim or
            // escombo, and menu rows ("esmenu" = "SI") are all left untouched.
            if (btnFinish.IsEnabled == false) return;
            if (grdDetail.SelectedIndex < 0) return;

            int rowerSelec = grdDetail.SelectedIndex;

            if (rowerSelec < 0) return;
            if (tblDetail.Rows[rowerSelec]["Unidad"].ToString() != "UN") return;
            if (Convert.ToInt16(tblDetail.Rows[rowerSelec]["Elim"]) == 1) return; // ELIMINADO POR OFERTA....
            if (Convert.ToInt16(tblDetail.Rows[rowerSelec]["escombo"]) == 1) return; // COMBO.....
            if (tblDetail.Rows[rowerSelec]["esmenu"].ToString() == "SI") return; // MENU ......
            if (rowerSelec >= 0) {
                decimal Punita, cantidad, Vendida, Dpercent, Subtot;
                int CantidadPedir1 = 0;

                // Example: Unidades 1 and Qty 2 give a new Qty of 3. CantRe grows by 1 per click
                // whatever Unidades is.
                CantidadPedir1  = Convert.ToInt16(tblDetail.Rows[rowerSelec]["Unidades"]);

                Vendida = Convert.ToDecimal(tblDetail.Rows[rowerSelec]["Qty"]);
                VenRepre = Convert.ToDecimal(tblDetail.Rows[rowerSelec]["CantRe"]);

                // Lines with a negative quantity are not increased.
                if (Vendida < 0) return;
                Dpercent = Convert.ToDecimal(tblDetail.Rows[rowerSelec]["dispercent"]);
                Punita = Convert.ToDecimal(tblDetail.Rows[rowerSelec]["PrecioU"]);
                Vendida = Vendida + CantidadPedir1;
                VenRepre = VenRepre + 1;
                // An offer line is repriced at the new quantity. A nonzero precioOferta result
                // becomes the unit price and codoferta goes into "oferta". A zero result restores
                // Price from PrecioU and clears "oferta". PrecioU itself never changes here.
                if (tblDetail.Rows[rowerSelec]["Enoferta"].ToString() == "1")
                {
                    decimal price;
                    price = precioOferta(tblDetail.Rows[rowerSelec]["ID"].ToString(), tblDetail.Rows[rowerSelec]["Tipoferta"].ToString(), Vendida);
                    if (price != 0)
                    {
                        Punita = price;
                        tblDetail.Rows[rowerSelec]["Price"] = price.ToString("#,#0.00");
                        tblDetail.Rows[rowerSelec]["oferta"] = codoferta;
                    }
                    else
                    {
                        tblDetail.Rows[rowerSelec]["Price"] = Punita.ToString("#,#0.00");
                        tblDetail.Rows[rowerSelec]["oferta"] = "";
                    }
                }

                tblDetail.Rows[rowerSelec]["Qty"] = Vendida;
                
                // Example: Qty 3, Punita 10.00 and dispercent 10 give disc 3.00 and Subtotal 27.00
                // (30.00 minus 3.00).
                tblDetail.Rows[rowerSelec]["disc"] = (Vendida * Punita * Dpercent / 100).ToString("#,#0.00");
                cantidad = Vendida * Punita;
                cantidad -= Vendida * Punita * Dpercent / 100;
                Subtot = cantidad;
                tblDetail.Rows[rowerSelec]["Subtotal"] = Subtot.ToString("#,#0.00");

                // A line whose envprep is neither "NO" nor empty has already gone to preparation.
                // It is marked "RE", which EnviarPrepa's first filter leaves out, and CantRe keeps
                // the extra count; EnviarPrepa resets it to 0 when the line is sent.
                if (tblDetail.Rows[rowerSelec]["envprep"].ToString() != "NO" && 
                    tblDetail.Rows[rowerSelec]["envprep"].ToString() != "")
                {
                    tblDetail.Rows[rowerSelec]["envprep"] = "RE";
                    tblDetail.Rows[rowerSelec]["CantRe"] = VenRepre;
                }
                // AcceptChanges commits the edits before CalTotal runs.
                tblDetail.AcceptChanges();
                grdDetail.Focus();

                CalTotal();
                }
            // swGuardar = true blocks EnviarPrepa until the flag is cleared again. It is set even
            // when a guard inside the block skipped the change.
            swGuardar = true;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Lowers the selected line's quantity by one "Unidades" step, with the same guards as
        /// btnadd_Click.
        /// </summary>
        private void btnminus_Click(object sender, RoutedEventArgs e)
        {
            if (btnFinish.IsEnabled == false) return;
            if (grdDetail.SelectedIndex < 0) return;    
            int rowerSelec = grdDetail.SelectedIndex;
            if (rowerSelec < 0) return;
            if (tblDetail.Rows[rowerSelec]["Unidad"].ToString() != "UN") return;
            if (Convert.ToInt16(tblDetail.Rows[rowerSelec]["Elim"]) == 1) return; // ELIMINADO POR OFERTA....
            if (Convert.ToInt16(tblDetail.Rows[rowerSelec]["escombo"]) == 1) return; // COMBO.....
            if (tblDetail.Rows[rowerSelec]["esmenu"].ToString() == "SI") return; // MENU ......
            if (rowerSelec >= 0)
            {
                decimal price, cantidad, Vendida, Punita, Dpercent;

                int cantidadpedir = Convert.ToInt16(tblDetail.Rows[rowerSelec]["Unidades"]);

                Vendida = Convert.ToDecimal(tblDetail.Rows[rowerSelec]["Qty"]);
                Dpercent = Convert.ToDecimal(tblDetail.Rows[rowerSelec]["dispercent"]);

                // The quantity only drops while it exceeds one step. With Unidades 1, Qty 3
                // becomes 2, but Qty 1 stays 1. Price, discount and subtotal are recomputed and
                // the line is re-marked even when Qty did not change.
                if (Vendida > cantidadpedir) {
                    Vendida = Vendida - cantidadpedir;
                }        
                Punita = Convert.ToDecimal(tblDetail.Rows[rowerSelec]["PrecioU"]);

                // The offer price is re-evaluated at the reduced quantity, as in btnadd_Click.
                if (tblDetail.Rows[rowerSelec]["Enoferta"].ToString() == "1")
                {                   
                    decimal pricenew;

                    pricenew = precioOferta(tblDetail.Rows[rowerSelec]["ID"].ToString(),
                                            tblDetail.Rows[rowerSelec]["Tipoferta"].ToString(), Vendida);
                    if (pricenew != 0)
                    {
                        Punita = pricenew;
                        tblDetail.Rows[rowerSelec]["Price"] = pricenew.ToString("#,#0.00");
                        tblDetail.Rows[rowerSelec]["oferta"] = codoferta;
                    }
                    else
                    {
                        tblDetail.Rows[rowerSelec]["Price"] = Punita.ToString("#,#0.00");
                        tblDetail.Rows[rowerSelec]["oferta"] = "";
                    }
                }

                // Price is rewritten with the unit price actually used: the offer price when one
                // applied, otherwise PrecioU.
                tblDetail.Rows[rowerSelec]["Price"] = Punita.ToString("#,#0.00");
                tblDetail.Rows[rowerSelec]["Qty"] = Vendida;

                tblDetail.Rows[rowerSelec]["disc"] = (Vendida * Punita * Dpercent / 100).ToString("#,#0.00");
                cantidad = Vendida * Punita;
                cantidad -= Vendida * Punita * Dpercent / 100;
                tblDetail.Rows[rowerSelec]["Subtotal"] = cantidad.ToString("#,#0.00");

                // Sent lines are re-marked "RE". Unlike btnadd_Click, CantRe is not touched here.
                if (tblDetail.Rows[rowerSelec]["envprep"].ToString() != "NO" && 
                    tblDetail.Rows[rowerSelec]["envprep"].ToString() != "")
                {
                    tblDetail.Rows[rowerSelec]["envprep"] = "RE";
                }

                tblDetail.AcceptChanges();
                grdDetail.Focus();

                CalTotal();
                }
            swGuardar = true;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Deletes every row of tblDetail whose grupocombo equals idgrupo, then commits. grupocombo
        /// must convert to Int16 for every row.
        /// </summary>
        private void ElimCombo(int idgrupo)
        {
            foreach (DataRow row in tblDetail.Rows)
            {
                if (idgrupo == Convert.ToInt16(row["grupocombo"])) row.Delete();
            }
            tblDetail.AcceptChanges();
        }

        /// <summary>
        /// Deletes the selected line, or its whole menu group. Lines with "pagado" = "SI" are never
        /// deleted.
        /// </summary>
        private void btndel_Click(object sender, RoutedEventArgs e)
        {
            if (btnFinish.IsEnabled == false) return;
            if (grdDetail.SelectedIndex < 0) return;    
            int rowerSelec = grdDetail.SelectedIndex;
            string menuoperacion = tblDetail.Rows[rowerSelec]["esmenu"].ToString();

            string Ispaid = tblDetail.Rows[rowerSelec]["pagado"].ToString();
            if (Ispaid == "SI") return;
            if (rowerSelec >= 0) {
                // A menu row with a grupocombo above 0 removes every row sharing that grupocombo.
                // The loop runs backwards so the remaining indexes stay valid even when Delete
                // removes an Added-state row at once.
                if (Convert.ToInt16(tblDetail.Rows[rowerSelec]["grupocombo"]) > 0 &&
                    menuoperacion == "SI")
                {
                    string id = tblDetail.Rows[rowerSelec]["grupocombo"].ToString();
                    for (int i = tblDetail.Rows.Count -1; i >= 0 ; i--)
                    {
                        DataRow row = tblDetail.Rows[i];
                        if (row["grupocombo"].ToString() == id) row.Delete();
                    }
                    tblDetail.AcceptChanges();
                    swGuardar = true;
                    CalTotal();
                    // The menu path returns here, after committing and recalculating, without
                    // resetting swPesoLeido or refocusing txtbarcode.
                    return;
                }
                tblDetail.Rows.RemoveAt(rowerSelec);
                tblDetail.AcceptChanges();
            }
            else
            {
                if (tblDetail.Rows.Count != 0)
                {
                    DataRow rowers;
                    rowers = tblDetail.NewRow();
                    rowers = tblDetail.Rows[tblDetail.Rows.Count - 1];
                    rowers["Qty"] = -Convert.ToDecimal(rowers["Qty"]);
                    tblDetail.Rows.InsertAt(rowers, tblDetail.Rows.Count - 1);
                    tblDetail.AcceptChanges();
                }
            }
            // After a single-line delete, the weight flag is reset, totals are recomputed and the
            // order is flagged unsaved.
            swPesoLeido = true;
            CalTotal();
            swGuardar = true;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Resets the window for a fresh sale. It clears all lines, recomputes totals, and sets the
        /// anonymous customer with phone "000" and id 0. It zeroes delivery charge, loyalty
        /// discount, discount, tip and gift amount. ordertype becomes 4, printed as COUNTER on
        /// preparation tickets, and OpSave becomes 1 so the next save is treated as a new sale.
        /// CalTotal runs before the monetary fields are zeroed.
        /// </summary>
        private void nuevaventa()
        {
                swPesoLeido = true;
                tblDetail.Rows.Clear();

                CalTotal();
                CustPhone = "000";
                lblcustomer.Text = "Cliente:ANONIMO";
                CustName = "ANONIMO";
                CUSTID = 0;
                DeliveryCharge = 0.0m;
                ordertype = 4;
                OpSave = 1;
                DiscLoyalty = 0.0m;
                opselitem = 1;
                Discount = 0.0m;
                Tip = 0.0m;
                GiftAmount = 0.0m;
        }


        /// <summary>
        /// Sends the saved order's unsent lines to the kitchen and/or bar. It needs a nonzero
        /// IDVenta (an order already saved) and swGuardar false (no pending edits); each check
        /// shows a warning and returns.
        /// </summary>
        private void EnviarPrepa(int IDVenta,bool swEnviarTodos)
        {
            DataRow[] rower;
            
            DataTable Tbl = null;
            string cadSQL = "";
            if (IDVenta == 0)
            {
                MessageBox.Show("Debe Grabar la orden para Enviar a Preparacion!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (swGuardar == true)
            {
                MessageBox.Show("Debe Grabar la orden para Enviar a Preparacion!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string strselect;
                // path2 is the folder of the running executable; the report templates are loaded
                // from its Reportes subfolder.
                string path2 = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

                // The Length check avoids CopyToDataTable, which throws on an empty row set.
                if (tblDetail.Select("envprep <> 'NO' AND envprep <> 'RE' ").Length != 0)
                    Tbl = tblDetail.Select("envprep <> 'NO' AND envprep <> 'RE'").CopyToDataTable() ;



                // The kitchen query unions two selects over the order's lines still marked
                // ENV_PREP='NO'. The first catches lines whose own article (ITEM_ID) routes to
                // COCINA. The second catches lines whose parent article (SUBOP_OF) routes there,
                // so sub-options follow their parent's station. UNION drops duplicate rows, and
                // "Order by 27" sorts by the 27th output column.
                if (ParametersClass.ImpriCocina == true)
                {
                    cadSQL = " select oh.ORDER_NO, oh.ORDER_ID, oh.ORDER_DATE, " +
                             "        oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
                             "        OH.DELIVERY_CHARGE,d.*,tb.DESCRIPCION TABLE_NAME " +
                             " from VENTA_CABECERA oh " +
                             "   inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO" +
                             "   inner  join ARTICULOS a on a.codigo = d.ITEM_ID " +
                             "   left   join MESAS tb on oh.TABLE_ID = tb.ID " +
                             "   where oh.ORDER_NO =" + IDVenta.ToString() +
                             " and d.ENV_PREP='NO' and a.ENVIAR_PREP = 'COCINA' " +
                             "   union" +
                             " select oh.ORDER_NO,oh.ORDER_ID,oh.ORDER_DATE," +
                             "        oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total," +
                             "        OH.DELIVERY_CHARGE, d.*, tb.DESCRIPCION TABLE_NAME " +
                             "  from VENTA_CABECERA oh" +
                             "   inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO" +
                             "   inner join ARTICULOS a on a.codigo = d.SUBOP_OF " +
                             "   left  join MESAS tb on oh.TABLE_ID = tb.ID " +
                             "   where oh.ORDER_NO =" + IDVenta.ToString() +
                             " and d.ENV_PREP='NO' and a.ENVIAR_PREP = 'COCINA'" +
                             "   Order by 27";

                    DataTable tblkit;
                    tblkit = sqlaccfb.LoadTable(cadSQL);

                    if (tblkit.Rows.Count != 0)
                    {
                        // Each tblDetail row is matched to a ticket row by item and item number,
                        // e.g. "ITEM_ID=120 AND NUMBEROFITEM=3". Matched rows become "A COCINA"
                        // with CantRe 0.
                        for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                        {
                            strselect = "ITEM_ID=" + tblDetail.Rows[i]["ID"].ToString() +
                                        " AND NUMBEROFITEM=" + tblDetail.Rows[i]["nroitem"].ToString();
                            rower = tblkit.Select(strselect);
                            if (rower.Length != 0)
                            {
                                    tblDetail.Rows[i]["envprep"] = "A COCINA";
                                tblDetail.Rows[i]["CantRe"] = 0;
                            }
                        }
                        tblDetail.AcceptChanges();
                        string ordertypestr;
                        ordertypestr = "";
                        // Converts ordertype into the ticket label. Values without a case, such as
                        // 8, leave an empty label.
                        switch (ordertype.ToString())
                        {
                            case "1":
                                ordertypestr = "BAR";
                                break;
                            case "2":
                                ordertypestr = " PARA LA MESA";
                                break;
                            case "3":
                                ordertypestr = "DELIVERY";
                                break;
                            case "4":
                                ordertypestr = "COUNTER";
                                break;
                            case "5":
                                ordertypestr = "DRIVE-THRU";
                                break;
                            case "6":
                                ordertypestr = " PARA RECOGER";
                                break;
                            case "7":
                                ordertypestr = "RETAIL";
                                break;
                            case "9":
                                ordertypestr = " PARA LLEVAR ";
                                break;
                        }

                        if (tblkit.Rows.Count != 0)
                        {
                            // The kitchen ticket gets company, address, phones and order type as
                            // parameters and tblkit as data source "Table".
                            // ImpresionTicket.FijarAlto runs on the report before it prints on the
                            // ImpresoraCocina printer.
                            Report1 = new FastReport.Report();
                            Report1.Load(path2 + "\\Reportes\\RepOrderCocina.frx");
                            Report1.SetParameterValue("Company", ParametersClass.Company);
                            Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                            Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);

                            Report1.SetParameterValue("OrderType", ordertypestr);
                            Report1.RegisterData(tblkit, "Table");

                            ImpresionTicket.FijarAlto(Report1);

                            Report1.PrintSettings.Printer = Properties.Settings.Default.ImpresoraCocina;
                            Report1.Print();
                        }

                        // Marks the order's 'NO' lines as 'A COCINA' when their item, or its
                        // SUBOP_OF parent, routes to COCINA, matching on cab_id and item_id only.
                        // The update runs after printing, so an exception before it leaves those
                        // lines at 'NO' in the database.
                        sqlaccfb.ExeSqltran("update VENTA_DETALLE d1 " +
                                            " set d1.ENV_PREP = 'A COCINA' " +
                                            " where d1.CAB_ID = " + IDVenta.ToString() + " and d1.ENV_PREP = 'NO'" +
                                            " and EXISTS " +
                                            "      ( " +
                                            "      select d.ITEM_ID, d.ENV_PREP " +
                                            "      from VENTA_DETALLE d " +
                                            "           inner join ARTICULOS a on a.codigo = d.ITEM_ID" +
                                            "       where d.CAB_ID = " + IDVenta.ToString() +
                                            " and             a.ENVIAR_PREP = 'COCINA' and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID" +
                                            "       union" +
                                            "      select d.ITEM_ID,d.ENV_PREP " +
                                            "       from VENTA_DETALLE d" +
                                            "       inner join ARTICULOS a on a.codigo = d.SUBOP_OF" +
                                            "      where d.CAB_ID =" + IDVenta.ToString() +
                                            " and             a.ENVIAR_PREP = 'COCINA'" +
                                            "      and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID);");
                    }
                   
                }

                // The bar branch repeats the kitchen flow with BARRA, "A BARRA", RepOrderBarra.frx
                // and the ImpresoraBAR printer. When both ImpriCocina and ImpriBarra are set, the
                // kitchen branch runs first.
                if (ParametersClass.ImpriBarra == true)
                {
                    cadSQL = " select oh.ORDER_NO,oh.ORDER_ID,oh.ORDER_DATE," +
                             "        oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total, " +
                             "        OH.DELIVERY_CHARGE, d.*,tb.DESCRIPCION TABLE_NAME " +
                             " from VENTA_CABECERA oh " +
                             "   inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO" +
                             "   inner  join ARTICULOS a on a.codigo = d.ITEM_ID " +
                             "   left   join MESAS tb on oh.TABLE_ID = tb.ID " +
                             "   where oh.ORDER_NO =" + IDVenta.ToString() +
                             " and d.ENV_PREP='NO' and a.ENVIAR_PREP = 'BARRA' " +
                             "   union" +
                             " select oh.ORDER_NO,oh.ORDER_ID,oh.ORDER_DATE," +
                             "        oh.USER_ID,oh.TABLE_ID,oh.customer_name,oh.total," +
                             "        OH.DELIVERY_CHARGE, d.*, tb.DESCRIPCION TABLE_NAME " +
                             "  from VENTA_CABECERA oh" +
                             "   inner join VENTA_DETALLE d on d.CAB_ID = oh.ORDER_NO" +
                             "   inner join ARTICULOS a on a.codigo = d.SUBOP_OF " +
                             "   left  join MESAS tb on oh.TABLE_ID = tb.ID " +
                             "   where oh.ORDER_NO =" + IDVenta.ToString() +
                             " and d.ENV_PREP='NO' and a.ENVIAR_PREP = 'BARRA'" +
                             "   Order by 27";

                    DataTable tblkit;
                    tblkit = sqlaccfb.LoadTable(cadSQL);

                    if (tblkit.Rows.Count != 0)
                    {
                        for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                        {
                            rower = tblkit.Select("ITEM_ID=" + tblDetail.Rows[i]["ID"].ToString() +
                                                    " AND NUMBEROFITEM=" + tblDetail.Rows[i]["nroitem"].ToString());
                            if (rower.Length != 0)
                            {
                                    tblDetail.Rows[i]["envprep"] = "A BARRA";
                                tblDetail.Rows[i]["CantRe"] = 0;
                            }
                        }
                        tblDetail.AcceptChanges();
                        string ordertypestr;
                        ordertypestr = "";
                        switch (ordertype.ToString())
                        {
                            case "1":
                                ordertypestr = "BAR";
                                break;
                            case "2":
                                ordertypestr = " PARA LA MESA";
                                break;
                            case "3":
                                ordertypestr = "DELIVERY";
                                break;
                            case "4":
                                ordertypestr = "COUNTER";
                                break;
                            case "5":
                                ordertypestr = "DRIVE-THRU";
                                break;
                            case "6":
                                ordertypestr = " PARA RECOGER";
                                break;
                            case "7":
                                ordertypestr = "RETAIL";
                                break;
                            case "9":
                                ordertypestr = " PARA LLEVAR ";
                                break;
                        }
                        if (tblkit.Rows.Count != 0)
                        {
                            Report1 = new FastReport.Report();
                            Report1.Load(path2 + "\\Reportes\\RepOrderBarra.frx");
                            Report1.SetParameterValue("Company", ParametersClass.Company);
                            Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                            Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                            Report1.SetParameterValue("OrderType", ordertypestr);
                            Report1.RegisterData(tblkit, "Table");
                            ImpresionTicket.FijarAlto(Report1);
                            Report1.PrintSettings.Printer = Properties.Settings.Default.ImpresoraBAR;
                                               
                            Report1.Print();
                        }

                        sqlaccfb.ExeSqltran("update VENTA_DETALLE d1 " +
                                            " set d1.ENV_PREP = 'A BARRA' " +
                                            " where d1.CAB_ID = " + IDVenta.ToString() + " and d1.ENV_PREP = 'NO'" +
                                            " and EXISTS " +
                                            "      ( " +
                                            "      select d.ITEM_ID, d.ENV_PREP " +
                                            "      from VENTA_DETALLE d " +
                                            "           inner join ARTICULOS a on a.codigo = d.ITEM_ID" +
                                            "       where d.CAB_ID = " + IDVenta.ToString() +
                                            " and             a.ENVIAR_PREP = 'BARRA' and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID" +
                                            "       union" +
                                            "      select d.ITEM_ID,d.ENV_PREP " +
                                            "       from VENTA_DETALLE d" +
                                            "       inner join ARTICULOS a on a.codigo = d.SUBOP_OF" +
                                            "      where d.CAB_ID =" + IDVenta.ToString() +
                                            " and             a.ENVIAR_PREP = 'BARRA'" +
                                            "      and d1.cab_id = d.CAB_ID and d1.item_id = d.ITEM_ID);");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception in either branch ends the method with this message. Work already
                // done by the kitchen branch stays in place if the bar branch fails.
                MessageBox.Show("Error :" + ex.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
