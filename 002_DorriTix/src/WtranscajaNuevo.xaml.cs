/*
 * Records a cash withdrawal (Tipo 1) or a cash deposit (Tipo 2) for the current shift, or shows
 * one already saved when op is 2. On load it works out the cash the shift should hold, sets the
 * texts for the type, builds the reason and amount shortcut buttons, and loads the reason list
 * from MOTIVOS_CAJA. The amount lives as typed text in _monto, which the keypad and the shortcut
 * buttons edit and MontoValor parses. Saving runs in this order: validation, confirmation, a
 * manager's authorisation for large withdrawals, the insert into CAJA_TRANS, then reading back the
 * new row and printing a receipt with FastReport. btngrabar.IsEnabled doubles as the edit switch:
 * with it off, the keypad and the amount buttons do nothing.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FastReport;

namespace DorriTix
{
    /// <summary>
    /// Registro de retiros o ingresos de efectivo de caja, con pad táctil, motivos parametrizables
    /// e impresión del comprobante.
    /// </summary>
    public partial class WtranscajaNuevo : Window
    {
        /// <summary>
        /// 1 creates a new movement; 2 only displays the record whose key is in id.
        /// </summary>
        public int op;
        /// <summary>
        /// In mode 2 the caller sets it; after a new insert it holds the highest CAJA_TRANS ID read
        /// back for the receipt.
        /// </summary>
        public int id;
        public int Tipo; //1 retiro 2 ingreso

        private SQLClassFB fbobj;
        private Report Report1;

        /// <summary>
        /// Worked out once on load by CalcularDisponible, and used as the strict upper limit for a
        /// withdrawal.
        /// </summary>
        private decimal CashDisponible;

        /// <summary>
        /// Amount text in the current culture, with at most one separator and two decimals; empty
        /// means nothing typed yet.
        /// </summary>
        private string _monto = String.Empty;

        /// <summary>
        /// Separador decimal del idioma actual, para los botones de punto del teclado.
        /// </summary>
        private static string Separador => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;

        /// <summary>
        /// Importe tecleado como decimal.
        /// </summary>
        private decimal MontoValor => decimal.TryParse(_monto, NumberStyles.Any, CultureInfo.CurrentCulture, out decimal v) ? v : 0;

        public WtranscajaNuevo()
        {
            InitializeComponent();
            Report1 = new Report();
            fbobj = new SQLClassFB();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lblpunto.Text = Separador;
            
            // Runs for both types; for a deposit the result is computed but its panel is hidden
            // below.
            CalcularDisponible();
            lblusuario.Text = "Responsable: " + ParametersClass.UserName;
            lblfecha.Text = "Turno " + ParametersClass.NbShift + " · " + DateTime.Now.ToString("dd MMM yyyy HH:mm");

            switch (Tipo)
            {
                case 1: //retiro
                    Title = "Retiro Efectivo";
                    lbltitulo.Text = "Retiro de efectivo";
                    lblante.Text = "CAJA · SALIDA";
                    lblgrabar.Text = "Registrar retiro";
                    break;
                case 2: //ingreso
                    Title = "Ingreso Efectivo";
                    lbltitulo.Text = "Ingreso de efectivo";
                    lblante.Text = "CAJA · ENTRADA";
                    lblgrabar.Text = "Registrar ingreso";
                    pnldispo.Visibility = Visibility.Collapsed;
                    break;
            }

            // The shortcuts are built before the reasons load, because CargarMotivos hides the
            // concept shortcuts whenever reasons exist. mostrar then hides the rest for a saved
            // record.
            PoblarAtajos();
            CargarMotivos();

            if (op == 2) mostrar();

            // Last step, so the label shows either the stored amount loaded by mostrar or the
            // empty "0.00" placeholder.
            RefrescarMonto();
        }

        /// <summary>
        /// Carga los motivos disponibles para retiros o ingresos. Si la tabla deja de existir o queda
        /// vacía, el desplegable se oculta y la operación sigue solo con el detalle libre.
        /// </summary>
        private void CargarMotivos()
        {
            try
            {
                DataTable dt = fbobj.LoadTable("SELECT MOTIVO_ID, DESCRIPCION FROM MOTIVOS_CAJA " +
                                               " WHERE TIPO=" + Tipo.ToString() + " ORDER BY ORDEN, MOTIVO_ID");
                if (dt == null || dt.Rows.Count == 0)
                {
                    cmbmotivo.Visibility = Visibility.Collapsed;
                    return;
                }
                cmbmotivo.ItemsSource = dt.DefaultView;
                // A new movement starts on the first reason in ORDEN order; when viewing, nothing
                // is preselected.
                if (op != 2) cmbmotivo.SelectedIndex = 0;
                pnlconceptos.Visibility = Visibility.Collapsed; //el desplegable sustituye a los ejemplos
            }
            catch (Exception)
            {
                // On any load error the list is hidden and the concept shortcuts stay, so the
                // detail text carries the reason alone.
                cmbmotivo.Visibility = Visibility.Collapsed;
            }
        }

        private void cmbmotivo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            //los motivos de «otros» obligan a detallar lo demás
            string m = Convert.ToString(cmbmotivo.SelectedValue);
            // This only relabels the detail field; VerificarDatos is where the detail is actually
            // required.
            bool otro = m != null && m.StartsWith("Otro");
            lblconcepto.Text = otro ? "DETALLE (OBLIGATORIO)" : "DETALLE (OPCIONAL)";
        }

        /// <summary>
        /// Motivo + detalle libre, que es lo que se guarda como glosa del movimiento.
        /// </summary>
        private string GlosaCompleta()
        {
            string motivo = Convert.ToString(cmbmotivo.SelectedValue);
            string detalle = txtglosa.Text.Trim();
            // For example, reason "Otros" with detail "taxi" gives "Otros: taxi"; an empty detail
            // gives just "Otros".
            if (String.IsNullOrEmpty(motivo)) return detalle;
            if (detalle.Length == 0) return motivo;
            return motivo + ": " + detalle;
        }

        #region Carga y atajos

        private void mostrar()
        {
            //Una operación ya registrada solo se consulta: sin disponible, sin atajos y sin edición.
            pnldispo.Visibility = Visibility.Collapsed;

            DataTable dt = fbobj.LoadTable("Select * From CAJA_TRANS where ID=" + id.ToString());

            lblfecha.Text = Convert.ToDateTime(dt.Rows[0]["FECHA"]).ToString("dd MMM yyyy");
            txtglosa.Text = dt.Rows[0]["GLOSA"].ToString();
            txtglosa.IsReadOnly = true;
            // Uses the same culture format the keypad produces, so the stored amount is shown like
            // a typed one.
            _monto = Convert.ToDecimal(dt.Rows[0]["MONTO"]).ToString("0.00", CultureInfo.CurrentCulture);

            // Disabling the save button also turns off the keypad and the amount shortcuts, since
            // both check it first.
            btngrabar.IsEnabled = false;
            pnlconceptos.Visibility = Visibility.Collapsed;
            pnlimportes.Visibility = Visibility.Collapsed;
            lblimportes.Visibility = Visibility.Collapsed;
        }

        private void PoblarAtajos()
        {
            string[] conceptos = Tipo == 1
                ? new string[] { "Compra proveedor", "Gasto varios", "Pago personal", "Ingreso a banco" }
                : new string[] { "Cambio", "Fondo de caja", "Devolución", "Aporte" };
            foreach (string c in conceptos)
            {
                Button b = new Button { Content = c, Style = (Style)FindResource("ChipConcepto") };
                b.Click += Concepto_Click;
                pnlconceptos.Children.Add(b);
            }
            foreach (decimal imp in new decimal[] { 10, 20, 50, 100 })
            {
                // The amount goes in Tag as a decimal, and Importe_Click unboxes it from there.
                Button b = new Button { Content = imp.ToString("0") + " €", Tag = imp, Style = (Style)FindResource("ChipConcepto") };
                b.Click += Importe_Click;
                pnlimportes.Children.Add(b);
            }
        }

        /// <summary>
        /// Pone el importe que acaba de tocar el usuario como si lo hubiera tecleado.
        /// </summary>
        private void Importe_Click(object sender, RoutedEventArgs e)
        {
            if (!btngrabar.IsEnabled) return;
            // Replaces the amount rather than adding to it: tapping 20 after typing 5 leaves
            // 20.00, written with the culture's separator.
            _monto = ((decimal)((Button)sender).Tag).ToString("0.00", CultureInfo.CurrentCulture);
            RefrescarMonto();
        }

        private void RefrescarMonto()
        {
            // An empty amount is shown as zero with two decimals in the current culture.
            lblmonto.Text = (_monto == String.Empty) ? ("0" + Separador + "00") : _monto;
        }

        // Entradas del pad: dígitos, punto y borrar.
        #region PAD

        private void Pad_Click(object sender, RoutedEventArgs e)
        {
            if (!btngrabar.IsEnabled) return;
            string tag = ((Button)sender).Tag.ToString();

            if (tag == ".")
            {
                //un separador decimal solo puede haber uno
                if (_monto.Contains(Separador)) return;
                _monto = (_monto == String.Empty ? "0" : _monto) + Separador;
            }
            else
            {
                int pos = _monto.IndexOf(Separador, StringComparison.Ordinal);
                // Example with a comma: in "12,3" the separator sits at 2 and the length is 4, so
                // a digit is accepted and gives "12,34". After that, 5 - 2 is 3, so further digits
                // are ignored.
                if (pos >= 0 && _monto.Length - pos > 2) return; //solo dos decimales
                // A lone leading zero is replaced, so typing 5 after 0 gives "5", not "05".
                if (_monto == "0") _monto = String.Empty;
                _monto = _monto + tag;
            }
            RefrescarMonto();
        }

        private void btndel_Click(object sender, RoutedEventArgs e)
        {
            if (!btngrabar.IsEnabled) return;
            if (_monto.Length > 0) _monto = _monto.Substring(0, _monto.Length - 1);
            RefrescarMonto();
        }

        #endregion

        /// <summary>
        /// Pone el concepto que acaba de tocar el usuario como si lo hubiera tecleado.
        /// </summary>
        private void Concepto_Click(object sender, RoutedEventArgs e)
        {
            // In view mode the detail is read-only, so concept taps are ignored.
            if (txtglosa.IsReadOnly) return;
            txtglosa.Text = ((Button)sender).Content.ToString();
            txtglosa.CaretIndex = txtglosa.Text.Length;
            txtglosa.Focus();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        #endregion

        private bool VerificarDatos()
        {
            // Checks go from amount, to the available-cash limit, to the detail; the first failure
            // stops the save.
            if (MontoValor == 0)
            {
                WdialogmessageNuevo.Aviso("Ingrese el importe.", "Falta el importe", TipoMensaje.Advertencia, this, "Entendido", false);
                return false;
            }
            // The limit is strict: with 100.00 available, a 100.00 withdrawal is refused and 99.99
            // passes.
            if (Tipo == 1 && MontoValor >= CashDisponible)
            {
                WdialogmessageNuevo.Aviso("El importe a retirar debe ser menor que el disponible en caja (" + CashDisponible.ToString("#,#0.00") + " €).",
                                          "Importe superior al disponible", TipoMensaje.Advertencia, this, "Entendido", false);
                return false;
            }
            string motivo = Convert.ToString(cmbmotivo.SelectedValue);
            // The detail is required when no reason is selected (including a hidden list) or when
            // the reason starts with "Otro".
            if ((String.IsNullOrEmpty(motivo) || motivo.StartsWith("Otro")) && txtglosa.Text.Trim() == "")
            {
                txtglosa.Focus();
                WdialogmessageNuevo.Aviso(String.IsNullOrEmpty(motivo) ? "Indique el concepto del movimiento." : "Detalle el motivo del movimiento.",
                                          "Falta el detalle", TipoMensaje.Advertencia, this, "Entendido", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Los retiros a partir de un importe necesitan a un encargado delante; lo que no llega a ese
        /// importe sigue siendo cosa de la camarera. El código del que autoriza se queda registrado
        /// junto al movimiento. Con el parámetro a cero, el retiro se comporta como siempre.
        /// </summary>
        private bool AutorizacionOk(out string autoriza)
        {
            autoriza = "";
            if (Tipo != 1) return true;                              // el ingreso no se autoriza
            if (ParametersClass.RetiroAutoriza <= 0) return true;    // política desactivada
            // With a threshold of 200, a withdrawal of 199.99 passes here; 200 or more opens the
            // authorisation dialog.
            if (MontoValor < ParametersClass.RetiroAutoriza) return true;

            var w = new WAutorizarNuevo
            {
                Motivo = "Retiro de " + MontoValor.ToString("#,#0.00") + " € — " + GlosaCompleta()
            };
            w.Owner = this;
            w.ShowDialog();
            if (!w.Autorizado)
            {
                WdialogmessageNuevo.Aviso("Un retiro de " + MontoValor.ToString("#,#0.00") +
                                          " € o más necesita que lo autorice un encargado.",
                                          "Retiro no autorizado", TipoMensaje.Advertencia, this, "Entendido", false);
                return false;
            }
            // Empty unless a manager authorised it; the insert stores this value in AUTORIZA.
            autoriza = w.CodigoAutoriza;
            return true;
        }

        private void btngrabar_Click(object sender, RoutedEventArgs e)
        {
            string sql = "";
            string tipoS = "";
            if (!VerificarDatos()) return;
            try
            {
                switch (op)
                {
                    case 1: //Nuevo registro
                        tipoS = Tipo == 1 ? "Retiro Caja" : "Ingreso Caja";

                        DataTable dt;

                        string glosa = GlosaCompleta();
                        // The user confirms before any authorisation is asked for, so declining
                        // here never opens the manager dialog.
                        if (!WdialogmessageNuevo.Confirmar("Se registrará un " + (Tipo == 1 ? "retiro" : "ingreso") + " de " + MontoValor.ToString("#,#0.00") +
                                                           " € por «" + glosa + "».", "¿Registrar el movimiento?", this, TipoMensaje.Pregunta, "Sí", "No", false))
                            return;

                        string autoriza;
                        if (!AutorizacionOk(out autoriza)) return;

                        // The amount is written in invariant culture so the SQL always gets a
                        // point as the decimal mark, and single quotes in the text are doubled.
                        sql = " insert into CAJA_TRANS(FECHA,TIPO,RESPON,GLOSA,TURNO,TIENDA,NROCAJA,MONTO,AUTORIZA) " +
                              "Values ('" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "'," + Tipo.ToString() + ",'" + ParametersClass.UserID + "','" + glosa.Replace("'", "''")
                              + "'," + ParametersClass.NbShift.ToString() + "," + ParametersClass.WorkSTID.ToString() + "," + ParametersClass.CajaID + "," +
                              MontoValor.ToString(CultureInfo.InvariantCulture) + ",'" + autoriza.Replace("'", "''") + "');";
                        // A failed insert goes to the outer catch below, which shows the message
                        // and leaves the window open.
                        if (!fbobj.ExeSql(sql)) throw new Exception("No se pudo registrar el movimiento de caja.");

                        // Printing has its own catch, so a printer error reports an unprinted
                        // receipt rather than an unsaved movement. The window closes in both
                        // cases.
                        try
                        {
                            // The new row's key is taken as the highest ID in the table, and then
                            // joined to the vendor name for the receipt.
                            dt = fbobj.LoadTable("Select max(ID) from CAJA_TRANS ");
                            id = (int)dt.Rows[0][0];

                            dt = fbobj.LoadTable("Select t.*,v.nombre from CAJA_TRANS  t inner join vendedores v on v.vendedor=t.respon " +
                                                  " where t.id=" + id.ToString());

                            Report1.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reportes\\reptransCaja.frx");
                            Report1.SetParameterValue("Company", ParametersClass.Company);
                            Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                            Report1.SetParameterValue("Tipo", tipoS);
                            Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                            Report1.RegisterData(dt, "Table");
                            Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                            Report1.PrintSettings.ShowDialog = false;
                            Report1.Print();
                        }
                        catch (Exception errPrn)
                        {
                            WdialogmessageNuevo.Aviso("El movimiento quedó registrado, pero no se pudo imprimir el comprobante: " + errPrn.Message,
                                                      "Comprobante no impreso", TipoMensaje.Advertencia, this, "Entendido", false);
                        }
                        Close();
                        break;
                    // Nothing to save when viewing; the button is disabled in that mode anyway.
                    case 2:
                        break;
                }
            }
            catch (Exception err)
            {
                WdialogmessageNuevo.Aviso(err.Message, "No se pudo registrar el movimiento", TipoMensaje.Error, this, "Entendido", false);
            }
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CalcularDisponible()
        {
            decimal tot = 0;
            decimal A = 0;

            // Sums each completed, uncancelled shift order by payment type, counting only the cash
            // part of MIXTO orders. The two halves of the union cover paid and unpaid orders, so
            // both count toward the total.
            string sql = "select Sum(case when h.TIPO_PAGO='MIXTO' then h.TOTAL_CASH else h.TOTAL end) tot,TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from VENTA_CABECERA  h inner JOIN " +
            "SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY WHERE  " +
            "ORDER_COMPLETED=1 AND PAID=1 and ORDER_CANCELED=0 AND FAC_ALBARAN=0 AND  " +
             "  h.SHIFT_NO=" + ParametersClass.NbShift.ToString() + " GROUP BY h.TIPO_PAGO,e.NOMBRE,h.PAID union " +
            "select Sum(case when h.TIPO_PAGO='MIXTO' then h.TOTAL_CASH else h.TOTAL end) tot,TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from VENTA_CABECERA  h inner JOIN " +
            "SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY WHERE  " +
            "ORDER_COMPLETED=1 AND PAID=0 and ORDER_CANCELED=0 AND FAC_ALBARAN=0  AND  " +
             "  h.SHIFT_NO=" + ParametersClass.NbShift.ToString() + " GROUP BY h.TIPO_PAGO,e.NOMBRE,h.PAID";

            DataTable dt = fbobj.LoadTable(sql);
            DataTable dt2 = fbobj.LoadTable("SELECT Tipo,sum(monto*cantidad) monto   from  BILLETES_MONE " +
                                            " where idturno = " + ParametersClass.NbShift + " and tipo='A' group by  tipo ");

            // tot starts from the monto*cantidad sum of the shift's BILLETES_MONE rows of type
            // 'A', or 0 when there are none.
            if (dt2.Rows.Count != 0) tot = Convert.ToDecimal(dt2.Rows[0][1]);
            DataTable dt3 = fbobj.LoadTable("select sum(monto) Monto , Tipo from CAJA_TRANS  where ESTADO='A' and  turno = " + ParametersClass.NbShift + " GROUP by Tipo");
            // Earlier movements with ESTADO 'A' are subtracted when TIPO is 1 and added when TIPO
            // is 2; other types are ignored.
            foreach (DataRow dr in dt3.Rows)
                if (Convert.ToInt16(dr["TIPO"]) == 1) tot -= Convert.ToDecimal(dr[0]); else if (Convert.ToInt16(dr["TIPO"]) == 2) tot += Convert.ToDecimal(dr[0]);
            // Lo cobrado en efectivo de las cuentas divididas, como lo cuenta el cierre.
            DataTable dt4 = fbobj.LoadTable("select Sum(p.MONTO_CASH) totCASH from VENTA_CABECERA h inner join VENTA_PAGOS p on p.IDVENTA = h.ORDER_NO " +
                                            " where ORDER_COMPLETED = 1 AND h.PAID = 1 and ORDER_CANCELED = 0 AND h.TIPO_PAGO in ('PARCIAL') and h.SHIFT_NO = " + ParametersClass.NbShift);
            if (dt4.Rows.Count != 0 && !Convert.IsDBNull(dt4.Rows[0][0])) tot += Convert.ToDecimal(dt4.Rows[0][0]);

            // Only CASH and MIXTO rows add to A; card and other payment types do not change the
            // available cash.
            foreach (DataRow dr in dt.Rows)
            {
                switch (dr[1].ToString())
                {
                    case "CASH": //efectivo
                    case "MIXTO": //su parte en efectivo
                        A += Convert.ToDecimal(dr[0]);
                        break;
                    default:
                        break;
                }
            }
            // Example: 300 from sales, 100 in BILLETES_MONE, 50 withdrawn, 20 deposited and 30 in
            // cash from PARCIAL payments gives 300 + 100 - 50 + 20 + 30 = 400.00.
            CashDisponible = A + tot;
            CashDisponible = Math.Round(CashDisponible, 2);
            lbldispo.Text = CashDisponible.ToString("#,#0.00");
        }
    }
}
