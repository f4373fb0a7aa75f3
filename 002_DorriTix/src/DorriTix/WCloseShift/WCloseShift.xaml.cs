/*
 * Computes, shows and records the closing of the current cash shift, always identified by
 * ParametersClass.NbShift. Window_Loaded queries completed sales by payment type, splits MIXTO and
 * PARCIAL payments into cash and card parts, and adds CAJA_TRANS movements and the opening count
 * from BILLETES_MONE. It writes the results into labels and into the running fields tot, totEfec,
 * totVisa and totAlba. The other handlers parse those label texts back with Convert.ToDecimal, so
 * the labels act as shared state. btnMonbill_Click fills tblBillMone with the counted money,
 * txtimporteRet_TextChanged recomputes the balance for a withdrawal, and btnok_Click checks all of
 * this, calls Close_Shift, stores the count and prints the FastReport receipt.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Data.SqlClient;
using FastReport;
using System.Text.RegularExpressions;
using System.Windows.Threading;


namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para WCloseShift.xaml
    /// </summary>
    public partial class Wcloseshift : Window
    {
        /// <summary>
        /// Data access object used by every query and by Close_Shift and ExeSqltran.
        /// </summary>
        private SQLClassFB sqlaccfb;
        /// <summary>
        /// Set to true only after Close_Shift returns true in btnok_Click; every other way of
        /// closing the window leaves it false.
        /// </summary>
        public Boolean swShiftClose = false;
        /// <summary>
        /// One FastReport instance, reloaded from RepCloseShift.frx before each print, so
        /// parameters from an earlier print are replaced by the fresh load.
        /// </summary>
        private FastReport.Report Report1;
        /// <summary>
        /// Counted bills and coins copied from WMoneBill; btnok_Click refuses to close the shift
        /// while it has no rows, and each row becomes one BILLETES_MONE insert with TIPO 'C'.
        /// </summary>
        private DataTable tblBillMone;
        /// <summary>
        /// Running totals filled only by Window_Loaded with +=, then passed to Close_Shift: tot is
        /// cash plus card, totEfec the cash part, totVisa the card part and totAlba the ORDER_TYPE
        /// '5' sum.
        /// </summary>
        decimal tot = 0;
        decimal  totEfec = 0;
        decimal totVisa = 0;
        decimal totAlba = 0;
        /// <summary>
        /// True from construction until Window_Loaded reaches its end, so txtimporteRet_TextChanged
        /// ignores text changes made while the labels are not yet filled; if loading throws, it
        /// stays true.
        /// </summary>
        bool swcargando;
        public Wcloseshift()
        {

            InitializeComponent();
            sqlaccfb = new SQLClassFB();
            Report1 = new FastReport.Report();

            // Column order Cant then Monto must match WMoneBill's table, because rows are copied
            // by ItemArray position in btnMonbill_Click.
            tblBillMone = new DataTable();
            tblBillMone.Columns.Add("Cant", typeof(System.Int16));
            tblBillMone.Columns.Add("Monto", typeof(System.Decimal));
            swcargando = true;
        }
        /// <summary>
        /// Runs after every way of closing, including Escape, the close button and the end of
        /// btnok_Click, so both class calls happen whether or not the shift was closed.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            ActualizacionPendiente.AplicarSiProcede();
            SaludBDLanzador.LanzarSiProcede();
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Splits the string on ':' into items and each item on '|', takes the second field as an
        /// article code and looks up its TipoIva. It returns "N" or "S" only when that letter has a
        /// strict majority of the counts, otherwise "R". For example, N,N,S gives "N", while N,S (a
        /// tie) and S,R,R both give "R". An empty string makes every count zero and also gives "R".
        /// </summary>
        private string CalIVACombo(string ComboArticulos)
        {
            DataTable tbllistarti;
            int ivaNormal = 0;
            int ivaSuper = 0;
            int ivaReducido = 0;
            int iGeneral=0;
            string swIva = string.Empty;
            string[] arrayItems = ComboArticulos.Split(new char[] { ':' });
            for (int cm = 0; cm <= arrayItems.Length - 1; cm++)
            {
                // Each item needs at least two '|' fields, since cmd[1] is read unconditionally.
                string[] cmd = arrayItems[cm].Split(new char[] { '|' });

                // Quotes in the code are doubled before being placed in the literal, and the
                // column is trimmed on the SQL side to match the trimmed code.
                tbllistarti = sqlaccfb.LoadTable("Select TipoIva FROM Articulos where  trim(CodigoDeArticulo)='"+cmd[1].Trim().Replace("'", "''")+"'");
                // Assumes the code exists in Articulos; an empty result makes Rows[0] throw. Any
                // TipoIva other than N, S or R is not counted.
                switch (tbllistarti.Rows[0][0].ToString())
                {
                    case "N":
                        ivaNormal += 1;
                        break;
                    case "S":
                        ivaSuper += 1;
                        break;
                    case "R":
                        ivaReducido += 1;
                        break;
                }
            }
            if(ivaNormal>ivaSuper && ivaNormal > ivaReducido)
            {
                iGeneral = ivaNormal;
                swIva = "N";
            }
            else
            {
                if (ivaSuper > ivaNormal && ivaSuper > ivaReducido)
                
                {
                    iGeneral = ivaSuper;
                    swIva = "S";
                }
                else
                {
                    // Reached on any tie for first place as well as when R leads.
                    iGeneral = ivaReducido;
                    swIva = "R";
                }
            }
            return swIva;
        }
        /// <summary>
        /// Checks run in a fixed order, each with a message and no closing: no open orders in this
        /// shift, a counted cash table, and a non-empty withdrawal amount. A zero withdrawal must
        /// then be confirmed. After a final yes, Close_Shift records the shift, and only if it
        /// succeeds are the counted rows stored and the receipt printed. The window closes
        /// afterwards whether or not Close_Shift succeeded, except when the user answers NO at the
        /// final confirmation.
        /// </summary>
        private void btnok_Click(object sender, RoutedEventArgs e)
        {
          

            string sqlbilletes = "";
            int turno = 0;
            decimal monretiro = 0;

            decimal fondofinal = 0;
            decimal fondoinicial = 0;
            decimal saldo = 0;
            decimal saldoefectivo = 0;
            decimal differencia = 0;
            // Orders still open (not completed, not cancelled) in this shift block closing.
            DataTable dtclose = sqlaccfb.LoadTable("SELECT ORDER_NO FROM VENTA_CABECERA WHERE ORDER_COMPLETED=0  AND ORDER_CANCELED=0 and SHIFT_NO=" + ParametersClass.NbShift.ToString() + " Order By ORDER_NO asc");
            Wdialogmessage wd = new Wdialogmessage();
            if (dtclose.Rows.Count > 0)
            {
                wd = new Wdialogmessage();
                wd.lblmessage.Text = "Existen Ordenes no concluidas en esta Caja!!!";
                wd.btncancel.Visibility = Visibility.Hidden;
                wd.ShowDialog();

            }
            else
            {
                if (tblBillMone.Rows.Count == 0)
                {
                    wd = new Wdialogmessage();
                    wd.lblmessage.Text = "Debe Realizar el conteo de Billetes y Monedas!!!";
                    wd.btncancel.Visibility = Visibility.Hidden;
                    wd.ShowDialog();
                }
                else
                {
                    if (txtimporteRet.Text.Trim() == "")
                    {
                        txtimporteRet.Focus();
                        wd = new Wdialogmessage();
                        wd.lblmessage.Text = "Ingrese al Monto a Retirar!!!";
                        wd.btncancel.Visibility = Visibility.Hidden;
                        wd.ShowDialog();
                    }
                    else
                    {
                        // Convert.ToDecimal throws here on text that does not parse, such as a
                        // lone ".", and this call sits outside the try block below.
                        if(Convert.ToDecimal(txtimporteRet.Text)==0)
                        {
                            wd = new Wdialogmessage();
                            wd.lblmessage.Text = "¿Desea hacer un Retiro?";
                            wd.lblcancel.Text = "NO";
                            wd.btncancel.Visibility=Visibility.Visible;
                            wd.lblok.Text = "SI";
                            wd.ShowDialog();
                            if (wd.resDialog != MessageBoxResult.No)
                            {
                                txtimporteRet.Focus();
                                Wdialogmessage wdd = new Wdialogmessage();
                                wdd.lblmessage.Text = "Ingrese al Monto a Retirar!!!";
                                wdd.btncancel.Visibility = Visibility.Hidden;
                                wdd.ShowDialog();
                                return;
                            }
                            else
                            {
                                txtimporteRet.Text = "0.00";
                            }
                        }

                        // turno is 0 when rbCambioTurno is checked and 1 otherwise; the value 1
                        // also triggers the MarcarCierreDia calls after a successful close.
                        if (!(bool)rbCambioTurno.IsChecked)
                        {
                            turno = 1;
                        }
                        // All amounts come from the label texts set by Window_Loaded,
                        // btnMonbill_Click and txtimporteRet_TextChanged, parsed back with the
                        // current culture.
                        monretiro = Convert.ToDecimal( txtimporteRet.Text);
                        saldo = Convert.ToDecimal(lblSaldoReal.Text);
                        saldoefectivo = Convert.ToDecimal(lblcash.Text);
                        differencia = Convert.ToDecimal(lblDife.Text);
                        fondofinal = Convert.ToDecimal(lblfondofin.Text);
                        fondoinicial = Convert.ToDecimal(lblfondoIni.Text);
                        // Ascending ORDER_NO, so the first row is the lowest and the last row the
                        // highest completed order of the shift; both stay 0 when there are none.
                        dtclose = sqlaccfb.LoadTable("SELECT ORDER_NO FROM VENTA_CABECERA WHERE ORDER_COMPLETED=1  AND ORDER_CANCELED=0 and SHIFT_NO=" + ParametersClass.NbShift.ToString() + " Order By ORDER_NO asc");
                        int ordenINI = 0;
                        int ordenFin = 0;
                        if (dtclose.Rows.Count != 0)
                        {
                            ordenINI = Convert.ToInt32(dtclose.Rows[0]["ORDER_NO"]);
                            ordenFin = Convert.ToInt32(dtclose.Rows[dtclose.Rows.Count - 1]["ORDER_NO"]);
                        }
                        try
                        {
                            this.Cursor = Cursors.Wait;
                            wd = new Wdialogmessage();
                            wd.lblmessage.Text = "¿Esta Seguro de Cerrar la Caja?";
                            wd.lblcancel.Text = "NO";
                            wd.btncancel.Visibility = Visibility.Visible;
                            wd.lblok.Text = "SI";
                            wd.ShowDialog();
                            // Only an explicit NO aborts; the cursor is reset here because the
                            // return skips the rest of the try block.
                            if (wd.resDialog == MessageBoxResult.No)
                            {
                                this.Cursor = null;
                                return;
                            }

                            DateTime currentTime = DateTime.Now;


                            // Everything after this call, including the denomination inserts and
                            // the print, depends on Close_Shift returning true.
                            if (sqlaccfb.Close_Shift(currentTime, ParametersClass.UserID,
                            ParametersClass.NbShift, Convert.ToDecimal(lbltotal.Text), totEfec,
                            totVisa, totAlba, ordenINI, ordenFin, turno, fondofinal, monretiro, saldo, saldoefectivo, differencia))
                            {
                                swShiftClose = true;
                                if (turno == 1)
                                {
                                    ActualizacionPendiente.MarcarCierreDia();
                                    SaludBDLanzador.MarcarCierreDia();
                                }

                                // Builds one batch of INSERT statements, one per counted row, all
                                // tagged TIPO 'C' for this shift, and runs it in one ExeSqltran
                                // call. For example, two rows (3 × 20 and 4 × 5) give two inserts.
                                for (int i = 0; i <= tblBillMone.Rows.Count - 1; i++)
                                {
                                    sqlbilletes = sqlbilletes + " insert into BILLETES_MONE(IDTURNO, CANTIDAD, MONTO,TIPO) VALUES(" + ParametersClass.NbShift.ToString() + "," + tblBillMone.Rows[i]["Cant"].ToString() + "," + tblBillMone.Rows[i]["Monto"].ToString() + ",'C'); \r";
                                }
                                sqlaccfb.ExeSqltran(sqlbilletes);

                                // Report data: paid CASH and TARJETA totals plus unpaid totals of
                                // any payment type, each grouped with opener, closer, register,
                                // fund and withdrawal from SHIFTS.
                                DataTable dt = sqlaccfb.LoadTable(" select Sum(h.TOTAL) tot,COUNT(*)NB, TIPO_PAGO, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID,s.FONDO,S.MONTO_RETIRO from VENTA_CABECERA  h "+
                                                                    " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.CODIGO=s.STARTED_BY " +
                                                                    " left join VENDEDORES e1 on e1.CODIGO=s.ENDED_BY"+
                                                                    " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 1 AND FAC_ALBARAN=0" +
                                                                    " AND TIPO_PAGO in ('CASH','TARJETA')" +
                                                                    " AND  s.SHIFT_ID=" + ParametersClass.NbShift.ToString() + " "+
                                                                    " GROUP BY h.TIPO_PAGO,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID,s.FONDO,S.MONTO_RETIRO" +
                                                                    " union " +
                                                                    " select Sum(h.TOTAL) tot,COUNT(*)NB, TIPO_PAGO, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID,s.FONDO,S.MONTO_RETIRO from VENTA_CABECERA  h " +
                                                                    " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.CODIGO=s.STARTED_BY " +
                                                                    " left join VENDEDORES e1 on e1.CODIGO=s.ENDED_BY" +
                                                                    " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 0 AND FAC_ALBARAN=0" +
                                                                    " AND  s.SHIFT_ID=" + ParametersClass.NbShift.ToString() + " " +
                                                                    " GROUP BY h.TIPO_PAGO,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID,s.FONDO,S.MONTO_RETIRO "
);

                                // With no sales rows the window closes without printing; the shift
                                // has already been closed and the count stored.
                                if (dt.Rows.Count == 0)
                                {
                                    this.Cursor = null;
                                    Close();
                                    return;
                                }
                                // MIXTO sales are split into their TOTAL_CASH and TOTAL_CC sums so
                                // they can be added to the CASH and TARJETA rows of the report.
                                DataTable dtmixto = sqlaccfb.LoadTable("select Sum(h.TOTAL) tot,Sum(h.TOTAL_CASH) totcash,Sum(h.TOTAL_CC) totcc, COUNT(*) NB,TIPO_PAGO" +
                                                                                " from VENTA_CABECERA h "+
                                                                               " inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO " +
                                                                               " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED = 0 And " +
                                                                               " PAID = 1 AND FAC_ALBARAN = 0 AND " +
                                                                               " TIPO_PAGO in ('MIXTO') AND " +
                                                                               " s.SHIFT_ID = " + ParametersClass.NbShift.ToString() + "  " +
                                                                               " GROUP BY h.TIPO_PAGO ");
                                if (dtmixto.Rows.Count != 0)
                                {
                                    for (int cm = 0; cm <= dt.Rows.Count - 1; cm++)
                                    {
                                        // Only paid rows are adjusted. The mixed cash part is
                                        // added only if a paid CASH row exists, and the card part
                                        // only if a paid TARJETA row exists. Example: CASH 200.00
                                        // plus MIXTO cash 50.00 gives 250.00.
                                        if (Convert.IsDBNull(dt.Rows[cm]["PAID"]) || Convert.ToInt32(dt.Rows[cm]["PAID"]) != 1) continue;
                                        switch (dt.Rows[cm]["TIPO_PAGO"].ToString())
                                        {
                                            case "CASH":
                                                decimal totCASHT = 0;
                                                decimal totCAST = 0;
                                                if (!Convert.IsDBNull(dt.Rows[cm]["TOT"])) totCASHT = Convert.ToDecimal(dt.Rows[cm]["TOT"]);
                                                if (!Convert.IsDBNull(dtmixto.Rows[0]["TOTCASH"])) totCAST = Convert.ToDecimal(dtmixto.Rows[0]["TOTCASH"]);
                                                dt.Rows[cm]["TOT"] = totCASHT + totCAST;
                                                break;
                                            case "TARJETA":
                                                decimal totCC = 0;
                                                decimal totCCT = 0;
                                                if (!Convert.IsDBNull(dt.Rows[cm]["TOT"])) totCCT = Convert.ToDecimal(dt.Rows[cm]["TOT"]);
                                                if (!Convert.IsDBNull(dtmixto.Rows[0]["TOTCC"])) totCC = Convert.ToDecimal(dtmixto.Rows[0]["TOTCC"]);
                                                dt.Rows[cm]["TOT"] = totCCT + totCC;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                // Commits the edited TOT values so the report sees them as
                                // current, not as pending changes.
                                dt.AcceptChanges();

                                // An aggregate without GROUP BY returns one row even when no
                                // PARCIAL sale matches, so the count check below passes and the
                                // IsDBNull tests handle the null sums.
                                DataTable dtparcial = sqlaccfb.LoadTable("select Sum(p.MONTO_CASH) totCASH, Sum(p.MONTO_CC) totCC,Sum(p.TOTAL) tot  from VENTA_CABECERA h " + 
                                                                            " inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO" +
                                                                            " inner join VENTA_PAGOS p on p.IDVENTA = h.ORDER_NO " +
                                                                            " WHERE ORDER_COMPLETED = 1 AND " +
                                                                            " h.PAID = 1 and  ORDER_CANCELED = 0 AND " +
                                                                            " h.TIPO_PAGO in ('PARCIAL') and " +
                                                                            " h.SHIFT_NO = " + ParametersClass.NbShift.ToString() + "  " );
                                // Same merge as for MIXTO, using the VENTA_PAGOS cash and card
                                // sums of partial payments.
                                if (dtparcial.Rows.Count != 0)
                                {
                                    for (int cm = 0; cm <= dt.Rows.Count - 1; cm++)
                                    {
                                        if (Convert.IsDBNull(dt.Rows[cm]["PAID"]) || Convert.ToInt32(dt.Rows[cm]["PAID"]) != 1) continue;
                                        switch (dt.Rows[cm]["TIPO_PAGO"].ToString())
                                        {
                                            case "CASH":
                                                decimal totCASHT = 0;
                                                decimal totCAST = 0;
                                                if (!Convert.IsDBNull(dt.Rows[cm]["TOT"])) totCASHT = Convert.ToDecimal(dt.Rows[cm]["TOT"]);
                                                if (!Convert.IsDBNull(dtparcial.Rows[0]["TOTCASH"])) totCAST = Convert.ToDecimal(dtparcial.Rows[0]["TOTCASH"]);
                                                dt.Rows[cm]["TOT"] = totCASHT + totCAST;
                                                break;
                                            case "TARJETA":
                                                decimal totCC = 0;
                                                decimal totCCT = 0;
                                                if (!Convert.IsDBNull(dt.Rows[cm]["TOT"])) totCCT = Convert.ToDecimal(dt.Rows[cm]["TOT"]);
                                                if (!Convert.IsDBNull(dtparcial.Rows[0]["TOTCC"])) totCC = Convert.ToDecimal(dtparcial.Rows[0]["TOTCC"]);
                                                dt.Rows[cm]["TOT"] = totCCT + totCC;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                dt.AcceptChanges();
                                Report1.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reportes\\RepCloseShift.frx");
                                Report1.SetParameterValue("Company", ParametersClass.Company);
                                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                                Report1.SetParameterValue("FondoFin", fondofinal);
                                Report1.SetParameterValue("FondoIni", fondoinicial);
                                // Reported withdrawal is the one made now plus earlier CAJA_TRANS
                                // withdrawals, e.g. 40.00 + 20.00 = 60.00.
                                Report1.SetParameterValue("Retiro", monretiro + Convert.ToDecimal(lblTotRetiros.Text));
                                Report1.SetParameterValue("Ingresos", Convert.ToDecimal(lblTotIngresos.Text));
                                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                                // The report expects its data source under the name "Table".
                                Report1.RegisterData(dt, "Table");
                                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                                Report1.PrintSettings.ShowDialog = false;
                                Report1.Print();

                            }

                            this.Cursor = null;
                        }
                        catch (Exception ex)
                        {
                            this.Cursor = null;
                            MessageBox.Show(ex.Message);
                        }
                        // Reached after success, after a failed Close_Shift and after a caught
                        // exception alike.
                        Close();
                    }
                }

            }
        }

        /// <summary>
        /// Keeps only the part before the first comma of args.Text as ParametersClass.UserID, which
        /// btnok_Click later passes to Close_Shift.
        /// </summary>
        private void wemple_SelectEmple(object sender, DialogEventArgs args)
        {
            var strs = args.Text.Split(',');
            ParametersClass.UserID = strs[0];
        }


        /// <summary>
        /// Fills the screen in order: paid CASH and TARJETA totals, CAJA_TRANS withdrawals and
        /// deposits, opening fund, opener name, then adds the MIXTO and PARCIAL cash and card
        /// parts. lblSaldoReal is cash + opening fund − withdrawals + deposits. For example, 100 +
        /// 50 − 20 + 10 = 140.00, and a MIXTO cash part of 30 raises it to 170.00. Because the
        /// totals use +=, each run adds to the field values.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        { decimal total = 0;
            decimal totTarj = 0;
            DateTime firstDayOfMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
            DateTime Hasta = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 59, 59);

            try
            {
                string sqlmovcaja = "select Sum(h.TOTAL) tot,TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from VENTA_CABECERA  h inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO " +
                                    " left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                                    "WHERE ORDER_COMPLETED=1 AND PAID=1 and ORDER_CANCELED=0 AND FAC_ALBARAN=0 AND " +
                                    "  TIPO_PAGO in ('CASH','TARJETA') and  h.SHIFT_NO=" + ParametersClass.NbShift.ToString() + " GROUP BY h.TIPO_PAGO,e.NOMBRE,h.PAID " +
                                    "union " +
                                    "select Sum(h.TOTAL) tot,TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from VENTA_CABECERA  h " +
                                    "inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                                    "WHERE ORDER_COMPLETED=1 AND PAID=0 and ORDER_CANCELED=0 AND FAC_ALBARAN=0  AND  h.SHIFT_NO=" + ParametersClass.NbShift.ToString() +
                                    " GROUP BY h.TIPO_PAGO,e.NOMBRE,h.PAID";

               // Paid CASH and TARJETA rows are unioned with unpaid rows of any payment type; the
               // loop below reads columns by position (0 total, 1 type, 2 count).
               DataTable dticket = sqlaccfb.LoadTable(sqlmovcaja);
                // Reset before the loop so later additions start from zero when a payment type has
                // no rows.
                lblcash.Text = "0.00";
                lbltabs.Text = "0.00";
                lbltotal.Text = "0.00";
                // Tipo 1 sums go to lblTotRetiros and Tipo 2 to lblTotIngresos; if a Tipo is
                // absent, its label keeps its existing text, which later code still parses as a
                // decimal.
                DataTable dtretiro = sqlaccfb.LoadTable("select sum(monto) Monto , Tipo from CAJA_TRANS  where ESTADO='A' and  turno = " + ParametersClass.NbShift.ToString() + " GROUP by Tipo Order by Tipo");
                for (int cm = 0; cm <= dtretiro.Rows.Count - 1; cm++)
                {
                    switch(Convert.ToInt16(dtretiro.Rows[cm]["TIPO"]))
                    {
                        case 1:
                            lblTotRetiros.Text = Convert.ToDecimal(dtretiro.Rows[cm][0]).ToString("#,#0.00");
                            break;
                        case 2:
                            lblTotIngresos.Text = Convert.ToDecimal(dtretiro.Rows[cm][0]).ToString("#,#0.00");
                            break;
                    }
                }
                DataTable dtd = sqlaccfb.LoadTable("select  e.NOMBRE,s.Fondo from SHIFTS  s left join VENDEDORES e on e.CODIGO=s.STARTED_BY WHERE s.SHIFT_ID=" + ParametersClass.NbShift.ToString());
                // Opening fund is the sum of amount × quantity of this shift's 'A' rows, e.g. 3 ×
                // 20 + 4 × 5 = 80.00.
                DataTable dtfondo = sqlaccfb.LoadTable("SELECT Tipo,sum(monto*cantidad) monto   from  BILLETES_MONE  where idturno = " + ParametersClass.NbShift.ToString() + " and tipo='A' group by  tipo ");
                if(dtfondo.Rows.Count!=0)
                lblfondoIni.Text = Convert.ToDecimal(dtfondo.Rows[0][1]).ToString("#,#0.00"); else lblfondoIni.Text = "0.00";
                // Assumes the SHIFTS row exists; only a null opener name is handled.
                if (!Convert.IsDBNull(dtd.Rows[0][0]))
                {
                    lblopenby.Text = " Abierto por :" + dtd.Rows[0][0].ToString();
                }
                else
                {
                    lblopenby.Text = " Abierto por :??";
                }

                DataTable dt2 = sqlaccfb.LoadTable("select Sum(h.TOTAL_CASH) totCASH,Sum(h.TOTAL_CC) totCC, Sum(h.TOTAL) tot, TIPO_PAGO, count(h.ORDER_ID) cant, e.NOMBRE, h.PAID  " +
                                                    " from VENTA_CABECERA h  inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO " +
                                                    " left join VENDEDORES e on e.VENDEDOR = s.STARTED_BY " +
                                                    " WHERE ORDER_COMPLETED = 1 AND PAID = 1 and ORDER_CANCELED = 0 AND FAC_ALBARAN = 0 AND " +
                                                    " TIPO_PAGO in ('MIXTO') and " +
                                                    " h.SHIFT_NO = " + ParametersClass.NbShift.ToString() + " GROUP BY h.TIPO_PAGO, e.NOMBRE, h.PAID " );

                // Aggregate without GROUP BY: always one row, possibly with null sums.
                DataTable dt3 = sqlaccfb.LoadTable("select Sum(p.MONTO_CASH) totCASH, Sum(p.MONTO_CC) totCC,Sum(p.TOTAL) tot  from VENTA_CABECERA h " + 
                                                    " inner JOIN SHIFTS s on s.SHIFT_ID = h.SHIFT_NO " +
                                                    " inner join VENTA_PAGOS p on p.IDVENTA = h.ORDER_NO " +
                                                    " WHERE ORDER_COMPLETED = 1 AND " +
                                                    " h.PAID = 1 and  ORDER_CANCELED = 0 AND " +
                                                    " h.TIPO_PAGO in ('PARCIAL') and " +
                                                    " h.SHIFT_NO = " + ParametersClass.NbShift.ToString() + "  " );

                // Locals are reset per row, and each matching row overwrites its label and adds to
                // the running fields.
                for (int cm = 0; cm <= dticket.Rows.Count - 1; cm++)
                {
                    totTarj = 0; total = 0;
                    switch (dticket.Rows[cm][1].ToString())
                    {
                        case "CASH":
                            total = Convert.ToDecimal(dticket.Rows[cm][0]);
                            lblcash.Text = total.ToString("#,#0.00");
                            lblnbcash.Text = "# " + dticket.Rows[cm][2];
                            // Cash balance is computed only when a CASH row exists, using the
                            // already-filled fund, withdrawal and deposit labels.
                            lblSaldoReal.Text = (total + Convert.ToDecimal(lblfondoIni.Text)-Convert.ToDecimal(lblTotRetiros.Text)+Convert.ToDecimal(lblTotIngresos.Text)).ToString("#,#0.00");
                            totEfec += total;
                            tot += total;
                            break;
                        case "TARJETA":
                            totTarj = Convert.ToDecimal(dticket.Rows[cm][0]);
                            lbltabs.Text = totTarj.ToString("#,#0.00");
                            lblnbCC.Text = "# " + dticket.Rows[cm][2];
                            totVisa += totTarj;
                            tot += totTarj;
                            break;
                        case "5":

                            break;
                    }

                }
                if (dt2.Rows.Count != 0)
                {
                    total = 0; totTarj = 0;
                    if (!Convert.IsDBNull(dt2.Rows[0]["TOTCASH"])) total = Convert.ToDecimal(dt2.Rows[0]["TOTCASH"]);
                    lblcash.Text = (Convert.ToDecimal(lblcash.Text) + total).ToString("#,#0.00");
                    // The mixed cash part raises both the cash total and the balance, while the
                    // card part only raises the card total.
                    lblSaldoReal.Text = (total + Convert.ToDecimal(lblSaldoReal.Text)).ToString("#,#0.00");
                    totEfec +=total;
                    if (!Convert.IsDBNull(dt2.Rows[0]["TOTCC"])) totTarj = Convert.ToDecimal(dt2.Rows[0]["TOTCC"]);
                    lbltabs.Text = (Convert.ToDecimal(lbltabs.Text) + totTarj).ToString("#,#0.00");
                    totVisa += totTarj;
                    tot += total + totTarj;
                }
                // Partial payments are added the same way from their VENTA_PAGOS cash and card
                // sums.
                if (dt3.Rows.Count != 0)
                {
                    total = 0; totTarj = 0;
                    if (!Convert.IsDBNull(dt3.Rows[0]["TOTCASH"])) total = Convert.ToDecimal(dt3.Rows[0]["TOTCASH"]);
                    lblcash.Text = (Convert.ToDecimal(lblcash.Text) + total).ToString("#,#0.00");
                    lblSaldoReal.Text = (total + Convert.ToDecimal(lblSaldoReal.Text)).ToString("#,#0.00");
                    totEfec += total;
                    if (!Convert.IsDBNull(dt3.Rows[0]["TOTCC"])) totTarj = Convert.ToDecimal(dt3.Rows[0]["TOTCC"]);
                    lbltabs.Text = (Convert.ToDecimal(lbltabs.Text) + totTarj).ToString("#,#0.00");
                    totVisa += totTarj;
                    tot += total + totTarj;
                }
                // totAlba is the sum of ORDER_TYPE '5' orders and is not added to tot; a null sum
                // leaves it at 0.
                DataTable dtalba = sqlaccfb.LoadTable("select Sum(h.TOTAL) tot from VENTA_CABECERA h WHERE ORDER_COMPLETED=1 and ORDER_CANCELED=0 AND FAC_ALBARAN=0 AND ORDER_TYPE='5' and h.SHIFT_NO=" + ParametersClass.NbShift.ToString());
                if (dtalba.Rows.Count != 0 && !Convert.IsDBNull(dtalba.Rows[0][0])) totAlba = Convert.ToDecimal(dtalba.Rows[0][0]);
                lbltotal.Text = tot.ToString("#,#0.00");
                // Only now may text changes in txtimporteRet recompute the balance.
                swcargando = false;
            }
            catch (Exception ex)
            {

                // On any failure the message shows the shift number, and swcargando stays true.
                System.Windows.MessageBox.Show("Error en el cierre  Nro :" + ParametersClass.NbShift.ToString() + "\r" + ex.Message, "Aviso",
                    System.Windows.MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Escape closes without closing the shift, leaving swShiftClose false.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();

            }

        }

        /// <summary>
        /// Prints the same report layout from data grouped by ORDER_TYPE instead of payment type,
        /// without the fund, withdrawal or deposit parameters, and writes nothing to the database.
        /// </summary>
        private void btnimpri_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Cursor = Cursors.Wait;
                DataTable dth = sqlaccfb.LoadTable(" select Sum(h.TOTAL) tot,COUNT(*)NB, ORDER_TYPE, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID from VENTA_CABECERA  h " +
                                                    " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                                                    " left join VENDEDORES e1 on e1.VENDEDOR=s.ENDED_BY " +
                                                    " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 1 AND FAC_ALBARAN=0" +
                                                    " AND  s.SHIFT_ID=" + ParametersClass.NbShift.ToString() + " " +
                                                    " GROUP BY h.ORDER_TYPE,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID " +
                                                    " union " +
                                                    " select Sum(h.TOTAL) tot,COUNT(*)NB, ORDER_TYPE, e.NOMBRE,e1.NOMBRE  ENDNAME,s.CAJA ,h.PAID from VENTA_CABECERA  h " +
                                                    " inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                                                    " left join VENDEDORES e1 on e1.VENDEDOR=s.ENDED_BY " +
                                                    " WHERE ORDER_COMPLETED = 1 and ORDER_CANCELED=0 And PAID = 0 AND FAC_ALBARAN=0" +
                                                    " AND  s.SHIFT_ID=" + ParametersClass.NbShift.ToString() + " " +
                                                    " GROUP BY h.ORDER_TYPE,e.NOMBRE,e1.NOMBRE, s.CAJA,h.PAID " 
);
            
                // With no rows nothing is printed.
                if (dth.Rows.Count == 0)
                {
                    return;
                }
             
                Report1.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reportes\\RepCloseShift.frx");
                Report1.SetParameterValue("Company", ParametersClass.Company);
                Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                Report1.RegisterData(dth, "Table");
                Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                Report1.PrintSettings.ShowDialog = false;
                Report1.Print();

                this.Cursor = null;
            }
            catch (Exception ex)
            {
                this.Cursor = null;
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Copies the five bytes of arrayOpen into unmanaged memory and sends them raw to the
        /// receipt printer named in ParametersClass.prnReceipt; errors are only shown.
        /// </summary>
        private void AbrirCajon()
        {
            try
            {
                byte[] arrayOpen =
               {
                27, 112, 0, 25, 250
            };

                IntPtr unmanagedPointer = new IntPtr(0);
                // The size of 5 must match both the array length and the counts passed to Copy and
                // SendBytesToPrinter.
                unmanagedPointer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(5);
                // Copy the managed byte array into the unmanaged array.
                System.Runtime.InteropServices.Marshal.Copy(arrayOpen, 0, unmanagedPointer, 5);
                RawPrinterHelper.SendBytesToPrinter(ParametersClass.prnReceipt, unmanagedPointer, 5);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(unmanagedPointer);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);

            }
        }
        /// <summary>
        /// Calls AbrirCajon first, then discards any earlier count before asking for a new one, so
        /// a second count replaces the first instead of adding to it.
        /// </summary>
        private void btnMonbill_Click(object sender, RoutedEventArgs e)
        {
            AbrirCajon();
            tblBillMone.Rows.Clear();
            WMoneBill wm = new WMoneBill();

            wm.ShowDialog();
            // If WMoneBill returns no rows, tblBillMone stays empty and the labels keep their old
            // values, so btnok_Click will refuse to close.
            if (wm.tblBillMone.Rows.Count != 0)
            {
                lblfondofin.Text = wm.txttotal.Text;
                // Difference is counted money minus the expected balance, e.g. 135.00 − 130.00 =
                // 5.00; a negative value means less cash than expected.
                lblDife.Text = (Convert.ToDecimal(wm.txttotal.Text) - Convert.ToDecimal(lblSaldoReal.Text)).ToString("#,#0.00");
                for (int i = 0; i <= wm.tblBillMone.Rows.Count - 1; i++)
                {
                    DataRow row;
                    row = tblBillMone.NewRow();

                    // Copies values by position, which relies on both tables sharing the Cant,
                    // Monto column order.
                    row.ItemArray = wm.tblBillMone.Rows[i].ItemArray;
                    tblBillMone.Rows.Add(row);
                }
            }
        }
       
        /// <summary>
        /// Filters each typed chunk: all input is blocked while the balance is zero. Otherwise
        /// digits are accepted with at most one '.' per chunk, and a '.' is rejected if the box
        /// already holds one. For example, "5" passes, "a" is blocked, and "." is blocked on "12.".
        /// </summary>
        private void NumericTextBoxInput(object sender, TextCompositionEventArgs e)
        {
            if (Convert.ToDecimal(lblSaldoReal.Text)==0)
            {
                e.Handled = true;
                return;
            }
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^[0-9]*(?:\\.[0-9]*)?$");
            if (regex.IsMatch(e.Text) && (e.Text != "." || !((TextBox)sender).Text.Contains(e.Text)))
                e.Handled = false;
            else
               e.Handled = true;
        }
        /// <summary>
        /// Recomputes the balance and difference whenever the withdrawal text changes after
        /// loading. Emptying the box restores the balance without a withdrawal, and a valid amount
        /// is subtracted from cash + fund − withdrawals + deposits. For example, 140.00 − 40.00 =
        /// 100.00, and a counted 105.00 then gives a difference of 5.00.
        /// </summary>
        private void txtimporteRet_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (swcargando) return;
            if (txtimporteRet.Text == string.Empty)
            { 
                   lblSaldoReal.Text = (Convert.ToDecimal(lblcash.Text) + Convert.ToDecimal(lblfondoIni.Text)-Convert.ToDecimal(lblTotRetiros.Text)+Convert.ToDecimal(lblTotIngresos.Text)).ToString("#,#0.00");
                lblDife.Text = (Convert.ToDecimal(lblfondofin.Text) - Convert.ToDecimal(lblSaldoReal.Text)).ToString("#,#0.00");
            }
            else
            {
                try
                {
                    // When the balance label is zero, a non-empty amount changes nothing here.
                    if (Convert.ToDecimal(lblSaldoReal.Text) != 0)
                    {
                        // Compared against the balance without any withdrawal, so the amount must
                        // be strictly below it: with 140.00 available, 140.00 is rejected and
                        // 139.99 is accepted.
                        if (Convert.ToDecimal(txtimporteRet.Text) >= (Convert.ToDecimal(lblcash.Text) + Convert.ToDecimal(lblfondoIni.Text)-Convert.ToDecimal(lblTotRetiros.Text)+Convert.ToDecimal(lblTotIngresos.Text)))
                        {
                            Wdialogmessage wd = new Wdialogmessage();
                            wd.lblmessage.Text = "El monto a Retirar es Mayor al monto Disponible!!!";
                            wd.btncancel.Visibility = Visibility.Hidden;
                            wd.ShowDialog();
                            // Setting Text raises this handler again, which then recomputes the
                            // balance for a 0.00 withdrawal.
                            txtimporteRet.Text = "0.00";
                            return;
                        }
                        lblSaldoReal.Text = (Convert.ToDecimal(lblcash.Text) + Convert.ToDecimal(lblfondoIni.Text)-Convert.ToDecimal(lblTotRetiros.Text)+Convert.ToDecimal(lblTotIngresos.Text) -Convert.ToDecimal(txtimporteRet.Text)).ToString("#,#0.00");
                        lblDife.Text = (Convert.ToDecimal(lblfondofin.Text) - Convert.ToDecimal(lblSaldoReal.Text)).ToString("#,#0.00");
                    }
                }
                catch (Exception)
                {
                    // Text that does not parse, such as a lone ".", lands here; the box is reset,
                    // which re-enters this handler, and the balance is restored without a
                    // withdrawal.
                    txtimporteRet.Text ="0.00";
                    lblSaldoReal.Text = (Convert.ToDecimal(lblcash.Text) + Convert.ToDecimal(lblfondoIni.Text)- Convert.ToDecimal(lblTotRetiros.Text) + Convert.ToDecimal(lblTotIngresos.Text)).ToString("#,#0.00");

                    return;
                }
            }
        }
    }
}
