/*
 * Records a cash withdrawal (Tipo 1) or a deposit (Tipo 2) for the current shift and prints its
 * receipt, or shows a stored movement read-only. The caller sets op, id and Tipo before the window
 * loads. On load, CalcularDisponible works out the cash in the drawer, and VerificarDatos uses
 * that figure to limit withdrawals. Saving inserts into CAJA_TRANS, reads the new row back with
 * the responsible's name and prints reptransCaja.frx on the receipt printer.
 */
using System;
using System.Data;
using System.Windows;
using System.IO;
using Path = System.IO.Path;
namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para wtranscaja.xaml
    /// </summary>
    public partial class Wtranscaja : Window
    {

        /// <summary>
        /// op 1 records a new movement; op 2 shows movement id and disables saving.
        /// </summary>
        public int op = 0;
        public int id = 0;
        /// <summary>
        /// Drives the title, the receipt text, the withdrawal limit, and the TIPO value written to
        /// the table.
        /// </summary>
        public int Tipo = 0;
        /// <summary>
        /// Set on load by CalcularDisponible; it is read only when validating a withdrawal.
        /// </summary>
        private decimal CashDisponible = 0;
        private SQLClassFB fbobj;

        private FastReport.Report Report1;

        public Wtranscaja()
        {
            InitializeComponent();
            Report1 = new FastReport.Report();
            fbobj = new SQLClassFB();
        }
        /// <summary>
        /// Reads the first row of the CAJA_TRANS query, so id must name an existing movement.
        /// </summary>
        private void mostrar()
        {
            // The available amount is hidden because it plays no part when viewing.
            lbldispo.Visibility = System.Windows.Visibility.Collapsed;
            DataTable dt = fbobj.LoadTable("Select * From CAJA_TRANS where ID=" + id);
            txtfecha.Text = Convert.ToDateTime(dt.Rows[0]["FECHA"]).ToString("dd-MMM-yyyy");
            txtglosa.Text = dt.Rows[0]["GLOSA"].ToString();
            txtglosa.IsReadOnly = true;
            Monto.Value = Convert.ToDecimal(dt.Rows[0]["MONTO"]);
            Monto.IsReadOnly = true;

            btngrabar.IsEnabled = false;

        }
        private bool VerificarDatos()
        {
            if (Monto.Value == 0)
            {
                Monto.Focus();
                MessageBox.Show("Ingrese el Monto!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // The withdrawal must be strictly below the available amount. With 150.00 available,
            // 150.00 is refused and 149.99 passes. Deposits have no limit.
            if (Tipo == 1) if(Monto.Value >= CashDisponible)
            {
                Monto.Focus();
                MessageBox.Show("El monto a Retirar debe ser menor al monto Disponible!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            if (txtglosa.Text.Trim() == "")
            {
                txtglosa.Focus();
                MessageBox.Show("Ingrese la Glosa de la Trasacción!!", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        private void btngrabar_Click(object sender, RoutedEventArgs e)
        {
            string sqlstr = "", tipodesc = "";
            if (!VerificarDatos()) return;
            try
            {
                switch (op)
                {
                    case 1:
                        // Answering No returns without saving and leaves the window open.
                        if (MessageBox.Show("Esta seguro(a) de registrar la transacción?", "Aviso", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;
                        if (Tipo == 1) tipodesc = "Retiro Caja"; else tipodesc = "Ingreso Caja";
                        sqlstr = " insert into CAJA_TRANS(FECHA,TIPO,RESPON,GLOSA,TURNO,TIENDA,NROCAJA,MONTO)  Values ('" + DateTime.Now.ToString(ParametersClass.StrFormatDate) + "'," + Tipo.ToString() + ",'" +
                            ParametersClass.UserID + "','" + txtglosa.Text.Replace("'", "''") + "'," + ParametersClass.NbShift.ToString() + "," + ParametersClass.WorkSTID.ToString() + "," + ParametersClass.CajaID + "," + Monto.Value.ToString() + ");";

                        fbobj.ExeSql(sqlstr);
                        try
                        {
                            // The highest ID is taken as the row just inserted, and the report
                            // reads that row.
                            DataTable dt = fbobj.LoadTable("Select max(ID) from CAJA_TRANS ");
                            id = (int)dt.Rows[0][0];
                            dt = fbobj.LoadTable("Select t.*,v.nombre from CAJA_TRANS  t inner join vendedores v on v.vendedor=t.respon  where t.id=" + id.ToString());
                            // The report prints straight to ParametersClass.prnReceipt with no
                            // print dialog.
                            Report1.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reportes\\reptransCaja.frx");
                            Report1.SetParameterValue("Company", ParametersClass.Company);
                            Report1.SetParameterValue("CompanyAddress", ParametersClass.Address);
                            Report1.SetParameterValue("Tipo", tipodesc);
                            Report1.SetParameterValue("Phones", ParametersClass.CmpyPhone1 + " " + ParametersClass.CmpyPhone2);
                            Report1.RegisterData(dt, "Table");
                            Report1.PrintSettings.Printer = ParametersClass.prnReceipt;
                            Report1.PrintSettings.ShowDialog = false;
                            Report1.Print();
                        }
                        catch (Exception errPrn)
                        {
                            // The insert has already run, so a printing failure only warns, and
                            // the window still closes.
                            MessageBox.Show("El movimiento quedó registrado, pero no se pudo imprimir el comprobante: " + errPrn.Message, "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        Close();

                        break;
                    // Nothing is saved here; the save button is disabled in this mode.
                    case 2:

                        break;
                }



            }
            catch (Exception ex)
            {
                // Errors from the insert land here, and the window stays open.
                MessageBox.Show("Error :" + ex.Message);

            }
        }

        private void btnclose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Available cash is type '4' sales for the shift, plus the opening count, minus
        /// withdrawals, plus deposits. For example, an opening of 100, sales of 250.40, one
        /// withdrawal of 50 and a deposit of 20 give 320.40.
        /// </summary>
        private void CalcularDisponible()
        {
            decimal DisponOpening = 0;
            decimal Billetaje = 0;

            // The branches differ only in PAID=1 and PAID=0, so unpaid completed orders count as
            // well. Cancelled orders and rows with FAC_ALBARAN set are left out.
            string sqlstr = "select Sum(h.TOTAL) tot,ORDER_TYPE, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from " +
                        "VENTA_CABECERA  h inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                        "WHERE ORDER_COMPLETED=1 AND PAID=1 and ORDER_CANCELED=0 AND FAC_ALBARAN=0 " +
                        "AND   h.SHIFT_NO=" + ParametersClass.NbShift.ToString() + " GROUP BY h.ORDER_TYPE,e.NOMBRE,h.PAID " +
                        "union " +
                        "select Sum(h.TOTAL) tot,ORDER_TYPE, count(h.ORDER_ID) cant, e.NOMBRE,h.PAID from " +
                        "VENTA_CABECERA  h inner JOIN SHIFTS s on s.SHIFT_ID=h.SHIFT_NO left join VENDEDORES e on e.VENDEDOR=s.STARTED_BY " +
                        "WHERE ORDER_COMPLETED=1 AND PAID=0 and ORDER_CANCELED=0 AND FAC_ALBARAN=0  " +
                        "AND  h.SHIFT_NO=" + ParametersClass.NbShift.ToString() + " GROUP BY h.ORDER_TYPE,e.NOMBRE,h.PAID";
            DataTable dtTotals = fbobj.LoadTable(sqlstr);

            // The opening count is the sum of amount × quantity over the shift's BILLETES_MONE
            // rows of type 'A'.
            DataTable infoBilletaje = fbobj.LoadTable("SELECT Tipo,sum(monto*cantidad) monto   from  BILLETES_MONE  where idturno = " + ParametersClass.NbShift.ToString()
                + " and tipo='A' group by  tipo ");
            if (infoBilletaje.Rows.Count != 0) Billetaje = Convert.ToDecimal(infoBilletaje.Rows[0][1]);
            DataTable infoTrans = fbobj.LoadTable("select sum(monto) Monto , Tipo from CAJA_TRANS  where ESTADO='A' and  turno = " + ParametersClass.NbShift.ToString() + " GROUP by Tipo");
            // TIPO 1 subtracts and TIPO 2 adds. Only movements with ESTADO 'A' are summed.
            foreach (DataRow dr in infoTrans.Rows)
                if (Convert.ToInt16(dr["TIPO"]) == 1) Billetaje -= Convert.ToDecimal(dr[0]); else if (Convert.ToInt16(dr["TIPO"]) == 2) Billetaje += Convert.ToDecimal(dr[0]);
            // The switch looks only at the first character of ORDER_TYPE, and only '4' adds to the
            // total.
            for (int i = 0; i <= dtTotals.Rows.Count - 1; i++)
                switch (dtTotals.Rows[i][1].ToString()[0])  // ORDER_TYPE
                {
                    case '4':
                        DisponOpening += Convert.ToDecimal(dtTotals.Rows[i][0]);
                        break;
                }
            CashDisponible = DisponOpening + Billetaje;
            // The amount is rounded to two decimals before it is shown and compared.
            CashDisponible = Math.Round(CashDisponible, 2);
            lbldispo.Text = "Disponible :" + CashDisponible.ToString("#,#0.00");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs before mostrar, so the limit is always set.
            CalcularDisponible();
            lblusuario.Text = "Responsable :" + ParametersClass.UserName;
            txtfecha.Text = DateTime.Now.ToString("dd-MMM-yyyy");
            switch (Tipo)
            {
                case 1:
                    this.Title = "Retiro Efectivo";
                    break;
                case 2:
                    this.Title = "Ingreso Efectivo";
                    break;

            }
            // Viewing overwrites today's date and the empty fields with the stored movement.
            if (op == 2) mostrar();

        }
    }
}
