/*
 * Closes a cash-register shift. On load, it sums the shift's completed sales by cash and card,
 * adding the cash and card parts of MIXTO and PARCIAL payments. It also reads the opening float,
 * the drawer deposits and withdrawals, and shows what the drawer should hold. The counted amount
 * (typed, or filled in from the note-and-coin counter window) and the withdrawal amount drive a
 * live recalculation of the difference and the closing float. Above the tolerance, the cashier
 * must explain the difference. On OK, the shift is checked and closed through Close_Shift. The
 * cash breakdown is then saved in one transaction, and the closing report is printed. The totals
 * fields, the breakdown table and the loading flag carry state from Window_Loaded and the counter
 * window into the OK handler, so the window must have loaded before OK is pressed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using FastReport;
using System.Data;
using System.Windows.Controls;
using System.Windows.Automation;
using DorriTix.Properties;
using System.Printing;
using System.Text.RegularExpressions;

namespace DorriTix
{
    public partial class WcloseshiftNuevo : Window
    {
        /// <summary>
        /// Data-access object used for every query and for the shift close in this window.
        /// </summary>
        private SQLClassFB sqlaccfb;
        /// <summary>
        /// FastReport report. It is reloaded from the .frx file before each print, so parameters
        /// and hidden objects from an earlier print do not carry over.
        /// </summary>
        private Report Report1;
        /// <summary>
        /// Note-and-coin breakdown of the counted cash, one row per denomination: Cant is the count
        /// and Monto is the face value. It is filled by btnMonbill_Click and written to
        /// BILLETES_MONE with type 'C' at close.
        /// </summary>
        private DataTable tblBillMone;
        /// <summary>
        /// True from construction until Window_Loaded finishes, whether loading succeeded or
        /// failed. While true, the TextChanged handlers do nothing. lblfondofin_TextChanged also
        /// sets it briefly so that its own write to txtimporteRet does not recalculate again.
        /// </summary>
        private bool swcargando;
        /// <summary>
        /// Read by the caller after the window closes. It is true only when Close_Shift reported
        /// success, or when there were no sales to report after a successful close.
        /// </summary>
        public bool swShiftClose = false;
        /// <summary>
        /// Totals accumulated in Window_Loaded and passed to Close_Shift: all collected, cash part,
        /// card part, and the sum of orders with ORDER_TYPE '5'.
        /// </summary>
        decimal tot = 0;
        decimal totEfec = 0;
        decimal totVisa = 0;
        decimal totAlba = 0;
        public WcloseshiftNuevo()
        {
            // The controls must exist before the constructor's own fields are set. Their
            // TextChanged handlers can already fire here, which is why those handlers check for
            // null controls.
            InitializeComponent();
            sqlaccfb = new SQLClassFB();
            Report1 = new Report();
            tblBillMone = new DataTable();
            // Column order matters: rows copied from the counter window are assigned through
            // ItemArray, which fills columns by position.
            tblBillMone.Columns.Add("Cant", typeof(Int16));
            tblBillMone.Columns.Add("Monto", typeof(decimal));
            swcargando = true;
        }
        protected override void OnClosed(EventArgs e)
        {
            // The base close runs first, then the pending update and the database watcher are
            // started.
            base.OnClosed(e);
            // Al cerrar se aplica la actualización pendiente, si procede, y se lanza la vigilancia de la BD.
            ActualizacionPendiente.AplicarSiProcede();
            SaludBDLanzador.LanzarSiProcede();
        }
        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns the VAT type ("N", "S" or "R") held by most of the items in a combo string. The
        /// string is a ':'-separated list of entries, each shaped like "x|code". Each code is
        /// looked up in Articulos. Example: N,N,S gives "N". A tie with no strict winner for N or
        /// S, such as N=2, S=2, R=0, falls through to "R".
        /// </summary>
        private string CalIVACombo(string ComboArticulos)
        {
            DataTable tbArt = null;
            int IvaN = 0;
            int IvaS = 0;
            int IvaR = 0;
            int inc = 0;
            string strval = String.Empty;
            string[] subs = ComboArticulos.Split(':');
            for (int i = 0; i <= subs.Length - 1; i++)
            {
                // Each entry needs at least one '|'. A code with no matching Articulos row makes
                // Rows[0] throw, because the lookup is not checked for emptiness.
                string[] subi = subs[i].Split('|');
                // Quotes in the code are doubled so the literal stays a single SQL string.
                tbArt = sqlaccfb.LoadTable("Select TipoIva FROM Articulos where  trim(CodigoDeArticulo)='" + subi[1].Trim().Replace("'", "''") + "'");
                // Types other than N, S or R are not counted.
                switch (tbArt.Rows[0][0].ToString())
                {
                    case "N":
                        IvaN = IvaN + 1;
                        break;
                    case "S":
                        IvaS = IvaS + 1;
                        break;
                    case "R":
                        IvaR = IvaR + 1;
                        break;
                }
            }

            // Strict comparisons: N or S wins only by a clear majority. Anything else, including
            // ties, returns "R".
            if (IvaN > IvaS && IvaN > IvaR)
            {
                inc = IvaN;
                strval = "N";
            }
            else
            {
                if (IvaS > IvaN && IvaS > IvaR)
                {
                    inc = IvaS;
                    strval = "S";
                }
                else
                {
                    inc = IvaR;
                    strval = "R";
                }
            }
            return strval;
        }

        /// <summary>
        /// Validates the close in a fixed order: open orders, counted cash, discrepancy reason,
        /// withdrawal. It then confirms and closes the shift, saves the breakdown and reason, and
        /// prints the summary. Every failed check returns with the window still open. Only a
        /// successful pass, or an exception after the confirmation, reaches Close at the end.
        /// </summary>
        private void btnok_Click(object sender, RoutedEventArgs e)
        {
            string qryBillMone = "";
            int i = 0;
            bool swCierre = false;
            decimal fondo = 0;
            decimal fondosig = 0;
            decimal impRet = 0;
            decimal tpesp = 0;
            decimal ttvenCash = 0;
            decimal tdif = 0;


            DataTable tblord;
            // Orders that are neither completed nor cancelled in this shift block the close.
            tblord = sqlaccfb.LoadTable("SELECT ORDER_NO FROM VENTA_CABECERA WHERE ORDER_COMPLETED=0  AND ORDER_CANCELED=0 and SHIFT_NO=" + ParametersClass.NbShift + " Order By ORDER_NO asc");


            WdialogmessageNuevo x1 = new WdialogmessageNuevo();

            if (tblord.Rows.Count > 0)
            {
                x1.lblmessage.Text = "Existen Ordenes no concluidas en esta Caja!!!";

                x1.btncancel.Visibility = Visibility.Hidden;
                x1.ShowDialog();
                return;

            }

            decimal fondoFin;
            // The counted amount must parse. An empty or malformed box stops the close here.
            if (!ImporteParser.TryParse(lblfondofin.Text, out fondoFin))
            {
                lblfondofin.Focus();
                x1.lblmessage.Text = "Debe indicar el efectivo contado en caja.";
                x1.btncancel.Visibility = Visibility.Hidden;
                x1.ShowDialog();
                return;
            }

            // Descuadre: no se puede cerrar la caja con la diferencia sin más. Hay que explicarla.
            if (tarjetaMotivo.Visibility == Visibility.Visible && txtmotivodesc.Text.Trim().Length == 0)
            {
                txtmotivodesc.Focus();
                x1.lblmessage.Text = "Explique el descuadre antes de cerrar la caja.";
                x1.btncancel.Visibility = Visibility.Hidden;
                x1.ShowDialog();
                return;
            }

            // An empty withdrawal box is refused. A value of zero is handled separately below.
            if (txtimporteRet.Text.Trim() == "")
            {
                txtimporteRet.Focus();
                x1.lblmessage.Text = "Ingrese al Monto a Retirar!!!";
                x1.btncancel.Visibility = Visibility.Hidden;
                x1.ShowDialog();
                return;
            }
            decimal impRetNum;
            // An unparsable withdrawal is treated as zero, so it goes through the "no withdrawal?"
            // question.
            if (!ImporteParser.TryParse(txtimporteRet.Text, out impRetNum)) impRetNum = 0;
            if (impRetNum == 0)
            {
                x1.lblmessage.Text = "¿Desea hacer un Retiro?";
                x1.lblcancel.Text = "NO";
                x1.btncancel.Visibility = Visibility.Visible;
                x1.lblok.Text = "SI";
                x1.ShowDialog();
                // Any answer other than No sends the user back to type a withdrawal. Answering No
                // stores "0.00", so the later parse reads zero.
                if (x1.resDialog != MessageBoxResult.No)
                {
                  txtimporteRet.Focus();
                    WdialogmessageNuevo x2 = new WdialogmessageNuevo();
                    x2.lblmessage.Text = "Ingrese al Monto a Retirar!!!";
                    x2.btncancel.Visibility = Visibility.Hidden;
                    x2.ShowDialog();
                    return;
                }
                else
                {
                    txtimporteRet.Text = "0.00";
                }
            }


            // i is the close-type flag passed to Close_Shift: 0 when shift change is selected, 1
            // otherwise. A value of 1 also marks the day close after a successful close. It is
            // reused as a loop counter only after both of these uses.
            if (rbCambioTurno.IsChecked.Value != true)
            {
                i = 1;
            }


            decimal retNum;
            // Both amounts are parsed again from the boxes, because the zero-withdrawal branch may
            // have rewritten txtimporteRet.
            if (!ImporteParser.TryParse(txtimporteRet.Text, out retNum)) retNum = 0;
            decimal finNum;
            if (!ImporteParser.TryParse(lblfondofin.Text, out finNum)) finNum = 0;
            // Example: counted 120.00 and withdrawal 150.00 shows the message, keeps the window
            // open and closes nothing.
            if (retNum > finNum)
            {
                WdialogmessageNuevo x = new WdialogmessageNuevo();
                x.lblmessage.Text = "No se puede retirar " + retNum.ToString("#,#0.00") + ": en el cajón hay " + finNum.ToString("#,#0.00") + ".";

                x.btncancel.Visibility = Visibility.Hidden;
                x.ShowDialog();
                txtimporteRet.Focus();

            }
            else
            {
                // These labels hold "#,#0.00" text and are parsed with the current culture. They
                // were filled by Window_Loaded and the TextChanged handlers.
                tpesp = Convert.ToDecimal(lblSaldoReal.Text);
                ttvenCash = Convert.ToDecimal(lblcash.Text);
                tdif = Convert.ToDecimal(lblDife.Text);
                // Fondo al cierre = contado − retirado.
                fondo = ArqueoCaja.FondoCierre(fondoFin, retNum);
                // The opening float shown in the label is passed to the report as FondoIni.
                fondosig = Convert.ToDecimal(lblfondoIni.Text);

                // First and last completed order numbers in the shift. Both stay 0 when the shift
                // has no completed orders.
                tblord = sqlaccfb.LoadTable("SELECT ORDER_NO FROM VENTA_CABECERA WHERE ORDER_COMPLETED=1  AND ORDER_CANCELED=0 and SHIFT_NO=" + ParametersClass.NbShift + " Order By ORDER_NO asc");
                int ordinii = 0;
                int ordinif = 0;
                if (tblord.Rows.Count != 0)
                {
                    ordinii = Convert.ToInt32(tblord.Rows[0]["ORDER_NO"]);
                    ordinif = Convert.ToInt32(tblord.Rows[tblord.Rows.Count - 1]["ORDER_NO"]);
                }

                try
                {
                    Cursor = Cursors.Wait;
                    x1 = new WdialogmessageNuevo();
                    x1.lblmessage.Text = "¿Esta Seguro de Cerrar la Caja?";
                    x1.lblcancel.Text = "NO";
                    x1.btncancel.Visibility = Visibility.Visible;
                    x1.lblok.Text = "SI";
                    // The wait cursor is set before the question. Answering No resets it and
                    // returns without closing the window.
                    x1.ShowDialog();

                    if (x1.resDialog == MessageBoxResult.No)
                    {
                        Cursor = null;
                        return;
                    }

                    DateTime dtfin = DateTime.Now;
                    // Close_Shift receives the loaded totals, the order range, the close-type
                    // flag, the closing float, the withdrawal, and the expected cash, cash sales
                    // and difference. Nothing after this point runs unless it returns true.
                    if (sqlaccfb.Close_Shift(dtfin, ParametersClass.UserID, ParametersClass.NbShift, Convert.ToDecimal(lbltotal.Text), totEfec, totVisa, totAlba,
                       ordinii, ordinif, i, fondo, retNum, tpesp, ttvenCash, tdif))
                    {
                        if (i == 1) { ActualizacionPendiente.MarcarCierreDia(); SaludBDLanzador.MarcarCierreDia(); }
                        // If the counter breakdown does not add up to the counted amount, or is
                        // empty, it is replaced by one row of 1 × counted amount, so the saved
                        // total still equals what was counted.
                        if (!DesgloseCuadraCon(fondoFin))
                        {
                            // Sin un desglose que cuadre, se guarda un único importe por el total contado.
                            tblBillMone.Rows.Clear();
                            DataRow rowvnb = tblBillMone.NewRow();
                            rowvnb["Cant"] = (short)1;
                            rowvnb["Monto"] = fondoFin;
                            tblBillMone.Rows.Add(rowvnb);
                        }
                        for (i = 0; i <= tblBillMone.Rows.Count - 1; i++)
                        {
                            // All inserts are concatenated into one script. Amounts use the
                            // invariant culture so the decimal separator is always a dot in the
                            // SQL.
                            qryBillMone = qryBillMone + " insert into BILLETES_MONE(IDTURNO, CANTIDAD, MONTO,TIPO) VALUES("
                            + ParametersClass.NbShift + "," + tblBillMone.Rows[i]["Cant"] + "," +
                            Convert.ToDecimal(tblBillMone.Rows[i]["Monto"]).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",'C'); " + "\r";
                        }

                        // El motivo del descuadre, si lo hubo, viaja en la misma transacción que el desglose.
                        if (txtmotivodesc.Text.Trim().Length > 0)
                            qryBillMone = qryBillMone + $" update SHIFTS set MOTIVO_DESC='{txtmotivodesc.Text.Trim().Replace("'", "''")}' where SHIFT_ID={ParametersClass.NbShift}; " + "\r";

                        // Si el desglose de los billetes no se guarda, el turno queda cerrado pero su arqueo no: se avisa.
                        if (!sqlaccfb.ExeSqltran(qryBillMone))
                            WdialogmessageNuevo.Aviso("El turno se cerró, pero no se pudo guardar el desglose de billetes y monedas del arqueo. Avise al encargado.", "Aviso", TipoMensaje.Advertencia, this);
                        // Set once the shift is closed, even if saving the breakdown failed, so
                        // the caller still learns the shift is closed.
                        swCierre = true;


                        DataTable tblrep;
                        DataTable tblrep2;
                        DataTable tblrep3;


                        // Summary rows for the report: paid CASH and TARJETA sales grouped by
                        // payment type, joined with all unpaid sales of any type. Each row also
                        // carries opener and closer names, register, float and withdrawal from
                        // SHIFTS.
                        tblrep = sqlaccfb.LoadTable(" select Sum(h.TOTAL) tot,COUNT(*)NB, TIPO_PAGO, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID,s.FONDO,s.MONTO_RETIRO from VENTA_CABECERA  h " +
                        " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.CODIGO=s.STARTED_BY  left join VENDEDORES e1 on e1.CODIGO=s.ENDED_BY  " +
                        " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 1 AND FAC_ALBARAN=0   AND TIPO_PAGO in ('CASH','TARJETA') AND " +
                        " s.SHIFT_ID=" + ParametersClass.NbShift + " GROUP BY h.TIPO_PAGO,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID,s.FONDO,s.MONTO_RETIRO " +
                        " union " +
                        " select Sum(h.TOTAL) tot,COUNT(*)NB, TIPO_PAGO, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID,s.FONDO,s.MONTO_RETIRO from VENTA_CABECERA  h " +
                        " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.CODIGO=s.STARTED_BY  left join VENDEDORES e1 on e1.CODIGO=s.ENDED_BY  " +
                        " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 0 AND FAC_ALBARAN=0 AND " +
                        " s.SHIFT_ID=" + ParametersClass.NbShift + " GROUP BY h.TIPO_PAGO,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID,s.FONDO,s.MONTO_RETIRO ");

                        // With nothing to report, the window closes as a successful close without
                        // printing.
                        if (tblrep.Rows.Count == 0)
                        {
                            swShiftClose = true;
                            Cursor = null;
                            Close();
                            return;
                        }
                        // One aggregate row for MIXTO sales, holding their cash and card parts.
                        tblrep2 = sqlaccfb.LoadTable("select Sum(h.TOTAL) tot,Sum(h.TOTAL_CASH) totcash,Sum(h.TOTAL_CC) totcc, COUNT(*) NB,TIPO_PAGO from VENTA_CABECERA h  " +
                        "inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO " +
                        " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED = 0 And " +
                        " PAID = 1 AND FAC_ALBARAN = 0 AND  TIPO_PAGO in ('MIXTO') AND  s.SHIFT_ID = " + ParametersClass.NbShift + " " +
                        "  GROUP BY h.TIPO_PAGO");

                        if (tblrep2.Rows.Count != 0)
                        {
                            // The MIXTO cash part is added to the paid CASH row and the card part
                            // to the paid TARJETA row. Example: CASH 100.00 with MIXTO cash 30.00
                            // becomes 130.00. Unpaid rows are skipped. If there is no paid row for
                            // a type, that part is not added anywhere.
                            for (int ix = 0; ix <= tblrep.Rows.Count - 1; ix++)
                            {
                                if (Convert.IsDBNull(tblrep.Rows[ix]["PAID"]) || Convert.ToInt32(tblrep.Rows[ix]["PAID"]) != 1) continue;
                                switch (tblrep.Rows[ix]["TIPO_PAGO"].ToString())
                                {
                                    case "CASH":
                                        decimal valaux;
                                        valaux = 0;
                                        // A null sum, as in a group with only null totals, counts
                                        // as 0 instead of failing the conversion.
                                        if (!Convert.IsDBNull(tblrep.Rows[ix]["TOT"])) valaux = Convert.ToDecimal(tblrep.Rows[ix]["TOT"]);
                                        decimal valaux2;
                                        valaux2 = 0;
                                        if (!Convert.IsDBNull(tblrep2.Rows[0]["TOTCASH"])) valaux2 = Convert.ToDecimal(tblrep2.Rows[0]["TOTCASH"]);
                                        tblrep.Rows[ix]["TOT"] = valaux + valaux2;
                                        break;

                                    case "TARJETA":
                                        valaux = 0;
                                        if (!Convert.IsDBNull(tblrep.Rows[ix]["TOT"])) valaux = Convert.ToDecimal(tblrep.Rows[ix]["TOT"]);
                                        decimal valaux3;
                                        valaux3 = 0;
                                        if (!Convert.IsDBNull(tblrep2.Rows[0]["TOTCC"])) valaux3 = Convert.ToDecimal(tblrep2.Rows[0]["TOTCC"]);
                                        tblrep.Rows[ix]["TOT"] = valaux + valaux3;
                                        break;
                                }

                            }
                        }
                        // The edits are accepted so the report reads them as current row values.
                        tblrep.AcceptChanges();
                        // PARCIAL sales are split across VENTA_PAGOS rows. This aggregate always
                        // returns one row, with null sums when nothing matches, and the nulls are
                        // treated as 0 below.
                        tblrep3 = sqlaccfb.LoadTable("select Sum(p.MONTO_CASH) totCASH, Sum(p.MONTO_CC) totCC,Sum(p.TOTAL) tot " +
                                              " from VENTA_CABECERA h" +
                                              " inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO " +
                                              " inner join VENTA_PAGOS p on p.IDVENTA = h.ORDER_NO " +
                                              " WHERE ORDER_COMPLETED = 1 AND  h.PAID = 1 and " +
                                              " ORDER_CANCELED = 0 AND " +
                                              " h.TIPO_PAGO in ('PARCIAL') and " +
                                              " h.SHIFT_NO = " + ParametersClass.NbShift);

                        if (tblrep3.Rows.Count != 0)
                        {
                            // Same addition as for MIXTO, using the PARCIAL cash and card sums.
                            for (int ix = 0; ix <= tblrep.Rows.Count - 1; ix++)
                            {
                                if (Convert.IsDBNull(tblrep.Rows[ix]["PAID"]) || Convert.ToInt32(tblrep.Rows[ix]["PAID"]) != 1) continue;
                                switch (tblrep.Rows[ix]["TIPO_PAGO"].ToString())
                                {
                                    case "CASH":
                                        decimal valaux;
                                        valaux = 0;
                                        if (!Convert.IsDBNull(tblrep.Rows[ix]["TOT"])) valaux = Convert.ToDecimal(tblrep.Rows[ix]["TOT"]);
                                        decimal valaux2;
                                        valaux2 = 0;
                                        if (!Convert.IsDBNull(tblrep3.Rows[0]["TOTCASH"])) valaux2 = Convert.ToDecimal(tblrep3.Rows[0]["TOTCASH"]);
                                        tblrep.Rows[ix]["TOT"] = valaux + valaux2;
                                        break;

                                    case "TARJETA":
                                        valaux = 0;
                                        if (!Convert.IsDBNull(tblrep.Rows[ix]["TOT"])) valaux = Convert.ToDecimal(tblrep.Rows[ix]["TOT"]);
                                        decimal valaux3;
                                        valaux3 = 0;
                                        if (!Convert.IsDBNull(tblrep3.Rows[0]["TOTCC"])) valaux3 = Convert.ToDecimal(tblrep3.Rows[0]["TOTCC"]);
                                        tblrep.Rows[ix]["TOT"] = valaux + valaux3;
                                        break;
                                }

                            }
                        }

                        tblrep.AcceptChanges();



                        // The report is loaded fresh here. This must come before the parameters
                        // and before OcultarEnInforme, because loading replaces the report
                        // objects.
                        Report1.Load(AppDomain.CurrentDomain.BaseDirectory + @"\Reportes\RepCloseShift.frx");
                        Report1.SetParameterValue("Company", ParametersClass.Company);
                        Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                        Report1.SetParameterValue("FondoFin", fondo);
                        Report1.SetParameterValue("FondoIni", fondosig);
                        // The printed withdrawal is this close's withdrawal plus the drawer
                        // withdrawals already recorded in the shift.
                        Report1.SetParameterValue("Retiro", retNum + Convert.ToDecimal(lblTotRetiros.Text));
                        Report1.SetParameterValue("Ingresos", Convert.ToDecimal(lblTotIngresos.Text));
                        Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                        Report1.RegisterData(tblrep, "Table");
                        // Quien no tiene permiso para ver el descuadre no lo ve tampoco en el informe.
                        if (!ParametersClass.TienePermiso("CAJA_VER_DESCUADRE")) OcultarEnInforme("Text10", "Text23", "Text31", "Text24", "Text30", "Text29");
                        Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                        Report1.PrintSettings.ShowDialog = false;
                        // Printing is silent, to the receipt printer. A printing error lands in
                        // the catch after the shift is already closed, so the flag set above still
                        // reports the close.
                        Report1.Print();
                    }
                    Cursor = null;

                }
                catch (Exception exc)
                {
                    Cursor = null;
                    WdialogmessageNuevo.Aviso(exc.Message, "No se pudo cerrar la caja", TipoMensaje.Error, this);
                }
                // Reached after a successful close, after a close that Close_Shift refused, or
                // after an exception. The window closes in all three cases.
                swShiftClose = swCierre;
                Close();
            }
        }

        /// <summary>
        /// The first comma-separated field of the selected text becomes the current user id, and
        /// that user's role is loaded.
        /// </summary>
        private void wemple_SelectEmple(object sender, DialogEventArgs args)
        {

            string[] language = args.Text.Split(',');
            ParametersClass.UserID = language[0];
            sqlaccfb.CargarRolUsuario(ParametersClass.UserID);
        }
        /// <summary>
        /// Fills the totals for the open shift and sets up the counted-amount input. It must finish
        /// before OK, because it fills tot, totEfec, totVisa and totAlba. Clearing swcargando at
        /// the end, including on error, turns on the TextChanged recalculation.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            decimal valauxcash;
            valauxcash = 0;
            decimal valauxCC;
            valauxCC = 0;

            // Sin contador de billetes, el efectivo contado se escribe a mano.
            if (!ParametersClass.ArqueoHabilitado)
            {
                btnMonbill.Visibility = Visibility.Collapsed;
                lblayudaContado.Text = "Escriba el efectivo que hay en el cajón";
            }
            else
            {
                lblfondofin.IsReadOnly = true;
                lblfondofin.Focusable = false;
                lblfondofin.Cursor = Cursors.Arrow;
                lblayudaContado.Text = "Cuente el cajón para rellenar este importe";
            }
            // El esperado y lo descuadrado son manejo del encargado: el cajero no los ve.
            if (!ParametersClass.TienePermiso("CAJA_VER_DESCUADRE"))
            {
                tarjetaEsperado.Visibility = Visibility.Collapsed;
                tarjetaDiferencia.Visibility = Visibility.Collapsed;
            }

            DataRow[] resultforms;


            DateTime hoiniTm = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            DateTime hofinTm = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59);

            try
            {
                // Paid CASH and TARJETA sales, plus all unpaid sales, grouped by payment type.
                // Column 0 is the total, 1 the type and 2 the order count.
                string qryrep = "select Sum(h.TOTAL) tot,TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from VENTA_CABECERA  h " +
                             " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                             " WHERE ORDER_COMPLETED=1 AND PAID=1 and ORDER_CANCELED=0 AND FAC_ALBARAN=0 AND " +
                             "  TIPO_PAGO in ('CASH','TARJETA') and " +
                             " h.SHIFT_NO=" + ParametersClass.NbShift + " GROUP BY h.TIPO_PAGO,e.NOMBRE,h.PAID union " +
                             " select Sum(h.TOTAL) tot,TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from VENTA_CABECERA  h " +
                             " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                             " WHERE ORDER_COMPLETED=1 AND PAID=0 and ORDER_CANCELED=0 AND FAC_ALBARAN=0 " +
                             " AND  h.SHIFT_NO=" + ParametersClass.NbShift + " GROUP BY h.TIPO_PAGO,e.NOMBRE,h.PAID";

                DataTable tblrep;
                tblrep = sqlaccfb.LoadTable(qryrep);

                lblcash.Text = "0.00";
                lbltabs.Text = "0.00";
                lbltotal.Text = "0.00";

                // Drawer movements with ESTADO 'A', summed per Tipo: 1 goes to withdrawals and 2
                // to deposits. The labels keep their designer text when a type has no rows.
                DataTable tblret = sqlaccfb.LoadTable("select sum(monto) Monto , Tipo from CAJA_TRANS  where ESTADO='A' and  turno = " + ParametersClass.NbShift + " GROUP by Tipo Order by Tipo");
                for (int i = 0; i <= tblret.Rows.Count - 1; i++)
                {
                    switch (Convert.ToInt16(tblret.Rows[i]["TIPO"]))
                    {
                        case 1:
                            lblTotRetiros.Text = Convert.ToDecimal(tblret.Rows[i][0]).ToString("#,#0.00");
                            break;
                        case 2:
                            lblTotIngresos.Text = Convert.ToDecimal(tblret.Rows[i][0]).ToString("#,#0.00");
                            break;
                    }
                }
                DataTable tblini = sqlaccfb.LoadTable("select  e.NOMBRE,s.Fondo from SHIFTS  s left join VENDEDORES e on e.CODIGO=s.STARTED_BY WHERE s.SHIFT_ID=" + ParametersClass.NbShift);
                // The opening float is the value of the breakdown rows of type 'A' for this shift
                // (count × face value). Without such rows it is 0.
                DataTable tblb = sqlaccfb.LoadTable("SELECT Tipo,sum(monto*cantidad) monto   from  BILLETES_MONE  where idturno = " + ParametersClass.NbShift + " and tipo='A' group by  tipo ");
                if (tblb.Rows.Count != 0)
                    lblfondoIni.Text = Convert.ToDecimal(tblb.Rows[0][1]).ToString("#,#0.00");
                else
                    lblfondoIni.Text = "0.00";
                // If the shift row is missing, Rows[0] throws and the catch shows the load error.
                if (!Convert.IsDBNull(tblini.Rows[0][0]))
                {
                    lblopenby.Text = " Abierto por :" + tblini.Rows[0][0].ToString();
                }
                else
                {
                    lblopenby.Text = " Abierto por :??";
                }
                DataTable tblrep2;
                tblrep2 = sqlaccfb.LoadTable("select Sum(h.TOTAL_CASH) totCASH,Sum(h.TOTAL_CC) totCC, Sum(h.TOTAL) tot, TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE, h.PAID " +
                                             " from VENTA_CABECERA h" +
                                             " inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO " +
                                             " left join VENDEDORES e on e.VENDEDOR = s.STARTED_BY " +
                                             " WHERE ORDER_COMPLETED = 1 AND PAID = 1 and " +
                                             " ORDER_CANCELED = 0 AND FAC_ALBARAN = 0 AND " +
                                             " TIPO_PAGO in ('MIXTO') and " +
                                             " h.SHIFT_NO = " + ParametersClass.NbShift + " GROUP BY h.TIPO_PAGO, e.NOMBRE, h.PAID");

                DataTable tblrep3;
                tblrep3 = sqlaccfb.LoadTable("select Sum(p.MONTO_CASH) totCASH, Sum(p.MONTO_CC) totCC,Sum(p.TOTAL) tot " +
                                              " from VENTA_CABECERA h" +
                                              " inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO " +
                                              " inner join VENTA_PAGOS p on p.IDVENTA = h.ORDER_NO " +
                                              " WHERE ORDER_COMPLETED = 1 AND  h.PAID = 1 and " +
                                              " ORDER_CANCELED = 0 AND " +
                                              " h.TIPO_PAGO in ('PARCIAL') and " +
                                              " h.SHIFT_NO = " + ParametersClass.NbShift);

                // Each CASH or TARJETA row sets its label and adds to its running total and to
                // tot. Other types, such as "5", are not added.
                for (int i = 0; i <= tblrep.Rows.Count - 1; i++)
                {

                    valauxcash = 0;
                    valauxCC = 0;
                    switch (tblrep.Rows[i][1].ToString())
                    {
                        case "CASH":
                            valauxcash = Convert.ToDecimal(tblrep.Rows[i][0]);
                            lblcash.Text = valauxcash.ToString("#,#0.00");
                            lblnbcash.Text = "# " + tblrep.Rows[i][2].ToString();
                            totEfec = totEfec + valauxcash;
                            tot = tot + valauxcash;
                            break;
                        case "TARJETA":
                            valauxCC = Convert.ToDecimal(tblrep.Rows[i][0]);
                            lbltabs.Text = valauxCC.ToString("#,#0.00");
                            lblnbCC.Text = "# " + tblrep.Rows[i][2].ToString();
                            totVisa = totVisa + valauxCC;
                            tot = tot + valauxCC;
                            break;

                        case "5":
                            break;
                    }
                }
                // The MIXTO cash part is added to the cash label and totEfec, and the card part to
                // the card label and totVisa. Both are added to tot.
                if (tblrep2.Rows.Count != 0)
                {
                    valauxcash = 0;
                    if (!Convert.IsDBNull(tblrep2.Rows[0]["TOTCASH"])) valauxcash = Convert.ToDecimal(tblrep2.Rows[0]["TOTCASH"]);
                    lblcash.Text = (Convert.ToDecimal(lblcash.Text) + valauxcash).ToString("#,#0.00");
                    totEfec = totEfec + valauxcash;
                    valauxCC = 0;
                    if (!Convert.IsDBNull(tblrep2.Rows[0]["TOTCC"])) valauxCC = Convert.ToDecimal(tblrep2.Rows[0]["TOTCC"]);
                    lbltabs.Text = (Convert.ToDecimal(lbltabs.Text) + valauxCC).ToString("#,#0.00");
                    totVisa = totVisa + valauxCC;
                    tot = tot + valauxcash + valauxCC;
                }
                // The PARCIAL cash and card sums are added the same way, so the cash label ends up
                // equal to all cash collected in the shift.
                if (tblrep3.Rows.Count != 0)
                {
                    valauxcash = 0;
                    if (!Convert.IsDBNull(tblrep3.Rows[0]["TOTCASH"])) valauxcash = Convert.ToDecimal(tblrep3.Rows[0]["TOTCASH"]);
                    lblcash.Text = (Convert.ToDecimal(lblcash.Text) + valauxcash).ToString("#,#0.00");
                    totEfec = totEfec + valauxcash;
                    valauxCC = 0;
                    if (!Convert.IsDBNull(tblrep3.Rows[0]["TOTCC"])) valauxCC = Convert.ToDecimal(tblrep3.Rows[0]["TOTCC"]);
                    lbltabs.Text = (Convert.ToDecimal(lbltabs.Text) + valauxCC).ToString("#,#0.00");
                    totVisa = totVisa + valauxCC;
                    tot = tot + valauxcash + valauxCC;
                }
                // Sum of completed orders with ORDER_TYPE '5'. It stays 0 when the sum is null.
                DataTable tblalba = sqlaccfb.LoadTable("select Sum(h.TOTAL) tot from VENTA_CABECERA h WHERE ORDER_COMPLETED=1 and ORDER_CANCELED=0 AND FAC_ALBARAN=0 AND ORDER_TYPE='5' and h.SHIFT_NO=" + ParametersClass.NbShift);
                if (tblalba.Rows.Count != 0 && !Convert.IsDBNull(tblalba.Rows[0][0])) totAlba = Convert.ToDecimal(tblalba.Rows[0][0]);

                // Lo que debería quedar: fondo de entrada + cobros en efectivo + entradas − salidas de la caja.
                // El parcial cobrado en efectivo entra en estos cobros en efectivo.
                lblSaldoReal.Text = ArqueoCaja.Esperado(totEfec,
                        Convert.ToDecimal(lblfondoIni.Text),
                        Convert.ToDecimal(lblTotIngresos.Text),
                        Convert.ToDecimal(lblTotRetiros.Text)).ToString("#,#0.00");
                // The grand total is later parsed from this label and passed to Close_Shift.
                lbltotal.Text = tot.ToString("#,#0.00");
                // Cleared only after every label has a value, so the TextChanged handlers never
                // parse an empty field.
                swcargando = false;
            }
            catch (Exception exc)
            {
                // Cleared on error too, so the form stays usable. The labels keep whatever was set
                // before the failure.
                swcargando = false;
                WdialogmessageNuevo.Aviso("No se pudieron cargar los datos del turno " + ParametersClass.NbShift + ".\r" + exc.Message, "Error al abrir el cierre", TipoMensaje.Error, this);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
        /// <summary>
        /// Prints the same summary report without closing anything, without the float, withdrawal
        /// or deposit parameters, and without hiding the discrepancy boxes.
        /// </summary>
        private void btnimpri_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                Cursor = Cursors.Wait;
                DataTable tblrep;
                tblrep = sqlaccfb.LoadTable(" select Sum(h.TOTAL) tot,COUNT(*)NB, TIPO_PAGO, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID from VENTA_CABECERA  h " +
                " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY  left join VENDEDORES e1 on e1.VENDEDOR=s.ENDED_BY  " +
                " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 1 AND FAC_ALBARAN=0 AND TIPO_PAGO in ('CASH','TARJETA') AND " +
                " s.SHIFT_ID=" + ParametersClass.NbShift + " GROUP BY h.TIPO_PAGO,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID " +
                " union " +
                " select Sum(h.TOTAL) tot,COUNT(*)NB, TIPO_PAGO, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID from VENTA_CABECERA  h " +
                " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY  left join VENDEDORES e1 on e1.VENDEDOR=s.ENDED_BY  " +
                " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 0 AND FAC_ALBARAN=0 AND " +
                " s.SHIFT_ID=" + ParametersClass.NbShift + " GROUP BY h.TIPO_PAGO,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID ");

                // With no sales rows nothing is printed.
                if (tblrep.Rows.Count == 0)
                {
                    return;
                }
                // Como en el cierre: lo cobrado en mixto y en cuentas divididas suma a su efectivo y a su tarjeta.
                DataTable tblpartes = sqlaccfb.LoadTable("select Sum(h.TOTAL_CASH) totcash,Sum(h.TOTAL_CC) totcc from VENTA_CABECERA h " +
                " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED = 0 And PAID = 1 AND FAC_ALBARAN = 0 AND TIPO_PAGO in ('MIXTO') AND h.SHIFT_NO = " + ParametersClass.NbShift +
                " union all select Sum(p.MONTO_CASH) totcash, Sum(p.MONTO_CC) totcc from VENTA_CABECERA h inner join VENTA_PAGOS p on p.IDVENTA = h.ORDER_NO " +
                " WHERE ORDER_COMPLETED = 1 AND h.PAID = 1 and ORDER_CANCELED = 0 AND h.TIPO_PAGO in ('PARCIAL') and h.SHIFT_NO = " + ParametersClass.NbShift);
                foreach (DataRow parte in tblpartes.Rows)
                    foreach (DataRow r in tblrep.Rows)
                    {
                        // Only CASH and TARJETA rows take a part: CASH takes the cash column and
                        // TARJETA the card column. Unpaid rows are left as they are.
                        string col = r["TIPO_PAGO"].ToString() == "CASH" ? "TOTCASH" : r["TIPO_PAGO"].ToString() == "TARJETA" ? "TOTCC" : "";
                        if (col != "" && Convert.ToInt32(r["PAID"]) == 1 && !Convert.IsDBNull(parte[col])) r["TOT"] = (Convert.IsDBNull(r["TOT"]) ? 0 : Convert.ToDecimal(r["TOT"])) + Convert.ToDecimal(parte[col]);
                    }

                Report1.Load(AppDomain.CurrentDomain.BaseDirectory + @"\Reportes\RepCloseShift.frx");
                Report1.SetParameterValue("Company", ParametersClass.Company);
                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                Report1.RegisterData(tblrep, "Table");
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                Report1.PrintSettings.ShowDialog = false;
                Report1.Print();
                Cursor = null;
            }
            catch (Exception exc)
            {
                Cursor = null;
                WdialogmessageNuevo.Aviso(exc.Message, "No se pudo cerrar la caja", TipoMensaje.Error, this);
            }
        }

        /// <summary>
        /// Sends a fixed five-byte command to the receipt printer as raw data. The bytes are copied
        /// into unmanaged memory for the send, and the memory is freed afterwards. Failures are
        /// shown in a dialog.
        /// </summary>
        private void AbrirCajon()
        {
            try
            {
                byte[] bitarray = { 0x1B, 0x70, 0x00, 0x19, 0xFA };
                IntPtr bufin = new System.IntPtr(0);
                bufin = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(5);
                System.Runtime.InteropServices.Marshal.Copy(bitarray, 0, bufin, 5);
                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, bufin, 5);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(bufin);
            }
            catch (Exception exc)
            {
                WdialogmessageNuevo.Aviso(exc.Message, "No se pudo cerrar la caja", TipoMensaje.Error, this);
            }
        }

        /// <summary>
        /// Opens the drawer, then gets the counted breakdown from the counter window, passing it
        /// the expected amount when the label parses. The local breakdown is cleared first, so a
        /// cancelled or empty count leaves it empty. An empty breakdown is then replaced by a
        /// single row at close.
        /// </summary>
        private void btnMonbill_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();

            tblBillMone.Rows.Clear();
            WMoneBillNuevo wmb= new WMoneBillNuevo();
            decimal esperado;
            if (decimal.TryParse(lblSaldoReal.Text, out esperado)) wmb.Esperado = esperado;
            wmb.ShowDialog();

            if (wmb.tblBillMone.Rows.Count != 0)
            {
                // Setting the counted text triggers lblfondofin_TextChanged, which recalculates
                // the difference and the closing float. The difference is also written directly
                // here.
                lblfondofin.Text = wmb.txttotal.Text;
                lblDife.Text = (Convert.ToDecimal(wmb.txttotal.Text) - Convert.ToDecimal(lblSaldoReal.Text)).ToString("#,#0.00");
                for (int i = 0; i <= wmb.tblBillMone.Rows.Count - 1; i++)
                {
                    DataRow rowvnb = tblBillMone.NewRow();
                    // ItemArray copies values by position into this table's Cant and Monto
                    // columns.
                    rowvnb.ItemArray = wmb.tblBillMone.Rows[i].ItemArray;
                    tblBillMone.Rows.Add(rowvnb);
                }
            }
        }

        /// <summary>
        /// Text-input filter for amount boxes: it lets through digits and one decimal separator.
        /// Either '.' or ',' is accepted, but only one in total. Example: with "12,5" in the box,
        /// typing "." is rejected. The check looks at the existing text, not at any selection being
        /// replaced.
        /// </summary>
        void NumericTextBoxInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"^[0-9]*(?:[.,][0-9]*)?$");

            var textbox = sender as TextBox;
            string texto = textbox.Text;
            bool nuevoSeparador = e.Text == "." || e.Text == ",";
            bool yaTieneSeparador = texto.Contains(".") || texto.Contains(",");

            if (regex.IsMatch(e.Text) && !(nuevoSeparador && yaTieneSeparador))
                e.Handled = false;
            else
                e.Handled = true;
        }

        // Oculta en el informe las cajas indicadas.
        private void OcultarEnInforme(params string[] nombres)
        {
            // Each name is looked up separately. A name that is missing, or is not a report
            // component, is left alone without stopping the rest.
            foreach (string n in nombres)
            {
                try
                {
                    if (Report1.FindObject(n) is FastReport.ReportComponentBase c) c.Visible = false;
                }
                catch (Exception) { /* si el informe no trae alguna caja, se deja tal cual */ }
            }
        }

        // Si la diferencia pasa de la tolerancia, el cierre pide explicación: sin motivo no se cierra.
        // Solo las ve (y obliga a explicarlas) quien tiene el permiso de descuadre; el cajero no.
        private void ActualizarMotivoDescuadre(decimal diferencia)
        {
            // A tolerance of 0 or less turns the check off. Example: tolerance 5.00 and difference
            // −7.50 shows the card with the title "FALTAN 7.50 €…". The card's visibility is what
            // makes btnok_Click require a reason.
            bool mostrar = ParametersClass.ToleranciaDescuadre > 0 && Math.Abs(diferencia) > ParametersClass.ToleranciaDescuadre && ParametersClass.TienePermiso("CAJA_VER_DESCUADRE");
            tarjetaMotivo.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
            if (mostrar)
            {
                lblmotivotit.Text = (diferencia < 0 ? "FALTAN " : "SOBRAN ")
                    + Math.Abs(diferencia).ToString("#,#0.00") + " € — EXPLIQUE EL DESCUADRE";
            }
        }

        // El desglose de billetes que ha venido del contador debe cuadrar con lo contado; vacío o sin cuadrar no vale.
        private bool DesgloseCuadraCon(decimal importe)
        {
            // An empty table never matches, even for a counted amount of 0, so the single-row
            // fallback is used then.
            if (tblBillMone == null || tblBillMone.Rows.Count == 0) return false;
            decimal total = 0;
            // Example: 2 × 50.00 + 3 × 10.00 = 130.00, which matches a counted amount of exactly
            // 130.00. Any difference, however small, does not match.
            foreach (DataRow f in tblBillMone.Rows) total += Convert.ToDecimal(f["Cant"]) * Convert.ToDecimal(f["Monto"]);
            return total == importe;
        }

        /// <summary>
        /// Recalculates the difference and the closing float whenever the counted amount changes.
        /// With a fixed float set, it also proposes the withdrawal needed to leave that float.
        /// </summary>
        private void lblfondofin_TextChanged(object sender, TextChangedEventArgs e)
        {
            // En el InitializeComponent (antes de cargar los datos) aún no existen los campos.
            if (lblDife == null || lblSaldoReal == null) return;
            if (swcargando) return; // Durante la carga de datos aún no tenemos el fondo inicial.

            decimal fondoFin;
            // Unparsable counted text counts as 0, so the labels still update while the user
            // types.
            if (!ImporteParser.TryParse(lblfondofin.Text, out fondoFin)) fondoFin = 0;
            decimal esperado;
            if (!ImporteParser.TryParse(lblSaldoReal.Text, out esperado)) esperado = 0;
            decimal dif = ArqueoCaja.Diferencia(fondoFin, esperado);
            lblDife.Text = dif.ToString("#,#0.00");
            ActualizarMotivoDescuadre(dif);
            if (lblFondoCierre != null)
            {
                decimal impRet;
                if (!ImporteParser.TryParse(txtimporteRet.Text, out impRet)) impRet = 0;
                lblFondoCierre.Text = ArqueoCaja.FondoCierre(fondoFin, impRet).ToString("#,#0.00");
            }

            if (ParametersClass.FondoFijo > 0 && !swcargando)
            {
                // Example: counted 350.00 with fixed float 200.00 proposes 150.00. Counted 120.00
                // proposes 0, never a negative value.
                decimal retiro = fondoFin - ParametersClass.FondoFijo;
                if (retiro < 0) retiro = 0;
                // The flag stops txtimporteRet_TextChanged from running for this write. The
                // closing float is then set here from the proposed withdrawal.
                swcargando = true;
                // Written with the invariant culture, so the proposal always uses a dot separator.
                txtimporteRet.Text = retiro.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                swcargando = false;
                if (lblFondoCierre != null) lblFondoCierre.Text = ArqueoCaja.FondoCierre(fondoFin, retiro).ToString("#,#0.00");
            }
        }

        /// <summary>
        /// Recalculates the expected amount, the difference and the closing float when the
        /// withdrawal changes. A withdrawal above a positive counted amount is refused and reset to
        /// zero.
        /// </summary>
        private void txtimporteRet_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (lblDife == null || lblSaldoReal == null || lblFondoCierre == null) return;
            if (swcargando) return;

            // The expected amount is rebuilt from the label values. The cash label holds the same
            // cash total that Window_Loaded used.
            decimal esperado = ArqueoCaja.Esperado(Convert.ToDecimal(lblcash.Text),
                                                   Convert.ToDecimal(lblfondoIni.Text),
                                                   Convert.ToDecimal(lblTotIngresos.Text),
                                                   Convert.ToDecimal(lblTotRetiros.Text));
            lblSaldoReal.Text = esperado.ToString("#,#0.00");

            decimal fondoFin;
            if (!ImporteParser.TryParse(lblfondofin.Text, out fondoFin)) fondoFin = 0;
            decimal dif = ArqueoCaja.Diferencia(fondoFin, esperado);
            lblDife.Text = dif.ToString("#,#0.00");
            ActualizarMotivoDescuadre(dif);

            decimal retirado;
            // An empty or unparsable withdrawal is treated as 0 for the closing float.
            if (txtimporteRet.Text == string.Empty || !ImporteParser.TryParse(txtimporteRet.Text, out retirado))
            {
                lblFondoCierre.Text = ArqueoCaja.FondoCierre(fondoFin, 0).ToString("#,#0.00");
            }
            else if (fondoFin > 0 && retirado > fondoFin)
            {
                WdialogmessageNuevo x = new WdialogmessageNuevo();
                x.lblmessage.Text = "El monto a Retirar es Mayor al monto Disponible!!!";
                x.btncancel.Visibility = Visibility.Hidden;
                x.ShowDialog();
                // Resetting to "0.00" runs this handler again, which recalculates the closing
                // float with a zero withdrawal.
                txtimporteRet.Text = "0.00";
            }
            else lblFondoCierre.Text = ArqueoCaja.FondoCierre(fondoFin, retirado).ToString("#,#0.00");
        }
    }
}
