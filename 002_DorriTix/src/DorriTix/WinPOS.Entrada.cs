/*
 * Event handlers of the sale window for the open order whose number is in ID: moving it to another
 * table, paying or settling it, sending lines to preparation, adding extras to a line, entering
 * items by code or barcode with their price and offers, and paging the category buttons. Lines
 * live in tblDetail, which grdDetail shows, and CalTotal runs after each line edit made here. The
 * only direct SQL writes here touch the order's table and table occupancy. swGuardar marks changes
 * that btnGrabar_Click offers to save through btnFinishFb_Click. Pricing reads shared flags:
 * PromCupon from VerPromoCupon, promCli and porValor from AplicarOfertaCli, and swrecargoFrio,
 * which adds ParametersClass.RecFrio to each price.
 */
#pragma warning disable CS8618
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WinPOS.xaml
    /// </summary>

    public partial class WinPOS : Window
    {
        /// <summary>
        /// Moves the order to the table picked in WMesas. An IDMesa of 0 means nothing was picked,
        /// and picking the current table changes nothing. The database is only touched when the new
        /// id is found in tblMesas: the order header gets the new TABLE_ID, and the old table is
        /// marked free. TABLEID then takes the new value. TABLENEW is set before that lookup, so it
        /// holds the picked id even when the id is not found in tblMesas.
        /// </summary>
        private void btnselMesa_Click(object sender, RoutedEventArgs e)
        {
            // Shown modally, so IDMesa is read only after the dialog closes.
            WMesas wselMesa = new WMesas();
            wselMesa.ShowDialog();

            if (wselMesa.IDMesa == 0) 
                return;

            if(wselMesa.IDMesa != TABLEID)
            {
                TABLENEW = wselMesa.IDMesa;
                var selectedRows = tblMesas.Select("ID=" + wselMesa.IDMesa.ToString());

                if (selectedRows.Length > 0)
                {
                    lblMesa.Text = selectedRows[0]["DESCRIPCION"].ToString();
                    lblzona.Text = selectedRows[0]["ZONA"].ToString();

                    // The header is updated before the old table is freed and before TABLEID
                    // changes, because the second statement still needs the old TABLEID.
                    sqlaccfb.ExeSql("update VENTA_CABECERA set TABLE_ID="
                                        + TABLENEW.ToString()
                                        + " where ORDER_NO=" + ID.ToString());

                    sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " 
                                            + TABLEID.ToString() + "; ");
                    TABLEID = TABLENEW;

                }
            }
        }

        /// <summary>
        /// Tells whether the stored order is paid. A completed order counts as paid. Otherwise the
        /// order must have a positive TOTAL and nothing left to pay according to
        /// SaldoComanda.PendienteDe. For example, TOTAL 20.00 with 0 pending gives true, and TOTAL
        /// 0 gives false whatever was paid. A missing header row, or any error while reading it,
        /// also gives false, so the window stays open.
        /// </summary>
        private bool ComandaSaldada()
        {
            try
            {
                var s = sqlaccfb.LoadTable("select TOTAL, ORDER_COMPLETED from VENTA_CABECERA where ORDER_NO=" + ID.ToString());

                if (s.Rows.Count == 0)
                    return false;

                if (Convert.ToBoolean(s.Rows[0]["ORDER_COMPLETED"]))
                    return true;

                decimal total = Convert.ToDecimal(s.Rows[0]["TOTAL"]);

                if (total <= 0)
                    return false;

                return SaldoComanda.PendienteDe(sqlaccfb, ID, total) <= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs when the order is closed or paid. Unsaved changes (swGuardar) are either saved
        /// through btnFinishFb_Click, or discarded. If they are discarded and a new table was
        /// chosen, that table is marked free and the method stops without opening any payment
        /// dialog. Orders whose ordertype is 2 go through WtipoCobro. Every other type goes through
        /// Wpay.
        /// </summary>
        private void btnGrabar_Click(object sender, RoutedEventArgs e)
        {
            if (swGuardar)
            {
                if (MessageBox.Show("Desea Guardar los Cambios?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    btnFinishFb_Click(sender, e);
                else
                {
                    if (TABLENEW != 0)
                    {
                        sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLENEW.ToString() + "; ");
                        return;
                    }
                }
            }

            // WtipoCobro gets the order and the table, plus swcobrodiv when the paid column is
            // visible. The window closes if the order is now settled, or if the dialog was not
            // cancelled. Otherwise OpSave becomes 2 and ShowOrder reloads the order, so any
            // partial payment shows.
            if (ordertype == 2)
            {
                WtipoCobro wtip = new WtipoCobro();
                wtip.IDOrden = ID;

                if (colpagado.Visibility == Visibility.Visible)
                    wtip.swcobrodiv = true;

                wtip.IDMesa = TABLEID;
                wtip.ShowDialog();

                if (ComandaSaldada())
                    this.Close();
                else if (!wtip.swcancel)
                    this.Close();
                else
                {
                    OpSave = 2;
                    this.ShowOrder();
                }
            }
            else
            {
                Wpay wpay = new Wpay();
                // Wpay is filled from the stored header row, not from the window's fields. This
                // assumes the row exists; with no row, Rows[0] throws.
                var tblcab = sqlaccfb.LoadTable(" SELECT * FROM venta_cabecera WHERE  ORDER_NO=" + ID.ToString());
                wpay.Typeorder = Convert.ToInt32(tblcab.Rows[0]["ORDER_TYPE"]);
                wpay.OrderID = Convert.ToInt32(tblcab.Rows[0]["ORDER_NO"]);
                wpay.CUSTID = Convert.ToInt32(tblcab.Rows[0]["CUSTOMER_ID"]);
                wpay.CustName = tblcab.Rows[0]["CUSTOMER_NAME"].ToString().Trim();
                wpay.tableID = TABLEID;
                wpay.Discount = Convert.ToDecimal(tblcab.Rows[0]["DISC_VALUE"]);
                wpay.ResponID = tblcab.Rows[0]["RESPONSIBLE"].ToString();
                wpay.tip = Convert.ToDecimal(tblcab.Rows[0]["TOTAL_TIP"]);
                wpay.CardNumber = tblcab.Rows[0]["CCARD_ID"].ToString();

                // The amount offered is what is still unpaid, not the full TOTAL, so an order that
                // was partly paid before is charged only the rest. It is formatted with the
                // current culture. With a comma group separator, 1234.5 shows as 1,234.50. The
                // paid field starts equal to it.
                decimal pendiente = SaldoComanda.PendienteDe(sqlaccfb, tblcab.Rows[0]["ORDER_NO"], Convert.ToDecimal(tblcab.Rows[0]["TOTAL"]));
                wpay.txttotal.Text = pendiente.ToString("#,#0.00");
                wpay.txtpaid.Text = wpay.txttotal.Text;
                wpay.ShowDialog();

                // The window closes only when Wpay was not cancelled. A cancel leaves the order
                // open with OpSave 2.
                if (!wpay.cancelar)
                    this.Close();
                else
                    OpSave = 2;
            }
        }

        /// <summary>
        /// Sends the lines still pending to preparation. It does nothing once the paid column is
        /// visible or while btnFinish is disabled. It saves the order through btnFinishFb_Click
        /// before calling EnviarPrepa with false. btnEnviarPrep_Click passes true and does not save
        /// first.
        /// </summary>
        private void btnEnviarPrepFalta_Click(object sender, RoutedEventArgs e)
        {
            if (colpagado.Visibility == Visibility.Visible)
                return;

            if (btnFinish.IsEnabled == false)
                return;

            btnFinishFb_Click(sender, e);
            EnviarPrepa(ID,false);
        }

        /// <summary>
        /// Adds extras to the selected line. It does nothing when the line is paid, is a pack
        /// (esmenu "SI"), or no row is selected. When the line is an option of another item
        /// (subopof not 0), the extras are looked up for that parent item. The dialog opens only if
        /// the item's family has instructions of type 'E'.
        /// </summary>
        private void btnextras_Click(object sender, RoutedEventArgs e)
        {
            if (btnFinish.IsEnabled == false)
                return;

            if (grdDetail.SelectedIndex < 0)
                return;

            int idx = grdDetail.SelectedIndex;
            string espack = tblDetail.Rows[idx]["esmenu"].ToString();
            int id = Convert.ToInt32(tblDetail.Rows[idx]["ID"]);

            int subop = Convert.ToInt32(tblDetail.Rows[idx]["subopof"]);
            string pagado = tblDetail.Rows[idx]["pagado"].ToString();


            if (pagado == "SI")
                return;

            decimal vlrtmp;
            vlrtmp = 0;

            if (espack == "SI")
                return;

            if (subop != 0)
                id = subop;

            var tbl = sqlaccfb.LoadTable("select i.MENU_NAME from INSTRUCTIONES i " +
                                         " INNER join ARTICULOS a on a.FAMILIA = i.APPLYTO_CATEGORY " +
                                         " where i.TIPO='E' and a.CODIGO =" + id.ToString());

            if (tbl.Rows.Count == 0)
                return;

            WExtrasNuevo exs = new WExtrasNuevo();
            exs.iditem = id;
            exs.ShowDialog();

            if (exs.tblextras.Rows.Count != 0)
            {
                for (int i = 0; i <= exs.tblextras.Rows.Count - 1; i++)
                {
                    // Each extra adds a new line to the description, prefixed "  + ". Its cant
                    // times precio is added to the line subtotal. For example, subtotal 5.00 with
                    // an extra of 2 at 0.50 becomes 6.00. The subtotal is stored back as text and
                    // parsed again on the next extra, so several extras add up. Column names are
                    // matched without regard to case, so "descrip" and "Descrip" are the same
                    // column.
                    tblDetail.Rows[idx]["Descrip"] = tblDetail.Rows[idx]["descrip"].ToString() + "\n  + " + exs.tblextras.Rows[i]["descrip"].ToString();
                    vlrtmp = Convert.ToDecimal(tblDetail.Rows[idx]["Subtotal"]);
                    vlrtmp = vlrtmp + (Convert.ToDecimal(exs.tblextras.Rows[i]["cant"]) * Convert.ToDecimal(exs.tblextras.Rows[i]["precio"]));
                    tblDetail.Rows[idx]["Subtotal"] = Convert.ToDecimal(vlrtmp).ToString("#0.00");

                }
                // AcceptChanges runs before CalTotal, so the edited rows no longer count as
                // modified in the DataTable.
                tblDetail.AcceptChanges();
                CalTotal();
            }
        }

        /// <summary>
        /// Marks that the next selection comes from the offers frame.
        /// </summary>
        private void _oferFrame_GotFocus(object sender, RoutedEventArgs e)
        {
            TipoSelec = "ITEM";
        }

        /// <summary>
        /// Sends to preparation without saving first. It is blocked while btnFinish is disabled.
        /// </summary>
        private void btnEnviarPrep_Click(object sender, RoutedEventArgs e)
        {
            if (btnFinish.IsEnabled == false)
                return;

            EnviarPrepa(ID,true);
        }

        /// <summary>
        /// args.Text is "code,name". The code must parse as an integer, or Convert throws. A name
        /// that itself contains a comma is cut at it, because only p[1] is used.
        /// </summary>
        private void pcustomer_SelectCustomer(object sender, DialogEventArgs args)
        {
            var p = args.Text.Split(new char[] { ',' });
            CUSTID = Convert.ToInt32(p[0]);
            CustName = p[1];
            lblcustomer.Text = "Cliente :" + p[1];
        }

        /// <summary>
        /// Shows the item page for category "-13" in _mainFrame. It shares its two handlers with
        /// btncombos_Click; the two differ only in opselitem and in the category id and name they
        /// pass.
        /// </summary>
        private void btnrespon_Click(object sender, RoutedEventArgs e)
        {
            opselitem = 4;
            Pcategoryitems _pexpress = new Pcategoryitems();
            _pexpress.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            _pexpress.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            _pexpress.idcate = "-13";
            _pexpress.namecate = "DANCERS";
            _mainFrame.NavigationService.Navigate(_pexpress);
        }

        private void btnempleado_Click(object sender, RoutedEventArgs e)
        {
            // op 2 is set before ShowDialog. The choice comes back through wemple_SelectEmple
            // while the dialog is still open.
            WEmple2 we = new WEmple2();
            we.op = 2;
            we.SelectEmple += new DialogEventHandler(wemple_SelectEmple);
            we.ShowDialog();
            txtbarcode.Focus();
        }

        /// <summary>
        /// Keeps only the code part as ResponID. swGuardar is set so that closing the window offers
        /// to save.
        /// </summary>
        private void wemple_SelectEmple(object sender, DialogEventArgs args)
        {
            var p = args.Text.Split(new char[] { ',' });
            ResponID = p[0];
            txtbarcode.Focus();
            swGuardar = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Sets PromCupon only when a coupon promotion (TIPOPROMOCION 'CUP') matches the customer
        /// type, is active and within its date range now, and is enabled for this store
        /// (ParametersClass.WorkSTID). If several match, only the first row is used. Quotes in the
        /// customer type are doubled before it goes into the SQL text. While PromCupon is true,
        /// txtbarcode_KeyDown skips per-item customer offers and catalogue offers.
        /// </summary>
        private void VerPromoCupon()
        {
            PromCupon = false;

            if (tipoCliente == "")
            {
                PromCupon = false;
                return;
            }

            string f = "select p.TIPOCLIENTE,p.TIPOPROMOCION,p.MONTOTICKET,p.VALORCUPON,p.PORVALOR,d.* " +
                        " from PROMOCIONES_CLIENTE p " +
                        " left join PROM_DETALLE_CLI d on d.CODPROM = p.CODIGOPROMOCION " +
                        " inner join APLICAR_OFERTAS_CLI a on CAST(a.CODOFERTA as integer) = p.CODIGOPROMOCION " +
                        " where (CURRENT_TIMESTAMP between p.FECHAINICIO and p.FECHAFIN) and " +
                        "  p.ACTIVA = 1 and " +
                        "  TIPOCLIENTE ='" + (tipoCliente ?? "").Replace("'", "''") + "' and TIPOPROMOCION = 'CUP' " +
                        " and a.ACTIVA = 1 and a.NROTIENDA = " + ParametersClass.WorkSTID.ToString();

            DataTable tbl = sqlaccfb.LoadTable(f);
            if (tbl.Rows.Count != 0)
            {
                porValor = false;
                if (Convert.ToInt16(tbl.Rows[0]["PORVALOR"]) == 1)
                    porValor = true;

                // MontoTicket, ValorCupon and porValor (PORVALOR equal to 1) are kept for the code
                // that applies the coupon; they are not read here.
                MontoTicket = Convert.ToDecimal(tbl.Rows[0]["MONTOTICKET"]);
                ValorCupon = Convert.ToDecimal(tbl.Rows[0]["VALORCUPON"]);
                PromCupon = true;
            }
        }

        /// <summary>
        /// Looks for an active customer-type promotion for this item in this store. promCli tells
        /// the caller whether one matched, and with no customer type both flags are cleared. When a
        /// promotion matches, codpromo gets its code. With porValor set, the price becomes VALOR.
        /// Otherwise VALOR is a percent taken off the price. When nothing matches, precio and
        /// codpromo are left as they came in.
        /// </summary>
        private void AplicarOfertaCli(string item, ref decimal precio, ref string codpromo)
        {
            if (tipoCliente == "")
            {
                PromCupon = false;
                promCli = false;
                return;
            }

            string f = "select p.TIPOCLIENTE,p.TIPOPROMOCION,p.MONTOTICKET,p.VALORCUPON,p.PORVALOR,d.* " +
                        " from PROMOCIONES_CLIENTE p " +
                        " left join PROM_DETALLE_CLI d on d.CODPROM = p.CODIGOPROMOCION " +
                        " INNER join APLICAR_OFERTAS_CLI a on CAST(a.CODOFERTA as INTEGER) = p.CODIGOPROMOCION " +
                        " where (CURRENT_TIMESTAMP between p.FECHAINICIO and p.FECHAFIN) and " +
                        "  p.ACTIVA = 1 and " +
                        "  d.codigo ='" + (item ?? "").Replace("'", "''") + "' and TIPOCLIENTE ='" + (tipoCliente ?? "").Replace("'", "''") + "' and " +
                        " a.ACTIVA = 1 and " +
                        " a.NROTIENDA =" + ParametersClass.WorkSTID.ToString();

            DataTable tbl = sqlaccfb.LoadTable(f);

            if (tbl.Rows.Count != 0)
            {

                if (!Convert.IsDBNull(tbl.Rows[0]))
                {
                    promCli = true;
                }
                else
                {
                    promCli = false;
                    return;
                }
            }
            else
            {
                promCli = false;
                return;
            }


            codpromo = tbl.Rows[0]["CODPROM"].ToString();
            porValor = false;
            if (Convert.ToInt16(tbl.Rows[0]["PORVALOR"]) == 1)
                porValor = true;

            if (porValor)
            {
                precio = Convert.ToDecimal(tbl.Rows[0]["VALOR"]);
            }
            else
            {
                // Percent case: for example, 10.00 with VALOR 15 gives 10.00 − 1.50 = 8.50. The
                // result is not rounded here.
                precio = precio - ((precio * Convert.ToDecimal(tbl.Rows[0]["VALOR"]) / 100));
            }
        }

        /// <summary>
        /// Adds the entered code to the order when Return is pressed with non-empty text. Every
        /// path, the error path included, clears and refocuses txtbarcode. precaofrio is the
        /// surcharge while swrecargoFrio is on, and 0 otherwise. Any exception, such as a code too
        /// short for the "99" layout, a non-numeric ticket number or a database error, is shown in
        /// a message box, and the line is not added.
        /// </summary>
        private void txtbarcode_KeyDown(object sender, KeyEventArgs e)
        {
            bool swcal = false;
            string f = "";
            decimal precio;
            decimal precao, precaofrio;
            precao = 0; precaofrio = 0;

            if (swrecargoFrio)
                precaofrio = ParametersClass.RecFrio;

            try
            {
                if (e.Key == Key.Return)
                {
                    if (txtbarcode.Text.Trim() != string.Empty)
                    {
                        string vsql = string.Empty;
                        precio = 0;
                        int unid = 1;

                        string ac = txtbarcode.Text.Trim();

                        swTicket = false;

                        // With TerminarPreventa on, a code starting with 'T' is a ticket number to
                        // reopen, not an item. A completed order is refused with a message. An
                        // open order is loaded with ShowOrder, with OpSave 2 and swTicket set. An
                        // unknown number is simply cleared.
                        if (ParametersClass.TerminarPreventa)
                        {
                            if (ac[0] == 'T')
                            {
                                ac = ac.Substring(1, ac.Length - 1);
                                var tbltmp = sqlaccfb.LoadTable("Select ORDER_NO,ORDER_COMPLETED FROM Venta_CABECERA where ORDER_NO=" + Convert.ToInt32(ac).ToString());
                                if (tbltmp.Rows.Count != 0)
                                {
                                    if (Convert.ToInt16(tbltmp.Rows[0]["ORDER_COMPLETED"]) == 1)
                                    {
                                        Wdialogmessage wm = new Wdialogmessage();
                                        wm.lblmessage.Text = "La Venta " + ac + "\r Ya esta completada!!!!!";
                                        wm.btncancel.Visibility = Visibility.Collapsed;
                                        wm.ShowDialog();
                                        txtbarcode.Text = string.Empty;
                                        txtbarcode.Focus();
                                        return;
                                    }

                                    OpSave = 2;
                                    ID = Convert.ToInt32(ac);
                                    swTicket = true;
                                    ShowOrder();
                                    txtbarcode.Text = string.Empty;
                                    txtbarcode.Focus();
                                    return;
                                }
                                else
                                {
                                    txtbarcode.Text = string.Empty;
                                    txtbarcode.Focus();
                                    return;
                                }
                            }
                        }

                        if (ac.Length > 1)
                        {
                            string vx = ac.Substring(0, 2);

                            // A code starting with "99" carries its own price. Characters 7–9 and
                            // 10–12 form the price, and characters 2–6 form the item code. For
                            // example, "9900123004750" gives the price 4.750 and the item "00123".
                            // InvariantCulture keeps '.' as the decimal point whatever the Windows
                            // culture. Codes shorter than 13 characters throw here. swcal then
                            // keeps this price and skips every offer.
                            if (vx == "99")
                            {
                                swcal = true;
                                precio = Convert.ToDecimal(ac.Substring(7, 3) + "." + ac.Substring(10, 3), System.Globalization.CultureInfo.InvariantCulture);
                                ac = ac.Substring(2, 5);
                            }
                        }

                        string acsql = ac.Replace("'", "''");

                        // First lookup, by EAN13 or by item code, in the tariff
                        // ParametersClass.CodTarifa. Only items with a positive price that are
                        // neither hidden nor obsolete are found. The condition on t.precio in
                        // WHERE also drops items that have no tariff row, despite the left join.
                        vsql = "Select a.CODIGODEARTICULO, t.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.TIPOPROMOCION,a.ES_COMBO," +
                                " a.UNIDADDEMEDIDA Unidad,a.Familia" +
                                " From ARTICULOS a " +
                                " left join TARIFAS t on t.CODIGODEARTICULO=a.CODIGODEARTICULO " +
                                "  Where t.precio>0 and a.OCULTARENTPV=0 and  a.OBSOLETO=0 and" +
                                " (a.CODIGOBARRAS_EAN13='" + acsql + "' OR a.CODIGODEARTICULO='" + acsql + "') and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa.Trim() + "'";
                        DataTable tbl = sqlaccfb.LoadTable(vsql);

                        if (tbl.Rows.Count == 0)
                        {
                            // Fallback lookup in CODIGOSDEBARRAS. Such a barcode can stand for
                            // several units: UNIDADES goes into unid, so a code with UNIDADES 6
                            // adds 6 to the quantity.
                            vsql = "Select a.CODIGODEARTICULO, t.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.TIPOPROMOCION,a.ES_COMBO,cb.UNIDADES, a.UNIDADDEMEDIDA Unidad,a.Familia " +
                                   " From ARTICULOS a " +
                                   " inner join TARIFAS t on t.CODIGODEARTICULO=a.CODIGODEARTICULO " +
                                   " inner join CODIGOSDEBARRAS cb on cb.CODIGODEARTICULO = a.CODIGODEARTICULO " +
                                   " Where t.precio>0 and a.OCULTARENTPV=0 and a.OBSOLETO=0 and" +
                                   " (TRIM(cb.CODIGOBARRAS)='" + acsql + "' and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa + "')";
                            tbl = sqlaccfb.LoadTable(vsql);
                            if (tbl.Rows.Count != 0)
                            {
                                unid = Convert.ToInt16(tbl.Rows[0]["UNIDADES"]);
                            }
                        }

                        if (tbl.Rows.Count == 0)
                        {
                            Wdialogmessage cn = new Wdialogmessage();
                            cn.btncancel.Visibility = Visibility.Hidden;
                            cn.lblmessage.Text = "El Artículo :" + ac + "\r NO ESTA DADO DE ALTA PARA LA VENTA !!!";
                            cn.lblok.Text = "OK";
                            cn.ShowDialog();
                            txtbarcode.Text = string.Empty;
                            txtbarcode.Focus();
                            return;
                        }

                        // The list price is used unless the code carried its own price. It is
                        // rounded to 2 decimals before any comparison or offer.
                        if (!swcal)
                            precio = Convert.ToDecimal(tbl.Rows[0]["SALE_PRICE"]);

                        precio = Math.Round(precio, 2);

                        //Ver si el Articulo ya fue ingresado///////////////////////
                        if (tbl.Rows[0]["Familia"].ToString().Trim() != "19")
                            if (tblDetail.Rows.Count != 0)
                            {
                                // Instead of adding a new line, the quantity of an existing line
                                // is raised when that line has the same item, is not a combo, is
                                // sold in "UN" units, and has the same cold-surcharge flag. Items
                                // of family "19" always get a new line. Only the first matching
                                // line is changed.
                                for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                                {
                                    if (tbl.Rows[0]["CODIGODEARTICULO"].ToString() == tblDetail.Rows[i]["ID"].ToString()
                                        && tblDetail.Rows[i]["escombo"].ToString() == "0" && tblDetail.Rows[i]["Unidad"].ToString() == "UN" &&
                                        Convert.ToInt16(tblDetail.Rows[i]["RecFrio"]) == Convert.ToInt16(swrecargoFrio))
                                    {

                                        decimal units = Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                                        decimal discper = Convert.ToDecimal(tblDetail.Rows[i]["dispercent"]);

                                        decimal tmpofr = precio;

                                        units = units + unid;

                                        // When the line is on offer, precioOferta is asked again
                                        // with the new quantity, because the offer price can
                                        // depend on it. A nonzero result becomes the line price
                                        // and sets oferta to codoferta. A zero result falls back
                                        // to the scanned price and clears oferta. Lines not on
                                        // offer keep their stored Price, but the new subtotal uses
                                        // the current scanned price.
                                        if (!swcal)
                                        {
                                            if (Convert.ToInt16(tblDetail.Rows[i]["Enoferta"]) == 1)
                                            {
                                                precio = precioOferta(tblDetail.Rows[i]["ID"].ToString(), tblDetail.Rows[i]["Tipoferta"].ToString(), units);
                                                precio = Math.Round(precio, 2);

                                                if (precio != 0)
                                                {
                                                    tmpofr = precio;
                                                    tblDetail.Rows[i]["Price"] = (precio + precaofrio).ToString("#,#0.00");
                                                    tblDetail.Rows[i]["oferta"] = codoferta;

                                                }
                                                else
                                                {
                                                    tblDetail.Rows[i]["Price"] = (tmpofr + precaofrio).ToString("#,#0.00");
                                                    tblDetail.Rows[i]["oferta"] = "";
                                                }
                                            }
                                        }

                                        tblDetail.Rows[i]["Qty"] = units;
                                        // The line discount percent is applied to the whole new
                                        // amount. For example, 3 units at 2.00 plus a 0.10
                                        // surcharge with 10% gives disc 0.63 and subtotal 6.30 −
                                        // 0.63 = 5.67.
                                        tblDetail.Rows[i]["disc"] = (units * (tmpofr + precaofrio) * discper / 100).ToString("#,#0.00");

                                        var subtotalnew = units * (tmpofr + precaofrio) - ((units * (tmpofr + precaofrio) * discper) / 100);

                                        tblDetail.Rows[i]["Subtotal"] = subtotalnew.ToString("#,#0.00");

                                        CalTotal();

                                        // Runs after the total is recalculated, on both the merge
                                        // path and the new-line path, whenever the cold surcharge
                                        // was on for this entry.
                                        if (swrecargoFrio)
                                            btnRecargoFrio_Click(sender, e);

                                        txtbarcode.Text = string.Empty;
                                        txtbarcode.Focus();
                                        return;
                                    }

                                }
                            }

                        //si no ya esta en la venta agregar al detalle
                        decimal precao2 = 0;
                        decimal preciobase, preciofin;
                        preciofin = 0;

                        if (!swcal)
                            preciobase = Convert.ToDecimal(tbl.Rows[0]["SALE_PRICE"]);
                        else
                            preciobase = precio;

                        preciobase = Math.Round(preciobase, 2);
                        // The quantity passed to precioOferta for a new line is the units the code
                        // stands for.
                        precao2 = precao2 + unid;

                        // The order of precedence is: a coupon promotion blocks all per-item
                        // offers; otherwise the customer-type offer comes first; only without one
                        // is the catalogue offer tried. A zero from precioOferta falls back to the
                        // list price. The f passed by ref is only a holder for the promotion code.
                        if (!PromCupon)
                        {
                            if (!swcal)
                            {
                                AplicarOfertaCli(tbl.Rows[0]["CODIGODEARTICULO"].ToString(), ref precio, ref f);

                                if (!promCli)
                                {
                                    if (Convert.ToInt16(tbl.Rows[0]["Enoferta"]) == 1)
                                    {
                                        precio = precioOferta(tbl.Rows[0]["CODIGODEARTICULO"].ToString(), tbl.Rows[0]["TIPOPROMOCION"].ToString(), precao2);
                                        precio = Math.Round(precio, 2);
                                        if (precio == 0)
                                        {
                                            precio = Convert.ToDecimal(tbl.Rows[0]["SALE_PRICE"]);
                                            precio = Math.Round(precio, 2);
                                        }
                                    }
                                }
                            }
                        }

                        txtbarcode.Text = string.Empty;
                        txtbarcode.Focus();

                        //agregar al detalle
                        DataRow drw = tblDetail.NewRow();
                        // nroitem is one more than the current row count. The surcharge goes into
                        // Price and Subtotal. PrecioU is the list or label price plus the
                        // surcharge, so it is not reduced by any offer. envprep starts as "NO",
                        // meaning the line has not been sent to preparation.
                        drw["ID"] = tbl.Rows[0]["CODIGODEARTICULO"].ToString();
                        drw["nroitem"] = tblDetail.Rows.Count + 1;
                        drw["Qty"] = unid;
                        drw["CantRe"] = 0;
                        drw["Unidades"] = unid;
                        drw["Descrip"] = tbl.Rows[0]["LABEL_VALUE"].ToString();
                        drw["Unidad"] = tbl.Rows[0]["UNIDAD"].ToString();
                        drw["Subtotal"] = ((precio + precaofrio) * unid).ToString("#,#0.00");
                        drw["TipoIva"] = tbl.Rows[0]["TIPOIVA"].ToString();
                        drw["Price"] = Math.Round((precio + precaofrio), 2);

                        if (!swcal)
                            drw["PrecioU"] = Math.Round(Convert.ToDecimal(tbl.Rows[0]["SALE_PRICE"].ToString()) + precaofrio, 2);
                        else
                            drw["PrecioU"] = Math.Round(precio + precaofrio, 2);

                        drw["Enoferta"] = tbl.Rows[0]["ENOFERTA"].ToString();
                        drw["Tipoferta"] = tbl.Rows[0]["TIPOPROMOCION"].ToString();
                        drw["Respon"] = 0;
                        drw["HasRespon"] = false;
                        drw["NoTax"] = false;
                        drw["Elim"] = 0;
                        drw["Qtymul"] = 1;
                        drw["subopof"] = 0;

                        drw["disc"] = 0;
                        drw["disreason"] = string.Empty;
                        drw["dispercent"] = 0;
                        drw["escombo"] = 0;
                        drw["esmenu"] = "NO";
                        drw["grupocombo"] = 0;
                        drw["RecFrio"] = Convert.ToInt16(swrecargoFrio);
                        drw["envprep"] = "NO";

                        tblDetail.Rows.Add(drw);

                        // The grid is rebound before the last item is selected, so that the new
                        // row exists in the view to be selected and scrolled into view.
                        grdDetail.ItemsSource = tblDetail.DefaultView;

                        var lastitem = grdDetail.Items[tblDetail.Rows.Count - 1];
                        grdDetail.SelectedItem = lastitem;
                        grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                        grdDetail.Focus();

                        CalTotal();

                        if (swrecargoFrio)
                            btnRecargoFrio_Click(sender, e);

                        txtbarcode.Text = string.Empty;
                        txtbarcode.Focus();

                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                txtbarcode.Text = string.Empty;
                txtbarcode.Focus();
            }
        }

        /// <summary>
        /// Shows the previous page of category buttons. posiback holds the index just past the last
        /// button shown, and integer division turns it into the start of the previous page. For
        /// example, 15 gives (14/5 − 1)·5 = 5, and 7 gives 0. Any value from 1 to 6 gives −5, so
        /// the method returns with the page unchanged.
        /// </summary>
        private void btnbackcate_Click(object sender, RoutedEventArgs e)
        {
            int colum = 0;
            int row = 0;

            posiback = ((posiback - 1) / 5 - 1) * 5;

            if (posiback < 0)
            {
                return;
            }

            gridcategorias.Children.Clear();

            int i;
            for (i = posiback; i <= tblFamilias.Rows.Count - 1; i++)
            {
                Button btncat = new Button();
                // The Tag carries "GROUP_ID,GROUP_NAME" for the click handler. Families with TIPO
                // "GEN" go to btncate_Click, and all others go to btncateMenu_Click.
                btncat.Tag = tblFamilias.Rows[i]["GROUP_ID"].ToString() + "," + tblFamilias.Rows[i]["GROUP_NAME"].ToString();



                DockPanel dpt = new DockPanel();
                Image img = new Image();
                DockPanel.SetDock(img, System.Windows.Controls.Dock.Top);
                TextBlock txtBlk = new TextBlock();
                txtBlk.TextWrapping = TextWrapping.Wrap;
                txtBlk.FontSize = 12;
                txtBlk.Text = tblFamilias.Rows[i]["GROUP_NAME"].ToString();
                txtBlk.TextAlignment = TextAlignment.Center;
                dpt.Children.Add(img);
                dpt.Children.Add(txtBlk);
                btncat.Margin = new Thickness(1);
                btncat.Style = this.Resources["ItemButton"] as Style;
                btncat.Cursor = System.Windows.Input.Cursors.Hand;
                btncat.MinWidth = 85;
                if (tblFamilias.Rows[i]["TIPO"].ToString() == "GEN")
                    btncat.Click += new RoutedEventHandler(btncate_Click);
                else
                    btncat.Click += new RoutedEventHandler(btncateMenu_Click);

                btncat.Content = dpt;

                // Buttons fill a row from left to right. When the columns run out, the button
                // moves to column 0 of the next row. When the last row is also full, the loop
                // stops before adding that button, so i is the first family not shown.
                if (colum <= gridcategorias.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(btncat, colum);
                    colum++;
                    Grid.SetRow(btncat, row);
                }
                else
                {
                    if (row < gridcategorias.RowDefinitions.Count - 1)
                    {
                        row++;
                    }
                    else
                    {
                        row = 0;
                        break;
                    }


                    colum = 0;
                    Grid.SetColumn(btncat, colum);
                    colum++;
                    Grid.SetRow(btncat, row);

                }
                gridcategorias.Children.Add(btncat);

            }

            // Both markers point past the last button shown, so the next forward page starts there
            // and the next back page is computed from there. When every family fits, i equals the
            // row count.
            posibtn = i;
            posiback = i;
        }

        /// <summary>
        /// Shows the next page of category buttons starting at posibtn, with the same layout as
        /// btnbackcate_Click and a MaxWidth of 100. The grid is cleared only when families remain,
        /// so at the end of the list the current page stays and the markers do not move. Errors are
        /// shown in a message box.
        /// </summary>
        private void btnforwardcate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int colum = 0;
                int row = 0;
                if (posibtn < tblFamilias.Rows.Count)
                {
                    gridcategorias.Children.Clear();
                }

                int i;
                for (i = posibtn; i <= tblFamilias.Rows.Count - 1; i++)
                {
                    Button btncat = new Button();
                    btncat.Tag = tblFamilias.Rows[i]["GROUP_ID"].ToString() + "," + tblFamilias.Rows[i]["GROUP_NAME"].ToString();


                    DockPanel dpt = new DockPanel();
                    Image img = new Image();
                    DockPanel.SetDock(img, System.Windows.Controls.Dock.Top);
                    TextBlock txtBlk = new TextBlock();
                    txtBlk.TextWrapping = TextWrapping.Wrap;
                    txtBlk.FontSize = 12;
                    txtBlk.Text = tblFamilias.Rows[i]["GROUP_NAME"].ToString();
                    txtBlk.TextAlignment = TextAlignment.Center;
                    dpt.Children.Add(img);
                    dpt.Children.Add(txtBlk);
                    btncat.Margin = new Thickness(1);
                    btncat.Style = this.Resources["ItemButton"] as Style;
                    btncat.Cursor = System.Windows.Input.Cursors.Hand;
                    btncat.MinWidth = 85;
                    btncat.MaxWidth = 100;



                    if (tblFamilias.Rows[i]["TIPO"].ToString() == "GEN")
                        btncat.Click += new RoutedEventHandler(btncate_Click);
                    else
                        btncat.Click += new RoutedEventHandler(btncateMenu_Click);

                    btncat.Content = dpt;

                    if (colum <= gridcategorias.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(btncat, colum);
                        colum++;
                        Grid.SetRow(btncat, row);
                    }
                    else
                    {
                        if (row < gridcategorias.RowDefinitions.Count - 1)
                        {
                            row++;
                        }
                        else
                        {
                            row = 0;
                            break;
                        }
                        colum = 0;
                        Grid.SetColumn(btncat, colum);
                        colum++;
                        Grid.SetRow(btncat, row);

                    }
                    gridcategorias.Children.Add(btncat);

                }

                posibtn = i;
                posiback = i;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ofertas " + ex.Message);
            }
        }

        /// <summary>
        /// Same as btnrespon_Click, with opselitem 1 and the category "-20" named "COMBOS". Focus
        /// then returns to txtbarcode.
        /// </summary>
        private void btncombos_Click(object sender, RoutedEventArgs e)
        {
            opselitem = 1;
            Pcategoryitems _pexpress = new Pcategoryitems();
            _pexpress.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            _pexpress.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            _pexpress.idcate = "-20";
            _pexpress.namecate = "COMBOS";
            _mainFrame.NavigationService.Navigate(_pexpress);
            txtbarcode.Focus();
        }

        /// <summary>
        /// Only puts focus back on txtbarcode, on both paths.
        /// </summary>
        private void btnbuscar_Click(object sender, RoutedEventArgs e)
        {
            bool swcal = false;
            decimal precio;
            precio = 0;
            decimal precao;
            precao = 0;

            try
            {
                txtbarcode.Focus();
                return;

            }
            catch (Exception)
            {
                txtbarcode.Focus();
                return;
            }
        }
    }
}
