/*
 * Loads an existing order into the sales window's line table, prepares the window when it opens,
 * and lets the cashier change or remove lines. Window_Loaded sets a dot-decimal culture, opens the
 * scale's serial port and loads lookup tables. Depending on OpSave it either prepares a fresh
 * order or calls ShowOrder, which copies the order's header and detail rows from the database into
 * tblDetail and then calls CalTotal. The plus, minus and delete handlers edit the selected
 * tblDetail row in place, set swGuardar and call CalTotal again; all three return at once while
 * btnFinish is disabled. nuevaventa empties the lines and resets customer and amount fields to an
 * anonymous sale.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Windows.Threading;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;
using Microsoft.Win32;
using System.Management;
using System.IO.Compression;
using System.Data.OleDb;
using System.Diagnostics;
using System.Media;

namespace DorriTix
{
    public partial class WinPOSNuevo : Window
    {
        /// <summary>
        /// Rebuilds the order whose number is in ID. It reads one header row joined with customer,
        /// loyalty type, table and area, and fills labels and fields from it. It then reads the
        /// detail lines in NUMBEROFITEM order and appends them to tblDetail. Any exception inside
        /// the try is shown in an error dialog, and the remaining steps are skipped. This includes
        /// an ID with no header row, because Rows[0] throws.
        /// </summary>
        private void ShowOrder()
        {
            // This runs before the try, so an exception here is not caught by the error dialog
            // below.
            _yaCobrado = SaldoComanda.CobradoDe(sqlaccfb, ID);
            decimal qprevia = 0;
            DataTable tmpbl = new DataTable();
            string p1="";
            
            DataRow[] filas;
            decimal cantaux = 0;

            string strsql = "Select Oh.*,cus.ADDRESS,l.DESCRIP,l.L_VALUE,l.RESET_POINTS_ON , m.DESCRIPCION MESA ,z.AREA_NAME ZONA " +
                            " from VENTA_CABECERA Oh " +
                            " LEFT Join CLIENTES cus on Oh.CUSTOMER_ID=cus.CUSTOMER_ID " +
                            " LEFT Join LOYALTY_TYPES l on l.ID=cus.LOYALTY_TYPE " +
                            " LEFT Join mesas m on m.ID=oh.TABLE_ID " +
                            " LEFT Join AREA_MESAS z on z.ID =m.AREA_ID " +
                            " WHERE oh.ORDER_NO=" + ID.ToString(); 
            try
            {
                tmpbl = sqlaccfb.LoadTable(strsql);
                // A completed order disables and hides the editing buttons. Disabling btnFinish
                // also blocks btnadd, btnminus and btndel, because each of them returns while
                // btnFinish is disabled.
                if (Convert.ToBoolean(tmpbl.Rows[0]["ORDER_COMPLETED"]))
                {
                    btnFinish.IsEnabled = false;
                    btnselMesa.IsEnabled = false;
                    btninstruc.IsEnabled = false;
                    btndiscount.IsEnabled = false;
                    btnCliente.IsEnabled = false;
                    btnGrabar.IsEnabled = false;

                    btnFinish.Visibility = Visibility.Hidden;
                    btnselMesa.Visibility = Visibility.Hidden;
                    btninstruc.Visibility = Visibility.Hidden;
                    btndiscount.Visibility = Visibility.Hidden;
                    btnCliente.Visibility = Visibility.Hidden;
                    btnGrabar.Visibility = Visibility.Hidden;
                }
                else
                {
                    // Only btnFinish is re-enabled here; the other buttons keep whatever state
                    // they already had.
                    btnFinish.IsEnabled = true;
                }
                // A blank name leaves lblcustomer and CustName with their previous values.
                if(tmpbl.Rows[0]["CUSTOMER_NAME"].ToString().Trim() != string.Empty)
                {  
                    lblcustomer.Text = "Cliente: " + tmpbl.Rows[0]["CUSTOMER_NAME"].ToString();
                    CustName = tmpbl.Rows[0]["CUSTOMER_NAME"].ToString();
                }
                Tip = Convert.ToDecimal(tmpbl.Rows[0]["TOTAL_TIP"]);
                // The tip is folded into BeforeTotal, so TOTAL 50.00 with TOTAL_TIP 5.00 gives
                // 55.00.
                BeforeTotal = Convert.ToDecimal(tmpbl.Rows[0]["TOTAL"]) + Tip;

                p1 = sqlaccfb.Decrypt(tmpbl.Rows[0]["CCARD_ID"].ToString(), "DECRYPT_KEY_PLACEHOLDER");
                // When the decrypted value has content, its last four characters go to CCEpx and
                // the rest go to CardNumber; a 10-character value splits into 6 and 4. An empty or
                // one-character value leaves both fields unchanged.
                if (p1.Length > 1)
                {
                    CCEpx = p1.Substring(p1.Length - 4, 4);
                    CardNumber = p1.Substring(0, p1.Length - 4);
                }


                // Convert.ToInt32 and Convert.ToDecimal throw on DBNull, so these header columns
                // must be filled; otherwise the catch below shows the error.
                CUSTID = Convert.ToInt32(tmpbl.Rows[0]["CUSTOMER_ID"]);
                TABLEID = Convert.ToInt32(tmpbl.Rows[0]["TABLE_ID"]);
                ResponID = tmpbl.Rows[0]["RESPONSIBLE"].ToString();
                DiscLoyalty = Convert.ToDecimal(tmpbl.Rows[0]["DISC_VALUE"]);

                // RESET_POINTS_ON is null when the customer or loyalty type has no match in the
                // left joins, and then the shared ParametersClass value becomes 0.
                if (Convert.IsDBNull(tmpbl.Rows[0]["RESET_POINTS_ON"]))
                    ParametersClass.ResetPointOn = 0;
                else
                    ParametersClass.ResetPointOn = Convert.ToDecimal(tmpbl.Rows[0]["RESET_POINTS_ON"]);

                if (Convert.IsDBNull(tmpbl.Rows[0]["GIFT_VALUE"]))
                    GiftAmount = 0;
                else
                    GiftAmount = Convert.ToDecimal(tmpbl.Rows[0]["GIFT_VALUE"]);

                // Table and zone markers are hidden first; only ORDER_TYPE "2" shows them again.
                imgmesa.Visibility = Visibility.Hidden;
                lblMesa.Visibility = Visibility.Hidden;
                imgzona.Visibility = Visibility.Hidden;
                lblzona.Visibility = Visibility.Hidden;

                // ORDER_TYPE is compared as trimmed text. Any value other than 2, 3, 6 or 9 leaves
                // lbltypeorder as it was.
                switch (tmpbl.Rows[0]["ORDER_TYPE"].ToString().Trim())
                {
                    case "2":
                        lbltypeorder.Text =" PARA LA MESA ";
                        imgmesa.Visibility = Visibility.Visible;
                        lblMesa.Visibility = Visibility.Visible;
                        lblMesa.Text = tmpbl.Rows[0]["MESA"].ToString();

                        btnselMesa.Visibility = Visibility.Visible;

                        imgzona.Visibility = Visibility.Visible;
                        lblzona.Visibility = Visibility.Visible;
                        lblzona.Text ="Zona :"+ tmpbl.Rows[0]["ZONA"].ToString();

                        btnselMesa.Visibility = Visibility.Visible;

                        break;

                    case "3":
                        lbltypeorder.Text = " DELIVERY ";
                        break;

                    case "6":
                        lbltypeorder.Text = " PARA RECOGER ";
                        break;

                    case "9":
                        lbltypeorder.Text = " PARA LLEVAR ";
                        break;
                }

                ordertype = Convert.ToInt16(tmpbl.Rows[0]["ORDER_TYPE"]);

                // The constant column filtrar starts at 0 on every row and is set to 1 to mark
                // lines that are merged into tblDetail instead of being added.
                tmpbl = sqlaccfb.LoadTable("Select od.*,a.TIPOIVA,a.ENOFERTA ,A.TIPOPROMOCION,a.ES_COMBO,a.UNIDADDEMEDIDA,0 filtrar from "+
                                            "VENTA_DETALLE od  left join ARTICULOS a on a.CODIGO=od.ITEM_ID "+
                                            " WHERE CAB_ID=" + ID.ToString()+" order by od.NUMBEROFITEM asc ");

                // Without swTicket, tblDetail is cleared and every detail line is loaded fresh.
                // With swTicket, items already in tblDetail are merged. For example, an existing
                // Qty of 2 plus a loaded Qty of 3 for the same ITEM_ID gives 5, and the loaded row
                // is then dropped.
                if (!swTicket)
                    tblDetail.Rows.Clear();
                else
                {
                    for (int j = 0; j <= tmpbl.Rows.Count - 1; j++)
                    {
                        
                        filas = tblDetail.Select("ID='" + tmpbl.Rows[j]["ITEM_ID"].ToString() + "'");
                        if (filas.Length != 0)
                        {
                            tmpbl.Rows[j]["filtrar"] = 1;

                        }

                    }
                    // Commits the filtrar marks before the tables are searched again.
                    tmpbl.AcceptChanges();

                    for (int j = 0; j <= tblDetail.Rows.Count - 1; j++)
                    {                        
                        // Only the first matching loaded row's Qty is added to each tblDetail row,
                        // while every matching loaded row was marked and is removed below.
                        filas = tmpbl.Select("ITEM_ID='" + tblDetail.Rows[j]["ID"].ToString() + "'");
                        if (filas.Length != 0)
                        {
                            qprevia = Convert.ToDecimal(tblDetail.Rows[j]["Qty"]);
                            tblDetail.Rows[j]["Qty"] = qprevia + Convert.ToDecimal(filas[0]["Qty"]);
                        }
                    }

                    tblDetail.AcceptChanges();

                }
                // Borro las filas duplicadas
                DataRow[] XX = tmpbl.Select("filtrar=1");
                // XX is a separate array, so deleting its rows does not disturb the loop;
                // AcceptChanges then removes the rows from tmpbl.
                foreach (DataRow row in XX)
                {
                    row.Delete();
                }
                tmpbl.AcceptChanges();
                // The paid column stays hidden unless at least one loaded line has PAID = 1.
                colpagado.Visibility = Visibility.Hidden;
                for (int j = 0; j <= tmpbl.Rows.Count - 1; j++)
                {
                    // Each remaining detail line becomes one tblDetail row. Amounts are stored as
                    // text formatted with "#,#0.00" under the thread culture, so 1234.5 becomes
                    // "1,234.50".
                    DataRow nrow = tblDetail.NewRow();
                    nrow["ID"] = tmpbl.Rows[j]["ITEM_ID"].ToString();
                    nrow["nroitem"] = tmpbl.Rows[j]["NUMBEROFITEM"].ToString();
                    // A null partial-payment id is stored as 0.
                    nrow["idpagopar"] = tmpbl.Rows[j]["ID_PAGO_PAR"] == DBNull.Value ? 0 : Convert.ToInt32(tmpbl.Rows[j]["ID_PAGO_PAR"]);
                    if (Convert.ToInt16(tmpbl.Rows[j]["PAID"]) == 1)
                    {
                        nrow["pagado"] = "SI";
                        colpagado.Visibility = Visibility.Visible;
                    }
                    else
                        nrow["pagado"] = "NO";


                    nrow["Qty"] = tmpbl.Rows[j]["QTY"].ToString();
                    // CantRe starts at 0 and counts the units added with btnadd to a line already
                    // sent to preparation.
                    nrow["CantRe"] = 0;
                    nrow["qtyenviada"] = 0;
                    nrow["descenviada"] = "";
                    nrow["Descrip"] = tmpbl.Rows[j]["ITEM_DESCRIPTION"].ToString();
                    if (!Convert.IsDBNull(tmpbl.Rows[j]["UNIDADDEMEDIDA"]))
                        nrow["Unidad"] = tmpbl.Rows[j]["UNIDADDEMEDIDA"].ToString();
                    else
                        nrow["Unidad"] = "UN";
                    nrow["Unidades"] = 1;
                    // Lines of type "MD" show the text "MD" in Subtotal instead of an amount.
                    if (tmpbl.Rows[j]["TIPO_LINEA"].ToString()=="MD")
                        nrow["Subtotal"] = "MD";
                    else
                        nrow["Subtotal"] = Convert.ToDecimal(tmpbl.Rows[j]["SUB_TOTAL"]).ToString("#,#0.00");

                    nrow["TipoIva"] = tmpbl.Rows[j]["TIPOIVA"].ToString();
                    nrow["Price"] = Convert.ToDecimal(tmpbl.Rows[j]["PRICE"]).ToString("#,#0.00");
                    nrow["PrecioU"] = tmpbl.Rows[j]["PRICE"].ToString();
                    nrow["Enoferta"] = tmpbl.Rows[j]["ENOFERTA"].ToString();
                    nrow["Tipoferta"] = tmpbl.Rows[j]["TIPOPROMOCION"].ToString();
                    nrow["NoTax"] = Convert.ToBoolean(tmpbl.Rows[j]["NO_TAX"]);
                    nrow["Respon"] = tmpbl.Rows[j]["RESPON"].ToString();
                    nrow["NameRespon"] = string.Empty;
                    nrow["subopof"] = Convert.ToInt16(tmpbl.Rows[j]["SUBOP_OF"]);
                    nrow["Qtymul"] = Convert.ToDecimal(tmpbl.Rows[j]["INV_MULTIPLIER"]);
                    nrow["HasRespon"] = 0;

                    // The discount amount is quantity × price × percent / 100; 3 × 10.00 × 10 /
                    // 100 gives "3.00".
                    cantaux = Convert.ToDecimal(tmpbl.Rows[j]["QTY"]) * Convert.ToDecimal(tmpbl.Rows[j]["PRICE"]) * (Convert.ToDecimal(tmpbl.Rows[j]["DISC_VALUE"]) / 100);
                    nrow["disc"] = cantaux.ToString("#,#0.00");
                    nrow["disreason"] = tmpbl.Rows[j]["DISC_REASON"].ToString();
                    nrow["dispercent"] = tmpbl.Rows[j]["DISC_VALUE"].ToString();
                    if(!Convert.IsDBNull(tmpbl.Rows[j]["ES_COMBO"]))
                        nrow["escombo"] =tmpbl.Rows[j]["ES_COMBO"].ToString();
                    else
                        nrow["escombo"] = "0";
                    nrow["articuloscombo"] = tmpbl.Rows[j]["COMBOITEMS"].ToString();
                    nrow["Elim"] = Convert.ToInt16(tmpbl.Rows[j]["ELIM"]);
                    nrow["grupocombo"] = Convert.ToInt16(tmpbl.Rows[j]["GRUPOCOMBO"]);
                    // A nonzero combo group marks the line as a menu line. btnadd and btnminus
                    // refuse to change such lines, and btndel removes the whole group.
                    if (Convert.ToInt16(tmpbl.Rows[j]["GRUPOCOMBO"]) != 0)
                        nrow["esmenu"] = "SI";
                    else
                        nrow["esmenu"] = "NO";
                    nrow["grupomenu"] = tmpbl.Rows[j]["GRUPOMENU"].ToString();
                    nrow["tipolinea"] = tmpbl.Rows[j]["TIPO_LINEA"].ToString();
                    nrow["oferta"] = tmpbl.Rows[j]["COD_OFERTA"].ToString();
                    nrow["RecFrio"] = Convert.ToInt16(tmpbl.Rows[j]["RECARGO_FRIO"]);
                    nrow["envprep"] = tmpbl.Rows[j]["ENV_PREP"].ToString();
                    // Null values for the sent quantity become 0, replacing the defaults set
                    // above.
                    nrow["qtyenviada"] = tmpbl.Rows[j]["QTY_ENVIADA"] == DBNull.Value ? 0 : Convert.ToDecimal(tmpbl.Rows[j]["QTY_ENVIADA"]);
                    nrow["descenviada"] = tmpbl.Rows[j]["DESC_ENVIADA"].ToString();

                    tblDetail.Rows.Add(nrow);                              


                }
                // Stores the highest combo group number among the lines; with no rows, Compute
                // returns DBNull and nrogrupo becomes 0.
                var obj = tblDetail.Compute("max([GRUPOCOMBO])", string.Empty);
                if (obj != null && obj != DBNull.Value)
                    nrogrupo = Convert.ToInt16(obj);
                else
                    nrogrupo = 0;
                // Totals are recalculated only after every line is in tblDetail.
                CalTotal();
            }
            catch (Exception e1)
            {
                 WdialogmessageNuevo.Aviso(e1.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
            }
        }



        private void Sincronizar()
        {
            DateTime dtdesde, dthasta;
        }       

            /// <summary>
            /// Prepares the window on open. OpSave 1 starts a new order, 2 shows an existing order,
            /// and 3 shows an existing order with finishing, discount and instructions disabled.
            /// </summary>
            private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            decimal tmon = 0;
            WMoneBill wn;
            string millaves="";

            string strmon;
            DataTable tmpbl;
           


            // With "." as the decimal separator and "," as the group separator on this thread, the
            // "#,#0.00" strings and Convert.ToDecimal calls in this class read and write amounts
            // consistently.
            System.Globalization.CultureInfo customCulture = new System.Globalization.CultureInfo("en-US");
            customCulture.NumberFormat.CurrencyDecimalSeparator = ".";
            customCulture.NumberFormat.CurrencyGroupSeparator = ",";
            customCulture.NumberFormat.NumberDecimalSeparator = ".";
            customCulture.NumberFormat.NumberGroupSeparator = ",";
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;


            // The workstation and register identity are set to fixed values here; lblTiendaCaja
            // later shows NombreCaja.
            ParametersClass.WorkSTID = 1;
            ParametersClass.CajaID = "100";
            ParametersClass.NombreCaja = "CAJA1";


            btnempleado.Visibility = Visibility.Visible;
            try
            {
                sqlaccfb.ReadParameters();
                filaPeso = -10;
                swPesoLeido = true;
                // Opens the scale port named in the settings at 9600 baud, 8 data bits, no parity
                // and one stop bit, with DTR and RTS raised. SerialPort raises DataReceived on a
                // thread other than the UI thread.
                PuertoBascula = new SerialPort();
                PuertoBascula.PortName = DorriTix.Properties.Settings.Default.BasculaCOM;
                PuertoBascula.BaudRate = 9600;
                PuertoBascula.Parity = System.IO.Ports.Parity.None;
                PuertoBascula.StopBits = System.IO.Ports.StopBits.One;
                PuertoBascula.DataBits = 8;
                PuertoBascula.DtrEnable = true;
                PuertoBascula.RtsEnable = true;
                PuertoBascula.DataReceived += new SerialDataReceivedEventHandler(PuertoBascula_DataReceived);
                if (PuertoBascula.IsOpen) PuertoBascula.Close();
                PuertoBascula.Open();
            }
            catch (Exception er1)
            {
                
            }
           
            // The cold-surcharge button is removed from the layout when that option is off.
            if(!ParametersClass.swRecFrioAct)
                btnRecargoFrio.Visibility = Visibility.Collapsed;
            pnlbtncateg.Visibility = Visibility.Visible;
            pnlbtnFavoritos.Visibility = Visibility.Visible;

            tblFamArti = sqlaccfb.LoadTable("select Codigo, Familia from Articulos where Familia='19'");

            nrogrupo = 0;
            pesoanterior = 0;
            // Defaults the responsible user to the logged-in user; for OpSave 2 and 3, ShowOrder
            // later replaces it with the order's RESPONSIBLE value.
            ResponID = ParametersClass.UserID;
            lblTiendaCaja.Text = "Sucursal:" +ParametersClass.WorkSTName + " - Caja:" + ParametersClass.NombreCaja;
            imgmesa.Visibility = Visibility.Hidden;
            lblMesa.Visibility = Visibility.Hidden;
            btnselMesa.Visibility = Visibility.Hidden;
            imgzona.Visibility = Visibility.Hidden;
            lblzona.Visibility = Visibility.Hidden;
            // Uses the ordertype set before the window opened. Take-away (9) also hides the
            // customer-name and employee buttons. ShowOrder later sets the label again from the
            // database for existing orders.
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
                    btncustomername.Visibility = Visibility.Hidden;
                    btnempleado.Visibility = Visibility.Hidden;
                    break;
            }

            


            // The inner join keeps only active tables that have an area; the list is ordered by
            // area name and then by id.
            tblMesas = sqlaccfb.LoadTable("Select m.ID, m.DESCRIPCION,a.AREA_NAME ZONA "+  
                                                        "  from MESAS m " +
                                                        "  INNER join AREA_MESAS a on a.ID = m.AREA_ID " +
                                                        " where Activa = 1 "+
                                                        " ORder by a.AREA_NAME, m.id" );

            switch (OpSave)
            {
                case 1:

                    // For a new order, the table and zone labels are filled only when TABLEID
                    // matches an active table.
                    if (TABLEID!=0)
                    {
                        DataRow[] ffrow = tblMesas.Select("ID=" + TABLEID.ToString());
                        if (ffrow.Length != 0)
                        {
                            lblMesa.Text = ffrow[0]["DESCRIPCION"].ToString();
                            lblzona.Text = "Zona :" + ffrow[0]["ZONA"].ToString();
                        }
                    }
                    colpagado.Visibility = Visibility.Hidden;
                    break;

                case 2:                    
                    ShowOrder();
                    break;                    

                // ShowOrder sets btnFinish.IsEnabled back to true for an order that is not
                // completed, so for such orders only discount and instructions stay disabled after
                // this case.
                case 3:
                    btnFinish.IsEnabled = false;
                    btndiscount.IsEnabled = false;
                    btninstruc.IsEnabled = false;
                    ShowOrder();
                    break;                    

            }
            this.txtbarcode.Focus();
            // Runs the category-forward handler once with the load event's arguments.
            btnforwardcate_Click(sender, e);
            
            // The tblEtReprin timer starts only when at least one article has noetiqueta = 1.
            tblEtReprin = sqlaccfb.LoadTable("Select codigodearticulo from Articulos where noetiqueta=1 ");
            if (tblEtReprin.Rows.Count > 0)
                trEtiquetas.Start();

            ParametersClass.swApagar = false;
            WdialogmessageNuevo wm = new WdialogmessageNuevo();
            try
            {               
                if (OpSave == 1)
                {
                    ParametersClass.swSincroCentral = false;
                    // swSincroCentral is true only when exactly one process with this name is
                    // running.
                    if (Process.GetProcessesByName("DorriTix").Length == 1)
                        ParametersClass.swSincroCentral = true;
                    if (ParametersClass.swSincroCentral)
                    {
                    }

                }
                    
            }

            catch (Exception e1)
            {
                // The error dialog shows only its confirm button.
                wm.btncancel.Visibility = Visibility.Collapsed;
                wm.lblmessage.Text = "Error:" + e1.Message;
                wm.ShowDialog();
            }
        }



        /// <summary>
        /// Adds one step of Unidades to the selected line. This applies only to lines sold by unit
        /// ("UN") that are not deleted, combo or menu lines, and have no negative Qty. For Qty 2,
        /// Unidades 1, PrecioU 10 and 10%, the result is Qty 3, disc "3.00" and Subtotal "27.00".
        /// </summary>
        private void btnadd_Click(object sender, RoutedEventArgs e)
        {

            if (!btnFinish.IsEnabled)
                return;

            if (grdDetail.SelectedIndex < 0)
                return;

            decimal cantre=0;
            int nrow = grdDetail.SelectedIndex;
            if (nrow < 0)
                return;
            // grdDetail.SelectedIndex is used directly as the tblDetail row index, so these
            // handlers rely on the grid listing rows in table order.
            if (tblDetail.Rows[nrow]["Unidad"].ToString() != "UN")
                return;

            if (Convert.ToInt16(tblDetail.Rows[nrow]["Elim"])==1)
                return;
            if (Convert.ToInt16(tblDetail.Rows[nrow]["escombo"]) == 1)
                return;
            if (tblDetail.Rows[nrow]["esmenu"].ToString() == "SI")
                return;
            if (nrow >= 0)
            {
                decimal ldt, cant, cant1;
                int cantidad = 0;

                cantidad = Convert.ToInt16(tblDetail.Rows[nrow]["Unidades"]);

                cant = Convert.ToDecimal(tblDetail.Rows[nrow]["Qty"]);
                cantre = Convert.ToDecimal(tblDetail.Rows[nrow]["CantRe"]);
                if (cant < 0)
                    return;

                decimal pdesc, precio;
                pdesc = Convert.ToDecimal(tblDetail.Rows[nrow]["dispercent"]);
                precio = Convert.ToDecimal(tblDetail.Rows[nrow]["PrecioU"]);
                cant = cant + cantidad;
                cantre += 1;
                // The offer price is looked up for the new total quantity. A nonzero result
                // replaces the price and records codoferta. Zero restores PrecioU and clears the
                // offer code.
                if (tblDetail.Rows[nrow]["Enoferta"].ToString() == "1")
                {
                    ldt = precioOferta(tblDetail.Rows[nrow]["ID"].ToString(), tblDetail.Rows[nrow]["Tipoferta"].ToString(), cant);
                    if (ldt != 0)
                    {
                        precio = ldt;
                        tblDetail.Rows[nrow]["Price"] = ldt.ToString("#,#0.00");
                        tblDetail.Rows[nrow]["oferta"] = codoferta;
                    }
                    else
                    {
                        tblDetail.Rows[nrow]["Price"] = precio.ToString("#,#0.00");
                        tblDetail.Rows[nrow]["oferta"] = "";
                    }
                }



                tblDetail.Rows[nrow]["Qty"] = cant;             

                tblDetail.Rows[nrow]["disc"] = (cant * precio * pdesc / 100).ToString("#,#0.00");

                cant1 = (cant * precio) - (cant * precio * pdesc / 100);
                tblDetail.Rows[nrow]["Subtotal"] = cant1.ToString("#,#0.00");
                // A line already sent to preparation is marked "RE", and CantRe counts the units
                // added since loading; two taps after loading give CantRe 2.
                if (tblDetail.Rows[nrow]["envprep"].ToString() != "NO"&& tblDetail.Rows[nrow]["envprep"].ToString()!="")
                {
                     tblDetail.Rows[nrow]["envprep"] = "RE";
                    tblDetail.Rows[nrow]["CantRe"] = cantre;
                }
                tblDetail.AcceptChanges();
                grdDetail.Focus();
                CalTotal();
            }
            swGuardar = true;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Removes one step of Unidades from the selected line, with the same guards as btnadd. The
        /// quantity is reduced only while it is greater than Unidades, so Qty 1 with Unidades 1
        /// stays 1, and the line must be removed with delete.
        /// </summary>
        private void btnminus_Click(object sender, RoutedEventArgs e)
        {

            if (!btnFinish.IsEnabled)
                return;

            if (grdDetail.SelectedIndex < 0)
                return;

            int nrow = grdDetail.SelectedIndex;
            if (nrow < 0)
                return;
            if (tblDetail.Rows[nrow]["Unidad"].ToString() != "UN")
                return;
            if (Convert.ToInt16(tblDetail.Rows[nrow]["Elim"])==1)
                return;
            if (Convert.ToInt16(tblDetail.Rows[nrow]["escombo"]) == 1)
                return;
            if (tblDetail.Rows[nrow]["esmenu"].ToString()=="SI")
                return;
            if (nrow >= 0)
            {
                decimal ldt, cant, precio,cant1;
                int cantidad = Convert.ToInt16(tblDetail.Rows[nrow]["Unidades"]);

                cant = Convert.ToDecimal(tblDetail.Rows[nrow]["Qty"]);
                decimal pdesc = Convert.ToDecimal(tblDetail.Rows[nrow]["dispercent"]);
                precio = Convert.ToDecimal(tblDetail.Rows[nrow]["PrecioU"]);
                if (cant > cantidad)
                {
                    cant = cant - cantidad;
                }

                // The offer price is looked up again for the reduced quantity, because a lower
                // quantity can fall out of a quantity-based offer.
                if (tblDetail.Rows[nrow]["Enoferta"].ToString() == "1")
                {
                    ldt = precioOferta(tblDetail.Rows[nrow]["ID"].ToString() , tblDetail.Rows[nrow]["Tipoferta"].ToString(), cant);
                    if (ldt != 0)
                    {
                        // procesar la oferta
                        precio = ldt;
                        tblDetail.Rows[nrow]["Price"] = ldt.ToString("#,#0.00");
                        tblDetail.Rows[nrow]["oferta"] = codoferta;
                    }
                    else
                    {
                        tblDetail.Rows[nrow]["Price"] = precio.ToString("#,#0.00");
                        tblDetail.Rows[nrow]["oferta"] = "";
                    }
                }

                tblDetail.Rows[nrow]["Price"] = precio.ToString("#,#0.00");
                tblDetail.Rows[nrow]["Qty"] = cant;    

                tblDetail.Rows[nrow]["disc"] = (cant * precio * pdesc / 100).ToString("#,#0.00");

                cant1 = (cant * precio) - (cant * precio * pdesc / 100);
                tblDetail.Rows[nrow]["Subtotal"] = cant1.ToString("#,#0.00");
                // A line already sent to preparation is marked "RE" so the change can be sent
                // again.
                if (tblDetail.Rows[nrow]["envprep"].ToString() != "NO" && tblDetail.Rows[nrow]["envprep"].ToString() != "")
                {
                    tblDetail.Rows[nrow]["envprep"] = "RE";
                }
                tblDetail.AcceptChanges();
                grdDetail.Focus();
                CalTotal();
            }
            swGuardar = true;
            txtbarcode.Focus();
        }

        /// <summary>
        /// Deletes every line in the given combo group and commits the deletion.
        /// </summary>
        private void ElimCombo(int idgrupo)
        {
            foreach (DataRow row in tblDetail.Rows)
            {
                if (idgrupo == Convert.ToInt16(row["grupocombo"]))
                    row.Delete();
            }
            tblDetail.AcceptChanges();
        }


        /// <summary>
        /// Removes the selected line unless it is paid. When the line is a menu line with a combo
        /// group above 0, every line of that group is removed together.
        /// </summary>
        private void btndel_Click(object sender, RoutedEventArgs e)
        {
            if (!btnFinish.IsEnabled)
                return;

            if (grdDetail.SelectedIndex < 0)
                return;

            int nrow = grdDetail.SelectedIndex;
            string tpe = tblDetail.Rows[nrow]["esmenu"].ToString();
            string est = tblDetail.Rows[nrow]["pagado"].ToString();
            if (est == "SI")
                return;

            DataRow aux;
            if (nrow >= 0)
            {
                if (Convert.ToInt16(tblDetail.Rows[nrow]["grupocombo"]) > 0 && tpe == "SI") //MENU 
                {
                    string ngr = tblDetail.Rows[nrow]["grupocombo"].ToString();
                    // Walking backwards keeps the remaining indexes valid while rows are deleted.
                    for (int i = tblDetail.Rows.Count - 1; i >= 0; i--)
                    {                        
                        DataRow row = tblDetail.Rows[i];
                        if (row["grupocombo"].ToString() == ngr)
                            row.Delete();
                    }
                    tblDetail.AcceptChanges();
                    swGuardar = true;
                    CalTotal();
                    return;
                }

                // RemoveAt takes the row out of the table at once, without first marking it
                // deleted.
                tblDetail.Rows.RemoveAt(nrow);
                tblDetail.AcceptChanges();
            }
            else
                if (tblDetail.Rows.Count > 0)
                {
                    aux = tblDetail.NewRow();
                    aux = tblDetail.Rows[tblDetail.Rows.Count - 1];
                    aux["Qty"] = -(Convert.ToDecimal(aux["Qty"]));
                    tblDetail.Rows.InsertAt(aux, tblDetail.Rows.Count - 1);
                tblDetail.AcceptChanges();
               }
            swPesoLeido = true;
            CalTotal();

            swGuardar = true;
            txtbarcode.Focus();
        }


        /// <summary>
        /// Resets the window to an empty anonymous sale. OpSave 1 makes later code treat the sale
        /// as a new order, and the line table and totals are cleared before the customer and amount
        /// fields are reset.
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
            DeliveryCharge = 0;
            // Order type 4 is not one of the cases that Window_Loaded or ShowOrder labels.
            ordertype = 4;
            OpSave = 1;
            DiscLoyalty = 0;
            opselitem = 1;
            Discount = 0;
            Tip = 0;
            GiftAmount = 0;
            
           
            
        }

    }
}
