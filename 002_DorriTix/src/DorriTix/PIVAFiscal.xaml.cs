/*
 * Builds a per-ticket report of 10% VAT sales for one store over a date range, read from the
 * Firebird sales tables, and shows it in a DevExpress grid with sum footers. GenerarIVA runs two
 * queries: one lists the completed tickets in the range, and the other totals each ticket's lines
 * by VAT rate. It then joins the two in memory into a table whose columns are fixed by a template
 * query. The two export handlers write whatever the grid shows to XLSX or PDF, so a report has to
 * be generated first.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Security.Cryptography;

#region using
using DevExpress;
using DevExpress.Data;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Charts;
using System.Data.SqlClient;
using System.Management;
using FirebirdSql.Data.FirebirdClient;
using System.Data.OleDb;
using System.Data.Odbc;
#endregion


namespace DorriTix
{
    /// <summary>
    /// Lógica de interacción para PIVAFiscal.xaml
    /// </summary>
    public partial class PIVAFiscal : Page
    {
        /// <summary>
        /// Controls what GenerarIVA does; the constructor sets it to 0, and the queries and row
        /// building run only when it is 1.
        /// </summary>
        public int op { get; set; }
        /// <summary>
        /// One Firebird helper, created with the page and reused for every LoadTable call in
        /// GenerarIVA.
        /// </summary>
        SQLClassFB cnnfb;
        public PIVAFiscal()
        {
            InitializeComponent();

            op = 0;
            cnnfb = new SQLClassFB();

        }

        private void fdesde_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void fhasta_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Both pickers default to today, so a first click on Generar reports the current day.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

            fdesde.SelectedDate = DateTime.Now;
            fhasta.SelectedDate = DateTime.Now;
        }

        private void GenerarIVA()
        {

            DataTable dt = null;
            DataTable dt1 = null;
            DataTable dt2 = null;
            DataTable dt3 = null;
            DataRow[] selected;


            DateTime desde = (DateTime)fdesde.SelectedDate;
            // Desde is cut to midnight and hasta is pushed to 23:59:59, so choosing the same day
            // for both covers every order placed that day.
            desde = new DateTime(desde.Year, desde.Month, desde.Day, 00, 00, 00);

            DateTime hasta = (DateTime)fhasta.SelectedDate;
            hasta = new DateTime(hasta.Year, hasta.Month, hasta.Day, 23, 59, 59);

            int regs = 0;
            String sqltext = "";
            String numerof;
            double base_5 = 0, percent_0 = 0;



            if (op == 2)
            {
                try
                {
                    Cursor = Cursors.None;
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.None;


                    MessageBox.Show("Error :" + ex.Message,
                        "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;

                }

            }
            if (op == 1)
            {



                try
                {
                    Cursor = Cursors.Wait;

                    // Eliminammos totales anteriores
                    gridIva.TotalSummary.Clear();


                    // Eliminammos la coñumnas anteriores
                    gridIva.Columns.Clear();



                    // The literal select list fixes the names and types of the report columns that
                    // the loop below fills in.
                    dt = cnnfb.LoadTable("select 0 Tienda,'' Nombre,current_timestamp Fecha,0 Caja,0 Ticket," +
                                         " '' TipoIva,0.0 Base10 ,0.0 IVA_10,0.0 TotalBase,0.0 TotalIva,0.0 Total  from venta_cabecera c where c.WS_ID = -1000 ");




                    // Gives one row per ticket and VAT rate: monto is the summed line total with
                    // VAT, and Base removes the rate from it; for TipoIva 10 and lines summing
                    // 110, Base is 110 / 1.10 = 100.
                    sqltext = @"SELECT c.ws_id,t.Nombre,c.nrocaja,c.order_no,    Round(SUM(d.sub_total), 3) monto,    ROUND((SUM(d.sub_total)) /((d.TipoIva / 100) + 1), 3) Base,   d.TipoIva  FROM venta_cabecera c  INNER JOIN venta_detalle d ON d.cab_id = c.order_no AND c.ws_id = d.ws_id AND c.nrocaja = d.nrocaja and c.serie = d.serie  LEFT JOIN articulos a ON a.Codigo = d.item_id  INNER JOIN tiendas t ON t.NumeroDeTienda = c.ws_id  WHERE c.ORDER_CANCELED = 0 AND c.ORDER_COMPLETED = 1 and   c.ws_id = " + ParametersClass.WorkSTID.ToString() +
                                                       @" and  c.ORDER_DATE >= '" + desde.ToString(ParametersClass.StrFormatDate) + @"' and  c.ORDER_DATE <= '" + hasta.ToString(ParametersClass.StrFormatDate) + @"' GROUP BY c.ws_id,t.Nombre,c.nrocaja,c.order_no,d.TipoIva";
                    dt1 = cnnfb.LoadTable(sqltext);


                    // Lists each completed, non-cancelled ticket in the range once, ordered by
                    // caja and ticket number; the report rows come out in this order.
                    sqltext = @"SELECT DISTINCT c.nrocaja, c.order_no codigo, c.order_date fecha,Total  FROM  venta_cabecera c  " +
                                 @"WHERE c.ORDER_CANCELED = 0  AND c.ORDER_COMPLETED = 1   AND c.ws_id = " + ParametersClass.WorkSTID.ToString() + @" and c.ORDER_DATE>='" +
                                 desde.ToString(ParametersClass.StrFormatDate) +
                                 @"' and c.ORDER_DATE<='" + hasta.ToString(ParametersClass.StrFormatDate) +
                                  @"'   ORDER BY  c.nrocaja, c.order_no ";
                    dt2 = cnnfb.LoadTable(sqltext);

                    for (int i = 0; i <= (dt2.Rows.Count - 1); i++)
                    {

                        // The totals are reset for each ticket, because every report row stands
                        // for a single ticket.
                        base_5 = 0; percent_0 = 0;

                        DataRow dr = dt.NewRow();

                        // Looks up this ticket's 10% row in dt1 by ticket number and caja; only
                        // the first match is read.
                        selected = dt1.Select("TipoIva='10' and  order_no=" + dt2.Rows[i]["codigo"].ToString() + "" +
                                   " and  nrocaja=" + dt2.Rows[i]["nrocaja"].ToString());

                        if (selected.Length > 0)
                        {
                            dr["Base10"] = selected[0]["Base"];
                            // This takes the VAT share out of a VAT-inclusive amount: a monto of
                            // 110 gives 110 * 0.10 / 1.10 = 10.
                            dr["IVA_10"] = Convert.ToDouble(selected[0]["monto"]) * 0.10 / 1.10;
                            base_5 += Convert.ToDouble(selected[0]["Base"]);
                            percent_0 += Convert.ToDouble(selected[0]["monto"]) * 0.10 / 1.10;
                        }
                        else
                        {
                            dr["Base10"] = 0;
                            dr["IVA_10"] = 0;

                        }
                        dr["TotalBase"] = base_5;
                        dr["TotalIva"] = percent_0;

                        // Base plus VAT, so the example ticket gives 100 + 10 = 110.
                        dr["Total"] = percent_0 + base_5;

                        // A ticket with no 10% lines, or with a zero base, gets no report row.
                        if (base_5 != 0)
                        {
                            // The store number and name come from dt1's first row, because every
                            // dt1 row is filtered to the same WorkSTID.
                            dr["Tienda"] = dt1.Rows[0]["ws_id"];
                            dr["Nombre"] = dt1.Rows[0]["Nombre"];
                            // DataRow falls back to a case-insensitive column lookup, so "ticket"
                            // fills the Ticket column.
                            dr["ticket"] = dt2.Rows[i]["codigo"];
                            dr["Fecha"] = dt2.Rows[i]["fecha"];
                            dr["Caja"] = dt2.Rows[i]["nrocaja"];

                            dt.Rows.Add(dr);

                            // Marks the new row as unchanged, so the table holds no pending
                            // additions.
                            dt.AcceptChanges();
                        }




                    }



                    Cursor = null;

                }
                catch (Exception ex)
                {
                    Cursor = null;


                    MessageBox.Show("Error :" + ex.Message,
                        "Aviso", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;

                }










            } // generar


            // Binds the built table to the grid; the column lookups below use upper-case names.
            gridIva.ItemsSource = dt;
            // One spin setting instance is shared by every numeric column, giving them all two
            // decimals.
            DevExpress.Xpf.Editors.Settings.SpinEditSettings spEditSetting = new DevExpress.Xpf.Editors.Settings.SpinEditSettings();
            spEditSetting.DisplayFormat = "#0.00";

            DevExpress.Xpf.Editors.Settings.DateEditSettings dtEditSetting = new DevExpress.Xpf.Editors.Settings.DateEditSettings();
            dtEditSetting.DisplayFormat = "dd-MMM-yyyy";
            gridIva.Columns["FECHA"].EditSettings = dtEditSetting;



            gridIva.Columns["BASE10"].EditSettings = spEditSetting;
            // Adds a two-decimal sum footer for each amount column; the earlier TotalSummary.Clear
            // keeps repeated runs from stacking footers.
            GridSummaryItem I0 = new GridSummaryItem
            {
                FieldName = "BASE10",
                SummaryType = DevExpress.Data.SummaryItemType.Sum,
                DisplayFormat = "#0.00",
                ShowInColumn = "BASE10"

            };
            gridIva.TotalSummary.Add(I0);

            gridIva.Columns["IVA_10"].EditSettings = spEditSetting;
            GridSummaryItem I3 = new GridSummaryItem
            {
                FieldName = "IVA_10",
                SummaryType = DevExpress.Data.SummaryItemType.Sum,
                DisplayFormat = "#0.00",
                ShowInColumn = "IVA_10"

            };
            gridIva.TotalSummary.Add(I3);


            gridIva.Columns["TOTALBASE"].EditSettings = spEditSetting;
            GridSummaryItem I4 = new GridSummaryItem
            {
                FieldName = "TOTALBASE",
                SummaryType = DevExpress.Data.SummaryItemType.Sum,
                DisplayFormat = "#0.00",
                ShowInColumn = "TOTALBASE"

            };
            gridIva.TotalSummary.Add(I4);

            gridIva.Columns["TOTALIVA"].EditSettings = spEditSetting;
            GridSummaryItem I5 = new GridSummaryItem
            {
                FieldName = "TOTALIVA",
                SummaryType = DevExpress.Data.SummaryItemType.Sum,
                DisplayFormat = "#0.00",
                ShowInColumn = "TOTALIVA"

            };
            gridIva.TotalSummary.Add(I5);
            gridIva.Columns["TOTAL"].EditSettings = spEditSetting;
            GridSummaryItem I6 = new GridSummaryItem
            {
                FieldName = "TOTAL",
                SummaryType = DevExpress.Data.SummaryItemType.Sum,
                DisplayFormat = "#0.00",
                ShowInColumn = "TOTAL"

            };
            gridIva.TotalSummary.Add(I6);
        }

        private void btngenerar_Click(object sender, RoutedEventArgs e)
        {
            GenerarIVA();
        }

        /// <summary>
        /// Returns before the dialog opens when the grid has no visible rows.
        /// </summary>
        private void btnexportxls_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // no hay cuenats para exportar
            if (gridIva.VisibleRowCount == 0)
                return;


            // Set filter for file extension and default file extension
            dlg.Filter = "Excel files (*.xlsx)|*.xlsx";
            dlg.RestoreDirectory = true;

            // Display SaveFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();


            // Export the grid to the selected file 
            if (result == true)
            {
                // Runs only when the user confirms the dialog, since ShowDialog returns true only
                // then.
                view.ExportToXlsx(dlg.FileName);


            }
        }

        /// <summary>
        /// Same flow as the XLSX export, but writes the grid to a PDF file.
        /// </summary>
        private void btexport_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // no hay cuenats para exportar
            if (gridIva.VisibleRowCount == 0)
                return;


            // Set filter for file extension and default file extension
            dlg.Filter = "PDF files (*.pdf)|*.pdf";
            dlg.RestoreDirectory = true;

            // Display SaveFileDialog by calling ShowDialog method 
            Nullable<bool> result = dlg.ShowDialog();


            // Export the grid to the selected file 
            if (result == true)
            {
                view.ExportToPdf(dlg.FileName);


            }

        }


    }
}
