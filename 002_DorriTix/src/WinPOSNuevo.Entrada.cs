/*
 * Event handlers of the point-of-sale order window: they add scanned items to the in-memory detail
 * table tblDetail, apply customer promotions and offers, append notes and extras to the selected
 * line, move the order to another table, send it to preparation, page through the category buttons
 * and open the payment dialogs. The handlers share the window's fields: tblDetail backs grdDetail,
 * ID is the order number, TABLEID and TABLENEW hold the table, and swGuardar marks unsaved
 * changes. OpSave = 2 followed by ShowOrder reloads an order. Database work goes through sqlaccfb
 * with SQL built as strings, and line edits finish with CalTotal so the totals match the rows.
 */
using FirebirdSql.Data.FirebirdClient;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace DorriTix
{
    /// <summary>
    /// Interaction logic for WinPOSNuevo.xaml
    /// </summary>
    public partial class WinPOSNuevo : Window
    {
        /// <summary>
        /// Appends free-text notes from the WnotasNuevo dialog to the description of the selected
        /// detail line. Menu lines and lines already marked paid are left untouched.
        /// </summary>
        private void btnmodificador_Click(object sender, RoutedEventArgs e)
        {
            // A disabled btnFinish works as the gate for editing the order, and several handlers
            // here check it first.
            if (!btnFinish.IsEnabled)
                return;

            int index;

            if (grdDetail.SelectedIndex < 0) return;

            index = grdDetail.SelectedIndex;

            // Menu lines ("SI") never take notes.
            if (tblDetail.Rows[index]["esmenu"].ToString() == "SI") return;

            string item = tblDetail.Rows[index]["ID"].ToString();

            // subopof is "0" for a plain line. Any other value is an article code, and that code
            // is given to the notes dialog in place of the line's ID.
            if (tblDetail.Rows[index]["subopof"].ToString() != "0") item = tblDetail.Rows[index]["subopof"].ToString();

            string pagado = tblDetail.Rows[index]["pagado"].ToString();

            if (pagado == "SI") return;

            // The dialog is modal, so NotasInst is read only after the user has closed it.
            WnotasNuevo _setting = new WnotasNuevo();
            _setting.iditem = Convert.ToInt32(item);
            _setting.ShowDialog();

            // A blank or whitespace-only note leaves the description as it was. Any other note is
            // concatenated directly after the current description.
            if (_setting.NotasInst.Trim() != "")
                tblDetail.Rows[grdDetail.SelectedIndex]["Descrip"] = tblDetail.Rows[grdDetail.SelectedIndex]["descrip"].ToString() + _setting.NotasInst;

        }
        /// <summary>
        /// SIRVE PARA SELECCIONAR LA MESA PARA TRABAJAR
        /// </summary>
        private void btnselMesa_Click(object sender, RoutedEventArgs e)
        {
            // WMesas is modal and reports the chosen table through IDMesa. A value of 0 means
            // nothing was chosen.
            WMesas _wmesa = new WMesas();
            _wmesa.ShowDialog();

            if (_wmesa.IDMesa == 0) return;
            // Choosing the table the order already has does nothing.
            if (_wmesa.IDMesa != TABLEID)
            {
                TABLENEW = _wmesa.IDMesa;
                // The database is changed only if the new ID is found in tblMesas. Otherwise
                // TABLENEW is set but nothing else changes.
                DataRow[] rows = tblMesas.Select("ID=" + _wmesa.IDMesa.ToString());
                if (rows.Length != 0)
                {
                    lblMesa.Text = rows[0]["DESCRIPCION"].ToString();
                    lblzona.Text = rows[0]["ZONA"].ToString();


                    // The order header is moved to the new table and the old table is marked free
                    // (ocupada = 0). TABLEID is updated only after both statements. TABLENEW keeps
                    // its value, and btnGrabar uses it to free that table when the user leaves
                    // without saving.
                    sqlaccfb.ExeSql("update VENTA_CABECERA set TABLE_ID=" + TABLENEW.ToString() + " where ORDER_NO=" + ID.ToString());
                    sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLEID.ToString() + "; ");
                    TABLEID = TABLENEW;

                }
            }
        }

        /// <summary>
        /// Reports whether the current order needs no more payment. That is the case when the
        /// header says ORDER_COMPLETED, or when the total is positive and SaldoComanda.PendienteDe
        /// finds nothing left to pay. For example, a total of 50 with 0 pending gives true, and
        /// 12.50 pending gives false. A missing header row, a total of zero or less, or any
        /// exception gives false.
        /// </summary>
        private bool ComandaSaldada()
        {
            try
            {
                DataTable tc = sqlaccfb.LoadTable(
                    "select TOTAL, ORDER_COMPLETED from VENTA_CABECERA where ORDER_NO=" + ID.ToString());
                if (tc.Rows.Count == 0) return false;
                if (Convert.ToBoolean(tc.Rows[0]["ORDER_COMPLETED"])) return true;

                decimal total = Convert.ToDecimal(tc.Rows[0]["TOTAL"]);
                if (total <= 0) return false;

                return SaldoComanda.PendienteDe(sqlaccfb, ID, total) <= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Handler of the charge button. It first settles any unsaved changes, then opens
        /// WtipoCobroNuevo for order type 2 or WpayNuevo for every other type, and closes the
        /// window once payment went through.
        /// </summary>
        private void btnGrabar_Click(object sender, RoutedEventArgs e)
        {
            if (swGuardar)
            {
                // The user can only reach payment after a successful save. Declining the save, or
                // a save that leaves swGuardar set, stops here.
                if (WdialogmessageNuevo.Confirmar("¿Desea guardar los cambios?", null, this,
                        TipoMensaje.Pregunta, "Sí", "No", false))
                {
                    // A save is counted as successful when btnFinishFb_Click clears swGuardar. If
                    // the flag is still set afterwards, payment is refused.
                    btnFinishFb_Click(sender, e);
                    if (swGuardar)
                    {
                        WdialogmessageNuevo.Avisar(
                            "La comanda no se ha guardado, así que no se puede pasar al cobro.\r" +
                            "Revise las líneas y vuelva a intentarlo.",
                            null, this, TipoMensaje.Advertencia, "Entendido");
                        return;
                    }
                }
                else
                {
                    // Se sale sin guardar, así que la mesa nueva no llega a ocuparse
                    if (TABLENEW != 0)
                        sqlaccfb.ExeSql(" update mesas set ocupada = 0  where ID = " + TABLENEW.ToString() + "; ");

                    // The user is told why payment did not open, and the window stays on the
                    // order.
                    WdialogmessageNuevo.Avisar(
                        "Hay cambios sin guardar en la comanda, así que no se abre el cobro.\r" +
                        "Guarde los cambios y vuelva a pulsar Cobrar.",
                        null, this, TipoMensaje.Advertencia, "Entendido");
                    return;
                }
            }

            // Order type 2 goes through the payment-type dialog. Every other type goes straight to
            // WpayNuevo with the data of the stored header.
            if (ordertype == 2)
            {
                WtipoCobroNuevo _wtipocob = new WtipoCobroNuevo();
                _wtipocob.IDOrden = ID;
                // A visible paid column marks a split bill, so the payment dialog is opened in
                // split mode (swcobrodiv).
                if (colpagado.Visibility == Visibility.Visible) _wtipocob.swcobrodiv = true;
                _wtipocob.IDMesa = TABLEID;
                _wtipocob.ShowDialog();

                // Si ya quedó todo cobrado no se vuelve a cargar la comanda, que si no
                // se reimprimiría y se podrían bajar cosas del stock otra vez
                if (ComandaSaldada())
                {
                    Close();
                }
                else if (!_wtipocob.swcancel)
                {
                    Close();
                }
                else
                {
                    // El cobro no se hizo del todo, así que no se marca guardado ni se borra nada, es recuperable!!
                    OpSave = 2;
                    // Reloading the order shows the payments that were partly recorded.
                    ShowOrder();
                }

                return;
            }
            else
            {
                WpayNuevo _wpay = new WpayNuevo();
                // Assumes the header row exists, because Rows[0] is read without a check. Every
                // value passed to WpayNuevo comes from this stored row, and only the table ID
                // comes from the window.
                DataTable tc = sqlaccfb.LoadTable(" SELECT * FROM venta_cabecera WHERE  ORDER_NO=" + ID.ToString());

                _wpay.Typeorder = Convert.ToInt32(tc.Rows[0]["ORDER_TYPE"]);
                _wpay.OrderID = Convert.ToInt32(tc.Rows[0]["ORDER_NO"]);
                _wpay.CUSTID = Convert.ToInt32(tc.Rows[0]["CUSTOMER_ID"]);
                _wpay.CustName = tc.Rows[0]["CUSTOMER_NAME"].ToString().Trim();
                _wpay.tableID = TABLEID;
                _wpay.Discount = Convert.ToDecimal(tc.Rows[0]["DISC_VALUE"]);
                _wpay.ResponID = tc.Rows[0]["RESPONSIBLE"].ToString();
                _wpay.tip = Convert.ToDecimal(tc.Rows[0]["TOTAL_TIP"]);
                _wpay.CardNumber = tc.Rows[0]["CCARD_ID"].ToString();
                // The amount shown is the balance still pending, not the full TOTAL, so earlier
                // partial payments are not charged twice. With "#,#0.00" a value such as 1234.5 is
                // shown with a group separator and two decimals, and the paid box starts equal to
                // it.
                decimal pendiente = SaldoComanda.PendienteDe(sqlaccfb, tc.Rows[0]["ORDER_NO"],
                   Convert.ToDecimal(tc.Rows[0]["TOTAL"]));
                _wpay.txttotal.Text = pendiente.ToString("#,#0.00");
                _wpay.txtpaid.Text = _wpay.txttotal.Text;
                _wpay.ShowDialog();

                // When the dialog is cancelled the window stays open, and OpSave = 2 marks the
                // order as one that already exists.
                if (!_wpay.cancelar)
                {
                    Close();
                }
                else
                {
                    // Se canceló la venta a crédito, sigue todo igual
                    OpSave = 2;
                }
            }
        }
        /// <summary>
        /// ENVIA TODO EL PEDIDO A PREPARACION PARA QUE DEJE DE GENERAR DESCUENTOS EN EL MISMO
        /// Y SE PUEDE PEDIR OTRO PEDIDO SIMPLEMENTE PARA
        /// </summary>
        private void btnEnviarPrepFalta_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while the split-bill paid column is visible.
            if (colpagado.Visibility == Visibility.Visible) return;

            if (!btnFinish.IsEnabled)
                return;

            // The order is saved first, so preparation receives the stored lines. It is then sent
            // with false as the second argument, while btnEnviarPrep_Click passes true and skips
            // the save.
            btnFinishFb_Click(sender, e);
            EnviarPrepa(ID, false);

            return;

        }
        /// <summary>
        /// SIRVE PARA MOSTRAR LAS OPCIONES DE EXTRAS SI ES QUE ESTOS EXISTIESEN EN LA BASE PARA EL OBJETO QUE SE TRATA
        /// </summary>
        private void btnextras_Click(object sender, RoutedEventArgs e)
        {
            // Lets the user pick extras for the selected line. Each extra's description is
            // appended to the line and its cost is added to the line subtotal.
            if (!btnFinish.IsEnabled)
                return;

            decimal subtotal;
            int index;
            subtotal = 0;

            if (grdDetail.SelectedIndex < 0) return;

            index = grdDetail.SelectedIndex;

            string esmenu = tblDetail.Rows[index]["esmenu"].ToString();

            // ID and subopof are converted to int before the menu and paid checks, so a
            // non-numeric value throws here.
            int idart = Convert.ToInt32(tblDetail.Rows[index]["ID"]);

            int subope = Convert.ToInt32(tblDetail.Rows[index]["subopof"]);

            string pagado = tblDetail.Rows[index]["pagado"].ToString();

            if (pagado == "SI") return;

            if (esmenu == "SI") return;

            // As with notes, a non-zero subopof replaces the line's article code when extras are
            // looked up.
            if (subope != 0) idart = subope;

            // Extras are rows of INSTRUCTIONES with TIPO 'E' whose APPLYTO_CATEGORY matches the
            // article's FAMILIA. The query only checks whether any exist, so the dialog is not
            // opened for articles without extras.
            DataTable tblextras = sqlaccfb.LoadTable("select i.MENU_NAME from INSTRUCTIONES i " +
                         " INNER join ARTICULOS a on a.FAMILIA = i.APPLYTO_CATEGORY " +
                         " where i.TIPO='E' and a.CODIGO =" + idart.ToString());

            if (tblextras.Rows.Count == 0) return;

            WExtrasNuevo _wextras = new WExtrasNuevo();

            _wextras.iditem = idart;
            _wextras.ShowDialog();
            if (_wextras.tblextras.Rows.Count != 0)
            {
                // Each chosen extra adds a "\n  + description" line and cant × precio to the
                // subtotal. The subtotal is re-read from the row on each pass, so the extras add
                // up. For example, 5.00 plus an extra with cant 2 and precio 0.50 becomes "6.00".
                for (int x = 0; x <= _wextras.tblextras.Rows.Count - 1; x++)
                {
                    tblDetail.Rows[index]["Descrip"] = tblDetail.Rows[index]["descrip"].ToString() + "\n  + " + _wextras.tblextras.Rows[x]["descrip"].ToString();
                    subtotal = Convert.ToDecimal(tblDetail.Rows[index]["Subtotal"]);
                    subtotal += Convert.ToDecimal(_wextras.tblextras.Rows[x]["cant"]) * Convert.ToDecimal(_wextras.tblextras.Rows[x]["precio"]);
                    tblDetail.Rows[index]["Subtotal"] = subtotal.ToString("#0.00");
                }
                // AcceptChanges commits the edited rows before CalTotal recomputes the order
                // totals from them.
                tblDetail.AcceptChanges();
                CalTotal();
            }
        }

        /// <summary>
        /// SIRVE PARA VER SI SE SELECCIO EL SELECCIONDOR DE PRODUCTOS O DE COMBOS
        /// PARA MAS TARDE HACER MODIFICACIONES DEPENDIENTO SI ES ITEM O CB Ó SI ES UN DETALLE DE CONTEO DE CAJA
        /// </summary>
        private void _oferFrame_GotFocus(object sender, RoutedEventArgs e)
        {
            // Records that the item or offer selector has focus, so later edits are treated as
            // item selections.
            TipoSelec = "ITEM";
        }

        /// <summary>
        /// ENVIA TODO EL PEDIDO A PREPARACION PARA QUE DEJE DE GENERAR DESCUENTOS EN EL MISMO
        /// Y SE PUEDE PEDIR OTRO PEDIDO SIMPLEMENTE PARA
        /// </summary>
        private void btnEnviarPrep_Click(object sender, RoutedEventArgs e)
        {
            if (!btnFinish.IsEnabled)
                return;

            // Sends the order to preparation as it is, without the save done by
            // btnEnviarPrepFalta_Click.
            EnviarPrepa(ID, true);
        }

        private void pcustomer_SelectCustomer(object sender, DialogEventArgs args)
        {
            // The selector sends "id,name". The first field is parsed as the customer ID, so a
            // non-numeric value throws. The name is only the text between the first and second
            // comma.
            string[] res = args.Text.Split(new char[] { ',' });
            CUSTID = Convert.ToInt32(res[0]);
            CustName = res[1];
            lblcustomer.Text = "Cliente :" + res[1];
        }
        /// <summary>
        /// Carga la pagina de BAILARINAS para ver de que bailarina es la comanda que se va a cerrar
        /// </summary>
        private void btnrespon_Click(object sender, RoutedEventArgs e)
        {
            // opselitem = 4 tells the shared pcategory_SelectItem handler how to treat the pick.
            // The page is loaded with category id "-13" and shown in the main frame.
            opselitem = 4;
            Pcategoryitems _category = new Pcategoryitems();
            _category.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            _category.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            _category.idcate = "-13";
            _category.namecate = "DANCERS";
            this._mainFrame.NavigationService.Navigate(_category);
        }

        private void btnempleado_Click(object sender, RoutedEventArgs e)
        {
            // WEmple2 is opened in mode 2, and the choice comes back through the SelectEmple event
            // before ShowDialog returns.
            WEmple2 _wemple = new WEmple2();
            _wemple.op = 2;
            _wemple.SelectEmple += new DialogEventHandler(wemple_SelectEmple);
            _wemple.ShowDialog();
            txtbarcode.Focus();
        }
        /// <summary>
        /// Se accede cuando la página de BAILARINAS es invocada para ver quien es el usuario que trabajo la comanda
        /// </summary>
        private void wemple_SelectEmple(object sender, DialogEventArgs args)
        {
            string[] res = args.Text.Split(new char[] { ',' });
            // Only the first comma-separated field is kept as the responsible ID.
            ResponID = res[0];
            txtbarcode.Focus();
            // Setting swGuardar marks the order as changed, so btnGrabar asks to save before
            // charging.
            swGuardar = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
        }

        //PARA SABER SI EL CLIENTE SELECCIONADO TIENE UNA RELACION ESPECIAL DE PROMOCION TRABAJANDO CON UN CUPON EN VEZ DE UNA OFERTA NORMAL
        private void VerPromoCupon()
        {

            // PromCupon is reset first, so a customer without a coupon promotion never keeps an
            // earlier result.
            PromCupon = false;
            if (tipoCliente == "")
            {
                PromCupon = false;
                return;
            }

            // Looks for an active 'CUP' promotion of the customer's type that is inside its date
            // range and active for this store (WorkSTID). Quotes in the customer type are doubled
            // so the value stays inside its SQL string literal.
            string sql = "select p.TIPOCLIENTE,p.TIPOPROMOCION,p.MONTOTICKET,p.VALORCUPON,p.PORVALOR,d.* from PROMOCIONES_CLIENTE p " +
                     " left join PROM_DETALLE_CLI d on d.CODPROM = p.CODIGOPROMOCION " +
                     " inner join APLICAR_OFERTAS_CLI a on CAST(a.CODOFERTA as integer) = p.CODIGOPROMOCION " +
                     " where (CURRENT_TIMESTAMP between p.FECHAINICIO and p.FECHAFIN) and " +
                     "   p.ACTIVA = 1 and " +
                     "   TIPOCLIENTE ='" + (tipoCliente ?? "").Replace("'", "''") + "' and TIPOPROMOCION = 'CUP' " +
                     " and a.ACTIVA = 1 and a.NROTIENDA = " + ParametersClass.WorkSTID.ToString();
            DataTable dsql = sqlaccfb.LoadTable(sql);

            // With no matching row, PromCupon stays false and porValor, MontoTicket and ValorCupon
            // keep their earlier values.
            if (dsql.Rows.Count == 0) return;

            // Only the first row is used. PORVALOR = 1 sets porValor, and the ticket amount and
            // coupon value are stored for later use.
            porValor = false;
            if (Convert.ToInt16(dsql.Rows[0]["PORVALOR"]) == 1) porValor = true;
            MontoTicket = Convert.ToDecimal(dsql.Rows[0]["MONTOTICKET"]);
            ValorCupon = Convert.ToDecimal(dsql.Rows[0]["VALORCUPON"]);
            PromCupon = true;
        }
        /// <summary>
        /// Looks up a customer-type promotion for one article. If one is found, it sets promCli,
        /// returns the promotion code through codpromo and changes precio in place. With no
        /// promotion, precio is left as it was.
        /// </summary>
        private void AplicarOfertaCli(string item, ref decimal precio, ref string codpromo)
        {
            // An empty customer type clears both promotion flags. Callers check promCli after the
            // call.
            if (tipoCliente == "")
            {
                PromCupon = false;
                promCli = false;
                return;
            }

            // Same filters as VerPromoCupon, with one change: it matches the article code in
            // PROM_DETALLE_CLI and does not restrict TIPOPROMOCION.
            string sql = "select p.TIPOCLIENTE,p.TIPOPROMOCION,p.MONTOTICKET,p.VALORCUPON,p.PORVALOR,d.* " +
                     " from PROMOCIONES_CLIENTE p " +
                     " left join PROM_DETALLE_CLI d on d.CODPROM = p.CODIGOPROMOCION " +
                     " INNER join APLICAR_OFERTAS_CLI a on CAST(a.CODOFERTA as INTEGER) = p.CODIGOPROMOCION " +
                     " where (CURRENT_TIMESTAMP between p.FECHAINICIO and p.FECHAFIN) and " +
                     "  p.ACTIVA = 1 and d.codigo ='" + (item ?? "").Replace("'", "''") +
                     "' and TIPOCLIENTE ='" + (tipoCliente ?? "").Replace("'", "''") + "' and " +
                     " a.ACTIVA = 1 and  " +
                     "  a.NROTIENDA =" + ParametersClass.WorkSTID.ToString();
            DataTable dsql = sqlaccfb.LoadTable(sql);

            if (dsql.Rows.Count == 0) { promCli = false; return; }

            if (!Convert.IsDBNull(dsql.Rows[0])) promCli = true;
            else { promCli = false; return; }


            // This overwrites the shared porValor field that VerPromoCupon also sets.
            codpromo = dsql.Rows[0]["CODPROM"].ToString();
            porValor = false;
            if (Convert.ToInt16(dsql.Rows[0]["PORVALOR"]) == 1) porValor = true;

            // With porValor, VALOR is a fixed price. Otherwise it is a percentage taken off. For
            // example, a price of 10.00 with VALOR 15 becomes 10 − 1.5 = 8.50.
            if (porValor)
            {
                precio = Convert.ToDecimal(dsql.Rows[0]["VALOR"]);
            }
            else
            {
                precio = precio - (precio * Convert.ToDecimal(dsql.Rows[0]["VALOR"])) / 100;
            }

        }
        /// <summary>
        /// AGREGAR LOS ITEMS AL DETALLE DE LA COMANDA
        /// </summary>
        private void txtbarcode_KeyDown(object sender, KeyEventArgs e)
        {
            // swbalanza marks a scale barcode, which carries its own price. Such lines skip every
            // offer and promotion.
            bool swbalanza = false;

            decimal recargofrio = 0;

            // While the cold surcharge is on, ParametersClass.RecFrio is added to the unit price
            // of every line added or merged here.
            if (swrecargoFrio)
                recargofrio = ParametersClass.RecFrio;


            try
            {
                // Only Enter with a non-blank box is handled. Every other key returns at once, and
                // the finally-less try lets typing continue.
                if (e.Key != Key.Return || txtbarcode.Text.Trim() == string.Empty)
                    return;

                string sql = string.Empty;
                decimal precioAux = 0;
                int unidades = 1;

                string cB = txtbarcode.Text.Trim();


                swTicket = false;

                // With TerminarPreventa, a leading 'T' means the rest is an order number to
                // finish. For example, "T1234" loads order 1234 unless it is already completed. An
                // unknown number just clears the box. A non-numeric rest throws and is shown by
                // the catch.
                if (ParametersClass.TerminarPreventa && cB[0] == 'T')
                {
                    cB = cB.Substring(1, cB.Length - 1);

                    DataTable tc = sqlaccfb.LoadTable(
                      "Select ORDER_NO,ORDER_COMPLETED FROM Venta_CABECERA where ORDER_NO=" + Convert.ToInt32(cB).ToString());

                    if (tc.Rows.Count != 0)
                    {
                        if (Convert.ToInt16(tc.Rows[0]["ORDER_COMPLETED"]) == 1)
                        {
                            WdialogmessageNuevo _message = new WdialogmessageNuevo();
                            _message.lblmessage.Text = "La Venta " + cB + "\r Ya esta completada!!!!!";
                            _message.btncancel.Visibility = Visibility.Collapsed;
                            _message.ShowDialog();
                            txtbarcode.Text = string.Empty;
                            txtbarcode.Focus();
                            return;
                        }

                        // OpSave = 2 and swTicket = true tell ShowOrder and the save logic that
                        // the order already exists in the database.
                        OpSave = 2;
                        ID = Convert.ToInt32(cB);
                        swTicket = true;
                        ShowOrder();
                        txtbarcode.Text = string.Empty;
                        txtbarcode.Focus();
                        return;
                    }

                    txtbarcode.Text = string.Empty;
                    txtbarcode.Focus();
                    return;
                }

                // A "99" prefix marks a scale label. Characters 2–6 are the article code, and 7–9
                // and 10–12 are the integer and decimal parts of the price. For example,
                // "9900042003250" gives code "00042" and price text "003.250". A label shorter
                // than 13 characters throws into the catch.
                string s = cB.Length >= 2 ? cB.Substring(0, 2) : cB;
                if (s == "99")
                {
                    swbalanza = true;
                    precioAux = Convert.ToDecimal(cB.Substring(7, 3) + "." + cB.Substring(10, 3));
                    cB = cB.Substring(2, 5);
                }

                // Quotes are doubled so the scanned text stays inside the SQL string literals.
                string cBsql = cB.Replace("'", "''");

                // First lookup: the EAN13 field or the article code, priced from the configured
                // tariff. Hidden, obsolete and unpriced articles are excluded, because t.precio >
                // 0 drops rows that have no tariff.
                sql =
                    "Select a.CODIGODEARTICULO, t.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.TIPOPROMOCION,a.ES_COMBO, a.UNIDADDEMEDIDA Unidad,a.Familia From ARTICULOS a " +
                    " left join TARIFAS t on t.CODIGODEARTICULO=a.CODIGODEARTICULO " +
                    " Where t.precio>0 and a.OCULTARENTPV=0 and  a.OBSOLETO=0 and (a.CODIGOBARRAS_EAN13='" + cBsql + "' OR a.CODIGODEARTICULO='" + cBsql + "') and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa.Trim() + "'";

                DataTable tc1 = sqlaccfb.LoadTable(sql);
                if (tc1.Rows.Count == 0)
                {
                    // Fallback to the extra barcodes in CODIGOSDEBARRAS. Its UNIDADES says how
                    // many units one scan adds, so a barcode with 6 units adds a quantity of 6.
                    sql = "Select a.CODIGODEARTICULO, t.precio SALE_PRICE,a.DESCRIPCION LABEL_VALUE, TIPOIVA,a.ENOFERTA,a.TIPOPROMOCION,a.ES_COMBO,cb.UNIDADES, a.UNIDADDEMEDIDA Unidad,a.Familia " +
                    " From ARTICULOS a " +
                    " inner join TARIFAS t on t.CODIGODEARTICULO=a.CODIGODEARTICULO " +
                    " inner join CODIGOSDEBARRAS cb on cb.CODIGODEARTICULO = a.CODIGODEARTICULO  " +
                    " Where t.precio>0 and a.OCULTARENTPV=0 and a.OBSOLETO=0 and (TRIM(cb.CODIGOBARRAS)='" + cBsql + "' and TRIM(t.Tarifa)='" + ParametersClass.CodTarifa + "')";

                    tc1 = sqlaccfb.LoadTable(sql);
                    if (tc1.Rows.Count != 0)
                    {

                        unidades = Convert.ToInt16(tc1.Rows[0]["UNIDADES"]);

                    }
                }

                if (tc1.Rows.Count == 0)
                {
                    WdialogmessageNuevo _message = new WdialogmessageNuevo();
                    _message.btncancel.Visibility = Visibility.Hidden;
                    _message.lblmessage.Text = "El Artículo :" + cB + "\r NO ESTA DADO DE ALTA PARA LA VENTA !!!";
                    _message.lblok.Text = "OK";
                    _message.ShowDialog();
                    txtbarcode.Text = string.Empty;
                    txtbarcode.Focus();
                    return;
                }
                // A scale item keeps the price read from its label. Any other item takes the
                // tariff price, and both are rounded to 2 decimals.
                if (!swbalanza) precioAux = Convert.ToDecimal(tc1.Rows[0]["SALE_PRICE"]);

                precioAux = Math.Round(precioAux, 2);

                // obtener los precios dependiendo si ingreso el articulo por balanza o no
                if (tc1.Rows[0]["Familia"].ToString().Trim() != "19") //no es producto de tabaco
                {
                    // A scan merges into an existing line when the line has the same article, is
                    // not a combo, uses unit "UN" and has the same cold-surcharge flag. Any
                    // difference, and family "19", starts a new line.
                    if (tblDetail.Rows.Count != 0)
                    {
                        for (int i = 0; i <= tblDetail.Rows.Count - 1; i++)
                        {
                            if (tc1.Rows[0]["CODIGODEARTICULO"].ToString() == tblDetail.Rows[i]["ID"].ToString() &&
                                tblDetail.Rows[i]["escombo"].ToString() == "0" && tblDetail.Rows[i]["Unidad"].ToString() == "UN" &&
                                Convert.ToInt16(tblDetail.Rows[i]["RecFrio"]) == Convert.ToInt16(swrecargoFrio))
                            {

                                decimal Qty, disper, aprice;
                                disper = Convert.ToDecimal(tblDetail.Rows[i]["dispercent"]);
                                decimal total;
                                aprice = precioAux;
                                Qty = Convert.ToDecimal(tblDetail.Rows[i]["Qty"]);
                                // The quantity grows by the units of this barcode, and the line
                                // total is recomputed with the line's stored discount percent. For
                                // example, Qty 2 + 1 = 3 at 2.00 with 10 % gives disc 0.60 and
                                // Subtotal 5.40.
                                Qty = Qty + unidades;


                                if (!swbalanza)
                                {
                                    if (Convert.ToInt16(tblDetail.Rows[i]["Enoferta"]) == 1)
                                    {
                                        // The offer price is recalculated for the new total
                                        // quantity, so quantity-based offers apply when the line
                                        // grows. A result of 0 means no offer applies, and the
                                        // line falls back to the base price and clears its offer
                                        // code.
                                        precioAux = precioOferta(tblDetail.Rows[i]["ID"].ToString(), tblDetail.Rows[i]["Tipoferta"].ToString(), Qty);
                                        precioAux = Math.Round(precioAux, 2);
                                        if (precioAux != 0)
                                        {
                                            aprice = precioAux;
                                            tblDetail.Rows[i]["Price"] = (precioAux + recargofrio).ToString("#,#0.00");
                                            // The offer code saved here is the codoferta field as
                                            // it stands right after precioOferta returns.
                                            tblDetail.Rows[i]["oferta"] = codoferta;
                                        }
                                        else
                                        {
                                            tblDetail.Rows[i]["Price"] = (aprice + recargofrio).ToString("#,#0.00");
                                            tblDetail.Rows[i]["oferta"] = "";
                                        }

                                    }
                                }

                                tblDetail.Rows[i]["Qty"] = Qty;
                                tblDetail.Rows[i]["disc"] = (Qty * (aprice + recargofrio) * disper / 100).ToString("#,#0.00");
                                total = (Qty * (aprice + recargofrio)) - ((Qty * (aprice + recargofrio)) * disper / 100);
                                tblDetail.Rows[i]["Subtotal"] = total.ToString("#,#0.00");

                                CalTotal();
                                // While the cold surcharge is on, its button handler runs again
                                // after each scan.
                                if (swrecargoFrio) btnRecargoFrio_Click(sender, e);

                                txtbarcode.Text = string.Empty;
                                txtbarcode.Focus();
                                return;
                            }
                        }
                    }
                }

                decimal unitprice;
                decimal Qtyvirt = 0;

                if (!swbalanza)
                    unitprice = Convert.ToDecimal(tc1.Rows[0]["SALE_PRICE"]);
                else
                    unitprice = precioAux;

                unitprice = Math.Round(unitprice, 2);

                // Qtyvirt is the quantity this new line will have, and it is used to price
                // quantity offers.
                Qtyvirt = Qtyvirt + unidades;


                // With a coupon promotion active, or for a scale item, the tariff or label price
                // is used as it is. Otherwise a customer promotion takes priority, and the
                // article's general offer is tried only when there is none.
                if (!PromCupon)
                {
                    if (!swbalanza)
                    {
                        string codpromo = "";
                        AplicarOfertaCli(tc1.Rows[0]["CODIGODEARTICULO"].ToString(), ref precioAux, ref codpromo);
                        if (!promCli) //significa que no tiene promocion para este cliente
                        {
                            if (Convert.ToInt16(tc1.Rows[0]["Enoferta"]) == 1)
                            {
                                precioAux = precioOferta(tc1.Rows[0]["CODIGODEARTICULO"].ToString(), tc1.Rows[0]["TIPOPROMOCION"].ToString(), Qtyvirt);
                                precioAux = Math.Round(precioAux, 2);
                                // precioOferta returning 0 means no offer for this quantity, so
                                // the tariff price is restored.
                                if (precioAux == 0)
                                {
                                    precioAux = Convert.ToDecimal(tc1.Rows[0]["SALE_PRICE"]);
                                    precioAux = Math.Round(precioAux, 2);
                                }
                            }
                        }
                    }
                }


                txtbarcode.Text = string.Empty;
                txtbarcode.Focus();


                // New line. nroitem is its 1-based position, the preparation counters start at
                // zero and every flag starts off. Price is the final unit price with the
                // surcharge. For example, 1.20 + 0.30 at 6 units gives Subtotal 9.00.
                DataRow tc2 = tblDetail.NewRow();
                tc2["ID"] = tc1.Rows[0]["CODIGODEARTICULO"].ToString();
                tc2["nroitem"] = tblDetail.Rows.Count + 1;
                tc2["Qty"] = unidades;
                tc2["CantRe"] = 0;
                tc2["qtyenviada"] = 0;
                tc2["descenviada"] = "";
                tc2["Unidades"] = unidades;
                tc2["Descrip"] = tc1.Rows[0]["LABEL_VALUE"].ToString();
                tc2["Unidad"] = tc1.Rows[0]["UNIDAD"].ToString();
                tc2["Subtotal"] = ((precioAux + recargofrio) * unidades).ToString("#,#0.00");
                tc2["TipoIva"] = tc1.Rows[0]["TIPOIVA"].ToString(); ;
                tc2["Price"] = Math.Round(precioAux + recargofrio, 2);

                // PrecioU keeps the tariff price plus surcharge before any offer, or the label
                // price for scale items.
                if (!swbalanza)
                    tc2["PrecioU"] = Math.Round(Convert.ToDecimal(tc1.Rows[0]["SALE_PRICE"].ToString()) + recargofrio, 2);
                else
                    tc2["PrecioU"] = Math.Round(precioAux + recargofrio, 2);

                tc2["Enoferta"] = tc1.Rows[0]["ENOFERTA"].ToString();
                tc2["Tipoferta"] = tc1.Rows[0]["TIPOPROMOCION"].ToString();
                tc2["Respon"] = 0;
                tc2["HasRespon"] = false;
                tc2["NoTax"] = false;
                tc2["Elim"] = 0;
                tc2["Qtymul"] = 1;
                tc2["subopof"] = 0;
                tc2["disc"] = 0;
                tc2["disreason"] = "";
                tc2["dispercent"] = 0;
                tc2["escombo"] = 0;
                tc2["esmenu"] = "NO";
                tc2["grupocombo"] = 0;
                tc2["RecFrio"] = Convert.ToInt16(swrecargoFrio);
                tc2["envprep"] = "NO";
                tblDetail.Rows.Add(tc2);

                // The grid is rebound, then its last item is selected and scrolled into view. This
                // assumes the default view lists rows in the order they were added.
                grdDetail.ItemsSource = tblDetail.DefaultView;
                var item = grdDetail.Items[tblDetail.Rows.Count - 1];
                grdDetail.SelectedItem = item;
                grdDetail.ScrollIntoView(grdDetail.SelectedItem);
                grdDetail.Focus();
                CalTotal();

                if (swrecargoFrio) btnRecargoFrio_Click(sender, e);

                txtbarcode.Text = string.Empty;
                txtbarcode.Focus();
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad number or a short label, is shown to the user and the
                // box is cleared for the next scan.
                WdialogmessageNuevo.Aviso(ex.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
                txtbarcode.Text = String.Empty;
                txtbarcode.Focus();
            }
        }
        /// <summary>
        /// LUEGO DE TRABAJAR LOS PRODUCTOS O COMBOS AL HACER CLIC AQUI ME VOY A LA PANTALLA ANTERIOR DE PRODUCTOS
        /// </summary>
        private void btnbackcate_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the category grid one page back. posiback holds the index just after the
            // last family shown.
            int c = 0;
            int r = 0;
            // Integer arithmetic that steps back. For example, 15 gives (14/5 − 1) × 5 = 5 and 10
            // gives 0. Any value of 5 or less gives a negative start, and nothing is redrawn.
            posiback = ((posiback - 1) / 5 - 1) * 5;
            if (posiback < 0) return;


            gridcategorias.Children.Clear();

            int i;
            for (i = posiback; i <= tblFamilias.Rows.Count - 1; i++)
            {
                Button btn = new Button();
                // The Tag carries "GROUP_ID,GROUP_NAME" for the click handlers to split.
                btn.Tag = tblFamilias.Rows[i]["GROUP_ID"].ToString() + "," + tblFamilias.Rows[i]["GROUP_NAME"].ToString();

                DockPanel dockPanel = new DockPanel();

                Image img = new Image();
                DockPanel.SetDock(img, Dock.Top);

                TextBlock txt = new TextBlock();
                txt.TextWrapping = TextWrapping.Wrap;
                txt.FontSize = 12;
                txt.Text = tblFamilias.Rows[i]["GROUP_NAME"].ToString();
                txt.TextAlignment = TextAlignment.Center;


                dockPanel.Children.Add(img);
                dockPanel.Children.Add(txt);


                btn.Margin = new Thickness(1);
                btn.Style = Resources["ItemButton"] as Style;
                btn.Cursor = Cursors.Hand;
                btn.MinWidth = 85;
                // Families of TIPO "GEN" open through btncate_Click. Every other type opens
                // through btncateMenu_Click.
                if (tblFamilias.Rows[i]["TIPO"].ToString() == "GEN") btn.Click += new RoutedEventHandler(btncate_Click);
                else btn.Click += new RoutedEventHandler(btncateMenu_Click);

                btn.Content = dockPanel;

                // setting cell position
                if (c <= gridcategorias.ColumnDefinitions.Count - 1)
                {
                    Grid.SetColumn(btn, c);
                    c += 1;
                    Grid.SetRow(btn, r);
                }
                else
                {
                    if (r < gridcategorias.RowDefinitions.Count - 1)
                    {
                        r += 1;
                    }
                    else
                        break;

                    c = 0;
                    Grid.SetColumn(btn, c);
                    c += 1;
                    Grid.SetRow(btn, r);
                }

                // adding button to grid
                gridcategorias.Children.Add(btn);

            }

            // Both positions are set to the next unshown family, so forward continues from there
            // and back steps from there.
            posibtn = i;
            posiback = i;

        }
        /// <summary>
        /// LUEGO DE TRABAJAR LOS PRODUCTOS O COMBOS AL HACER CLIC AQUI ME VOY A LA SIGUIENTE PANTALLA DE PRODUCTOS 
        /// </summary>
        private void btnforwardcate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int c = 0, r = 0;
                // The grid is cleared only when families remain to show. At the end of the list
                // the current page stays visible, and both positions are set to posibtn.
                if (posibtn < tblFamilias.Rows.Count)
                {
                    gridcategorias.Children.Clear();
                }
                int i;
                // Uses the same layout as btnbackcate_Click, starting at posibtn, with a maximum
                // button width of 100.
                for (i = posibtn; i <= tblFamilias.Rows.Count - 1; i++)
                {
                    Button btn = new Button();
                    btn.Tag = tblFamilias.Rows[i]["GROUP_ID"].ToString() + "," + tblFamilias.Rows[i]["GROUP_NAME"].ToString();

                    DockPanel dockPanel = new DockPanel();

                    Image img = new Image();
                    DockPanel.SetDock(img, Dock.Top);

                    TextBlock txt = new TextBlock();
                    txt.TextWrapping = TextWrapping.Wrap;
                    txt.FontSize = 12;
                    txt.Text = tblFamilias.Rows[i]["GROUP_NAME"].ToString();
                    txt.TextAlignment = TextAlignment.Center;


                    dockPanel.Children.Add(img);
                    dockPanel.Children.Add(txt);


                    btn.Margin = new Thickness(1);
                    btn.Style = Resources["ItemButton"] as Style;
                    btn.Cursor = Cursors.Hand;
                    btn.MinWidth = 85;
                    btn.MaxWidth = 100;
                    if (tblFamilias.Rows[i]["TIPO"].ToString() == "GEN") btn.Click += new RoutedEventHandler(btncate_Click);
                    else btn.Click += new RoutedEventHandler(btncateMenu_Click);

                    btn.Content = dockPanel;

                    // setting cell position
                    if (c <= gridcategorias.ColumnDefinitions.Count - 1)
                    {
                        Grid.SetColumn(btn, c);
                        c += 1;
                        Grid.SetRow(btn, r);
                    }
                    else
                    {
                        if (r < gridcategorias.RowDefinitions.Count - 1)
                        {
                            r += 1;
                        }
                        else
                            break;

                        c = 0;
                        Grid.SetColumn(btn, c);
                        c += 1;
                        Grid.SetRow(btn, r);
                    }

                    // adding button to grid
                    gridcategorias.Children.Add(btn);


                }
                posibtn = i;
                posiback = i;
            }
            catch (Exception ex)
            {
                // Any failure while building the page is shown to the user, and the positions keep
                // their earlier values.
                WdialogmessageNuevo.Aviso("Ofertas: " + ex.Message, "Error", TipoMensaje.Error, this, "Entendido", false);
            }
        }

        /// <summary>
        /// SIRVE PARA CARGAR EL DETALLE SI ES QUE TIENE UN COMBO DENTRO
        /// </summary>
        private void btncombos_Click(object sender, RoutedEventArgs e)
        {
            // opselitem = 1 makes the shared selection handler treat the pick as a combo. The page
            // is loaded with category id "-20".
            opselitem = 1;
            Pcategoryitems _category = new Pcategoryitems();
            _category.ShowOptions += new DialogEventHandler(pcategory_ShowOptions);
            _category.SelectItem += new DialogEventHandler(pcategory_SelectItem);
            _category.idcate = "-20";
            _category.namecate = "COMBOS";
            this._mainFrame.NavigationService.Navigate(_category);
            txtbarcode.Focus();
        }

        private void btnbuscar_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // Only moves focus back to the barcode box.
                txtbarcode.Focus();
            }
            catch (Exception)
            {

                txtbarcode.Focus();
            }



        }
    }
}
